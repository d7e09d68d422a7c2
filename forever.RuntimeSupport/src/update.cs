/*
 * Parses a version.json release index listing per-platform client and launcher downloads, and
 * decides whether a client must, may or need not update. Parse ignores unknown members but
 * requires format version 1 and a positive netcode. It checks each entry's platform key, numeric
 * dotted version, SHA-256, size, executable and archive path. Evaluate tests the netcode first and
 * compares versions only when it matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

public sealed class ClientReleaseIndex
{
    public const string FileName = "version.json";

    [JsonProperty(Required = Required.Always)]
    public int FormatVersion { get; set; } = 1;
    [JsonProperty(Required = Required.Always)]
    public string Updated { get; set; } = "";
    public string ServerVersion { get; set; } = "";
    public string LauncherVersion { get; set; } = "";
    [JsonProperty(Required = Required.Always)]
    public int Netcode { get; set; }
    [JsonProperty(Required = Required.Always)]
    public Dictionary<string, ClientPlatformRelease> Clients { get; set; } =
        new(StringComparer.Ordinal);
    public Dictionary<string, ClientPlatformRelease> Launchers { get; set; } =
        new(StringComparer.Ordinal);

    public static ClientReleaseIndex Parse(string json)
    {
        var settings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore
        };
        var index = JsonConvert.DeserializeObject<ClientReleaseIndex>(json, settings)
            ?? throw new InvalidDataException("Client release index is empty.");
        if (index.FormatVersion != 1 || index.Netcode <= 0)
            throw new InvalidDataException("Invalid client release index version or netcode.");
        // Null maps are replaced with empty ones so the loops below and Evaluate can enumerate and
        // look up without null checks.
        index.Clients ??= new(StringComparer.Ordinal);
        index.Launchers ??= new(StringComparer.Ordinal);
        foreach (var pair in index.Clients) Validate(pair.Key, pair.Value, "client");
        foreach (var pair in index.Launchers) Validate(pair.Key, pair.Value, "launcher");
        return index;
    }

    private static void Validate(string platform, ClientPlatformRelease release, string kind)
    {
        if (!Regex.IsMatch(platform ?? "", "^[A-Za-z0-9]{2,16}$"))
            throw new InvalidDataException("Invalid platform key.");
        // The executable only rejects "..", a leading '/' and backslashes, while the archive goes
        // through the stricter BundleIndex.SafeRelativePath.
        if (release == null || !IsVersion(release.Version) ||
            !Regex.IsMatch(release.Sha256 ?? "", "^[a-f0-9]{64}$") || release.Size <= 0 ||
            string.IsNullOrWhiteSpace(release.Executable) ||
            release.Executable.Contains("..") || release.Executable.StartsWith("/", StringComparison.Ordinal) ||
            release.Executable.Contains("\\"))
            throw new InvalidDataException("Invalid " + kind + " release for " + platform + ".");
        BundleIndex.SafeRelativePath(release.Archive);
    }

    public string ToJson()
    {
        return JsonConvert.SerializeObject(this, Formatting.Indented);
    }

    public ClientUpdateState Evaluate(string platform, int clientNetcode,
                                      string clientVersion, out ClientPlatformRelease release)
    {
        Clients.TryGetValue(platform ?? "", out release);
        // A netcode mismatch returns Required even when the client's version is newer or its
        // platform has no entry.
        if (clientNetcode != Netcode) return ClientUpdateState.Required;
        // A matching netcode with no entry for the platform counts as up to date.
        if (release == null) return ClientUpdateState.UpToDate;
        // Optional only when the published version is greater; for example, release "1.2" against
        // client "1.1.9" gives Optional.
        return CompareVersions(release.Version, clientVersion) <= 0
            ? ClientUpdateState.UpToDate : ClientUpdateState.Optional;
    }

    public static bool IsVersion(string value)
    {
        return !string.IsNullOrEmpty(value) &&
            Regex.IsMatch(value, "^[0-9]+(\\.[0-9]+){0,3}$");
    }

    /// <summary>Numeric comparison avoids treating 1.10.0 as older than 1.9.0.</summary>
    public static int CompareVersions(string a, string b)
    {
        var left = (a ?? "").Split('.');
        var right = (b ?? "").Split('.');
        // Missing or unparsable parts count as 0, so "1.2" equals "1.2.0". For 1.10.0 against
        // 1.9.0 the second parts give 10 > 9, so the result is 1. NumberStyles.None rejects signs
        // and whitespace.
        for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            long l = i < left.Length && long.TryParse(left[i], NumberStyles.None,
                CultureInfo.InvariantCulture, out long leftValue) ? leftValue : 0;
            long r = i < right.Length && long.TryParse(right[i], NumberStyles.None,
                CultureInfo.InvariantCulture, out long rightValue) ? rightValue : 0;
            if (l != r) return l.CompareTo(r);
        }
        return 0;
    }
}

public sealed class ClientPlatformRelease
{
    [JsonProperty(Required = Required.Always)]
    public string Version { get; set; } = "";
    [JsonProperty(Required = Required.Always)]
    public string Archive { get; set; } = "";
    [JsonProperty(Required = Required.Always)]
    public long Size { get; set; }
    [JsonProperty(Required = Required.Always)]
    public string Sha256 { get; set; } = "";
    [JsonProperty(Required = Required.Always)]
    public string Executable { get; set; } = "";
}
