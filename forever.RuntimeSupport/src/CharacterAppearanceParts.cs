/*
 * Defines the modular body table and turns a validated CharacterAppearance into a list of mesh
 * part names plus shader color values. Each ModularBody maps option keys for hair, beard, clothing
 * and armor to arrays of part names. The static Bodies table is built once through Map, Slots and
 * ArmorBody. TryResolve finds the body, checks it with CharacterAppearanceCatalog.IsValid, then
 * assembles parts and color rows, while ResidentAppearance derives a repeatable peasant appearance
 * from an entity id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// Property holds the shader property the color is written to, such as SkinProperty; R, G and B
    /// are plain floats with no clamping.
    /// </summary>
    public readonly struct AppearanceColor
    {
        public AppearanceColor(string property, float r, float g, float b) { Property = property; R = r; G = g; B = b; }
        public string Property { get; }
        public float R { get; }
        public float G { get; }
        public float B { get; }
    }

    public sealed class ModularBody
    {
        internal ModularBody(string key, bool armorShader, string[] alwaysOn,
            IDictionary<string, string[]> hair, IDictionary<string, string[]> beard,
            IDictionary<string, string[]> clothing, IDictionary<string, string[]> armor, bool colors)
        { Key = key; ArmorShader = armorShader; AlwaysOn = alwaysOn;
          // Each map becomes an array in the dictionary's enumeration order, and the catalog's
          // value lists follow that order.
          Hair = Ordered(hair); Beard = Ordered(beard); Clothing = Ordered(clothing); Armor = Ordered(armor);
          Colors = colors; }
        public string Key { get; }
        public bool ArmorShader { get; }
        /// <summary>
        /// These parts are included for every appearance of this body, ahead of any option parts.
        /// </summary>
        public string[] AlwaysOn { get; }
        public KeyValuePair<string, string[]>[] Hair { get; }
        public KeyValuePair<string, string[]>[] Beard { get; }
        public KeyValuePair<string, string[]>[] Clothing { get; }
        public KeyValuePair<string, string[]>[] Armor { get; }
        /// <summary>
        /// When false, TryResolve emits no color rows and the catalog offers only "default" for
        /// color fields.
        /// </summary>
        public bool Colors { get; }
        public IEnumerable<string> AllParts()
        {
            // Returns the union of every part this body can show, with duplicates removed, such as
            // the head part shared by the peasant female outfits.
            return AlwaysOn.Concat(Hair.Concat(Beard).Concat(Clothing).Concat(Armor).SelectMany(p => p.Value)).Distinct();
        }
        private static KeyValuePair<string, string[]>[] Ordered(IDictionary<string, string[]> map)
        {
            return map.ToArray();
        }
    }

    public static class CharacterAppearanceParts
    {
        public const string PolytopeMale = "polytope_male";
        public const string PolytopeFemale = "polytope_female";
        public const string PolytopePeasantMale = "polytope_peasant_male";
        public const string PolytopePeasantFemale = "polytope_peasant_female";
        public const string PolytopeSkeleton = "polytope_skeleton";
        public const string SkinProperty = "_SKINCOLOR";
        public const string HairProperty = "_HAIRCOLOR";
        public const string EyeProperty = "_EYESCOLOR";
        private static readonly string[] None = Array.Empty<string>();
        public static readonly (string Name, float R, float G, float B)[] SkinColors =
        {
            ("light", .92f, .70f, .60f), ("fair", .84f, .57f, .49f),
            ("tan", .62f, .43f, .36f), ("brown", .40f, .29f, .26f), ("dark", .21f, .16f, .15f)
        };
        public static readonly (string Name, float R, float G, float B)[] HairColors =
        {
            ("black", .03f, .025f, .02f), ("brown", .25f, .12f, .04f),
            ("blonde", .75f, .55f, .25f), ("red", .55f, .15f, .03f), ("grey", .45f, .45f, .45f)
        };
        public static readonly (string Name, float R, float G, float B)[] EyeColors =
        {
            ("brown", .12f, .05f, .02f), ("blue", .05f, .15f, .45f),
            ("green", .07f, .25f, .06f), ("grey", .25f, .27f, .30f)
        };
        /// <summary>
        /// This per-channel multiplier is applied to skin colors on armor-shader bodies only.
        /// </summary>
        private static readonly (float R, float G, float B) ArmorSkinGain = (2.415f, 1.783f, 1.274f);

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so a duplicate option key would fail while the
        /// static table is built.
        /// </summary>
        private static Dictionary<string, string[]> Map(params (string Key, string[] Parts)[] entries)
        {
            var dictionary = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var entry in entries) dictionary.Add(entry.Key, entry.Parts);
            return dictionary;
        }

        /// <summary>
        /// Joins prefix, set, an underscore and the slot: ("PT_Male_Armor_", "01_A", "body") gives
        /// "PT_Male_Armor_01_A_body". With an empty set, ("PT_Male_Naked", "", "head") gives
        /// "PT_Male_Naked_head".
        /// </summary>
        private static string[] Slots(string prefix, string set, params string[] slots)
        {
            return slots.Select(s => prefix + set + "_" + s).ToArray();
        }

        /// <summary>
        /// An armor body always shows its head part and offers "none" plus each given hair and
        /// beard name, each mapped to one part. For gender "Male", "hair_01" maps to
        /// "PT_Male_Armor_hair_01".
        /// </summary>
        private static ModularBody ArmorBody(string key, string gender, string[] hair, string[] beard)
        {
            var head = "PT_" + gender + "_Armor_";
            return new ModularBody(key, true, new[] { head + "head_01" },
                Map(new[] { ("none", None) }.Concat(hair.Select(h => (h, new[] { head + h }))).ToArray()),
                Map(new[] { ("none", None) }.Concat(beard.Select(b => (b, new[] { head + b }))).ToArray()),
                Map(("cloth_00", Slots(head, "cloth_00", "body", "boots", "gauntlets", "legs")),
                    ("naked", new[] { head + "naked_body_01", head + "naked_boots_01", head + "naked_gauntlets_S_01", head + "naked_legs_01" })),
                Map(("none", None), ("armor_01_a", Slots(head, "01_A", "body", "boots", "cape", "gauntlets", "helmet", "legs")),
                    ("armor_05_c", Slots(head, "05_C", "body", "boots", "cape", "gauntlets", "helmet", "legs"))), true);
        }

        public static IReadOnlyList<ModularBody> ModularBodies => Bodies;

        /// <summary>
        /// The skeleton has fixed parts, a single "default" clothing with no parts, and no colors.
        /// </summary>
        private static readonly ModularBody[] Bodies =
        {
            ArmorBody(PolytopeMale, "Male", new[] { "hair_01", "hair_20" }, new[] { "beard_01", "beard_20" }),
            ArmorBody(PolytopeFemale, "Female", new[] { "hair_01", "hair_30" }, None),
            new ModularBody(PolytopePeasantMale, false, None, Map(("none", None)), Map(("none", None)),
                Map(("peasant_01", Slots("PT_Male_", "Peasant_01", "head", "upper", "lower")),
                    ("naked", Slots("PT_Male_Naked", "", "head", "upper", "lower"))), Map(("none", None)), true),
            new ModularBody(PolytopePeasantFemale, false, None, Map(("none", None)), Map(("none", None)),
                Map(("peasant_01_skirt", new[] { "PT_Female_Peasant_01_head", "PT_Female_Peasant_01_upper_short", "PT_Female_Peasant_01_lower_skirt" }),
                    ("peasant_01_pants", new[] { "PT_Female_Peasant_01_head", "PT_Female_Peasant_01_upper_short", "PT_Female_Peasant_01_lower_pants" }),
                    ("naked", new[] { "PT_Female_Naked_head", "PT_Female_Naked_upper_short", "PT_Female_Naked_lower_pants" })), Map(("none", None)), true),
            new ModularBody(PolytopeSkeleton, false, new[] { "PT_Male_Skeleton_01_head", "PT_Male_Skeleton_01_upper", "PT_Male_Skeleton_01_lower" },
                Map(("none", None)), Map(("none", None)), Map(("default", None)), Map(("none", None)), false),
        };

        public static ModularBody Find(string body)
        {
            return Bodies.FirstOrDefault(b => b.Key == body);
        }

        /// <summary>
        /// Returns false with empty outputs for null, unknown or invalid appearances.
        /// </summary>
        public static bool TryResolve(CharacterAppearance appearance, out string[] parts, out AppearanceColor[] colors)
        {
            parts = None; colors = Array.Empty<AppearanceColor>();
            var body = Find(appearance?.Body);
            if (body == null || !CharacterAppearanceCatalog.IsValid(appearance)) return false;
            var armor = Lookup(body.Armor, appearance.Armor);
            // An armor key that maps to parts (unlike "none") replaces clothing and hides hair,
            // while beard is added either way. The resulting order is always-on parts, then armor
            // or clothing, then hair, then beard.
            bool equipped = armor != null && armor.Length > 0;
            var result = new List<string>(body.AlwaysOn);
            if (!equipped) result.AddRange(Lookup(body.Clothing, appearance.Clothing) ?? None);
            else result.AddRange(armor);
            if (!equipped) result.AddRange(Lookup(body.Hair, appearance.Hair) ?? None);
            result.AddRange(Lookup(body.Beard, appearance.Beard) ?? None);
            parts = result.ToArray();
            var rows = new List<AppearanceColor>();
            if (body.Colors)
            {
                // A name such as "default" matches no entry, so FirstOrDefault returns a tuple
                // with a null Name and no row is added for that color.
                var skin = SkinColors.FirstOrDefault(c => c.Name == appearance.SkinColor);
                // On an armor-shader body, "light" becomes .92 × 2.415 ≈ 2.222 red, so channel
                // values above 1 are expected.
                if (skin.Name != null)
                    rows.Add(body.ArmorShader
                        ? new AppearanceColor(SkinProperty, skin.R * ArmorSkinGain.R, skin.G * ArmorSkinGain.G, skin.B * ArmorSkinGain.B)
                        : new AppearanceColor(SkinProperty, skin.R, skin.G, skin.B));
                var hair = HairColors.FirstOrDefault(c => c.Name == appearance.HairColor);
                if (hair.Name != null) rows.Add(new AppearanceColor(HairProperty, hair.R, hair.G, hair.B));
                var eyes = EyeColors.FirstOrDefault(c => c.Name == appearance.EyeColor);
                if (eyes.Name != null) rows.Add(new AppearanceColor(EyeProperty, eyes.R, eyes.G, eyes.B));
            }
            colors = rows.ToArray(); return true;
        }

        public static CharacterAppearance ResidentAppearance(string entityId)
        {
            // This is a 32-bit FNV-1a hash over the id's UTF-16 chars, relying on the multiply
            // wrapping, and a null id hashes like an empty string. Bit 0 picks the body and later
            // bit ranges pick each field, so the same id always yields the same appearance.
            uint hash = 2166136261;
            foreach (char c in entityId ?? "") hash = (hash ^ c) * 16777619;
            string body = (hash & 1) == 0 ? PolytopePeasantMale : PolytopePeasantFemale;
            var appearance = new CharacterAppearance { Body = body };
            var options = CharacterAppearanceCatalog.Options(body);
            // Skips a leading "default" when other values exist, then indexes with (hash >> shift)
            // modulo the remaining count. For SkinColor on a peasant body the list is "default"
            // plus five names, so first is 1, and (hash >> 5) % 5 == 2 picks "tan".
            string Pick(string field, int shift)
            {
                var values = options.First(o => o.Field == field).Values;
                int first = (values.Length > 1 && values[0] == "default") ? 1 : 0;
                return values[first + (int)((hash >> shift) % (uint)(values.Length - first))];
            }
            appearance.Clothing = Pick("Clothing", 1);
            appearance.SkinColor = Pick("SkinColor", 5);
            appearance.HairColor = Pick("HairColor", 9);
            appearance.EyeColor = Pick("EyeColor", 13);
            // A naked pick is replaced by the first clothing value. Hair, Beard and Armor keep the
            // CharacterAppearance defaults.
            if (appearance.Clothing == "naked") appearance.Clothing = options.First(o => o.Field == "Clothing").Values[0];
            return appearance;
        }

        /// <summary>
        /// Returns null rather than an empty array when no key matches, so callers substitute an
        /// empty array themselves.
        /// </summary>
        private static string[] Lookup(KeyValuePair<string, string[]>[] options, string value)
        {
            foreach (var option in options) if (option.Key == value) return option.Value;
            return null;
        }
    }
}
