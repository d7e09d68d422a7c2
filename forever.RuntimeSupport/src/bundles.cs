/*
 * Parses and checks a JSON index of an asset bundle release: a root file plus named bundles, each
 * with a relative path, size, SHA-256 and a 32-hex-digit hash. Parse rejects unknown members,
 * absent required fields, an unsupported version or platform, and an empty bundle map. For
 * published indexes it also requires a 64-hex release, then validates every path and file entry
 * and refuses shared file paths. SafeRelativePath is reused by the client release index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

/// <summary>Signed index for a content-addressable external asset bundle release.</summary>
public sealed class BundleIndex
{
    [JsonProperty(Required = Required.Always)]
    public int FormatVersion { get; set; } = 1;

    [JsonProperty(Required = Required.Always)]
    public string Platform { get; set; } = "";

    [JsonProperty(Required = Required.Always)]
    public string UnityVersion { get; set; } = "";

    [JsonProperty(Required = Required.Always)]
    public string Release { get; set; } = "";

    [JsonProperty(Required = Required.Always)]
    public BundleFile Root { get; set; } = new();

    [JsonProperty(Required = Required.Always)]
    public Dictionary<string, BundleFile> Bundles { get; set; } =
        new(StringComparer.Ordinal);

    public static BundleIndex Parse(string json, bool published = true)
    {
        // Unknown members are rejected, and declared fields must match this
        // format version exactly.
        var settings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Error
        };
        var value = JsonConvert.DeserializeObject<BundleIndex>(json, settings)
            ?? throw new InvalidDataException("Bundle index is empty.");
        // && binds tighter than ||, so the platform must be Win64 or Linux64, and the release
        // format is checked only when published is true.
        if (value.FormatVersion != 1 ||
            value.Platform != "Win64" && value.Platform != "Linux64" ||
            string.IsNullOrWhiteSpace(value.UnityVersion) ||
            value.Bundles.Count == 0 ||
            published && !Regex.IsMatch(value.Release, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Invalid bundle index version, platform or release.");
        // The comparison is case-insensitive and seeded with the root, so "a/X.bundle" and
        // "A/x.bundle" count as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ValidateFile(value.Root);
        paths.Add(value.Root.File);
        foreach (var pair in value.Bundles)
        {
            // The bundle name is checked as a path too, but only the file values enter the
            // duplicate check.
            SafeRelativePath(pair.Key);
            ValidateFile(pair.Value);
            if (!paths.Add(pair.Value.File))
                throw new InvalidDataException("Duplicate bundle file.");
        }
        return value;
    }

    public static string SafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 240 ||
            path.StartsWith("/", StringComparison.Ordinal) || path.Contains("\\") ||
            path.Contains(":") || path.Contains("%") || path.Contains("?") || path.Contains("#"))
            throw new InvalidDataException("Invalid bundle-relative path.");
        // Each segment must start with a letter, digit, '_' or '-', so "x.bundle" passes while
        // ".hidden" fails, as do the empty segments produced by "a//b" or a trailing '/'.
        foreach (var segment in path.Split('/'))
            if (segment == "." || segment == ".." || !Regex.IsMatch(segment, "^[a-zA-Z0-9_-][a-zA-Z0-9_.-]*$"))
                throw new InvalidDataException("Invalid bundle path segment.");
        return path;
    }

    private static void ValidateFile(BundleFile file)
    {
        SafeRelativePath(file.File);
        if (file.Size < 1 ||
            !Regex.IsMatch(file.Sha256, "^[a-f0-9]{64}$") ||
            !Regex.IsMatch(file.Hash, "^[a-f0-9]{32}$"))
            throw new InvalidDataException("Invalid bundle file integrity metadata.");
    }
}
