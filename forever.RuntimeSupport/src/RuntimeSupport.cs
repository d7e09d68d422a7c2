using System;
using System.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>Pure character body catalogue and AssetBundle identity.</summary>
    public static class CharacterBodyAssets
    {
        public const string DefaultBody = CharacterAppearanceParts.PolytopePeasantMale;
        public const string RetiredCapsuleBody = "simplecharacter2";
        public const string UalMannequin = "ual_mannequin";
        public const string PolytopePriest = "polytope_priest";
        public const string PolytopePlagueDoctor = "polytope_plague_doctor";
        public const string PolytopeZombie = "polytope_zombie";
        public const string SpeedParameter = CharacterMotionAnimation.SpeedParameter;
        private const int MaxKeyLength = 64;

        /// <summary>Character keys a client can ever select, independent of local cache contents.</summary>
        public static string[] SupportedCharacterKeys()
        {
            // Built fresh on each call from the appearance catalogue plus the three Polytope
            // bodies, with ordinal de-duplication so a key the catalogue already lists appears
            // once.
            return CharacterAppearanceCatalog.BodyKeys()
                .Concat(new[] { PolytopePriest, PolytopePlagueDoctor, PolytopeZombie })
                .Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>Body keys generated in-repo (not pack-manifest managed).</summary>
        public static string[] SourceLocalBodies()
        {
            // A new array is returned on every call, so callers may modify the result without
            // affecting later lookups.
            return new[] {
                "m2m_human", "m2m_fox", "m2m_bird",
                "m2m_dragon", "m2m_spider", "m2m_snake", "m2m_shark", "m2m_horse",
                "quaternius_fish_dolphin", "quaternius_fish_fish1", "quaternius_fish_fish2",
                "quaternius_fish_fish3", "quaternius_fish_manta_ray", "quaternius_fish_shark",
                "quaternius_fish_whale"
            };
        }

        /// <summary>Whether a body is one of the source-generated bodies.</summary>
        public static bool IsSourceLocalBody(string body)
        {
            return SourceLocalBodies().Contains(body, StringComparer.Ordinal);
        }

        /// <summary>Whether the body key is a supported character, regardless of local cache state.</summary>
        public static bool IsSupportedCharacter(string body)
        {
            // Null is rejected here before the ordinal lookup, so a null key is never a supported
            // character.
            return body != null && SupportedCharacterKeys().Contains(body, StringComparer.Ordinal);
        }

        /// <summary>Whether a selected character key is structurally safe before install.</summary>
        public static bool IsValidKey(string body)
        {
            // Keys are limited to 64 characters of lowercase ASCII letters, digits and underscore,
            // so an accepted key can hold no path separator, dot, space or uppercase letter.
            if (string.IsNullOrEmpty(body) || body.Length > MaxKeyLength) return false;
            foreach (var c in body) if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }

        /// <summary>The playable key, normalising absent or retired selections and rejecting malformed keys.</summary>
        public static string KeyOrDefault(string body)
        {
            // The retired capsule body passes IsValidKey, so it is rejected separately; null,
            // empty, malformed and retired keys all become DefaultBody.
            return IsValidKey(body) && body != RetiredCapsuleBody ? body : DefaultBody;
        }

        /// <summary>Packaged AssetBundle path for a character body's character prefab.</summary>
        public static string AssetPath(string body)
        {
            // The priest is matched first because its prefab lives outside both the source-local
            // roots and the default prefab folder.
            if (body == PolytopePriest) return "assets/thirdparty/designer/generated/polytope_priest.prefab";
            // The null check comes first because StartsWith below would throw on a null body.
            if (body != null && IsSourceLocalBody(body))
            {
                // Quaternius sea animals ship under the curatedb6 pack directory; the m2m_* bodies keep the
                // Mesh2Motion bundles.
                string generatedRoot = body.StartsWith("quaternius_fish_", StringComparison.Ordinal)
                    ? "assets/thirdparty/curatedb6/generated/"
                    : "assets/thirdparty/mesh2motion/generated/";
                return generatedRoot + body + ".prefab";
            }
            // Any other key, including a well-formed key that is not supported, maps into
            // assets/prefabs. Null or malformed keys map to the default body's prefab instead.
            return "assets/prefabs/" + KeyOrDefault(body) + ".prefab";
        }
    }

    /// <summary>Pure transport encoding and animator naming for the shared Work action.</summary>
    public static class CharacterWorkAnimation
    {
        /// <summary>
        /// Bits 16-17 sit above the snapshot's jump sequence (bits 8-15), so the action never
        /// overlaps snapshot fields.
        /// </summary>
        private const int Shift = 16;

        public static int Pack(int motion, CharacterWorkAction action)
        {
            // A zero motion is replaced by the packed default snapshot, which is 40 (present 32
            // plus grounded 8). Without this, a word holding only action bits would be nonzero and
            // decode as an airborne stand. Example: Pack(0, action 2) = 40 | (2 << 16) = 131112.
            int normal = motion == 0 ? CharacterMotionSnapshot.Unpack(0).Pack() : motion;
            // Bits 16-17 are cleared before the action is written, so a previous action cannot
            // survive into the new word.
            return (normal & ~(3 << Shift))
                   | ((int)action << Shift);
        }

        public static CharacterWorkAction Unpack(int motion)
        {
            int raw = (motion >> Shift) & 3;
            // The raw value 3 is not accepted and decodes as None.
            return raw <= 2 ? (CharacterWorkAction)raw : CharacterWorkAction.None;
        }
    }

    /// <summary>Pure animation contract consumed by the Unity motion controller.</summary>
    public static class CharacterMotionAnimation
    {
        public const string SpeedParameter = "Speed";
        public const string PostureParameter = "Posture";
        public const string GroundedParameter = "Grounded";
        public const string VerticalSpeedParameter = "VerticalSpeed";
        public const string JumpTrigger = "Jump";
        public const string RollTrigger = "Roll";
        // Layer 1 (Action): one-shot triggers.
        public const string InteractTrigger = "Interact";
        public const string LocomotionState = "Locomotion";
        public const string CrouchState = "Crouch";
        public const string ProneState = "Prone";
        public const string JumpStartState = "Jump_Start";
        public const string AirState = "Jump_Loop";
        public const string LandState = "Jump_Land";
        public const string SwimState = "Swim";
        public const string RollState = "Roll";
        // Layer 1 (Action) clip name.
        public const string InteractState = "Interact";
        // Blend-tree entries per posture state: clip name and that clip's own
        // Speed breakpoint (NaN: let Unity derive it from the clip's velocity,
        // used for controller-only states like the jump sequence).
        public static readonly (string State, string Clip, float Threshold)[] ClipMap =
        {
            (CrouchState, "Crouch_Idle_Loop", 0f),
            (CrouchState, "Crouch_Fwd_Loop", 1.5f),
            (ProneState, "Prone_Idle_Loop", 0f),
            (ProneState, "Crawl_Procedural_Loop", 0.5f),
            (SwimState, "Swim_Idle_Loop", 0f),
            (SwimState, "Swim_Fwd_Loop", 2.5f),
            (JumpStartState, "Jump_Start", float.NaN),
            (AirState, "Jump_Loop", float.NaN),
            (LandState, "Jump_Land", float.NaN),
            (RollState, "Roll", float.NaN),
            (InteractState, "Interact", float.NaN)
        };
    }
}
