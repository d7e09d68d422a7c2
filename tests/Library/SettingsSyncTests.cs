/*
 * Checks that preset documents round-trip through Encode and Decode, that hashes are taken over a
 * canonical JSON form so whitespace does not change them, and that Canonicalize refuses bad input
 * with FormatException. The movement test ties MovementTuning.Apply to SettingsSync.Hash: the
 * caller passes the hash of the document it read, and Apply refuses once the document no longer
 * matches that hash.
 */
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class SettingsSyncTests
{
    [Fact]
    public void PresetDocumentsRoundTripThroughEncodeAndDecode()
    {
        var placement = new List<PlacementPreset> { new() { Name = "Oak", Asset = "assets/p/designer_oak.prefab", Scale = 2, Yaw = 90 } };
        var decoded = DesignerPlacement.Decode(DesignerPlacement.Encode(placement));
        Assert.Equal(("Oak", 2f, 90f), (decoded[0].Name, decoded[0].Scale, decoded[0].Yaw));

        var items = new List<ItemVisualPreset> { new() { Item = "sword", Scale = 1.5f, Tint = [1, 0, 0, 1] } };
        var itemText = ItemVisualPresets.Encode(items);
        // The test compares encoded text rather than objects, which shows that Decode followed by
        // Encode reproduces the exact text.
        Assert.Equal(itemText, ItemVisualPresets.Encode(ItemVisualPresets.Decode(itemText)));

        var equipment = new List<EquipmentVisualPreset> { new() { Body = CharacterBodyAssets.DefaultBody, Item = "torch", Slot = EquipmentVisualPresets.OffHand } };
        var equipmentText = EquipmentVisualPresets.Encode(equipment);
        Assert.Equal(equipmentText, EquipmentVisualPresets.Encode(EquipmentVisualPresets.Decode(equipmentText)));
    }

    [Fact]
    public void HashIgnoresSpacingButNotContent()
    {
        var text = ItemVisualPresets.Encode([new ItemVisualPreset { Item = "axe", Scale = 2 }]);
        // Rebuilds the same document with extra spaces and newlines around keys, keeping the
        // presets array unchanged.
        var spaced = "{\n  \"version\" : 1,\n  \"presets\" : " + text.Substring(text.IndexOf('[')).TrimEnd('}') + "\n}";
        Assert.Equal(ItemVisualPresets.Hash(text), ItemVisualPresets.Hash(spaced));
        // SettingsSync.Hash with a size limit of 100 gives the same digest as the equipment preset
        // hash of the unspaced text.
        Assert.Equal(EquipmentVisualPresets.Hash(text), SettingsSync.Hash(spaced, 100));
        // The digest is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", ItemVisualPresets.Hash(text));
        Assert.NotEqual(ItemVisualPresets.Hash(text), ItemVisualPresets.Hash(text.Replace("2.0", "3.0")));
    }

    [Fact]
    public void MovementApplyWritesControllerOnlyForTheCurrentHash()
    {
        const string document = "{ \"Planet\": {}, \"Controller\": { \"MaxStableMoveSpeed\": 4 }, \"Motor\": {} }";
        // Apply writes the three controller values as floats and emits compact JSON with no
        // spaces.
        var applied = MovementTuning.Apply(document, SettingsSync.Hash(document, 16384), 6, 8, 10);
        Assert.StartsWith("{\"Planet\":{},\"Controller\":{\"MaxStableMoveSpeed\":6.0,\"JumpUpSpeed\":8.0,\"OrientationSharpness\":10.0,", applied);
        Assert.DoesNotContain(" ", applied);
        // Passing the old hash with the already changed document fails with
        // movement_settings_changed, so an edit based on a stale read is refused.
        var stale = Assert.Throws<InvalidOperationException>(() => MovementTuning.Apply(applied, SettingsSync.Hash(document, 16384), 6, 8, 10));
        Assert.Equal("movement_settings_changed", stale.Message);
    }

    [Fact]
    public void CanonicalizeRefusesMalformedNullAndOversizedText()
    {
        // The canonical form drops whitespace and keeps date-like strings as plain strings.
        Assert.Equal("{\"a\":[1,2],\"when\":\"2020-01-01T00:00:00Z\"}", SettingsSync.Canonicalize("{ \"a\": [ 1, 2 ], \"when\": \"2020-01-01T00:00:00Z\" }", 100));
        Assert.Throws<FormatException>(() => SettingsSync.Canonicalize("{\"a\":", 100));
        // Trailing content after a complete value, null input, and text over the length limit all
        // raise FormatException.
        Assert.Throws<FormatException>(() => SettingsSync.Canonicalize("{} {}", 100));
        Assert.Throws<FormatException>(() => SettingsSync.Canonicalize(null!, 100));
        Assert.Throws<FormatException>(() => SettingsSync.Canonicalize("{\"a\":\"" + new string('x', 100) + "\"}", 100));
        Assert.Throws<FormatException>(() => DesignerPlacement.Decode("{\"presets\": [ }"));
    }
}
