using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The arms, jaw and head of a person's humanoid model, as the films set them: relax brings the arms down
    /// from the model's spread rest pose, bound (0..1) pulls them behind the back as if chained, talk works
    /// the jaw, lookAtPoint turns the head toward lookPoint (a world point), and the moods (0..1) carry the
    /// head: sad bows it, evil lowers the chin, smile lifts it. Everything eases in and out.
    /// </summary>
    public class NpcHands : MonoBehaviour
    {
        /// <summary>Joy, 0..1: lifts the head.</summary>
        public float smile;
        /// <summary>Sorrow, 0..1: bows the head.</summary>
        public float sad;
        /// <summary>Menace, 0..1: lowers the chin.</summary>
        public float evil;
        /// <summary>Chained, 0..1: the arms go behind the back.</summary>
        public float bound;
        /// <summary>Speaking: the jaw works.</summary>
        public bool talk;
        /// <summary>Arms down at the sides rather than in the model's spread rest pose.</summary>
        public bool relax;
        /// <summary>Turn the head toward lookPoint.</summary>
        public bool lookAtPoint;
        /// <summary>The world point to look at.</summary>
        public Vector3 lookPoint;

        private Transform head, jaw, leftArm, rightArm;
        private Quaternion headRest, jawRest, leftRest, rightRest;
        private float relaxNow, boundNow, moodNow, lookNow, talkTime;

        private void Awake()
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("forearm") || n.Contains("lowerarm") || n.Contains("end")) continue;
                if (head == null && n.EndsWith("head")) head = t;
                else if (jaw == null && n.Contains("jaw")) jaw = t;
                else if (n.Contains("upperarm") || n.EndsWith("leftarm") || n.EndsWith("rightarm") || n.StartsWith("arm"))
                {
                    bool left = n.Contains("left") || n.EndsWith("_l") || n.EndsWith(".l");
                    bool right = n.Contains("right") || n.EndsWith("_r") || n.EndsWith(".r");
                    if (left && leftArm == null) leftArm = t;
                    if (right && rightArm == null) rightArm = t;
                }
            }
            if (head != null) headRest = head.localRotation;
            if (jaw != null) jawRest = jaw.localRotation;
            if (leftArm != null) leftRest = leftArm.localRotation;
            if (rightArm != null) rightRest = rightArm.localRotation;
        }

        // After any animation of the frame, so these poses are the last word.
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            float ease = Mathf.Clamp01(dt * 3f);
            relaxNow = Mathf.Lerp(relaxNow, relax ? 1f : 0f, ease);
            boundNow = Mathf.Lerp(boundNow, Mathf.Clamp01(bound), ease);
            // Degrees the head bows: down for sorrow and menace, up for joy.
            moodNow = Mathf.Lerp(moodNow, 12f * sad + 8f * evil - 5f * smile, ease);
            lookNow = Mathf.Lerp(lookNow, lookAtPoint ? 1f : 0f, ease);
            talkTime = talk ? talkTime + dt : 0f;

            Vector3 up = transform.up, forward = transform.forward, right = transform.right;
            // Down from the spread pose at the sides; bound, further down and back behind the body.
            float down = 70f * Mathf.Max(relaxNow, boundNow) + 15f * boundNow;
            float back = 40f * boundNow;
            if (leftArm != null)
            {
                leftArm.localRotation = leftRest;
                leftArm.rotation = Quaternion.AngleAxis(-back, up) * Quaternion.AngleAxis(down, forward) * leftArm.rotation;
            }
            if (rightArm != null)
            {
                rightArm.localRotation = rightRest;
                rightArm.rotation = Quaternion.AngleAxis(back, up) * Quaternion.AngleAxis(-down, forward) * rightArm.rotation;
            }
            if (jaw != null) jaw.localRotation = jawRest * Quaternion.Euler(talk ? 10f * Mathf.Abs(Mathf.Sin(talkTime * 11f)) : 0f, 0f, 0f);
            if (head != null)
            {
                head.localRotation = headRest;
                float yaw = 0f;
                if (lookNow > 0.001f)
                {
                    Vector3 to = lookPoint - head.position;
                    to.y = 0f;
                    Vector3 flat = forward;
                    flat.y = 0f;
                    // A head turns so far and no further.
                    if (to.sqrMagnitude > 0.0001f && flat.sqrMagnitude > 0.0001f)
                        yaw = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(Vector3.Cross(flat, to), Vector3.up), Vector3.Dot(flat, to)) * Mathf.Rad2Deg, -60f, 60f) * lookNow;
                }
                head.rotation = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(moodNow, right) * head.rotation;
            }
        }
    }
}
