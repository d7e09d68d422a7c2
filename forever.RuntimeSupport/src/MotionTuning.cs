/*
 * Holds the table of overridable movement values, each with a default and inclusive bounds, and
 * checks values against it from three sources: single configured numbers, Name=value argument
 * lists, and the Controller object of a movement JSON document. All other members reach the table
 * through Fields or Find, so one new entry is parsed, bounded, defaulted and read everywhere.
 * Booleans live as 0 or 1 in floats but as JSON true/false in documents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport;

/// <summary>Movement values the operator may override, each with its default and bounds.</summary>
public static class MotionTuning
{
    /// <summary>
    /// Each name comes from nameof, so the string equals the identifier and serves unchanged as the
    /// JSON key under Controller and as the name in a Name=value argument.
    /// </summary>
    public const string RollSpeed = nameof(RollSpeed);
    public const string RollDuration = nameof(RollDuration);
    public const string RollCooldown = nameof(RollCooldown);
    public const string ProneCapsuleHeight = nameof(ProneCapsuleHeight);
    public const string ProneSpeedFactor = nameof(ProneSpeedFactor);
    public const string SwimSpeed = nameof(SwimSpeed);
    public const string SwimSharpness = nameof(SwimSharpness);
    public const string StableMovementSharpness = nameof(StableMovementSharpness);
    public const string MaxAirMoveSpeed = nameof(MaxAirMoveSpeed);
    public const string AirAccelerationSpeed = nameof(AirAccelerationSpeed);
    public const string Drag = nameof(Drag);
    public const string AllowJumpingWhenSliding = nameof(AllowJumpingWhenSliding);
    public const string JumpScaleableForwardSpeed = nameof(JumpScaleableForwardSpeed);
    public const string JumpPreGroundingGraceTime = nameof(JumpPreGroundingGraceTime);
    public const string JumpPostGroundingGraceTime = nameof(JumpPostGroundingGraceTime);
    public const string JumpGravityFactor = nameof(JumpGravityFactor);
    public const string RollRecoveryDuration = nameof(RollRecoveryDuration);
    public const string CrouchedCapsuleHeight = nameof(CrouchedCapsuleHeight);

    public sealed class Field
    {
        public readonly string Name;
        public readonly float Default;
        public readonly float Min;
        public readonly float Max;
        public readonly bool Boolean;
        internal Field(string name, float value, float min, float max, bool boolean = false)
        {
            Name = name; Default = value; Min = min; Max = max; Boolean = boolean;
        }
        /// <summary>
        /// Bounds are inclusive and NaN fails both comparisons. Example: RollSpeed accepts 1 and 20
        /// but not 20.5, and AllowJumpingWhenSliding rejects 0.5 although it lies within 0..1.
        /// </summary>
        public bool Valid(float value) => value >= Min && value <= Max &&
            (!Boolean || value == 0f || value == 1f);
    }

    public static readonly IReadOnlyList<Field> Fields = new[]
    {
        new Field(RollSpeed, 7f, 1f, 20f),
        new Field(RollDuration, .6f, .1f, 2f),
        new Field(RollCooldown, 1f, .1f, 10f),
        new Field(ProneCapsuleHeight, .7f, .7f, 1.5f),
        new Field(ProneSpeedFactor, .15f, .05f, 1f),
        new Field(SwimSpeed, 2.5f, .5f, 10f),
        new Field(SwimSharpness, 1.5f, .1f, 20f),
        new Field(StableMovementSharpness, 15f, .1f, 100f),
        new Field(MaxAirMoveSpeed, 15f, 0f, 50f),
        new Field(AirAccelerationSpeed, 15f, 0f, 100f),
        new Field(Drag, .1f, 0f, 10f),
        new Field(AllowJumpingWhenSliding, 0f, 0f, 1f, true),
        new Field(JumpScaleableForwardSpeed, 10f, 0f, 50f),
        new Field(JumpPreGroundingGraceTime, 0f, 0f, .5f),
        new Field(JumpPostGroundingGraceTime, 0f, 0f, .5f),
        new Field(JumpGravityFactor, 1f, .1f, 5f),
        new Field(RollRecoveryDuration, .45f, .05f, 2f),
        new Field(CrouchedCapsuleHeight, 1f, .7f, 1.5f)
    };

    /// <summary>
    /// The search is ordinal and case-sensitive, so "rollspeed" or a null name returns null, which
    /// callers treat as an unknown field.
    /// </summary>
    public static Field Find(string name)
    {
        foreach (Field field in Fields)
            if (string.Equals(field.Name, name, StringComparison.Ordinal))
                return field;
        return null;
    }

    /// <summary>
    /// Zero means not set and yields the default. So Resolve(RollSpeed, 0) returns 7, and
    /// Resolve(MaxAirMoveSpeed, 0) returns 15 even though 0 is in range. Resolve(RollSpeed, 25)
    /// throws with "RollSpeed 1..20".
    /// </summary>
    public static float Resolve(string name, float configured)
    {
        Field field = Find(name) ??
            throw new ArgumentException("Unknown motion field " + name, nameof(name));
        if (configured == 0f)
            return field.Default;
        if (!field.Valid(configured))
            throw new ArgumentOutOfRangeException(name, configured, Bounds(field));
        return configured;
    }

    public static void Validate(string movementJson)
    {
        // JObject.Parse throws on malformed JSON or a root that is not an object. A missing or
        // non-object Controller passes silently, and only keys that are both present and known are
        // checked below.
        JObject controller = JObject.Parse(movementJson)["Controller"] as JObject;
        if (controller == null)
            return;
        foreach (Field field in Fields)
        {
            JToken value = controller[field.Name];
            if (value == null)
                continue;
            if (!ValidToken(field, value))
                throw new FormatException("Movement Controller." + Bounds(field));
        }
    }

    /// <summary>
    /// Reads args from start onward, each as Name=value in invariant-culture float syntax. The
    /// first bad argument stops parsing and returns false with error set and values emptied, so no
    /// partial override set escapes. An empty range returns true.
    /// </summary>
    public static bool TryParse(string[] args, int start,
        out Dictionary<string, float> values, out string error)
    {
        values = new Dictionary<string, float>(StringComparer.Ordinal);
        error = null;
        for (int i = start; i < args.Length; i++)
        {
            int separator = args[i].IndexOf('=');
            // A separator at 0 ("=5") or a missing one (-1) leaves no name, so the argument counts
            // as unknown.
            Field field = separator <= 0 ? null : Find(args[i].Substring(0, separator));
            float value;
            if (field == null || values.ContainsKey(field.Name) ||
                !float.TryParse(args[i].Substring(separator + 1),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                !field.Valid(value))
            {
                // A known name with an unparseable or out-of-range number reports its bounds:
                // "Drag=12" and "Drag=x" both give "Drag 0..10".
                error = field == null || values.ContainsKey(field.Name)
                    ? "unknown or duplicate motion field " + args[i] : Bounds(field);
                values.Clear();
                return false;
            }
            values[field.Name] = value;
        }
        return true;
    }

    /// <summary>
    /// Writes the overrides into controller in place, then adds defaults for absent fields and
    /// checks the rest, leaving every table field present and in bounds. Overrides go first so they
    /// replace existing tokens before the check. A bad override throws after earlier ones have
    /// already been written. Null overrides only fill and check.
    /// </summary>
    internal static void Materialize(JObject controller, IReadOnlyDictionary<string, float> overrides)
    {
        if (overrides != null)
            foreach (KeyValuePair<string, float> pair in overrides)
            {
                Field field = Find(pair.Key);
                if (field == null || !field.Valid(pair.Value))
                    throw new ArgumentOutOfRangeException(pair.Key, pair.Value,
                        field == null ? "unknown motion field" : Bounds(field));
                // Booleans are written as JSON true/false because ValidToken accepts only boolean
                // tokens for those fields.
                controller[field.Name] = field.Boolean
                    ? new JValue(pair.Value != 0f) : new JValue(pair.Value);
            }
        foreach (Field field in Fields)
        {
            JToken value = controller[field.Name];
            if (value == null)
                controller[field.Name] = field.Boolean
                    ? new JValue(field.Default != 0f) : new JValue(field.Default);
            else if (!ValidToken(field, value))
                throw new FormatException("Movement Controller." + Bounds(field));
        }
    }

    /// <summary>
    /// Token types must match: a boolean field rejects 1, and a numeric field rejects true or "7"
    /// but range-checks integer and float tokens alike.
    /// </summary>
    private static bool ValidToken(Field field, JToken token)
        => field.Boolean
            ? token.Type == JTokenType.Boolean
            : (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) &&
              field.Valid(token.Value<float>());

    /// <summary>
    /// Returns every table field as a float, using defaults for absent keys and 1 or 0 for
    /// booleans. Validate runs first, so the conversions below meet only valid tokens.
    /// </summary>
    public static Dictionary<string, float> Read(string json)
    {
        Validate(json);
        // The text is parsed again here. A missing Controller, which Validate lets pass, is an
        // error in this method.
        JObject controller = JObject.Parse(json)["Controller"] as JObject ??
            throw new FormatException("Missing Controller");
        Dictionary<string, float> values = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (Field field in Fields)
        {
            JToken value = controller[field.Name];
            values[field.Name] = value == null
                ? field.Default : field.Boolean
                    ? (value.Value<bool>() ? 1f : 0f) : value.Value<float>();
        }
        return values;
    }

    public static string Bounds(Field field)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0} {1}..{2}",
            field.Name, field.Min, field.Max);
    }
}
