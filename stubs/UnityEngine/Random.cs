// Stand-in for the Unity engine: Random, Unity's static random numbers.

namespace UnityEngine
{
    /// <summary>Unity's random numbers, from one shared generator seeded differently each run.</summary>
    public static class Random
    {
        // 2^24: a float has 24 bits of mantissa, so value takes one of 2^24 + 1 evenly spaced steps in [0, 1].
        private const int Steps = 1 << 24;

        private static readonly System.Random generator = new System.Random();

        /// <summary>A random number in [0, 1], both ends included.</summary>
        public static float value => generator.Next(0, Steps + 1) / (float)Steps;

        /// <summary>A random number in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>
        /// A random whole number from minInclusive up to but not including maxExclusive; when max is below min,
        /// one from min down to but not including max, as in Unity; min itself when they are equal.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                return (int)(minInclusive + generator.NextInt64((long)maxExclusive - minInclusive));
            }
            if (minInclusive > maxExclusive)
            {
                return (int)(minInclusive - generator.NextInt64((long)minInclusive - maxExclusive));
            }
            return minInclusive;
        }

        /// <summary>A random point inside the sphere of radius 1 (uniform over its volume).</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                // Rejection: points of the enclosing cube that fall outside the sphere are drawn again.
                while (true)
                {
                    Vector3 point = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (point.sqrMagnitude <= 1f)
                    {
                        return point;
                    }
                }
            }
        }
    }
}
