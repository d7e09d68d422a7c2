/*
 * Lists the values each character appearance field may take for each body, and checks an
 * appearance against those lists. Body keys come from the peasant male key, the fixed bodies and
 * the modular bodies in CharacterAppearanceParts. ValuesFor turns a body and a field into its
 * allowed values, and both Options overloads and IsValid are built on it.
 * CharacterAppearanceParts.TryResolve calls IsValid before it resolves parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport
{
    public sealed class AppearanceOption
    {
        public string Field { get; set; } = "";
        public string[] Values { get; set; } = Array.Empty<string>();
        public string[] Bodies { get; set; } = Array.Empty<string>();
    }

    public static class CharacterAppearanceCatalog
    {
        /// <summary>
        /// These names match CharacterAppearance property names, which IsValid relies on. Body must
        /// stay first because Options() skips it with Skip(1).
        /// </summary>
        public static readonly string[] Fields =
        {
            "Body", "Hair", "Beard", "SkinColor", "HairColor", "EyeColor", "Clothing", "Armor"
        };

        private static readonly string[] FixedBodies = { CharacterBodyAssets.UalMannequin };

        /// <summary>
        /// Distinct drops the repeat of the peasant male key, which is also a modular body, and
        /// keeps its first position.
        /// </summary>
        public static string[] BodyKeys()
        {
            return new[] { CharacterAppearanceParts.PolytopePeasantMale }
                .Concat(FixedBodies)
                .Concat(CharacterAppearanceParts.ModularBodies.Select(b => b.Key))
                .Distinct(StringComparer.Ordinal).ToArray();
        }

        public static AppearanceOption[] Options()
        {
            var options = new List<AppearanceOption>
            {
                new AppearanceOption { Field = "Body", Values = BodyKeys() }
            };
            // Bodies with identical value lists for a field share one option. For example, every
            // body whose Beard list is just "none" lands in one group that names them all.
            foreach (var field in Fields.Skip(1))
            {
                var groups = new List<(string[] Values, List<string> Bodies)>();
                foreach (var body in BodyKeys())
                {
                    var values = ValuesFor(body, field);
                    // A default tuple has null Values, which is how a missing group is detected.
                    var existing = groups.FirstOrDefault(g => g.Values.SequenceEqual(values));
                    if (existing.Values == null) groups.Add((values, new List<string> { body }));
                    else existing.Bodies.Add(body);
                }
                foreach (var group in groups)
                    options.Add(new AppearanceOption { Field = field, Values = group.Values, Bodies = group.Bodies.ToArray() });
            }
            return options.ToArray();
        }

        public static AppearanceOption[] Options(string body)
        {
            // An unknown body yields an empty array, which IsValid treats as invalid.
            if (Array.IndexOf(BodyKeys(), body) < 0) return Array.Empty<AppearanceOption>();
            return Fields.Select(field => new AppearanceOption
            {
                Field = field,
                Values = field == "Body" ? BodyKeys() : ValuesFor(body, field),
                Bodies = new[] { body }
            }).ToArray();
        }

        public static bool IsValid(CharacterAppearance appearance)
        {
            if (appearance == null) return false;
            var options = Options(appearance.Body);
            if (options.Length == 0) return false;
            // A JObject lets each field be read by its property name. A value missing from the
            // allowed list, including a missing property read as null, makes the appearance
            // invalid.
            var values = JObject.FromObject(appearance);
            foreach (var option in options)
            {
                var value = values.Value<string>(option.Field);
                if (Array.IndexOf(option.Values, value) < 0) return false;
            }
            return true;
        }

        private static string[] ValuesFor(string body, string field)
        {
            var modular = CharacterAppearanceParts.Find(body);
            // Color bodies accept "default" followed by every palette name; other bodies accept
            // only "default". This is only invoked after the null check below.
            string[] palette(IEnumerable<string> keys) => modular.Colors
                ? new[] { "default" }.Concat(keys).ToArray()
                : new[] { "default" };
            // A body that Find does not resolve gets one value per field: "none" for Hair, Beard
            // and Armor, and "default" for the rest.
            if (modular == null)
                return new[] { field == "Hair" || field == "Beard" || field == "Armor" ? "none" : "default" };
            switch (field)
            {
                case "Hair": return modular.Hair.Select(o => o.Key).ToArray();
                case "Beard": return modular.Beard.Select(o => o.Key).ToArray();
                case "Clothing": return modular.Clothing.Select(o => o.Key).ToArray();
                case "Armor": return modular.Armor.Select(o => o.Key).ToArray();
                case "SkinColor": return palette(CharacterAppearanceParts.SkinColors.Select(c => c.Name));
                case "HairColor": return palette(CharacterAppearanceParts.HairColors.Select(c => c.Name));
                case "EyeColor": return palette(CharacterAppearanceParts.EyeColors.Select(c => c.Name));
                // Body has no case here, so callers handle it before calling.
                default: throw new ArgumentOutOfRangeException("field", field, "Unknown appearance field.");
            }
        }
    }
}
