/*
 * Tests asset and world rules: reading a binary glTF file for its embedded image, clip names and
 * skin joints, parsing draw distances and spreading them over layers, choosing harvest tools,
 * validating interaction preferences, and resolving legacy character ids from a name-to-GUID map.
 * The Glb helper builds the binary container in memory, so each malformed case differs from a
 * valid file by a single change. The last test changes process environment variables and a shared
 * temp file, and restores both in finally.
 */
using System.Text;
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;
using Xunit;

namespace forever.Tests.Library;

public class WorldRulesTests
{
    /// <summary>
    /// Twelve bytes serve as both the binary chunk and the expected image. The length matches the
    /// byteLength of 12 declared by Gltf.
    /// </summary>
    static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 0];

    /// <summary>
    /// Lays out a GLB container: a 12-byte header of magic, version and total length, followed by a
    /// JSON chunk and a binary chunk, each preceded by its length and type.
    /// </summary>
    static byte[] Glb(string json, byte[] bin, uint version = 2)
    {
        var text = Encoding.UTF8.GetBytes(json);
        // Pads the JSON with spaces to a multiple of four bytes, as GLB chunks require. For
        // example, 101 bytes gets 3 spaces, and 100 gets none thanks to the outer modulo. The
        // binary chunk is not padded, so callers pass 12 bytes.
        text = text.Concat(Enumerable.Repeat((byte)' ', (4 - text.Length % 4) % 4)).ToArray();
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        // The total length counts the header, both 8-byte chunk headers and both payloads.
        writer.Write(0x46546c67u); writer.Write(version); writer.Write((uint)(12 + 8 + text.Length + 8 + bin.Length));
        writer.Write((uint)text.Length); writer.Write(0x4e4f534au); writer.Write(text);
        writer.Write((uint)bin.Length); writer.Write(0x004e4942u); writer.Write(bin);
        return memory.ToArray();
    }

    /// <summary>
    /// The default document has one 12-byte buffer view holding a PNG image, two named clips, three
    /// nodes, and two skins that share joint 1, so the unique joint count is 3.
    /// </summary>
    static string Gltf(string images = "[{\"mimeType\":\"image/png\",\"bufferView\":0}]", string animations = "[{\"name\":\"Idle\"},{\"name\":\"Walk\"}]") =>
        "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":12}],\"bufferViews\":[{\"buffer\":0,\"byteLength\":12}],\"images\":" + images +
        ",\"animations\":" + animations + ",\"nodes\":[{},{},{}],\"skins\":[{\"joints\":[0,1]},{\"joints\":[1,2]}]}";

    [Fact]
    public void GlbSourceInspectionReadsImageClipsAndJoints()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".glb");
        File.WriteAllBytes(path, Glb(Gltf(), Png));
        try
        {
            // Read is used here with a path and below with a byte array. The reported Sha256
            // equals Hash over the bytes of the whole file.
            var inspection = GltfSourceInspection.Read(path);
            Assert.Equal(Png, inspection.Image);
            Assert.Equal(new[] { "Idle", "Walk" }, inspection.ClipNames);
            Assert.Equal(new[] { 2, 2 }, inspection.JointCounts);
            Assert.Equal(3, inspection.UniqueJoints);
            Assert.Equal(GltfSourceInspection.Hash(File.ReadAllBytes(path)), inspection.Sha256);
        }
        finally { File.Delete(path); }
        // An image embedded as a base64 data URI is accepted, and an empty animation list gives no
        // clip names.
        var inline = Gltf("[{\"uri\":\"data:image/png;base64," + Convert.ToBase64String(Png) + "\"}]", "[]");
        Assert.Empty(GltfSourceInspection.Read(Glb(inline, Png)).ClipNames);
        // Each bad input breaks one rule: container version 1, asset version 1.0, an external
        // image file, duplicate clip names, a joint index 3 beyond the three nodes, twelve zero
        // bytes as the image, buffer and view lengths of 8 against a 12-byte chunk, and a file cut
        // to 30 bytes.
        foreach (var bad in new[] { Glb(Gltf(), Png, 1), Glb(Gltf().Replace("2.0", "1.0"), Png), Glb(Gltf("[{\"uri\":\"tex.png\"}]"), Png), Glb(Gltf(animations: "[{\"name\":\"Idle\"},{\"name\":\"Idle\"}]"), Png),
                     Glb(Gltf().Replace("[0,1]", "[0,3]"), Png), Glb(Gltf(), new byte[12]), Glb(Gltf().Replace("\"byteLength\":12}]", "\"byteLength\":8}]"), Png), Glb(Gltf(), Png).Take(30).ToArray() })
            Assert.Throws<InvalidDataException>(() => GltfSourceInspection.Read(bad));
    }

    [Fact]
    public void GraphicsDistancesParseResolveAndSpreadOverLayers()
    {
        // A grass distance of 120.5 parses with a null error.
        Assert.True(GraphicsDistances.TryParse(GraphicsDistances.GrassKey, "120.5", out var metres, out var error));
        Assert.Equal((120.5f, (string)null!), (metres, error));
        // Out-of-range text reports the allowed range. An unknown key is an argument error and
        // throws instead of returning false.
        Assert.False(GraphicsDistances.TryParse(GraphicsDistances.ObjectKey, "5001", out _, out error));
        Assert.Equal("number 50..5000 expected", error);
        Assert.Throws<ArgumentException>(() => GraphicsDistances.TryParse("fog", "1", out _, out _));
        // A numeric objectDistance of 9000 is capped at 5000. A string objectDistance is ignored,
        // and the result of 95 then depends on detailDistance. A null document gives 55 for grass,
        // and an array document throws.
        Assert.Equal(110f, GraphicsDistances.ResolveFromDocument(GraphicsDistances.GrassKey, "{\"detailDistance\":3}"));
        Assert.Equal(5000f, GraphicsDistances.ResolveFromDocument(GraphicsDistances.ObjectKey, "{\"objectDistance\":9000,\"detailDistance\":0.5}"));
        Assert.Equal(95f, GraphicsDistances.ResolveFromDocument(GraphicsDistances.ObjectKey, "{\"objectDistance\":\"9000\",\"detailDistance\":0.1}"));
        Assert.Equal(55f, GraphicsDistances.ResolveFromDocument(GraphicsDistances.GrassKey, null!));
        Assert.Throws<FormatException>(() => GraphicsDistances.ResolveFromDocument(GraphicsDistances.GrassKey, "[]"));
        // The numbers fit the larger of the first value and the second capped at 5000, plus the
        // third: 5000 plus 20 gives 5020, and 300 plus 0 stays 300.
        Assert.Equal(5020f, GraphicsDistances.InterestRadius(100, 9000, 20));
        Assert.Equal(300f, GraphicsDistances.InterestRadius(300, 10, 0));
        var ranges = new float[5];
        // LayerRanges fills exactly five slots, starting with the first input and ending with the
        // second. An array of any other length throws.
        GraphicsDistances.LayerRanges(380, 55, ranges);
        Assert.Equal(new[] { 380f, 150f, 180f, 60f, 55f }, ranges.Select(r => (float)Math.Round(r, 3)));
        Assert.Throws<ArgumentException>(() => GraphicsDistances.LayerRanges(1, 1, new float[4]));
    }

    [Fact]
    public void HarvestToolsAndInteractionPreferences()
    {
        // Rocks need a pickaxe and bushes need no tool. Some rock names may still be gathered by
        // hand, matched with exact letter case.
        Assert.Equal(HarvestTools.Pickaxe, HarvestTools.RequiredFor("Rocks"));
        Assert.Null(HarvestTools.RequiredFor("Bushes"));
        Assert.True(HarvestTools.ByHand("Rocks", "river_stone"));
        Assert.False(HarvestTools.ByHand("Rocks", "River_Stone"));
        // Trees accept the axe first and the primitive stone axe second. AcceptedFor returns an
        // empty list for this rock.
        Assert.Equal(new[] { HarvestTools.Axe, HarvestTools.PrimitiveStoneAxe }, HarvestTools.AcceptedFor("Trees", "oak"));
        Assert.Empty(HarvestTools.AcceptedFor("Rocks", "stone"));
        bool None(string _) => false;
        // With the first predicate false for every tool, the stone axe is chosen even though the
        // third predicate holds only for the axe. With the first predicate true for the axe, the
        // axe is chosen.
        Assert.Equal(HarvestTools.PrimitiveStoneAxe, HarvestTools.UsableTool("Trees", "oak", None, _ => true, tool => tool == HarvestTools.Axe));
        Assert.Equal(HarvestTools.Axe, HarvestTools.UsableTool("Trees", "oak", tool => tool == HarvestTools.Axe, _ => true, None));
        // This rock yields no tool, whatever the predicates return.
        Assert.Null(HarvestTools.UsableTool("Rocks", "granite", None, _ => true, _ => true));

        // Each interaction kind has its own allowed actions: remove is permitted for storage but
        // not for npc.
        Assert.True(InteractionPreferences.Allows("storage", "remove"));
        Assert.False(InteractionPreferences.Allows("npc", "remove"));
        InteractionPreferences.Validate(JObject.Parse("{\"npc\":\"talk\",\"worksite\":\"craft\"}"));
        // Validate rejects an action not allowed for the kind, a non-string value, and an unknown
        // kind.
        Assert.Throws<FormatException>(() => InteractionPreferences.Validate(JObject.Parse("{\"npc\":\"harvest\"}")));
        Assert.Throws<FormatException>(() => InteractionPreferences.Validate(JObject.Parse("{\"pickup\":1}")));
        Assert.Throws<FormatException>(() => InteractionPreferences.Validate(JObject.Parse("{\"door\":\"open\"}")));
    }

    [Fact]
    public void LegacyCharacterIdentityResolvesExactThenCaseInsensitiveClaims()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        var state = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // This fixed temp-directory file is written later to show that Resolve ignores it once the
        // map variable is unset.
        var shared = Path.Combine(Path.GetTempPath(), "forever.playerdb.json");
        Guid one = Guid.NewGuid(), two = Guid.NewGuid();
        try
        {
            File.WriteAllText(path, $"{{\"Characters\":{{\"Bob\":\"{one}\",\"BOB\":\"{two}\",\"amy\":\"{one}\",\"AMY\":\"{one.ToString().ToUpperInvariant()}\",\"zed\":\"{Guid.Empty}\"}}}}");
            // An exact-case match wins. Without one, the lookup ignoring case throws when the
            // matching keys name different ids, but succeeds when they name the same id in
            // different letter case. An unknown name gives null.
            Assert.Equal(two, LegacyCharacterIdentity.ResolveFromFile("BOB", path));
            Assert.Throws<InvalidDataException>(() => LegacyCharacterIdentity.ResolveFromFile("bob", path));
            Assert.Equal(one, LegacyCharacterIdentity.ResolveFromFile("Amy", path));
            Assert.Null(LegacyCharacterIdentity.ResolveFromFile("nobody", path));
            Assert.Throws<InvalidDataException>(() => LegacyCharacterIdentity.ResolveFromFile("zed", path));
            // With FOREVER_LEGACY_CHARACTER_MAP set, Resolve reads that file. Once the file is
            // gone it throws FileNotFoundException instead of returning null, and a Characters
            // array instead of an object is invalid data.
            Environment.SetEnvironmentVariable("FOREVER_LEGACY_CHARACTER_MAP", path);
            Assert.Equal(one, LegacyCharacterIdentity.Resolve("amy"));
            File.Delete(path);
            Assert.Throws<FileNotFoundException>(() => LegacyCharacterIdentity.Resolve("amy"));
            File.WriteAllText(path, "{\"Characters\":[]}");
            Assert.Throws<InvalidDataException>(() => LegacyCharacterIdentity.Resolve("amy"));
            // Unset, the map is read from the per-user state directory, never from the shared temp directory.
            Environment.SetEnvironmentVariable("FOREVER_LEGACY_CHARACTER_MAP", null);
            Environment.SetEnvironmentVariable("FOREVER_STATE_DIR", state);
            File.WriteAllText(shared, $"{{\"Characters\":{{\"amy\":\"{two}\"}}}}");
            // The state directory does not exist yet, and the result is null rather than an error.
            Assert.Null(LegacyCharacterIdentity.Resolve("amy"));
            Directory.CreateDirectory(state);
            File.WriteAllText(Path.Combine(state, "forever.playerdb.json"), $"{{\"Characters\":{{\"amy\":\"{one}\"}}}}");
            // Once the state directory holds the map, Resolve reads the id from it.
            Assert.Equal(one, LegacyCharacterIdentity.Resolve("amy"));
        }
        finally
        {
            // Clears both variables and deletes every file written, because the shared temp file
            // has a fixed name and would otherwise affect later runs.
            Environment.SetEnvironmentVariable("FOREVER_LEGACY_CHARACTER_MAP", null);
            Environment.SetEnvironmentVariable("FOREVER_STATE_DIR", null);
            File.Delete(path);
            File.Delete(shared);
            if (Directory.Exists(state)) Directory.Delete(state, true);
        }
    }
}
