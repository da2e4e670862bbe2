// Stand-in for the Unity engine: Keyframe, one key of an AnimationCurve.

namespace UnityEngine
{
    /// <summary>A value at a time on an AnimationCurve, as in Unity.</summary>
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;

        /// <summary>A key with flat tangents.</summary>
        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
        }
    }
}
