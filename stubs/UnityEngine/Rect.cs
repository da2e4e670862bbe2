// Stand-in for the Unity engine: Rect, a value type with Unity's math.

namespace UnityEngine
{
    /// <summary>A rectangle from its corner (x, y) and its size, as in Unity (GUI space: y grows downward).</summary>
    public struct Rect
    {
        private float m_XMin;
        private float m_YMin;
        private float m_Width;
        private float m_Height;

        /// <summary>A rectangle from its corner and size.</summary>
        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        /// <summary>The left edge.</summary>
        public float x
        {
            get { return m_XMin; }
            set { m_XMin = value; }
        }

        /// <summary>The top edge (in GUI space).</summary>
        public float y
        {
            get { return m_YMin; }
            set { m_YMin = value; }
        }

        /// <summary>The width.</summary>
        public float width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        /// <summary>The height.</summary>
        public float height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        /// <summary>The right edge; setting it keeps x and changes the width.</summary>
        public float xMax
        {
            get { return m_XMin + m_Width; }
            set { m_Width = value - m_XMin; }
        }

        /// <summary>The bottom edge (in GUI space); setting it keeps y and changes the height.</summary>
        public float yMax
        {
            get { return m_YMin + m_Height; }
            set { m_Height = value - m_YMin; }
        }

        /// <summary>The middle point; setting it moves the rectangle and keeps its size.</summary>
        public Vector2 center
        {
            get { return new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f); }
            set
            {
                m_XMin = value.x - m_Width / 2f;
                m_YMin = value.y - m_Height / 2f;
            }
        }

        /// <summary>True when the point lies inside: the left and top edges count, the right and bottom ones don't.</summary>
        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        }
    }
}
