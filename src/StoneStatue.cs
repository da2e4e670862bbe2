/*
 * Builds a creature figure from the first model entry that has a prefab, optionally freezes it and
 * repaints every material slot in a shared stone or bronze material, and can later bring it to
 * life. Make records each renderer's original materials before any repaint, and FinishWake puts
 * them back. Awaken runs a short shaking coroutine that ends in FinishWake, which also restarts
 * the model's idle pass and the roam behaviour. If the figure is inactive or gets re-enabled
 * mid-shake, the wake finishes at once without the dust effect.
 */
using System.Collections;
using UnityEngine;

namespace DragonWars
{
    // A creature figure shown as a statue: made of stone (or bronze) from the creature's own model, and able to
    // come to life once.
    public class StoneStatue : MonoBehaviour
    {
        private FoeModel fm;
        private Renderer[] rs;
        /// <summary>
        /// Original materials, one array per entry of rs at the same index, restored on waking.
        /// </summary>
        private Material[][] living;
        private bool stone;
        private static Material stoneMat;
        private static Material bronzeMat;
        /// <summary>
        /// Switched on only when the figure finishes waking.
        /// </summary>
        public Behaviour roam;
        /// <summary>
        /// True from Awaken until FinishWake, so OnEnable can tell an interrupted wake.
        /// </summary>
        private bool waking;

        private static Material Stone()
        {
            // Created lazily once and shared by every statue, so all stone figures use the same
            // material.
            if (stoneMat != null) return stoneMat;
            // Falls back to the legacy diffuse shader when Standard is not found.
            var m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            { color = new Color(0.58f, 0.59f, 0.57f) };
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.12f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return stoneMat = m;
        }

        public bool IsStone { get { return stone; } }

        // Pose the figure once and stop the idle pass, so the model holds still.
        public void Freeze()
        {
            if (fm != null) { fm.Pose(); fm.enabled = false; }
        }

        public static Material Bronze()
        {
            // Cached like the stone material, but more glossy and metallic.
            if (bronzeMat != null) return bronzeMat;
            var m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            { color = new Color(0.52f, 0.36f, 0.18f) };
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.55f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.75f);
            return bronzeMat = m;
        }

        // A statue repainted in a flat bronze.
        public static StoneStatue MakeBronze(Transform parent, Vector3 localPos, float yaw, string[] keys,
                                             Vector3 scale)
        {
            // Built as stone first, so the figure is frozen and can still be awakened, then
            // repainted bronze.
            var s = Make(parent, localPos, yaw, keys, scale, true);
            if (s == null) return null;
            for (int i = 0; i < s.rs.Length; i++)
            {
                // Matches the renderer's slot count so each submesh gets the bronze material.
                var m = new Material[s.living[i].Length];
                for (int k = 0; k < m.Length; k++) m[k] = Bronze();
                s.rs[i].sharedMaterials = m;
            }
            return s;
        }

        public static StoneStatue Make(Transform parent, Vector3 localPos, float yaw, string[] keys,
                                       Vector3 scale, bool asStone)
        {
            var fms = FoeModels.Get();
            if (fms == null) return null;
            FoeModels.Entry e = null;
            // Tries keys in order; an entry without a prefab counts as not found, and if none
            // match the call returns null.
            foreach (var k in keys) { e = fms.Find(k); if (e != null && e.prefab != null) break; e = null; }
            if (e == null) return null;
            var go = Object.Instantiate(e.prefab);
            go.name = "Stone figure";
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = scale;
            FoeModels.FixShaders(go, e);
            var s = go.AddComponent<StoneStatue>();
            s.rs = go.GetComponentsInChildren<Renderer>(true);
            s.living = new Material[s.rs.Length][];
            // Captured before FoeModel.Attach and before any repaint, so these are the living
            // materials.
            for (int i = 0; i < s.rs.Length; i++) s.living[i] = s.rs[i].sharedMaterials;
            s.fm = FoeModel.Attach(go, e, Random.value * 2f);
            if (asStone)
            {
                s.fm.Pose(); s.fm.enabled = false;   // frozen: hold this pose, don't animate idle
                s.stone = true;
                for (int i = 0; i < s.rs.Length; i++)
                {
                    var m = new Material[s.living[i].Length];
                    for (int k = 0; k < m.Length; k++) m[k] = Stone();
                    s.rs[i].sharedMaterials = m;
                }
            }
            return s;
        }

        public FoeModel Model { get { return fm; } }

        // Come to life once: queue the stir, swap to the living textures, hand back to the idle pass.
        public void Awaken(float delay = 0f)
        {
            if (!stone) return;
            stone = false;
            waking = true;
            // Coroutines cannot start on an inactive object, so the wake is resolved immediately
            // instead.
            if (gameObject.activeInHierarchy) StartCoroutine(Wake(delay));
            else FinishWake(false);
        }

        // A figure re-enabled mid-stir must not stay asleep: resolve it at once.
        private void OnEnable()
        {
            // Disabling the object stopped the coroutine with waking still true; this completes it
            // without dust.
            if (waking) { StopAllCoroutines(); FinishWake(false); }
        }

        private IEnumerator Wake(float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            var basePos = transform.localPosition;
            var baseRot = transform.localRotation;
            float t = 0f;
            // Lasts about 1.3 seconds; at t = 0.65, f = 0.5, giving positional jitter up to 0.0096
            // and yaw jitter up to ±2.5 degrees.
            while (t < 1.3f)
            {
                t += Time.deltaTime;
                float f = Mathf.Clamp01(t / 1.3f);
                transform.localPosition = basePos + Random.insideUnitSphere * 0.012f * (0.3f + f);
                transform.localRotation = baseRot * Quaternion.Euler(0f, Random.Range(-1f, 1f) * (1f + 3f * f), 0f);
                yield return null;
            }
            // Restores the pose the shake started from so jitter leaves no drift.
            transform.localPosition = basePos;
            transform.localRotation = baseRot;
            FinishWake(true);
        }

        private void FinishWake(bool dust)
        {
            waking = false;
            for (int i = 0; i < rs.Length; i++)
                if (rs[i] != null) rs[i].sharedMaterials = living[i];
            if (dust && Camera.main != null)
                Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", transform.position + Vector3.up * 0.9f,
                          Camera.main, 0.7f, 4f);
            if (fm != null) { fm.enabled = true; fm.Idle(); }
            if (roam != null) roam.enabled = true;
        }
    }
}
