// Stand-in for UnityEngine.Time (Unity engine): frame clock advanced by StandInLoop.
namespace UnityEngine
{
    public static class Time
    {
        private static double s_Time;

        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float frameTime)
        {
            unscaledDeltaTime = frameTime;
            // Unlike Unity, this stub neither caps deltaTime by maximumDeltaTime nor checks the
            // range of timeScale.
            deltaTime = frameTime * timeScale;
            s_Time += deltaTime;
            frameCount++;
        }
    }
}
