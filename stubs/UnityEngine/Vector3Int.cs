// Stand-in for the Unity engine: Vector3Int, a value type with Unity's math.

namespace UnityEngine
{
    /// <summary>A 3D vector or point of integers, as in Unity.</summary>
    public struct Vector3Int
    {
        private int m_X;
        private int m_Y;
        private int m_Z;

        /// <summary>Makes a vector from its three components.</summary>
        public Vector3Int(int x, int y, int z)
        {
            m_X = x;
            m_Y = y;
            m_Z = z;
        }

        /// <summary>The x component.</summary>
        public int x
        {
            get { return m_X; }
            set { m_X = value; }
        }

        /// <summary>The y component.</summary>
        public int y
        {
            get { return m_Y; }
            set { m_Y = value; }
        }

        /// <summary>The z component.</summary>
        public int z
        {
            get { return m_Z; }
            set { m_Z = value; }
        }
    }
}
