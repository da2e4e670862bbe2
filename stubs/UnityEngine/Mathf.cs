// Stand-in for the Unity engine: Mathf, Unity's float math helpers.
using System;

namespace UnityEngine
{
    /// <summary>Unity's float math: angles in degrees where the name says Angle, radians for the trigonometry.</summary>
    public struct Mathf
    {
        /// <summary>π.</summary>
        public const float PI = (float)Math.PI;

        /// <summary>Degrees to radians.</summary>
        public const float Deg2Rad = PI * 2f / 360f;

        /// <summary>Radians to degrees.</summary>
        public const float Rad2Deg = 1f / Deg2Rad;

        // Unity's Mathf.Epsilon: the smallest positive float.
        internal static readonly float Epsilon = float.Epsilon;

        /// <summary>Sine of an angle in radians.</summary>
        public static float Sin(float f) => (float)Math.Sin(f);

        /// <summary>Cosine of an angle in radians.</summary>
        public static float Cos(float f) => (float)Math.Cos(f);

        /// <summary>Tangent of an angle in radians.</summary>
        public static float Tan(float f) => (float)Math.Tan(f);

        /// <summary>Arc-sine, in radians.</summary>
        public static float Asin(float f) => (float)Math.Asin(f);

        /// <summary>Arc-tangent, in radians.</summary>
        public static float Atan(float f) => (float)Math.Atan(f);

        /// <summary>The angle in radians of the point (x, y).</summary>
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);

        /// <summary>Square root.</summary>
        public static float Sqrt(float f) => (float)Math.Sqrt(f);

        /// <summary>f raised to the power p.</summary>
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);

        /// <summary>e raised to the power.</summary>
        public static float Exp(float power) => (float)Math.Exp(power);

        /// <summary>Absolute value.</summary>
        public static float Abs(float f) => Math.Abs(f);

        /// <summary>Absolute value.</summary>
        public static int Abs(int value) => Math.Abs(value);

        /// <summary>The smaller of two numbers.</summary>
        public static float Min(float a, float b) => a < b ? a : b;

        /// <summary>The smaller of two numbers.</summary>
        public static int Min(int a, int b) => a < b ? a : b;

        /// <summary>The larger of two numbers.</summary>
        public static float Max(float a, float b) => a > b ? a : b;

        /// <summary>The larger of two numbers.</summary>
        public static int Max(int a, int b) => a > b ? a : b;

        /// <summary>1 for zero and positive numbers, -1 for negative ones.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        /// <summary>The largest whole number not above f.</summary>
        public static float Floor(float f) => (float)Math.Floor(f);

        /// <summary>The largest whole number not above f.</summary>
        public static int FloorToInt(float f) => (int)Math.Floor(f);

        /// <summary>The smallest whole number not below f.</summary>
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        /// <summary>The nearest whole number; a half goes to the even one, as in Unity.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);

        /// <summary>The value limited to [min, max].</summary>
        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }
            return value;
        }

        /// <summary>The value limited to [min, max].</summary>
        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }
            return value;
        }

        /// <summary>The value limited to [0, 1].</summary>
        public static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            return value > 1f ? 1f : value;
        }

        /// <summary>Interpolates from a to b, with t clamped to [0, 1].</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        /// <summary>Where value lies between a and b, as a fraction clamped to [0, 1]; 0 when a equals b.</summary>
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        /// <summary>Interpolates between two angles in degrees the short way round, with t clamped to [0, 1].</summary>
        public static float LerpAngle(float a, float b, float t)
        {
            float delta = Repeat(b - a, 360f);
            if (delta > 180f)
            {
                delta -= 360f;
            }
            return a + delta * Clamp01(t);
        }

        /// <summary>Moves current towards target by at most maxDelta, without overshooting.</summary>
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Sign(target - current) * maxDelta;
        }

        /// <summary>MoveTowards for angles in degrees, the short way round.</summary>
        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float delta = DeltaAngle(current, target);
            if (-maxDelta < delta && delta < maxDelta)
            {
                return target;
            }
            return MoveTowards(current, current + delta, maxDelta);
        }

        /// <summary>The shortest signed difference from current to target in degrees, in [-180, 180].</summary>
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            if (delta > 180f)
            {
                delta -= 360f;
            }
            return delta;
        }

        /// <summary>Interpolates from one value to another with ease-in and ease-out, t clamped to [0, 1].</summary>
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        /// <summary>t wrapped into [0, length).</summary>
        public static float Repeat(float t, float length)
        {
            return Clamp(t - Floor(t / length) * length, 0f, length);
        }

        /// <summary>t bounced back and forth between 0 and length.</summary>
        public static float PingPong(float t, float length)
        {
            t = Repeat(t, length * 2f);
            return length - Math.Abs(t - length);
        }

        /// <summary>True when two floats are equal within a small relative tolerance, as in Unity.</summary>
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Max(1E-06f * Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        }

        /// <summary>2D Perlin (gradient) noise at (x, y), in [0, 1]; the same point always gives the same value.</summary>
        public static float PerlinNoise(float x, float y)
        {
            double fx = Math.Floor(x);
            double fy = Math.Floor(y);
            int cellX = (int)((long)fx & 255);
            int cellY = (int)((long)fy & 255);
            double u = x - fx;
            double v = y - fy;
            double fadeU = Fade(u);
            double fadeV = Fade(v);
            int a = Permutation[cellX] + cellY;
            int b = Permutation[cellX + 1] + cellY;
            double bottom = Lerp(Gradient(Permutation[a], u, v), Gradient(Permutation[b], u - 1, v), fadeU);
            double top = Lerp(Gradient(Permutation[a + 1], u, v - 1), Gradient(Permutation[b + 1], u - 1, v - 1), fadeU);
            double noise = Lerp(bottom, top, fadeV);
            // Unit gradients keep 2D noise within ±√2/2; scale that to ±1 and centre it on 0.5 as Unity does.
            return Clamp01((float)(noise * 0.70710678118654752 + 0.5));
        }

        // Perlin's fade curve 6t^5 - 15t^4 + 10t^3: smooth in value, slope and curvature at the cell edges.
        private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        // One of eight gradients (the axes and diagonals, each scaled to length 1) dotted with the offset.
        private static double Gradient(int hash, double x, double y)
        {
            const double diagonal = 0.70710678118654752;
            switch (hash & 7)
            {
                case 0: return x;
                case 1: return -x;
                case 2: return y;
                case 3: return -y;
                case 4: return (x + y) * diagonal;
                case 5: return (-x + y) * diagonal;
                case 6: return (x - y) * diagonal;
                default: return (-x - y) * diagonal;
            }
        }

        // Perlin's reference permutation of 0..255, written twice so that index + 1 needs no wrap.
        private static readonly int[] Permutation = BuildPermutation();

        private static int[] BuildPermutation()
        {
            int[] source =
            {
                151, 160, 137, 91, 90, 15, 131, 13, 201, 95, 96, 53, 194, 233, 7, 225, 140, 36, 103, 30, 69, 142,
                8, 99, 37, 240, 21, 10, 23, 190, 6, 148, 247, 120, 234, 75, 0, 26, 197, 62, 94, 252, 219, 203, 117,
                35, 11, 32, 57, 177, 33, 88, 237, 149, 56, 87, 174, 20, 125, 136, 171, 168, 68, 175, 74, 165, 71,
                134, 139, 48, 27, 166, 77, 146, 158, 231, 83, 111, 229, 122, 60, 211, 133, 230, 220, 105, 92, 41,
                55, 46, 245, 40, 244, 102, 143, 54, 65, 25, 63, 161, 1, 216, 80, 73, 209, 76, 132, 187, 208, 89,
                18, 169, 200, 196, 135, 130, 116, 188, 159, 86, 164, 100, 109, 198, 173, 186, 3, 64, 52, 217, 226,
                250, 124, 123, 5, 202, 38, 147, 118, 126, 255, 82, 85, 212, 207, 206, 59, 227, 47, 16, 58, 17, 182,
                189, 28, 42, 223, 183, 170, 213, 119, 248, 152, 2, 44, 154, 163, 70, 221, 153, 101, 155, 167, 43,
                172, 9, 129, 22, 39, 253, 19, 98, 108, 110, 79, 113, 224, 232, 178, 185, 112, 104, 218, 246, 97,
                228, 251, 34, 242, 193, 238, 210, 144, 12, 191, 179, 162, 241, 81, 51, 145, 235, 249, 14, 239, 107,
                49, 192, 214, 31, 181, 199, 106, 157, 184, 84, 204, 176, 115, 121, 50, 45, 127, 4, 150, 254, 138,
                236, 205, 93, 222, 114, 67, 29, 24, 72, 243, 141, 128, 195, 78, 66, 215, 61, 156, 180
            };
            int[] table = new int[512];
            for (int i = 0; i < 512; i++)
            {
                table[i] = source[i & 255];
            }
            return table;
        }
    }
}
