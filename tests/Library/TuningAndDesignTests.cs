/*
 * Covers range-checked tuning and editing rules: motion fields parsed from name=value arguments,
 * movement settings applied to a JSON document, designer placement presets with their asset labels
 * and categories, designer step values, row ordering and rotation, and item and equipment visual
 * presets. Each feature checks values against fixed bounds and reports broken rules through
 * FormatException or argument exceptions. Their messages serve as stable error codes. Merge
 * methods combine a base list with overrides, keyed by item for items and by body, item and slot
 * for equipment.
 */
using forever.RuntimeSupport;
using Newtonsoft.Json.Linq;
using Xunit;

namespace forever.Tests.Library;

public class TuningAndDesignTests
{
    [Fact]
    public void MotionTuningParsesResolvesValidatesAndReads()
    {
        // Parsing starts at the given index, so the command word at index 0 is skipped. A boolean
        // field is stored as 1.
        Assert.True(MotionTuning.TryParse(["tune", "RollSpeed=5", "AllowJumpingWhenSliding=1"], 1, out var values, out var error));
        Assert.Equal((5f, 1f, (string)null!), (values[MotionTuning.RollSpeed], values[MotionTuning.AllowJumpingWhenSliding], error));
        // A repeated field fails the whole parse, the error names the offending argument, and the
        // result is left empty.
        Assert.False(MotionTuning.TryParse(["RollSpeed=5", "RollSpeed=6"], 0, out values, out error));
        Assert.Equal("unknown or duplicate motion field RollSpeed=6", error);
        Assert.Empty(values);
        // An out-of-range value gives an error naming the field and its bounds, and 0.5 is refused
        // for the boolean field.
        Assert.False(MotionTuning.TryParse(["RollSpeed=21"], 0, out _, out error));
        Assert.Equal("RollSpeed 1..20", error);
        Assert.False(MotionTuning.TryParse(["AllowJumpingWhenSliding=0.5"], 0, out _, out _));
        // An empty field name is reported as unknown.
        Assert.False(MotionTuning.TryParse(["=5"], 0, out _, out error));
        Assert.Equal("unknown or duplicate motion field =5", error);
        // An empty argument list is a successful, empty parse.
        Assert.True(MotionTuning.TryParse([], 0, out values, out _) && values.Count == 0);

        // For Drag, 0 yields 0.1 rather than an error, 3 passes through unchanged, and 11 is out
        // of range.
        Assert.Equal(0.1f, MotionTuning.Resolve(MotionTuning.Drag, 0));
        Assert.Equal(3f, MotionTuning.Resolve(MotionTuning.Drag, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => MotionTuning.Resolve(MotionTuning.Drag, 11));
        // An unknown field name is an argument error, not a range error.
        Assert.Throws<ArgumentException>(() => MotionTuning.Resolve("Fly", 1));
        Assert.Equal("RollDuration 0.1..2", MotionTuning.Bounds(MotionTuning.Find(MotionTuning.RollDuration)));

        // Validate accepts a document without a Controller section. It rejects a number for a
        // boolean field and a string for a numeric one.
        MotionTuning.Validate("{\"Planet\":{}}");
        Assert.Throws<FormatException>(() => MotionTuning.Validate("{\"Controller\":{\"AllowJumpingWhenSliding\":1}}"));
        Assert.Throws<FormatException>(() => MotionTuning.Validate("{\"Controller\":{\"SwimSpeed\":\"2\"}}"));
        // Read ignores unknown controller keys, maps true to 1, and fills missing fields with
        // defaults such as 0.45 for RollRecoveryDuration. A document without Controller is
        // refused.
        var read = MotionTuning.Read("{\"Controller\":{\"SwimSpeed\":4,\"AllowJumpingWhenSliding\":true,\"Other\":1}}");
        Assert.Equal((4f, 1f, 0.45f), (read[MotionTuning.SwimSpeed], read[MotionTuning.AllowJumpingWhenSliding], read[MotionTuning.RollRecoveryDuration]));
        Assert.Throws<FormatException>(() => MotionTuning.Read("{}"));
    }

    [Fact]
    public void MovementTuningAppliesOverridesAndChecksRanges()
    {
        const string document = "{\"Planet\":{},\"Controller\":{},\"Motor\":{}}";
        var hash = SettingsSync.Hash(document, 16384);
        // Each override is written with its field's JSON type, so the boolean field becomes a JSON
        // boolean. StableMovementSharpness was not overridden and still ends up as 15.
        var applied = JObject.Parse(MovementTuning.Apply(document, hash, 5, 6, 7, new Dictionary<string, float> { [MotionTuning.AllowJumpingWhenSliding] = 1, [MotionTuning.SwimSpeed] = 3 }));
        Assert.Equal(JTokenType.Boolean, applied["Controller"]![MotionTuning.AllowJumpingWhenSliding]!.Type);
        Assert.Equal(3f, (float)applied["Controller"]![MotionTuning.SwimSpeed]!);
        Assert.Equal(15f, (float)applied["Controller"]![MotionTuning.StableMovementSharpness]!);
        // Valid accepts 0.1, 0, 100 but rejects a first value of 0.05 and a second value of 51.
        // Apply likewise throws for a first value of 60.
        Assert.True(MovementTuning.Valid(0.1f, 0, 100) && !MovementTuning.Valid(0.05f, 0, 1) && !MovementTuning.Valid(1, 51, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => MovementTuning.Apply(document, hash, 60, 1, 1));
        // An unknown override key is a range error here, whereas MotionTuning.Resolve raises a
        // plain ArgumentException for an unknown name.
        Assert.Throws<ArgumentOutOfRangeException>(() => MovementTuning.Apply(document, hash, 5, 6, 7, new Dictionary<string, float> { ["Fly"] = 1 }));
        const string noMotor = "{\"Planet\":{},\"Controller\":{}}";
        // A document without a Motor section is refused even when its hash matches.
        Assert.Throws<FormatException>(() => MovementTuning.Apply(noMotor, SettingsSync.Hash(noMotor, 16384), 5, 6, 7));
    }

    [Fact]
    public void DesignerPlacementValidatesLabelsAndCategorizes()
    {
        // The label keeps only the trailing descriptive words, with underscores turned into
        // spaces, and drops the folder, the extension and the leading tokens.
        Assert.Equal("oak big", DesignerPlacement.Label("assets/p/designer_bek_craftpix_tree_oak_big.prefab"));
        // Categories come from keywords in the asset name, with precedence. A stone keyword wins
        // over tree. The prefixed tree asset lands in equipment. The variant mushroom spelling
        // still maps to mushrooms. An unmatched name falls back to props.
        Assert.Equal("rocks", DesignerPlacement.Category("assets/p/nebula_stone_tree.prefab"));
        Assert.Equal("equipment", DesignerPlacement.Category("assets/p/designer_bek_craftpix_tree_oak_big.prefab"));
        Assert.Equal("characters", DesignerPlacement.Category("assets/p/m2m_fox.prefab"));
        Assert.Equal("rocks", DesignerPlacement.Category("assets/p/craftpix_desert_mountains_a.prefab"));
        Assert.Equal("mushrooms", DesignerPlacement.Category("assets/p/red_mashroom.prefab"));
        Assert.Equal("interior", DesignerPlacement.Category("assets/p/designer_aletheia_chair.prefab"));
        Assert.Equal("props", DesignerPlacement.Category("assets/p/barrel.prefab"));

        PlacementPreset Preset(string name) => new() { Name = name, Asset = "assets/p/oak.prefab" };
        // Names must be unique regardless of letter case, and more than 40 presets are refused.
        Assert.Equal("designer_duplicate_preset", Assert.Throws<FormatException>(() => DesignerPlacement.Encode([Preset("Oak"), Preset("oak")])).Message);
        Assert.Equal("designer_preset_limit", Assert.Throws<FormatException>(() => DesignerPlacement.Encode(Enumerable.Range(0, 41).Select(i => Preset("p" + i)).ToList())).Message);
        // Each of these fails validation: a leading space, a parent segment, a capitalised asset
        // folder, a NaN scale, and a tab in the name.
        foreach (var bad in new[] { new PlacementPreset { Name = " Oak", Asset = "assets/p/oak.prefab" }, new PlacementPreset { Name = "Oak", Asset = "assets/../oak.prefab" },
                     new PlacementPreset { Name = "Oak", Asset = "Assets/p/oak.prefab" }, new PlacementPreset { Name = "Oak", Asset = "assets/p/oak.prefab", Scale = float.NaN }, new PlacementPreset { Name = "O\tk", Asset = "assets/p/oak.prefab" } })
            Assert.Throws<FormatException>(() => DesignerPlacement.Validate(bad));
        // An unknown top-level property makes the document invalid. An unknown property inside a
        // preset also throws, although the exception type is not fixed.
        Assert.Equal("designer_invalid_document", Assert.Throws<FormatException>(() => DesignerPlacement.Decode("{\"presets\":[],\"x\":1}")).Message);
        Assert.ThrowsAny<Exception>(() => DesignerPlacement.Decode("{\"presets\":[{\"Name\":\"a\",\"Asset\":\"assets/a.prefab\",\"Colour\":1}]}"));
    }

    [Fact]
    public void DesignerWorkflowStepsRowsAndRotation()
    {
        // Step text must use a dot as the decimal separator; the comma form fails.
        Assert.True(DesignerWorkflow.TryStep(DesignerWorkflow.HeightStep, "0.25", out var step) && step == 0.25f);
        Assert.False(DesignerWorkflow.TryStep(DesignerWorkflow.HeightStep, "0,25", out _));
        // Unknown step names are invalid, and a yaw step of 181 is refused.
        Assert.False(DesignerWorkflow.ValidStep("other", 1));
        Assert.False(DesignerWorkflow.ValidStep(DesignerWorkflow.YawStep, 181));
        DesignerWorkflow.Validate(JObject.Parse("{\"yawStep\":45,\"heightStep\":0.5}"));
        // Validate needs JSON numbers, so a quoted yaw step fails.
        Assert.Throws<FormatException>(() => DesignerWorkflow.Validate(JObject.Parse("{\"yawStep\":\"45\"}")));

        var assets = new[] { "assets/p/b_tree.prefab", "assets/p/barrel.prefab", "assets/p/a_tree.prefab", "assets/p/rock.prefab" };
        // The order fits sorting by category and then by name: the barrel, the rock, then the two
        // trees in name order.
        var rows = DesignerWorkflow.VisibleRows(assets, "", "");
        Assert.Equal(new[] { 1, 3, 2, 0 }, rows.Select(r => r.Index));
        // The search text matches regardless of letter case, and the category filter keeps only
        // the vegetation rows.
        Assert.Equal(new[] { 2, 0 }, DesignerWorkflow.VisibleRows(assets, "TREE", "vegetation").Select(r => r.Index));
        // NextIndex steps through the visible order rather than raw indices. From the first row,
        // -1 wraps to the last row's index 0. A step of 5 over four rows moves one position, to 3.
        // An unknown current index behaves as if it sat just before the first row. A zero step
        // gives -1.
        Assert.Equal(0, DesignerWorkflow.NextIndex(rows, 1, -1));
        Assert.Equal(3, DesignerWorkflow.NextIndex(rows, 1, 5));
        Assert.Equal(1, DesignerWorkflow.NextIndex(rows, 99, 1));
        Assert.Equal(-1, DesignerWorkflow.NextIndex(rows, 1, 0));
        // Rotate wraps into a half-turn range: 170 plus 20 becomes -170, and -200 becomes 160.
        Assert.Equal(-170f, DesignerWorkflow.Rotate(170, 20));
        Assert.Equal(160f, DesignerWorkflow.Rotate(-200, 0));
        Assert.Equal(12f, DesignerWorkflow.OffsetHeight(11, 5));
    }

    [Fact]
    public void VisualPresetsValidateMergeAndResolveColours()
    {
        var red = new ItemMaterialTint { Path = "0/12", Material = 1, Color = [1, 0, 0, 1] };
        var sword = new ItemVisualPreset { Item = "sword", Scale = 2, Tint = [0, 0, 1, 1], Materials = { red } };
        // A material tint applies only to its exact path and material number. Anything else gets
        // the preset's general tint.
        Assert.Equal(red.Color, sword.ColorOf("0/12", 1));
        Assert.Equal(sword.Tint, sword.ColorOf("0/12", 2));
        // Overrides replace base entries by item. The all-default axe override removes the axe.
        // The result is sorted by item and holds copies, not the original objects.
        var merged = ItemVisualPresets.Merge([sword, new ItemVisualPreset { Item = "axe", Scale = 3 }], [new ItemVisualPreset { Item = "axe" }, new ItemVisualPreset { Item = "bow", Scale = 0.5f }]);
        Assert.Equal(new[] { "bow", "sword" }, merged.Select(p => p.Item));
        Assert.NotSame(sword, merged[1]);
        // A scale within a small tolerance of 1 still counts as default.
        Assert.True(ItemVisualPresets.IsDefault(new ItemVisualPreset { Item = "x", Scale = 1.00001f }));
        Assert.Equal("{\"version\":1,\"presets\":[]}", ItemVisualPresets.Empty);
        // Each of these fails: a hyphenated item name, a scale of 11, a colour channel of 2, an
        // empty path segment, the path "1234", and a repeated material.
        foreach (var bad in new[] { new ItemVisualPreset { Item = "a-b" }, new ItemVisualPreset { Item = "a", Scale = 11 }, new ItemVisualPreset { Item = "a", Tint = [2, 0, 0, 1] },
                     new ItemVisualPreset { Item = "a", Materials = { new ItemMaterialTint { Path = "1//2" } } }, new ItemVisualPreset { Item = "a", Materials = { new ItemMaterialTint { Path = "1234" } } },
                     new ItemVisualPreset { Item = "a", Materials = { red, red } } })
            Assert.Throws<FormatException>(() => ItemVisualPresets.Validate(bad));
        // Encode refuses duplicate items, and Decode accepts only version 1.
        Assert.Equal("item_visual_duplicate", Assert.Throws<FormatException>(() => ItemVisualPresets.Encode([sword, sword])).Message);
        Assert.Equal("item_visual_invalid_document", Assert.Throws<FormatException>(() => ItemVisualPresets.Decode("{\"version\":2,\"presets\":[]}")).Message);

        EquipmentVisualPreset Torch(string slot, float x = 0) => new() { Body = CharacterBodyAssets.DefaultBody, Item = "torch", Slot = slot, Position = [x, 0, 0] };
        // Equipment overrides replace by body, item and slot. The main-hand override with offset 1
        // wins, and the off-hand entry is added, giving two presets.
        var equipment = EquipmentVisualPresets.Merge([Torch(EquipmentVisualPresets.MainHand)], [Torch(EquipmentVisualPresets.MainHand, 1), Torch(EquipmentVisualPresets.OffHand)]);
        Assert.Equal((2, 1f), (equipment.Count, equipment.Single(p => p.Slot == EquipmentVisualPresets.MainHand).Position[0]));
        // An unknown slot, an offset of 3, and an unknown body are each refused.
        Assert.Throws<FormatException>(() => EquipmentVisualPresets.Validate(Torch("head")));
        Assert.Throws<FormatException>(() => EquipmentVisualPresets.Validate(Torch(EquipmentVisualPresets.MainHand, 3)));
        Assert.Throws<FormatException>(() => EquipmentVisualPresets.Validate(new EquipmentVisualPreset { Body = "nobody", Item = "torch", Slot = EquipmentVisualPresets.MainHand }));
        Assert.Equal("equipment_visual_duplicate", Assert.Throws<FormatException>(() => EquipmentVisualPresets.Encode([Torch(EquipmentVisualPresets.OffHand), Torch(EquipmentVisualPresets.OffHand)])).Message);
        // A version written as 1.0 is refused, so it must be an integer token.
        Assert.Equal("equipment_visual_invalid_document", Assert.Throws<FormatException>(() => EquipmentVisualPresets.Decode("{\"version\":1.0,\"presets\":[]}")).Message);
    }
}
