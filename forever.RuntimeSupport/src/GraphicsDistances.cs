/*
 * Holds bounds and defaults in metres for the grass and object draw distances, reads them from a
 * graphics settings JSON object, and derives a streaming radius and per-layer ranges from them.
 * Resolve takes the stored value, else the default scaled by the clamped legacy detail multiplier,
 * else the default, and clamps the result. Only the two distance keys are accepted; any other key
 * makes Min, Max and Default throw ArgumentException.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport
{
    public static class GraphicsDistances
    {
        public const string GrassKey = "grassDistance";
        public const string ObjectKey = "objectDistance";
        public const string LegacyDetailKey = "detailDistance";
        public const float GrassDefault = 55f, GrassMin = 10f, GrassMax = 500f;
        public const float ObjectDefault = 380f, ObjectMin = 50f, ObjectMax = 5000f;
        public const float LegacyDetailMin = 0.25f, LegacyDetailMax = 2f;
        private const float BushRatio = 0.39473686f, RockRatio = 90f / 190f, DetailRatio = 60f / 55f;

        public static bool IsDistanceKey(string key) => key == GrassKey || key == ObjectKey;
        public static float Min(string key) => key == GrassKey ? GrassMin : key == ObjectKey ? ObjectMin : throw new ArgumentException("not a distance key: " + key, nameof(key));
        public static float Max(string key) => key == GrassKey ? GrassMax : key == ObjectKey ? ObjectMax : throw new ArgumentException("not a distance key: " + key, nameof(key));
        public static float Default(string key) => key == GrassKey ? GrassDefault : key == ObjectKey ? ObjectDefault : throw new ArgumentException("not a distance key: " + key, nameof(key));

        /// <summary>
        /// Min and Max run first, so an unknown key throws instead of returning false. NaN is
        /// checked explicitly because "NaN" parses and then passes both range comparisons. A
        /// failure message reads, for example, "number 10..500 expected".
        /// </summary>
        public static bool TryParse(string key, string value, out float metres, out string error)
        {
            var min = Min(key); var max = Max(key);
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out metres) || float.IsNaN(metres) || float.IsInfinity(metres) || metres < min || metres > max)
            {
                error = string.Format(CultureInfo.InvariantCulture, "number {0}..{1} expected", min, max);
                return false;
            }
            error = null; return true;
        }

        /// Settings law with explicit migration: an absent distance uses any
        /// existing DETAIL value as the compatible projection of both new
        /// controls at an absent objectDistance; the actual default wins if
        /// DETAIL is also absent. Present values are always clamped, and a raw
        /// legacy DETAIL value is never treated as metres.
        public static float Resolve(string key, float? stored, float? legacyScale) =>
            Math.Min(Math.Max(stored ?? (legacyScale.HasValue ? Default(key) *
                Math.Min(Math.Max(legacyScale.Value, LegacyDetailMin), LegacyDetailMax) : Default(key)), Min(key)), Max(key));

        /// <summary>
        /// Null settings yield the plain default; malformed JSON throws from the parser, and
        /// non-object JSON throws FormatException. Example: {"detailDistance": 3} for grass clamps
        /// 3 to 2, giving 55 × 2 = 110.
        /// </summary>
        public static float ResolveFromDocument(string key, string graphicsJson)
        {
            if (graphicsJson == null) return Resolve(key, null, null);
            var doc = JToken.Parse(graphicsJson) as JObject ?? throw new FormatException("graphics settings must be a JSON object");
            return Resolve(key, Number(doc, key), Number(doc, LegacyDetailKey));
        }
        /// <summary>
        /// Only numeric tokens count; a string such as "100" is treated as absent.
        /// </summary>
        private static float? Number(JObject doc, string key)
            => doc.TryGetValue(key, out var token) && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) ? (float)token : (float?)null;

        /// <summary>
        /// Example: base 100, object distance 380 and margin 20 give 400. Object distance 20 is
        /// first raised to 50, giving max(100, 70) = 100.
        /// </summary>
        public static float InterestRadius(float baseRadius, float objectDistance, float extentMargin)
        {
            if (baseRadius <= 0 || extentMargin < 0) throw new ArgumentOutOfRangeException(nameof(baseRadius), "positive radius and non-negative margin expected");
            var distance = Math.Min(Math.Max(objectDistance, ObjectMin), ObjectMax);
            return Math.Max(baseRadius, distance + extentMargin);
        }

        /// Range order: Default, Bushes, Rocks, Details, Grass.
        public static void LayerRanges(float objectDistance, float grassDistance, float[] ranges)
        {
            if (ranges == null || ranges.Length != 5) throw new ArgumentException("five layer ranges expected", nameof(ranges));
            // With defaults 380 and 55, rocks get 380 × 90 / 190 = 180 and details get 55 × 60 /
            // 55 = 60. Inputs are not clamped here.
            ranges[0] = objectDistance; ranges[1] = objectDistance * BushRatio; ranges[2] = objectDistance * RockRatio;
            ranges[3] = grassDistance * DetailRatio; ranges[4] = grassDistance;
        }
    }
}
