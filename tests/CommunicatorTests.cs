/*
 * Drives Communicator the way a native host does. Send passes NUL-padded UTF-8 through unmanaged
 * memory, and LastDecision reads the stored decision into a buffer of a chosen size. Decision
 * combines the two and parses the result. The pattern and trade counts persist across calls, so
 * the tests compare a count before and after a call rather than absolute values.
 */
namespace SolvoVex.Bridge.Tests
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.Json;
    using Xunit;

    public class CommunicatorTests
    {
        [Fact]
        public void BadBufferLeavesFailedDecisionThatIsCopiedAndLogged()
        {
            // The log text present before the call is kept so the final assertion only searches
            // what this test appended; if the log held 500 characters, Substring(500) is searched.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SolvoVex", "SolvoVex_Log.txt");
            string before = File.Exists(path) ? File.ReadAllText(path) : "";

            // A null pointer with a negative length is expected to leave a failure decision rather
            // than throw.
            Communicator.GetTradeDecision(IntPtr.Zero, -1);

            byte[] whole = LastDecision(4096);
            Assert.StartsWith("{\"Success\":false,\"Message\":", Encoding.UTF8.GetString(whole));
            // The copied bytes must equal the UTF-8 form of the stored decision string, with
            // nothing extra.
            Assert.Equal(Encoding.UTF8.GetBytes(DecisionStorage.LastJsonDecision), whole);
            // With a 20-byte buffer, the copy is expected to be the first 20 bytes of the full
            // decision.
            Assert.Equal(whole.AsSpan(0, 20).ToArray(), LastDecision(20));
            Assert.Contains("GetDecision Exception", File.ReadAllText(path).Substring(before.Length));
        }

        [Fact]
        public void LearnPatternAddsOnePattern()
        {
            // The count is read through a decision request, so earlier tests that added patterns
            // do not matter.
            int before = Decision("{}").GetProperty("Patterns").GetInt32();
            Send(Communicator.LearnPattern, "{\"Symbol\":\"EURUSD\",\"Open\":1.1,\"Close\":1.2}");
            Assert.Equal(before + 1, Decision("{}").GetProperty("Patterns").GetInt32());
        }

        [Fact]
        public void LogTradeAddsOneTrade()
        {
            int before = Decision("{}").GetProperty("Trades").GetInt32();
            Send(Communicator.LogTrade, "{\"Symbol\":\"EURUSD\",\"Side\":\"Buy\",\"Price\":1.1}");
            Assert.Equal(before + 1, Decision("{}").GetProperty("Trades").GetInt32());
        }

        [Fact]
        public void GetTradeDecisionKeepsTheAnswerToTheRequestSent()
        {
            string request = "{\"Symbol\":\"EURUSD\",\"Price\":1.1}";
            JsonElement decision = Decision(request);
            Assert.True(decision.GetProperty("Success").GetBoolean());
            // The echoed request must match the JSON without the four NUL bytes Send appended.
            Assert.Equal(request, decision.GetProperty("Request").GetString());
        }

        static JsonElement Decision(string request)
        {
            Send(Communicator.GetTradeDecision, request);
            // Assumes the whole decision fits in 4096 bytes, or parsing a cut-off copy would fail.
            return JsonDocument.Parse(LastDecision(4096)).RootElement;
        }

        // Copies the JSON and a few NUL bytes into unmanaged memory, as the native host does.
        static void Send(Action<IntPtr, int> call, string json)
        {
            byte[] raw = Encoding.UTF8.GetBytes(json + "\0\0\0\0");
            IntPtr data = Marshal.AllocHGlobal(raw.Length);
            try
            {
                Marshal.Copy(raw, 0, data, raw.Length);
                call(data, raw.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        static byte[] LastDecision(int maxLen)
        {
            IntPtr buffer = Marshal.AllocHGlobal(maxLen);
            try
            {
                int count = Communicator.GetLastDecision(buffer, maxLen);
                byte[] raw = new byte[count];
                Marshal.Copy(buffer, raw, 0, count);
                return raw;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
