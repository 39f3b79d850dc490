#!/usr/bin/env bash
# Builds the library, its tests and the chart-signals stand-in, starts the stand-in on this machine
# and runs the tests against it; the stand-in is stopped however the tests end.
set -e
cd "$(dirname "$0")"
dotnet build stubs/ChartSignals
Logging__LogLevel__Default=Warning dotnet stubs/ChartSignals/bin/Debug/net10.0/ChartSignals.dll --urls http://127.0.0.1:5080 &
stub=$!
trap 'kill $stub' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null
do
    kill -0 $stub
    sleep 0.2
done
SOLVOVEX_HOST=http://127.0.0.1:5080 dotnet test tests
