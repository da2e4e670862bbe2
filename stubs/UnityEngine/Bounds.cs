// Stand-in for the Unity engine: Bounds, a value type with Unity's math.
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned box from its centre and half-size, as in Unity.</summary>
    public struct Bounds
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        /// <summary>A box around center with the given full size.</summary>
        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        /// <summary>The middle of the box.</summary>
        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        /// <summary>Half the size.</summary>
        public Vector3 extents
        {
            get { return m_Extents; }
            set { m_Extents = value; }
        }

        /// <summary>The full size.</summary>
        public Vector3 size
        {
            get { return m_Extents * 2f; }
            set { m_Extents = value * 0.5f; }
        }

        /// <summary>The lowest corner; setting it keeps max.</summary>
        public Vector3 min
        {
            get { return m_Center - m_Extents; }
            set { SetMinMax(value, max); }
        }

        /// <summary>The highest corner; setting it keeps min.</summary>
        public Vector3 max
        {
            get { return m_Center + m_Extents; }
            set { SetMinMax(min, value); }
        }

        /// <summary>Grows the box to hold the point.</summary>
        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Min(min, point), Max(max, point));
        }

        /// <summary>Grows the box to hold the other box.</summary>
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        /// <summary>Grows the size by amount along every axis.</summary>
        public void Expand(float amount)
        {
            amount *= 0.5f;
            m_Extents += new Vector3(amount, amount, amount);
        }

        /// <summary>Grows the size by amount, axis by axis.</summary>
        public void Expand(Vector3 amount)
        {
            m_Extents += amount * 0.5f;
        }

        /// <summary>True when the point is inside the box or on its faces.</summary>
        public bool Contains(Vector3 point)
        {
            Vector3 low = min;
            Vector3 high = max;
            return point.x >= low.x && point.x <= high.x
                && point.y >= low.y && point.y <= high.y
                && point.z >= low.z && point.z <= high.z;
        }

        /// <summary>
        /// True when the ray meets the box; distance is how far along the ray it enters
        /// (negative when the ray starts inside), as in Unity.
        /// </summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            // The slab test: the ray is inside the box where it is between all three pairs of faces.
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            distance = 0f;
            Vector3 toCenter = m_Center - ray.origin;
            for (int axis = 0; axis < 3; axis++)
            {
                float scale = 1f / Component(ray.direction, axis);
                float t0 = (Component(toCenter, axis) + Component(m_Extents, axis)) * scale;
                float t1 = (Component(toCenter, axis) - Component(m_Extents, axis)) * scale;
                if (t0 > t1)
                {
                    float swap = t0;
                    t0 = t1;
                    t1 = swap;
                }
                if (t0 > near)
                {
                    near = t0;
                }
                if (t1 < far)
                {
                    far = t1;
                }
                if (near > far || far < 0f)
                {
                    return false;
                }
            }
            distance = near;
            return true;
        }

        private void SetMinMax(Vector3 low, Vector3 high)
        {
            m_Extents = (high - low) * 0.5f;
            m_Center = low + m_Extents;
        }

        private static float Component(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        private static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }
}
