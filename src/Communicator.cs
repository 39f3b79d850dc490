/*
 * Connects a native caller to an HTTP service. Pointer-and-length entry points copy UTF-8 bytes
 * out of unmanaged memory, strip trailing NUL characters and pass the text to string overloads.
 * Those overloads POST the text as JSON to paths under a host read from SOLVOVEX_HOST, or a
 * default host if it is unset. Decisions come back in two steps: GetTradeDecision stores the
 * response in DecisionStorage.LastJsonDecision, and GetLastDecision later copies that text into a
 * buffer the caller supplies. Failures are caught and appended to a log file instead of being
 * thrown, so the caller sees only empty results or an error JSON.
 */
namespace SolvoVex.Bridge
{
    using System;
    using System.Runtime.InteropServices;
    using System.Net;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.IO;
    public class Communicator
    {
        /// <summary>
        /// Read once, when the class is first initialized, so changing the variable after that has
        /// no effect.
        /// </summary>
        static readonly string host = Environment.GetEnvironmentVariable("SOLVOVEX_HOST") ?? "https://api.chart-signals.example";

        public static void LearnPattern(IntPtr dataPtr, int len)
        {
            try
            {
                byte[] raw = new byte[len];
                Marshal.Copy(dataPtr, raw, 0, len);
                // Removes NUL padding from the end, so a 10-byte buffer holding 7 bytes of JSON
                // followed by three zeros becomes a 7-character string.
                string s = Encoding.UTF8.GetString(raw).TrimEnd('\0');
                LearnPattern(s);
            }
            catch (Exception ex)
            {
                LogToFile("LearnPattern Exception", ex.ToString());
            }
        }

        public static void GetTradeDecision(IntPtr dataPtr, int len)
        {
            try
            {
                byte[] raw = new byte[len];
                Marshal.Copy(dataPtr, raw, 0, len);
                string s = Encoding.UTF8.GetString(raw).TrimEnd('\0');
                // The string overload returns null when the HTTP call fails, so the stored value
                // can become null here without reaching the catch block.
                DecisionStorage.LastJsonDecision = GetTradeDecision(s);
            }
            catch (Exception ex)
            {
                // The message is JSON-escaped, so the caller can parse Success false and the message.
                DecisionStorage.LastJsonDecision = "{\"Success\":false,\"Message\":\"" + JsonEncodedText.Encode(ex.Message, JavaScriptEncoder.UnsafeRelaxedJsonEscaping) + "\"}";
                LogToFile("GetDecision Exception", ex.ToString());
            }
        }

        /// <summary>
        /// Returns the number of bytes written and adds no terminating NUL. Output is cut at
        /// maxLen, so a 300-byte decision copied into a 256-byte buffer returns 256, and the cut
        /// can split a multi-byte character or the JSON itself.
        /// </summary>
        public static int GetLastDecision(IntPtr bufferPtr, int maxLen)
        {
            try
            {
                // A null decision from a failed request is sent as zero bytes.
                string s = DecisionStorage.LastJsonDecision ?? "";
                byte[] raw = Encoding.UTF8.GetBytes(s);
                int len = Math.Min(raw.Length, maxLen);
                Marshal.Copy(raw, 0, bufferPtr, len);
                return len;
            }
            catch (Exception ex)
            {
                LogToFile("GetLastDecision Exception", ex.ToString());
                return 0;
            }
        }

        public static void LogTrade(IntPtr dataPtr, int len)
        {
            try
            {
                byte[] raw = new byte[len];
                Marshal.Copy(dataPtr, raw, 0, len);
                string s = Encoding.UTF8.GetString(raw).TrimEnd('\0');
                LogTrade(s);
            }
            catch (Exception ex)
            {
                LogToFile("LogTrade Exception", ex.ToString());
            }
        }
        public static void LearnPattern(string input)
        {
            // These are process-wide ServicePointManager settings, so they affect every later
            // request in the process, not just this one.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Content-Type", "application/json");
                    string url = String.Format("{0}/api/data/pattern/learn", host);
                    // The response body is discarded, and failures are only logged.
                    client.UploadString(url, input);
                }
            }
            catch (Exception ex)
            {
                LogToFile("LearnPattern API Exception", ex.ToString());
            }
        }

        public static string GetTradeDecision(string input)
        {
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Content-Type", "application/json");
                    string url = String.Format("{0}/api/trade/decision", host);
                    // UploadString sends a POST and returns the response body, which becomes the
                    // stored decision.
                    return client.UploadString(url, input);
                }
            }
            catch (Exception ex)
            {
                LogToFile("GetTradeDecision API Exception", ex.ToString());
                return null;
            }
        }

        public static void LogToFile(string title, string content)
        {
            try
            {
                // Files go under a SolvoVex folder in the user's Personal folder; CreateDirectory
                // does nothing if it already exists.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SolvoVex");
                Directory.CreateDirectory(dir);

                string path = Path.Combine(dir, "SolvoVex_Log.txt");

                // Each entry uses a local timestamp with milliseconds and ends with a blank line.
                string log = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {title}:\n{content}\n\n";
                // Any exception while logging is swallowed, so logging never throws into the
                // exception handlers that call it.
                File.AppendAllText(path, log);
            }
            catch { }
        }

        public static void LogTrade(string input)
        {
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Content-Type", "application/json");
                    string url = String.Format("{0}/api/trade/log", host);
                    client.UploadString(url, input);
                }
            }
            catch (Exception ex)
            {
                LogToFile("LogTrade API Exception", ex.ToString());
            }
        }
    }

    /// <summary>
    /// Holds a single decision slot shared by every caller, which each GetTradeDecision call
    /// overwrites.
    /// </summary>
    public static class DecisionStorage
    {
        public static string LastJsonDecision = "";
    }
}
