/*
 * Holds the rules for the placement designer: validated presets stored as a single {"presets":
 * [...]} JSON document, display labels and categories derived from asset file names, and helpers
 * for browsing assets and editing step sizes. Decode canonicalizes and parses the document, then
 * calls Encode only as a validator, so every limit applied on save is applied on load too.
 * DesignerWorkflow filters and sorts the asset list through Label and Category and steps the
 * selection through the sorted rows. It also wraps yaw and clamps height to ranges the preset
 * validator accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>One reusable placement preset for an asset.</summary>
    public sealed class PlacementPreset
    {
        public string Name { get; set; } = "";
        public string Asset { get; set; } = "";
        public float Scale { get; set; } = 1f;
        public float Height { get; set; }
        public float Yaw { get; set; }
        public float Pitch { get; set; }
        public float Roll { get; set; }
        /// <summary>
        /// Not checked by Validate; any value passes.
        /// </summary>
        public bool Storage { get; set; }
        /// <summary>
        /// A shallow clone is enough because every member is a value type or an immutable string.
        /// </summary>
        public PlacementPreset Copy() { return (PlacementPreset)MemberwiseClone(); }
    }

    public static class DesignerPlacement
    {
        public const string Document = "designer_presets";
        public const string Permission = "world.design";
        public const int MaxPresets = 40;

        /// <summary>
        /// NaN fails both comparisons, so these range checks reject it.
        /// </summary>
        public static bool ValidScale(float value)
        { return value >= 0.05f && value <= 10f; }
        public static bool ValidHeight(float value) { return value >= -12f && value <= 12f; }
        public static bool ValidAngle(float value) { return value >= -180f && value <= 180f; }

        /// <summary>
        /// For example, "assets/props/crate.prefab" passes, but a path containing ".." or a
        /// backslash fails, as does any path over 259 characters.
        /// </summary>
        public static bool ValidAsset(string asset)
        {
            return !string.IsNullOrWhiteSpace(asset) && asset.Length <= 259 &&
                asset.StartsWith("assets/", StringComparison.Ordinal) &&
                asset.EndsWith(".prefab", StringComparison.Ordinal) &&
                !asset.Contains("..") && !asset.Contains("\\");
        }

        public static void Validate(PlacementPreset preset)
        {
            // The name must be non-blank, at most 50 characters and without leading or trailing
            // whitespace. The asset, scale, height and three angles must each be in range.
            if (preset == null || string.IsNullOrWhiteSpace(preset.Name) ||
                preset.Name != preset.Name.Trim() || preset.Name.Length > 50 ||
                !ValidAsset(preset.Asset) || !ValidScale(preset.Scale) ||
                !ValidHeight(preset.Height) || !ValidAngle(preset.Yaw) ||
                !ValidAngle(preset.Pitch) || !ValidAngle(preset.Roll))
                throw new FormatException("designer_invalid_preset");
            // Control characters are rejected, so a name cannot contain the newline that separates
            // the duplicate key below.
            foreach (char value in preset.Name)
                if (char.IsControl(value)) throw new FormatException("designer_invalid_preset");
        }

        public static string Encode(IReadOnlyList<PlacementPreset> presets)
        {
            // The count limit is checked before any preset is validated.
            if (presets.Count > MaxPresets) throw new FormatException("designer_preset_limit");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PlacementPreset preset in presets)
            {
                Validate(preset);
                // The key joins asset and name case-insensitively. The same name on two different
                // assets is allowed, but "Crate" and "crate" on one asset are duplicates.
                if (!seen.Add(preset.Asset + "\n" + preset.Name))
                    throw new FormatException("designer_duplicate_preset");
            }
            // The anonymous wrapper produces the single "presets" property that Decode insists on.
            string json = JsonConvert.SerializeObject(new { presets });
            // The same 16384 value is passed when decoding, so a document Encode produces is
            // canonicalized under the same limit on the way back in.
            return SettingsSync.Canonicalize(json, 16384);
        }

        public static List<PlacementPreset> Decode(string json)
        {
            JObject document = JObject.Parse(SettingsSync.Canonicalize(json,
                16384));
            // The document must have exactly one property, named "presets", and its value must be
            // an array.
            if (document.Count != 1 || !(document["presets"] is JArray))
                throw new FormatException("designer_invalid_document");
            // Unknown fields inside a preset fail deserialization. Missing fields keep the class
            // defaults, such as Scale 1.
            JsonSerializerSettings settings = new JsonSerializerSettings
            { MissingMemberHandling = MissingMemberHandling.Error };
            List<PlacementPreset> presets = JsonConvert.DeserializeObject<List<PlacementPreset>>(
                document["presets"].ToString(), settings);
            if (presets == null) throw new FormatException("designer_invalid_document");
            // The encoded string is discarded; the call is made only for validation. A null array
            // element fails Validate here.
            Encode(presets);
            return presets;
        }

        /// <summary>
        /// For example, "assets/x/designer_bek_axe_big.prefab" becomes "bek_axe_big", then
        /// "axe_big" after the pack prefix is removed, and finally "axe big".
        /// </summary>
        public static string Label(string asset)
        {
            // Backslashes become slashes, so the file name is split out correctly on either
            // separator.
            string label = Path.GetFileNameWithoutExtension(asset.Replace('\\', '/'));
            // 9 is the length of "designer_".
            if (label.StartsWith("designer_", StringComparison.Ordinal)) label = label.Substring(9);
            string[] packs = {
                "aletheia_", "anastasita_", "bek_", "devtricked_", "justcreate_",
                "nebula_", "papersy_", "trident_"
            };
            // Only the first matching pack prefix is removed.
            foreach (string pack in packs)
                if (label.StartsWith(pack, StringComparison.Ordinal))
                { label = label.Substring(pack.Length); break; }
            string[] subpacks = {
                "craftpix_shrubs_flowers_and_mushrooms_",
                "craftpix_tropical_palm_tree_",
                "craftpix_environment_props_",
                "craftpix_desert_mountains_",
                "craftpix_winter_mountains_",
                "craftpix_defence_tower_",
                "craftpix_medieval_houses_",
                "craftpix_medieval_people_",
                "craftpix_medieval_props_",
                "craftpix_desert_plants_",
                "craftpix_winter_bushes_",
                "craftpix_winter_tree_",
                "craftpix_wild_animal_",
                "craftpix_elf_house_",
                "craftpix_shield_",
                "craftpix_hammer_",
                "craftpix_dagger_",
                "craftpix_sword_",
                "craftpix_stone_",
                "craftpix_tree_",
                "craftpix_bush_",
                "quaternius_fish_",
                "quaternius_nature_",
                "brokenvector_tree_",
                "godgoldfear_dead_tree_",
                "almighty_rock_",
                "kaykit_fwb_",
                "m2m_"
            };
            // Runs after the pack step and removes at most one sub-pack prefix, so a name can lose
            // one of each.
            foreach (string subpack in subpacks)
                if (label.StartsWith(subpack, StringComparison.Ordinal))
                { label = label.Substring(subpack.Length); break; }
            return label.Replace('_', ' ');
        }

        /// <summary>
        /// The first matching rule wins. Prefix rules on the raw lowercase file name run before
        /// keyword rules on the stripped label.
        /// </summary>
        public static string Category(string asset)
        {
            string label = Label(asset).ToLowerInvariant();
            string key = Path.GetFileNameWithoutExtension(asset).ToLowerInvariant();
            if (key.StartsWith("kaykit_fwb_", StringComparison.Ordinal)) return "equipment";
            if (key.StartsWith("m2m_", StringComparison.Ordinal) ||
                key.StartsWith("quaternius_fish_", StringComparison.Ordinal) ||
                key.StartsWith("craftpix_medieval_people_", StringComparison.Ordinal) ||
                key.StartsWith("craftpix_wild_animal_", StringComparison.Ordinal)) return "characters";
            if (key.StartsWith("craftpix_", StringComparison.Ordinal))
            {
                if (key.StartsWith("craftpix_sword_", StringComparison.Ordinal) ||
                    key.StartsWith("craftpix_shield_", StringComparison.Ordinal) ||
                    key.StartsWith("craftpix_dagger_", StringComparison.Ordinal) ||
                    key.StartsWith("craftpix_hammer_", StringComparison.Ordinal))
                    return "equipment";
                if (key.StartsWith("craftpix_environment_props_", StringComparison.Ordinal) ||
                    key.StartsWith("craftpix_medieval_props_", StringComparison.Ordinal) ||
                    key.StartsWith("craftpix_medieval_houses_", StringComparison.Ordinal) ||
                    key.StartsWith("craftpix_elf_house_", StringComparison.Ordinal) ||
                    key.StartsWith("craftpix_defence_tower_", StringComparison.Ordinal))
                    return "props";
                // Among these prefixed names, only mountain sets are classed as rocks here. The
                // rest fall through to the keyword checks below.
                if (key.Contains("_mountains_")) return "rocks";
            }
            // The order of these checks decides ties. For example, a label containing both "rock"
            // and "tree" is classed as rocks, because that check comes first.
            if (label.Contains("priest") || label.Contains("polytope") || label.Contains("character") ||
                label.Contains("skeleton")) return "characters";
            if (asset.Contains("designer_bek_") || label.Contains("axe") ||
                label.Contains("pickaxe") || label.Contains("torch")) return "equipment";
            if (label.Contains("mushroom") || label.Contains("mashroom")) return "mushrooms";
            if (label.Contains("rock") || label.Contains("stone")) return "rocks";
            if (label.Contains("tree") || label.Contains("bush") || label.Contains("grass") ||
                label.Contains("plant") || label.Contains("flower") || label.Contains("fern"))
                return "vegetation";
            if (asset.Contains("designer_aletheia_")) return "interior";
            // Anything that matches no rule is classed as props.
            return "props";
        }
    }

    public static class DesignerWorkflow
    {
        public const string Document = "designer";
        public const string YawStep = "yawStep";
        public const string HeightStep = "heightStep";
        public const float DefaultYawStep = 15f;
        public const float DefaultHeightStep = 0.25f;

        /// <summary>
        /// Only the two known keys are accepted; any other key, NaN or infinity returns false.
        /// </summary>
        public static bool ValidStep(string key, float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            if (key == YawStep) return value >= 0.1f && value <= 180f;
            return key == HeightStep && value >= 0.01f && value <= 12f;
        }

        public static bool TryStep(string key, string text, out float value)
        {
            // Invariant culture makes "0.25" parse the same in every locale. NumberStyles.Float
            // also allows exponents.
            return float.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) &&
                ValidStep(key, value);
        }

        public static void Validate(JObject document)
        {
            // Every property must be a JSON number and a known step key within its range. An empty
            // object passes.
            foreach (JProperty property in document.Properties())
            {
                float value;
                if ((property.Value.Type != JTokenType.Float &&
                    property.Value.Type != JTokenType.Integer) ||
                    !TryStep(property.Name, property.Value.ToString(Formatting.None), out value))
                    throw new FormatException("designer_steps_invalid");
            }
        }

        /// <summary>
        /// Each row keeps the asset's position in the input list, which NextIndex uses as the
        /// selection.
        /// </summary>
        public static List<(int Index, string Category, string Label)> VisibleRows(
            IReadOnlyList<string> assets, string query, string category)
        {
            var rows = new List<(int Index, string Category, string Label)>();
            for (int i = 0; i < assets.Count; i++)
            {
                string itemCategory = DesignerPlacement.Category(assets[i]);
                string label = DesignerPlacement.Label(assets[i]);
                // An empty category or query turns that filter off. The query matches anywhere in
                // the label, ignoring case.
                if (category.Length != 0 && itemCategory != category) continue;
                if (query.Length != 0 && label.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                rows.Add((i, itemCategory, label));
            }
            // The sort is by category, then label, then asset path, then index. The final
            // tie-break makes the order total, so List.Sort, which is not stable, still gives the
            // same order every time.
            rows.Sort((a, b) => {
                int result = string.CompareOrdinal(a.Category, b.Category);
                if (result == 0) result = string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
                if (result == 0) result = string.CompareOrdinal(assets[a.Index], assets[b.Index]);
                return result == 0 ? a.Index.CompareTo(b.Index) : result;
            });
            return rows;
        }

        /// <summary>
        /// Returns an asset index, not a row position, and returns -1 when there are no rows or
        /// direction is 0. Only the sign of direction matters.
        /// </summary>
        public static int NextIndex(
            IReadOnlyList<(int Index, string Category, string Label)> rows,
            int selected, int direction)
        {
            if (rows.Count == 0 || direction == 0) return -1;
            int position = -1;
            for (int i = 0; i < rows.Count; i++) if (rows[i].Index == selected) { position = i; break; }
            // If the current selection is filtered out, moving forward jumps to the first row and
            // moving backward to the last.
            if (position < 0) return rows[direction > 0 ? 0 : rows.Count - 1].Index;
            // Wraps around: with 3 rows, moving back from position 0 gives (0 − 1 + 3) % 3 = 2,
            // the last row.
            return rows[(position + (direction > 0 ? 1 : -1) + rows.Count) % rows.Count].Index;
        }

        public static float Rotate(float angle, float delta)
        {
            // Results fall in [-180, 180). For example, 170 + 20 gives 370 % 360 = 10, then -170.
            // 180 becomes -180, and -190 becomes 170. The extra +360 handles C#'s negative
            // remainders.
            return ((angle + delta + 180f) % 360f + 360f) % 360f - 180f;
        }

        public static float OffsetHeight(float height, float delta)
        {
            // Clamps to the same ±12 range that ValidHeight accepts.
            return Math.Max(-12f, Math.Min(12f, height + delta));
        }
    }
}
