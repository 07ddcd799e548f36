// Stand-in for UnityEngine.Time (Unity engine): frame clock advanced by StandInLoop.
namespace UnityEngine
{
    public static class Time
    {
        private static double s_Time;
        private static double s_UnscaledTime;
        private static double s_Realtime;

        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static float timeSinceLevelLoad => (float)s_Time;

        internal static void Advance(float frameTime)
        {
            unscaledDeltaTime = frameTime;
            deltaTime = frameTime * timeScale;
            s_UnscaledTime += frameTime;
            s_Realtime += frameTime;
            s_Time += deltaTime;
            frameCount++;
        }
    }
}
