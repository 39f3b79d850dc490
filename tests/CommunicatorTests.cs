namespace SolvoVex.Bridge.Tests
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Xunit;

    public class CommunicatorTests
    {
        [Fact]
        public void BadBufferLeavesFailedDecisionThatIsCopiedAndLogged()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SolvoVex", "SolvoVex_Log.txt");
            string before = File.Exists(path) ? File.ReadAllText(path) : "";

            Communicator.GetTradeDecision(IntPtr.Zero, -1);

            byte[] whole = LastDecision(4096);
            Assert.StartsWith("{\"Success\":false,\"Message\":", Encoding.UTF8.GetString(whole));
            Assert.Equal(Encoding.UTF8.GetBytes(DecisionStorage.LastJsonDecision), whole);
            Assert.Equal(whole.AsSpan(0, 20).ToArray(), LastDecision(20));
            Assert.Contains("GetDecision Exception", File.ReadAllText(path).Substring(before.Length));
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
