/*
 * Checks stored interaction preferences: each property names a category, and its string value must
 * be an action that Allows lists for that category.
 */
using System;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport
{
    public static class InteractionPreferences
    {
        public const string Document = "interactions";
        public const float HoldSeconds = 3f;
        public static bool Allows(string category, string action) => category switch {
            "npc" => action == "talk", "storage" => action == "open" || action == "remove",
            "site" => action == "deliver" || action == "remove", "worksite" => action == "craft" || action == "remove",
            "pickup" => action == "pickup", "vegetation" => action == "harvest", "entity" => action == "remove",
            _ => false };
        /// <summary>
        /// Throws on the first bad property. Null or non-string values and unknown categories fail;
        /// an empty object passes.
        /// </summary>
        public static void Validate(JObject document)
        { foreach (var p in document.Properties()) if (p.Value?.Type != JTokenType.String || !Allows(p.Name, (string)p.Value)) throw new FormatException("Invalid interaction preference: " + p.Name); }
    }
}
