/*
 * Server readiness heartbeat file. Its first line is a round-trip UTC timestamp and its second is
 * registration=open, closed or unknown. A reader treats the server as online only while the
 * timestamp is at most 15 seconds old.
 */
using System;
using System.Globalization;
using System.IO;

namespace forever.RuntimeSupport {
    public static class ServerAvailability {
        public const int LifetimeSeconds = 15;
        public static string DefaultPath => Path.Combine(RuntimePaths.ConfigurationDirectory(), "status", "server-ready.txt");

        public static void Write(string path, DateTime utcNow, bool? registrationOpen = null) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The text is written to a side file and then swapped in, so readers see either the
            // old heartbeat or the new one, never a partial write.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, utcNow.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                + "\nregistration=" + (registrationOpen.HasValue
                    ? (registrationOpen.Value ? "open" : "closed") : "unknown"));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        public static bool IsOnline(string path, DateTime utcNow) {
            if (!File.Exists(path)) return false;
            var heartbeat = File.ReadAllText(path).Split('\n')[0];
            DateTime written;
            if (!DateTime.TryParse(heartbeat, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out written))
                throw new InvalidDataException("Invalid server readiness heartbeat.");
            // Written at 12:00:00 and checked at 12:00:10 gives age 10, so online; at 12:00:16 it
            // is offline. A timestamp in the future also counts as offline.
            var age = (utcNow.ToUniversalTime() - written.ToUniversalTime()).TotalSeconds;
            return age >= 0 && age <= LifetimeSeconds;
        }

        public static bool? RegistrationOpen(string path, DateTime utcNow) {
            // A stale or missing heartbeat gives false, not null. A second line that is not one of
            // the three known values throws.
            if (!IsOnline(path, utcNow)) return false;
            var lines = File.ReadAllLines(path);
            if (lines.Length < 2 || lines[1] == "registration=unknown") return null;
            if (lines[1] == "registration=open") return true;
            if (lines[1] == "registration=closed") return false;
            throw new InvalidDataException("Invalid registration status heartbeat.");
        }
    }
}
