/*
 * Chooses which bundles and bodies the character preview may show, and sets up its camera. Bodies
 * are those whose asset path passes a cache test and whose name contains every search word. The
 * idle clip is picked by a fixed order of preference. The wheel scales zoom exponentially within
 * fixed limits, and the field of view is derived from the zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>Fixed UI preview bundles, excluding the map graph and every audio/voice bundle.</summary>
    public static class CharacterPreviewBundles
    {
        /// <summary>
        /// The comparison is an exact ordinal match, so case variants and null are not contained.
        /// </summary>
        public static bool Contains(string name)
        {
            return name == "characters_polytope" ||
                   name == "characters_ual" ||
                   name == "characters_m2m" ||
                   name == "characters_b6_fish" ||
                   name == "animations_ual" ||
                   name == "capsuleplayer";
        }
    }

    /// <summary>Pure icon-picker filtering and idle clip selection.</summary>
    public static class CharacterPreviewCatalog
    {
        public static string[] AvailableBodies(Func<string, bool> isCached)
        {
            // isCached gets each body's packaged asset path, not its key. Supported keys are
            // listed before source-local bodies.
            return CharacterBodyAssets.SupportedCharacterKeys()
                .Concat(CharacterBodyAssets.SourceLocalBodies())
                .Where(body => isCached(CharacterBodyAssets.AssetPath(body)))
                .ToArray();
        }

        public static string[] Filter(IEnumerable<string> bodies, string filter)
        {
            var words = (filter ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Every space-separated word must appear somewhere in the name, ignoring case. A null
            // or blank filter matches every body.
            return bodies.Where(body => words.All(word => body.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
        }

        public static string IdleClip(IEnumerable<string> names)
        {
            // Prefers an exact "Idle_Loop", then "Idle", then any name containing both "idle" and
            // "loop". Returns null if none matches.
            return names.FirstOrDefault(name => string.Equals(name, "Idle_Loop", StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(name => string.Equals(name, "Idle", StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(name => name.IndexOf("idle", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                                name.IndexOf("loop", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    /// <summary>Stateless camera formula, viewport containment, and zoom bounds for the Customize preview.</summary>
    public static class CharacterPreviewFraming
    {
        public const float MinimumZoom = 0.6f;
        public const float MaximumZoom = 10f;

        public static float ClampZoom(float zoom)
        {
            // NaN resets to 1; infinities clamp to 0.6 or 10.
            return float.IsNaN(zoom) ? 1f : Math.Max(MinimumZoom, Math.Min(MaximumZoom, zoom));
        }

        /// The wheel scales zoom exponentially with a bounded step; any non-finite input returns the clamped current zoom.
        public static float ScrollZoom(float zoom, float wheel)
        {
            // Each wheel unit multiplies zoom by exp(-0.12): +1 gives about ×0.887 and -1 about
            // ×1.127. The wheel is capped at ±20 so one event cannot jump straight to a bound.
            return float.IsNaN(wheel) || float.IsInfinity(wheel)
                ? ClampZoom(zoom)
                : ClampZoom(ClampZoom(zoom) * (float)Math.Exp(-Math.Max(-20f, Math.Min(20f, wheel)) * 0.12));
        }

        public static float FieldOfView(float zoom)
        {
            // Zoom 1 gives 30°, 0.6 gives 50° and 10 gives 3°.
            return 30f / ClampZoom(zoom);
        }

        public static bool IsCentralViewport(float x, float y, float depth)
        {
            // x and y are viewport coordinates that must lie in the middle band from 0.4 to 0.6.
            // Depth must be positive and finite.
            return !float.IsNaN(x) && !float.IsNaN(y) && !float.IsInfinity(depth) &&
                   depth > 0f && x >= .4f && x <= .6f && y >= .4f && y <= .6f;
        }
    }
}
