// Stand-in for the Unity engine: Quaternion, a value type with Unity's math.
using System;

namespace UnityEngine
{
    /// <summary>A rotation, as in Unity: angles in degrees, Euler angles applied Z, then X, then Y.</summary>
    public struct Quaternion
    {
        // Unity treats rotations whose dot product is this close to 1 as the same.
        private const float kEpsilon = 1E-06f;

        /// <summary>The x component of the vector part.</summary>
        public float x;

        /// <summary>The y component of the vector part.</summary>
        public float y;

        /// <summary>The z component of the vector part.</summary>
        public float z;

        /// <summary>The scalar part.</summary>
        public float w;

        /// <summary>Makes a quaternion from its four components.</summary>
        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>No rotation.</summary>
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>The rotation as Euler angles in degrees, each in [0, 360); Euler(eulerAngles) gives it back.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                // Worked in double: near straight up or down the angles come from ratios of small numbers.
                double length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
                if (length == 0)
                {
                    return Vector3.zero;
                }
                double qx = x / length, qy = y / length, qz = z / length, qw = w / length;
                // The rotation matrix of Y·X·Z: row 1 is (cosX sinZ, cosX cosZ, -sinX),
                // column 2 is (sinY cosX, -sinX, cosY cosX).
                double m00 = 1 - 2 * (qy * qy + qz * qz);
                double m02 = 2 * (qx * qz + qw * qy);
                double m10 = 2 * (qx * qy + qw * qz);
                double m11 = 1 - 2 * (qx * qx + qz * qz);
                double m12 = 2 * (qy * qz - qw * qx);
                double m20 = 2 * (qx * qz - qw * qy);
                double m22 = 1 - 2 * (qx * qx + qy * qy);
                double cosX = Math.Sqrt(m10 * m10 + m11 * m11);
                double angleX = Math.Atan2(-m12, cosX);
                double angleY;
                double angleZ;
                if (cosX > 1E-06)
                {
                    angleY = Math.Atan2(m02, m22);
                    angleZ = Math.Atan2(m10, m11);
                }
                else
                {
                    // Looking straight up or down: Y and Z turn about the same axis, so Z takes none of it.
                    angleY = Math.Atan2(-m20, m00);
                    angleZ = 0;
                }
                return new Vector3(PositiveDegrees(angleX), PositiveDegrees(angleY), PositiveDegrees(angleZ));
            }
        }

        /// <summary>The rotation by z degrees about the z axis, then x about the x axis, then y about the y axis.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        /// <summary>The rotation by euler.z about z, then euler.x about x, then euler.y about y (degrees).</summary>
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        /// <summary>The rotation by angle degrees about axis (clockwise looking along the axis, as Unity turns).</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 unit = axis.normalized;
            if (unit.sqrMagnitude == 0f)
            {
                return identity;
            }
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float sin = (float)Math.Sin(half);
            return new Quaternion(unit.x * sin, unit.y * sin, unit.z * sin, (float)Math.Cos(half));
        }

        /// <summary>The rotation that turns the from direction onto the to direction by the shortest way.</summary>
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 from = fromDirection.normalized;
            Vector3 to = toDirection.normalized;
            if (from.sqrMagnitude == 0f || to.sqrMagnitude == 0f)
            {
                return identity;
            }
            float dot = Vector3.Dot(from, to);
            if (dot >= 1f - kEpsilon)
            {
                return identity;
            }
            if (dot <= -1f + kEpsilon)
            {
                // Opposite directions: half a turn about any axis square to from.
                Vector3 axis = Vector3.Cross(Vector3.right, from);
                if (axis.sqrMagnitude < 1E-06f)
                {
                    axis = Vector3.Cross(Vector3.up, from);
                }
                return AngleAxis(180f, axis);
            }
            // The quaternion (from × to, 1 + from·to) turns by twice the half-angle it encodes.
            Vector3 cross = Vector3.Cross(from, to);
            return Normalized(new Quaternion(cross.x, cross.y, cross.z, 1f + dot));
        }

        /// <summary>The rotation whose forward (z) is along forward and whose up is as near upwards (y) as it can be.</summary>
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>The rotation whose forward (z) is along forward and whose up lies in the plane of forward and upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 axisZ = forward.normalized;
            if (axisZ.sqrMagnitude == 0f)
            {
                return identity;
            }
            Vector3 axisX = Vector3.Cross(upwards, axisZ);
            float length = axisX.magnitude;
            if (length < 1E-05f)
            {
                // Upwards is along forward (or zero): as Unity, turn the z axis onto forward directly.
                return FromToRotation(Vector3.forward, axisZ);
            }
            axisX = axisX / length;
            Vector3 axisY = Vector3.Cross(axisZ, axisX);
            return FromAxes(axisX, axisY, axisZ);
        }

        /// <summary>Interpolates along the shorter arc from a to b, with t clamped to [0, 1].</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        /// <summary>Turns from towards to by at most maxDegreesDelta degrees, without overshooting.</summary>
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle == 0f)
            {
                return to;
            }
            return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }

        /// <summary>The inverse rotation.</summary>
        public static Quaternion Inverse(Quaternion rotation)
        {
            float sqrLength = Dot(rotation, rotation);
            if (sqrLength == 0f)
            {
                return rotation;
            }
            float scale = 1f / sqrLength;
            return new Quaternion(-rotation.x * scale, -rotation.y * scale, -rotation.z * scale, rotation.w * scale);
        }

        /// <summary>The rotation rhs followed by the rotation lhs.</summary>
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        /// <summary>The point turned by the rotation.</summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float x2 = rotation.x * 2f;
            float y2 = rotation.y * 2f;
            float z2 = rotation.z * 2f;
            float xx = rotation.x * x2;
            float yy = rotation.y * y2;
            float zz = rotation.z * z2;
            float xy = rotation.x * y2;
            float xz = rotation.x * z2;
            float yz = rotation.y * z2;
            float wx = rotation.w * x2;
            float wy = rotation.w * y2;
            float wz = rotation.w * z2;
            return new Vector3(
                (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
                (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
                (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z);
        }

        private static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        // The angle in degrees between two rotations, as Unity's Quaternion.Angle.
        private static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 1f - kEpsilon ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        private static Quaternion Normalized(Quaternion q)
        {
            float length = (float)Math.Sqrt(Dot(q, q));
            if (length < Mathf.Epsilon)
            {
                return identity;
            }
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        private static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float cos = Dot(a, b);
            if (cos < 0f)
            {
                // q and -q are the same rotation: take the one on the shorter arc.
                cos = -cos;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            float weightA;
            float weightB;
            if (cos > 0.9999f)
            {
                // Nearly equal: the arc is a straight line, and sin(θ) would be too small to divide by.
                weightA = 1f - t;
                weightB = t;
            }
            else
            {
                double theta = Math.Acos(cos);
                double sin = Math.Sin(theta);
                weightA = (float)(Math.Sin((1 - t) * theta) / sin);
                weightB = (float)(Math.Sin(t * theta) / sin);
            }
            return Normalized(new Quaternion(
                weightA * a.x + weightB * b.x,
                weightA * a.y + weightB * b.y,
                weightA * a.z + weightB * b.z,
                weightA * a.w + weightB * b.w));
        }

        // The rotation whose matrix has the given orthonormal columns (Shepperd's method).
        private static Quaternion FromAxes(Vector3 axisX, Vector3 axisY, Vector3 axisZ)
        {
            float m00 = axisX.x, m10 = axisX.y, m20 = axisX.z;
            float m01 = axisY.x, m11 = axisY.y, m21 = axisY.z;
            float m02 = axisZ.x, m12 = axisZ.y, m22 = axisZ.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalized(q);
        }

        // Radians to degrees in [0, 360).
        private static float PositiveDegrees(double radians)
        {
            float degrees = (float)(radians * (180 / Math.PI)) % 360f;
            if (degrees < 0f)
            {
                degrees += 360f;
            }
            if (degrees >= 360f)
            {
                degrees -= 360f;
            }
            return degrees;
        }
    }
}
