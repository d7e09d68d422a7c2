/*
 * Parses and checks a short key=value notice that a server process writes about a client release,
 * and turns it into a German chat message. Parsing accepts only a notice from the expected
 * process, with a known phase, a bounded and restricted version, a positive netcode and a Guid id.
 */
using System;
using System.Globalization;
using System.IO;

namespace forever.RuntimeSupport {
    public sealed class ServerReleaseNotice {
        public string Phase { get; private set; } = "";
        public string Version { get; private set; } = "";
        public string Id { get; private set; } = "";
        public int ProcessId { get; private set; }
        public int Netcode { get; private set; }

        public static ServerReleaseNotice Parse(string text, int processId) {
            if (text == null || text.Length > 512)
                throw new InvalidDataException("Invalid release notice size.");
            var notice = new ServerReleaseNotice();
            // Lines without '=' or starting with '=' are skipped, and unknown keys are ignored. A
            // repeated key overwrites the earlier value. Values are trimmed but keys are not.
            foreach (var line in text.Split('\n')) {
                var split = line.IndexOf('=');
                if (split < 1) continue;
                var key = line.Substring(0, split);
                var value = line.Substring(split + 1).Trim();
                switch (key) {
                    case "pid":
                        int parsedProcess;
                        // NumberStyles.None accepts digits only: no sign, so negative numbers fail
                        // here.
                        if (!int.TryParse(value, NumberStyles.None,
                                CultureInfo.InvariantCulture, out parsedProcess))
                            throw new InvalidDataException("Invalid release notice process.");
                        notice.ProcessId = parsedProcess; break;
                    case "phase": notice.Phase = value; break;
                    case "version": notice.Version = value; break;
                    case "netcode":
                        int netcode;
                        if (!int.TryParse(value, NumberStyles.None,
                                CultureInfo.InvariantCulture, out netcode))
                            throw new InvalidDataException("Invalid release notice netcode.");
                        notice.Netcode = netcode;
                        break;
                    case "id": notice.Id = value; break;
                }
            }
            Guid parsedId;
            // A notice whose pid differs from the expected process is rejected as stale.
            if (notice.ProcessId <= 0 || notice.ProcessId != processId
                || (notice.Phase != "building" && notice.Phase != "published")
                || notice.Version.Length == 0 || notice.Version.Length > 64
                || notice.Netcode <= 0 || !Guid.TryParse(notice.Id, out parsedId))
                throw new InvalidDataException("Invalid or stale release notice.");
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits; only '.', '-' and
            // '_' are allowed besides them.
            foreach (var character in notice.Version)
                if (!char.IsLetterOrDigit(character) && character != '.'
                    && character != '-' && character != '_')
                    throw new InvalidDataException("Invalid release version.");
            return notice;
        }

        public string Message(int runningNetcode) {
            var message = Phase == "building"
                ? "[Server] Client-Version " + Version + " wird vorbereitet."
                : "[Server] Client-Version " + Version + " ist jetzt im Launcher verfügbar.";
            // The extra sentence is added only when the notice's netcode is higher than the
            // running one.
            if (Netcode > runningNetcode)
                message += " Beim nächsten Server-Update ist diese neue Client-Version erforderlich (Netcode-Änderung).";
            return message;
        }
    }
}
