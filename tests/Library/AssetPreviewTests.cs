/*
 * Tests the runtime-support asset tooling through its public calls: character and animation
 * preview catalogs with their framing math, preview metadata that binds a rendered image to hashed
 * inputs, and provenance documents that decide whether an asset's licence evidence allows a given
 * distribution. Source builds one fully approved evidence record, and Document wraps records in a
 * schemaVersion 1 document. Each test then changes one field and asserts the refusal or message
 * that follows.
 */
using System.Security.Cryptography;
using System.Text;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace forever.Tests.Library;

public class AssetPreviewTests
{
    static readonly Guid Asset = new("0c0ffee0-0000-4000-8000-000000000001");
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the form the evidence records and bindings carry.
    /// </summary>
    static string Sha(string text) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Allows game use and runtime distribution; entry sets EntryNo, so a test can build older and
    /// newer records for one asset.
    /// </summary>
    static AssetSourceEvidence Source(int entry = 1) => new()
    {
        EntryNo = entry, AssetId = Asset, PackageKey = "pack", PackageName = "Pack", PackageVersion = "1", Creator = "Maker",
        LicenseId = "CC0-1.0", LicenseVersion = "1.0", SourceUrl = "https://example.org/pack", LicenseUrl = "https://example.org/license",
        LicenseEvidenceUri = "licenses/cc0.txt", LicenseEvidenceSha256 = Sha("license"), AllowGameUse = true, AllowRuntimeDistribution = true,
        RightsStatus = "approved", PackageRightsStatus = "approved", SourceAssetKey = "tree", ComponentRole = "model",
        OriginalPath = "Assets/Tree.fbx", OriginalFileSha256 = Sha("tree"), SourceFormat = "fbx", RuntimePath = "Assets/Runtime/Tree.prefab",
        RuntimeFileSha256 = Sha("runtime"), ImportVersion = "1", ReviewedBy = "review", ReviewedAtUtc = DateTimeOffset.UtcNow,
    };

    static string Document(params AssetSourceEvidence[] sources) => JsonConvert.SerializeObject(new { schemaVersion = 1, sources });

    [Fact]
    public void PreviewBundlesCatalogAndFraming()
    {
        // Bundle names match case-sensitively.
        Assert.True(CharacterPreviewBundles.Contains("characters_ual"));
        Assert.False(CharacterPreviewBundles.Contains("Characters_UAL"));
        var cached = new HashSet<string> { CharacterBodyAssets.AssetPath("m2m_fox"), CharacterBodyAssets.AssetPath(CharacterBodyAssets.PolytopePriest) };
        // Only bodies whose asset path is in the cached set are available; the result is sorted
        // because its order is not what is tested.
        Assert.Equal(new[] { "m2m_fox", CharacterBodyAssets.PolytopePriest }, CharacterPreviewCatalog.AvailableBodies(cached.Contains).OrderBy(b => b));
        // Filter terms are trimmed, compared case-insensitively and may come in any order; a null
        // filter keeps all three keys.
        Assert.Equal(new[] { "polytope_plague_doctor" }, CharacterPreviewCatalog.Filter(CharacterBodyAssets.SupportedCharacterKeys(), " DOCTOR plague "));
        Assert.Equal(3, CharacterPreviewCatalog.Filter(new[] { "a", "b", "c" }, null!).Length);
        // An exact idle clip wins over one that merely contains idle; with neither, the result is
        // null.
        Assert.Equal("idle", CharacterPreviewCatalog.IdleClip(new[] { "Walk_Loop", "Idle_Sword_Loop", "idle" }));
        Assert.Equal("Idle_Sword_Loop", CharacterPreviewCatalog.IdleClip(new[] { "Walk_Loop", "Idle_Sword_Loop" }));
        Assert.Null(CharacterPreviewCatalog.IdleClip(new[] { "Walk_Loop" }));
        // Pinned framing values: a NaN zoom resets to 1, a large scroll stops at MinimumZoom, one
        // scroll step from 1 gives about 0.887, and FieldOfView(100) gives 3.
        Assert.Equal(1f, CharacterPreviewFraming.ClampZoom(float.NaN));
        Assert.Equal(CharacterPreviewFraming.MinimumZoom, CharacterPreviewFraming.ScrollZoom(1, 1000));
        Assert.Equal(0.887f, CharacterPreviewFraming.ScrollZoom(1, 1), 3);
        Assert.Equal(3f, CharacterPreviewFraming.FieldOfView(100));
        Assert.True(CharacterPreviewFraming.IsCentralViewport(.5f, .4f, 1));
        Assert.False(CharacterPreviewFraming.IsCentralViewport(.5f, .5f, 0));
    }

    [Fact]
    public void AnimationCatalogParsesOrdersFiltersAndSteps()
    {
        var json = "{\"version\":1,\"libraries\":[{\"key\":\"ual\",\"title\":\"Universal\",\"license\":\"CC0\",\"controller\":\"assets/thirdparty/quaternius/ual.controller\"," +
                   "\"clips\":[{\"name\":\"walk\",\"length\":1},{\"name\":\"Walk\",\"length\":1,\"loop\":true},{\"name\":\"Attack\",\"length\":0.5}]}]}";
        var catalog = AnimationPreviewCatalog.Parse(json);
        var entries = catalog.Entries();
        // Sorted so that "Walk" precedes "walk"; a label joins the library title and the clip name
        // with a middle dot.
        Assert.Equal(new[] { "Attack", "Walk", "walk" }, entries.Select(e => e.Clip));
        Assert.Equal("Universal · Attack", entries[0].Label);
        // Filtering matches clip names and library titles case-insensitively after trimming; a
        // blank filter returns the same list instance.
        Assert.Equal(2, AnimationPreviewCatalog.Filter(entries, " WALK ").Count);
        Assert.Equal(3, AnimationPreviewCatalog.Filter(entries, "universal").Count);
        Assert.Same(entries, AnimationPreviewCatalog.Filter(entries, " "));
        // Selection wraps: moving back from 0, or from -1 with nothing selected, among five
        // entries lands on 4; with no entries the result is -1.
        Assert.Equal(4, AnimationPreviewCatalog.MoveSelection(0, -1, 5));
        Assert.Equal(4, AnimationPreviewCatalog.MoveSelection(-1, -1, 5));
        Assert.Equal(-1, AnimationPreviewCatalog.MoveSelection(0, 1, 0));
        // Looping: 1.8 + 0.5 = 2.3 wraps past the length 2 to 0.3 and is not finished. Without
        // looping, the time stops at 2 and finishes. A NaN time with a negative step gives 0.
        Assert.Equal(0.3f, AnimationPreviewCatalog.Advance(1.8f, 0.5f, 2, true, out var finished), 3);
        Assert.False(finished);
        Assert.Equal(2f, AnimationPreviewCatalog.Advance(1.8f, 0.5f, 2, false, out finished));
        Assert.True(finished);
        Assert.Equal(0f, AnimationPreviewCatalog.Advance(float.NaN, -1, 2, false, out finished));
        Assert.True(AnimationPreviewCatalog.IsKnownPose("T-Pose") && AnimationPreviewCatalog.IsKnownPose("bind_pose") && !AnimationPreviewCatalog.IsKnownPose(null!));

        // Parse refuses non-objects, truncated JSON, other versions, controller paths climbing
        // with .., zero-length clips and two clips with exactly the same name, while "walk" and
        // "Walk" may coexist.
        Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse("null"));
        Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse("{\"version\":"));
        Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse(json.Replace("\"version\":1", "\"version\":2")));
        Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse(json.Replace("ual.controller", "../ual.controller")));
        Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse(json.Replace("\"length\":0.5", "\"length\":0")));
        Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse(json.Replace("\"name\":\"walk\"", "\"name\":\"Walk\"")));
    }

    [Fact]
    public void PreviewMetadataBindsItsInputsToProvenance()
    {
        var bindings = new List<AssetPreviewInput> { new() { RuntimePath = "Assets/Tree.fbx", Sha256 = Sha("tree") }, new() { RuntimePath = "Assets/Tree.fbx.meta", Sha256 = Sha("meta") } };
        var metadata = new AssetPreviewMetadata
        {
            AssetId = Asset, AssetKey = "Assets/Tree.fbx", Kind = "model", RuntimePath = AssetPreviewMetadata.PathFor(Asset),
            OutputSha256 = AssetPreviewMetadata.Hash([1, 2]), SourceBindings = bindings,
            InputSha256 = AssetPreviewMetadata.InputHash(Asset, "Assets/Tree.fbx", "model", bindings),
        };
        // PathFor builds a lowercase path from the id's hex digits without hyphens.
        Assert.Equal("assets/generatedpreviews/0c0ffee000004000800000000000000" + "1.png", metadata.RuntimePath);
        // The input hash ignores the letter case of the asset key and the order of the bindings.
        Assert.Equal(metadata.InputSha256, AssetPreviewMetadata.InputHash(Asset, "assets/tree.FBX", "model", bindings.AsEnumerable().Reverse()));
        // Validate passes with one matching source even though the key's case differs; it fails
        // with no sources or with another asset id.
        metadata.Validate(Asset, "assets/tree.fbx", [Source()]);
        Assert.Throws<InvalidDataException>(() => metadata.Validate(Asset, "Assets/Tree.fbx", []));
        Assert.Throws<InvalidDataException>(() => metadata.Validate(Guid.NewGuid(), "Assets/Tree.fbx", [Source()]));
        // Binding paths may not climb with .., and two bindings whose paths differ only in case
        // count as duplicates.
        Assert.Throws<InvalidDataException>(() => AssetPreviewMetadata.InputHash(Asset, "k", "model", [new() { RuntimePath = "Assets/../x", Sha256 = Sha("x") }]));
        Assert.Throws<InvalidDataException>(() => AssetPreviewMetadata.InputHash(Asset, "k", "model", [bindings[0], new() { RuntimePath = "assets/tree.fbx", Sha256 = Sha("x") }]));

        // A .meta binding whose content file Assets/Tree.fbx is not bound is refused with "no
        // content companion".
        var onlyMeta = new List<AssetPreviewInput> { bindings[1], new() { RuntimePath = "Assets/Other.fbx", Sha256 = Sha("tree") } };
        var orphan = new AssetPreviewMetadata { AssetId = Asset, AssetKey = "Assets/Other.fbx", Kind = "model", RuntimePath = metadata.RuntimePath, OutputSha256 = metadata.OutputSha256, SourceBindings = onlyMeta, InputSha256 = AssetPreviewMetadata.InputHash(Asset, "Assets/Other.fbx", "model", onlyMeta) };
        Assert.Contains("no content companion", Assert.Throws<InvalidDataException>(() => orphan.Validate(Asset, "Assets/Other.fbx", [Source()])).Message);

        // Round trip through the preview property of a provenance document.
        var provenance = JsonConvert.SerializeObject(new { preview = JObject.FromObject(metadata) });
        var read = AssetPreviewMetadata.FromProvenance(provenance)!;
        Assert.Equal(metadata.InputSha256, read.InputSha256);
        Assert.True(read.MatchesOutput([1, 2]));
        // A null preview reads as none, while unknown properties, an uppercase asset id and a
        // repeated preview key are refused.
        Assert.Null(AssetPreviewMetadata.FromProvenance("{\"preview\":null}"));
        Assert.Throws<InvalidDataException>(() => AssetPreviewMetadata.FromProvenance(provenance.Replace("\"kind\"", "\"extra\":1,\"kind\"")));
        Assert.Throws<InvalidDataException>(() => AssetPreviewMetadata.FromProvenance(provenance.Replace(Asset.ToString("D"), Asset.ToString("D").ToUpperInvariant())));
        Assert.Throws<InvalidDataException>(() => AssetPreviewMetadata.FromProvenance("{\"preview\":{},\"preview\":null}"));

        // A render is needed unless stored metadata exists and matches both the input hash and the
        // current output bytes.
        Assert.False(AssetPreviewLifecycle.RequiresRender(metadata, metadata.InputSha256, [1, 2]));
        Assert.True(AssetPreviewLifecycle.RequiresRender(metadata, metadata.InputSha256, [1, 3]));
        Assert.True(AssetPreviewLifecycle.RequiresRender(null!, metadata.InputSha256, [1, 2]));
        // Only the metadata whose asset id is absent from the list is returned; listing Asset
        // twice changes nothing.
        Assert.Single(AssetPreviewLifecycle.Removed([metadata, new AssetPreviewMetadata { AssetId = Guid.NewGuid() }], [Asset, Asset]));

        var inventory = new AssetInventory { Platform = "Linux64", Assets = { new AssetInventoryEntry { Path = "Assets/Tree.fbx", Bundle = "trees", Sha256 = Sha("tree") } } };
        // Serialization writes isDependency even at its default false, and deserializing a
        // document without its asset list fails.
        Assert.Contains("\"isDependency\": false", inventory.ToJson());
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<AssetInventory>("{\"schemaVersion\":1,\"platform\":\"x\"}"));
    }

    [Fact]
    public void ProvenanceKeepsLatestSourcesAndRequiresTheirDistributionRights()
    {
        // Entry 5 is approved and entry 1 unverified; only the higher entry is current, so the
        // approved rights decide.
        var older = Source(1); older.RightsStatus = "unverified";
        var document = AssetProvenanceDocument.Parse(Document(Source(5), older));
        Assert.Equal(5, Assert.Single(document.CurrentSources()).EntryNo);
        // The record allows runtime bundles but not source distribution; an undefined distribution
        // value and an unknown asset are refused as well.
        Assert.Single(document.RequireDistribution(Asset, AssetDistribution.RuntimeBundle));
        Assert.Throws<InvalidDataException>(() => document.RequireDistribution(Asset, AssetDistribution.Source));
        Assert.Throws<InvalidDataException>(() => document.RequireDistribution(Asset, (AssetDistribution)9));
        Assert.Throws<InvalidDataException>(() => document.RequireDistribution(Guid.NewGuid(), AssetDistribution.Game));
        // Two records with the same entry number are refused once the current sources are
        // requested.
        Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse(Document(Source(2), Source(2))).CurrentSources());
        // A CC-BY licence with attribution still needs a modification notice, and licence evidence
        // reached through .. is refused.
        var ccBy = Source(); ccBy.LicenseId = "CC-BY-4.0"; ccBy.RequiredAttribution = "Maker";
        Assert.Contains("modification notice", Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse(Document(ccBy)).RequireDistribution(Asset, AssetDistribution.Game)).Message);
        var badEvidence = Source(); badEvidence.LicenseEvidenceUri = "../license.txt";
        Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse(Document(badEvidence)).RequireDistribution(Asset, AssetDistribution.Game));

        // The parser is strict: trailing content and duplicate keys raise JSON errors, a string
        // schemaVersion or a null source is invalid, and an empty source list grants no
        // distribution.
        Assert.ThrowsAny<JsonException>(() => AssetProvenanceDocument.Parse(Document(Source()) + "{}"));
        Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse("{\"schemaVersion\":\"1\",\"sources\":[]}"));
        Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse("{\"schemaVersion\":1,\"sources\":[null]}"));
        Assert.ThrowsAny<JsonException>(() => AssetProvenanceDocument.Parse("{\"schemaVersion\":1,\"schemaVersion\":1,\"sources\":[]}"));
        Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse("{\"schemaVersion\":1,\"sources\":[]}").RequireDistribution(Asset, AssetDistribution.Game));
    }

    [Fact]
    public void LegacyOwnerSourcesMustMatchTheirHashedAllowlist()
    {
        // A legacy owner-attested record replaces the usual licence facts with unknown values and
        // a hashed manifest of the allowed files; an uppercase manifest hash is accepted.
        var legacy = Source();
        legacy.PackageReviewBasis = "legacy-owner-attested";
        legacy.Creator = legacy.Publisher = legacy.LicenseId = legacy.LicenseVersion = "unknown";
        legacy.SourceUrl = legacy.LicenseUrl = "";
        legacy.FirstRepositoryImportAtUtc = DateTimeOffset.UtcNow.AddDays(-1);
        legacy.LegacySourceManifestJson = JsonConvert.SerializeObject(new { schemaVersion = 1, sources = new[] { new {
            sourceAssetKey = "tree", originalPath = legacy.OriginalPath, originalFileSha256 = legacy.OriginalFileSha256, runtimePath = legacy.RuntimePath, runtimeFileSha256 = legacy.RuntimeFileSha256 } } });
        legacy.LegacySourceManifestSha256 = Sha(legacy.LegacySourceManifestJson).ToUpperInvariant();
        Assert.True(legacy.IsLegacyOwnerAttested);
        // Allowed for runtime bundles but not for modding.
        legacy.RequireDistribution(Asset, AssetDistribution.RuntimeBundle);
        Assert.Throws<InvalidDataException>(() => legacy.RequireDistribution(Asset, AssetDistribution.Modding));

        // The checks run in this order: first, a runtime hash missing from the manifest fails as
        // outside it. Once the manifest text changes, its hash mismatch is reported instead. Once
        // Creator is no longer unknown, that is reported ahead of both.
        legacy.RuntimeFileSha256 = Sha("other");
        Assert.Contains("outside the owner's reviewed", Assert.Throws<InvalidDataException>(() => legacy.RequireDistribution(Asset, AssetDistribution.Game)).Message);
        legacy.LegacySourceManifestJson += " ";
        Assert.Contains("hash differs", Assert.Throws<InvalidDataException>(() => legacy.RequireDistribution(Asset, AssetDistribution.Game)).Message);
        legacy.Creator = "Maker";
        Assert.Contains("honest unknown", Assert.Throws<InvalidDataException>(() => legacy.RequireDistribution(Asset, AssetDistribution.Game)).Message);
    }
}
