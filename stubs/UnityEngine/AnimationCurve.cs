// Stand-in for the Unity engine: AnimationCurve, a curve kept as its keys.

namespace UnityEngine
{
    /// <summary>A curve through keyframes, as in Unity; the stand-in keeps the keys.</summary>
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        /// <summary>A curve through the given keys (a copy is kept).</summary>
        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
        }
    }
}
