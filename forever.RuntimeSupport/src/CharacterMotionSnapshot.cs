/*
 * Packs a character's posture, grounded and rolling flags and an 8-bit jump counter into one int.
 * Pack always sets the present bit, so a packed value is never zero, and zero can stand for "no
 * snapshot". Unpack turns zero into a grounded stand, and CharacterWorkAnimation.Pack relies on
 * that to fill an empty motion before adding the work action at bit 16. Equality and hashing both
 * go through Pack.
 */
namespace forever.RuntimeSupport
{
    /// <summary>One packed posture/action projection authored by the simulated model.</summary>
    public readonly struct CharacterMotionSnapshot : System.IEquatable<CharacterMotionSnapshot>
    {
        // Bits 0-2: posture, bit 3 grounded, bit 4 rolling, bit 5 present, bits 8-15 jump sequence.
        private const int PostureMask = 7;
        /// <summary>
        /// Grounded, rolling and present are single-bit flags at bits 3, 4 and 5. They sit between
        /// the posture bits and the jump byte.
        /// </summary>
        private const int GroundedBit = 8;
        private const int RollingBit = 16;
        private const int PresentBit = 32;
        private const int JumpShift = 8;

        /// <summary>
        /// Any posture the enum does not define falls back to Stand. This keeps Pack's low three
        /// bits tied to a real posture.
        /// </summary>
        public CharacterMotionSnapshot(
            CharacterPosture posture,
            bool grounded,
            bool rolling,
            int jumpSequence)
        {
            Posture = System.Enum.IsDefined(typeof(CharacterPosture), posture)
                ? posture
                : CharacterPosture.Stand;
            Grounded = grounded;
            Rolling = rolling;
            // Only the low byte is kept, so the counter wraps: 300 is stored as 44 and 256 as 0.
            JumpSequence = (byte)jumpSequence;
        }

        public readonly CharacterPosture Posture;
        public readonly bool Grounded;
        public readonly bool Rolling;
        public readonly byte JumpSequence;

        public int Pack()
        {
            // A grounded snapshot with jump sequence 3 packs as 32 | 8 | (3 << 8) = 808, plus the
            // posture value in bits 0-2.
            return PresentBit
                   | (int)Posture
                   | (Grounded ? GroundedBit : 0)
                   | (Rolling ? RollingBit : 0)
                   | (JumpSequence << JumpShift);
        }

        // Unpack(Pack(x)) == x; zero decodes as a grounded stand and an out-of-range posture as standing.
        public static CharacterMotionSnapshot Unpack(int packed)
        {
            if (packed == 0) return new CharacterMotionSnapshot(CharacterPosture.Stand, true, false, 0);
            // Bits above 15, such as the work action that CharacterWorkAnimation stores at bit 16,
            // are ignored here.
            int shape = packed & PostureMask;
            return new CharacterMotionSnapshot(
                shape <= (int)CharacterPosture.Fly ? (CharacterPosture)shape : CharacterPosture.Stand,
                (packed & GroundedBit) != 0,
                (packed & RollingBit) != 0,
                (packed >> JumpShift) & 0xff);
        }

        /// <summary>
        /// Two snapshots are equal when their packed ints match.
        /// </summary>
        public bool Equals(CharacterMotionSnapshot other) => Pack() == other.Pack();
        public override bool Equals(object obj) => obj is CharacterMotionSnapshot other && Equals(other);
        public override int GetHashCode() => Pack();
    }
}
