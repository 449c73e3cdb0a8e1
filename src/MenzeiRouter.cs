/*
 * Sends a launch to one of three targets and exits with 0 on the first success or 1 when all fail.
 * Main first looks for a barcode in the arguments. If it finds one, it offers it over loopback TCP
 * to a running process that must greet with HandoffMagic. Otherwise it starts the WindowsPosExe
 * executable, then the RealMenzeiExe executable, passing each the original arguments rebuilt into
 * one line. Settings come from an ini file beside the executable, and each step is appended to the
 * configured log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace MenzeiRouter
{
    internal static class Program
    {
        private const string Version = "MenzeiRouterVersion=3";
        private const int HandoffPort = 50327;
        private const string HandoffMagic = "TAXREFUNDPOS/1";
        private const int HandoffTimeoutMs = 3000;
        /// <summary>
        /// Passed to AllowSetForegroundWindow so that whichever process is started or handed the
        /// barcode may bring its window to the front.
        /// </summary>
        private const int AsfwAny = -1;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [STAThread]
        private static int Main(string[] args)
        {
            if (args != null)
            {
                // Any argument equal to --selftest, in any case, returns 0 before the ini is read
                // or anything is logged.
                foreach (string a in args) if (string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase)) return 0;
            }

            string selfExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string baseDir = Path.GetDirectoryName(selfExe) ?? Environment.CurrentDirectory;
            string selfName = Path.GetFileNameWithoutExtension(selfExe);
            Ini ini = Ini.Load(Path.Combine(baseDir, "MenzeiRouter.ini"));

            string logFile = Resolve(ini.Get("LogFile", "MenzeiRouter.log"), baseDir);
            Action<string> log = m => TryLog(logFile, m);

            string argLine = BuildArgLine(args);
            log(Version + " launched args=[" + argLine + "]");

            try { AllowSetForegroundWindow(AsfwAny); } catch (Exception e) { log("AllowSetForegroundWindow failed: " + e.Message); }

            string barcode = BarcodeOf(args);
            // Only a successful hand-off ends the run here; a failed hand-off falls through to
            // starting an executable.
            if (barcode != null && TryHandOff(barcode, log))
            {
                log("-> handed to running windowsPOS");
                return 0;
            }

            string winpos = Resolve(ini.Get("WindowsPosExe", ""), baseDir);
            if (!string.IsNullOrEmpty(winpos) && File.Exists(winpos))
            {
                if (TryStart(winpos, argLine, log)) { log("-> windowsPOS: " + winpos); return 0; }
            }
            else log("windowsPOS not found (WindowsPosExe=" + ini.Get("WindowsPosExe", "") + ")");

            // The default is the router's own file name plus .real.exe, for example
            // MenzeiRouter.real.exe in the same folder.
            string real = Resolve(ini.Get("RealMenzeiExe", selfName + ".real.exe"), baseDir);
            if (!string.IsNullOrEmpty(real) && File.Exists(real))
            {
                if (TryStart(real, argLine, log)) { log("-> real vendor: " + real); return 0; }
            }
            else log("real vendor exe not found (tried " + real + ")");

            // Also reached when a target file existed but starting it threw; TryStart has already
            // logged that reason.
            log("ERROR: neither windowsPOS nor the real vendor exe could be launched");
            return 1;
        }

        /// <summary>Extract a refund barcode from the first argument that starts with at least 13 digits.</summary>
        private static string BarcodeOf(string[] args)
        {
            // A leading /start is stripped, then up to 16 leading digits are taken. For example,
            // "/start 4901234567890AB" gives the 13 digits 4901234567890, and an argument of 18
            // digits gives its first 16. An argument with fewer than 13 digits is skipped.
            foreach (string raw in args)
            {
                string s = raw.Trim();
                if (s.StartsWith("/start", StringComparison.OrdinalIgnoreCase)) s = s.Substring(6).Trim();
                int len = 0;
                while (len < s.Length && len < 16 && s[len] >= '0' && s[len] <= '9') len++;
                if (len >= 13) return s.Substring(0, len);
            }
            return null;
        }

        private static bool TryHandOff(string barcode, Action<string> log)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult r = client.BeginConnect(IPAddress.Loopback, HandoffPort, null, null);
                    // If the connect is refused, EndConnect throws a SocketException and the
                    // method returns false without logging.
                    if (!r.AsyncWaitHandle.WaitOne(HandoffTimeoutMs)) { log("hand-off: connect timed out"); return false; }
                    client.EndConnect(r);
                    client.ReceiveTimeout = HandoffTimeoutMs;
                    client.SendTimeout = HandoffTimeoutMs;

                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, new UTF8Encoding(false));
                    // The listener must speak first; a closed stream gives a null greeting, which
                    // also fails this check.
                    string greeting = reader.ReadLine();
                    if (greeting != HandoffMagic) { log("hand-off: port 50327 is not windowsPOS (" + greeting + ")"); return false; }

                    // The barcode is sent as one newline-terminated UTF-8 line. Success means only
                    // that it was written; no reply is read.
                    byte[] data = Encoding.UTF8.GetBytes(barcode + "\n");
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    return true;
                }
            }
            catch (SocketException) { return false; }
            catch (Exception e) { log("hand-off failed: " + e.Message); return false; }
        }

        private static bool TryStart(string exe, string argLine, Action<string> log)
        {
            try
            {
                // The working directory is the target's own folder, so the target resolves its
                // relative paths from there and not from the router's folder.
                Process.Start(new ProcessStartInfo(exe, argLine) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory });
                return true;
            }
            catch (Exception e) { log("start failed for " + exe + ": " + e.Message); return false; }
        }

        private static string BuildArgLine(string[] args)
        {
            var sb = new StringBuilder();
            // Arguments that contain a space are wrapped in quotes, so ["/start", "a b"] becomes
            // /start "a b".
            foreach (string raw in args) { if (sb.Length > 0) sb.Append(' '); if (raw.IndexOf(' ') >= 0) sb.Append('"').Append(raw).Append('"'); else sb.Append(raw); }
            return sb.ToString();
        }

        private static string Resolve(string path, string baseDir)
        {
            // An empty path gives "", which the File.Exists checks in Main treat as not found.
            if (string.IsNullOrEmpty(path)) return "";
            string p = Environment.ExpandEnvironmentVariables(path);
            // Environment variables are expanded first. A relative result such as pos\POS.exe is
            // made absolute under baseDir.
            return Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(baseDir, p));
        }

        private static void TryLog(string file, string msg)
        {
            // Logging errors are swallowed, so an unwritable log never stops the routing.
            try { File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine, Encoding.UTF8); } catch { }
        }
    }

    internal sealed class Ini
    {
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Ini Load(string path)
        {
            var ini = new Ini();
            try
            {
                if (!File.Exists(path)) return ini;
                foreach (string line in File.ReadAllLines(path))
                {
                    string t = line.Trim();
                    // Section headers are ignored, so keys from every section share one map, and
                    // the later of two duplicate keys wins.
                    if (t.Length == 0 || t[0] == ';' || t[0] == '#' || t[0] == '[') continue;
                    int eq = t.IndexOf('=');
                    // The check eq > 0 skips lines that start with '='. For example, "LogFile =
                    // x.log" stores the key LogFile with the value x.log.
                    if (eq > 0) ini._map[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                }
            }
            catch { }
            // A read error leaves the map empty, so every Get returns its fallback.
            return ini;
        }

        /// <summary>
        /// An empty value counts as missing, so "WindowsPosExe=" returns the fallback.
        /// </summary>
        public string Get(string key, string fallback) { string v; return _map.TryGetValue(key, out v) && !string.IsNullOrEmpty(v) ? v : fallback; }
    }
}
