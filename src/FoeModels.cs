using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The catalog of character and creature models by key ("DragonQueen_1", "NPC_King_01",
    /// "DWF_Worker_A_red", ...). A model is the prefab Resources/Models/&lt;key&gt; with the animation clips stored in
    /// it. When no model ships for a key (and none ships with the game), the catalog hands out a blank one instead:
    /// a plain body of primitives in the shape the key or the foe names, with no clips.
    /// </summary>
    public static class FoeModels
    {
        private const string Folder = "Models/";
        // A man's height; the callers fit most models to their own heights, but some stand them as they are.
        private const float ManHeight = 1.8f;

        /// <summary>One model: its prefab and every clip that came with it (the callers pick them by name).</summary>
        public class Entry
        {
            public string key;
            public GameObject prefab;
            public AnimationClip[] clips;
            /// <summary>True for a blank model, made because no model ships for the key.</summary>
            public bool placeholder;
        }

        /// <summary>The models looked up so far, by key.</summary>
        public class Catalog
        {
            private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
            // The parent of the blank models' templates: inactive, so the templates neither show nor turn up
            // among the scene's objects, while their clones (active themselves) are live wherever the callers
            // put them; and far below the world besides.
            private Transform park;

            /// <summary>The model with that key; when none ships, a blank one shaped by what the key names.</summary>
            public Entry Find(string key)
            {
                return Find(key, null);
            }

            /// <summary>
            /// The model with that key for a kind of foe; when none ships, a blank one in the kind's shape, colour
            /// and size, with glowing eyes. Null only for an empty key.
            /// </summary>
            public Entry Find(string key, MonsterType look)
            {
                if (string.IsNullOrEmpty(key)) return null;
                Entry entry;
                // A template destroyed with everything else is made again.
                if (entries.TryGetValue(key, out entry) && entry.prefab != null) return entry;
                var prefab = Resources.Load<GameObject>(Folder + key);
                if (prefab != null)
                    entry = new Entry
                    {
                        key = key,
                        prefab = prefab,
                        clips = Resources.LoadAll<AnimationClip>(Folder + key),
                    };
                else
                    entry = new Entry
                    {
                        key = key,
                        prefab = look != null ? Blank(key, look.shape, ManHeight * look.size, look.color, true)
                            : Blank(key, ShapeOf(key), HeightOf(key), ColourOf(key), false),
                        clips = new AnimationClip[0],
                        placeholder = true,
                    };
                entries[key] = entry;
                return entry;
            }

            // A blank model's template: the root, standing on its feet and facing +z, and under it the body as
            // the model's rig (the child FoeModel turns), holding the parts.
            private GameObject Blank(string key, int shape, float height, Color colour, bool eyes)
            {
                if (park == null)
                {
                    var parkObject = new GameObject("Blank models");
                    parkObject.SetActive(false);
                    parkObject.transform.position = Vector3.down * 10000f;
                    park = parkObject.transform;
                }
                var go = new GameObject(key);
                go.transform.SetParent(park, false);
                var rig = new GameObject("Body").transform;
                rig.SetParent(go.transform, false);
                colour.a = 1f;
                var skin = new Material(Shader.Find("Standard")) { color = colour };
                var glow = eyes ? new Material(Shader.Find("Standard")) { color = new Color(1f, 0.85f, 0.25f) } : null;
                BuildBody(rig, shape, Mathf.Max(0.2f, height), skin, glow, key.Length);
                return go;
            }
        }

        private static Catalog catalog;

        /// <summary>The catalog, made on first use.</summary>
        public static Catalog Get()
        {
            if (catalog == null) catalog = new Catalog();
            return catalog;
        }

        // The shape a key names: its trees and dragons, its robed mages, priests and druids; else a figure.
        private static int ShapeOf(string key)
        {
            string k = key.ToLowerInvariant();
            if (k.Contains("tree")) return MonsterType.Tree;
            if (k.Contains("dragon")) return MonsterType.Winged;
            if (k.Contains("mage") || k.Contains("priest") || k.Contains("druid")) return MonsterType.Robed;
            return MonsterType.Figure;
        }

        // Dragons and trees stand taller than a man, dwarves ("DWF_") shorter.
        private static float HeightOf(string key)
        {
            string k = key.ToLowerInvariant();
            if (k.Contains("dragon")) return ManHeight * 2.2f;
            if (k.Contains("tree")) return ManHeight * 2f;
            if (k.StartsWith("dwf_")) return ManHeight * 0.75f;
            return ManHeight;
        }

        // The colour a key ends in ("WK_Spearman_A_blue", "Dragon_Usurper_Green"), else a plain grey-brown.
        private static Color ColourOf(string key)
        {
            string k = key.ToLowerInvariant();
            string last = k.Substring(k.LastIndexOf('_') + 1);
            switch (last)
            {
                case "red": return new Color(0.6f, 0.2f, 0.15f);
                case "blue": return new Color(0.25f, 0.35f, 0.6f);
                case "green": return new Color(0.3f, 0.5f, 0.25f);
                case "purple": return new Color(0.45f, 0.25f, 0.5f);
                case "black": return new Color(0.15f, 0.15f, 0.17f);
                case "white": return new Color(0.85f, 0.85f, 0.8f);
                case "brown": return new Color(0.45f, 0.3f, 0.18f);
                case "tan": return new Color(0.7f, 0.58f, 0.4f);
                default: return new Color(0.5f, 0.45f, 0.4f);
            }
        }

        /// <summary>
        /// Builds a blank body of primitives under parent, standing on the parent's origin and facing +z: a beast,
        /// a figure, a swarm, a robed figure, a winged dragon or a tree (MonsterType's shapes), height tall. Every
        /// part is a capsule or a cube without a collider, since the fight hides spheres and cylinders that stand
        /// between the camera and a foe. With an eye material the eyes glow, last. seed varies a swarm's cloud.
        /// </summary>
        public static void BuildBody(Transform parent, int shape, float height, Material skin, Material eyes, int seed)
        {
            // Parts are placed in parts of the height: x across, f up from the feet, z forward.
            float eyeX = 0.05f, eyeUp = 0.92f, eyeZ = 0.095f;
            switch (shape)
            {
                case MonsterType.Beast:
                case MonsterType.Winged:
                    // On four legs, the barrel lying forward; a dragon adds a long neck and wings.
                    bool dragon = shape == MonsterType.Winged;
                    Part(parent, height, PrimitiveType.Capsule, 0f, 0.5f, 0f, 0.5f, 0.4f, 0.5f, 90f, skin);
                    for (int i = 0; i < 4; i++)
                        Part(parent, height, PrimitiveType.Capsule, i % 2 == 0 ? -0.17f : 0.17f, 0.2f, i < 2 ? 0.25f : -0.25f, 0.14f, 0.2f, 0.14f, 0f, skin);
                    if (dragon)
                    {
                        Part(parent, height, PrimitiveType.Capsule, 0f, 0.72f, 0.38f, 0.14f, 0.22f, 0.14f, 40f, skin);
                        Part(parent, height, PrimitiveType.Cube, -0.45f, 0.75f, -0.05f, 0.6f, 0.4f, 0.02f, 0f, skin).localRotation = Quaternion.Euler(0f, 15f, 30f);
                        Part(parent, height, PrimitiveType.Cube, 0.45f, 0.75f, -0.05f, 0.6f, 0.4f, 0.02f, 0f, skin).localRotation = Quaternion.Euler(0f, -15f, -30f);
                    }
                    Part(parent, height, PrimitiveType.Capsule, 0f, dragon ? 0.88f : 0.72f, dragon ? 0.55f : 0.45f, 0.26f, 0.15f, 0.3f, 0f, skin);
                    eyeX = 0.07f; eyeUp = dragon ? 0.92f : 0.76f; eyeZ = dragon ? 0.7f : 0.6f;
                    break;
                case MonsterType.Swarm:
                    // Many small bodies in a loose cloud.
                    var rng = new System.Random(seed);
                    for (int i = 0; i < 14; i++)
                        Part(parent, height, PrimitiveType.Capsule, (float)rng.NextDouble() * 0.8f - 0.4f, 0.15f + (float)rng.NextDouble() * 0.7f,
                            (float)rng.NextDouble() * 0.4f - 0.2f, 0.1f, 0.06f, 0.1f, 90f, skin);
                    eyeX = 0.04f; eyeUp = 0.6f; eyeZ = 0.25f;
                    break;
                case MonsterType.Robed:
                    // A long robe to the floor, sleeves, and a hooded head.
                    Part(parent, height, PrimitiveType.Capsule, 0f, 0.34f, 0f, 0.44f, 0.34f, 0.36f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, 0f, 0.64f, 0f, 0.34f, 0.2f, 0.26f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, -0.22f, 0.6f, 0.04f, 0.11f, 0.2f, 0.11f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, 0.22f, 0.6f, 0.04f, 0.11f, 0.2f, 0.11f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, 0f, 0.89f, 0f, 0.22f, 0.11f, 0.22f, 0f, skin);
                    eyeZ = 0.105f; eyeUp = 0.89f;
                    break;
                case MonsterType.Tree:
                    // A trunk, two limbs and a broad crown; its eyes are knots in the bark.
                    Part(parent, height, PrimitiveType.Cube, 0f, 0.35f, 0f, 0.22f, 0.7f, 0.22f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, -0.22f, 0.6f, 0f, 0.08f, 0.22f, 0.08f, 0f, skin).localRotation = Quaternion.Euler(0f, 0f, 50f);
                    Part(parent, height, PrimitiveType.Capsule, 0.22f, 0.6f, 0f, 0.08f, 0.22f, 0.08f, 0f, skin).localRotation = Quaternion.Euler(0f, 0f, -50f);
                    Part(parent, height, PrimitiveType.Capsule, 0f, 0.82f, 0f, 0.7f, 0.18f, 0.5f, 0f, skin);
                    eyeX = 0.05f; eyeUp = 0.55f; eyeZ = 0.115f;
                    break;
                default:
                    // A figure on two legs.
                    Part(parent, height, PrimitiveType.Capsule, -0.1f, 0.22f, 0f, 0.16f, 0.22f, 0.16f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, 0.1f, 0.22f, 0f, 0.16f, 0.22f, 0.16f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, 0f, 0.62f, 0f, 0.36f, 0.22f, 0.26f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, -0.25f, 0.6f, 0.02f, 0.1f, 0.2f, 0.1f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, 0.25f, 0.6f, 0.02f, 0.1f, 0.2f, 0.1f, 0f, skin);
                    Part(parent, height, PrimitiveType.Capsule, 0f, 0.9f, 0f, 0.2f, 0.1f, 0.2f, 0f, skin);
                    break;
            }
            if (eyes == null) return;
            Part(parent, height, PrimitiveType.Cube, -eyeX, eyeUp, eyeZ, 0.04f, 0.04f, 0.02f, 0f, eyes);
            Part(parent, height, PrimitiveType.Cube, eyeX, eyeUp, eyeZ, 0.04f, 0.04f, 0.02f, 0f, eyes);
        }

        // One part of a body: x, f (up from the feet) and z place it, sx..sz size it, all in parts of the height h;
        // pitch tips it about x. The collider goes at once, so a template cloned this frame has none.
        private static Transform Part(Transform parent, float h, PrimitiveType type, float x, float f, float z, float sx, float sy, float sz,
            float pitch, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = "Part";
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x * h, f * h, z * h);
            go.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            go.transform.localScale = new Vector3(sx * h, sy * h, sz * h);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// Gives a model made for another render pipeline materials this one can draw: every material whose
        /// shader is missing or unsupported is replaced by a Standard one with the same colour and texture.
        /// </summary>
        public static void FixShaders(GameObject go, Entry e)
        {
            if (go == null) return;
            Shader standard = Shader.Find("Standard");
            if (standard == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || (m.shader != null && m.shader.isSupported)) continue;
                    var fixedMat = new Material(standard);
                    if (m.HasProperty("_Color")) fixedMat.color = m.color;
                    if (m.HasProperty("_MainTex")) fixedMat.mainTexture = m.mainTexture;
                    mats[i] = fixedMat;
                    changed = true;
                }
                if (changed) r.sharedMaterials = mats;
            }
        }
    }
}
