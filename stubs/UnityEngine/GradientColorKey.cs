// Stand-in for the Unity engine: GradientColorKey, one colour stop of a Gradient.

namespace UnityEngine
{
    /// <summary>A colour at a time in [0, 1] along a Gradient, as in Unity.</summary>
    public struct GradientColorKey
    {
        /// <summary>The colour (its alpha is ignored; alpha keys give it).</summary>
        public Color color;

        /// <summary>Where along the gradient, in [0, 1].</summary>
        public float time;

        /// <summary>A colour stop.</summary>
        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }
}
