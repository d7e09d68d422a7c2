using System;

namespace forever.RuntimeSupport
{
    public static class ClientWindowBounds
    {
        /// <summary>
        /// Restores a complete window placement without ever letting the
        /// window extend beyond the current monitor or below the fixed
        /// control layout's minimum size. Over narrow or short displays
        /// the monitor bound wins and the window simply shrinks with it.
        /// </summary>
        public static void Clamp(
            ref float x,
            ref float y,
            ref float width,
            ref float height,
            float screenWidth,
            float screenHeight,
            float minWidth,
            float minHeight)
        {
            // A zero or negative screen size is raised to 1 so the bounds below cannot go
            // negative.
            screenWidth = Math.Max(1f, screenWidth);
            screenHeight = Math.Max(1f, screenHeight);
            // The minimum is itself capped by the screen. Example: width 1200 with minWidth 1024
            // on an 800-wide screen gives 800.
            width = Math.Max(Math.Min(minWidth, screenWidth), Math.Min(width, screenWidth));
            height = Math.Max(Math.Min(minHeight, screenHeight), Math.Min(height, screenHeight));
            // Position is clamped after size so the whole window fits. Example: width 800 at x
            // 1500 on a 1920 screen moves to x 1120.
            x = Math.Max(0f, Math.Min(x, screenWidth - width));
            y = Math.Max(0f, Math.Min(y, screenHeight - height));
        }
    }

    public static class ClientCameraPreferences
    {
        public const float DefaultSensitivity = 1.0f;
        public const float DefaultMaxZoom = 40.0f;

        public static bool IsValidSensitivity(float value)
        {
            return !float.IsNaN(value) && value >= 0.1f && value <= 5.0f;
        }

        public static bool IsValidMaxZoom(float value)
        {
            return !float.IsNaN(value) && value >= 6.0f && value <= 100.0f;
        }

        /// <summary>
        /// Applies the named first-person toggle without guessing or animating.
        /// Entering third person remembers the previous valid zoom. Returning
        /// to first person uses that value, or the compiled default, clamped to
        /// the configured maximum.
        /// </summary>
        public static float ToggleDistance(
            float current,
            ref float previousThirdPerson,
            float defaultDistance,
            float maximum)
        {
            // Any distance at or below 0.01 counts as first person. The remembered distance is
            // stored already capped to the maximum.
            if (current > 0.01f)
            {
                previousThirdPerson = Math.Min(current, maximum);
                return 0f;
            }
            // Example: no remembered distance, default 40 and maximum 30 give 30.
            return Math.Max(0f, Math.Min(
                previousThirdPerson > 0.01f ? previousThirdPerson : defaultDistance,
                maximum));
        }
    }
}
