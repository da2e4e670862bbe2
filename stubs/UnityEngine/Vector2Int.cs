// Stand-in for the Unity engine: Vector2Int, a value type with Unity's math.

namespace UnityEngine
{
    /// <summary>A 2D vector or point of integers, as in Unity.</summary>
    public struct Vector2Int
    {
        private int m_X;
        private int m_Y;

        /// <summary>Makes a vector from its two components.</summary>
        public Vector2Int(int x, int y)
        {
            m_X = x;
            m_Y = y;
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
    }
}
