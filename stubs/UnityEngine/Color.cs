// Stand-in for the Unity engine: Color, a value type with Unity's math.

namespace UnityEngine
{
    /// <summary>A colour with red, green, blue and alpha in [0, 1], as in Unity.</summary>
    public struct Color
    {
        /// <summary>Red.</summary>
        public float r;

        /// <summary>Green.</summary>
        public float g;

        /// <summary>Blue.</summary>
        public float b;

        /// <summary>Alpha (1 is opaque).</summary>
        public float a;

        /// <summary>An opaque colour.</summary>
        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        /// <summary>A colour with alpha.</summary>
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>(0, 0, 0, 1).</summary>
        public static Color black => new Color(0f, 0f, 0f, 1f);

        /// <summary>(1, 1, 1, 1).</summary>
        public static Color white => new Color(1f, 1f, 1f, 1f);

        /// <summary>(0.5, 0.5, 0.5, 1).</summary>
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);

        /// <summary>(0, 0, 0, 0): fully transparent.</summary>
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        /// <summary>Interpolates from a to b, with t clamped to [0, 1].</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Adds channel by channel (alpha too).</summary>
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);

        /// <summary>Multiplies channel by channel (alpha too).</summary>
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);

        /// <summary>Multiplies every channel, alpha too, by a number.</summary>
        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
    }
}
