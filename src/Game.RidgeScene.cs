/*
 * Builds a ridge scene in code and runs its camera flight, its walk-in and its story beats.
 * RidgeBuild fills the shared collections (hallCast, hallModels, ridgeDuels, pitBraziers) and
 * places every piece relative to hallRoot, which sits at pitOrigin. RidgeEstablish then flies the
 * camera through three blended shots and hands off to the hold loop. RidgeWalkIn marches the
 * actors over the same terrain, using RidgeFootY for their footing. RidgeDirector turns the script
 * host's text snapshot into a beat number and passes each change to RidgeBeat, using ridgeBeat
 * (reset during the build) to tell whether the beat has changed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Builds the ridge above the camp: the hall, the hillside, the camp and its cast.
        void RidgeBuild()
        {
            // Empty every shared list first, so a second build does not keep flames, lights or
            // actors from an earlier one.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
            hallCast.Clear(); hallModels.Clear(); ridgeDuels.Clear();
            hallRoot = new GameObject("Ridge above the Kingshomer camp");
            hallRoot.transform.position = pitOrigin;
            Transform r = hallRoot.transform;

            // Materials before any geometry, so every method below can use them.
            Material stoneM = HallMat(ProceduralArt.Bricks(new Color(0.34f, 0.31f, 0.28f), 17), Color.white, 2f, 2f);
            Material darkM = HallMat(null, new Color(0.14f, 0.12f, 0.11f), 1f, 1f);
            Material hillM = HallMat(ProceduralArt.Foliage(new Color(0.33f, 0.27f, 0.16f), 21, true), Color.white, 1f, 1f, 0.04f);   // scorched grass
            Material floorM = HallMat(HallFloorTex(), new Color(0.6f, 0.56f, 0.5f), 4f, 3f, 0.1f);        // worn flagstone
            pitStoneMat = stoneM;   // the tents and the palace share one mason's stone

            // --- The throne room: a long cold hall. Open in front, high arched windows behind, doors behind the lords ---
            PitBox(r, new Vector3(0, -0.3f, -3.5f), new Vector3(30, 0.6f, 23), floorM);
            // The -1 and 1 factors mirror each piece across x = 0, so each call inside the loop
            // places one left and one right copy.
            foreach (float f in new[] {-1f, 1f})
            {
                PitBox(r, new Vector3(f * 22, 4f, -2), new Vector3(16, 10, 18), stoneM);          // window wall x2 (the aisle is open)
                PitBox(r, new Vector3(f * 15.5f, 2.5f, -9), new Vector3(2.5f, 6, 6), stoneM);     // lintel over the window run
                PitObj("Rock spire", r, PitCone(5f, 1.2f, -4f, 14f, 9, true, false, 3f), stoneM).transform
                    .localPosition = new Vector3(f * 30f, 0, 6);                                  // the mountain showing past each arch
            }
            PitBox(r, new Vector3(0, 5.5f, -9), new Vector3(30, 3f, 8), stoneM);                  // the great arch, across the hall
            PitBox(r, new Vector3(0, 2f, -14.5f), new Vector3(30, 8f, 1f), darkM);                // the back wall the arches pierce
            foreach (float f in new[] {-1f, 1f})
                PitBox(r, new Vector3(f * 12.5f, 0.35f, 7.4f), new Vector3(5f, 0.7f, 0.8f), stoneM);  // doors behind the throne platform

            // --- Where the walls break is a ridge. A trodden path for the guard walks bare. ---
            var v = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            // The hill is a 55 by 37 vertex grid: x runs from -160 to 160 in steps of 320/54
            // (about 5.93) and z runs from 7 to 187 in steps of 5. UVs are world position divided
            // by 9, so the texture tiles at a fixed world size whatever the grid density.
            for (int zi = 0; zi <= 36; zi++)
                for (int xi = 0; xi <= 54; xi++)
                {
                    float x = -160f + xi * (320f / 54f), z = 7f + zi * 5f;
                    v.Add(new Vector3(x, RidgeH(x, z), z)); uvs.Add(new Vector2(x / 9f, z / 9f));
                }
            for (int zi = 0; zi < 36; zi++)
                for (int xi = 0; xi < 54; xi++)
                {
                    // A row holds 55 vertices (xi from 0 to 54), so the vertex above a is a + 55;
                    // for zi = 1 and xi = 2 the quad is a = 57, b = 58, c = 112, d = 113. The two
                    // triangles (a, c, b) and (b, c, d) share one winding order, so the whole
                    // sheet faces the same way.
                    int a = zi * 55 + xi, b = a + 1, c = a + 55, d = c + 1;
                    tris.AddRange(new[] {a, c, b, b, c, d});
                }
            PitObj("Hill", r, PitMesh(v, uvs, tris), hillM);
            // Each step is a box whose centre y is (top - 12) / 2 and whose height is top + 12, so
            // it always spans from y = -12 up to top with no gap under the sloping ground. The
            // first step sits at z = 7.6 and each later one is 1.2 further on; materials alternate
            // by step parity.
            for (int s = 0; s < StairSteps; s++)                       // the trodden way up the lip
            {
                float sz = 7f + s * 1.2f + 0.6f, top = RidgeStairTop(sz);
                PitBox(r, new Vector3(0, (top - 12f) * 0.5f, sz), new Vector3(6.8f, top + 12f, 1.2f), s % 2 == 0 ? floorM : darkM);
            }

            // --- The plateau at the head of the stair, with torch stands along the way up ---
            float qz = -3.6f;
            // The plateau uses the same trick: it spans y from -12 to -3.6 and z from 28.6 to
            // 40.6.
            PitBox(r, new Vector3(0, (qz - 12f) * 0.5f, 34.6f), new Vector3(7.8f, qz + 12f, 12f), floorM);   // the plateau
            // A stand goes on every third step on both sides. Each post runs from -12 up to 0.6
            // above the stand point, and the flame sits 0.7 above the stand point.
            foreach (float m in new[] {-1f, 1f})                        // torch stands either side of the stair
                for (int s = 0; s < StairSteps; s += 3)
                {
                    float sz = 7f + s * 1.2f + 0.6f;
                    Vector3 at = new Vector3(m * 3.7f, RidgeStairTop(sz) + 0.7f, sz);
                    float h = at.y + 0.6f;
                    PitBox(r, new Vector3(at.x, (h - 12f) * 0.5f, at.z), new Vector3(0.26f, h + 12f, 0.26f), darkM);
                    HallFlame(r, at + Vector3.up * 0.7f, 1.3f);
                }
            for (int i = 0; i < 14; i++)                               // far ridges, silhouettes against the sky
            {
                // The angle sweeps from -pi/2 to pi/2 over 14 hills, giving a half ellipse centred
                // at z = 60: i = 0 lands at (-230, 60), i = 13 at (230, 60), and the middle
                // reaches about z = 260. Using i % 2 as the Lerp factor alternates the two greys.
                float an = i / 13f * Mathf.PI - Mathf.PI / 2;
                Vector3 p = new Vector3(Mathf.Sin(an) * 230f, -14f, 60f + Mathf.Cos(an) * 200f);
                PitObj("Far hill", r, PitCone(70f, 6f, 0, 22f + (i % 3) * 8f, 10, true, false, 3f), HallMat(null, Color.Lerp(new Color(0.18f, 0.2f, 0.2f), new Color(0.24f, 0.2f, 0.2f), i % 2), 1f, 1f, 0f)).transform.localPosition = p;
            }

            // --- The camp at the top of the ridge: tents, cookfires, and walls ---
            var rng = new System.Random(77);
            var clothM = new[] {
                HallMat(null, new Color(0.62f, 0.14f, 0.1f)),
                HallMat(null, new Color(0.62f, 0.54f, 0.36f)),
                HallMat(null, new Color(0.17f, 0.16f, 0.18f))};
            // There are 5 rows of 15 tents, each jittered by up to ±1.5 on both axes, set on the
            // terrain height at its jittered spot and turned by 0 to 45 degrees.
            for (int row = 0; row < 5; row++)
                for (int i = -7; i <= 7; i++)                          // 75 tents
                {
                    float tx = i * 9f + (float)(rng.NextDouble() - 0.5) * 3f;
                    float tz = 82f + row * 12f + (float)(rng.NextDouble() - 0.5) * 3f;
                    GameObject t = PitObj("Tent", r, PitCone(2.6f, 0.05f, 0, 3.2f + (float)rng.NextDouble() * 0.8f, 8, false, false, 1f), clothM[rng.Next(3)]);
                    t.transform.localPosition = new Vector3(tx, RidgeH(tx, tz), tz);
                    t.transform.localRotation = Quaternion.Euler(0, (float)rng.NextDouble() * 45f, 0);
                }
            // Only the first seven cookfires get a Light (lit goes from 0 to 6 before the test
            // fails). All 18 still get a flame.
            int lit = 0;
            for (int i = 0; i < 18; i++)                        // cookfires
            {
                float x = (float)(rng.NextDouble() - 0.5) * 130f, z = 52f + (float)rng.NextDouble() * 70f;
                Vector3 p = new Vector3(x, RidgeH(x, z) + 0.1f, z);
                HallFlame(r, p, 4.5f);
                if (lit++ < 7) { var l = new GameObject("Cookfire light").AddComponent<Light>(); l.transform.SetParent(r, false); l.transform.localPosition = p + Vector3.up * 3f; l.type = LightType.Point; l.range = 26f; l.intensity = 2.6f; l.color = new Color(1f, 0.5f, 0.2f); pitBraziers.Add(l); }
            }
            // This places 41 posts, from x = -80 to 80 in steps of 4, along the z = 58 line. Each
            // post follows the terrain height at its own x.
            for (int i = -80; i <= 80; i += 4)                          // picket of spears along the crest: dark, ragged
                PitBox(r, new Vector3(i, RidgeH(i, 58f) + 1.2f, 58f), new Vector3(0.5f, 2.6f + (float)rng.NextDouble() * 0.6f, 0.5f), HallMat(null, new Color(0.3f, 0.2f, 0.1f), 1f, 1f, 0f));
            // Scaffolds stand at x = -54, -18, 18 and 54. Each post is 14 tall and centred at y +
            // 7, so it runs from the ground to y + 14, above the highest platform at 13.5.
            for (int g = 0; g < 4; g++)                                 // scaffolds: four posts and three platforms
            {
                float x = -54f + g * 36f, z = 70f; float y = RidgeH(x, z);
                foreach (float px in new[] {-2f, 2f})                   // the four posts
                    foreach (float pz in new[] {-2f, 2f})
                        PitBox(r, new Vector3(x + px, y + 7f, z + pz), new Vector3(0.6f, 14f, 0.6f), HallMat(null, new Color(0.25f, 0.16f, 0.09f), 1f, 1f, 0f));
                foreach (float below in new[] {4f, 9f, 13.5f})
                    PitBox(r, new Vector3(x, y + below, z), new Vector3(5f, 0.5f, 5f), HallMat(null, new Color(0.3f, 0.2f, 0.1f), 1f, 1f, 0f));
            }
            // --- A line of standing banners right below the camp ---
            var bannerM = new Material(Shader.Find("Standard")) { mainTexture = HallBannerTex(new Color(0.6f, 0.07f, 0.07f), new Color(0.92f, 0.75f, 0.3f)) };
            // _Mode alone does not switch the Standard shader over when set from script. The
            // render tag, the _ALPHATEST_ON keyword, the cutoff and queue 2450 (the alpha-test
            // range) are set alongside it, so the cutout actually takes effect.
            bannerM.SetFloat("_Glossiness", 0.05f); bannerM.SetFloat("_Mode", 1f);   // cutout: the cloth's transparent edges fall away
            bannerM.SetOverrideTag("RenderType", "TransparentCutout"); bannerM.EnableKeyword("_ALPHATEST_ON");
            bannerM.SetFloat("_Cutoff", 0.4f); bannerM.renderQueue = 2450;
            for (int i = 0; i < 12; i++)
            {
                // Twelve poles run from x = -66 to 66 in steps of 12. Alternate poles step back
                // from z = 56 to z = 62, so neighbouring banners do not line up.
                float x = -66f + i * (132f / 11f), z = 56f + (i % 2) * 6f; float y = RidgeH(x, z);
                PitBox(r, new Vector3(x, y + 6f, z), new Vector3(0.25f, 12f, 0.25f), HallMat(null, new Color(0.2f, 0.14f, 0.08f), 1f, 1f, 0f));                 // pole
                HallQuad(r, new Vector3(x + 1.2f, y + 9.5f, z - 0.1f), Vector3.zero, new Vector2(2.4f, 4.8f), bannerM);           // banner
            }
            // The primitive is made only to borrow its built-in cube mesh. The object is destroyed
            // at once, while the sharedMesh reference stays in use for the combine instances
            // below.
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube); Mesh cubeMesh = cube.GetComponent<MeshFilter>().sharedMesh;
                Destroy(cube);
            List<CombineInstance> ridge = new List<CombineInstance>(), escort = new List<CombineInstance>(), spearsL = new List<CombineInstance>();
            // Blocks are laid out 8 across (x from -105, step 28) and 2 deep (z of 62 or 96), each
            // with random jitter. The blocks where i % 3 == 0 (i = 0, 3, 6, 9, 12, 15) go to the
            // dark list and the other 10 go to the red list. Even blocks carry spears on every
            // even column, so each of those blocks adds 54 spears to its 108 men.
            for (int i = 0; i < 16; i++)                                // sixteen blocks of ranked men, some with spears
            {
                float ox = -105f + (i % 8) * 28f + (float)(rng.NextDouble() - 0.5) * 6f;
                float oz = 62f + (i / 8) * 34f + (float)(rng.NextDouble() - 0.5) * 8f;
                var list = i % 3 == 0 ? escort : ridge;     // dark ranks / red ranks
                bool spears = (i % 2 == 0);
                for (int row = 0; row < 9; row++)
                    for (int col = 0; col < 12; col++)
                    {
                        float x = ox + col * 1.5f, z = oz + row * 1.7f; float y = RidgeH(x, z);
                        // Each figure is a scaled cube baked into one matrix. Its centre is at y +
                        // 0.9, so a 1.8-tall body stands on the terrain.
                        list.Add(new CombineInstance { mesh = cubeMesh, transform = Matrix4x4.TRS(new Vector3(x, y + 0.9f, z), Quaternion.identity, new Vector3(0.55f, 1.8f, 0.45f)) });
                        if (spears && col % 2 == 0) spearsL.Add(new CombineInstance { mesh = cubeMesh, transform = Matrix4x4.TRS(new Vector3(x + 0.3f, y + 2.6f, z), Quaternion.identity, new Vector3(0.06f, 3.6f, 0.06f)) });
                    }
            }
            // Each list becomes a single mesh object, so about 2,000 figures cost three renderers
            // instead of one object each.
            Action3(r, ridge, HallMat(null, new Color(0.5f, 0.1f, 0.09f), 1f, 1f, 0f), "Red ranks");
            Action3(r, escort, HallMat(null, new Color(0.14f, 0.12f, 0.13f), 1f, 1f, 0f), "Dark ranks");
            Action3(r, spearsL, HallMat(null, new Color(0.22f, 0.18f, 0.14f), 1f, 1f, 0f), "Spears");
            // --- At the top of the ridge: walls and six towers ---
            var wallS = HallMat(ProceduralArt.Bricks(new Color(0.56f, 0.52f, 0.46f), 29), Color.white, 14f, 3f, 0.05f);
            // The wall base height is sampled once, so both walls and all six towers share one
            // level whatever the slope beneath them.
            float wt = RidgeH(-120f, 110f);
            PitBox(r, new Vector3(-125f, wt + 7f, 118f), new Vector3(3.5f, 14f, 90f), wallS); // wall face, facing the camp
            PitBox(r, new Vector3(-100f, wt + 7f, 162f), new Vector3(52f, 14f, 3.5f), wallS);
            // Tower bodies stand at z = 89 to 179 in steps of 18. Each cone is offset 9 past the
            // box at z, and the strip and the flag quad share the cone's z.
            for (int i = 0; i < 6; i++)                                 // six towers, each with banners
            {
                float z = 80f + i * 18f;
                PitBox(r, new Vector3(-125f, wt + 15f, z), new Vector3(5f, 3f, 5f), wallS);
                PitObj("Tower", r, PitCone(5.2f, 4.6f, 0, 20f, 14, true, false, 4f), wallS).transform.localPosition = new Vector3(-125f, wt, z + 9f);
                PitBox(r, new Vector3(-125.5f, wt + 11f, z + 9f), new Vector3(0.2f, 3f, 2f), PitSprite(Texture2D.whiteTexture, new Color(0.9f, 0.7f, 0.2f, 1f), 2500));
                HallQuad(r, new Vector3(-122.5f, wt + 13f, z + 9f), new Vector3(0, 90, 0), new Vector2(2.2f, 4.4f),
                    HallMat(null, new Color(0.15f, 0.25f, 0.7f), 1f, 1f, 0f));
            }
            // The five smoke columns step along z from 66 to 146, with random x between -118 and
            // -94 near the wall. Each column also gets a flame and a point light, which is added
            // to pitBraziers.
            for (int i = 0; i < 5; i++)                                 // smoke columns ring through the camp
            {
                Vector3 at = new Vector3(-118f + (float)rng.NextDouble() * 24f, wt, 66f + i * 20f);
                PitEmitter(r, at + Vector3.up * 4, 4f, 14f, new Vector2(9, 18), new Vector2(9, 14), 3.4f, PitGrad(new Color(0.3f, 0.26f, 0.24f), new Color(0.2f, 0.18f, 0.17f), new Color(0.1f, 0.1f, 0.1f), 0.55f), -0.02f, true);
                HallFlame(r, at, 7f);
                var l = new GameObject("Burning light").AddComponent<Light>(); l.transform.SetParent(r, false); l.transform.localPosition = at + Vector3.up * 6f; l.type = LightType.Point; l.range = 36f; l.intensity = 2.6f; l.color = new Color(1f, 0.42f, 0.14f); pitBraziers.Add(l);
            }
            for (int i = 0; i < 6; i++)                                 // smoke drifting over the whole hillside
                PitEmitter(r, new Vector3(-50f + i * 22f, -11f, 70f + (i % 3) * 14f), 5f, 10f, new Vector2(10, 22), new Vector2(10, 16), 3f,
                    PitGrad(new Color(0.34f, 0.3f, 0.28f), new Color(0.22f, 0.2f, 0.19f), new Color(0.1f, 0.1f, 0.1f), 0.4f), -0.02f, true);
            // Rim torches beside the throne dais
            foreach (float f in new[] {-1f, 1f})
            {
                // The torch stand point sits at y = 2.3. The post runs from -12 up to 2.45, the
                // flame sits at 2.6 and the light at 3.5.
                var tp = new Vector3(f * 9f, 1.4f + 0.9f, 6.7f);          // on the stone, beside the throne dais
                float h = tp.y + 0.15f;
                PitBox(r, new Vector3(tp.x, (h - 12f) * 0.5f, tp.z), new Vector3(0.28f, h + 12f, 0.28f), darkM);
                HallFlame(r, tp + Vector3.up * 0.3f, 1.6f);
                var l = new GameObject("Rim torch").AddComponent<Light>(); l.transform.SetParent(r, false); l.transform.localPosition = tp + Vector3.up * 1.2f; l.type = LightType.Point; l.range = 16f; l.intensity = 1.6f; l.color = new Color(1f, 0.6f, 0.3f); pitBraziers.Add(l);
            }
            PitSky(false);
            // With exponential density 0.0042, the fog factor at 200 units is exp(-0.84), about
            // 0.43, so the far hills at roughly 200 to 260 units fade strongly. The fog colour
            // matches the camera background set at the end of the build, so the fog blends into
            // the background colour.
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.0042f;
            RenderSettings.fogColor = new Color(0.34f, 0.24f, 0.2f);
            RenderSettings.ambientLight = new Color(0.34f, 0.28f, 0.27f);

            // ---------- The cast: the Prince, his knights, the red ranks, Buck and his escort ----------
            HallActor(r, "Jordan", "WK_Heavy_Infantry_B_purple", new Vector3(2.8f, 0, 0.6f), 5f, 2.15f);
            var blue = new[] {"WK_Heavy_Infantry_A_blue", "WK_Spearman_A_blue", "WK_Light_Infantry_A_blue", "WK_Spearman_B_blue", "WK_Heavy_Infantry_A_blue", "WK_Archer_A_blue"};
            // Even i go to the left (sx = -1) and odd i to the right. Each pair, i / 2, steps 1.9
            // further out and 0.35 further back: i = 0 lands at (-5.5, 1.0) and i = 11 at (15,
            // -0.75). The angle argument is mirrored by sx.
            for (int i = 0; i < 12; i++)                            // his knights, on either side of him
            { float sx = i % 2 == 0 ? -1f : 1f, x = sx * (5.5f + (i / 2) * 1.9f), z = 1.0f - (i / 2) * 0.35f;
              HallActor(r, "Ally" + i, blue[i % blue.Length], new Vector3(x, 0, z), sx * -12f, 1.95f); }
            var reds = new[] {"WK_Light_Infantry_A_red", "WK_Spearman_A_red", "WK_Heavy_Infantry_A_red", "WK_Spearman_B_red", "WK_Light_Infantry_B_red", "WK_Archer_B_red"};
            int rankNo = 0;
            // There are three rows of nine slots, and each slot is filled only when rng.Next(4) is
            // not 0, a 3 in 4 chance. rankNo counts only the actors actually placed, so their
            // names run on without gaps.
            for (int row = 0; row < 3; row++)                       // ranks of the red men on the slope, as far as the mist
                for (int i = -4; i <= 4; i++)
                    if (rng.Next(4) != 0) { float x = i * 3.4f + (float)(rng.NextDouble() - 0.5) * 1.2f, z = 56f + row * 4.2f;
                        HallActor(r, "Rank" + (rankNo++), reds[rng.Next(reds.Length)], new Vector3(x, RidgeH(x, z), z), 180 + (float)(rng.NextDouble() - 0.5) * 12f, 1.9f); }
            for (int i = 0; i < 5; i++)                             // catapults on the slope
                HallActor(r, "Engine" + i, "WK_Catapult_red", new Vector3(-34f + i * 17f, RidgeH(-34f + i * 17f, 66f), 66f), 180, 3.4f);
            // Partner B stands 1.3 further along x, and the two angle values (70 and -110) differ
            // by 180. Both types alternate with i parity.
            for (int i = 0; i < 7; i++)                             // drilling pairs, sparring
            {
                float x = -16f + i * 5.4f + (float)(rng.NextDouble() - 0.5) * 2f, z = 14f + (i % 3) * 5f;
                HallActor(r, "DuelA" + i, i % 2 == 0 ? "WK_Heavy_Infantry_A_blue" : "WK_Spearman_A_blue", new Vector3(x, RidgeH(x, z), z), 70, 1.9f);
                HallActor(r, "DuelB" + i, i % 2 == 0 ? "WK_Light_Infantry_B_red" : "WK_Heavy_Infantry_A_red", new Vector3(x + 1.3f, RidgeH(x + 1.3f, z), z), -110, 1.9f);
                // A pair is stored only when both models are found under the names just passed to
                // HallActor, so ridgeDuels never holds a null half.
                hallModels.TryGetValue("DuelA" + i, out var da); hallModels.TryGetValue("DuelB" + i, out var db);
                if (da != null && db != null) ridgeDuels.Add((da, db));
            }
            // Resetting the beat lets RidgeDirector fire beat 1 again after a rebuild.
            ridgeBeat = 0;
            // The walk-down: Buck and his six escorts, hidden until their beat
            HallActor(r, "Buck", "WK_Heavy_Infantry_B_black", new Vector3(0, 0, 6.2f), 180, 2.75f);
            var esc = new[] {"WK_Heavy_Infantry_A_red", "WK_Spearman_A_red", "WK_Heavy_Infantry_A_red", "WK_Spearman_B_red", "WK_Light_Infantry_A_red", "WK_Spearman_A_red"};
            var escPos = new[] {new Vector3(-3.4f, 0, 5.2f), new Vector3(-1.9f, 0, 7f), new Vector3(1.9f, 0, 7f), new Vector3(3.4f, 0, 5.2f), new Vector3(-5.2f, 0, 3.6f), new Vector3(5.2f, 0, 3.6f)};
            for (int i = 0; i < esc.Length; i++)
                HallActor(r, "Esc" + i, esc[i], escPos[i], 180 + (i % 2 == 0 ? 14f : -14f), 1.95f);

            hallSpeakers.Clear();
            HallPortrait("Jordan", "Prince Jordan", 1.85f);
            HallPortrait("Buck", "Buck Ironhead", 2.4f);
            // These seven actors start inactive. RidgeShow looks them up by the same names to
            // bring them back.
            foreach (string n in new[] {"Buck", "Esc0", "Esc1", "Esc2", "Esc3", "Esc4", "Esc5"})
                if (hallCast.TryGetValue(n, out var g) && g != null) g.SetActive(false);

            // The background matches the fog colour above, so the sky behind unfogged areas shows
            // no seam.
            cam.backgroundColor = new Color(0.34f, 0.24f, 0.2f);
        }
        // One combined body for a mass of men.
        static void Action3(Transform root, List<CombineInstance> parts, Material m, string name)
        {
            // An empty list creates no object at all. Otherwise the parts are merged into one
            // submesh with each instance's matrix baked in. The 32-bit index format lifts the
            // 65,535-vertex limit of 16-bit indices. The object is parented without keeping world
            // position, so the baked coordinates stay relative to root.
            if (parts.Count == 0) return;
            var combined = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            combined.CombineMeshes(parts.ToArray(), true, true);
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = combined;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
        }

        // The opening flight over the ridge, ending in the hold shot.
        IEnumerator RidgeEstablish()
        {
            // Reset all shared camera state so that nothing from a previous cinematic (roll,
            // shake, a tracked body, skip) leaks into this one.
            arenaSkip = false; cineRotInit = false; cineRoll = 0; cineShake = 0;
            cineHovering = false; cineLookOverride = false; cineBody = null; cineFov = 66f;
            arenaBars = 0f; cineEnding = false;
            hallHoldPos = new Vector3(0.6f, 2.3f, -1f); hallHoldLook = new Vector3(0, 6, 60);
            cineCamPos = new Vector3(0f, 1.6f, -13.2f); cineCamLook = new Vector3(0, 1.8f, 12f);
            // Place the camera and seed cineRot directly at the first pose, so the flight starts
            // already in place.
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = Quaternion.LookRotation(cineCamLook - cineCamPos);
            cineRot = cam.transform.rotation; cineRotInit = true; cineFovNow = 66f;
            targetPos = pitOrigin + cineCamPos;
            cam.farClipPlane = 520f;

            // Realtime waiting is not affected by Time.timeScale.
            yield return new WaitForSecondsRealtime(0.4f);
            Sfx.Play("whoosh", 0.5f, 0.4f);
            // Low flight to the ridge: the camp and the plain spread out before you as it comes
            yield return CineFor(3.4f, t =>
            {
                float e = Ease(t);
                cineCamPos = Vector3.Lerp(new Vector3(0, 1.6f, -13.2f), new Vector3(0, 1.7f, -2.5f), e);
                cineCamLook = Vector3.Lerp(new Vector3(0, 1.8f, 12), new Vector3(0, 1.2f, 20), e);
            });

            // The whole host in view: the plain and the camp reaching up the ridge
            if (!arenaSkip) Sfx.Play("mroar", 0.55f, 0.45f);
            // A skip flagged during the first flight drops both later shots. Each shot starts from
            // the exact pose the previous one ended on: position (0, 1.7, -2.5), then (0, 4.2,
            // 5.2), and look target (70, 6, 86).
            if (!arenaSkip) yield return CineFor(6.0f, t =>
            {
                float e = Ease(t);
                // Position uses t * 1.6 clamped, so it arrives at t = 0.625 and then holds while
                // the look target keeps panning. Field of view follows sin(t * pi), peaking at 74
                // at mid-shot and back to 66 at the end.
                cineCamPos = Vector3.Lerp(new Vector3(0, 1.7f, -2.5f), new Vector3(0, 4.2f, 5.2f), Ease(Mathf.Clamp01(t * 1.6f)));
                cineCamLook = new Vector3(Mathf.Lerp(-70f, 70f, e), Mathf.Lerp(4f, 6f, e), Mathf.Lerp(92f, 86f, e));
                cineFov = Mathf.Lerp(66f, 74f, Mathf.Sin(t * Mathf.PI));
            });
            // The drop into the hold shot
            if (!arenaSkip) yield return CineFor(3.2f, t =>
            {
                float e = Ease(t);
                cineCamPos = Vector3.Lerp(new Vector3(0, 4.2f, 5.2f), hallHoldPos, e);
                cineCamLook = Vector3.Lerp(new Vector3(70, 6f, 86), hallHoldLook, e);
                cineFov = Mathf.Lerp(66f, 64f, e);
            });

            // Clearing hallCine is what lets RidgeDirector start reacting. The hold loop takes
            // over the camera from here.
            cineEnding = true;
            arenaSkip = false;
            // Settle into the hold shot
            targetPos = pitOrigin + new Vector3(0, 1.7f, 3f);
            hallCine = false; hallHold = true;
            StartCoroutine(HallHoldLoop());
        }

        IEnumerator RidgeWalkIn()
        {
            busy = true;
            // The march direction is the camera's forward with its height dropped, stretched to 33
            // units, so the actors walk away from the viewer across the ground.
            Vector3 dir = cam.transform.forward; dir.y = 0; dir = dir.normalized * 33f;
            Vector3 org = pitOrigin;
            foreach (FoeActor a in actors)
                if (a != null) { a.walkGround = wp => org.y + RidgeFootY(wp.x - org.x, wp.z - org.z); a.WalkIn(dir, 6.8f, 0f); }
            Sfx.Play("mroar", 0.7f, 0.55f);
            Sfx.Play("whoosh", 0.5f, 0.7f);
            float stepT = 0f;
            // The march sound runs for at most 7 seconds and stops early once the state leaves
            // Combat. Either way busy is cleared afterwards.
            for (float t = 0f; t < 7f && state == State.Combat; t += Time.deltaTime)
            {
                stepT -= Time.deltaTime;
                // A step sound plays every 0.4 seconds, with volume rising from 0.12 by 0.1 per
                // second, reaching about 0.82 by the end.
                if (stepT <= 0f) { stepT = 0.4f; Sfx.Play("armorhit", Mathf.Clamp01(0.12f + t * 0.1f), 0.5f); }
                yield return null;
            }
            busy = false;
        }

        void RidgeDirector()
        {
            // Beats are read only while a script is running and no cinematic owns the camera.
            if (state != State.Script || scriptHost == null || hallCine) return;
            string snap = scriptHost.Snapshot();
            // Phrases are tested from the highest beat down, so the highest matching beat wins. A
            // snapshot holding both "hiding place" and "take you away" gives beat 3.
            int b = snap.Contains("Anything you wish is yours") ? 6 : snap.Contains("Victory at last") ? 5
                  : snap.Contains("final defeat of Jordan") ? 4 : snap.Contains("take you away") ? 3
                  : snap.Contains("cowering in the shadows") ? 2 : snap.Contains("hiding place") ? 1 : 0;
            // Text with no known phrase, or the beat already shown, does nothing. RidgeBeat is
            // called once per change to a new nonzero beat.
            if (b == 0 || b == ridgeBeat) return;
            ridgeBeat = b;
            RidgeBeat(b);
        }

        /// <summary>
        /// Missing or destroyed names are ignored. RidgeModel likewise returns null for an unknown
        /// name.
        /// </summary>
        void RidgeShow(string n, bool on) { if (hallCast.TryGetValue(n, out var g) && g != null) g.SetActive(on); }
        FoeModel RidgeModel(string n) { return hallModels.TryGetValue(n, out var m) ? m : null; }
    }
}
