using System.Collections;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The body of a summoned ally fighting beside the party: a blank figure of primitives in the colour of
    /// its kind, standing at the front left of the view and facing the foes. It sways while it waits and
    /// darts at a foe when it strikes.
    /// </summary>
    public class SummonBody : MonoBehaviour
    {
        private const float StrikeLength = 0.55f;

        private Vector3 home;
        private float phase;
        private bool striking;

        /// <summary>
        /// The body of the summoned name ("wild beast", "dragon warrior", ...), at the party's spot on the floor
        /// (pos), ahead of the camera and side units to its left (less where a wall closes the left).
        /// </summary>
        public static SummonBody Create(string name, Camera cam, Vector3 pos, float side)
        {
            Vector3 ahead = Vector3.forward, right = Vector3.right;
            if (cam != null)
            {
                ahead = cam.transform.forward;
                ahead.y = 0f;
                ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
                right = Vector3.Cross(Vector3.up, ahead);
            }
            string kind = (name ?? "").ToLowerInvariant();
            bool beast = kind.Contains("beast") || kind.Contains("wolf") || kind.Contains("bear");
            bool warrior = kind.Contains("warrior");
            float height = warrior ? 1.9f : beast ? 1.1f : 1.6f;
            Color color = warrior ? new Color(0.7f, 0.25f, 0.15f) : beast ? new Color(0.45f, 0.32f, 0.2f)
                : kind.Contains("fire") ? new Color(1f, 0.5f, 0.2f) : new Color(0.55f, 0.6f, 0.7f);

            var go = new GameObject("Summoned " + (name ?? ""));
            SummonBody sb = go.AddComponent<SummonBody>();
            sb.home = pos + ahead * 1.2f - right * side;
            sb.phase = Random.value * 6f;
            go.transform.position = sb.home;
            go.transform.rotation = Quaternion.LookRotation(ahead);
            var mat = new Material(Shader.Find("Standard")) { color = color };
            if (beast)
            {
                sb.Part(PrimitiveType.Capsule, new Vector3(0f, 0.55f, 0f), new Vector3(0.5f, 0.45f, 0.5f), 90f, height, mat);
                sb.Part(PrimitiveType.Capsule, new Vector3(0f, 0.8f, 0.45f), new Vector3(0.3f, 0.17f, 0.3f), 0f, height, mat);
                for (int i = 0; i < 4; i++)
                    sb.Part(PrimitiveType.Capsule, new Vector3(i % 2 == 0 ? -0.17f : 0.17f, 0.2f, i < 2 ? 0.25f : -0.25f),
                        new Vector3(0.14f, 0.2f, 0.14f), 0f, height, mat);
            }
            else
            {
                sb.Part(PrimitiveType.Capsule, new Vector3(0f, 0.5f, 0f), new Vector3(0.34f, 0.38f, 0.26f), 0f, height, mat);
                sb.Part(PrimitiveType.Capsule, new Vector3(0f, 0.9f, 0f), new Vector3(0.2f, 0.1f, 0.2f), 0f, height, mat);
                sb.Part(PrimitiveType.Capsule, new Vector3(-0.24f, 0.58f, 0f), new Vector3(0.1f, 0.2f, 0.1f), 0f, height, mat);
                sb.Part(PrimitiveType.Capsule, new Vector3(0.24f, 0.58f, 0f), new Vector3(0.1f, 0.2f, 0.1f), 0f, height, mat);
            }
            return sb;
        }

        /// <summary>Darts at the target (a foe's spot) and back.</summary>
        public void Strike(Vector3 target)
        {
            if (!gameObject.activeInHierarchy) return;
            StopAllCoroutines();
            StartCoroutine(Dart(target));
        }

        private IEnumerator Dart(Vector3 target)
        {
            striking = true;
            Vector3 to = target - home;
            to.y = 0f;
            // Two thirds of the way, but never more than two units: it strikes from its side of the stage.
            Vector3 reach = to * 0.66f;
            if (reach.magnitude > 2f) reach = reach.normalized * 2f;
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
            for (float t = 0f; t < StrikeLength; t += Time.deltaTime)
            {
                transform.position = home + reach * Mathf.Sin(t / StrikeLength * Mathf.PI);
                yield return null;
            }
            transform.position = home;
            striking = false;
        }

        // A slow sway while it waits its turn.
        private void Update()
        {
            if (striking) return;
            phase += Time.deltaTime;
            transform.position = home + Vector3.up * (0.03f * Mathf.Sin(phase * 2f));
        }

        // One part: at (x, up from the feet, z) and of a size in parts of the height, without a collider.
        private void Part(PrimitiveType type, Vector3 at, Vector3 size, float pitch, float height, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, false);
            go.transform.localPosition = at * height;
            go.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            go.transform.localScale = size * height;
            go.GetComponent<Renderer>().sharedMaterial = mat;
        }
    }
}
