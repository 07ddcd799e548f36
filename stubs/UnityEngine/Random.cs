// Stand-in for UnityEngine.Random (Unity engine): seeded random numbers with Unity's range rules.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_Random = new System.Random(0);

        /// <summary>Float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>Int in [minInclusive, maxExclusive); min when both are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive > minInclusive) return minInclusive + (int)(s_Random.NextDouble() * ((long)maxExclusive - minInclusive));
            return maxExclusive + 1 + (int)(s_Random.NextDouble() * ((long)minInclusive - maxExclusive));
        }

        /// <summary>Float in [0, 1], both ends included.</summary>
        public static float value => (float)(s_Random.Next(0, 0x1000001) / (double)0x1000000);
    }
}
