// Stand-in for the Unity engine: RectOffset, the four edge widths of a GUI margin or padding.

namespace UnityEngine
{
    /// <summary>Edge widths in pixels for a GUI style's margin or padding, as in Unity.</summary>
    public class RectOffset
    {
        /// <summary>The four edge widths.</summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        /// <summary>The left edge width.</summary>
        public int left { get; set; }

        /// <summary>The right edge width.</summary>
        public int right { get; set; }

        /// <summary>The top edge width.</summary>
        public int top { get; set; }

        /// <summary>The bottom edge width.</summary>
        public int bottom { get; set; }
    }
}
