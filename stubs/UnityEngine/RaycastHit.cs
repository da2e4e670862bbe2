// Stand-in for the Unity engine: RaycastHit, what a physics ray cast reports.

namespace UnityEngine
{
    /// <summary>What a ray cast hit, as in Unity; the stand-in physics hits nothing, so it stays empty.</summary>
    public struct RaycastHit
    {
        private Vector3 m_Point;

        /// <summary>The world point where the ray hit.</summary>
        public Vector3 point
        {
            get { return m_Point; }
            set { m_Point = value; }
        }
    }
}
