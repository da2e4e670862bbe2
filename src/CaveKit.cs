using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The cave kit: rock pieces that dress caverns and lairs (stalactites, spikes, pillars,
    /// skulls, boulders), a few variants of each. No kit ships, so the pieces are built from
    /// primitives the first time a kind is asked for, and kept on a hidden shelf as the
    /// originals that callers copy with Instantiate. Each piece stands on its foot at y = 0.
    /// </summary>
    public class CaveKit
    {
        /// <summary>One kit piece: the original to copy, and its size and the centre of its bounds.</summary>
        public class Piece
        {
            public GameObject prefab;
            public Vector3 size;
            public Vector3 center;
        }

        private static CaveKit kit;
        private readonly Dictionary<string, Piece[]> pieces = new Dictionary<string, Piece[]>();
        private readonly Transform shelf;

        private CaveKit()
        {
            // The shelf is inactive, so the originals never show; copies are made active.
            shelf = new GameObject("Cave kit").transform;
            shelf.gameObject.SetActive(false);
        }

        /// <summary>The kit, made on first use (and again if its shelf was destroyed).</summary>
        public static CaveKit Get()
        {
            if (kit == null || kit.shelf == null) kit = new CaveKit();
            return kit;
        }

        /// <summary>A piece of the kind, the variant picked by hash, so one hash always gets one piece.</summary>
        public Piece Pick(string kind, int hash)
        {
            kind = kind ?? "rock";
            if (!pieces.TryGetValue(kind, out Piece[] set))
            {
                set = new Piece[3];
                for (int i = 0; i < set.Length; i++) set[i] = Make(kind, i);
                pieces[kind] = set;
            }
            return set[Mathf.Abs(hash) % set.Length];
        }

        // Builds variant v of a kind on the shelf.
        private Piece Make(string kind, int v)
        {
            var rng = new System.Random(kind.GetHashCode() * 31 + v);
            var root = new GameObject(kind + " " + v).transform;
            root.SetParent(shelf, false);
            float r = 0.85f + (float)rng.NextDouble() * 0.3f;
            switch (kind)
            {
                case "skull":
                case "skullgold":
                {
                    Material bone = kind == "skull" ? Scenery.Lit(new Color(0.82f, 0.78f, 0.66f), 0.15f) : Scenery.Lit(new Color(0.9f, 0.7f, 0.22f), 0.8f);
                    Material hollow = Scenery.Lit(new Color(0.05f, 0.04f, 0.03f), 0f);
                    Scenery.Part(root, "Cranium", PrimitiveType.Sphere, new Vector3(0f, 0.13f, 0f), new Vector3(0.22f, 0.2f, 0.26f) * r, bone);
                    Scenery.Part(root, "Jaw", PrimitiveType.Cube, new Vector3(0f, 0.04f, 0.06f) * r, new Vector3(0.14f, 0.08f, 0.12f) * r, bone);
                    foreach (float side in new[] { -0.05f, 0.05f })
                        Scenery.Part(root, "Socket", PrimitiveType.Sphere, new Vector3(side, 0.13f, 0.11f) * r, Vector3.one * 0.05f * r, hollow);
                    return Done(root, new Vector3(0.22f, 0.23f, 0.28f) * r, new Vector3(0f, 0.115f, 0.01f) * r);
                }
                case "tite":
                case "spike":
                {
                    // A tapering cone of three drums, foot at y = 0, point at y = 1.
                    Material rock = kind == "tite" ? Scenery.Lit(new Color(0.44f, 0.38f, 0.34f), 0.35f) : Scenery.Lit(new Color(0.5f, 0.45f, 0.4f), 0.2f);
                    float lean = ((float)rng.NextDouble() - 0.5f) * 0.08f;
                    for (int i = 0; i < 3; i++)
                    {
                        float w = (0.5f - i * 0.15f) * r;
                        Scenery.Part(root, "Drum", PrimitiveType.Cylinder, new Vector3(lean * i, 0.18f + i * 0.32f, 0f), new Vector3(w, 0.18f, w), rock);
                    }
                    Scenery.Part(root, "Point", PrimitiveType.Sphere, new Vector3(lean * 3f, 0.92f, 0f), new Vector3(0.1f, 0.16f, 0.1f) * r, rock);
                    return Done(root, new Vector3(0.5f * r, 1f, 0.5f * r), new Vector3(0f, 0.5f, 0f));
                }
                case "pillar":
                {
                    // A column of rock from floor to roof, thickest at its ends.
                    Material rock = Scenery.Lit(new Color(0.46f, 0.41f, 0.37f), 0.25f);
                    Scenery.Part(root, "Shaft", PrimitiveType.Cylinder, new Vector3(0f, 0.5f, 0f), new Vector3(0.6f * r, 0.5f, 0.6f * r), rock);
                    Scenery.Part(root, "Foot", PrimitiveType.Sphere, new Vector3(0f, 0.08f, 0f), new Vector3(1f * r, 0.16f, 1f * r), rock);
                    Scenery.Part(root, "Head", PrimitiveType.Sphere, new Vector3(0f, 0.92f, 0f), new Vector3(0.9f * r, 0.16f, 0.9f * r), rock);
                    return Done(root, new Vector3(r, 1f, r), new Vector3(0f, 0.5f, 0f));
                }
                default:
                {
                    // A boulder.
                    Material rock = Scenery.Lit(new Color(0.45f, 0.42f, 0.38f), 0.1f);
                    Scenery.Part(root, "Boulder", PrimitiveType.Sphere, new Vector3(0f, 0.35f, 0f), new Vector3(1f, 0.7f, 0.85f) * r, rock)
                        .transform.localRotation = Quaternion.Euler(0f, rng.Next(360), 0f);
                    return Done(root, new Vector3(r, 0.7f * r, r), new Vector3(0f, 0.35f * r, 0f));
                }
            }
        }

        private static Piece Done(Transform root, Vector3 size, Vector3 center)
        {
            return new Piece { prefab = root.gameObject, size = size, center = center };
        }
    }
}
