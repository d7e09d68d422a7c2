/*
 * Describes per-item visual overrides (scale, an optional whole-item tint and per-material
 * colours) kept in one size-bounded, versioned JSON document. Encode validates each preset and
 * checks key uniqueness, then canonicalises through SettingsSync. Decode canonicalises, checks the
 * envelope, deserialises strictly and reruns Encode to validate. Merge validates both inputs,
 * applies the changes to copies and validates the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport
{
    /// One item-template-wide client visual rule.
    public sealed class ItemVisualPreset
    {
        [JsonProperty("item", Required = Required.Always)] public string Item { get; set; } = "";
        [JsonProperty("scale", Required = Required.Always)] public float Scale { get; set; } = 1f;
        /// <summary>
        /// AllowNull means the tint key must appear in the JSON but may be null; item, scale,
        /// materials and color must appear and be non-null.
        /// </summary>
        [JsonProperty("tint", Required = Required.AllowNull)] public float[] Tint { get; set; }
        [JsonProperty("materials", Required = Required.Always)] public List<ItemMaterialTint> Materials { get; set; }
            = new List<ItemMaterialTint>();
        /// <summary>
        /// The arrays are cloned, so a copy shares no Tint or Color array with its source.
        /// </summary>
        public ItemVisualPreset Copy() => new ItemVisualPreset {
            Item = Item, Scale = Scale, Tint = Tint == null ? null : (float[])Tint.Clone(),
            Materials = Materials.Select(m => m.Copy()).ToList() };
        /// <summary>
        /// A material entry matching both path and index wins; otherwise the whole-item tint is
        /// returned, which may be null.
        /// </summary>
        public float[] ColorOf(string path, int material) =>
            Materials.FirstOrDefault(m => m.Path == path && m.Material == material)?.Color ?? Tint;
    }

    /// `path` is slash/integer child addressing from the item root; an empty
    /// path means the whole prefab.
    public sealed class ItemMaterialTint
    {
        [JsonProperty("path", Required = Required.Always)] public string Path { get; set; } = "";
        [JsonProperty("material", Required = Required.Always)] public int Material { get; set; }
        [JsonProperty("color", Required = Required.Always)] public float[] Color { get; set; }
            = { 1, 1, 1, 1 };
        /// <summary>
        /// A validated path holds only digits and slashes, so the colon cannot be ambiguous, as in
        /// "0/1:2".
        /// </summary>
        public string Key => Path + ":" + Material;
        public ItemMaterialTint Copy() => new ItemMaterialTint { Path = Path, Material = Material, Color = (float[])Color.Clone() };
    }

    /// One bounded world document. Presets are sorted by template key and have
    /// an explicit non-default meaning; a default preset removes the key.
    public static class ItemVisualPresets
    {
        public const string Document = "item_visual_presets", Permission = "world.design";
        public const int MaxPresets = 128, MaxMaterials = 16, MaxContentBytes = 16 * 1024;
        public const float MinScale = .05f, MaxScale = 10f;
        public static bool IsItemKey(string key) =>
            !string.IsNullOrEmpty(key) && key.Length <= 80 && key.All(c => c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_');
        public static void Validate(ItemVisualPreset preset)
        {
            if (preset == null || !IsItemKey(preset.Item)) throw new FormatException("item_visual_invalid_item");
            // An infinite scale fails the range test; NaN needs its own check because it fails
            // every comparison.
            if (float.IsNaN(preset.Scale) || preset.Scale < MinScale || preset.Scale > MaxScale ||
                (preset.Tint != null && !Color(preset.Tint)) || preset.Materials == null || preset.Materials.Count > MaxMaterials)
                throw new FormatException("item_visual_invalid_preset");
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in preset.Materials)
            {
                // Each entry needs a path of at most 48 characters, a material index from 0 to 31,
                // a valid colour and a unique path-and-index key.
                if (m == null || m.Path == null || m.Path.Length > 48 || m.Material < 0 || m.Material >= 32 ||
                    !Color(m.Color) || !keys.Add(m.Key)) throw new FormatException("item_visual_invalid_material");
                // Each slash segment must be one to three digits: "0/12/3" passes, while "0//1",
                // "/0", "a" and "1234" fail.
                if (m.Path.Length > 0) foreach (var part in m.Path.Split('/'))
                    if (part.Length == 0 || part.Length > 3 || part.Any(c => c < '0' || c > '9'))
                        throw new FormatException("item_visual_invalid_material_path");
            }
        }
        /// <summary>
        /// A colour is exactly four finite components, each from 0 to 1.
        /// </summary>
        static bool Color(float[] values) => values != null && values.Length == 4 &&
            values.All(v => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0 && v <= 1);
        public static string Encode(IReadOnlyList<ItemVisualPreset> presets)
        {
            if (presets == null || presets.Count > MaxPresets) throw new FormatException("item_visual_document_full");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var preset in presets) { Validate(preset); if (!seen.Add(preset.Item)) throw new FormatException("item_visual_duplicate"); }
            var raw = JsonConvert.SerializeObject(new { version = 1,
                presets = presets.OrderBy(p => p.Item, StringComparer.Ordinal) });
            // The byte limit is checked on the raw JSON before canonicalising, and Canonicalize
            // also receives the limit.
            if (System.Text.Encoding.UTF8.GetByteCount(raw) > MaxContentBytes) throw new FormatException("item_visual_document_full");
            return SettingsSync.Canonicalize(raw, MaxContentBytes);
        }
        public static List<ItemVisualPreset> Decode(string json)
        {
            try {
                var doc = JObject.Parse(SettingsSync.Canonicalize(json, MaxContentBytes));
                // The envelope must hold exactly version and presets, and version must be an
                // integer token equal to 1, so 1.0 fails.
                if (doc.Count != 2 || doc["version"]?.Type != JTokenType.Integer || doc.Value<int>("version") != 1
                    || !(doc["presets"] is JArray p) || p.Count > MaxPresets) throw new FormatException("item_visual_invalid_document");
                // Unknown properties or depth beyond 8 make the serializer throw. These
                // JsonExceptions become FormatException below; validation FormatExceptions pass
                // through unchanged.
                var result = JsonConvert.DeserializeObject<List<ItemVisualPreset>>(p.ToString(), new JsonSerializerSettings {
                    MissingMemberHandling = MissingMemberHandling.Error, MaxDepth = 8 }) ?? throw new FormatException("item_visual_invalid_document");
                // Encode runs only as validation of bounds, duplicates and size; the encoded
                // string is discarded.
                Encode(result);
                return result;
            } catch (JsonException exception) { throw new FormatException("item_visual_invalid_document", exception); }
        }
        /// Merges validated authoring changes into a bounded canonical document.
        public static List<ItemVisualPreset> Merge(IReadOnlyList<ItemVisualPreset> current,
            IReadOnlyList<ItemVisualPreset> changes)
        {
            // Both inputs are fully validated before anything changes, which also rules out two
            // changes for one item.
            Encode(current); Encode(changes);
            var presets = current.ToDictionary(p => p.Item, p => p.Copy(), StringComparer.Ordinal);
            // Example: current {a, b} with changes {b at scale 1 with no tint or materials, c}
            // gives {a, c}.
            foreach (var change in changes)
                if (IsDefault(change)) presets.Remove(change.Item);
                else presets[change.Item] = change.Copy();
            var next = presets.Values.OrderBy(p => p.Item, StringComparer.Ordinal).ToList();
            // The merged set can exceed 128 presets or the byte limit, so it is validated again.
            Encode(next);
            return next;
        }
        public static string Hash(string content) => SettingsSync.Hash(content, MaxContentBytes);
        /// <summary>
        /// A scale within 0.0001 of 1 counts as the default.
        /// </summary>
        public static bool IsDefault(ItemVisualPreset preset) => Math.Abs(preset.Scale - 1f) < .0001f &&
            preset.Tint == null && preset.Materials.Count == 0;
        public static string Empty => Encode(Array.Empty<ItemVisualPreset>());
    }
}
