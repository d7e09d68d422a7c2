/*
 * Defines the JSON shapes for an asset inventory and for metadata about generated preview images,
 * plus checks that tie each preview to its original asset and to the exact source files it was
 * rendered from. InputHash builds a canonical digest from the renderer version, asset identity,
 * kind and sorted source bindings. FromProvenance strictly reads a "preview" object from
 * provenance JSON, and Validate checks that metadata against the original asset's id, path and
 * source evidence. AssetPreviewLifecycle uses the stored digests to decide when a preview must be
 * re-rendered and which previews no longer have an asset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// Required.Always makes Newtonsoft reject a document that omits these properties or sets them
    /// to null.
    /// </summary>
    public sealed class AssetInventory
    {
        [JsonProperty("schemaVersion", Required = Required.Always)] public int SchemaVersion { get; set; } = 1;
        [JsonProperty("platform", Required = Required.Always)] public string Platform { get; set; } = "";
        [JsonProperty("assets", Required = Required.Always)] public List<AssetInventoryEntry> Assets { get; set; } = new List<AssetInventoryEntry>();
        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);
    }
    public sealed class AssetInventoryEntry
    {
        [JsonProperty("path", Required = Required.Always)] public string Path { get; set; } = "";
        [JsonProperty("bundle", Required = Required.Always)] public string Bundle { get; set; } = "";
        [JsonProperty("sha256", Required = Required.Always)] public string Sha256 { get; set; } = "";
        /// <summary>
        /// Optional; it stays false when absent.
        /// </summary>
        [JsonProperty("isDependency")] public bool IsDependency { get; set; }
    }

    public sealed class AssetPreviewInput
    {
        [JsonProperty("runtimePath")] public string RuntimePath { get; set; } = "";
        [JsonProperty("sha256")] public string Sha256 { get; set; } = "";
    }

    public sealed class AssetPreviewMetadata
    {
        /// <summary>
        /// This value is part of every input digest and is compared by RequiresRender, so changing
        /// it invalidates all stored previews and forces them to be rendered again.
        /// </summary>
        public const string Renderer = "asset-preview/v2";
        public const string Bundle = "asset_previews";
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; } = 1;
        [JsonProperty("assetId")] public Guid AssetId { get; set; }
        [JsonProperty("assetKey")] public string AssetKey { get; set; } = "";
        [JsonProperty("rendererVersion")] public string RendererVersion { get; set; } = Renderer;
        [JsonProperty("inputSha256")] public string InputSha256 { get; set; } = "";
        [JsonProperty("outputSha256")] public string OutputSha256 { get; set; } = "";
        [JsonProperty("runtimePath")] public string RuntimePath { get; set; } = "";
        [JsonProperty("assetBundleName")] public string AssetBundleName { get; set; } = Bundle;
        [JsonProperty("kind")] public string Kind { get; set; } = "";
        [JsonProperty("sourceBindings")] public List<AssetPreviewInput> SourceBindings { get; set; } = new List<AssetPreviewInput>();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the result is
        /// "assets/generatedpreviews/" followed by those digits and ".png"; an empty Guid is
        /// refused.
        /// </summary>
        public static string PathFor(Guid id)
        {
            if (id == Guid.Empty) throw new InvalidDataException("Preview original asset identity is missing.");
            return "assets/generatedpreviews/" + id.ToString("N") + ".png";
        }
        /// <summary>
        /// Importer settings files are recognised only by a ".meta" ending, in any case; a null
        /// path is not technical.
        /// </summary>
        public static bool IsTechnicalInput(string path) => path != null && path.EndsWith(".meta", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// BitConverter produces "AB-CD-…"; removing the hyphens and lowercasing gives the
        /// 64-character lowercase form that CheckHash requires.
        /// </summary>
        public static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Throws InvalidDataException for a missing identity, bad bindings, an unsafe path or a
        /// malformed hash, so a digest is only produced for well-formed input.
        /// </summary>
        public static string InputHash(Guid id, string key, string kind, IEnumerable<AssetPreviewInput> inputs)
        {
            if (id == Guid.Empty || string.IsNullOrWhiteSpace(key)) throw new InvalidDataException("Preview identity/key missing.");
            if (inputs == null) throw new InvalidDataException("Preview source bindings are missing.");
            // The input is materialized once so the null check, the sort and later checks all see
            // the same rows.
            var rows = inputs.ToArray(); if (rows.Any(row => row == null)) throw new InvalidDataException("Preview source binding is null.");
            // Sorting ordinally by path makes the digest independent of the order the bindings
            // were supplied in.
            rows = rows.OrderBy(row => row.RuntimePath, StringComparer.Ordinal).ToArray();
            // Allows 1 to 1000 bindings. Duplicates are detected after lowercasing, so
            // "Assets/A.png" and "assets/a.png" together count as ambiguous.
            if (rows.Length == 0 || rows.Length > 1000 || rows.Any(row => string.IsNullOrWhiteSpace(row.RuntimePath)) || rows.Select(row => row.RuntimePath.ToLowerInvariant()).Distinct().Count() != rows.Length) throw new InvalidDataException("Preview source bindings are empty or ambiguous.");
            foreach (var row in rows) { SafePath(row.RuntimePath); CheckHash(row.Sha256); }
            // Key and paths are lowercased so case differences do not change the digest. The
            // anonymous type fixes the property order, and Formatting.None keeps the serialized
            // text compact, so the same inputs always hash identically.
            var model = new { rendererVersion = Renderer, assetId = id, assetKey = key.ToLowerInvariant(), kind, sourceBindings = rows.Select(row => new { runtimePath = row.RuntimePath.ToLowerInvariant(), sha256 = row.Sha256.ToLowerInvariant() }) };
            return Hash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model, Formatting.None)));
        }
        /// <summary>
        /// Runs in order: source evidence, identity and location, output hash format, the
        /// recomputed input digest, presence of the asset root, and then each binding's companion
        /// file or evidence. It throws at the first failure.
        /// </summary>
        public void Validate(Guid originalId, string originalPath, IReadOnlyList<AssetSourceEvidence> sources)
        {
            if (sources == null || sources.Any(source => source == null))
                throw new InvalidDataException("Preview original source evidence is missing or null.");
            // The asset key is compared with the original path case-insensitively, but RuntimePath
            // must equal PathFor exactly; Kind must be one of the three listed values.
            if (SchemaVersion != 1 || RendererVersion != Renderer || AssetId != originalId || AssetId == Guid.Empty ||
                !string.Equals(AssetKey, originalPath, StringComparison.OrdinalIgnoreCase) ||
                RuntimePath != PathFor(originalId) || AssetBundleName != Bundle || (Kind != "model" && Kind != "texture" && Kind != "editor-type"))
                throw new InvalidDataException("Preview identity, renderer, path or kind mismatch.");
            CheckHash(OutputSha256);
            // InputHash also re-checks the bindings and throws its own errors before this
            // comparison; because it sorts, the order of bindings stored in the metadata does not
            // matter.
            if (InputSha256 != InputHash(AssetId, AssetKey, Kind, SourceBindings))
                throw new InvalidDataException("Preview input digest differs from its exact source bindings.");
            // The asset key itself must be a content file, not ".meta", and must appear among the
            // bindings.
            if (IsTechnicalInput(AssetKey) ||
                !SourceBindings.Any(input => string.Equals(input.RuntimePath, AssetKey, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Preview source closure omits the original asset root.");
            foreach (var input in SourceBindings)
                if (IsTechnicalInput(input.RuntimePath))
                {
                    // Removes the 5-character ".meta" suffix, so "Assets/Hero.fbx.meta" needs
                    // "Assets/Hero.fbx" to be bound too. A ".meta" binding needs no source
                    // evidence of its own.
                    var companion = input.RuntimePath.Substring(0, input.RuntimePath.Length - 5);
                    if (IsTechnicalInput(companion) ||
                        !SourceBindings.Any(content => string.Equals(content.RuntimePath, companion, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException("Preview importer settings have no content companion: " + input.RuntimePath);
                }
                else if (!sources.Any(source => Matches(input, source)))
                    throw new InvalidDataException("Preview input has no original publisher/source evidence: " + input.RuntimePath);
        }
        /// <summary>
        /// Path and hash must both match the same pair, either the runtime pair or the original
        /// pair, so a runtime path combined with the original file's hash does not match.
        /// </summary>
        private static bool Matches(AssetPreviewInput input, AssetSourceEvidence source)
            => (string.Equals(input.RuntimePath, source.RuntimePath, StringComparison.OrdinalIgnoreCase) && string.Equals(input.Sha256, source.RuntimeFileSha256, StringComparison.OrdinalIgnoreCase)) ||
               (string.Equals(input.RuntimePath, source.OriginalPath, StringComparison.OrdinalIgnoreCase) && string.Equals(input.Sha256, source.OriginalFileSha256, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// JSON and argument errors become InvalidDataException; InvalidDataException thrown while
        /// reading passes through unchanged. The result is null when the document records no
        /// preview.
        /// </summary>
        public static AssetPreviewMetadata FromProvenance(string json)
        {
            try { return ReadProvenance(json); }
            catch (JsonException) { throw new InvalidDataException("Malformed preview metadata JSON."); }
            catch (ArgumentException) { throw new InvalidDataException("Malformed preview metadata JSON."); }
        }
        private static AssetPreviewMetadata ReadProvenance(string json)
        {
            // Duplicate property names raise an error instead of letting the last value win.
            var root = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            var token = root["preview"];
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type != JTokenType.Object) throw new InvalidDataException("Invalid preview metadata.");
            var fields = new[] { "schemaVersion", "assetId", "assetKey", "rendererVersion", "inputSha256", "outputSha256", "runtimePath", "assetBundleName", "kind", "sourceBindings" };
            // Requires exactly the ten listed properties, compared ordinally, so "AssetId" counts
            // as unknown; sourceBindings must be an array.
            if (((JObject)token).Properties().Any(property => !fields.Contains(property.Name, StringComparer.Ordinal)) || fields.Any(field => token[field] == null) || token["sourceBindings"]?.Type != JTokenType.Array) throw new InvalidDataException("Preview metadata fields are incomplete or unsupported.");
            // schemaVersion must be the integer literal 1, so 1.0 or "1" fails. Every other scalar
            // field must be a string. The assetId must round-trip through the "D" format, so
            // uppercase hex or braces are rejected even though TryParseExact accepts uppercase.
            if (token["schemaVersion"]?.Type != JTokenType.Integer || token["schemaVersion"].ToString(Formatting.None) != "1" || fields.Where(field => field != "schemaVersion" && field != "sourceBindings").Any(field => { var value = token[field]; return value == null || value.Type != JTokenType.String; }) || !Guid.TryParseExact((string)token["assetId"], "D", out var id) || (string)token["assetId"] != id.ToString("D")) throw new InvalidDataException("Preview metadata field types or canonical identity are invalid.");
            // Each binding must have exactly two properties, and both runtimePath and sha256 must
            // be strings, which leaves no room for extra fields.
            foreach (var item in (JArray)token["sourceBindings"]) if (!(item is JObject binding) || binding.Properties().Count() != 2 || binding["runtimePath"]?.Type != JTokenType.String || binding["sha256"]?.Type != JTokenType.String) throw new InvalidDataException("Preview source binding fields are invalid.");
            // Only types are checked here; the value rules are left to Validate.
            return token.ToObject<AssetPreviewMetadata>() ?? throw new InvalidDataException("Empty preview metadata.");
        }
        /// <summary>
        /// The recomputed hash is compared ordinally, so only a lowercase stored OutputSha256 can
        /// match; null bytes give false.
        /// </summary>
        public bool MatchesOutput(byte[] bytes) => bytes != null && Hash(bytes) == OutputSha256;
        /// <summary>
        /// Exactly 64 characters of lowercase hex; uppercase digests are rejected.
        /// </summary>
        private static void CheckHash(string hash) { if (hash == null || hash.Length != 64 || hash.Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))) throw new InvalidDataException("Preview SHA-256 is invalid."); }
        /// <summary>
        /// The path must start with Assets/ or Packages/ in any case and use forward slashes only.
        /// Empty, "." or ".." segments are rejected, which also rules out "//" and a trailing
        /// slash; colons and control characters are rejected too.
        /// </summary>
        private static void SafePath(string path) { if (string.IsNullOrWhiteSpace(path) || (!path.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("Packages/", StringComparison.OrdinalIgnoreCase)) || path.Contains("\\") || path.Split('/').Any(part => part.Length == 0 || part == ".." || part == ".") || path.Contains(":") || path.Any(char.IsControl)) throw new InvalidDataException("Preview source path is unsafe."); }
    }
    public static class AssetPreviewLifecycle
    {
        /// <summary>
        /// A render is needed when there is no previous metadata, the renderer changed, the input
        /// digest changed, or the output bytes are null or do not match the stored hash.
        /// </summary>
        public static bool RequiresRender(AssetPreviewMetadata previous, string inputHash, byte[] output)
            => previous == null || previous.RendererVersion != AssetPreviewMetadata.Renderer || previous.InputSha256 != inputHash || !previous.MatchesOutput(output);
        /// <summary>
        /// Returns the previous entries whose AssetId is absent from the current ids, keeping their
        /// original order; duplicate current ids are harmless.
        /// </summary>
        public static IReadOnlyList<AssetPreviewMetadata> Removed(IEnumerable<AssetPreviewMetadata> previous, IEnumerable<Guid> currentIds)
        { var ids = new HashSet<Guid>(currentIds); return previous.Where(row => !ids.Contains(row.AssetId)).ToArray(); }
    }
}
