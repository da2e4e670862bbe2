// Stand-in for the Unity engine: Color32, a value type with Unity's math.
using System;

namespace UnityEngine
{
    /// <summary>A colour with red, green, blue and alpha as bytes 0..255, as in Unity.</summary>
    public struct Color32
    {
        /// <summary>Red.</summary>
        public byte r;

        /// <summary>Green.</summary>
        public byte g;

        /// <summary>Blue.</summary>
        public byte b;

        /// <summary>Alpha (255 is opaque).</summary>
        public byte a;

        /// <summary>A colour from its four bytes.</summary>
        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>Each channel clamped to [0, 1], times 255, rounded.</summary>
        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float channel) => (byte)Math.Round(Mathf.Clamp01(channel) * 255f);
    }
}
