using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Visual effects: effect prefabs by their path under Resources/ETFX (the pack the portals load from
    /// directly), and blood. An effect whose prefab does not ship is skipped: Spawn returns null, which the
    /// callers allow. Blood needs no prefab; it is a spray of particles made here.
    /// </summary>
    public static class Vfx
    {
        private const string PackRoot = "ETFX/";
        // An effect asked for without a life is removed after this many seconds.
        private const float DefaultLife = 3f;

        // Each prefab is looked up once; a missing one is remembered as null.
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static Material bloodMaterial;

        /// <summary>
        /// Spawns the effect at pos, turned to face the camera and scaled, and removes it after life seconds.
        /// Null when the prefab does not ship.
        /// </summary>
        public static GameObject Spawn(string prefab, Vector3 pos, Camera cam, float scale, float life = DefaultLife)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            GameObject source;
            if (!prefabs.TryGetValue(prefab, out source))
            {
                source = Resources.Load<GameObject>(PackRoot + prefab);
                prefabs[prefab] = source;
            }
            if (source == null) return null;
            GameObject go = Object.Instantiate(source);
            go.transform.position = pos;
            Face(go.transform, cam);
            go.transform.localScale = source.transform.localScale * scale;
            Object.Destroy(go, life);
            return go;
        }

        /// <summary>
        /// A short spray of blood at pos, toward the camera, sized by scale (0.2 for a hurt hero's card,
        /// 0.4 for a cut foe).
        /// </summary>
        public static GameObject SpawnBlood(Vector3 pos, Camera cam, float scale)
        {
            var go = new GameObject("Blood");
            go.transform.position = pos;
            Face(go.transform, cam);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A new particle system plays at once, and its duration can only be set while it is stopped.
            ps.Stop();
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * scale * 4f, 4f * scale * 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * scale * 2.5f, 0.16f * scale * 2.5f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.2f);
            // World space, so the drops fall as they would and do not follow a moving camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.02f, 0.02f, 1f), new Color(0.85f, 0.05f, 0.05f, 1f));
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt(20f + 60f * Mathf.Clamp01(scale))) });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 45f;
            shape.radius = 0.1f * scale;
            if (bloodMaterial == null) bloodMaterial = new Material(Shader.Find("Sprites/Default"));
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = bloodMaterial;
            ps.Play();
            // The last drop is gone 0.3 + 0.9 s after the burst.
            Object.Destroy(go, 2f);
            return go;
        }

        // Effects are made to be seen from their front: turned toward the camera, level.
        private static void Face(Transform t, Camera cam)
        {
            if (cam == null) return;
            Vector3 toCam = cam.transform.position - t.position;
            toCam.y = 0f;
            if (toCam.sqrMagnitude > 0.0001f) t.rotation = Quaternion.LookRotation(toCam);
        }
    }
}
