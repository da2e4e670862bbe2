using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// A foe on the fight's stage: its body stands at its home spot facing the camera, breathes while it waits,
    /// lunges when it strikes, flashes when it is hit, and falls and sinks away when it dies; a rank of foes
    /// can also walk in to their spots from afar. The body is the foe's model (Foe3D: the one that ships, else a
    /// blank one in its kind's shape), or, when none can be had or measured, a blank figure of primitives in the
    /// foe's colour and in its kind's body shape.
    /// </summary>
    public class FoeActor : MonoBehaviour
    {
        private const float LungeLength = 0.5f;
        private const float FlashLength = 0.25f;
        private const float FallLength = 0.9f;
        private const float SinkLength = 0.8f;

        /// <summary>The foe this body stands for.</summary>
        public Monster foe;

        /// <summary>While set, a walk-in keeps the feet on this ground: the ground's height under a world point.</summary>
        public Func<Vector3, float> walkGround;

        /// <summary>The body's home spot: the middle of the body when it stands there (its feet are half its height lower).</summary>
        public Vector3 Home { get; private set; }

        /// <summary>True while walking in to the home spot.</summary>
        public bool Walking { get; private set; }

        private Camera cam;
        private float height;
        // The child that carries the body, so that the body can lean, fall and breathe about its feet while
        // the actor itself stays on its spot.
        private Transform body;
        private FoeModel model;
        private readonly List<Material> mats = new List<Material>();
        private readonly List<Color> matColors = new List<Color>();
        private float phase;
        private float lungeT = -1f;
        private float flashT;
        private float deathT = -1f;
        private Vector3 walkFrom;
        private float walkSeconds;
        private float walkRise;
        private float walkT;

        /// <summary>
        /// A foe's body at pos (the middle of a body of the given height, so its feet rest half the height
        /// lower), facing the camera.
        /// </summary>
        public static FoeActor Create(Monster m, Vector3 pos, Camera cam, float height)
        {
            var go = new GameObject("Foe " + (m != null && m.type != null ? m.type.name : ""));
            go.transform.position = pos;
            FoeActor actor = go.AddComponent<FoeActor>();
            actor.foe = m;
            actor.cam = cam;
            actor.Home = pos;
            actor.height = Mathf.Max(0.2f, height);
            actor.phase = UnityEngine.Random.value * 10f;
            actor.body = new GameObject("Body").transform;
            actor.body.SetParent(go.transform, false);
            actor.TurnToCamera(1f);
            float scale = 1f;
            FoeModels.Entry e = m != null ? Foe3D.ModelFor(m.type, out scale) : null;
            if (e == null || e.prefab == null || !actor.BuildModel(e, scale)) actor.BuildFigure();
            actor.Apply();
            return actor;
        }

        /// <summary>The world height of the lowest vertex under go (skinned meshes in their current pose when skinned is set), or fallback when it has none.</summary>
        public static float LowestVertexY(GameObject go, float fallback, bool skinned)
        {
            if (go == null) return fallback;
            bool any = false;
            float low = float.MaxValue;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                foreach (Vector3 v in mf.sharedMesh.vertices)
                {
                    low = Mathf.Min(low, mf.transform.TransformPoint(v).y);
                    any = true;
                }
            }
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (smr.sharedMesh == null) continue;
                // The shared mesh is the bind pose; a baked copy is the pose the body shows now.
                Mesh mesh = smr.sharedMesh;
                if (skinned)
                {
                    mesh = new Mesh();
                    smr.BakeMesh(mesh, false);
                }
                foreach (Vector3 v in mesh.vertices)
                {
                    low = Mathf.Min(low, smr.transform.TransformPoint(v).y);
                    any = true;
                }
                if (skinned) Destroy(mesh);
            }
            return any ? low : fallback;
        }

        /// <summary>How far the soles stand above the floor of the home spot (0 when the feet rest on it).</summary>
        public float SoleHeight()
        {
            float floor = Home.y - height * 0.5f;
            return LowestVertexY(body.gameObject, floor, true) - floor;
        }

        /// <summary>A line for the floor log: where the body stands against its floor.</summary>
        public string DebugFloor()
        {
            return "home y " + Home.y.ToString("0.00") + ", at y " + transform.position.y.ToString("0.00")
                + ", height " + height.ToString("0.00") + ", soles " + SoleHeight().ToString("0.00")
                + (model != null ? ", model" : ", figure");
        }

        /// <summary>
        /// Walks in: the body starts offset away from its home spot and walks there over the given seconds,
        /// coming down from rise above the ground over the first half of the way (out of a pillar of light).
        /// </summary>
        public void WalkIn(Vector3 offset, float seconds, float rise)
        {
            if (deathT >= 0f) return;
            walkFrom = Home + offset;
            walkSeconds = Mathf.Max(0.05f, seconds);
            walkRise = rise;
            walkT = 0f;
            Walking = true;
            if (model != null) model.SetWalking(true);
            Apply();
        }

        /// <summary>A lunge toward the camera and back, as the foe strikes or casts.</summary>
        public void Lunge()
        {
            if (deathT >= 0f) return;
            lungeT = 0f;
            if (model != null) model.Attack();
        }

        /// <summary>A white flash and a flinch, as the foe is hit.</summary>
        public void Flash()
        {
            if (deathT >= 0f) return;
            flashT = FlashLength;
            if (model != null) model.Hit();
        }

        /// <summary>The foe falls back, sinks into the floor and is gone.</summary>
        public void Die()
        {
            if (deathT >= 0f) return;
            deathT = 0f;
            lungeT = -1f;
            flashT = 0f;
            Walking = false;
            if (model != null) model.Die();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (Walking)
            {
                walkT += dt;
                if (walkT >= walkSeconds)
                {
                    Walking = false;
                    // The walk ends on the ground it walked, which becomes the home spot's floor.
                    if (walkGround != null) Home = new Vector3(Home.x, walkGround(Home) + height * 0.5f, Home.z);
                    if (model != null) model.SetWalking(false);
                }
            }
            if (lungeT >= 0f)
            {
                lungeT += dt;
                if (lungeT >= LungeLength) lungeT = -1f;
            }
            if (flashT > 0f) flashT = Mathf.Max(0f, flashT - dt);
            if (deathT >= 0f)
            {
                deathT += dt;
                if (deathT >= FallLength + SinkLength)
                {
                    gameObject.SetActive(false);
                    return;
                }
            }
            phase += dt;
            TurnToCamera(dt * 4f);
            Apply();
        }

        // Places the actor and its body for this moment of its motions.
        private void Apply()
        {
            Vector3 toCam = Facing();
            Vector3 pos = Home;
            float lean = 0f, breathe = 1f + 0.025f * Mathf.Sin(phase * 1.8f);
            if (Walking)
            {
                float k = Mathf.Clamp01(walkT / walkSeconds);
                pos = Vector3.Lerp(walkFrom, Home, k);
                float ground = walkGround != null ? walkGround(pos) : Mathf.Lerp(walkFrom.y, Home.y, k) - height * 0.5f;
                float descent = walkRise * (1f - Mathf.SmoothStep(0f, 1f, k * 2f));
                float step = Mathf.Abs(Mathf.Sin(walkT * Mathf.PI * 2.2f)) * 0.05f * height;
                pos.y = ground + height * 0.5f + descent + step;
                lean = 6f;
            }
            if (lungeT >= 0f)
            {
                float k = Mathf.Sin(Mathf.Clamp01(lungeT / LungeLength) * Mathf.PI);
                pos += toCam * k * Mathf.Clamp(0.35f * height, 0.3f, 1.2f);
                lean += 18f * k;
            }
            if (flashT > 0f) lean -= 10f * Mathf.Sin(flashT / FlashLength * Mathf.PI);
            float fall = 0f, sink = 0f;
            if (deathT >= 0f)
            {
                fall = Mathf.SmoothStep(0f, 1f, deathT / FallLength);
                sink = Mathf.Clamp01((deathT - FallLength) / SinkLength);
                lean = -85f * fall;
                breathe = 1f;
            }
            transform.position = pos + Vector3.down * sink * height * 0.6f;
            // The body turns and breathes about its feet, half the height below the actor's middle.
            Vector3 feet = new Vector3(0f, -height * 0.5f, 0f);
            Quaternion turn = Quaternion.Euler(lean, 0f, 0f);
            body.localRotation = turn;
            body.localScale = new Vector3(1f, breathe, 1f);
            body.localPosition = feet - turn * (feet * breathe);
            float white = flashT / FlashLength;
            for (int i = 0; i < mats.Count; i++)
                if (mats[i] != null) mats[i].color = Color.Lerp(matColors[i], Color.white, white);
        }

        // The way the body faces: toward the camera, or along its walk while walking in.
        private Vector3 Facing()
        {
            Vector3 d = cam != null ? cam.transform.position - transform.position : -transform.forward;
            if (Walking) d = Home - walkFrom;
            d.y = 0f;
            return d.sqrMagnitude > 0.0001f ? d.normalized : transform.forward;
        }

        private void TurnToCamera(float k)
        {
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Facing()), Mathf.Clamp01(k));
        }

        // The foe's model, fitted to its height with its feet on the floor. False when it cannot be measured.
        private bool BuildModel(FoeModels.Entry e, float scale)
        {
            GameObject go = Instantiate(e.prefab, body);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            FoeModels.FixShaders(go, e);
            model = FoeModel.Attach(go, e, UnityEngine.Random.value * 3f);
            // Posed before measuring, so the fitted height is that of the pose shown.
            if (model != null) model.Pose();
            bool any = false;
            Bounds b = default(Bounds);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any || b.size.y < 0.01f)
            {
                Destroy(go);
                model = null;
                return false;
            }
            go.transform.localScale = Vector3.one * (height * scale / b.size.y);
            float low = LowestVertexY(go, b.min.y, false);
            go.transform.position += Vector3.up * (Home.y - height * 0.5f - low);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                foreach (Material mat in r.materials)
                    if (mat.HasProperty("_Color")) { mats.Add(mat); matColors.Add(mat.color); }
            if (model != null) model.Idle();
            return true;
        }

        // The blank figure, in the body shape of its kind (MonsterType) and its colour, for a foe that has no model
        // at all. The body's origin is the actor's middle, so the figure stands half the height below it.
        private void BuildFigure()
        {
            Color skin = foe != null && foe.type != null ? foe.type.color : new Color(0.5f, 0.45f, 0.4f);
            skin.a = 1f;
            var flesh = new Material(Shader.Find("Standard")) { color = skin };
            var glow = new Material(Shader.Find("Standard")) { color = new Color(1f, 0.85f, 0.25f) };
            mats.Add(flesh);
            matColors.Add(skin);
            int shape = foe != null && foe.type != null ? foe.type.shape : MonsterType.Figure;
            var figure = new GameObject("Figure").transform;
            figure.SetParent(body, false);
            figure.localPosition = new Vector3(0f, -height * 0.5f, 0f);
            FoeModels.BuildBody(figure, shape, height, flesh, glow, foe != null && foe.type != null && foe.type.name != null ? foe.type.name.Length : 7);
        }
    }
}
