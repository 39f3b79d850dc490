/*
 * Sends two patterns, one trade and a decision request through Communicator in that order, then
 * reads the last decision back and prints its byte count and text. The decision request goes last
 * so that GetLastDecision returns the answer to it. Send gives each call a pointer and length into
 * unmanaged memory that it frees once the call returns.
 */
namespace SolvoVex.Example
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using SolvoVex.Bridge;

    // Does the trading terminal's part: hands each message to the library as zero-padded UTF-8 in unmanaged memory.
    public class Program
    {
        public static void Main()
        {
            Send(Communicator.LearnPattern, "{\"Symbol\":\"EURUSD\",\"Open\":1.0850,\"Close\":1.0872,\"Side\":\"Buy\"}");
            Send(Communicator.LearnPattern, "{\"Symbol\":\"EURUSD\",\"Open\":1.0872,\"Close\":1.0841,\"Side\":\"Sell\"}");
            Send(Communicator.LogTrade, "{\"Symbol\":\"EURUSD\",\"Side\":\"Buy\",\"Price\":1.0851}");
            Send(Communicator.GetTradeDecision, "{\"Symbol\":\"EURUSD\",\"Price\":1.0860}");

            IntPtr buffer = Marshal.AllocHGlobal(4096);
            int count = Communicator.GetLastDecision(buffer, 4096);
            // The array is sized by the returned count, so only the bytes actually written are
            // copied and decoded.
            byte[] raw = new byte[count];
            Marshal.Copy(buffer, raw, 0, count);
            Marshal.FreeHGlobal(buffer);
            Console.WriteLine(String.Format("{0} bytes: {1}", count, Encoding.UTF8.GetString(raw)));
        }

        static void Send(Action<IntPtr, int> call, string json)
        {
            // The length passed on includes the four NUL bytes, so the library receives more bytes
            // than the JSON itself.
            byte[] raw = Encoding.UTF8.GetBytes(json + "\0\0\0\0");
            IntPtr data = Marshal.AllocHGlobal(raw.Length);
            Marshal.Copy(raw, 0, data, raw.Length);
            call(data, raw.Length);
            Marshal.FreeHGlobal(data);
        }
    }
}
