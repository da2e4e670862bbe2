using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The catalog of character and creature models by key ("DragonQueen_1", "NPC_King_01",
    /// "DWF_Worker_A_red", ...). A model is the prefab Resources/Models/&lt;key&gt; with the animation clips stored in
    /// it. No model ships with the game, so Find finds nothing and every caller takes its placeholder path.
    /// </summary>
    public static class FoeModels
    {
        private const string Folder = "Models/";

        /// <summary>One model: its prefab and every clip that came with it (the callers pick them by name).</summary>
        public class Entry
        {
            public string key;
            public GameObject prefab;
            public AnimationClip[] idles;
        }

        /// <summary>The models looked up so far, by key.</summary>
        public class Catalog
        {
            private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

            /// <summary>The model with that key, or null when it does not ship.</summary>
            public Entry Find(string key)
            {
                if (string.IsNullOrEmpty(key)) return null;
                Entry entry;
                if (entries.TryGetValue(key, out entry)) return entry;
                var prefab = Resources.Load<GameObject>(Folder + key);
                // A missing model is remembered as null too, so it is looked for only once.
                entry = prefab == null ? null : new Entry
                {
                    key = key,
                    prefab = prefab,
                    idles = Resources.LoadAll<AnimationClip>(Folder + key),
                };
                entries[key] = entry;
                return entry;
            }
        }

        private static Catalog catalog;

        /// <summary>The catalog, made on first use.</summary>
        public static Catalog Get()
        {
            if (catalog == null) catalog = new Catalog();
            return catalog;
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
