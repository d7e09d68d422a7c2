/*
 * Exercises the body asset registry, the bit-packed motion snapshot and replay posture encodings,
 * the motion rule functions and the gesture detectors. Body keys are validated, mapped to prefab
 * paths by the folder they come from, and defaulted. Snapshots and work actions share one integer:
 * the snapshot sits in the low sixteen bits and the work action above them. The rule tests pin
 * thresholds and timers by their outputs. The gesture tests feed timestamped presses in order,
 * because both detectors keep state between calls.
 */
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class CharacterMotionTests
{
    [Fact]
    public void BodyKeysAreValidatedDefaultedAndMappedToPrefabs()
    {
        // Supported keys must be unique and include the zombie body; a null key and a key
        // containing path characters are rejected.
        Assert.Contains(CharacterBodyAssets.PolytopeZombie, CharacterBodyAssets.SupportedCharacterKeys());
        Assert.Equal(CharacterBodyAssets.SupportedCharacterKeys().Length, CharacterBodyAssets.SupportedCharacterKeys().Distinct().Count());
        Assert.True(CharacterBodyAssets.IsSourceLocalBody("m2m_fox"));
        Assert.False(CharacterBodyAssets.IsSupportedCharacter(null!));
        Assert.False(CharacterBodyAssets.IsValidKey("../Fox"));
        // The retired capsule key maps to the default body, but an unknown key passes through
        // unchanged, so KeyOrDefault is not a validity check.
        Assert.Equal(CharacterBodyAssets.DefaultBody, CharacterBodyAssets.KeyOrDefault(CharacterBodyAssets.RetiredCapsuleBody));
        Assert.Equal("unknown_body", CharacterBodyAssets.KeyOrDefault("unknown_body"));
        // The asset path folder depends on where the key comes from; a malformed key falls back to
        // the default body's prefab under the prefabs folder.
        Assert.Equal("assets/thirdparty/curatedb6/generated/quaternius_fish_whale.prefab", CharacterBodyAssets.AssetPath("quaternius_fish_whale"));
        Assert.Equal("assets/thirdparty/mesh2motion/generated/m2m_fox.prefab", CharacterBodyAssets.AssetPath("m2m_fox"));
        Assert.Equal("assets/thirdparty/designer/generated/polytope_priest.prefab", CharacterBodyAssets.AssetPath(CharacterBodyAssets.PolytopePriest));
        Assert.Equal("assets/prefabs/" + CharacterBodyAssets.DefaultBody + ".prefab", CharacterBodyAssets.AssetPath("Bad Key"));
    }

    [Fact]
    public void WorkActionSitsAboveTheSnapshotBits()
    {
        // Packing a work action onto 0 gives a fixed value. Packing again replaces the earlier
        // action instead of combining with it, while the low sixteen bits keep the snapshot
        // intact. An action value of 3 decodes as None.
        Assert.Equal(131112, CharacterWorkAnimation.Pack(0, (CharacterWorkAction)2));
        var snapshot = new CharacterMotionSnapshot(CharacterPosture.Crouch, false, true, 9).Pack();
        var packed = CharacterWorkAnimation.Pack(CharacterWorkAnimation.Pack(snapshot, (CharacterWorkAction)2), (CharacterWorkAction)1);
        Assert.Equal((CharacterWorkAction)1, CharacterWorkAnimation.Unpack(packed));
        Assert.Equal(snapshot, packed & 0xffff);
        Assert.Equal(CharacterWorkAction.None, CharacterWorkAnimation.Unpack(3 << 16));
    }

    [Fact]
    public void SnapshotPacksRoundTripsAndComparesByPackedForm()
    {
        // A jump sequence of 257 is stored as 1, so the sequence wraps. Equality compares packed
        // forms. Unpack(0) reads the second flag as true, and out-of-range postures become Stand
        // both in Unpack and in the constructor.
        var snapshot = new CharacterMotionSnapshot(CharacterPosture.Swim, true, true, 257);
        Assert.Equal(1, snapshot.JumpSequence);
        Assert.Equal(snapshot, CharacterMotionSnapshot.Unpack(snapshot.Pack()));
        Assert.Equal(new CharacterMotionSnapshot(CharacterPosture.Stand, true, false, 0), CharacterMotionSnapshot.Unpack(0));
        Assert.Equal(CharacterPosture.Stand, CharacterMotionSnapshot.Unpack(32 | 7).Posture);
        Assert.Equal(CharacterPosture.Stand, new CharacterMotionSnapshot((CharacterPosture)6, false, false, 0).Posture);
        Assert.NotEqual(snapshot, new CharacterMotionSnapshot(CharacterPosture.Swim, false, true, 1));
    }

    [Fact]
    public void ReplayPostureKeepsOnlyGroundPostures()
    {
        // Only ground postures survive: swim or fly inputs pack to 0, and bit patterns outside the
        // ground range unpack as Stand and not swimming.
        CharacterReplayPosture.Unpack(CharacterReplayPosture.Pack(CharacterPosture.Prone, CharacterPosture.Crouch, true), out var shape, out var desired, out var swimming);
        Assert.Equal((CharacterPosture.Prone, CharacterPosture.Crouch, true), (shape, desired, swimming));
        Assert.Equal(0, CharacterReplayPosture.Pack(CharacterPosture.Swim, CharacterPosture.Fly, false));
        CharacterReplayPosture.Unpack(7 | (4 << 3), out shape, out desired, out swimming);
        Assert.Equal((CharacterPosture.Stand, CharacterPosture.Stand, false), (shape, desired, swimming));
    }

    [Fact]
    public void MotionRulesDecidePostureRollSwimAndTimers()
    {
        // From Stand with the third flag set, the sixth flag decides between Prone and Stand; from
        // Prone, the fifth flag picks Stand over Crouch. Swim is kept whatever the flags are.
        Assert.Equal(CharacterPosture.Prone, CharacterMotionRules.NextGroundPosture(CharacterPosture.Stand, false, false, true, false, true));
        Assert.Equal(CharacterPosture.Stand, CharacterMotionRules.NextGroundPosture(CharacterPosture.Stand, false, false, true, false, false));
        Assert.Equal(CharacterPosture.Crouch, CharacterMotionRules.NextGroundPosture(CharacterPosture.Crouch, true, true, false, false, true));
        Assert.Equal(CharacterPosture.Stand, CharacterMotionRules.NextGroundPosture(CharacterPosture.Prone, true, false, false, true, true));
        Assert.Equal(CharacterPosture.Crouch, CharacterMotionRules.NextGroundPosture(CharacterPosture.Prone, true, false, false, false, true));
        Assert.Equal(CharacterPosture.Swim, CharacterMotionRules.NextGroundPosture(CharacterPosture.Swim, true, false, true, true, true));
        Assert.False(CharacterMotionRules.JumpAllowed(CharacterPosture.Prone));
        Assert.Equal(CharacterMotionRules.ProneSpeedFactor, CharacterMotionRules.SpeedFactor(CharacterPosture.Prone));
        // A nonzero fourth argument blocks a roll even when the last argument is large, while all
        // zeros with 0.1 allow one.
        Assert.True(CharacterMotionRules.CanStartRoll(CharacterPosture.Stand, true, 0, 0, 0.1f));
        Assert.False(CharacterMotionRules.CanStartRoll(CharacterPosture.Stand, true, 0, 0.01f, 1));
        // With these inputs, starting to swim needs the fourth argument above 1.4. An already
        // swimming character keeps swimming at a second argument of 0.9 but not at 0.89, so
        // entering and leaving use different thresholds.
        Assert.True(CharacterMotionRules.ShouldSwim(false, 1.2f, 2, 1.41f));
        Assert.False(CharacterMotionRules.ShouldSwim(false, 1.2f, 2, 1.4f));
        Assert.True(CharacterMotionRules.ShouldSwim(true, 0.9f, 2, 1.2f));
        Assert.False(CharacterMotionRules.ShouldSwim(true, 0.89f, 2));
        // Upward speed is capped near the surface (10 becomes 5 here, and 0 at a lower second
        // argument), while a downward speed of -3 passes through unchanged.
        Assert.Equal(5f, CharacterMotionRules.ClampSwimRise(10, 1.1f, 2, 0.02f), 3);
        Assert.Equal(0f, CharacterMotionRules.ClampSwimRise(10, 0.5f, 2, 0.02f));
        Assert.Equal(-3f, CharacterMotionRules.ClampSwimRise(-3, 0.5f, 2, 0.02f));
        // Blend and GrowthClearance are pinned to fixed numbers. GrowthClearance is zero when the
        // second size is not larger than the first, and Countdown does not go below zero.
        Assert.Equal(0.777f, CharacterMotionRules.Blend(1.5f, 1), 3);
        Assert.Equal(0.105f, CharacterMotionRules.GrowthClearance(0.3f, 0.4f, 0.5f), 4);
        Assert.Equal(0f, CharacterMotionRules.GrowthClearance(0.4f, 0.3f, 0.5f));
        Assert.True(CharacterMotionRules.ShapeRank(CharacterPosture.Prone) < CharacterMotionRules.ShapeRank(CharacterPosture.Crouch));
        Assert.True(CharacterMotionRules.RollPropelling(0.5f, CharacterMotionRules.RollRecoveryDuration));
        Assert.Equal(0f, CharacterMotionRules.Countdown(0.1f, 0.5f));
    }

    [Fact]
    public void GesturesPairTapsAndClaimRollChords()
    {
        // Presses 0.2 apart pair into a double tap, and the pairing uses up the first tap. A press
        // at 0.4 then does not pair, and a timestamp earlier than the last press does not pair
        // either.
        var tap = new DoubleTapDetector();
        Assert.False(tap.Press(0));
        Assert.True(tap.Press(0.2));
        Assert.False(tap.Press(0.4));
        Assert.False(tap.Press(0.3));

        // The press at 0.1 with the first flag set keeps the presses at 0 and 0.2 from pairing;
        // the presses at 0.2 and 0.3 then pair.
        var gate = new MotionGestureGate();
        Assert.False(gate.Prone(false, true, 0));
        Assert.False(gate.Prone(true, true, 0.1));
        Assert.False(gate.Prone(false, true, 0.2));
        Assert.True(gate.Prone(false, true, 0.3));

        // A chord already held before the gate has seen an all-clear call does not fire. After an
        // all-clear call the full chord fires once and then stays off. After Block(true) and
        // another all-clear call, the last two flags alone fire.
        Assert.False(gate.Roll(true, true, true, true));
        Assert.False(gate.Roll(false, true, true, true));
        Assert.False(gate.Roll(false, false, false, false));
        Assert.True(gate.Roll(false, true, true, true));
        Assert.False(gate.Roll(false, false, true, true));
        gate.Block(true);
        Assert.False(gate.Roll(false, false, true, true));
        Assert.False(gate.Roll(false, false, false, false));
        Assert.True(gate.Roll(false, false, true, true));
    }
}
