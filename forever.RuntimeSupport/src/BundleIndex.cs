/*
 * Loads and checks a JSON bundle index that names a root file and a set of keyed bundle files,
 * each with size, checksum and digest metadata. Parse deserializes strictly, then checks the
 * header fields and runs every file entry through ValidateFile, which checks the file name with
 * SafeRelativePath. Last, it checks the optional preview digests against the bundle list. Any
 * failed check throws InvalidDataException, so a returned index has passed all of them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace forever.RuntimeSupport
{
    public sealed class BundleIndex
    {
        [JsonProperty(Required = Required.Always)] public int FormatVersion { get; set; } = 1;
        [JsonProperty(Required = Required.Always)] public string Platform { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string UnityVersion { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string Release { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public BundleFile Root { get; set; } = new BundleFile();
        [JsonProperty(Required = Required.Always)] public Dictionary<string, BundleFile> Bundles { get; set; } = new Dictionary<string, BundleFile>(StringComparer.Ordinal);
        [JsonProperty("previewOutputSha256", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, string> PreviewOutputSha256 { get; set; }

        /// <summary>
        /// When published is false, the Release string is not checked for the 64-hex form, so an
        /// unpublished index may carry any release text.
        /// </summary>
        public static BundleIndex Parse(string json, bool published = true)
        {
            // MissingMemberHandling.Error rejects unknown JSON properties and Required.Always
            // rejects absent ones. A bare JSON null deserializes to null and is reported as an
            // empty index.
            var index = JsonConvert.DeserializeObject<BundleIndex>(json, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error }) ?? throw new InvalidDataException("Bundle index is empty.");
            if (index.FormatVersion != 1 || (index.Platform != "Win64" && index.Platform != "Linux64" && index.Platform != "OSX") || string.IsNullOrWhiteSpace(index.UnityVersion) || index.Bundles.Count == 0 || published && !Regex.IsMatch(index.Release, "^[a-f0-9]{64}\\z")) throw new InvalidDataException("Invalid bundle index version, platform or release.");
            // File names must be unique across the root and all bundles, ignoring case, so
            // "data/a.bundle" and "Data/A.bundle" clash. Dictionary keys are only path-checked,
            // never added to this set.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ValidateFile(index.Root); names.Add(index.Root.File);
            foreach (var bundle in index.Bundles)
            {
                SafeRelativePath(bundle.Key); ValidateFile(bundle.Value);
                if (!names.Add(bundle.Value.File)) throw new InvalidDataException("Duplicate bundle file.");
            }
            if (index.PreviewOutputSha256 != null)
            {
                // Each key's file name must be a GUID in N form (32 hex digits, no dashes), and
                // the full key must equal what PathFor builds from that GUID. Each value must be
                // 64 lowercase hex digits, and the index must contain the preview bundle.
                foreach (var preview in index.PreviewOutputSha256)
                    if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(preview.Key), "N", out _) || preview.Key != AssetPreviewMetadata.PathFor(Guid.ParseExact(Path.GetFileNameWithoutExtension(preview.Key), "N")) || !Regex.IsMatch(preview.Value ?? "", "^[a-f0-9]{64}\\z") || !index.Bundles.ContainsKey(AssetPreviewMetadata.Bundle)) throw new InvalidDataException("Invalid preview output/release binding.");
            }
            return index;
        }
        /// <summary>
        /// Returns the input unchanged so callers can validate inline. For example
        /// "maps/forest.bundle" passes, while "maps//forest" (empty segment), "maps/.hidden"
        /// (leading dot), "C:x" and any path with a backslash throw.
        /// </summary>
        public static string SafeRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 240 || path.StartsWith("/", StringComparison.Ordinal) || path.Contains("\\") || path.Contains(":") || path.Contains("%") || path.Contains("?") || path.Contains("#")) throw new InvalidDataException("Invalid bundle-relative path.");
            foreach (var segment in path.Split('/')) if (segment == "." || segment == ".." || !Regex.IsMatch(segment, "^[a-zA-Z0-9_-][a-zA-Z0-9_.-]*\\z")) throw new InvalidDataException("Invalid bundle path segment.");
            return path;
        }
        static void ValidateFile(BundleFile file)
        {
            SafeRelativePath(file.File);
            // Size must be at least 1, Sha256 must be 64 lowercase hex digits and Hash 32; Crc is
            // not checked.
            if (file.Size < 1 || !Regex.IsMatch(file.Sha256, "^[a-f0-9]{64}\\z") || !Regex.IsMatch(file.Hash, "^[a-f0-9]{32}\\z")) throw new InvalidDataException("Invalid bundle file integrity metadata.");
        }
    }

    public sealed class BundleFile
    {
        [JsonProperty(Required = Required.Always)]
        public string File { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public long Size { get; set; }

        [JsonProperty(Required = Required.Always)]
        public uint Crc { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Hash { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public string Sha256 { get; set; } = "";
    }
}
