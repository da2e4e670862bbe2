using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Everything in a map that is not walls: its people, the things at its places (doors,
    /// shops, chests, signs, sights), markers on the ground, labels, landmarks, the town's
    /// sound and the sun. No models ship, so people and props are built from primitives in the
    /// colours of their role; where a caller asks for a named model that is missing, the answer
    /// is null and the caller falls back to a built figure.
    /// </summary>
    public static class Scenery
    {
        /// <summary>A figure's part in the world, which decides its clothes and manner.</summary>
        public enum Role
        {
            Peasant,
            Merchant,
            Guard,
            Priest,
            Thief,
            Spirit,
            King,
            Walker,
            RitualMan
        }

        /// <summary>The roof height of the map being dressed (1000 outdoors), which tall props keep under.</summary>
        public static float CeilingY = 1000f;
        /// <summary>Set when the Brood Queen is dead, so her hive is built dark.</summary>
        public static bool HiveDim;
        /// <summary>The ailing dragon of the vaults beneath Lansk, removed once it is healed.</summary>
        public static GameObject LanskDragonObj;
        /// <summary>The map being dressed.</summary>
        public static int MapId;
        /// <summary>Where the party's eye is, updated every frame; folk turn to it and sounds fade with it.</summary>
        public static Vector3 PartyPos;
        /// <summary>On the final battle map every door is built as a portal.</summary>
        public static bool PortalDoors;
        /// <summary>While the party is not exploring (a fight, a script, the title), folk and streets keep quiet.</summary>
        public static bool Quiet;
        /// <summary>The lean of a seated skeleton's hips and spine (the sign picks the way), for the gibbet.</summary>
        public static float SeatHip = 1f;
        public static float SeatSpine = 1f;
        /// <summary>The iron grate across the stairs in Lansk; shown or hidden as the way opens.</summary>
        public static GameObject StairGrate;

        private static readonly Dictionary<string, Material> litMaterials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Material> glowMaterials = new Dictionary<string, Material>();
        // Cells already holding a piece, so a second piece in the same cell stands aside.
        private static readonly HashSet<int> taken = new HashSet<int>();
        // The map the walkers walk on, and the level root they walk under.
        private static MapData streets;
        private static Transform streetsRoot;

        // ------------------------------------------------------------------ materials

        /// <summary>A plain lit material of this colour and gloss, shared by everything that asks for the same.</summary>
        public static Material Lit(Color c, float gloss)
        {
            string key = c.r.ToString("0.000") + c.g.ToString("0.000") + c.b.ToString("0.000") + c.a.ToString("0.000") + gloss.ToString("0.000");
            if (!litMaterials.TryGetValue(key, out Material m) || m == null)
                litMaterials[key] = m = LitUnique(c, gloss);
            return m;
        }

        /// <summary>A lit material of its own, for a caller that changes it afterwards.</summary>
        public static Material LitUnique(Color c, float gloss)
        {
            var m = new Material(Shader.Find("Standard")) { color = c };
            m.SetFloat("_Glossiness", gloss);
            return m;
        }

        // A material that shines in its own colour, for markers, flames and glows.
        private static Material Glow(Color c)
        {
            string key = c.r.ToString("0.000") + c.g.ToString("0.000") + c.b.ToString("0.000");
            if (!glowMaterials.TryGetValue(key, out Material m) || m == null)
            {
                m = LitUnique(c, 0.2f);
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c * 0.8f);
                glowMaterials[key] = m;
            }
            return m;
        }

        /// <summary>
        /// Cave rock for a map's caverns: stone painted in the map's own rock colour, brightened
        /// or darkened by tint, and glossier the wetter it is.
        /// </summary>
        public static Material CaveRockMaterial(int mapId, float tint, float wet)
        {
            Color rock = mapId == 102 ? new Color(0.45f, 0.33f, 0.28f)     // the red stone of Dragon Valley
                : mapId == 106 ? new Color(0.32f, 0.34f, 0.36f)               // wet tunnels
                : new Color(0.42f, 0.39f, 0.35f);
            Color c = rock * Mathf.Max(0.05f, tint);
            c.a = 1f;
            var m = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Flagstones(c, mapId), color = Color.white };
            m.SetFloat("_Glossiness", Mathf.Clamp01(0.05f + wet * 0.7f));
            return m;
        }

        // ------------------------------------------------------------------ state

        /// <summary>Forgets what the last map's pieces claimed, before a map's places are built afresh.</summary>
        public static void ResetClear()
        {
            taken.Clear();
            StairGrate = null;
            LanskDragonObj = null;
            PortalDoors = false;
        }

        /// <summary>Folk within radius of a fight run from it, until Calm.</summary>
        public static void Panic(Vector3 from, float radius)
        {
            foreach (Folk f in Object.FindObjectsOfType<Folk>())
                if (!f.chained && (f.transform.position - from).sqrMagnitude < radius * radius) f.Flee(from);
        }

        /// <summary>The fight is over: every folk that fled walks back to its place.</summary>
        public static void Calm()
        {
            foreach (Folk f in Object.FindObjectsOfType<Folk>()) f.Settle();
        }

        // ------------------------------------------------------------------ people

        /// <summary>
        /// A figure of the given role standing at a point under root, facing yaw. The seed varies
        /// build and colours; the job (words such as "wizard", "healer", "barkeep") dresses it
        /// for its trade. The root object carries a Folk; its body is under a child "Model".
        /// Walkers also get a Walker and wander the streets.
        /// </summary>
        public static GameObject Person(Transform root, Vector3 at, float yaw, int seed, Role role, string job)
        {
            var rng = new System.Random(seed * 7919 + (int)role * 131);
            string trade = (job ?? "").ToLowerInvariant();
            var go = new GameObject("Folk " + role + " " + (trade.Length > 0 ? trade.Split(' ')[0] : "figure"));
            go.transform.SetParent(root, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            Transform model = new GameObject("Model").transform;
            model.SetParent(go.transform, false);
            float tall = 0.92f + (float)rng.NextDouble() * 0.14f;
            model.localScale = new Vector3(tall * (0.95f + (float)rng.NextDouble() * 0.12f), tall, tall);

            Material skin = Lit(Pick(rng, SkinTones), 0.15f);
            Material cloth = Lit(ClothFor(role, trade, rng), 0.1f);
            Material under = Lit(Pick(rng, Trousers), 0.08f);
            Material dark = Lit(new Color(0.12f, 0.1f, 0.09f), 0.1f);
            if (role == Role.Spirit)
            {
                skin = Glow(new Color(0.75f, 0.85f, 0.95f));
                cloth = Glow(new Color(0.6f, 0.72f, 0.85f));
                under = cloth;
            }
            bool robed = role == Role.Priest || role == Role.RitualMan || role == Role.Spirit || role == Role.King;

            Transform leftLeg = Limb(model, "Left leg", new Vector3(-0.11f, 0.85f, 0f), new Vector3(0.14f, 0.84f, 0.16f), robed ? cloth : under);
            Transform rightLeg = Limb(model, "Right leg", new Vector3(0.11f, 0.85f, 0f), new Vector3(0.14f, 0.84f, 0.16f), robed ? cloth : under);
            Part(model, "Torso", PrimitiveType.Cube, new Vector3(0f, 1.15f, 0f), new Vector3(0.42f, 0.62f, 0.24f), cloth);
            if (robed) Part(model, "Robe", PrimitiveType.Cylinder, new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0.38f), cloth);
            Transform leftArm = Limb(model, "Left arm", new Vector3(-0.27f, 1.42f, 0f), new Vector3(0.11f, 0.62f, 0.12f), cloth);
            Transform rightArm = Limb(model, "Right arm", new Vector3(0.27f, 1.42f, 0f), new Vector3(0.11f, 0.62f, 0.12f), cloth);
            Transform head = new GameObject("Head").transform;
            head.SetParent(model, false);
            head.localPosition = new Vector3(0f, 1.62f, 0f);
            Part(head, "Face", PrimitiveType.Sphere, Vector3.zero, new Vector3(0.22f, 0.25f, 0.23f), skin);
            Headwear(head, role, trade, rng, dark);
            if (role == Role.Guard)
                Part(rightArm, "Spear", PrimitiveType.Cylinder, new Vector3(0f, -0.25f, 0.08f), new Vector3(0.035f, 1f, 0.035f), Lit(new Color(0.4f, 0.3f, 0.2f), 0.1f));
            if (trade.Contains("barkeep"))
                Part(model, "Apron", PrimitiveType.Cube, new Vector3(0f, 0.95f, 0.13f), new Vector3(0.38f, 0.6f, 0.02f), Lit(new Color(0.85f, 0.82f, 0.74f), 0.05f));

            var folk = go.AddComponent<Folk>();
            folk.Bind(model, leftLeg, rightLeg, leftArm, rightArm, head, seed);
            if (role == Role.Walker) go.AddComponent<Walker>();
            return go;
        }

        /// <summary>
        /// A figure wearing a named character model, built like Person but with the model's body.
        /// Returns null when the model is not in the catalog, so callers fall back to Person.
        /// </summary>
        public static GameObject PersonModel(Transform root, Vector3 at, float yaw, int seed, Role role, string job, string model)
        {
            if (string.IsNullOrEmpty(model)) return null;
            var catalog = FoeModels.Get();
            FoeModels.Entry entry = catalog != null ? catalog.Find(model) : null;
            if (entry == null || entry.prefab == null) return null;
            var go = new GameObject("Folk " + role + " " + model);
            go.transform.SetParent(root, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            Transform body = new GameObject("Model").transform;
            body.SetParent(go.transform, false);
            GameObject figure = Object.Instantiate(entry.prefab, body);
            figure.transform.localPosition = Vector3.zero;
            figure.transform.localRotation = Quaternion.identity;
            foreach (Collider c in figure.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            var folk = go.AddComponent<Folk>();
            folk.Bind(body, null, null, null, null, null, seed);
            if (role == Role.Walker) go.AddComponent<Walker>();
            return go;
        }

        /// <summary>
        /// A head-and-shoulders picture of a figure of this role, painted in its clothes. Only
        /// built figures can be pictured: with a model named, there is no picture (null).
        /// The pool picks the backdrop, so speakers of one role can differ.
        /// </summary>
        public static Texture2D Portrait(Role role, string job, int pool, string model)
        {
            if (!string.IsNullOrEmpty(model)) return null;
            const int n = 64;
            var rng = new System.Random((int)role * 977 + pool * 31 + (job ?? "").Length);
            string trade = (job ?? "").ToLowerInvariant();
            Color cloth = ClothFor(role, trade, rng), skin = Pick(rng, SkinTones);
            Color back = Color.Lerp(new Color(0.1f, 0.09f, 0.12f), Backdrops[Mathf.Abs(pool) % Backdrops.Length], 0.5f);
            Color hat = role == Role.Guard ? new Color(0.55f, 0.57f, 0.6f)
                : role == Role.King ? new Color(0.9f, 0.72f, 0.2f)
                : role == Role.Priest || role == Role.RitualMan || role == Role.Thief ? cloth * 0.8f
                : Pick(rng, HairTones);
            var pix = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x - n / 2f) / (n / 2f), v = y / (float)n;
                    Color c = back * (1.1f - Mathf.Abs(u) * 0.4f);
                    // Shoulders: a wide rounded block across the bottom.
                    // Shoulders: widening from the neck to the bottom of the frame.
                    if (v < 0.36f && Mathf.Abs(u) < 0.55f + (0.36f - v) * 0.9f)
                        c = cloth * (0.85f + v);
                    // The head, with its hair, hood, helmet or crown over the top.
                    float hu = u / 0.36f, hv = (v - 0.58f) / 0.26f;
                    if (hu * hu + hv * hv < 1f) c = hv > 0.35f ? hat : skin * (1f - hu * 0.15f);
                    if (role == Role.King && hv > 0.9f && hv < 1.3f && Mathf.Abs(hu) < 0.8f && (x / 3) % 2 == 0) c = hat;
                    c.a = 1f;
                    pix[y * n + x] = c;
                }
            foreach (float side in new[] { -1f, 1f })
            {
                int ex = Mathf.RoundToInt(n / 2f + side * 6f), ey = Mathf.RoundToInt(n * 0.6f);
                pix[ey * n + ex] = new Color(0.1f, 0.08f, 0.08f);
            }
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pix);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Dresses a figure as Enkidu, the beast-god: antlers above its head and a mantle of
        /// leaves on its shoulders, under a child "Enkidu dress". The head's height is taken
        /// from the figure's own bounds, so a statue or a model is dressed as well as a built
        /// figure.
        /// </summary>
        public static void EnkiduDress(GameObject go)
        {
            if (go == null || go.transform.Find("Enkidu dress") != null) return;
            Transform t = go.transform;
            float top = 1.75f;
            bool any = false;
            Bounds b = new Bounds();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (any && b.size.y > 0.01f) top = t.InverseTransformPoint(new Vector3(b.center.x, b.max.y, b.center.z)).y;
            var dress = new GameObject("Enkidu dress").transform;
            dress.SetParent(t, false);
            Material antler = Lit(new Color(0.55f, 0.45f, 0.32f), 0.15f);
            Material leaves = Lit(new Color(0.22f, 0.4f, 0.16f), 0.1f);
            foreach (float side in new[] { -1f, 1f })
            {
                Transform beam = Part(dress, "Antler", PrimitiveType.Cylinder, new Vector3(side * 0.12f, top + 0.12f, 0f),
                    new Vector3(0.035f, 0.22f, 0.035f), antler).transform;
                beam.localRotation = Quaternion.Euler(0f, 0f, -side * 35f);
                for (int k = 0; k < 3; k++)
                {
                    Transform tine = Part(dress, "Tine", PrimitiveType.Cylinder,
                        new Vector3(side * (0.2f + k * 0.09f), top + 0.22f + k * 0.08f, 0f), new Vector3(0.025f, 0.1f, 0.025f), antler).transform;
                    tine.localRotation = Quaternion.Euler(0f, 0f, -side * (5f + k * 20f));
                }
            }
            float shoulders = top * 0.8f;
            Part(dress, "Mantle", PrimitiveType.Sphere, new Vector3(0f, shoulders, 0f), new Vector3(0.62f, 0.22f, 0.4f), leaves);
            Part(dress, "Girdle", PrimitiveType.Cylinder, new Vector3(0f, top * 0.5f, 0f), new Vector3(0.5f, 0.08f, 0.34f), leaves);
        }

        // ------------------------------------------------------------------ places

        /// <summary>
        /// The scenery for one place on the map: a doorway, stair, boat or portal for a way out;
        /// a counter and its keeper for a shop, healer or tavern; a figure for someone; a chest
        /// for treasure; a sign or the thing itself for a sight. The piece stands back against a
        /// wall of its cell where there is one, facing into the cell. anchor is the point to
        /// click on. A full piece carries its name on a board; a quiet one does not.
        /// </summary>
        public static GameObject Piece(Transform root, MapData map, int x, int y, int kind, int sub, string label,
            string said, int seed, out Vector3 anchor, bool full)
        {
            label = label ?? "";
            string lower = label.ToLowerInvariant();
            var rng = new System.Random(seed);
            Vector3 c = DungeonBuilder.CellCenter(x, y);
            // Back against the first wall round the cell, facing in; in the open, mid-cell.
            int back = -1;
            for (int d = 0; d < 4 && map != null; d++)
                if (DungeonBuilder.EdgeType(map, x, y, d) != 0) { back = d; break; }
            Vector3 toBack = back < 0 ? Vector3.zero : new Vector3(back == 1 ? 1f : back == 3 ? -1f : 0f, 0f, back == 0 ? 1f : back == 2 ? -1f : 0f);
            Vector3 at = c + toBack * 0.55f;
            // A second piece in a cell already used stands to one side.
            int cell = map != null ? y * map.width + x : x * 1000 + y;
            if (!taken.Add(cell)) at += Vector3.Cross(Vector3.up, toBack == Vector3.zero ? Vector3.forward : toBack) * 0.6f;
            float yaw = toBack == Vector3.zero ? (float)rng.NextDouble() * 360f : Mathf.Atan2(-toBack.x, -toBack.z) * Mathf.Rad2Deg;

            var piece = new GameObject("Piece " + label).transform;
            piece.SetParent(root, false);
            piece.localPosition = at;
            piece.localRotation = Quaternion.Euler(0f, yaw, 0f);
            float high = 1.2f;
            switch (kind)
            {
                case 1:
                    high = Doorway(piece, lower);
                    break;
                case 2:
                    high = Stall(piece, sub, lower, seed);
                    break;
                case 4:
                    Person(piece, Vector3.zero, 0f, seed, RoleFor(lower), lower);
                    high = 1.3f;
                    break;
                case 5:
                    Chest(piece, sub == 9 ? 0 : 1 + Mathf.Abs(seed) % 4);
                    high = 0.5f;
                    break;
                case 6:
                    high = sub == 1 ? Sign(piece, said, label) : Sight(piece, lower, seed);
                    break;
            }
            high = Mathf.Min(high, CeilingY - 0.2f);
            if (full && kind != 6 && label.Length > 0)
                Label(piece, new Vector3(0f, Mathf.Min(high + 0.45f, CeilingY - 0.25f), 0f), Wrap(label, 24), new Color(1f, 0.92f, 0.7f), 0.8f, 14f, 12, false, true);
            anchor = piece.position + Vector3.up * Mathf.Max(0.4f, high * 0.6f);
            return piece.gameObject;
        }

        /// <summary>A ring of light on the ground round a cell, in the colour of the place's kind.</summary>
        public static GameObject GroundRing(Transform root, Vector3 c, Color color)
        {
            var ring = new GameObject("Ring").transform;
            ring.SetParent(root, false);
            ring.localPosition = new Vector3(c.x, 0.03f, c.z);
            Material m = Glow(color);
            const int segments = 12;
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                Transform s = Part(ring, "Segment", PrimitiveType.Cube, new Vector3(Mathf.Sin(a) * 0.75f, 0f, Mathf.Cos(a) * 0.75f),
                    new Vector3(0.4f, 0.02f, 0.05f), m).transform;
                s.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg + 90f, 0f);
            }
            return ring.gameObject;
        }

        /// <summary>A pit in the floor of a cell: a black mouth ringed with broken flags.</summary>
        public static void FloorHole(Transform root, Vector3 c, int cell)
        {
            var hole = new GameObject("Floor hole").transform;
            hole.SetParent(root, false);
            hole.localPosition = new Vector3(c.x, 0f, c.z);
            Part(hole, "Mouth", PrimitiveType.Cylinder, new Vector3(0f, 0.012f, 0f), new Vector3(1.3f, 0.01f, 1.3f), Lit(Color.black, 0f));
            var rng = new System.Random(cell);
            Material rubble = Lit(new Color(0.38f, 0.36f, 0.33f), 0.05f);
            for (int i = 0; i < 7; i++)
            {
                float a = i * Mathf.PI * 2f / 7f + (float)rng.NextDouble() * 0.4f;
                float s = 0.12f + (float)rng.NextDouble() * 0.12f;
                Part(hole, "Rubble", PrimitiveType.Cube, new Vector3(Mathf.Sin(a) * 0.72f, s * 0.4f, Mathf.Cos(a) * 0.72f),
                    new Vector3(s * 1.6f, s * 0.8f, s), rubble).transform.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
            }
        }

        /// <summary>
        /// A landmark on the overworld at a way into a place: a tower for a town, a mast for a
        /// harbour, a cairn for a cave or stair, a pair of trees for a gateway into woods, each
        /// with the place's name above it.
        /// </summary>
        public static void Landmark(Transform root, Vector3 c, string label, int seed)
        {
            string lower = (label ?? "").ToLowerInvariant();
            var rng = new System.Random(seed);
            var mark = new GameObject("Landmark " + label).transform;
            mark.SetParent(root, false);
            // Off the middle of the cell, so it does not stand in the road.
            mark.localPosition = c + new Vector3(0.65f, 0f, 0.65f);
            float top;
            Material stone = Lit(new Color(0.55f, 0.52f, 0.47f), 0.05f);
            if (lower.Contains("boat") || lower.Contains("ship") || lower.Contains("dock") || lower.Contains("ferry") || lower.Contains("cove"))
            {
                Part(mark, "Mast", PrimitiveType.Cylinder, new Vector3(0f, 1.6f, 0f), new Vector3(0.08f, 1.6f, 0.08f), Lit(new Color(0.4f, 0.3f, 0.2f), 0.1f));
                Part(mark, "Pennant", PrimitiveType.Cube, new Vector3(0.25f, 2.9f, 0f), new Vector3(0.5f, 0.25f, 0.02f), Lit(new Color(0.8f, 0.2f, 0.15f), 0.1f));
                top = 3.2f;
            }
            else if (lower.Contains("stair") || lower.Contains("cave") || lower.Contains("passage") || lower.Contains("tunnel"))
            {
                for (int i = 0; i < 4; i++)
                {
                    float s = 0.7f - i * 0.15f;
                    Part(mark, "Cairn", PrimitiveType.Sphere, new Vector3(0f, 0.25f + i * 0.35f, 0f), new Vector3(s, s * 0.6f, s), stone)
                        .transform.localRotation = Quaternion.Euler(0f, rng.Next(360), 0f);
                }
                top = 1.6f;
            }
            else if (lower.Contains("wood") || lower.Contains("forest") || lower.Contains("grove") || lower.Contains("gateway"))
            {
                foreach (float side in new[] { -0.4f, 0.4f })
                {
                    Part(mark, "Trunk", PrimitiveType.Cylinder, new Vector3(side, 0.8f, 0f), new Vector3(0.18f, 0.8f, 0.18f), Lit(new Color(0.33f, 0.23f, 0.14f), 0.1f));
                    Part(mark, "Crown", PrimitiveType.Sphere, new Vector3(side, 2f, 0f), new Vector3(1f, 1.3f, 1f), Lit(new Color(0.18f, 0.36f, 0.14f), 0.1f));
                }
                top = 2.7f;
            }
            else
            {
                Part(mark, "Tower", PrimitiveType.Cylinder, new Vector3(0f, 1.3f, 0f), new Vector3(0.8f, 1.3f, 0.8f), stone);
                Part(mark, "Roof", PrimitiveType.Sphere, new Vector3(0f, 2.75f, 0f), new Vector3(0.95f, 0.5f, 0.95f), Lit(new Color(0.5f, 0.22f, 0.16f), 0.1f));
                Part(mark, "Flag", PrimitiveType.Cube, new Vector3(0.2f, 3.25f, 0f), new Vector3(0.4f, 0.22f, 0.02f), Lit(Pick(rng, Banners), 0.1f));
                top = 3.4f;
            }
            Label(mark, new Vector3(0f, top + 0.5f, 0f), Wrap(label ?? "", 24), new Color(1f, 0.95f, 0.75f), 1.2f, 30f, 14, false, true);
        }

        /// <summary>
        /// A line of text floating at offset from parent. size and fontSize set how tall a line
        /// stands (size × fontSize / 140 units); beyond range units it is hidden (0 keeps it
        /// always). A plate puts a painted board behind the text, as a child "Plate" of the
        /// text; a billboard turns to face the camera.
        /// </summary>
        public static void Label(Transform parent, Vector3 offset, string text, Color color, float size, float range,
            int fontSize, bool plate, bool billboard)
        {
            if (parent != null) MakeLabel(parent, offset, text, color, size, range, fontSize, plate, billboard);
        }

        private static GameObject MakeLabel(Transform parent, Vector3 offset, string text, Color color, float size, float range,
            int fontSize, bool plate, bool billboard)
        {
            text = text ?? "";
            string[] lines = text.Split('\n');
            int longest = 1;
            foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            // A character is about half a line high in width.
            float width = longest * 0.55f, height = lines.Length;
            var label = new GameObject("Label").transform;
            label.SetParent(parent, false);
            label.localPosition = offset;
            label.localScale = Vector3.one * (size * Mathf.Max(1, fontSize) / 140f);
            // The text hangs from its top left corner, so it is moved to centre on the label.
            var words = new GameObject("Text");
            words.transform.SetParent(label, false);
            words.transform.localPosition = new Vector3(-width / 2f, height / 2f, 0f);
            words.AddComponent<MeshRenderer>().sharedMaterial = Glow(color);
            words.AddComponent<TextMesh>().text = text;
            if (plate)
                Part(words.transform, "Plate", PrimitiveType.Cube, new Vector3(width / 2f, -height / 2f, 0.06f),
                    new Vector3(width + 0.5f, height + 0.4f, 0.1f), Lit(new Color(0.36f, 0.25f, 0.15f), 0.1f));
            if (billboard || range > 0f) label.gameObject.AddComponent<Facing>().Setup(billboard, range);
            return label.gameObject;
        }

        /// <summary>
        /// A treasure chest at the parent's origin, facing its +z. The level (0 to 4) makes it
        /// richer: plain wood, then iron bands, brass, silver corners, and gold with a gem on
        /// the lock. Reached by reflection from the asset tour, so its name and shape must stay.
        /// </summary>
        private static void Chest(Transform parent, int level)
        {
            level = Mathf.Clamp(level, 0, 4);
            var chest = new GameObject("Chest").transform;
            chest.SetParent(parent, false);
            Material wood = Lit(level == 0 ? new Color(0.42f, 0.3f, 0.18f) : new Color(0.36f, 0.22f, 0.12f), 0.15f);
            Material lid = Lit(level == 0 ? new Color(0.36f, 0.25f, 0.15f) : new Color(0.3f, 0.18f, 0.1f), 0.2f);
            Color metalColour = level <= 1 ? new Color(0.25f, 0.25f, 0.27f) : level == 2 ? new Color(0.8f, 0.62f, 0.25f)
                : level == 3 ? new Color(0.78f, 0.8f, 0.84f) : new Color(0.95f, 0.75f, 0.2f);
            Material metal = Lit(metalColour, 0.6f + level * 0.08f);
            Part(chest, "Chest body", PrimitiveType.Cube, new Vector3(0f, 0.22f, 0f), new Vector3(0.8f, 0.44f, 0.5f), wood);
            if (level >= 2)
                Part(chest, "Chest lid", PrimitiveType.Cylinder, new Vector3(0f, 0.44f, 0f), new Vector3(0.5f, 0.4f, 0.5f), lid)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            else
                Part(chest, "Chest lid", PrimitiveType.Cube, new Vector3(0f, 0.51f, 0f), new Vector3(0.82f, 0.14f, 0.52f), lid);
            if (level >= 1)
                foreach (float x in new[] { -0.26f, 0.26f })
                    Part(chest, "Band", PrimitiveType.Cube, new Vector3(x, 0.3f, 0f), new Vector3(0.06f, 0.62f, 0.54f), metal);
            if (level >= 3)
                foreach (float x in new[] { -0.39f, 0.39f })
                    foreach (float z in new[] { -0.24f, 0.24f })
                        Part(chest, "Corner", PrimitiveType.Cube, new Vector3(x, 0.06f, z), new Vector3(0.06f, 0.12f, 0.06f), metal);
            Part(chest, "Lock", PrimitiveType.Cube, new Vector3(0f, 0.4f, 0.26f), new Vector3(0.1f, 0.12f, 0.04f), metal);
            if (level >= 4)
                Part(chest, "Gem", PrimitiveType.Sphere, new Vector3(0f, 0.4f, 0.29f), Vector3.one * 0.06f, Glow(new Color(0.9f, 0.1f, 0.15f)));
        }

        // ------------------------------------------------------------------ dressing

        /// <summary>A ring of standing stones round a point, the beast-god's circle.</summary>
        public static void StandingStones(Transform root, Vector3 at)
        {
            var ring = new GameObject("Standing stones").transform;
            ring.SetParent(root, false);
            ring.localPosition = at;
            Material stone = Lit(new Color(0.5f, 0.51f, 0.48f), 0.05f);
            var rng = new System.Random(93);
            const int count = 7;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                float h = 1.5f + (float)rng.NextDouble() * 0.9f;
                Part(ring, "Standing stone", PrimitiveType.Cube, new Vector3(Mathf.Sin(a) * 2.2f, h / 2f, Mathf.Cos(a) * 2.2f),
                    new Vector3(0.5f, h, 0.3f), stone).transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 6f - 3f, a * Mathf.Rad2Deg, 0f);
            }
        }

        /// <summary>
        /// A gibbet at a point: a post and arm with a cage hanging from it, and a skeleton sitting
        /// in the cage. SeatHip and SeatSpine decide which way its hips and back lean.
        /// </summary>
        public static void TestGibbet(Transform root, Vector3 at)
        {
            var gibbet = new GameObject("Gibbet").transform;
            gibbet.SetParent(root, false);
            gibbet.localPosition = at;
            Material wood = Lit(new Color(0.3f, 0.22f, 0.15f), 0.1f);
            Material iron = Lit(new Color(0.18f, 0.18f, 0.19f), 0.4f);
            Material bone = Lit(new Color(0.82f, 0.78f, 0.66f), 0.1f);
            Part(gibbet, "Post", PrimitiveType.Cube, new Vector3(0f, 1.5f, 0f), new Vector3(0.15f, 3f, 0.15f), wood);
            Part(gibbet, "Arm", PrimitiveType.Cube, new Vector3(0.5f, 2.9f, 0f), new Vector3(1.1f, 0.12f, 0.12f), wood);
            Part(gibbet, "Chain", PrimitiveType.Cylinder, new Vector3(0.85f, 2.65f, 0f), new Vector3(0.03f, 0.25f, 0.03f), iron);
            var cage = new GameObject("Cage").transform;
            cage.SetParent(gibbet, false);
            cage.localPosition = new Vector3(0.85f, 1.4f, 0f);
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                Part(cage, "Bar", PrimitiveType.Cylinder, new Vector3(Mathf.Sin(a) * 0.35f, 0.5f, Mathf.Cos(a) * 0.35f), new Vector3(0.03f, 0.5f, 0.03f), iron);
            }
            Part(cage, "Floor", PrimitiveType.Cylinder, new Vector3(0f, 0f, 0f), new Vector3(0.75f, 0.02f, 0.75f), iron);
            Part(cage, "Top", PrimitiveType.Cylinder, new Vector3(0f, 1f, 0f), new Vector3(0.75f, 0.02f, 0.75f), iron);
            // The skeleton sits on the cage floor: thighs forward, shins down through the bars.
            var seat = new GameObject("Skeleton").transform;
            seat.SetParent(cage, false);
            seat.localPosition = new Vector3(0f, 0.05f, -0.05f);
            var hips = new GameObject("Hips").transform;
            hips.SetParent(seat, false);
            hips.localRotation = Quaternion.Euler(Mathf.Sign(SeatHip) * 8f, 0f, 0f);
            Part(hips, "Pelvis", PrimitiveType.Cube, new Vector3(0f, 0.06f, 0f), new Vector3(0.24f, 0.1f, 0.14f), bone);
            foreach (float side in new[] { -0.08f, 0.08f })
            {
                Part(hips, "Thigh", PrimitiveType.Cube, new Vector3(side, 0.05f, 0.2f), new Vector3(0.05f, 0.05f, 0.38f), bone);
                Part(hips, "Shin", PrimitiveType.Cube, new Vector3(side, -0.12f, 0.39f), new Vector3(0.04f, 0.36f, 0.04f), bone);
            }
            var spine = new GameObject("Spine").transform;
            spine.SetParent(hips, false);
            spine.localPosition = new Vector3(0f, 0.1f, 0f);
            spine.localRotation = Quaternion.Euler(-Mathf.Sign(SeatSpine) * 14f, 0f, 0f);
            Part(spine, "Backbone", PrimitiveType.Cube, new Vector3(0f, 0.25f, 0f), new Vector3(0.04f, 0.5f, 0.04f), bone);
            Part(spine, "Ribs", PrimitiveType.Sphere, new Vector3(0f, 0.32f, 0.04f), new Vector3(0.26f, 0.3f, 0.16f), bone);
            Part(spine, "Skull", PrimitiveType.Sphere, new Vector3(0f, 0.6f, 0.02f), new Vector3(0.16f, 0.19f, 0.18f), bone);
        }

        /// <summary>The slain queen's hive goes dark: its lights sink low and its glows go out.</summary>
        public static void DimHive(Transform root)
        {
            if (root == null) return;
            foreach (Light l in root.GetComponentsInChildren<Light>(true)) l.intensity *= 0.2f;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m != null && m.IsKeywordEnabled("_EMISSION")) r.material.SetColor("_EmissionColor", Color.black);
            }
        }

        /// <summary>
        /// A piece of the cave kit (a stalactite, a spike, a pillar, a skull...) set at pos:
        /// stretched to the given height, its width times scale, turned by yaw, and hung
        /// upside down from pos when hang is set. Null when the kit has no such piece.
        /// </summary>
        public static GameObject KitPiece(Transform root, string kind, int seed, Vector3 pos, float height, bool hang,
            float yaw, float scale)
        {
            CaveKit kit = CaveKit.Get();
            if (kit == null) return null;
            CaveKit.Piece p = kit.Pick(kind, seed);
            if (p == null || p.prefab == null) return null;
            GameObject go = Object.Instantiate(p.prefab, root);
            go.name = kind;
            Vector3 s = new Vector3(scale, height / Mathf.Max(0.01f, p.size.y), scale);
            Quaternion rot = Quaternion.Euler(hang ? 180f : 0f, yaw, 0f);
            go.transform.localScale = s;
            go.transform.localRotation = rot;
            // The foot of the piece (the bottom of its bounds) is set on pos; hung, the foot is
            // at the top and the piece points down.
            Vector3 foot = p.center - new Vector3(0f, p.size.y / 2f, 0f);
            go.transform.localPosition = pos - rot * new Vector3(foot.x * s.x, foot.y * s.y, foot.z * s.z);
            return go;
        }

        /// <summary>
        /// The sun and the sky programme over an outdoor scene: a sun light under root, and a
        /// SkyDirector on root playing the look's programme for this seed. The same seed always
        /// gives the same sky and sun.
        /// </summary>
        public static void SkyAndSun(GameObject root, DungeonBuilder.Look look, int seed)
        {
            if (root == null) return;
            SkyProgram program = Skies.ProgramFor(look, seed);
            SkyDef first = program.First;
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.transform.SetParent(root.transform, false);
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            if (first != null)
            {
                sun.color = first.sunColor;
                sun.intensity = first.sunIntensity;
                sun.transform.rotation = Quaternion.Euler(first.sunPitch, first.sunYaw, 0f);
            }
            var director = root.AddComponent<SkyDirector>();
            director.Program = program;
            director.sun = sun;
        }

        /// <summary>
        /// Things that belong to a map's story rather than to its places: the grate across the
        /// stairs of Lansk, the ailing dragon in the vaults below, the glow at the Brood Queen's
        /// hive, and the people in the streets of besieged Byzanople.
        /// </summary>
        public static void QuestScenery(GameObject dungeon, MapData map)
        {
            if (dungeon == null || map == null) return;
            Transform root = dungeon.transform;
            streets = map;
            streetsRoot = root;
            switch (map.id)
            {
                case 90:
                    if (Inside(map, 5, 9)) StairGrate = Grate(root, DungeonBuilder.CellCenter(5, 9));
                    break;
                case 108:
                    Vector2Int spot = OpenCellNear(map, map.width / 2, map.height / 2);
                    if (spot.x >= 0) LanskDragonObj = Dragon(root, DungeonBuilder.CellCenter(spot.x, spot.y));
                    break;
                case 102:
                    if (Inside(map, 6, 3)) HiveGlow(root, DungeonBuilder.CellCenter(6, 3));
                    break;
                case 79:
                    var rng = new System.Random(79);
                    for (int i = 0; i < 6; i++)
                    {
                        Vector2Int c = OpenCellNear(map, rng.Next(map.width), rng.Next(map.height));
                        if (c.x < 0) continue;
                        Person(root, DungeonBuilder.CellCenter(c.x, c.y), rng.Next(4) * 90f, 790 + i, Role.Walker, "townsman");
                    }
                    break;
            }
        }

        /// <summary>
        /// The sound of a town: the bustle round its shops and folk (the civic cells), louder
        /// the nearer the party is, and busier in a big town. It keeps quiet while the party is
        /// not exploring.
        /// </summary>
        public static void TownSoundscape(Transform root, MapData map, List<Vector2Int> civic, bool big)
        {
            var go = new GameObject("Town soundscape");
            go.transform.SetParent(root, false);
            var sound = go.AddComponent<Soundscape>();
            sound.big = big;
            if (civic != null)
                foreach (Vector2Int v in civic) sound.spots.Add(DungeonBuilder.CellCenter(v.x, v.y));
            if (sound.spots.Count == 0 && map != null) sound.spots.Add(DungeonBuilder.CellCenter(map.width / 2, map.height / 2));
        }

        // ------------------------------------------------------------------ components

        /// <summary>
        /// A figure in the world. It turns to face the party when near (faceCamera), murmurs
        /// when the party is close (chatter), swings its limbs when walking, holds its arms up
        /// when chained, cheers, shouts a line over its head, and runs from a fight.
        /// </summary>
        public class Folk : MonoBehaviour
        {
            public bool chained;
            public bool chatter = true;
            public bool faceCamera = true;
            public bool walking;

            private Transform model, leftLeg, rightLeg, leftArm, rightArm, head;
            private float phase, cheerUntil, shoutUntil, nextChatter;
            private GameObject shoutLabel;
            private bool fleeing, returning;
            private Vector3 fleeFrom, home;
            private Quaternion homeRotation;

            internal void Bind(Transform body, Transform leftLeg, Transform rightLeg, Transform leftArm, Transform rightArm,
                Transform head, int seed)
            {
                model = body;
                this.leftLeg = leftLeg;
                this.rightLeg = rightLeg;
                this.leftArm = leftArm;
                this.rightArm = rightArm;
                this.head = head;
                // Each figure starts its swing at its own point, so a crowd does not march in step.
                phase = Mathf.Abs(seed % 17) * 0.37f;
                nextChatter = Mathf.Abs(seed % 7);
            }

            /// <summary>Arms up and a bounce for the given seconds.</summary>
            public void Cheer(float seconds)
            {
                cheerUntil = Time.time + seconds;
            }

            /// <summary>Shows a line over the figure's head for a few seconds.</summary>
            public void Shout(string line)
            {
                if (shoutLabel != null) Destroy(shoutLabel);
                shoutLabel = MakeLabel(transform, new Vector3(0f, 2.2f, 0f), Wrap(line ?? "", 28), new Color(1f, 1f, 0.85f), 0.9f, 0f, 12, false, true);
                // Longer lines stay up longer.
                shoutUntil = Time.unscaledTime + 2.5f + (line ?? "").Length * 0.05f;
            }

            internal void Flee(Vector3 from)
            {
                if (!fleeing && !returning) { home = transform.position; homeRotation = transform.rotation; }
                fleeing = true;
                returning = false;
                fleeFrom = from;
            }

            internal void Settle()
            {
                if (!fleeing) return;
                fleeing = false;
                returning = true;
            }

            private void Update()
            {
                float dt = Time.deltaTime;
                bool moving = walking || fleeing || returning;
                phase += dt * (fleeing ? 13f : 7f);
                if (shoutLabel != null && Time.unscaledTime > shoutUntil) { Destroy(shoutLabel); shoutLabel = null; }

                if (fleeing)
                {
                    // Run straight away from the fight, up to a few cells, then crouch there.
                    Vector3 away = transform.position - fleeFrom;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f) away = transform.forward;
                    away.Normalize();
                    if ((transform.position - home).sqrMagnitude < 16f) transform.position += away * 3f * dt;
                    else moving = false;
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(away), 8f * dt);
                }
                else if (returning)
                {
                    Vector3 to = home - transform.position;
                    to.y = 0f;
                    if (to.sqrMagnitude < 0.01f)
                    {
                        transform.position = home;
                        transform.rotation = homeRotation;
                        returning = false;
                    }
                    else
                    {
                        transform.position = Vector3.MoveTowards(transform.position, home, 1.3f * dt);
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), 6f * dt);
                    }
                }
                else if (faceCamera && !chained)
                {
                    Vector3 to = PartyPos - transform.position;
                    to.y = 0f;
                    if (to.sqrMagnitude < 100f && to.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), 3f * dt);
                }

                if (chatter && !Quiet && !fleeing && Time.time > nextChatter && (PartyPos - transform.position).sqrMagnitude < 25f)
                {
                    nextChatter = Time.time + 6f + Random.value * 8f;
                    Sfx.Play("chatter", 0.2f, 0.85f + Random.value * 0.3f);
                }
                Pose(moving);
            }

            // Sets the limbs for this frame: a stride when moving, arms up when chained or
            // cheering, and at rest otherwise.
            private void Pose(bool moving)
            {
                float stride = moving ? Mathf.Sin(phase) * (fleeing ? 45f : 30f) : 0f;
                if (leftLeg != null) leftLeg.localRotation = Quaternion.Euler(stride, 0f, 0f);
                if (rightLeg != null) rightLeg.localRotation = Quaternion.Euler(-stride, 0f, 0f);
                bool cheering = Time.time < cheerUntil;
                if (chained || cheering)
                {
                    float wave = cheering ? Mathf.Sin(phase * 1.6f) * 15f : 0f;
                    if (leftArm != null) leftArm.localRotation = Quaternion.Euler(0f, 0f, -(chained ? 120f : 160f) + wave);
                    if (rightArm != null) rightArm.localRotation = Quaternion.Euler(0f, 0f, (chained ? 120f : 160f) - wave);
                    if (model != null) model.localPosition = new Vector3(0f, cheering ? Mathf.Abs(Mathf.Sin(phase * 1.6f)) * 0.12f : 0f, 0f);
                }
                else
                {
                    if (leftArm != null) leftArm.localRotation = Quaternion.Euler(-stride, 0f, -4f);
                    if (rightArm != null) rightArm.localRotation = Quaternion.Euler(stride, 0f, 4f);
                    if (model != null) model.localPosition = Vector3.zero;
                }
                if (head != null) head.localRotation = Quaternion.Euler(Mathf.Sin(phase * 0.3f) * 3f, Mathf.Sin(phase * 0.17f) * 8f, 0f);
            }
        }

        /// <summary>
        /// Someone walking the streets, cell to cell through open edges (or pacing in place
        /// where there is no map). In besieged Byzanople the walls' archers find them in time:
        /// a walker struck down lies where it fell, Dead.
        /// </summary>
        public class Walker : MonoBehaviour
        {
            public static List<Walker> All = new List<Walker>();
            public bool Dead;

            private Folk folk;
            private MapData map;
            private int cx, cy;
            private Vector3 target, origin;
            private Quaternion facing;
            private bool hasTarget;
            private float dieAt = -1f, pace = 1f;
            private System.Random rng;

            private void Awake()
            {
                All.Add(this);
            }

            private void OnDestroy()
            {
                All.Remove(this);
            }

            private void Start()
            {
                folk = GetComponent<Folk>();
                if (folk != null) folk.faceCamera = false;
                rng = new System.Random(gameObject.name.GetHashCode() ^ Mathf.RoundToInt(transform.position.x * 13f + transform.position.z * 7f));
                origin = transform.localPosition;
                facing = transform.localRotation;
                // Only a walker standing in the level itself walks its streets.
                map = streets != null && streetsRoot != null && transform.parent == streetsRoot ? streets : null;
                if (map != null)
                {
                    cx = Mathf.RoundToInt(origin.x / 2f);
                    cy = Mathf.RoundToInt(-origin.z / 2f);
                    if (cx < 0 || cy < 0 || cx >= map.width || cy >= map.height) map = null;
                }
                if (map != null && MapId == 79) dieAt = Time.time + 8f + (float)rng.NextDouble() * 40f;
            }

            private void Update()
            {
                if (Dead) return;
                if (dieAt > 0f && Time.time >= dieAt) { Fall(); return; }
                if (!hasTarget) Choose();
                Vector3 to = target - transform.localPosition;
                to.y = 0f;
                if (to.sqrMagnitude < 0.0025f) { hasTarget = false; return; }
                transform.localPosition = Vector3.MoveTowards(transform.localPosition, target, 1.1f * Time.deltaTime);
                transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.LookRotation(to), 6f * Time.deltaTime);
                if (folk != null) folk.walking = true;
            }

            // The next cell through an open edge, never straight back if there is another way.
            private void Choose()
            {
                hasTarget = true;
                if (map == null)
                {
                    // Up and down the same few steps.
                    pace = -pace;
                    target = origin + facing * Vector3.forward * (pace * 0.75f);
                    return;
                }
                var open = new List<int>();
                for (int d = 0; d < 4; d++)
                {
                    int nx = cx + (d == 1 ? 1 : d == 3 ? -1 : 0), ny = cy + (d == 2 ? 1 : d == 0 ? -1 : 0);
                    if (DungeonBuilder.EdgeType(map, cx, cy, d) == 0 && nx >= 0 && ny >= 0 && nx < map.width && ny < map.height) open.Add(d);
                }
                if (open.Count == 0) { target = transform.localPosition; return; }
                int pick = open[rng.Next(open.Count)];
                cx += pick == 1 ? 1 : pick == 3 ? -1 : 0;
                cy += pick == 2 ? 1 : pick == 0 ? -1 : 0;
                target = DungeonBuilder.CellCenter(cx, cy);
            }

            private void Fall()
            {
                Dead = true;
                if (folk != null) { folk.walking = false; folk.enabled = false; }
                Transform body = transform.Find("Model");
                if (body != null)
                {
                    body.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    body.localPosition = new Vector3(0f, 0.15f, 0f);
                }
                if (!Quiet) Sfx.Play("mdie", 0.3f, 1.1f);
            }
        }

        // Keeps a label turned to the camera, and hides it beyond its range.
        private class Facing : MonoBehaviour
        {
            private bool billboard;
            private float range;
            private Renderer[] shown;

            internal void Setup(bool billboard, float range)
            {
                this.billboard = billboard;
                this.range = range;
            }

            private void LateUpdate()
            {
                Camera cam = Camera.main;
                if (cam == null) return;
                Vector3 from = transform.position - cam.transform.position;
                if (billboard && from.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(from);
                if (range > 0f)
                {
                    if (shown == null) shown = GetComponentsInChildren<Renderer>(true);
                    bool near = from.sqrMagnitude < range * range;
                    foreach (Renderer r in shown)
                        if (r != null) r.enabled = near;
                }
            }
        }

        // The town's bustle: now and then a sound from the streets, louder near the shops.
        private class Soundscape : MonoBehaviour
        {
            internal readonly List<Vector3> spots = new List<Vector3>();
            internal bool big;
            private float next;
            private static readonly string[] Sounds = { "town_murmur", "town_hawker", "town_cart", "town_dog", "town_bell" };

            private void Update()
            {
                if (Quiet || Time.time < next) return;
                next = Time.time + (big ? 2.5f : 4f) + Random.value * 4f;
                float nearest = float.MaxValue;
                foreach (Vector3 s in spots) nearest = Mathf.Min(nearest, (s - PartyPos).sqrMagnitude);
                float volume = 0.05f + Mathf.Clamp01(1f - Mathf.Sqrt(nearest) / 18f) * (big ? 0.35f : 0.25f);
                // The bell is rare; the murmur is the town's constant sound.
                int pick = Random.value < 0.45f ? 0 : Random.Range(1, Random.value < 0.9f ? Sounds.Length - 1 : Sounds.Length);
                Sfx.Play(Sounds[pick], volume, 0.9f + Random.value * 0.2f);
            }
        }

        // ------------------------------------------------------------------ helpers

        private static readonly Color[] SkinTones =
        {
            new Color(0.93f, 0.76f, 0.62f), new Color(0.8f, 0.6f, 0.45f), new Color(0.62f, 0.44f, 0.3f), new Color(0.42f, 0.29f, 0.2f)
        };
        private static readonly Color[] HairTones =
        {
            new Color(0.15f, 0.1f, 0.07f), new Color(0.4f, 0.26f, 0.14f), new Color(0.7f, 0.55f, 0.3f), new Color(0.6f, 0.6f, 0.6f)
        };
        private static readonly Color[] Trousers =
        {
            new Color(0.3f, 0.25f, 0.2f), new Color(0.22f, 0.22f, 0.25f), new Color(0.35f, 0.3f, 0.22f)
        };
        private static readonly Color[] Backdrops =
        {
            new Color(0.35f, 0.3f, 0.25f), new Color(0.25f, 0.3f, 0.38f), new Color(0.3f, 0.36f, 0.26f),
            new Color(0.38f, 0.26f, 0.26f), new Color(0.3f, 0.26f, 0.38f), new Color(0.38f, 0.34f, 0.22f)
        };
        private static readonly Color[] Banners =
        {
            new Color(0.75f, 0.15f, 0.12f), new Color(0.15f, 0.3f, 0.7f), new Color(0.85f, 0.7f, 0.15f), new Color(0.2f, 0.55f, 0.25f)
        };

        private static Color Pick(System.Random rng, Color[] from)
        {
            return from[rng.Next(from.Length)];
        }

        // The clothes of a role, varied by seed among a few dyes, and by trade.
        private static Color ClothFor(Role role, string trade, System.Random rng)
        {
            if (trade.Contains("wizard")) return new Color(0.4f, 0.25f, 0.6f);
            if (trade.Contains("healer")) return new Color(0.9f, 0.9f, 0.92f);
            switch (role)
            {
                case Role.Merchant: return Pick(rng, new[] { new Color(0.55f, 0.2f, 0.15f), new Color(0.2f, 0.4f, 0.25f), new Color(0.5f, 0.38f, 0.2f) });
                case Role.Guard: return Pick(rng, new[] { new Color(0.3f, 0.34f, 0.48f), new Color(0.45f, 0.15f, 0.12f) });
                case Role.Priest: return Pick(rng, new[] { new Color(0.85f, 0.82f, 0.7f), new Color(0.7f, 0.6f, 0.25f), new Color(0.35f, 0.3f, 0.5f) });
                case Role.Thief: return Pick(rng, new[] { new Color(0.18f, 0.2f, 0.18f), new Color(0.25f, 0.22f, 0.2f) });
                case Role.Spirit: return new Color(0.6f, 0.72f, 0.85f);
                case Role.King: return new Color(0.42f, 0.12f, 0.45f);
                case Role.RitualMan: return new Color(0.45f, 0.08f, 0.06f);
                default: return Pick(rng, new[] { new Color(0.5f, 0.42f, 0.3f), new Color(0.42f, 0.36f, 0.28f), new Color(0.36f, 0.4f, 0.3f), new Color(0.55f, 0.5f, 0.4f) });
            }
        }

        // What a figure wears on its head: a helmet for a guard, a crown for a king, a hood for
        // priests, thieves and the ritual men, a hat for a merchant, hair for the rest.
        private static void Headwear(Transform head, Role role, string trade, System.Random rng, Material dark)
        {
            switch (role)
            {
                case Role.Guard:
                    Part(head, "Helmet", PrimitiveType.Sphere, new Vector3(0f, 0.05f, 0f), new Vector3(0.25f, 0.2f, 0.26f), Lit(new Color(0.55f, 0.57f, 0.6f), 0.6f));
                    break;
                case Role.King:
                    Part(head, "Crown", PrimitiveType.Cylinder, new Vector3(0f, 0.13f, 0f), new Vector3(0.2f, 0.05f, 0.2f), Lit(new Color(0.9f, 0.72f, 0.2f), 0.8f));
                    break;
                case Role.Priest:
                case Role.Thief:
                case Role.RitualMan:
                {
                    Color hood = ClothFor(role, trade, rng) * 0.85f;
                    hood.a = 1f;
                    Part(head, "Hood", PrimitiveType.Sphere, new Vector3(0f, 0.04f, -0.02f), new Vector3(0.27f, 0.3f, 0.28f), Lit(hood, 0.08f));
                    break;
                }
                case Role.Merchant:
                    Part(head, "Hat", PrimitiveType.Cylinder, new Vector3(0f, 0.13f, 0f), new Vector3(0.3f, 0.03f, 0.3f), dark);
                    break;
                case Role.Spirit:
                    break;
                default:
                    Part(head, "Hair", PrimitiveType.Sphere, new Vector3(0f, 0.05f, -0.02f), new Vector3(0.23f, 0.2f, 0.23f), Lit(Pick(rng, HairTones), 0.1f));
                    break;
            }
        }

        // The role a place's speaker is dressed for, from the noun that names it.
        private static Role RoleFor(string noun)
        {
            if (Has(noun, "guard", "soldier", "militia", "officer", "captain", "warrior", "knight", "mercenar", "barbarian")) return Role.Guard;
            if (Has(noun, "priest", "monk", "pilgrim", "wizard", "mage", "sorcer", "healer", "hermit", "nun", "witch", "scholar")) return Role.Priest;
            if (Has(noun, "thie", "urchin", "beggar", "slave", "drunk")) return Role.Thief;
            if (Has(noun, "king", "queen", "prince", "lord", "noble")) return Role.King;
            if (Has(noun, "spirit", "ghost", "wraith", "specter", "phantom", "fair")) return Role.Spirit;
            if (Has(noun, "cultist")) return Role.RitualMan;
            if (Has(noun, "merchant", "vendor", "trader", "shopkeeper", "barkeep", "bartender", "innkeeper")) return Role.Merchant;
            return Role.Peasant;
        }

        private static bool Has(string text, params string[] words)
        {
            foreach (string w in words)
                if (text.Contains(w)) return true;
            return false;
        }

        // A way through: stairs going down, a boat, a portal on the final field, or an arch.
        // Returns the height of the piece.
        private static float Doorway(Transform piece, string lower)
        {
            Material stone = Lit(new Color(0.5f, 0.48f, 0.44f), 0.05f);
            if (PortalDoors || lower.Contains("portal"))
            {
                Material glow = Glow(new Color(0.45f, 0.3f, 0.95f));
                for (int i = 0; i < 14; i++)
                {
                    float a = i * Mathf.PI * 2f / 14f;
                    Part(piece, "Portal", PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * 0.7f, 1.05f + Mathf.Sin(a) * 0.9f, 0f),
                        new Vector3(0.14f, 0.14f, 0.14f), glow);
                }
                var light = new GameObject("Portal light").AddComponent<Light>();
                light.transform.SetParent(piece, false);
                light.transform.localPosition = new Vector3(0f, 1.05f, 0.3f);
                light.type = LightType.Point;
                light.range = 5f;
                light.color = new Color(0.55f, 0.4f, 1f);
                return 2f;
            }
            if (lower.Contains("stair"))
            {
                bool down = Has(lower, "down", "cellar", "depth", "vault", "tunnel");
                if (down)
                {
                    // A dark stairwell in the floor with a rail round its far side.
                    Part(piece, "Stairwell", PrimitiveType.Cube, new Vector3(0f, 0.01f, 0.1f), new Vector3(1.2f, 0.02f, 1.3f), Lit(new Color(0.03f, 0.03f, 0.03f), 0f));
                    Part(piece, "Rail", PrimitiveType.Cube, new Vector3(0f, 0.5f, 0.78f), new Vector3(1.3f, 0.06f, 0.06f), stone);
                    return 0.8f;
                }
                // Steps climbing towards the wall.
                for (int i = 0; i < 5; i++)
                    Part(piece, "Stair", PrimitiveType.Cube, new Vector3(0f, 0.1f + i * 0.2f, -0.5f + i * 0.28f), new Vector3(1.2f, 0.2f, 0.28f), stone);
                return 1.1f;
            }
            if (lower.Contains("boat") || lower.Contains("ship"))
            {
                Material wood = Lit(new Color(0.4f, 0.28f, 0.17f), 0.15f);
                Part(piece, "Hull", PrimitiveType.Cube, new Vector3(0f, 0.25f, 0f), new Vector3(0.9f, 0.3f, 1.8f), wood);
                Part(piece, "Mast", PrimitiveType.Cylinder, new Vector3(0f, 1.3f, 0f), new Vector3(0.06f, 1f, 0.06f), wood);
                Part(piece, "Sail", PrimitiveType.Cube, new Vector3(0f, 1.45f, 0.05f), new Vector3(0.8f, 1f, 0.02f), Lit(new Color(0.85f, 0.8f, 0.68f), 0.05f));
                return 2.3f;
            }
            // An arch with a dark way through it.
            float height = Mathf.Min(2.3f, CeilingY - 0.1f);
            Part(piece, "Post", PrimitiveType.Cube, new Vector3(-0.65f, height / 2f, 0f), new Vector3(0.25f, height, 0.3f), stone);
            Part(piece, "Post", PrimitiveType.Cube, new Vector3(0.65f, height / 2f, 0f), new Vector3(0.25f, height, 0.3f), stone);
            Part(piece, "Lintel", PrimitiveType.Cube, new Vector3(0f, height - 0.12f, 0f), new Vector3(1.55f, 0.24f, 0.32f), stone);
            Part(piece, "Way", PrimitiveType.Cube, new Vector3(0f, (height - 0.24f) / 2f, 0.1f), new Vector3(1.05f, height - 0.24f, 0.02f), Lit(new Color(0.03f, 0.03f, 0.04f), 0f));
            return height;
        }

        // A shop, healer or tavern: a counter with its keeper behind it. Returns the height.
        private static float Stall(Transform piece, int sub, string lower, int seed)
        {
            Material wood = Lit(new Color(0.45f, 0.31f, 0.19f), 0.15f);
            Part(piece, "Counter", PrimitiveType.Cube, new Vector3(0f, 0.5f, -0.25f), new Vector3(1.4f, 1f, 0.45f), wood);
            Role keeper = sub == 1 ? Role.Priest : Role.Merchant;
            string trade = sub == 1 ? "healer" : sub == 2 ? "barkeep" : lower.Contains("magic") || lower.Contains("scroll") ? "wizard" : "merchant";
            Person(piece, new Vector3(0f, 0f, 0.25f), 180f, seed, keeper, trade).GetComponent<Folk>().faceCamera = false;
            if (CeilingY > 3f)
                Part(piece, "Awning", PrimitiveType.Cube, new Vector3(0f, 2.3f, -0.1f), new Vector3(1.6f, 0.05f, 1.1f),
                    Lit(sub == 1 ? new Color(0.85f, 0.85f, 0.9f) : sub == 2 ? new Color(0.55f, 0.25f, 0.15f) : new Color(0.25f, 0.4f, 0.55f), 0.05f));
            if (sub == 2)
                Part(piece, "Mug", PrimitiveType.Cylinder, new Vector3(0.35f, 1.07f, -0.25f), new Vector3(0.1f, 0.07f, 0.1f), Lit(new Color(0.6f, 0.55f, 0.5f), 0.3f));
            return 1.8f;
        }

        // A sign: a post with a board carrying the words. Returns the height.
        private static float Sign(Transform piece, string said, string label)
        {
            Material wood = Lit(new Color(0.38f, 0.27f, 0.16f), 0.1f);
            float top = Mathf.Min(1.9f, CeilingY - 0.3f);
            Part(piece, "Signpost", PrimitiveType.Cube, new Vector3(0f, top / 2f, 0f), new Vector3(0.1f, top, 0.1f), wood);
            string words = Wrap(string.IsNullOrEmpty(label) ? said ?? "" : label, 22);
            string[] lines = words.Split('\n');
            if (lines.Length > 4) words = string.Join("\n", lines, 0, 4);
            int longest = 1;
            foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            // The board keeps within the cell: at most 1.7 wide with its margin.
            float line = Mathf.Min(0.12f, 1.7f / (longest * 0.55f + 0.5f));
            Label(piece, new Vector3(0f, top - 0.35f, -0.08f), words, new Color(0.95f, 0.9f, 0.75f), line * 140f / 12f, 0f, 12, true, false);
            return top;
        }

        // A thing to look at, chosen by what the text calls it. Returns its height.
        private static float Sight(Transform piece, string lower, int seed)
        {
            Material stone = Lit(new Color(0.55f, 0.54f, 0.5f), 0.05f);
            if (Has(lower, "statue", "image", "idol"))
            {
                Part(piece, "Plinth", PrimitiveType.Cube, new Vector3(0f, 0.25f, 0f), new Vector3(0.8f, 0.5f, 0.8f), stone);
                GameObject figure = Person(piece, new Vector3(0f, 0.5f, 0f), 0f, seed, Role.Priest, null);
                figure.GetComponent<Folk>().enabled = false;
                foreach (Renderer r in figure.GetComponentsInChildren<Renderer>()) r.sharedMaterial = stone;
                return 2.3f;
            }
            if (Has(lower, "pond", "pool", "well", "fountain"))
            {
                for (int i = 0; i < 10; i++)
                {
                    float a = i * Mathf.PI / 5f;
                    Part(piece, "Rim", PrimitiveType.Cube, new Vector3(Mathf.Sin(a) * 0.6f, 0.2f, Mathf.Cos(a) * 0.6f), new Vector3(0.4f, 0.4f, 0.15f), stone)
                        .transform.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
                }
                Material water = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Water(new Color(0.05f, 0.2f, 0.35f), new Color(0.5f, 0.75f, 0.9f), seed) };
                Part(piece, "Water", PrimitiveType.Cylinder, new Vector3(0f, 0.3f, 0f), new Vector3(1.1f, 0.01f, 1.1f), water);
                piece.gameObject.AddComponent<DungeonBuilder.WaterScroll>().mat = water;
                if (lower.Contains("fountain"))
                    Part(piece, "Spout", PrimitiveType.Cylinder, new Vector3(0f, 0.8f, 0f), new Vector3(0.15f, 0.5f, 0.15f), stone);
                return 1f;
            }
            if (Has(lower, "grave", "tomb", "coffin", "sarcophag"))
            {
                Part(piece, "Slab", PrimitiveType.Cube, new Vector3(0f, 0.25f, 0.1f), new Vector3(0.8f, 0.5f, 1.6f), stone);
                Part(piece, "Headstone", PrimitiveType.Cube, new Vector3(0f, 0.6f, 0.85f), new Vector3(0.7f, 1.2f, 0.15f), stone);
                return 1.2f;
            }
            if (Has(lower, "corpse", "skeleton"))
            {
                Material bone = Lit(new Color(0.82f, 0.78f, 0.66f), 0.1f);
                Part(piece, "Skull", PrimitiveType.Sphere, new Vector3(0f, 0.09f, 0.45f), new Vector3(0.16f, 0.17f, 0.19f), bone);
                Part(piece, "Ribs", PrimitiveType.Sphere, new Vector3(0f, 0.08f, 0.05f), new Vector3(0.3f, 0.14f, 0.45f), bone);
                foreach (float side in new[] { -0.1f, 0.1f })
                    Part(piece, "Leg bone", PrimitiveType.Cube, new Vector3(side, 0.03f, -0.5f), new Vector3(0.05f, 0.05f, 0.7f), bone);
                return 0.4f;
            }
            if (Has(lower, "mirror"))
            {
                Part(piece, "Frame", PrimitiveType.Cube, new Vector3(0f, 1.1f, 0.1f), new Vector3(0.8f, 1.5f, 0.08f), Lit(new Color(0.75f, 0.6f, 0.25f), 0.6f));
                Part(piece, "Glass", PrimitiveType.Cube, new Vector3(0f, 1.1f, 0.05f), new Vector3(0.65f, 1.35f, 0.02f), Lit(new Color(0.75f, 0.82f, 0.88f), 0.95f));
                return 1.9f;
            }
            if (Has(lower, "pit"))
            {
                Part(piece, "Pit", PrimitiveType.Cylinder, new Vector3(0f, 0.012f, 0f), new Vector3(1.2f, 0.01f, 1.2f), Lit(Color.black, 0f));
                return 0.3f;
            }
            if (Has(lower, "cave"))
            {
                Part(piece, "Rock", PrimitiveType.Sphere, new Vector3(0f, 0.9f, 0.2f), new Vector3(1.8f, 1.8f, 0.9f), Lit(new Color(0.4f, 0.38f, 0.34f), 0.05f));
                Part(piece, "Mouth", PrimitiveType.Sphere, new Vector3(0f, 0.55f, -0.22f), new Vector3(0.9f, 1f, 0.1f), Lit(new Color(0.02f, 0.02f, 0.02f), 0f));
                return 1.8f;
            }
            if (Has(lower, "obelisk", "monolith", "totem", "cairn"))
            {
                float h = Mathf.Min(2.4f, CeilingY - 0.2f);
                Part(piece, "Monolith", PrimitiveType.Cube, new Vector3(0f, h / 2f, 0f), new Vector3(0.45f, h, 0.45f), stone);
                return h;
            }
            if (Has(lower, "throne"))
            {
                Material gold = Lit(new Color(0.8f, 0.62f, 0.22f), 0.7f);
                Part(piece, "Seat", PrimitiveType.Cube, new Vector3(0f, 0.45f, 0f), new Vector3(0.8f, 0.9f, 0.7f), gold);
                Part(piece, "Back", PrimitiveType.Cube, new Vector3(0f, 1.2f, 0.3f), new Vector3(0.8f, 1.5f, 0.12f), gold);
                return 1.9f;
            }
            // An altar, slab, pedestal, shrine or anything else: a block of worked stone, with a
            // candle on it.
            Part(piece, "Altar", PrimitiveType.Cube, new Vector3(0f, 0.45f, 0f), new Vector3(1.2f, 0.9f, 0.6f), stone);
            Part(piece, "Candle", PrimitiveType.Cylinder, new Vector3(0.35f, 0.98f, 0f), new Vector3(0.05f, 0.08f, 0.05f), Glow(new Color(1f, 0.85f, 0.5f)));
            return 1.1f;
        }

        // An iron grate across a stair.
        private static GameObject Grate(Transform root, Vector3 c)
        {
            var grate = new GameObject("Stair grate").transform;
            grate.SetParent(root, false);
            grate.localPosition = c;
            Material iron = Lit(new Color(0.2f, 0.2f, 0.22f), 0.5f);
            for (int i = 0; i < 9; i++)
                Part(grate, "Bar", PrimitiveType.Cube, new Vector3(-0.8f + i * 0.2f, 1.1f, 0f), new Vector3(0.04f, 2.2f, 0.04f), iron);
            foreach (float y in new[] { 0.3f, 1.1f, 1.9f })
                Part(grate, "Rail", PrimitiveType.Cube, new Vector3(0f, y, 0f), new Vector3(1.7f, 0.06f, 0.05f), iron);
            Part(grate, "Seal", PrimitiveType.Cylinder, new Vector3(0f, 1.1f, -0.05f), new Vector3(0.22f, 0.02f, 0.22f), Lit(new Color(0.8f, 0.15f, 0.1f), 0.3f))
                .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            return grate.gameObject;
        }

        // A dragon lying sick in a vault: body, neck, head, folded wings and tail.
        private static GameObject Dragon(Transform root, Vector3 c)
        {
            var dragon = new GameObject("Lansk dragon").transform;
            dragon.SetParent(root, false);
            dragon.localPosition = c;
            Material scale = Lit(new Color(0.3f, 0.42f, 0.3f), 0.35f);
            Material wing = Lit(new Color(0.25f, 0.3f, 0.24f), 0.2f);
            Part(dragon, "Body", PrimitiveType.Sphere, new Vector3(0f, 0.55f, 0f), new Vector3(1.2f, 0.9f, 1.8f), scale);
            Part(dragon, "Neck", PrimitiveType.Capsule, new Vector3(0f, 0.6f, 1.1f), new Vector3(0.35f, 0.5f, 0.35f), scale)
                .transform.localRotation = Quaternion.Euler(70f, 0f, 0f);
            Part(dragon, "Head", PrimitiveType.Sphere, new Vector3(0f, 0.35f, 1.6f), new Vector3(0.45f, 0.35f, 0.7f), scale);
            Part(dragon, "Tail", PrimitiveType.Capsule, new Vector3(0.3f, 0.25f, -1.4f), new Vector3(0.25f, 0.8f, 0.25f), scale)
                .transform.localRotation = Quaternion.Euler(80f, 20f, 0f);
            foreach (float side in new[] { -1f, 1f })
                Part(dragon, "Wing", PrimitiveType.Cube, new Vector3(side * 0.6f, 0.95f, -0.1f), new Vector3(0.05f, 0.7f, 1.5f), wing)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, side * 35f);
            return dragon.gameObject;
        }

        // The glow in the Brood Queen's hive arch; dim once she is dead.
        private static void HiveGlow(Transform root, Vector3 c)
        {
            var glow = new GameObject("Hive glow").AddComponent<Light>();
            glow.transform.SetParent(root, false);
            glow.transform.localPosition = c + new Vector3(0f, 1.4f, 0f);
            glow.type = LightType.Point;
            glow.range = 7f;
            glow.color = new Color(1f, 0.5f, 0.2f);
            glow.intensity = HiveDim ? 0.25f : 1.4f;
        }

        private static bool Inside(MapData map, int x, int y)
        {
            return x >= 0 && y >= 0 && x < map.width && y < map.height;
        }

        // The nearest cell to (x, y) with an open side and no event, searching outwards; (-1, -1)
        // when there is none.
        private static Vector2Int OpenCellNear(MapData map, int x, int y)
        {
            for (int r = 0; r < Mathf.Max(map.width, map.height); r++)
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != r) continue;
                        int cx = x + dx, cy = y + dy;
                        if (!Inside(map, cx, cy) || map.Byte2(cx, cy) != 0) continue;
                        for (int d = 0; d < 4; d++)
                            if (DungeonBuilder.EdgeType(map, cx, cy, d) == 0) return new Vector2Int(cx, cy);
                    }
            return new Vector2Int(-1, -1);
        }

        // Breaks text into lines of at most width characters, at spaces.
        private static string Wrap(string text, int width)
        {
            var sb = new System.Text.StringBuilder();
            int run = 0;
            foreach (string word in text.Split(' '))
            {
                if (word.Length == 0) continue;
                if (run > 0 && run + 1 + word.Length > width) { sb.Append('\n'); run = 0; }
                else if (run > 0) { sb.Append(' '); run++; }
                sb.Append(word);
                run += word.Length;
            }
            return sb.ToString();
        }

        // A pivot at a joint with its limb hanging below, so turning the pivot swings the limb.
        private static Transform Limb(Transform parent, string name, Vector3 joint, Vector3 size, Material mat)
        {
            var pivot = new GameObject(name).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = joint;
            Part(pivot, name, PrimitiveType.Cube, new Vector3(0f, -size.y / 2f, 0f), size, mat);
            return pivot;
        }

        /// <summary>A primitive without its collider (scenery never blocks), placed under parent.</summary>
        internal static GameObject Part(Transform parent, string name, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }
    }
}
