using HarmonyLib;

namespace RalraTec
{
    /// <summary>
    /// EnemyAI's private rotation-sync fields: the yaw last sent to clients (Previous) and the yaw
    /// a client turns towards (Target). A warp writes both sides so the vanilla sync does not turn
    /// the body back.
    /// </summary>
    internal static class VanillaEnemyYaw
    {
        internal static readonly AccessTools.FieldRef<EnemyAI, float> Previous =
            AccessTools.FieldRefAccess<EnemyAI, float>("previousYRotation");

        internal static readonly AccessTools.FieldRef<EnemyAI, float> Target =
            AccessTools.FieldRefAccess<EnemyAI, float>("targetYRotation");
    }
}
