// Stand-in for the Unity engine: Matrix4x4, a value type with Unity's math.

namespace UnityEngine
{
    /// <summary>A 4x4 transform matrix, as in Unity: mRC is row R, column C, and points are columns.</summary>
    public struct Matrix4x4
    {
        /// <summary>Row 0.</summary>
        public float m00, m01, m02, m03;

        /// <summary>Row 1.</summary>
        public float m10, m11, m12, m13;

        /// <summary>Row 2.</summary>
        public float m20, m21, m22, m23;

        /// <summary>Row 3.</summary>
        public float m30, m31, m32, m33;

        /// <summary>The matrix that changes nothing.</summary>
        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = new Matrix4x4();
                m.m00 = 1f;
                m.m11 = 1f;
                m.m22 = 1f;
                m.m33 = 1f;
                return m;
            }
        }

        /// <summary>The matrix that scales by s, then rotates by q, then moves by pos.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            // Each column is a rotated unit axis, scaled.
            Vector3 axisX = q * Vector3.right * s.x;
            Vector3 axisY = q * Vector3.up * s.y;
            Vector3 axisZ = q * Vector3.forward * s.z;
            Matrix4x4 m = new Matrix4x4();
            m.m00 = axisX.x;
            m.m10 = axisX.y;
            m.m20 = axisX.z;
            m.m01 = axisY.x;
            m.m11 = axisY.y;
            m.m21 = axisY.z;
            m.m02 = axisZ.x;
            m.m12 = axisZ.y;
            m.m22 = axisZ.z;
            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        /// <summary>The point transformed by rotation, scale and translation (the bottom row is ignored).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }
    }
}
