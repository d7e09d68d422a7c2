/*
 * Text file asking one server process to stop after a drain period. Format writes pid, drain and
 * id lines, and Parse reads them back. TryRead returns a request only when the file is readable
 * and its pid matches the calling process. Parse and TryRead signal every failure with null
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport {
    /// <summary>Small local file request for graceful shutdown.</summary>
    public sealed class ServerStopRequest {
        public const int DefaultDrainSeconds = 15;
        public const int MaxDrainSeconds = 600;

        public int ProcessId { get; set; }
        public int DrainSeconds { get; set; } = DefaultDrainSeconds;
        public string RequestId { get; set; } = "";

        public string Format() =>
            string.Format(CultureInfo.InvariantCulture, "pid={0}\ndrain={1}\nid={2}\n",
                ProcessId, DrainSeconds, RequestId);

        public static ServerStopRequest Parse(string text) {
            // Blank text, a missing pid, a pid of 0 or less, or a drain that is not plain digits
            // all give null.
            if (string.IsNullOrWhiteSpace(text)) return null;
            var request = new ServerStopRequest();
            var found = false;
            foreach (var raw in text.Split('\n')) {
                // Each line is trimmed, which also removes a trailing "\r" when the file has CRLF
                // line endings.
                var line = raw.Trim();
                var separator = line.IndexOf('=');
                if (separator <= 0) continue;
                var key = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();
                int number;
                if (key == "pid") {
                    if (!int.TryParse(value, NumberStyles.None,
                            CultureInfo.InvariantCulture, out number) || number <= 0)
                        return null;
                    request.ProcessId = number; found = true;
                } else if (key == "drain") {
                    if (!int.TryParse(value, NumberStyles.None,
                            CultureInfo.InvariantCulture, out number)) return null;
                    // NumberStyles.None rules out negative values. Anything above 600 is capped,
                    // so "drain=900" gives 600 and "drain=0" is kept.
                    request.DrainSeconds = Math.Min(number, MaxDrainSeconds);
                } else if (key == "id") request.RequestId = value;
            }
            return found ? request : null;
        }

        public static void Write(string path, ServerStopRequest request) {
            var target = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // A unique temporary name keeps two writers from sharing one side file. Replace or
            // Move then swaps the complete file in.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, request.Format(), new UTF8Encoding(false));
            if (File.Exists(target)) File.Replace(temporary, target, null);
            else File.Move(temporary, target);
        }

        public static ServerStopRequest TryRead(string path, int ownProcessId) {
            string text;
            try {
                if (!File.Exists(path)) return null;
                text = File.ReadAllText(path);
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
            var request = Parse(text);
            // A request addressed to a different process id is ignored.
            return request == null || request.ProcessId != ownProcessId ? null : request;
        }
    }
}
