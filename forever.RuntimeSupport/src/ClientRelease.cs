/*
 * Checks a JSON release index of client and launcher builds per platform, and decides whether a
 * running client must update, may update or is current. Parse deserializes with Newtonsoft.Json
 * and rejects a format other than 1 or a netcode below 1. It replaces null dictionaries with empty
 * ones and runs Validate on every entry before the index is returned. Evaluate compares netcodes
 * first and dotted version numbers second, using CompareVersions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// All five properties are Required.Always, so Newtonsoft.Json throws during deserialization if
    /// any key is absent from an entry.
    /// </summary>
    public sealed class ClientPlatformRelease
    {
        [JsonProperty(Required = Required.Always)]
        public string Version { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public string Archive { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public string Sha256 { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public long Size { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Executable { get; set; } = "";
    }

    public sealed class ClientReleaseIndex
    {
        public const string FileName = "version.json";

        [JsonProperty(Required = Required.Always)]
        public int FormatVersion { get; set; } = 1;

        [JsonProperty(Required = Required.Always)]
        public string Updated { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public int Netcode { get; set; }

        /// <summary>
        /// Neither version string is marked required, and Parse does not check either of them.
        /// </summary>
        public string ServerVersion { get; set; } = "";
        public string LauncherVersion { get; set; } = "";

        /// <summary>
        /// Required.Always means a "clients" key must be present in the JSON, even if it maps to an
        /// empty object.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, ClientPlatformRelease> Clients { get; set; } =
            new Dictionary<string, ClientPlatformRelease>(StringComparer.Ordinal);

        /// <summary>
        /// Optional. A missing or null "launchers" key leaves Parse with an empty dictionary.
        /// </summary>
        public Dictionary<string, ClientPlatformRelease> Launchers { get; set; } =
            new Dictionary<string, ClientPlatformRelease>(StringComparer.Ordinal);

        public static ClientReleaseIndex Parse(string json)
        {
            // Unknown JSON members are ignored. A bare JSON null deserializes to null and becomes
            // InvalidDataException.
            ClientReleaseIndex index = JsonConvert.DeserializeObject<ClientReleaseIndex>(
                json,
                new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore }) ??
                throw new InvalidDataException("Client release index is empty.");
            if (index.FormatVersion != 1 || index.Netcode <= 0)
                throw new InvalidDataException("Invalid client release index version or netcode.");
            // Guarantees that both dictionaries are non-null before they are iterated here and
            // used later by Evaluate.
            index.Clients = index.Clients ?? new Dictionary<string, ClientPlatformRelease>(
                StringComparer.Ordinal);
            index.Launchers = index.Launchers ?? new Dictionary<string, ClientPlatformRelease>(
                StringComparer.Ordinal);
            foreach (KeyValuePair<string, ClientPlatformRelease> kv in index.Clients)
                Validate(kv.Key, kv.Value, "client");
            foreach (KeyValuePair<string, ClientPlatformRelease> kv in index.Launchers)
                Validate(kv.Key, kv.Value, "launcher");
            return index;
        }

        private static void Validate(
            string platform,
            ClientPlatformRelease release,
            string kind)
        {
            // The platform key must be 2 to 16 ASCII letters or digits. The \z anchor rejects a
            // trailing newline that $ would let through.
            if (!Regex.IsMatch(platform ?? "", "^[A-Za-z0-9]{2,16}\\z"))
                throw new InvalidDataException("Invalid platform key.");
            // The hash must be exactly 64 lowercase hex characters, and the size must be positive.
            // The executable must be a forward-slash relative path with no ".." anywhere.
            if (release == null ||
                !IsVersion(release.Version) ||
                !Regex.IsMatch(release.Sha256 ?? "", "^[a-f0-9]{64}\\z") ||
                release.Size <= 0 ||
                string.IsNullOrWhiteSpace(release.Executable) ||
                release.Executable.Contains("..") ||
                release.Executable.StartsWith("/", StringComparison.Ordinal) ||
                release.Executable.Contains("\\"))
                throw new InvalidDataException("Invalid " + kind + " release for " + platform + ".");
            // The return value is discarded, so only an exception from SafeRelativePath rejects
            // the archive path.
            BundleIndex.SafeRelativePath(release.Archive);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public ClientUpdateState Evaluate(
            string platform,
            int clientNetcode,
            string clientVersion,
            out ClientPlatformRelease release)
        {
            // The lookup runs before the netcode test, so release is filled in even when the
            // result is Required. An unknown or null platform yields null.
            Clients.TryGetValue(platform ?? "", out release);
            // A netcode mismatch forces an update whatever the versions are. Otherwise the update
            // is Optional only when the index version is strictly newer; for example, "1.2.10"
            // against "1.2.9" is Optional.
            if (clientNetcode != Netcode)
                return ClientUpdateState.Required;
            if (release == null || CompareVersions(release.Version, clientVersion) <= 0)
                return ClientUpdateState.UpToDate;
            return ClientUpdateState.Optional;
        }

        public static bool IsVersion(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                Regex.IsMatch(value, "^[0-9]+(\\.[0-9]+){0,3}\\z");
        }

        /// <summary>
        /// Compares part by part as numbers, so "1.10" is greater than "1.9". Missing parts count
        /// as 0, so "1.2" equals "1.2.0". A part that NumberStyles.None cannot parse, such as "-1",
        /// " 2" or a value that overflows long, also counts as 0.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] left = (a ?? "").Split('.');
            string[] right = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                long x, y;
                x = i < left.Length &&
                    long.TryParse(left[i], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out x) ? x : 0;
                y = i < right.Length &&
                    long.TryParse(right[i], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out y) ? y : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }
    }
}
