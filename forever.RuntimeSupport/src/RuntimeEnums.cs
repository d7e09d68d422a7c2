namespace forever.RuntimeSupport
{
    /// <summary>Where a provenance document lets an asset be distributed.</summary>
    public enum AssetDistribution { Game, RuntimeBundle, Source, Modding }

    /// <summary>The access list of a building, written as one byte.</summary>
    public enum BuildingAccessList : byte { Builders, Workers }

    /// <summary>Outcome of an access list page; Available is the lowest value and Unknown the highest.</summary>
    public enum BuildingAccessStatus : byte { Available, Unknown }

    /// <summary>What a building request asks for, written as one byte.</summary>
    public enum BuildingClientAction : byte { New, Extend, Deliver, Cancel, Demolish, Invite, Revoke, Order, RevokeOrder, Upgrade, Component }

    /// <summary>Compact category of a building result; the wire byte runs from 0 to 9.</summary>
    public enum BuildingRefusalCategory : byte { None, Materials, Tools, Reach, Rights, Placement, Support, Incompatible, Retry, Other }

    /// <summary>Body shape of a character; every value fits the three posture bits and Fly is the highest.</summary>
    public enum CharacterPosture { Stand = 0, Crouch, Prone, Swim, Fly }

    /// <summary>Shared work action carried in two bits of the motion word.</summary>
    public enum CharacterWorkAction { None = 0, Chop = 1, Mine = 2 }

    /// <summary>What a player craft request asks for, written as one byte.</summary>
    public enum PlayerCraftAction : byte { List, Start, Cancel }

    /// <summary>Where a craft runs: at a worksite (byte 0, which needs a site) or from the inventory.</summary>
    public enum PlayerCraftContext : byte { Worksite = 0, Inventory }

    /// <summary>Phase of a craft job, 0 to 7; Planning, Working and Confirming are active.</summary>
    public enum PlayerCraftPhase : byte { Idle = 0, Planning, Working, Confirming, Completed, Cancelled, Failed, Refused }
}
