using System;

namespace forever.RuntimeSupport
{
    /// <summary>Recognises two presses within a time window; a completed pair starts over.</summary>
    public sealed class DoubleTapDetector
    {
        public const double DefaultWindowSeconds = 0.35;
        private readonly double window;
        private double lastPress = double.NegativeInfinity;

        public DoubleTapDetector(double windowSeconds = DefaultWindowSeconds)
        {
            window = windowSeconds;
        }

        public bool Press(double time)
        {
            // Against the initial negative infinity the difference is infinite, so a first press
            // never completes a pair. The time check rejects a clock that runs backwards.
            bool doubleTap = time - lastPress <= window && time >= lastPress;
            // A completed pair clears the memory, so presses at 0, 0.2 and 0.4 s produce one
            // double tap, not two.
            lastPress = doubleTap ? double.NegativeInfinity : time;
            return doubleTap;
        }

        public void Reset()
        {
            lastPress = double.NegativeInfinity;
        }
    }

    /// <summary>Chord timing state. Discrete gestures keep their own timestamp memory.</summary>
    public sealed class MotionGestureGate
    {
        private readonly DoubleTapDetector proneTap = new DoubleTapDetector(DoubleTapDetector.DefaultWindowSeconds);
        private bool rollClaimed;
        private bool movingLastFrame;

        // A roll is the simultaneous chord. The suppressed side retains its claim across frames, so
        // triggering jump/crouch first, then releasing the peer, cannot recover a second action
        // while the original key remains held. Movement also has a held-chord edge so stationary
        // jump/crouch, then W, cannot later suddenly roll.
        public bool Roll(bool suppressed, bool keyDown, bool keyHeld, bool moving)
        {
            // Releasing the key drops the claim. While the key is held, any suppressed frame
            // claims it until release.
            if (!(keyDown || keyHeld)) rollClaimed = false;
            else if (suppressed) rollClaimed = true;
            // A roll needs either a fresh key press or a held key whose movement has just started.
            // A held key with continuing movement never fires again.
            bool fresh = !suppressed && !rollClaimed && moving && (keyDown || (keyHeld && !movingLastFrame));
            // This is updated on every call, suppressed or not, so the movement edge is measured
            // against the previous frame.
            movingLastFrame = moving;
            return fresh;
        }

        // Suppression is chord ownership, not an edge: while suppressed, no tap can complete; each
        // crouch edge drains the detector's own gesture pairing.
        public bool Prone(bool suppressed, bool crouchDown, double time)
        {
            if (suppressed)
            {
                // The pending press is forgotten, so presses before and after suppression cannot
                // pair up.
                proneTap.Reset();
                return false;
            }
            return crouchDown && proneTap.Press(time);
        }

        // A menu/text surface blocks input at its owner. Any key held while it was open cannot retain
        // membership in a later chord, and W cannot later supply its own Roll edge.
        public void Block(bool rollKeyHeld)
        {
            // The open surface breaks any tap pair and any movement edge. A roll key held while
            // blocked stays claimed until it is released.
            proneTap.Reset();
            movingLastFrame = false;
            rollClaimed |= rollKeyHeld;
        }
    }

    /// <summary>Pure decisions extracted from MedievalCharacterController.</summary>
    public static class CharacterMotionRules
    {
        public const float RollDuration = 0.6f;
        public const float RollCooldown = 1f;
        public const float RollSpeed = 7f;
        public const float RollRecoveryDuration = 0.45f;
        public const float MinRollInput = 0.1f;
        public const float CrouchSpeedFactor = 0.35f;
        public const float ProneSpeedFactor = 0.15f;
        public const float ProneRadius = 0.35f;
        public const float ProneCapsuleHeight = 0.7f;
        // SwimEnterShare is the original 0.6 * stand threshold; 0.45 remains cheaper to leave.
        public const float SwimEnterShare = 0.6f;
        public const float SwimFloatShare = 0.5f;
        public const float SwimExitShare = 0.45f;
        public const float SwimSpeed = 2.5f;
        public const float SwimBuoyancySpeed = 0.35f;
        public const float SwimSharpness = 1.5f;
        public const float GrowthClearanceSkin = 0.005f;

        /// <summary>Next persistent posture on the ground. Swim and fly are kept as they are; a grounded
        /// prone request wins; crouch stands up once released; prone stands up on jump or rises to crouch
        /// on a crouch press; standing crouches while crouch is pressed.</summary>
        public static CharacterPosture NextGroundPosture(
            CharacterPosture current,
            bool crouchPressed,
            bool crouchReleased,
            bool proneRequested,
            bool jumpPressed,
            bool grounded)
        {
            // Swim and Fly ignore every input here; other code must move the body out of them.
            if (current == CharacterPosture.Swim || current == CharacterPosture.Fly) return current;
            // A prone request is honoured only on the ground. It is skipped when already prone so
            // that prone's own exits below still apply.
            if (proneRequested && grounded && current != CharacterPosture.Prone) return CharacterPosture.Prone;
            switch (current)
            {
                case CharacterPosture.Crouch:
                    // A release and a press in the same step keep the body crouched.
                    return crouchReleased && !crouchPressed ? CharacterPosture.Stand : CharacterPosture.Crouch;
                case CharacterPosture.Prone:
                    // Jump takes precedence over crouch when both arrive in the same step while
                    // prone.
                    return jumpPressed ? CharacterPosture.Stand : (crouchPressed
                        ? CharacterPosture.Crouch
                        : CharacterPosture.Prone);
                default:
                    // This covers Stand and any posture not listed above.
                    return crouchPressed ? CharacterPosture.Crouch : CharacterPosture.Stand;
            }
        }

        /// <summary>Jumping is allowed only from standing or crouching.</summary>
        public static bool JumpAllowed(CharacterPosture posture)
        {
            return posture == CharacterPosture.Stand || posture == CharacterPosture.Crouch;
        }

        public static float SpeedFactor(CharacterPosture posture)
        {
            switch (posture)
            {
                case CharacterPosture.Crouch: return CrouchSpeedFactor;
                case CharacterPosture.Prone: return ProneSpeedFactor;
                default: return 1f;
            }
        }

        public static bool CanStartRoll(CharacterPosture posture, bool grounded, float rollRemaining, float cooldownRemaining, float moveInput)
        {
            // Both timers must have reached zero. A move input below 0.1 counts as no direction.
            return posture == CharacterPosture.Stand
                && grounded
                && rollRemaining <= 0f
                && cooldownRemaining <= 0f
                && moveInput >= MinRollInput;
        }

        /// <summary>Swimming also needs a deep enough water column, with its own enter/exit hysteresis.</summary>
        public static bool ShouldSwim(bool swimming, float feetDepth, float standHeight, float waterColumn)
        {
            // The water column must be at least 0.7 of stand height to enter and 0.6 to stay; the
            // literal sits one float step above 0.7. With a stand height of 2, entering needs
            // about 1.4 and staying needs 1.2.
            return waterColumn >= (swimming ? 0.6f : 0.70000005f) * standHeight
                && ShouldSwim(swimming, feetDepth, standHeight);
        }

        public static bool ShouldSwim(bool swimming, float feetDepth, float standHeight)
        {
            // Feet depth uses hysteresis. With a stand height of 2, swimming starts at 1.2 deep
            // and stops below 0.9, so small bobbing does not toggle the state.
            return feetDepth >= (swimming ? SwimExitShare : SwimEnterShare) * standHeight;
        }

        /// <summary>Whether roll's outgoing direction is still under its explicit impulse.</summary>
        public static bool RollPropelling(float remaining, float recoveryDuration)
        {
            // With RollDuration 0.6 and RollRecoveryDuration 0.45, a roll counting down from 0.6
            // is propelled for its first 0.15 s.
            return remaining > recoveryDuration;
        }

        /// <summary>Caps upward swim speed so the body does not rise above its float depth within one
        /// step; neutral and downward speeds pass through unchanged.</summary>
        public static float ClampSwimRise(float verticalSpeed, float feetDepth, float standHeight, float deltaTime)
        {
            // A non-positive step returns the speed unchanged, which avoids dividing by zero
            // below.
            if (verticalSpeed <= 0f || deltaTime <= 0f) return verticalSpeed;
            float headroom = feetDepth - SwimFloatShare * standHeight;
            // Above float depth the headroom is negative and the rise clamps to 0. Example: height
            // 2, feet depth 1.1, step 0.02 gives headroom 0.1 and a maximum rise of 5.
            return Math.Max(0f, Math.Min(verticalSpeed, headroom / deltaTime));
        }

        /// <summary>Frame-rate independent exponential blend factor.</summary>
        public static float Blend(float sharpness, float deltaTime)
        {
            // Two half steps compound to the same factor as one full step. For sharpness 1.5 over
            // 1 s this gives 1 - e^-1.5 ≈ 0.777.
            return 1f - (float)Math.Exp(-sharpness * deltaTime);
        }

        /// <summary>Canonical changing-side rank used for growth clearance: standing is
        /// the tallest shape.</summary>
        public static int ShapeRank(CharacterPosture shape)
        {
            switch (shape)
            {
                // Prone 0 < Crouch 1 < everything else 2, so only the listed postures rank below
                // standing.
                case CharacterPosture.Crouch: return 1;
                case CharacterPosture.Prone: return 0;
                default: return 2;
            }
        }

        /// <summary>Extra lift needed when the body's radius grows on sloped ground: none when the
        /// radius does not grow, otherwise the growth scaled by the slope plus a small skin.</summary>
        public static float GrowthClearance(float fromRadius, float toRadius, float groundUpDot)
        {
            if (toRadius <= fromRadius) return 0f;
            // The dot product is clamped to 0.2..1, so the slope factor (1 - d) / d ranges from 0
            // on flat ground to at most 4. Example: growth 0.1 at d 0.5 gives 0.1 + 0.005 = 0.105.
            float upDot = Math.Max(0.2f, Math.Min(1f, groundUpDot));
            return (toRadius - fromRadius) * (1f - upDot) / upDot + GrowthClearanceSkin;
        }

        /// <summary>One fixed-step countdown, so an event and expiry in the same step cannot
        /// disagree by a pair of float subtractions.</summary>
        public static float Countdown(float remaining, float deltaTime)
        {
            // The result is never negative, and an already expired timer stays at exactly 0.
            return remaining <= 0f ? 0f : Math.Max(0f, remaining - deltaTime);
        }
    }
}
