namespace forever.RuntimeSupport
{
    /// <summary>Packs/unpacks the replay-critical posture state (shape, desired, swimming) for
    /// replay/capture keyframes. Bits 0-2 hold the shape, bits 3-5 the desired posture and bit 6
    /// the swimming flag.</summary>
    public static class CharacterReplayPosture
    {
        private const int PostureMask = 7;
        private const int SwimmingBit = 64;
        private const int DesiredShift = 3;
        public static int Pack(CharacterPosture shape, CharacterPosture desired, bool swimming)
        {
            // Swim, Fly and any other posture are written as Stand. Swimming is carried only by
            // bit 6.
            return (int)Ground(shape) | ((int)Ground(desired) << DesiredShift)
                 | (swimming ? SwimmingBit : 0);
        }

        /// <summary>Only crouch and prone survive a checkpoint; every other posture is restored as
        /// standing.</summary>
        public static void Unpack(int packed, out CharacterPosture shape, out CharacterPosture desired, out bool swimming)
        {
            // Each field is grounded again on decode, so any unlisted value in a 3-bit field comes
            // back as Stand.
            shape = Ground((CharacterPosture)(packed & PostureMask));
            desired = Ground((CharacterPosture)((packed >> DesiredShift) & PostureMask));
            swimming = (packed & SwimmingBit) != 0;
        }

        private static CharacterPosture Ground(CharacterPosture posture)
        {
            return posture == CharacterPosture.Crouch || posture == CharacterPosture.Prone
                ? posture : CharacterPosture.Stand;
        }
    }
}
