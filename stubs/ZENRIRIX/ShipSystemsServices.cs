// Stand-in for the core mod's ship systems services (ZENRIRIXCore replacement): the external monitor takeover flag.
namespace ZENRIRIXCore.Modules.ShipSystems
{
    public static class ShipSystemsServices
    {
        private static bool s_externalMonitorTakeover;

        /// <summary>True while some mod has taken the ship's monitors over.</summary>
        public static bool IsExternalMonitorTakeoverActive => s_externalMonitorTakeover;

        /// <summary>Opens the takeover; false when one is already open.</summary>
        public static bool BeginExternalMonitorTakeover()
        {
            if (s_externalMonitorTakeover)
            {
                return false;
            }
            s_externalMonitorTakeover = true;
            return true;
        }

        /// <summary>Closes the takeover (nothing happens when none is open).</summary>
        public static void EndExternalMonitorTakeover()
        {
            s_externalMonitorTakeover = false;
        }

        /// <summary>Forgets all state (for hosts that start over in one process).</summary>
        public static void Reset()
        {
            s_externalMonitorTakeover = false;
        }
    }
}
