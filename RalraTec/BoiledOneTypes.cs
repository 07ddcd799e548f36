using System;
using GameNetcodeStuff;

namespace RalraTec
{
    /// <summary>
    /// The haunt as the other parts of the body see it: BoiledOneAI implements it, and the
    /// escalation, kill, doors, screen and victim hold read it through GetComponent.
    /// </summary>
    public interface IBoiledOneHaunt
    {
        BoiledOnePhase Phase { get; }
        PlayerControllerB Target { get; }
        bool TargetInShip { get; }
        bool IsLocalTarget { get; }
        bool IsPresent { get; }
        BoiledOneKillTrigger KillTrigger { get; }
        bool TryBeginKill(BoiledOneKillTrigger trigger);
        void EndKill();
    }

    /// <summary>
    /// Phase of the haunt. Sent as one byte. Dormant is 0, the default state of a new haunt (no
    /// victim yet); the logic never produces any other idle value.
    /// </summary>
    public enum BoiledOnePhase : byte
    {
        Dormant = 0,
        Haunting = 1,
        Resting = 2,
        Killing = 3
    }

    /// <summary>What started a kill. Sent as one byte; Exhaustion is 0, the default.</summary>
    public enum BoiledOneKillTrigger : byte
    {
        Exhaustion = 0,
        Proximity = 1
    }

    /// <summary>One player slot as the haunt logic sees it; filled field by field each tick.</summary>
    internal struct BoiledOneHauntPlayer
    {
        public bool Alive;
        public bool InShip;
        public bool HauntedByOther;
    }

    /// <summary>The host's haunt settings, read from config each tick.</summary>
    internal struct BoiledOneHauntSettings
    {
        public bool KillEnabled;
        public bool CountdownEnabled;
        public float CountdownSeconds;
        public float RestSeconds;
        public float ApparitionDwellSeconds;
    }

    /// <summary>Why a placement candidate was refused; Accepted when it passed every check.</summary>
    internal enum BoiledOneNightmareVerdict
    {
        Accepted = 0,
        OffNavMesh,
        TooClose,
        TooFar,
        OutsideRoom,
        InShip,
        LineBlocked,
        NoBodyRoom
    }

    /// <summary>One placement candidate: its offset from the victim and the checks already made.</summary>
    internal struct BoiledOneNightmareCandidate
    {
        public float OffsetX;
        public float OffsetY;
        public float OffsetZ;
        public bool OnNavMesh;
        public bool RequireInRoom;
        public bool InRoom;
        public bool InShip;
        public bool LineClear;
        public bool BodyRoom;
    }

    internal enum BoiledOneDoorKind
    {
        Regular = 0,
        Big = 1
    }

    /// <summary>
    /// One door of a room, read live. Twin is a position in the same candidate list.
    /// </summary>
    internal struct BoiledOneDoorCandidate
    {
        public BoiledOneDoorKind Kind;
        public bool Networked;
        public bool CanBeLocked;
        public bool InShip;
        public bool Locked;
        public bool BeingPicked;
        public bool Held;
        public bool HasTwin;
        public int Twin;
    }

    /// <summary>One side of a DunGen connection: where it is, its tile and the tile beyond.</summary>
    internal struct BoiledOneDoorwayInfo
    {
        public BoiledOnePoint Position;
        public int TileIndex;
        public int PeerTileIndex;
    }

    /// <summary>One scene door as the room map records it. Twin is a door index.</summary>
    internal struct BoiledOneMappedDoor
    {
        public BoiledOnePoint Position;
        public int ParentTileIndex;
        public bool Networked;
        public bool CanBeLocked;
        public bool InShip;
        public bool ExcludedName;
        public bool HasTwin;
        public int Twin;
    }

    /// <summary>The victim-side cues of the kill clip that fall due in one step.</summary>
    [Flags]
    internal enum BoiledOneKillCues
    {
        None = 0,
        Down = 1,
        Speak = 2,
        Heartbeat = 4,
        HorrorFx = 8
    }

    /// <summary>What the victim hold does on one frame.</summary>
    internal enum BoiledOneVictimStep
    {
        Hold = 0,
        Abort,
        Kill,
        Finish
    }

    /// <summary>The four-beat escalation arc; Buildup is 0, where every new haunt starts.</summary>
    internal enum BoiledOneEscalationStage
    {
        Buildup = 0,
        Omen,
        VoiceSighting,
        NightmareRoom,
        ExecutionPending
    }

    /// <summary>
    /// Effect and world requests of one escalation tick. Eight flags, so the set travels as one
    /// byte; the last three are for the host alone.
    /// </summary>
    [Flags]
    internal enum BoiledOneExhaustionEvents : byte
    {
        None = 0,
        HornAndDim = 1,
        Whisper = 2,
        ScareFlash = 4,
        VanishBlink = 8,
        ReckoningFlash = 16,
        SightingManifest = 32,
        ReckoningManifest = 64,
        DismissManifest = 128
    }

    /// <summary>The escalation settings, copied from config each tick.</summary>
    internal struct BoiledOneExhaustionSettings
    {
        public bool KillEnabled;
        public bool HornAndDim;
        public bool Whisper;
        public bool ScareFlash;
        public bool PreferLockableRoom;
        public float StageIntervalSeconds;
        public float ScareFlashRoomWaitSeconds;
    }
}
