/*
 * Builds one of four night arrival scenes for a numeric id, then plays it as a coroutine of timed
 * camera runs. Ids 78, 87 and 90 each get their own set, and any other id falls through to the
 * river bridge; every branch fills the camera's start and end points p0/l0 and p1/l1. The marsh
 * (78) then plays its own barge crossing and returns early. The others share one tail: place the
 * party, glide the camera for nine seconds, and swing the drawbridge down only where one was
 * built. The FilmRun lambdas steer the camera through filmPos and filmLook, and a skip request
 * after the first quarter sets filmSkipAll, which bars the drawbridge run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// All props are made in one pass before the first yield, so the whole set exists before
        /// any run starts; after that only transforms, camera fields and sounds change.
        /// </summary>
        IEnumerator FilmArrival(int id)
        {
            // The take is keyed from the id, so id 90 gives "arrive90", and it is opened before
            // any prop is created.
            FilmBegin("arrive" + id, true, 1);
            // These materials are shared by every branch and used loosely: grass carries a plank
            // texture tiled 2×2 and serves for decks, walkways and walls, while leaf is a rock
            // material used for thatch.
            Material grass = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Planks(new Color(0.42f, 0.32f, 0.22f), 3) };
            grass.mainTextureScale = new Vector2(2, 2);
            Material ochre = FilmMat(new Color(0.16f, 0.12f, 0.09f), 0.1f, 0);
            Material stone = FilmStone(new Color(0.56f, 0.55f, 0.53f), 4, 6, 3);
            Material red = FilmMat(new Color(0.45f, 0.2f, 0.14f), 0.1f, 0);
            Material leaf = FilmRock(new Color(0.5f, 0.44f, 0.24f), 12, 3);
            // Seeding with the id makes the jittered layouts repeat from one showing of the same
            // arrival to the next.
            System.Random rng = new System.Random(id);
            // Stays null unless id 90 builds the drawbridge; the shared tail tests it to decide
            // whether the bridge sequence plays.
            Transform drawHinge = null;
            // Filled only by the marsh branch, which later stands folk on these points.
            List<Vector3> torchFlames = new List<Vector3>();
            // Each branch assigns all four, which the shared tail needs before its camera run.
            Vector3 p0, p1, l0, l1;

            if (id == 78)
            {
                // Whitethorn Marsh at night — quag-lights over black water.
                Color sky = new Color(0.36f, 0.42f, 0.34f);
                // Fog, ambient and background are set only for the marsh; the other branches leave
                // RenderSettings as they were.
                RenderSettings.fogColor = sky; RenderSettings.fogDensity = 0.02f; RenderSettings.ambientLight = new Color(0.4f, 0.46f, 0.4f);
                cam.backgroundColor = sky;
                Material black = FilmMat(new Color(0.1f, 0.14f, 0.09f), 0.85f, 0);
                PitObj("Bog", FR, FilmDisc(260, 0f, 36, 0), black);
                // Sixteen stilt huts in a 4×4 grid: i%4 picks the column, giving x of -16.5, -5.5,
                // 5.5 or 16.5 plus up to 4 of jitter, and integer i/4 picks the row, giving z of
                // 24, 36, 48 or 60 plus jitter.
                for (int i = 0; i < 16; i++)
                {
                    float x = (i % 4 - 1.5f) * 11f + (float)rng.NextDouble() * 4f;
                    float z = 24f + i / 4 * 12f + (float)rng.NextDouble() * 4f;
                    // The hut radius runs from 3 to 4.6 and sets the stilt spread, the platform
                    // and body widths and the thatch size.
                    float r = 3f + (float)rng.NextDouble() * 1.6f;
                    // Four stilts stand at the corners, 0.8 × r out from the centre on both axes.
                    foreach (float s in new float[] { -1, 1 })
                        foreach (float t in new float[] { -1, 1 })
                            FilmBox(new Vector3(x + s * r * 0.8f, 1.3f, z + t * r * 0.8f), new Vector3(0.24f, 2.6f, 0.24f), ochre);
                    FilmBox(new Vector3(x, 2.7f, z), new Vector3(r * 2.2f, 0.2f, r * 2.2f), grass);
                    FilmBox(new Vector3(x, 4.0f, z), new Vector3(r * 1.7f, 2.4f, r * 1.7f), grass);
                    PitObj("Thatch", FR, PitCone(r * 1.5f, 0.2f, 5.2f, 7.4f, 4, false, false, 3), leaf).transform.localPosition = new Vector3(x, 0, z);
                    // The plank walkway reaches 5.5 east toward the next hut in the row, so the
                    // last column (i%4 == 3) has none.
                    if (i % 4 != 3) FilmBox(new Vector3(x + 5.5f, 2.72f, z), new Vector3(7f, 0.14f, 1.3f), grass);
                    // Only the front row gets walkway points, and it skips i = 3, so exactly three
                    // points are stored, for i = 0, 1 and 2, at walkway height 2.79.
                    if (i % 4 != 3 && i < 4) torchFlames.Add(new Vector3(x + 5.5f, 2.79f, z));
                    // i%3 == 0 picks huts 0, 3, 6, 9, 12 and 15 for a flame and a warm light on
                    // their south-west corner.
                    if (i % 3 == 0) { HallFlame(FR, new Vector3(x + r * 0.9f, 3.3f, z - r * 0.9f), 0.5f); FilmLight(new Vector3(x + r, 3.6f, z - r), new Color(1, 0.7f, 0.4f), 9, 1.4f, true); }
                }
                // Thirty leaning posts scattered over x from -60 to 60 and z from -10 to 80, each
                // tilted up to 10 degrees on x and z.
                for (int i = 0; i < 30; i++)
                {
                    float x = -60f + (float)rng.NextDouble() * 120f, z = -10f + (float)rng.NextDouble() * 90f;
                    FilmPrim(PrimitiveType.Cylinder, new Vector3(x, 2.5f, z), new Vector3(0.3f, 2.5f + (float)rng.NextDouble() * 2f, 0.3f), ochre).transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 20 - 10, 0, (float)rng.NextDouble() * 20 - 10);
                }
                // Eight glowing spheres with green lights; x steps 8 from -30, height cycles 1,
                // 1.5, 2 and z cycles 6, 20, 34, 48.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = new Vector3(-30f + i * 8f, 1f + i % 3 * 0.5f, 6f + i % 4 * 14f);
                    FilmPrim(PrimitiveType.Sphere, p, Vector3.one * 0.2f, FilmGlow(new Color(0.35f, 0.9f, 0.4f), 1.3f));
                    FilmLight(p, new Color(0.5f, 1, 0.5f), 7, 1.4f, true);
                }
                // Ten emitters spread at x from -40 in steps of 9, cycling through z 10, 32 and
                // 54.
                for (int i = 0; i < 10; i++) PitEmitter(FR, new Vector3(-40f + i * 9f, 0.2f, 10f + i % 3 * 22f), 4, 5, new Vector2(5, 9), new Vector2(7, 11), 0.5f, PitGrad(new Color(0.8f, 0.85f, 0.8f), new Color(0.7f, 0.75f, 0.7f), new Color(0.6f, 0.65f, 0.6f), 0.22f), 0f, true);
                // The camera later glides from a high south-west view down to eye level while
                // looking further into the village.
                p0 = new Vector3(-22, 9, -18); l0 = new Vector3(0, 3, 26); p1 = new Vector3(-6, 4, 4); l1 = new Vector3(6, 3.4f, 30);
            }
            else if (id == 87) // Ferry Landing — night dock, ships moored, light tower blazing
            {
                // The sea texture is tiled 120×120 across the 500-wide disc and made glossy so
                // lights reflect.
                Material nightsea = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Water(new Color(0.05f, 0.2f, 0.4f), new Color(0.55f, 0.78f, 0.95f), 3) };
                nightsea.mainTextureScale = new Vector2(120, 120); nightsea.SetFloat("_Glossiness", 0.86f);
                PitObj("Harbour", FR, FilmDisc(500, 0f, 40, 0), nightsea);
                FilmBox(new Vector3(0, 0.6f, 40), new Vector3(160, 1.4f, 30), stone);                          // the slipway
                FilmBox(new Vector3(-50, 0.6f, 6), new Vector3(8, 1.4f, 60), stone);                           // the north pier
                // The tower's glow sphere and its strong light sit at y 17, just over the 16-high
                // cone.
                PitObj("Light tower", FR, PitCone(3f, 2.2f, 1.2f, 16f, 12, false, false, 4), stone).transform.localPosition = new Vector3(-50, 0, -20);
                FilmPrim(PrimitiveType.Sphere, new Vector3(-50, 17, -20), Vector3.one * 2, FilmGlow(new Color(1, 0.85f, 0.5f), 3));
                FilmLight(new Vector3(-50, 17, -20), new Color(1, 0.85f, 0.5f), 60, 2, true);
                // Twelve houses along x from -66 to 66, staggered between z 44 and 47; every third
                // house is stone, and heights vary from 6 to 11.
                for (int i = 0; i < 12; i++) // the town
                {
                    float x = -66 + i * 12f; float h = 6 + (float)rng.NextDouble() * 5;
                    FilmBox(new Vector3(x, 1.3f + h * 0.5f, 44 + i % 2 * 3), new Vector3(10, h, 9), i % 3 == 0 ? stone : grass);
                    // The roof sits on top of the box at 1.3 + h, and the 45 degree turn lines the
                    // four-sided cone up with the box's faces.
                    GameObject rf = PitObj("Roof", FR, PitCone(7.6f, 0.3f, 0f, 3.6f, 4, false, false, 3), red); rf.transform.localPosition = new Vector3(x, 1.3f + h, 44 + i % 2 * 3); rf.transform.localRotation = Quaternion.Euler(0, 45, 0);
                }
                for (int i = 0; i < 4; i++) // ships moored at the slips
                {
                    // Four ships at x -30, -11, 8 and 27; odd ships sit 4 closer and turn an extra
                    // 8 degrees so the row is not uniform.
                    Transform ship = new GameObject("Moored ship").transform; ship.SetParent(FR, false); ship.localPosition = new Vector3(-30 + i * 19f, 0, 20 - i % 2 * 4); ship.localRotation = Quaternion.Euler(0, 90 + i % 2 * 8, 0);
                    ship.gameObject.AddComponent<FerryBob>().baseY = 0;
                    // Every hull, deck, bow, mast and yard part below is parented to ship, so
                    // whatever moves the root carries them all.
                    FilmBox(new Vector3(0, 0.6f, 0), new Vector3(3.4f, 2, 11), ochre, ship);
                    FilmBox(new Vector3(0, 1.62f, 0), new Vector3(3.2f, 0.08f, 10.8f), grass, ship);
                    foreach (float s in new float[] { -1, 1 }) FilmBox(new Vector3(s * 0.9f, 0.6f, 6.6f), new Vector3(0.3f, 2f, 4), ochre, ship).transform.localRotation = Quaternion.Euler(0, -s * 26, 0);
                    FilmPrim(PrimitiveType.Cylinder, new Vector3(0, 6.5f, 0.5f), new Vector3(0.28f, 5f, 0.28f), ochre, ship);
                    FilmBox(new Vector3(0, 9.4f, 0.5f), new Vector3(7, 0.5f, 0.5f), FilmMat(new Color(0.85f, 0.8f, 0.68f), 0.1f, 0), ship);
                    FilmBox(new Vector3(0, 2.6f, -3.8f), new Vector3(3.4f, 2, 2.6f), ochre, ship);
                }
                // Eight model names, one for each dock actor in the loop below.
                string[] dk = { "BRB_Worker_tan", "WK_Worker_A_blue", "BRB_Light_Infantry_A_brown", "WK_Mage_A_red", "Assassin_2", "BRB_Worker_brown", "WK_Worker_B_green", "BRB_Archer_green" };
                // Dock folk spaced 6.5 apart from x -24, cycling back through z 30, 32 and 34,
                // with yaw stepping 47 degrees so each faces a different way.
                for (int i = 0; i < 8; i++) FilmActor("Dock" + i, dk[i], new Vector3(-24f + i * 6.5f, 1.3f, 30f + i % 3 * 2), 120f + i * 47f, 1.8f);
                // Ten short cylinders along z 27, with a box beside every third one (i = 0, 3, 6,
                // 9).
                for (int i = 0; i < 10; i++) { FilmPrim(PrimitiveType.Cylinder, new Vector3(-28f + i * 5.6f, 1.9f, 27), new Vector3(0.9f, 0.6f, 0.9f), grass); if (i % 3 == 0) FilmBox(new Vector3(-26f + i * 5.6f, 1.9f, 28.4f), new Vector3(1.3f, 1.2f, 1.3f), grass); }
                p0 = new Vector3(30, 14, -30); l0 = new Vector3(-6, 3, 30); p1 = new Vector3(8, 4.5f, 8); l1 = new Vector3(-10, 4, 34);
            }
            else if (id == 90) // Southgate at night — the drawbridge lifts as they arrive
            {
                // Flagstones are tiled 40×40 over the 300-wide ground disc.
                Material cobble = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Flagstones(new Color(0.5f, 0.5f, 0.5f), 6) };
                cobble.mainTextureScale = new Vector2(40, 40);
                PitObj("Ground", FR, FilmDisc(300, 0f, 36, 0), cobble);
                Material blueRoof = FilmMat(new Color(0.15f, 0.2f, 0.5f), 0.1f, 0);
                // Each wall is 56 long centred at ±34, spanning 6 to 62 on its side and leaving a
                // 12-wide gap at the centre for the gate.
                foreach (float s in new float[] { -1, 1 })
                {
                    FilmBox(new Vector3(s * 34, 7, 30), new Vector3(56, 14, 4), stone);
                    // Fourteen merlons per side from x 8 to 60 in steps of 4, along the wall top
                    // at 14.7.
                    for (int i = 0; i < 14; i++) FilmBox(new Vector3(s * (8f + i * 4f), 14.7f, 28.3f), new Vector3(2.2f, 1.4f, 0.8f), stone);
                    PitObj("Gate tower", FR, PitCone(4.6f, 4.2f, 0, 20, 12, false, false, 5), stone).transform.localPosition = new Vector3(s * 7.6f, 0, 29);
                    PitObj("Tower cap", FR, PitCone(5.2f, 0.2f, 20, 25, 12, false, false, 4), blueRoof).transform.localPosition = new Vector3(s * 7.6f, 0, 29);
                    HallQuad(FR, new Vector3(s * 7.6f, 11.0f, 24.3f), Vector3.zero, new Vector2(2, 6), blueRoof);
                }
                // The lintel bridges the 12-wide gap above the gateway, from y 8 to 14.
                FilmBox(new Vector3(0, 11.0f, 30), new Vector3(12, 6, 4), stone);
                FilmBox(new Vector3(0, 0.02f, 26.1f), new Vector3(130, 0.04f, 3), FilmMat(new Color(0.05f, 0.09f, 0.12f), 0.9f, 0)); // the moat
                // The hinge sits at the foot of the gateway just behind the moat; the leaf and its
                // fittings hang from it, so rotating drawHinge alone swings the whole bridge.
                drawHinge = new GameObject("Drawbridge").transform; drawHinge.SetParent(FR, false); drawHinge.localPosition = new Vector3(0, 0.16f, 28.1f);
                // The leaf is centred 3.9 above the hinge with height 7.8, so it stands upright
                // from the hinge at rest.
                FilmBox(new Vector3(0, 3.9f, 0), new Vector3(5.8f, 7.8f, 0.3f), grass, drawHinge);
                foreach (float l in new float[] { 0.9f, 3.9f, 6.9f }) FilmBox(new Vector3(0, l, -0.17f), new Vector3(5.8f, 0.35f, 0.06f), ochre, drawHinge);
                foreach (float s in new float[] { -1, 1 }) FilmBox(new Vector3(s * 2.75f, 3.9f, -0.17f), new Vector3(0.3f, 7.8f, 0.06f), ochre, drawHinge);
                Material iron = FilmMat(new Color(0.17f, 0.17f, 0.19f), 0.45f, 0.75f);
                // One chain per side, running from a pin on the wall at x ±2.55, y 9.3 to a
                // fitting near the top of the leaf.
                foreach (float s in new float[] { -1, 1 })
                {
                    Vector3 pin = new Vector3(s * 2.55f, 9.3f, 27.9f);
                    FilmBox(pin + new Vector3(0, 0, 0.06f), new Vector3(0.7f, 0.8f, 0.12f), FilmMat(new Color(0.02f, 0.02f, 0.025f), 0.1f, 0));
                    FilmBox(pin + new Vector3(0, 0.46f, 0), new Vector3(0.9f, 0.14f, 0.2f), iron);
                    FilmBox(pin + new Vector3(0, -0.46f, 0), new Vector3(0.9f, 0.14f, 0.2f), iron);
                    foreach (float x in new float[] { -0.4f, 0.4f }) FilmBox(pin + new Vector3(x, 0, 0), new Vector3(0.12f, 0.9f, 0.2f), iron);
                    // chainEnd is parented to drawHinge, so it follows the leaf as it swings,
                    // while the chain itself hangs from FR at the pin.
                    GameObject chainEnd = FilmBox(new Vector3(s * 2.55f, 7.45f, -0.26f), new Vector3(0.34f, 0.34f, 0.14f), iron, drawHinge);
                    FilmChain chain = new GameObject("Drawbridge chain").AddComponent<FilmChain>();
                    chain.transform.SetParent(FR, false); chain.transform.localPosition = pin; chain.end = chainEnd.transform;
                    // Forty-six links are handed to the chain, alternating flat and upright sizes
                    // so neighbours look interlocked.
                    for (int i = 0; i < 46; i++) chain.links.Add(FilmBox(Vector3.zero, i % 2 == 0 ? new Vector3(0.2f, 0.07f, 0.3f) : new Vector3(0.07f, 0.2f, 0.3f), iron, chain.transform).transform);
                }
                FilmBox(new Vector3(0, 0.04f, 31f), new Vector3(6, 0.08f, 6), cobble);
                FilmLight(new Vector3(0, 5f, 33f), new Color(1, 0.8f, 0.55f), 16, 1.6f, false);
                PitObj("Officials' tower", FR, PitCone(7f, 6f, 0f, 44f, 8, false, false, 6), stone).transform.localPosition = new Vector3(18, 0, 62);
                PitObj("Officials' roof", FR, PitCone(8f, 0.3f, 44f, 54f, 8, false, false, 4), blueRoof).transform.localPosition = new Vector3(18, 0, 62);
                // Fourteen houses from x -50 in steps of 8 with random height and depth.
                for (int i = 0; i < 14; i++) // the lit town behind the walls
                {
                    float bx = -50 + i * 8f, bh = 8 + (float)rng.NextDouble() * 8, bz = 46 + (float)rng.NextDouble() * 20;
                    // i = 6 and 7 fall at x -2 and 6, where 7-wide boxes would block the street
                    // behind the gate, so they are skipped.
                    if (i != 6 && i != 7) FilmBox(new Vector3(bx, bh * 0.5f, bz), new Vector3(7, bh, 7), stone);
                }
                // Paired houses line the street at x ±7.2 from z 40 to 85; heights cycle 6, 8 and
                // 10, and even rows get a flame and a light.
                for (int i = 0; i < 6; i++)
                    foreach (float s in new float[] { -1, 1 })
                    {
                        float wh = 6 + i % 3 * 2; FilmBox(new Vector3(s * 7.2f, wh * 0.5f, 40 + i * 9), new Vector3(6, wh, 7.5f), i % 2 == 0 ? stone : grass);
                        if (i % 2 == 0) { HallFlame(FR, new Vector3(s * 3.9f, 3.2f, 40 + i * 9), 0.5f); FilmLight(new Vector3(s * 3.4f, 3.4f, 40 + i * 9), new Color(1, 0.72f, 0.4f), 10, 1.4f, true); }
                    }
                FilmBox(new Vector3(0, 9, 100), new Vector3(16, 18, 8), stone);
                PitObj("Keep roof", FR, PitCone(11f, 0.3f, 18f, 25f, 4, false, false, 4), blueRoof).transform.localPosition = new Vector3(0, 0, 100);
                for (int i = 0; i < 4; i++) FilmActor("Townsman" + i, i % 2 == 0 ? "WK_Worker_A_blue" : "BRB_Worker_tan", new Vector3(-1.6f + i * 1.1f, 0, 38f + i * 5), 160f + i * 20, 1.75f);
                // Even guards stand west and face +90, odd ones east and face -90, so they face
                // each other across the road; i/2 steps them out from 3.6 to 8.4 and back in z
                // from 24 to 16.8.
                for (int i = 0; i < 8; i++) FilmActor("Guard" + i, i % 2 == 0 ? "WK_Heavy_Infantry_A_blue" : "WK_Spearman_A_blue", new Vector3((i % 2 == 0 ? -1f : 1f) * (3.6f + i / 2 * 1.6f), 0, 24f - i / 2 * 2.4f), i % 2 == 0 ? 90 : -90, 1.95f);
                FilmBox(new Vector3(5.4f, 0.55f, 16), new Vector3(2.2f, 1.1f, 1.2f), grass); // the decree on its trestle
                FilmActor("Official", "WK_Mage_B_blue", new Vector3(5.4f, 0, 17.4f), 200, 1.8f);
                p0 = new Vector3(-24, 12, -24); l0 = new Vector3(4, 10, 30); p1 = new Vector3(-3, 2.4f, 4); l1 = new Vector3(2, 7, 30);
            }
            else // the river bridge between two pairs of gatehouses, sentries on the deck
            {
                // The fallthrough branch (any id but 78, 87 and 90) builds the river crossing.
                Material wet = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Water(new Color(0.05f, 0.2f, 0.38f), new Color(0.6f, 0.82f, 0.95f), 5) };
                wet.mainTextureScale = new Vector2(120, 120); wet.SetFloat("_Glossiness", 0.86f);
                PitObj("River", FR, FilmDisc(500, 0f, 40, 0), wet);
                Material dry = FilmRock(new Color(0.4f, 0.5f, 0.32f), 6, 20);
                // Two 400-wide banks at z -40 and 130 border the water.
                FilmBox(new Vector3(0, 1, -40), new Vector3(400, 2.4f, 50), dry); FilmBox(new Vector3(0, 1, 130), new Vector3(400, 2.4f, 50), dry);
                // The deck is 122 long centred at z 45, so it spans z -16 to 106, with its top at
                // 6.9.
                FilmBox(new Vector3(0, 6.4f, 45), new Vector3(7, 1, 122), stone);
                foreach (float s in new float[] { -1, 1 }) FilmBox(new Vector3(s * 3.6f, 7.4f, 45), new Vector3(.5f, 1.2f, 122), stone);
                // Nine piers every 13.5 from z -8 to 100.
                for (int i = 0; i < 9; i++)
                {
                    PitObj("Pier", FR, PitCone(2.6f, 2.2f, -1f, 6, 10, false, false, 3), stone).transform.localPosition = new Vector3(0, 0, -8 + i * 13.5f);
                    // Even piers get a torch post and flame on each rail, and only piers 0, 4 and
                    // 8 also get a light.
                    if (i % 2 == 0) foreach (float s in new float[] { -1, 1 }) { FilmBox(new Vector3(s * 3.6f, 9.4f, -8 + i * 13.5f), new Vector3(.3f, 3, .3f), ochre); HallFlame(FR, new Vector3(s * 3.6f, 11, -8 + i * 13.5f), 0.7f); if (i % 4 == 0) FilmLight(new Vector3(s * 3, 11.5f, -8 + i * 13.5f), new Color(1, 0.7f, 0.4f), 14, 1.6f, true); }
                }
                // A gatehouse pair with a connecting block at each end of the deck, z -14 and 104.
                foreach (float z in new float[] { -14, 104 })
                {
                    foreach (float s in new float[] { -1, 1 })
                    {
                        PitObj("Gatehouse", FR, PitCone(4, 3.6f, 0, 22, 10, false, false, 5), stone).transform.localPosition = new Vector3(s * 6.4f, 0, z);
                        PitObj("Gatehouse roof", FR, PitCone(4.6f, 0.2f, 22, 27, 10, false, false, 4), red).transform.localPosition = new Vector3(s * 6.4f, 0, z);
                    }
                    FilmBox(new Vector3(0, 15, z), new Vector3(9, 5, 3), stone);
                }
                FilmBox(new Vector3(-22, 5.2f, -24), new Vector3(22, 6, 9), stone);
                GameObject keepRoof = PitObj("Barracks roof", FR, PitCone(13f, 0.4f, 0, 4.6f, 4, false, false, 4), red);
                keepRoof.transform.localPosition = new Vector3(-22, 8.2f, -24); keepRoof.transform.localRotation = Quaternion.Euler(0, 45, 0);
                // The four-sided roof is stretched 1.25 on x and squashed to 0.55 on z to fit the
                // 22×9 barracks.
                keepRoof.transform.localScale = new Vector3(1.25f, 1, 0.55f);
                // Pitched -14.4 degrees, the 19-long ramp rises toward +z, climbing roughly 4.7
                // from the bank side to the deck.
                FilmBox(new Vector3(0, 4.28f, -25), new Vector3(7, 0.6f, 19), stone).transform.localRotation = Quaternion.Euler(-14.4f, 0, 0);
                // Six sentries alternate rails at x ∓3, standing on the deck top at 6.9, from z -6
                // in steps of 9.
                for (int i = 0; i < 6; i++) FilmActor("Sentry" + i, i % 2 == 0 ? "WK_Spearman_B_blue" : "WK_Light_Infantry_A_blue", new Vector3(i % 2 == 0 ? -3f : 3f, 6.9f, -6f + i * 9f), i % 2 == 0 ? 90 : -90, 1.9f);
                p0 = new Vector3(38, 22, 26); l0 = new Vector3(0, 7, 20); p1 = new Vector3(0.5f, 9.6f, -9.2f); l1 = new Vector3(0, 7.5f, 40);
            }

            Color gold = new Color(1, 0.72f, 0.4f);
            // The marsh arrival builds its landing and plays its own crossing here, then returns
            // before the shared tail.
            if (id == 78)
            {
                // the night landing — a lone barge, a boatman, the punts waiting
                // the landing stage on its posts, with four braziers
                FilmBox(new Vector3(0, 0.9f, 8f), new Vector3(13f, 0.2f, 7f), grass);
                // Six short posts under the landing stage, three across and two deep.
                foreach (float x in new float[] { -6.2f, 0f, 6.2f })
                    foreach (float z in new float[] { 4.8f, 11.2f })
                        FilmBox(new Vector3(x, 0.45f, z), new Vector3(0.26f, 0.9f, 0.26f), ochre);
                foreach (float x in new float[] { -6.2f, 6.2f })
                    foreach (float z in new float[] { 4.8f, 11.2f })
                    {
                        FilmBox(new Vector3(x, 2.1f, z), new Vector3(0.16f, 2.2f, 0.16f), ochre);
                        FilmBox(new Vector3(x, 3.1f, z), new Vector3(0.34f, 0.3f, 0.34f), ochre);
                        HallFlame(FR, new Vector3(x, 3.35f, z), 0.45f);
                        // Each light is pulled inward to x × 0.9 so it sits just inside its flame.
                        FilmLight(new Vector3(x * 0.9f, 3.4f, z), gold, 10, 1.5f, true);
                    }
                // the ramp up to the walkway
                FilmBox(new Vector3(0, 1.86f, 14.4f), new Vector3(2.4f, 0.14f, 6.2f), grass).transform.localRotation = Quaternion.Euler(-16, 0, 0);
                // The walkway at 2.72 matches the hut walkway height, so the folk standing at 2.79
                // are on its surface level.
                FilmBox(new Vector3(0, 2.72f, 17.8f), new Vector3(34f, 0.14f, 1.5f), grass);
                for (int i = 0; i < 8; i++) FilmBox(new Vector3(-15.5f + i * 4.4f, 1.35f, 17.8f), new Vector3(0.22f, 2.7f, 0.22f), ochre);
                // three punts, bobbing at their moorings
                for (int k = 0; k < 3; k++)
                {
                    // Three punts at hand-picked spots and yaws; all parts are children of punt.
                    Transform punt = new GameObject("Punt").transform; punt.SetParent(FR, false);
                    punt.localPosition = new Vector3(k == 0 ? -8.6f : k == 1 ? 8.8f : 10.6f, 0, k == 0 ? 7f : k == 1 ? 6f : 10f);
                    punt.localRotation = Quaternion.Euler(0, k == 0 ? 8f : k == 1 ? -14f : 70f, 0);
                    FilmBox(new Vector3(0, 0.25f, 0), new Vector3(1.3f, 0.4f, 4.4f), ochre, punt);
                    FilmBox(new Vector3(0, 0.47f, 0), new Vector3(1.1f, 0.05f, 4.1f), grass, punt);
                    punt.gameObject.AddComponent<FerryBob>().baseY = 0;
                }
                // the lone barge, empty of all but a pole and a brazier
                Transform barge = new GameObject("Barge").transform; barge.SetParent(FR, false);
                // Hull, deck, rails and transom are all parented to barge, so moving its
                // localPosition in the run carries them.
                FilmBox(new Vector3(0, 0.55f, 0), new Vector3(4.6f, 0.9f, 7.4f), ochre, barge);
                FilmBox(new Vector3(0, 0.99f, 0), new Vector3(4.4f, 0.04f, 7.2f), grass, barge);
                foreach (float s in new float[] { -1, 1 }) FilmBox(new Vector3(s * 2.25f, 1.15f, 0), new Vector3(0.12f, 0.3f, 7.4f), ochre, barge);
                FilmBox(new Vector3(0, 1.15f, -3.65f), new Vector3(4.6f, 0.3f, 0.12f), ochre, barge);
                FilmBox(new Vector3(1.9f, 1.8f, 3.3f), new Vector3(0.1f, 1.6f, 0.1f), ochre, barge);
                FilmPrim(PrimitiveType.Sphere, new Vector3(1.9f, 2.7f, 3.3f), new Vector3(0.2f, 0.28f, 0.2f), FilmGlow(new Color(1, 0.6f, 0.25f), 1.1f), barge);
                // The light is created at the origin and then reparented, so it rides the barge
                // with its glow sphere.
                Light brazier = FilmLight(Vector3.zero, gold, 9, 1.8f, true); brazier.transform.SetParent(barge, false); brazier.transform.localPosition = new Vector3(1.6f, 2.8f, 3f);
                // The resting tilt of the pole, leaning toward (0.95, 3.7, 0.7); the sway later
                // multiplies onto it.
                Quaternion poleRest = Quaternion.FromToRotation(Vector3.up, new Vector3(0.95f, 3.7f, 0.7f).normalized);
                GameObject pole = FilmPrim(PrimitiveType.Cylinder, new Vector3(-2.55f, 0.6f, -3.1f), new Vector3(0.07f, 2f, 0.07f), grass, barge); pole.transform.localRotation = poleRest;
                // z -32.7 is the barge start -30 less 2.7, the same gap the run keeps as the barge
                // moves.
                FilmActor("Boatman", "BRB_Worker_brown", new Vector3(-1.75f, 1f, -32.7f), -35, 1.75f);
                // Looked up by name from hallCast; it may be absent, so the run checks it for
                // null.
                hallCast.TryGetValue("Boatman", out GameObject boatman);
                // the marsh folk waiting at the landing and on the walkway
                string[] quagFolk = { "BRB_Worker_green", "BRB_Worker_tan", "BRB_Worker_brown", "BRB_Worker_white", "BRB_Worker_green" };
                FilmActor("Quag0", quagFolk[0], new Vector3(-5.2f, 1f, 9.8f), 140f, 1.72f);
                FilmActor("Quag1", quagFolk[1], new Vector3(5.4f, 1f, 10.2f), 215f, 1.78f);
                FilmActor("Quag2", quagFolk[2], new Vector3(-7, 2.79f, 17.8f), 160, 1.7f);
                FilmActor("Quag3", quagFolk[3], new Vector3(8.5f, 2.79f, 17.8f), 200, 1.75f);
                // This stops at three spots or fewer. The folk face 155, 180 and 205, with models
                // from quagFolk[4], quagFolk[0] and quagFolk[1].
                for (int i = 0; i < torchFlames.Count && i < 3; i++) FilmActor("QuagW" + i, quagFolk[(i + 4) % quagFolk.Length], torchFlames[i], 180f + (i - 1) * 25, 1.72f);

                // The barge travels from z -30 to 0.6, a distance of 30.6, over the first run.
                float bz0 = -30f, bz1 = 0.6f;
                barge.localPosition = new Vector3(0, 0, bz0);
                // The crew starts on the barge deck, 0.9 ahead of its centre.
                List<GameObject> crew = FilmParty(new Vector3(0, 1.0f, bz0 + 0.9f), 0f, 0.62f);
                // Start points are recorded so FilmWalk can offset from them each step.
                List<Vector3> cfrom = FilmSpots(crew);
                FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.1f, 0.7f, true);
                FilmNote(ArrivalLine(id));
                FilmCam(new Vector3(-15, 7.5f, -36), new Vector3(0, 2f, -24), 56, true);
                // Nine-second crossing; each lambda here treats k as progress from 0 to 1.
                yield return FilmRun(9.0f, k =>
                {
                    float e = Ease(k);
                    float bz = Mathf.Lerp(bz0, bz1, e);
                    // The bob uses unscaled time, so it does not depend on the game's time scale.
                    barge.localPosition = new Vector3(0, Mathf.Sin(Time.unscaledTime * 1.3f) * 0.02f, bz);
                    // The crew moves 30.6 by the same eased e as the barge, so they stay on the
                    // deck all the way across.
                    FilmWalk(crew, cfrom, new Vector3(0, 0, bz1 - bz0), e, false);               // the crossing, laid to the barge
                    if (boatman != null) boatman.transform.localPosition = new Vector3(-1.75f, 1f, bz - 2.7f);
                    // The pole swings up to ±7 degrees on x about its resting tilt.
                    pole.transform.localRotation = Quaternion.Euler(Mathf.Sin(k * 22) * 7f, 0, 0) * poleRest;
                    filmPos = Vector3.Lerp(new Vector3(-15, 7.5f, -36), new Vector3(-9.5f, 3.4f, -7), e);
                    // The look waits until k is about 0.29 and finishes exactly at k = 1,
                    // following the barge first and then turning to the walkway.
                    filmLook = Vector3.Lerp(new Vector3(0, 2f, bz + 2), new Vector3(2f, 3.0f, 22), Ease(Mathf.Clamp01(k * 1.4f - 0.4f)));
                    // A skip request counts only after a quarter of the run and is consumed here;
                    // filmSkipAll marks the rest as skipped.
                    if (filmNext && k > 0.25f) { filmNext = false; filmSkipAll = true; }
                });
                Sfx.Play("step_wood", 0.6f, 0.7f);
                // Fresh start points taken where the crossing left the crew.
                List<Vector3> cfrom2 = FilmSpots(crew);
                FilmCam(new Vector3(8.5f, 2.3f, 1.5f), new Vector3(0, 2, 7), 54, true);
                yield return FilmRun(7f, k =>             // on along the landing, spreading out
                {
                    float e = Ease(k);
                    // The walk finishes at k = 2/3 (1.5 × k reaches 1), moving 7.6 up the landing.
                    FilmWalk(crew, cfrom2, new Vector3(0, 0, 7.6f), Mathf.Clamp01(k * 1.5f), true);
                    // After the walk places each member, their local x is scaled by up to 1.75 so
                    // the group fans out; null members are skipped.
                    for (int i = 0; i < crew.Count; i++) if (crew[i] != null) { Vector3 c = crew[i].transform.localPosition; c.x *= 1f + 0.75f * Ease(Mathf.Clamp01(k * 1.5f)); crew[i].transform.localPosition = c; }
                    filmPos = Vector3.Lerp(new Vector3(8.5f, 2.3f, 1.5f), new Vector3(1.2f, 4.6f, -2.6f), e);
                    filmLook = Vector3.Lerp(new Vector3(0, 2.0f, 7), new Vector3(0, 3.6f, 34f), e);
                });
                // A short closing drift of the camera only.
                yield return FilmRun(3f, k =>
                    filmPos = Vector3.Lerp(new Vector3(1.2f, 4.6f, -2.6f), new Vector3(0.6f, 5.4f, -4.2f), Ease(k)));
                FilmEnd();
                // Ends the marsh take so the shared tail below never runs for it.
                yield break;
            }

            // The party's start spot depends on the arrival: the dock at 87, the road before the
            // gate at 90, and the bridge deck at y 6.9 for the fallthrough.
            List<GameObject> heroes = FilmParty(id == 87 ? new Vector3(4, 1.3f, 30) : id == 78 ? new Vector3(-4, 2.8f, 10) : id == 90 ? new Vector3(0, 0, 8) : new Vector3(0, 6.9f, -5f),
                0f, id == 77 ? 0.8f : 0.9f);
            List<Vector3> afrom = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", 0.1f, 0.7f, true);
            FilmNote(ArrivalLine(id));
            FilmCam(p0, l0, 58, true);
            // Shared nine-second glide between the branch's p0/l0 and p1/l1 with one eased e.
            yield return FilmRun(9.0f, k =>
            {
                float e = Ease(k);
                filmPos = Vector3.Lerp(p0, p1, e);
                filmLook = Vector3.Lerp(l0, l1, e);
                // Only arrival 77 walks the party in, and the others stand while the camera
                // moves.
                if (id == 77) FilmWalk(heroes, afrom, new Vector3(0, 0, 13f), e, true);
                // The same quarter-run skip rule as the crossing.
                if (filmNext && k > 0.25f) { filmNext = false; filmSkipAll = true; }
            });
            // Only id 90 sets drawHinge, and a skip during the glide bypasses both bridge runs.
            if (drawHinge != null && !filmSkipAll)
            {
                FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", 0.7f, 0.8f, false);
                // The camera's current values are captured so the next run starts where the glide
                // stopped.
                Vector3 lookA = filmLook, posA = filmPos;
                yield return FilmRun(4.2f, k =>
                {
                    // Squaring k starts the swing slowly and has it fastest as it lands.
                    float r = k * k;
                    // At -90 degrees about x, the upright leaf's top at local (0, 7.8, 0) turns to
                    // (0, 0, -7.8), laying the bridge flat across the moat toward the party.
                    drawHinge.localRotation = Quaternion.Euler(-90f * r, 0, 0);
                    // The look settles on the gate within the first half (k × 2 clamped), while
                    // the position eases over the whole run.
                    filmLook = Vector3.Lerp(lookA, new Vector3(0, 4f, 30), Ease(Mathf.Clamp01(k * 2f)));
                    filmPos = Vector3.Lerp(posA, new Vector3(-1.2f, 2.6f, 5), Ease(k));
                });
                // Shake and impact sounds fire once, as the leaf lands.
                filmShake = 0.07f; Sfx.Play("step_wood", 1f, 0.45f); FilmSound("DESTRUCTION_Rocks_01_mono", 0.5f, 1.2f, false);
                yield return FilmRun(3.0f, k => filmPos = Vector3.Lerp(new Vector3(-1.2f, 2.6f, 5), new Vector3(-0.6f, 3.1f, 6.3f), Ease(k)));
            }
            // Every non-marsh arrival, skipped or not, holds 1.5 seconds before the take ends.
            yield return FilmWait(1.5f);
            FilmEnd();
        }
    }
}
