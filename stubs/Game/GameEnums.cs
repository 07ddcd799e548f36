// Stand-in for the game's small enums (Assembly-CSharp, global namespace): CauseOfDeath, EnemySize, NavSizeLimit, ScreenShakeType.
public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    Kicking,
    Burning,
    Stabbing,
    Fan,
    Inertia,
    Snipped,
}

public enum EnemySize
{
    Tiny,
    Medium,
    Giant,
}

public enum NavSizeLimit
{
    NoLimit,
    MediumSpaces,
    SmallSpaces,
}

public enum ScreenShakeType
{
    Small,
    Big,
    Long,
    VeryStrong,
}
