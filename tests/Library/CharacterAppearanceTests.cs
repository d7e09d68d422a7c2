/*
 * Checks the character appearance catalog and part resolver together. The catalog lists body keys
 * and the option rows each body offers, and validates whole appearances; the resolver turns a
 * valid appearance into mesh part names plus colour overrides. The resident test feeds generated
 * ids through the resident generator and back into the catalog validator, so the generator and the
 * validator must stay in agreement.
 */
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class CharacterAppearanceTests
{
    [Fact]
    public void CatalogListsBodiesOptionsAndValidatesAppearances()
    {
        // The first body key must be the peasant male body, the mannequin must be listed, and no
        // key may appear twice.
        var bodies = CharacterAppearanceCatalog.BodyKeys();
        Assert.Equal(CharacterAppearanceParts.PolytopePeasantMale, bodies[0]);
        Assert.Contains(CharacterBodyAssets.UalMannequin, bodies);
        Assert.Equal(bodies.Length, bodies.Distinct().Count());
        // Each option row carries a field name, its allowed values and the bodies it applies to; a
        // beard row offering only none must cover both the mannequin and a female body.
        var beards = CharacterAppearanceCatalog.Options().Where(o => o.Field == "Beard").ToArray();
        Assert.Contains(beards, o => o.Values.SequenceEqual(new[] { "none" }) && o.Bodies.Contains(CharacterBodyAssets.UalMannequin) && o.Bodies.Contains("polytope_female"));
        // An unknown body yields no option rows rather than throwing, and the skeleton body allows
        // only the default skin colour.
        Assert.Empty(CharacterAppearanceCatalog.Options("nobody"));
        Assert.Equal(new[] { "default" }, CharacterAppearanceCatalog.Options("polytope_skeleton").Single(o => o.Field == "SkinColor").Values);

        // Validity depends on the body and on how the fields combine: a default appearance passes,
        // hair alone does not, and the mannequin only passes once Clothing is set to default. A
        // null field or a null appearance returns false rather than throwing.
        Assert.True(CharacterAppearanceCatalog.IsValid(new CharacterAppearance()));
        Assert.True(CharacterAppearanceCatalog.IsValid(new CharacterAppearance { Body = "polytope_male", Hair = "hair_20", Beard = "beard_01", Clothing = "cloth_00", SkinColor = "tan" }));
        Assert.False(CharacterAppearanceCatalog.IsValid(new CharacterAppearance { Hair = "hair_20" }));
        Assert.False(CharacterAppearanceCatalog.IsValid(new CharacterAppearance { Body = CharacterBodyAssets.UalMannequin }));
        Assert.True(CharacterAppearanceCatalog.IsValid(new CharacterAppearance { Body = CharacterBodyAssets.UalMannequin, Clothing = "default" }));
        Assert.False(CharacterAppearanceCatalog.IsValid(new CharacterAppearance { EyeColor = null! }));
        Assert.False(CharacterAppearanceCatalog.IsValid(null!));
    }

    [Fact]
    public void PartsAndColoursResolveWithArmorHidingHairAndClothing()
    {
        // With the default body, only the head, upper and lower peasant parts come back, plus a
        // single skin colour override for the light tone.
        Assert.True(CharacterAppearanceParts.TryResolve(new CharacterAppearance { SkinColor = "light" }, out var parts, out var colors));
        Assert.Equal(new[] { "PT_Male_Peasant_01_head", "PT_Male_Peasant_01_upper", "PT_Male_Peasant_01_lower" }, parts);
        Assert.Equal(new AppearanceColor(CharacterAppearanceParts.SkinProperty, .92f, .70f, .60f), Assert.Single(colors));

        // Armor swaps the head for an armor head, adds a helmet and drops the hair and clothing
        // parts, but the beard stays; colours are ordered skin first, then eyes.
        var armored = new CharacterAppearance { Body = "polytope_male", Hair = "hair_01", Beard = "beard_20", Clothing = "cloth_00", Armor = "armor_01_a", SkinColor = "light", EyeColor = "blue" };
        Assert.True(CharacterAppearanceParts.TryResolve(armored, out parts, out colors));
        Assert.Equal("PT_Male_Armor_head_01", parts[0]);
        Assert.Contains("PT_Male_Armor_01_A_helmet", parts);
        Assert.Contains("PT_Male_Armor_beard_20", parts);
        Assert.DoesNotContain("PT_Male_Armor_hair_01", parts);
        Assert.DoesNotContain("PT_Male_Armor_cloth_00_body", parts);
        Assert.Equal(2.22f, colors[0].R, 2);
        Assert.Equal(CharacterAppearanceParts.EyeProperty, colors[1].Property);

        // Resolution fails with empty outputs both for the mannequin body and for clothing that
        // the default body does not offer.
        Assert.False(CharacterAppearanceParts.TryResolve(new CharacterAppearance { Body = CharacterBodyAssets.UalMannequin, Clothing = "default" }, out parts, out colors));
        Assert.Empty(parts);
        Assert.False(CharacterAppearanceParts.TryResolve(new CharacterAppearance { Clothing = "cloth_00" }, out _, out _));
    }

    [Fact]
    public void ResidentAppearanceIsStableValidAndNeverNaked()
    {
        // Forty ids check that generated residents always validate, are never naked or
        // default-skinned, and get the same clothing on every call with the same id.
        foreach (var id in Enumerable.Range(0, 40).Select(i => "resident-" + i))
        {
            var appearance = CharacterAppearanceParts.ResidentAppearance(id);
            Assert.True(CharacterAppearanceCatalog.IsValid(appearance));
            Assert.NotEqual("naked", appearance.Clothing);
            Assert.NotEqual("default", appearance.SkinColor);
            Assert.Equal(appearance.Clothing, CharacterAppearanceParts.ResidentAppearance(id).Clothing);
        }
    }
}
