using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The legs of a person's humanoid model, driven here rather than by its Animator (which is switched off
    /// while this is on it): the upper legs swing in a walk cycle whenever the figure moves, in step with the
    /// distance covered, and come back together when it stops.
    /// </summary>
    public class NpcHuman : MonoBehaviour
    {
        /// <summary>Holds every figure in the pose it has, for close-up shots.</summary>
        public static bool DebugHold;

        private Transform leftLeg, rightLeg, leftFoot, rightFoot;
        private Quaternion leftRest, rightRest;
        private Vector3 lastPos;
        // 0 standing, 1 in full stride.
        private float stride;
        // The walk cycle, in radians.
        private float cycle;

        /// <summary>The distance between the feet now (0 for a model without feet).</summary>
        public float Gap()
        {
            return leftFoot != null && rightFoot != null ? (leftFoot.position - rightFoot.position).magnitude : 0f;
        }

        private void Awake()
        {
            Animator anim = GetComponent<Animator>();
            if (anim != null) anim.enabled = false;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                int side = Side(n);
                if (side == 0) continue;
                if (n.Contains("upleg") || n.Contains("thigh") || n.Contains("upperleg"))
                {
                    if (side < 0 && leftLeg == null) leftLeg = t;
                    if (side > 0 && rightLeg == null) rightLeg = t;
                }
                else if (n.Contains("foot"))
                {
                    if (side < 0 && leftFoot == null) leftFoot = t;
                    if (side > 0 && rightFoot == null) rightFoot = t;
                }
            }
            if (leftLeg != null) leftRest = leftLeg.localRotation;
            if (rightLeg != null) rightRest = rightLeg.localRotation;
            lastPos = transform.position;
        }

        private void LateUpdate()
        {
            if (DebugHold) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            float moved = (transform.position - lastPos).magnitude;
            lastPos = transform.position;
            stride = Mathf.MoveTowards(stride, moved / dt > 0.1f ? 1f : 0f, dt * 4f);
            // The cycle follows the ground covered: a full stride of both legs per 1.4 units.
            cycle += moved * 4.5f;
            float swing = 28f * stride * Mathf.Sin(cycle);
            if (leftLeg != null) leftLeg.localRotation = leftRest * Quaternion.Euler(swing, 0f, 0f);
            if (rightLeg != null) rightLeg.localRotation = rightRest * Quaternion.Euler(-swing, 0f, 0f);
        }

        // -1 for a left bone, 1 for a right one, 0 when the name says neither ("LeftUpLeg", "thigh_r", "Foot.L").
        private static int Side(string n)
        {
            if (n.Contains("left") || n.EndsWith("_l") || n.EndsWith(".l") || n.EndsWith(" l")) return -1;
            if (n.Contains("right") || n.EndsWith("_r") || n.EndsWith(".r") || n.EndsWith(" r")) return 1;
            return 0;
        }
    }
}
