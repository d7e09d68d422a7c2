/*
 * Reads a package's asset provenance JSON and decides whether its sources may ship in a requested
 * form. Parse loads the text strictly into an AssetProvenanceDocument. RequireDistribution then
 * uses CurrentSources to keep only the highest-numbered entry for each source key and role, and
 * passes each kept entry to AssetSourceEvidence.RequireDistribution. That check accepts one of two
 * review paths. One is a publisher license with known terms and web URLs. The other is a legacy
 * owner attestation, bound to an embedded file/hash allowlist whose SHA-256 must match. The code's
 * own checks fail by throwing InvalidDataException; per-source messages carry the asset ID, source
 * key and role.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>Package-level sources approved by this official runtime.</summary>
    public sealed class AssetProvenanceDocument
    {
        /// <summary>
        /// Required.Always makes ToObject throw if the property is absent, but Parse has already
        /// rejected any value other than integer 1 before conversion.
        /// </summary>
        [JsonProperty("schemaVersion", Required = Required.Always)]
        public int SchemaVersion { get; set; }

        /// <summary>
        /// Omitted from serialized output when null; none of the validation in this file reads it.
        /// </summary>
        [JsonProperty("preview", NullValueHandling = NullValueHandling.Ignore)]
        public AssetPreviewMetadata? Preview { get; set; }

        /// <summary>
        /// Every element must be non-null after Parse. Only the latest entry per key and role is
        /// validated by RequireDistribution.
        /// </summary>
        [JsonProperty("sources", Required = Required.Always)]
        public List<AssetSourceEvidence> Sources { get; set; } = new List<AssetSourceEvidence>();

        /// <summary>
        /// Steps run in this order: blank check, strict tree load, trailing-content check, shape
        /// and version check, typed conversion, null-element check. Malformed JSON or duplicate
        /// property names surface as Newtonsoft JsonReaderException rather than
        /// InvalidDataException.
        /// </summary>
        public static AssetProvenanceDocument Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException("Asset provenance is missing.");
            // With DateParseHandling.None, date-like text stays as string tokens while the tree is
            // built. The typed DateTimeOffset? properties are converted later by ToObject.
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            // A repeated property name anywhere in the document throws instead of silently keeping
            // one value. A root that is not a JSON object also fails here.
            var root = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Drains the reader after the root object so that only comments may follow it. For
            // example, two concatenated objects are rejected.
            while (reader.Read())
                if (reader.TokenType != JsonToken.Comment)
                    throw new InvalidDataException("Additional content after asset provenance document.");
            // Checks the raw tokens before typed conversion. For example, "schemaVersion": "1" (a
            // string) or 2 is rejected, as is a missing or non-array "sources".
            if (!(root["schemaVersion"] is JToken schemaVersion) || schemaVersion.Type != JTokenType.Integer ||
                schemaVersion.Value<int>() != 1 ||
                !(root["sources"] is JToken sources) || sources.Type != JTokenType.Array)
                throw new InvalidDataException("Unsupported or incomplete asset provenance document.");
            var document = root.ToObject<AssetProvenanceDocument>();
            if (document == null)
                throw new InvalidDataException("Asset provenance document is null.");
            // A JSON null inside the sources array becomes a null list element. Rejecting it here
            // lets CurrentSources and RequireDistribution dereference every entry.
            if (document.Sources.Any(source => source == null))
                throw new InvalidDataException("Asset provenance contains a null source.");
            return document;
        }

        /// <summary>Latest entry per source asset and component role, in ordinal order.</summary>
        public IReadOnlyList<AssetSourceEvidence> CurrentSources()
        {
            // ValueTuple keys compare strings with default ordinal, case-sensitive equality, so
            // "Mesh" and "mesh" count as different roles.
            var latest = new Dictionary<(string Source, string Role), AssetSourceEvidence>();
            foreach (var source in Sources)
            {
                // Identity is validated before grouping, so a single incomplete entry fails the
                // whole call even if it would have been superseded.
                if (string.IsNullOrWhiteSpace(source.SourceAssetKey) || string.IsNullOrWhiteSpace(source.ComponentRole) || source.EntryNo <= 0)
                    throw new InvalidDataException("Asset source identity or server entry number is missing.");
                var key = (source.SourceAssetKey, source.ComponentRole);
                // Example for one key: entry numbers 3, 5, 4 in list order keep 5. The 4 is
                // skipped because 5 > 4. An entry equal to the one currently kept for its key
                // throws.
                if (latest.TryGetValue(key, out var existing))
                {
                    if (existing.EntryNo == source.EntryNo)
                        throw new InvalidDataException("Duplicate asset source entry number.");
                    if (existing.EntryNo > source.EntryNo)
                        continue;
                }
                latest[key] = source;
            }
            // Ordinal sorting gives the same output order on every culture. Empty Sources yields
            // an empty array.
            return latest.Values.OrderBy(source => source.SourceAssetKey, StringComparer.Ordinal)
                .ThenBy(source => source.ComponentRole, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Checks only the current entries, stopping at the first that fails, and returns them on
        /// success. Superseded entries are never validated.
        /// </summary>
        public IReadOnlyList<AssetSourceEvidence> RequireDistribution(Guid assetId, AssetDistribution distribution)
        {
            if (assetId == Guid.Empty)
                throw new InvalidDataException("Asset ID is missing.");
            // Rechecked because SchemaVersion is publicly settable after Parse.
            if (SchemaVersion != 1)
                throw new InvalidDataException("Unsupported asset provenance version.");
            var current = CurrentSources();
            if (current.Count == 0)
                throw new InvalidDataException("Asset has no source or package evidence: " + assetId);
            foreach (var source in current)
                source.RequireDistribution(assetId, distribution);
            return current;
        }
    }

    /// <summary>Reviewed source = package + license basis + source identity + hashes.</summary>
    public sealed class AssetSourceEvidence
    {
        /// <summary>
        /// Must be positive. Within one source key and role, the highest number is the current
        /// entry.
        /// </summary>
        public long EntryNo { get; set; }
        public Guid AssetId { get; set; }
        public string PackageKey { get; set; } = "";
        public string PackageName { get; set; } = "";
        public string PackageVersion { get; set; } = "";
        public string Creator { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string SourceUrl { get; set; } = "";
        /// <summary>Direct archive used for reproducible acquisition; not download or click proof.</summary>
        public string DownloadUrl { get; set; } = "";
        public string SourceRepository { get; set; } = "";
        public string SourceCommit { get; set; } = "";
        /// <summary>Entire upstream archive preserved for chain of custody.</summary>
        public string OriginalArchiveName { get; set; } = "";
        public string OriginalArchiveSha256 { get; set; } = "";
        /// <summary>Usage rule proven by the retained archive/official source.</summary>
        public string LicenseId { get; set; } = "";
        public string LicenseVersion { get; set; } = "";
        public string LicenseUrl { get; set; } = "";
        /// <summary>License evidence location (web URL, relative path or sha256:...).</summary>
        public string LicenseEvidenceUri { get; set; } = "";
        public string LicenseEvidenceSha256 { get; set; } = "";
        public string RequiredAttribution { get; set; } = "";
        public string ModificationNotice { get; set; } = "";
        public string Conditions { get; set; } = "";
        public bool AttributionRequired { get; set; }
        public bool AllowGameUse { get; set; }
        public bool AllowRuntimeDistribution { get; set; }
        public bool AllowSourceRedistribution { get; set; }
        public bool AllowModdingDistribution { get; set; }
        /// <summary>
        /// Both status defaults are "unverified", so an entry that omits them fails the "approved"
        /// check.
        /// </summary>
        public string RightsStatus { get; set; } = "unverified";
        public string PackageRightsStatus { get; set; } = "unverified";
        /// <summary>
        /// The default selects the publisher-license path. An empty value is also treated as that
        /// path.
        /// </summary>
        public string PackageReviewBasis { get; set; } = "publisher-license";
        /// <summary>
        /// The allowlist JSON text and its hex SHA-256 are read only on the legacy owner-attested
        /// path.
        /// </summary>
        public string LegacySourceManifestJson { get; set; } = "";
        public string LegacySourceManifestSha256 { get; set; } = "";
        public string SourceAssetKey { get; set; } = "";
        public string ComponentRole { get; set; } = "";
        public string OriginalPath { get; set; } = "";
        public string OriginalFileSha256 { get; set; } = "";
        public string SourceFormat { get; set; } = "";
        public string RuntimePath { get; set; } = "";
        public string RuntimeFileSha256 { get; set; } = "";
        public string ImportVersion { get; set; } = "";
        public DateTimeOffset? RetrievedAtUtc { get; set; }
        /// <summary>Machine-recorded archive/source import proof; no account is named or required.</summary>
        public DateTimeOffset? FirstRepositoryImportAtUtc { get; set; }
        public string ReviewedBy { get; set; } = "";
        public DateTimeOffset? ReviewedAtUtc { get; set; }

        /// <summary>
        /// Computed from PackageReviewBasis and excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsLegacyOwnerAttested => PackageReviewBasis == "legacy-owner-attested";

        /// <summary>
        /// Runs its checks in sequence and throws at the first failure. The order is: identity,
        /// rights approval, license flags, required text, URL/hash formats, review-path rules, then
        /// attribution.
        /// </summary>
        public void RequireDistribution(Guid assetId, AssetDistribution distribution)
        {
            var label = assetId + " / " + SourceAssetKey + " / " + ComponentRole;
            // The entry must belong to the requested asset, so an entry carrying another asset's
            // ID fails even when its content is valid.
            if (AssetId != assetId || EntryNo <= 0 || string.IsNullOrWhiteSpace(SourceAssetKey) || string.IsNullOrWhiteSpace(ComponentRole))
                throw new InvalidDataException("Asset source identity is invalid: " + label);
            if (RightsStatus != "approved" || PackageRightsStatus != "approved")
                throw new InvalidDataException("Asset or package rights are not approved: " + label);
            // Enum.IsDefined rejects out-of-range casts. Game needs only AllowGameUse;
            // RuntimeBundle, Source and Modding each also need their own flag.
            if (!AllowGameUse || !Enum.IsDefined(typeof(AssetDistribution), distribution) ||
                (distribution == AssetDistribution.RuntimeBundle && !AllowRuntimeDistribution) ||
                (distribution == AssetDistribution.Source && !AllowSourceRedistribution) ||
                (distribution == AssetDistribution.Modding && !AllowModdingDistribution))
                throw new InvalidDataException("Asset license does not cover " + distribution + ": " + label);
            // ReviewedAtUtc must be present and not DateTimeOffset.MinValue, so a default-valued
            // timestamp does not count as a review.
            if (string.IsNullOrWhiteSpace(PackageKey) || string.IsNullOrWhiteSpace(PackageName) || string.IsNullOrWhiteSpace(PackageVersion) ||
                string.IsNullOrWhiteSpace(Creator) || string.IsNullOrWhiteSpace(ImportVersion) ||
                string.IsNullOrWhiteSpace(OriginalPath) || string.IsNullOrWhiteSpace(SourceFormat) ||
                string.IsNullOrWhiteSpace(ReviewedBy) || ReviewedAtUtc is not { } reviewedAtUtc || reviewedAtUtc == DateTimeOffset.MinValue)
                throw new InvalidDataException("Asset provenance or license review is incomplete: " + label);
            // The license evidence hash and original file hash are always required as hex. The
            // runtime hash is required only when RuntimePath is set, and the archive hash only
            // when OriginalArchiveName is set. DownloadUrl and SourceRepository are optional, but
            // must be http(s) when present.
            if (!IsEvidenceUri(LicenseEvidenceUri, LicenseEvidenceSha256) ||
                (!string.IsNullOrEmpty(DownloadUrl) && !IsWebUri(DownloadUrl)) ||
                (!string.IsNullOrEmpty(SourceRepository) && !IsWebUri(SourceRepository)) ||
                !IsSha256(LicenseEvidenceSha256) || !IsSha256(OriginalFileSha256) ||
                (!string.IsNullOrEmpty(RuntimePath) && !IsSha256(RuntimeFileSha256)) ||
                (!string.IsNullOrEmpty(OriginalArchiveName) && !IsSha256(OriginalArchiveSha256)))
                throw new InvalidDataException("Asset source URL or evidence hash is invalid: " + label);
            // A basis that is neither legacy-owner-attested nor empty/publisher-license, for
            // example "other", fails in the else-if branch.
            if (IsLegacyOwnerAttested)
            {
                RequireLegacyOwnerBinding(distribution, label);
            }
            else if ((!string.IsNullOrEmpty(PackageReviewBasis) && PackageReviewBasis != "publisher-license") ||
                     !IsKnownText(LicenseId) || !IsKnownText(LicenseVersion) || !IsWebUri(SourceUrl) || !IsWebUri(LicenseUrl))
            {
                throw new InvalidDataException("Asset publisher license review is incomplete or unsupported: " + label);
            }
            if (AttributionRequired && string.IsNullOrWhiteSpace(RequiredAttribution))
                throw new InvalidDataException("Asset license requires attribution: " + label);
            // The prefix test ignores case, so "cc-by-sa-4.0" also needs both texts. On the legacy
            // path LicenseId must be "unknown", so this never fires there.
            if (LicenseId.StartsWith("CC-BY", StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(RequiredAttribution) || string.IsNullOrWhiteSpace(ModificationNotice)))
                throw new InvalidDataException("CC BY asset requires attribution and a modification notice: " + label);
        }

        /// <summary>
        /// Used only for legacy owner attestation. Publisher metadata must read literally "unknown"
        /// or be empty, and FirstRepositoryImportAtUtc must be set and not in the future. Only Game
        /// or RuntimeBundle may be requested, with source and modding flags off. The embedded
        /// allowlist must then hash-match and contain a row identical to this entry.
        /// </summary>
        private void RequireLegacyOwnerBinding(AssetDistribution distribution, string label)
        {
            if (Creator != "unknown" || Publisher != "unknown" ||
                LicenseId != "unknown" || LicenseVersion != "unknown" ||
                SourceUrl != "" || LicenseUrl != "" || DownloadUrl != "" || SourceRepository != "" ||
                SourceCommit != "" || OriginalArchiveName != "" || OriginalArchiveSha256 != "" ||
                RetrievedAtUtc is not null || FirstRepositoryImportAtUtc is not { } firstImportAtUtc ||
                firstImportAtUtc == DateTimeOffset.MinValue || firstImportAtUtc > DateTimeOffset.UtcNow ||
                AllowSourceRedistribution || AllowModdingDistribution ||
                distribution is not (AssetDistribution.Game or AssetDistribution.RuntimeBundle))
                throw new InvalidDataException("Legacy owner approval requires honest unknown metadata and game/runtime-only use: " + label);
            // The size limit is 1 MiB counted in UTF-8 bytes, not characters. A leading BOM
            // character is rejected because it would change the hashed bytes.
            if (string.IsNullOrEmpty(LegacySourceManifestJson) ||
                System.Text.Encoding.UTF8.GetByteCount(LegacySourceManifestJson) > 1048576 ||
                LegacySourceManifestJson[0] == '\uFEFF' || !IsSha256(LegacySourceManifestSha256))
                throw new InvalidDataException("Legacy owner source allowlist is missing or oversized: " + label);
            // The encoder is created with throwOnInvalidBytes true, so text containing a lone
            // surrogate throws EncoderFallbackException here instead of hashing replacement bytes.
            var utf8 = new System.Text.UTF8Encoding(false, true);
            var bytes = utf8.GetBytes(LegacySourceManifestJson);
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter yields uppercase pairs like "AB-CD-…". Removing dashes and
                // lowercasing gives 64 hex chars, compared ignoring case, so the stored hash may
                // use either case.
                if (!BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant()
                    .Equals(LegacySourceManifestSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Legacy owner source allowlist hash differs: " + label);
            }
            JObject manifest;
            // Duplicate keys are an error. Any JsonException is rewrapped so callers see
            // InvalidDataException with the label.
            try { manifest = JObject.Parse(LegacySourceManifestJson, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); }
            catch (JsonException exception) { throw new InvalidDataException("Legacy owner source allowlist JSON is invalid: " + label, exception); }
            // The object must have exactly two properties, schemaVersion (integer 1) and sources
            // (an array of 1 to 1000 rows), so any extra property fails the count.
            if (manifest.Properties().Count() != 2 || !(manifest["schemaVersion"] is JToken schemaVersion) ||
                schemaVersion.Type != JTokenType.Integer || schemaVersion.Value<int>() != 1 ||
                !(manifest["sources"] is JArray rows) || rows.Count < 1 || rows.Count > 1000)
                throw new InvalidDataException("Legacy owner source allowlist schema or row count is invalid: " + label);
            // Ordinal set of sourceAssetKey values; a repeated key in any row rejects the whole
            // allowlist.
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var exact = false;
            foreach (var token in rows)
            {
                // Five properties plus the five required names means no row can carry extra
                // fields.
                if (!(token is JObject row) || row.Properties().Count() != 5)
                    throw new InvalidDataException("Legacy owner source allowlist row is invalid: " + label);
                foreach (var property in new[] { "sourceAssetKey", "originalPath", "originalFileSha256", "runtimePath", "runtimeFileSha256" })
                    if (!(row[property] is JToken value) || value.Type != JTokenType.String || string.IsNullOrWhiteSpace(row[property]!.Value<string>()))
                        throw new InvalidDataException("Legacy owner source allowlist field is invalid: " + label);
                var identity = row.Value<string>("sourceAssetKey")!;
                // Limits are 250 chars for the key and 2048 for each path. Both hashes must be
                // 64-char hex.
                if (identity.Length > 250 || row.Value<string>("originalPath")!.Length > 2048 ||
                    row.Value<string>("runtimePath")!.Length > 2048 || !identities.Add(identity) ||
                    !IsSha256(row.Value<string>("originalFileSha256")) || !IsSha256(row.Value<string>("runtimeFileSha256")))
                    throw new InvalidDataException("Legacy owner source allowlist identity or hash is invalid: " + label);
                // Keys and paths compare ordinally; hashes compare ignoring case. The loop
                // continues after a match, so every row is still validated.
                if (identity == SourceAssetKey && row.Value<string>("originalPath") == OriginalPath &&
                    row.Value<string>("runtimePath") == RuntimePath &&
                    string.Equals(row.Value<string>("originalFileSha256"), OriginalFileSha256, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(row.Value<string>("runtimeFileSha256"), RuntimeFileSha256, StringComparison.OrdinalIgnoreCase))
                    exact = true;
            }
            if (!exact)
                throw new InvalidDataException("Legacy source is outside the owner's reviewed file/hash allowlist: " + label);
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case; null or any other length returns false.
        /// </summary>
        public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(c => c is
            >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
        /// <summary>
        /// Only absolute http or https URIs without user-info pass; relative paths and other
        /// schemes fail.
        /// </summary>
        private static bool IsWebUri(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && string.IsNullOrEmpty(uri.UserInfo);
        /// <summary>
        /// Treats blank text and the placeholders unknown, unverified and unspecified (any case) as
        /// not known.
        /// </summary>
        private static bool IsKnownText(string? value) => !string.IsNullOrWhiteSpace(value) &&
            !value.Equals("unknown", StringComparison.OrdinalIgnoreCase) &&
            !value.Equals("unverified", StringComparison.OrdinalIgnoreCase) &&
            !value.Equals("unspecified", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Accepts three forms. The first is "sha256:" followed by hex equal to evidenceHash. The
        /// second is an http(s) URI. The third is a relative path such as "docs/license.txt" with
        /// no leading slash, backslash, colon, or empty, "." or ".." segment; so "docs//x" and
        /// "../x" fail.
        /// </summary>
        private static bool IsEvidenceUri(string value, string evidenceHash)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (value.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                return IsSha256(value[7..]) && string.Equals(value[7..], evidenceHash, StringComparison.OrdinalIgnoreCase);
            return IsWebUri(value) ||
                (!string.IsNullOrWhiteSpace(value) && !value.StartsWith("/", StringComparison.Ordinal) && !value.Contains("\\") &&
                 !value.Contains(":") && value.Split('/').All(part => part.Length > 0 && part != "." && part != ".."));
        }
    }
}
