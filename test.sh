#!/usr/bin/env bash
# Builds the library and its tests and runs the tests.
set -e
cd "$(dirname "$0")"
dotnet test tests
