/*
 * Builds a council-hall scene at runtime from generated textures, Standard-shader materials,
 * boxes, quads, point lights and particle flames, all parented to one root placed at pitOrigin.
 * The five texture methods each fill a Color array row by row, index y * width + x, and upload it
 * with SetPixels and Apply. HallBuild clears the shared pit and hall lists first, then builds the
 * shell, calls HallDoors for the entrance passage and the two hinged door pivots, and later sets
 * global fog, ambient light and the camera background before calling HallPeople. Torch, table and
 * passage lights go into pitBraziers, but the hall fill light does not. HallDoorAngle only turns
 * the pivots that HallDoors stores.
 */
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        // Flagstone floor: a 4x4 grid of shaded tiles with dark mortar lines.
        static Texture2D HallFloorTex()
        {
            // Repeat wrap with mipmaps lets HallBuild tile this 256-pixel square 8 by 15 times
            // across the floor.
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            var px = new Color[256 * 256];
            // A fixed seed gives the same per-tile shading on every build.
            System.Random rng = new System.Random(11);
            float[] shade = new float[16];
            // Each of the 16 tiles gets its own brightness offset in the range 0 to 0.12.
            for (int i = 0; i < 16; i++) { shade[i] = (float)rng.NextDouble() * 0.12f; }
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // The texture is a 4x4 grid of 64-pixel tiles. For example, x = 130 gives col
                    // 2 and lx 2.
                    int col = x / 64, row = y / 64, lx = x % 64, ly = y % 64;
                    // Mortar lies only on each tile's low x and low y edges: two pixels at full
                    // strength, then two at half. Because the edge at x = 0 and y = 0 is included,
                    // the pattern still shows mortar where the texture repeats.
                    float st = (lx < 2 || ly < 2) ? 1f : (lx < 4 || ly < 4 ? 0.5f : 0f);
                    // A broad noise layer, shifted per tile by col * 7 and row * 3 so neighbouring
                    // tiles don't share a pattern, adds up to 0.16. A fine grain layer adds up to
                    // 0.05.
                    float noise = Mathf.PerlinNoise(x * 0.06f + col * 7f, y * 0.06f + row * 3f) * 0.16f + Mathf.PerlinNoise(x * 0.4f, y * 0.4f) * 0.05f;
                    // Brightness before mortar ranges from 0.5 up to about 0.83, that is 0.5 +
                    // 0.12 + 0.21.
                    float v = 0.5f + shade[row * 4 + col] + noise;
                    // Full mortar scales brightness to 0.45 of its value, and half mortar to
                    // 0.725.
                    v *= 1f - 0.55f * st;
                    // Warm grey: red is pushed up slightly and blue down.
                    px[y * 256 + x] = new Color(v * 1.02f, v * 0.96f, v * 0.9f, 1f);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // The runner carpet: gold border, blue field, gold diamonds down the middle.
        static Texture2D HallCarpetTex()
        {
            // The texture is 64 wide by 128 tall. HallBuild tiles it once across and 14 times
            // along the 36-unit runner.
            var t = new Texture2D(64, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            var px = new Color[64 * 128];
            Color field = new Color(0.1f, 0.17f, 0.45f), gold = new Color(0.85f, 0.68f, 0.25f), inner = new Color(0.06f, 0.1f, 0.3f);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 64; x++)
                {
                    // u runs 0 to 1 across the width. edge is the distance to the nearer side, so
                    // it is 0 at both borders and 0.5 at the centre.
                    float u = x / 63f;
                    float edge = Mathf.Min(u, 1f - u);
                    // The blue field varies in brightness by plus or minus 10 percent.
                    Color col = field * (0.9f + Mathf.PerlinNoise(x * 0.5f, y * 0.5f) * 0.2f);
                    // The bands are set from the outside in. Columns 0 to 3 are gold (edge below
                    // 0.06). Columns 4 to 6 are the dark inner colour. Only column 11 (edge about
                    // 0.175) falls inside the 0.16 to 0.19 window and gets the thin dimmed-gold
                    // line. The same happens mirrored on the right side.
                    if (edge < 0.06f) { col = gold; }
                    else if (edge < 0.1f) { col = inner; }
                    else if (edge > 0.16f && edge < 0.19f) { col = gold * 0.9f; }
                    // little diamonds down the field
                    float fd = Mathf.Abs((y % 64) / 64f - 0.5f) * 2f;
                    // fd is the vertical distance from the middle of each 64-row half, and fu is
                    // the horizontal distance from the centre line, both scaled to 0..1. Lines of
                    // equal fu + fd are therefore diamonds, and there are two of them in each
                    // texture repeat.
                    float fu = Mathf.Abs(u - 0.5f) * 2f;
                    // The sum between 0.42 and 0.55 draws a diamond outline, and a sum below 0.2
                    // fills a dimmer core. Because fu stays below 0.55, u stays between 0.225 and
                    // 0.775, so the diamonds never touch the border bands.
                    if (fu + fd < 0.55f && fu + fd > 0.42f) { col = gold; }
                    else if (fu + fd < 0.2f) { col = gold * 0.8f; }
                    px[y * 64 + x] = col;
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // The war map on the table: parchment, teal-tinted lowlands, a blue capital, red marks and a dotted route.
        static Texture2D HallMapTex()
        {
            // Clamp wrap is used because the map is drawn once on the table, not tiled.
            const int w = 256, h = 160;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[w * h];
            Color sea = new Color(0.86f, 0.77f, 0.56f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = x / (float)w, v = y / (float)h;
                    // The land value is noise plus a central ridge. The ridge adds 0.5 at u = 0.5
                    // but only 0.15 at the left and right edges, so higher values gather in the
                    // middle of the map.
                    float land = Mathf.PerlinNoise(u * 3.2f + 2f, v * 3.2f + 5f) + 0.5f * (1f - Mathf.Abs(u - 0.5f) * 1.4f) - 0.2f;
                    // The parchment base colour is varied between 0.92 and 1.04 of its value by
                    // fine noise.
                    Color col = sea * (0.92f + Mathf.PerlinNoise(u * 30f, v * 30f) * 0.12f);
                    // Values below 0.62 are blended halfway toward a teal grey.
                    if (land < 0.62f) { col = Color.Lerp(col, new Color(0.55f, 0.62f, 0.62f), 0.5f); }
                    // A dark brown contour is drawn where land lies within 0.012 of the 0.62
                    // threshold. The frame check that follows overrides it within 3 pixels of any
                    // border.
                    if (Mathf.Abs(land - 0.62f) < 0.012f) { col = new Color(0.25f, 0.18f, 0.1f); }
                    // frame
                    if (Mathf.Min(Mathf.Min(u, 1f - u) * w, Mathf.Min(v, 1f - v) * h) < 3f) { col = new Color(0.3f, 0.2f, 0.1f); }
                    px[y * w + x] = col;
                }
            // The disc painter takes a centre in normalised map coordinates, scaled to pixels, and
            // a radius in pixels. It scans the whole 256x160 grid on every call and overwrites
            // what is there, so later dots cover earlier ones.
            System.Action<float, float, float, Color> dot = (cu, cv, r, c) =>
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float dx = x - cu * w, dy = y - cv * h;
                        if (dx * dx + dy * dy < r * r) { px[y * w + x] = c; }
                    }
            };
            // The capital is a blue disc of radius 9 at pixel (76.8, 89.6). A gold disc of radius
            // 5 is drawn over it, leaving a blue ring 4 pixels wide.
            dot(0.30f, 0.56f, 9f, new Color(0.12f, 0.25f, 0.75f));
            dot(0.30f, 0.56f, 5f, new Color(0.9f, 0.8f, 0.3f));
            // Five red marks of radius 6 cluster around u 0.69 to 0.80 and v 0.35 to 0.47.
            float[][] reds = { new[] { 0.72f, 0.4f }, new[] { 0.76f, 0.46f }, new[] { 0.69f, 0.47f }, new[] { 0.75f, 0.35f }, new[] { 0.80f, 0.41f } };
            foreach (var rr in reds) { dot(rr[0], rr[1], 6f, new Color(0.78f, 0.1f, 0.1f)); }
            // Forty route dots run with s from 0 to 1 inclusive, because of i / 39. They go
            // linearly from (0.33, 0.56) beside the capital to (0.69, 0.45) among the red marks,
            // with a sine wobble of up to 0.015 in v (about 2.4 pixels).
            for (int i = 0; i < 40; i++)
            {
                float s = i / 39f;
                dot(Mathf.Lerp(0.33f, 0.69f, s), Mathf.Lerp(0.56f, 0.45f, s) + Mathf.Sin(s * 9f) * 0.015f, 1.7f, new Color(0.15f, 0.1f, 0.05f));
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // Royal banner texture: blue field, gold border, central symbol. Alpha cuts a swallow-tail at the bottom.
        static Texture2D HallBannerTex(Color field, Color gold)
        {
            // Clamp wrap keeps the edges from sampling the opposite side of the texture.
            var t = new Texture2D(64, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[64 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Dividing by 63 and 127 lets u and v reach exactly 0 and 1 on the last column
                    // and row.
                    float u = x / 63f, v = y / 127f;
                    Color c = field * (0.9f + Mathf.PerlinNoise(x * 0.3f, y * 0.3f) * 0.2f);
                    // Gold covers the outer 7 percent on each side and the rows where v is below
                    // 0.04.
                    if (Mathf.Min(u, 1f - u) < 0.07f || v < 0.04f) { c = gold; }
                    // a gold circle (sun) and a vertical sword
                    float cy = 0.42f;
                    // The emblem is centred at u 0.5, v 0.42. Scaling dv by 1.9 offsets the 2:1
                    // pixel aspect, since one unit of v spans 127 pixels and one unit of u only
                    // 63, so the ring comes out roughly round.
                    float du = (u - 0.5f) * 2f, dv = (v - cy) * 2f * 1.9f;
                    float rr = Mathf.Sqrt(du * du + dv * dv);
                    // The gold ring lies between radius 0.5 and 0.62, and a solid gold disc fills
                    // radius 0.3 and below.
                    if (rr < 0.62f && rr > 0.5f) { c = gold; }
                    else if (rr < 0.3f) { c = gold; }
                    // The sword bar is about 2.5 pixels to each side of the centre and spans v
                    // from about 0.2 to 0.64. After it, pixels with v above 0.9 are cleared when
                    // the half-width test is passed. For example, at v = 0.95 u from 0.25 to 0.75
                    // is cleared. The cleared band narrows to nothing at v = 1, leaving two points
                    // at the corners.
                    if (Mathf.Abs(du) < 0.08f && Mathf.Abs(dv) < 0.85f) { c = gold; }
                    // bottom swallow-tail
                    if (v > 0.9f && Mathf.Abs(u - 0.5f) * 2f < (1f - v) * 10f) { c = Color.clear; }
                    px[y * 64 + x] = c;
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // A soft white vertical shaft of light.
        static Texture2D HallShaftTex()
        {
            // No mipmaps are made. The 16x64 gradient is tinted and made translucent by the sprite
            // it feeds.
            var t = new Texture2D(16, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[16 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 16; x++)
                {
                    // u is 0 at the centre column and 1 at both edges.
                    float u = Mathf.Abs(x / 15f - 0.5f) * 2f;
                    float v = y / 63f;
                    // Alpha combines a 1 - u² falloff across the width, a ramp that reaches full
                    // at v of about 0.71, and a fade to 0.45 at the far end. At the centre column
                    // with v = 0.5 this gives 1 * 0.7 * 0.725, which is 0.51 before the 0.9
                    // factor.
                    float a = Mathf.Clamp01(1f - u * u) * Mathf.Clamp01(v * 1.4f) * (1f - 0.55f * v);
                    px[y * 16 + x] = new Color(1f, 1f, 1f, a * 0.9f);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// With a null texture the tiling arguments are ignored and only the colour shows. Metallic
        /// is forced to 0, so callers that want metal set it afterwards, as the gold material does.
        /// </summary>
        static Material HallMat(Texture2D tex, Color col, float tu = 1f, float tv = 1f, float gloss = 0f)
        {
            var m = new Material(Shader.Find("Standard")) { color = col };
            if (tex != null) { m.mainTexture = tex; m.mainTextureScale = new Vector2(tu, tv); }
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>
        /// The quad's size goes into its x and y scale. sharedMaterial lets many quads reuse one
        /// material without copies.
        /// </summary>
        static GameObject HallQuad(Transform parent, Vector3 pos, Vector3 euler, Vector2 size, Material m)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Object.Destroy is deferred to the end of the frame, so the collider still exists for
            // the rest of this frame.
            Object.Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(parent, false);
            q.transform.localPosition = pos;
            q.transform.localEulerAngles = euler;
            q.transform.localScale = new Vector3(size.x, size.y, 1f);
            q.GetComponent<Renderer>().sharedMaterial = m;
            return q;
        }

        void HallBuild()
        {
            // These lists are cleared before anything is added, so entries from a previous build
            // don't carry over into this one.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
            hallCast.Clear(); hallModels.Clear();

            hallRoot = new GameObject("Jordan's council hall");
            // All geometry below uses local positions under this root, so pitOrigin moves the
            // whole hall.
            hallRoot.transform.position = pitOrigin;
            Transform ho = hallRoot.transform;

            // The tiling values match the surfaces they are used on, for example 22 by 4.5 repeats
            // along the 46-unit, 9-unit-high side walls.
            Material brick = HallMat(ProceduralArt.Bricks(new Color(0.6f, 0.56f, 0.5f), 7), Color.white, 22f, 4.5f, 0.05f);
            Material stone = HallMat(ProceduralArt.Bricks(new Color(0.55f, 0.52f, 0.48f), 3), Color.white, 1.4f, 3f, 0.08f);
            Material floorM = HallMat(HallFloorTex(), Color.white, 8f, 15f, 0.28f);
            Material woodM = HallMat(null, new Color(0.3f, 0.18f, 0.09f), 1f, 1f, 0.3f);
            Material darkWood = HallMat(null, new Color(0.14f, 0.09f, 0.06f), 1f, 1f, 0.2f);
            Material gold = HallMat(null, new Color(0.8f, 0.62f, 0.2f), 1f, 1f, 0.55f);
            // This is set after HallMat because HallMat resets metallic to 0.
            gold.SetFloat("_Metallic", 0.6f);
            Material iron = HallMat(null, new Color(0.12f, 0.12f, 0.13f), 1f, 1f, 0.4f);
            pitStoneMat = stone;

            // ---- Shell, x from -12.25 to 12.25, z from -15.25 to 30.25 ----
            PitBox(ho, new Vector3(0, -0.15f, 7.5f), new Vector3(24.5f, 0.3f, 46f), floorM);
            // The floor's top sits at y 0 and the ceiling's underside at y 9, so the walls are 9
            // high and centred at y 4.5.
            PitBox(ho, new Vector3(0, 9.15f, 7.5f), new Vector3(24.5f, 0.3f, 46f), darkWood);
            PitBox(ho, new Vector3(-12.25f, 4.5f, 7.5f), new Vector3(0.5f, 9f, 46f), brick);
            PitBox(ho, new Vector3(12.25f, 4.5f, 7.5f), new Vector3(0.5f, 9f, 46f), brick);
            PitBox(ho, new Vector3(0, 4.5f, 30.25f), new Vector3(24.5f, 9f, 0.5f), brick);
            // front wall, leaving a doorway between x = ±3
            PitBox(ho, new Vector3(-7.5f, 4.5f, -15.25f), new Vector3(9f, 9f, 0.5f), brick);
            PitBox(ho, new Vector3(7.5f, 4.5f, -15.25f), new Vector3(9f, 9f, 0.5f), brick);
            // The two side pieces span x 3 to 12 on each side, and the lintel spans y 5.4 to 9.
            // Together they leave a 6 by 5.4 opening, which the two 3-wide, 5.4-high door panels
            // in HallDoors fill.
            PitBox(ho, new Vector3(0, 7.2f, -15.25f), new Vector3(6f, 3.6f, 0.5f), brick);
            HallDoors(ho, stone, darkWood, iron, gold);

            // ---- The long runner down the hall floor ----
            HallQuad(ho, new Vector3(0, 0.015f, 2.5f), new Vector3(90, 0, 0), new Vector2(3.6f, 36f), HallMat(HallCarpetTex(), Color.white, 1f, 14f, 0.1f));

            // ---- Ceiling beams and hanging banners ----
            for (float z = -12f; z <= 28f; z += 4f) { PitBox(ho, new Vector3(0, 8.5f, z), new Vector3(24f, 0.7f, 0.6f), darkWood); }
            // Eleven cross beams run every 4 units from z -12 to 28. Three long beams run down the
            // hall at x -8, 0 and 8.
            foreach (float x in new[] { -8f, 0f, 8f }) { PitBox(ho, new Vector3(x, 8.5f, 7.5f), new Vector3(0.6f, 0.7f, 45f), darkWood); }
            Color bannerField = new Color(0.12f, 0.22f, 0.62f), bannerGold = new Color(0.9f, 0.72f, 0.25f);
            // This one material is shared by the eight column banners and the three back-wall
            // banners.
            var cloth = new Material(Shader.Find("Standard")) { mainTexture = HallBannerTex(bannerField, bannerGold) };
            cloth.SetFloat("_Glossiness", 0.05f);
            // Setting _Mode alone does not switch the Standard shader into Cutout mode, so the
            // render-type tag, alpha-test keyword, cutoff and queue are also set by hand.
            cloth.SetFloat("_Mode", 1f);
            cloth.SetOverrideTag("RenderType", "TransparentCutout");
            cloth.EnableKeyword("_ALPHATEST_ON");
            // Pixels with alpha below 0.4 are discarded, which removes the notch cleared in
            // HallBannerTex.
            cloth.SetFloat("_Cutoff", 0.4f);
            // 2450 is the alpha-test render queue.
            cloth.renderQueue = 2450;

            // Four pairs of tapering stone columns (z -6, 4, 14, 24), each with a banner beside it.
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float pz in new[] { -6f, 4f, 14f, 24f })
                {
                    // Each of the 2 x 4 = 8 columns sits at x ±7.5. Its banner quad is then moved
                    // 0.9 toward the hall centre, 0.4 toward the door and up to y 5.1.
                    Vector3 cp = new Vector3(sx * 7.5f, 0, pz);
                    GameObject pillar = PitObj("Column", ho, PitCone(0.62f, 0.55f, 0.40f, 8.2f, 18, true, false, 3f), stone);
                    pillar.transform.localPosition = cp;
                    // Plinth and capital blocks bracket the column, at y 0.2 and y 8.4.
                    PitBox(ho, cp + Vector3.up * 0.2f, new Vector3(1.7f, 0.4f, 1.7f), stone);
                    PitBox(ho, cp + Vector3.up * 8.4f, new Vector3(1.6f, 0.5f, 1.6f), stone);
                    // Hanging banner on the inner side of each column
                    HallQuad(ho, cp + new Vector3(-sx * 0.9f, 5.1f, -0.4f), Vector3.zero, new Vector2(1.6f, 4.8f), cloth);
                }
            }

            // Banners on the back wall behind the throne: one large in the middle, two smaller at the sides.
            HallQuad(ho, new Vector3(0, 5.6f, 29.95f), Vector3.zero, new Vector2(4.4f, 8.2f), cloth);
            // The side banners stand just off the back wall's inner face at z 30.
            HallQuad(ho, new Vector3(-9.4f, 4.6f, 29.95f), Vector3.zero, new Vector2(2.2f, 5.6f), cloth);
            HallQuad(ho, new Vector3(9.4f, 4.6f, 29.95f), Vector3.zero, new Vector2(2.2f, 5.6f), cloth);

            // shadow is the flat deep-blue material for the window panes. shaft uses HallShaftTex
            // tinted pale blue at 0.38 alpha.
            var shadow = PitSprite(Texture2D.whiteTexture, new Color(0.1f, 0.15f, 0.34f, 1f), 2500);
            var shaft = PitSprite(HallShaftTex(), new Color(0.65f, 0.78f, 1f, 0.38f), 3050);

            // ---- Windows: a deep-blue pane in a dark frame with a cross-bar, and a slanted
            // shaft of light falling from it into the hall. ----
            foreach (float side in new[] { -1f, 1f })
            {
                // There are six windows: three per side at z -1, 9 and 19.
                foreach (float gz in new[] { -1f, 9f, 19f })
                {
                    // The inner wall face is at x ±12. From the wall inward come the frame at
                    // 11.95, the pane at 11.86 turned ±90° to face the hall, and the cross-bars at
                    // 11.8, so each layer sits in front of the one behind it.
                    PitBox(ho, new Vector3(side * 11.95f, 5.2f, gz), new Vector3(0.12f, 4.6f, 2.2f), darkWood);
                    HallQuad(ho, new Vector3(side * 11.86f, 5.2f, gz), new Vector3(0, side * 90f, 0), new Vector2(1.7f, 4.2f), shadow);
                    PitBox(ho, new Vector3(side * 11.8f, 5.2f, gz), new Vector3(0.1f, 4.2f, 0.09f), darkWood);
                    // The vertical bar and this horizontal bar at y 5.9 form the pane's cross.
                    PitBox(ho, new Vector3(side * 11.8f, 5.9f, gz), new Vector3(0.1f, 0.09f, 1.7f), darkWood);
                    // The light shaft stands at x ±9.2 and is tilted 20° about z, mirrored by
                    // side, so it leans from the window toward the floor.
                    HallQuad(ho, new Vector3(side * 9.2f, 2.9f, gz), new Vector3(0, 0, -side * 20f), new Vector2(2.4f, 7.5f), shaft).transform.localScale = new Vector3(2.4f, 7.5f, 1f);
                }
            }

            // ---- Torches on the hall walls (y 3.4) ----
            foreach (float tx in new[] { -1f, 1f })
            {
                foreach (float tz in new[] { 4f, 14f, 24f })
                {
                    // Six wall torches are placed at z 4, 14 and 24 on both walls, just inside the
                    // wall face.
                    Vector3 p = new Vector3(tx * 11.55f, 3.4f, tz);
                    PitBox(ho, p, new Vector3(0.3f, 0.5f, 0.3f), iron);
                    HallFlame(ho, p + Vector3.up * 0.3f, 1f);
                    var ol = new GameObject("Torch light").AddComponent<Light>();
                    ol.transform.SetParent(ho, false);
                    // The light sits 0.8 toward the hall centre and 0.9 above the bracket.
                    ol.transform.localPosition = p + new Vector3(-tx * 0.8f, 0.9f, 0f);
                    ol.type = LightType.Point;
                    ol.range = 13f;
                    ol.intensity = 1.1f;
                    ol.color = new Color(1f, 0.62f, 0.32f);
                    pitBraziers.Add(ol);
                }
            }

            // ---- The council table and its war map: long, wide, and high enough to seat by ----
            PitBox(ho, new Vector3(0, 0.92f, 15f), new Vector3(6.6f, 0.18f, 2.5f), woodM);
            foreach (float lx in new[] { -2.9f, 2.9f })
            {
                foreach (float lz in new[] { 14f, 16f })
                {
                    // The legs run from y 0 to 0.9. The slab occupies y 0.83 to 1.01, so the legs
                    // reach into it.
                    PitBox(ho, new Vector3(lx, 0.45f, lz), new Vector3(0.3f, 0.9f, 0.3f), darkWood);
                }
            }
            // The map lies at y 1.02, just above the slab top at 1.01, so the two surfaces don't
            // fight for depth.
            HallQuad(ho, new Vector3(0, 1.02f, 15f), new Vector3(90, 0, 0), new Vector2(5.8f, 2.1f), HallMat(HallMapTex(), Color.white, 1f, 1f, 0.05f));
            foreach (Vector3 cup in new[] { new Vector3(-1.5f, 1.12f, 15.4f), new Vector3(1.8f, 1.12f, 14.6f) })
            {
                PitBox(ho, cup, new Vector3(0.08f, 0.2f, 0.08f), woodM);
                // At scale 0.3 the candle flames are a smaller version of the torch flame.
                HallFlame(ho, cup + Vector3.up * 0.1f, 0.3f);
            }
            var tableLight = new GameObject("Table light").AddComponent<Light>();
            tableLight.transform.SetParent(ho, false);
            tableLight.transform.localPosition = new Vector3(0f, 3.2f, 14f);
            tableLight.type = LightType.Point;
            tableLight.range = 14f;
            tableLight.intensity = 1.5f;
            tableLight.color = new Color(1f, 0.78f, 0.5f);
            // The table light is counted with the torches in pitBraziers.
            pitBraziers.Add(tableLight);

            // ---- Three-step dais for the Gem Queen and her throne ----
            PitBox(ho, new Vector3(0f, 0.15f, 20f), new Vector3(14f, 0.3f, 2f), stone);
            PitBox(ho, new Vector3(0f, 0.3f, 22f), new Vector3(13f, 0.6f, 2f), stone);
            // The step tops are at y 0.3, 0.6 and 0.9, with front faces at z 19, 21 and 23. The
            // top platform runs back to z 29.
            PitBox(ho, new Vector3(0f, 0.45f, 26f), new Vector3(12f, 0.9f, 6f), stone);
            // throne: seat, back with gold crest, arms
            PitBox(ho, new Vector3(0f, 1.2f, 27.6f), new Vector3(1.9f, 0.6f, 1.7f), woodM);
            PitBox(ho, new Vector3(0f, 3f, 28.5f), new Vector3(1.9f, 3.6f, 0.35f), woodM);
            PitBox(ho, new Vector3(0f, 4.95f, 28.5f), new Vector3(2.3f, 0.35f, 0.5f), gold);
            PitBox(ho, new Vector3(-1.1f, 1.7f, 27.6f), new Vector3(0.3f, 0.9f, 1.7f), woodM);
            PitBox(ho, new Vector3(1.1f, 1.7f, 27.6f), new Vector3(0.3f, 0.9f, 1.7f), woodM);
            // Burning braziers flank the dais
            foreach (float bx in new[] { -4.2f, 4.2f })
            {
                // HallBrazier places a brazier of size 1.6 on each side of the dais.
                HallBrazier(ho, new Vector3(bx, 0.9f, 22.5f), 1.6f, stone);
            }
            // Cool fill light over the hall
            var fill = new GameObject("Hall fill").AddComponent<Light>();
            // Unlike the other lights, the fill light is not added to pitBraziers.
            fill.transform.SetParent(ho, false);
            fill.transform.localPosition = new Vector3(0f, 7.5f, 2f);
            fill.type = LightType.Point;
            fill.range = 21f;
            fill.intensity = 0.8f;
            fill.color = new Color(0.55f, 0.65f, 1f);

            // These are scene-wide RenderSettings, and they stay in effect for anything else
            // rendered afterwards.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.26f, 0.23f, 0.22f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.012f;
            RenderSettings.fogColor = new Color(0.07f, 0.06f, 0.06f);
            cam.backgroundColor = new Color(0.03f, 0.03f, 0.04f);

            // HallPeople runs last, after the shell, lights and fog exist.
            HallPeople(ho);
        }

        void HallDoors(Transform root, Material stone, Material darkWood, Material iron, Material gold)
        {
            // These materials are local to the passage: a darker brick tiled 6 by 4.5 and a dimmed
            // floor with less shine.
            Material bracedStone = HallMat(ProceduralArt.Bricks(new Color(0.5f, 0.47f, 0.43f), 5), Color.white, 6f, 4.5f, 0.05f);
            Material floorM = HallMat(HallFloorTex(), new Color(0.8f, 0.8f, 0.8f), 3f, 4f, 0.2f);
            // The passage beyond the doors: floor, ceiling, walls, a stone arch and wall torches
            PitBox(root, new Vector3(0, -0.15f, -20.6f), new Vector3(8.5f, 0.3f, 11.2f), floorM);
            PitBox(root, new Vector3(0, 9.15f, -20.6f), new Vector3(8.5f, 0.3f, 11.2f), darkWood);
            PitBox(root, new Vector3(-4.25f, 4.5f, -20.6f), new Vector3(0.5f, 9f, 11.2f), bracedStone);
            PitBox(root, new Vector3(4.25f, 4.5f, -20.6f), new Vector3(0.5f, 9f, 11.2f), bracedStone);
            PitBox(root, new Vector3(0, 4.5f, -26.25f), new Vector3(9f, 9f, 0.5f), bracedStone);
            foreach (float ax in new[] { -3.25f, 3.25f })
            {
                // The jambs span x 3 to 3.5 and the lintel starts at y 5.4, so the arch frames the
                // same 6 by 5.4 doorway.
                PitBox(root, new Vector3(ax, 2.7f, -15.1f), new Vector3(0.5f, 5.4f, 0.7f), stone);
            }
            PitBox(root, new Vector3(0, 5.65f, -15.1f), new Vector3(7f, 0.5f, 0.7f), stone);
            foreach (float bz in new[] { -18.5f, -22.5f })
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    // Four passage torches stand at z -18.5 and -22.5 on both walls, each with a
                    // light 0.8 toward the centre.
                    Vector3 bp = new Vector3(side * 3.85f, 3.2f, bz);
                    PitBox(root, bp, new Vector3(0.3f, 0.5f, 0.3f), iron);
                    HallFlame(root, bp + Vector3.up * 0.3f, 1f);
                    var bl = new GameObject("Passage light").AddComponent<Light>();
                    bl.transform.SetParent(root, false);
                    bl.transform.localPosition = bp + new Vector3(-side * 0.8f, 0.9f, 0f);
                    bl.type = LightType.Point;
                    bl.range = 12f;
                    bl.intensity = 1.7f;
                    bl.color = new Color(1f, 0.62f, 0.32f);
                    pitBraziers.Add(bl);
                }
            }
            var fl = new GameObject("Passage fill").AddComponent<Light>();
            fl.transform.SetParent(root, false);
            fl.transform.localPosition = new Vector3(0f, 4.5f, -19f);
            fl.type = LightType.Point;
            fl.range = 13f;
            fl.intensity = 0.9f;
            fl.color = new Color(1f, 0.8f, 0.55f);
            // The passage fill light is added to pitBraziers, unlike the hall fill light.
            pitBraziers.Add(fl);

            // Royal banners hang on the passage walls, swallow-tailed at the bottom
            foreach (float bs in new[] { -1f, 1f })
            {
                // Each passage banner gets its own texture and material, set up for cutout in the
                // same way as the hall cloth.
                var mat = new Material(Shader.Find("Standard")) { mainTexture = HallBannerTex(new Color(0.12f, 0.22f, 0.62f), new Color(0.9f, 0.72f, 0.25f)) };
                mat.SetFloat("_Glossiness", 0.05f);
                mat.SetFloat("_Mode", 1f);
                mat.SetOverrideTag("RenderType", "TransparentCutout");
                mat.EnableKeyword("_ALPHATEST_ON");
                mat.SetFloat("_Cutoff", 0.4f);
                mat.renderQueue = 2450;
                // The banners sit at x ±3.95, just inside the 4-unit wall faces, and are turned
                // ±90° to face across the passage.
                HallQuad(root, new Vector3(bs * 3.95f, 4.6f, -20.5f), new Vector3(0, bs * 90f, 0), new Vector2(1.5f, 4.4f), mat);
            }

            // Two wooden doors in the stone arch, each rotating off its outer hinge.
            foreach (float dir in new[] { -1f, 1f })
            {
                var hinge = new GameObject(dir < 0 ? "Door L" : "Door R");
                hinge.transform.SetParent(root, false);
                // The pivot sits on the doorway's outer edge at x ±3, so rotating it swings the
                // door about its hinge.
                hinge.transform.localPosition = new Vector3(dir * 3f, 0f, -15.2f);
                Transform h = hinge.transform;
                // Swing panel: dark wood slab with wrought-iron straps and a gold boss
                PitBox(h, new Vector3(-dir * 1.5f, 2.7f, 0f), new Vector3(3f, 5.4f, 0.22f), darkWood);
                foreach (float ry in new[] { 0.7f, 2.7f, 4.7f })
                {
                    // Three horizontal straps at y 0.7, 2.7 and 4.7 sit slightly toward -z, on the
                    // passage face of the door.
                    PitBox(h, new Vector3(-dir * 1.5f, ry, -0.04f), new Vector3(2.9f, 0.22f, 0.3f), iron);
                }
                for (int k = 0; k < 4; k++)
                {
                    // Four vertical strips lie 0.4, 1.1, 1.8 and 2.5 from the hinge.
                    PitBox(h, new Vector3(-dir * (0.4f + k * 0.7f), 2.7f, -0.12f), new Vector3(0.07f, 5.4f, 0.1f), iron);
                }
                // Turning the cylinder 90° about x points its axis along z. The 0.04 y-scale
                // flattens it into a disc 0.45 across.
                var crown = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Object.Destroy(crown.GetComponent<Collider>());
                crown.transform.SetParent(h, false);
                crown.transform.localPosition = new Vector3(-dir * 2.6f, 2.3f, -0.2f);
                crown.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                crown.transform.localScale = new Vector3(0.45f, 0.04f, 0.45f);
                crown.GetComponent<Renderer>().sharedMaterial = gold;
                // The pivots are kept so that HallDoorAngle can turn them later.
                if (dir < 0) { hallDoorL = h; } else { hallDoorR = h; }
            }
        }

        /// <summary>
        /// openness 0 leaves the doors closed, and 1 turns each pivot 100°. The mirrored signs send
        /// both panels toward +z, into the hall: the left panel's +x direction at -100° points
        /// about (-0.17, 0, 0.98). The value is not clamped, and doors that were never built are
        /// skipped.
        /// </summary>
        void HallDoorAngle(float openness)
        {
            if (hallDoorL != null) { hallDoorL.localRotation = Quaternion.Euler(0f, -100f * openness, 0f); }
            if (hallDoorR != null) { hallDoorR.localRotation = Quaternion.Euler(0f, 100f * openness, 0f); }
        }

        void HallFlame(Transform parent, Vector3 pos, float s)
        {
            // A torch and brazier flame: small, hot, upward
            var em = PitEmitter(parent, pos, 0.06f * s, 34f,
                new Vector2(0.26f, 0.5f) * s, new Vector2(0.4f, 0.75f), 1.1f * s,
                PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.5f, 0.1f), new Color(0.5f, 0.08f, 0.02f), 0.9f), -0.02f, false);
            // The shape settings override the emitter's: a 5° cone whose radius scales with s,
            // turned -90° about x so that it emits along +y.
            var sm = em.shape;
            sm.shapeType = ParticleSystemShapeType.Cone;
            sm.angle = 5f;
            sm.radius = 0.06f * s;
            sm.rotation = new Vector3(-90f, 0f, 0f);
        }
    }
}
