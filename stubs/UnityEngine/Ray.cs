// Stand-in for the Unity engine: Ray, a value type with Unity's math.

namespace UnityEngine
{
    /// <summary>A half-line from an origin along a direction of length 1, as in Unity.</summary>
    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        /// <summary>A ray from origin along direction (normalised, as Unity does).</summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        /// <summary>Where the ray starts.</summary>
        public Vector3 origin => m_Origin;

        /// <summary>The ray's direction, of length 1.</summary>
        public Vector3 direction => m_Direction;
    }
}
