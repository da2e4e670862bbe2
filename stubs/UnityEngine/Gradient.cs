// Stand-in for the Unity engine: Gradient, colour and alpha stops along [0, 1].

namespace UnityEngine
{
    /// <summary>A colour gradient kept as its colour and alpha keys, as in Unity.</summary>
    public class Gradient
    {
        // Unity's new Gradient runs from opaque white to opaque white.
        private GradientColorKey[] m_ColorKeys =
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f)
        };

        private GradientAlphaKey[] m_AlphaKeys =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        };

        /// <summary>Replaces both sets of keys (copies of the arrays are kept).</summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }
}
