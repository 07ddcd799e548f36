namespace AlsaTix
{
    /// <summary>
    /// An actor near the watcher this perception pass.
    /// </summary>
    internal struct AnklagerWatcherNearby
    {
        public AnklagerActor Actor;
        public float Distance;
        public bool Fighting;
        public bool InGlanceView;
    }

    /// <summary>
    /// An actor the watcher may choose as its target, with its guilt as this shell knows it.
    /// </summary>
    internal struct AnklagerWatcherCandidate
    {
        public AnklagerActor Actor;
        public float Score;
        public AnklagerStage Stage;
        public bool Judged;
    }

    /// <summary>
    /// A possible teleport landing and what was found there.
    /// </summary>
    internal struct AnklagerWatcherSpot
    {
        public float X;
        public float Y;
        public float Z;
        public bool InShip;
        public bool InElevator;
        public bool Clear;
        public bool Seen;
        public bool Exposed;
        public bool Narrow;
    }

    /// <summary>
    /// The ring a teleport searches: centre, distance band and the preferred distance.
    /// </summary>
    internal struct AnklagerWatcherTeleportArea
    {
        public float CenterX;
        public float CenterY;
        public float CenterZ;
        public float Min;
        public float Max;
        public float Want;
    }

    /// <summary>
    /// The witness ledger's settings, read from the config each tick.
    /// </summary>
    internal struct AnklagerWitnessSettings
    {
        public float ScoreInjury;
        public float ScoreSeriousInjury;
        public float ScoreMurder;
        public float ThresholdSuspicious;
        public float ThresholdAngry;
        public float ThresholdFurious;
        public float ThresholdJudgement;
        public float DecayPerMinute;
        public float MurderMemorySeconds;
        public bool ForgiveOnDeath;
        public float AngerAfterDeath;
        public float MonsterMultiplier;
        public bool ProtectCrew;
        public bool JudgeMonsters;
        public float WitnessDistance;
        public bool Supernatural;
        public float SupernaturalRadius;
        public bool JudgementOnProvoke;
        public float ProvokeHitPoints;
    }
}
