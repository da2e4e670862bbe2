// Stand-in for the Unity engine: GradientAlphaKey, one alpha stop of a Gradient.

namespace UnityEngine
{
    /// <summary>An alpha at a time in [0, 1] along a Gradient, as in Unity.</summary>
    public struct GradientAlphaKey
    {
        /// <summary>The alpha.</summary>
        public float alpha;

        /// <summary>Where along the gradient, in [0, 1].</summary>
        public float time;

        /// <summary>An alpha stop.</summary>
        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }
}
