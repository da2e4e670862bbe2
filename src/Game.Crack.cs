/*
 * Builds and runs several map-specific pieces of the game: on map 99 a crack-in-the-rock scene (a
 * painted backdrop texture, stacked rock blocks, a glow sprite and a flickering point light) whose
 * light, one-time warning and ambient battle sounds grow as the player walks closer, measured by a
 * breadth-first distance grid from cell (3,6). It also sorts monsters into voice groups by name
 * for hurt and death sounds and summons a Dragon Warrior ally from a charged Dragon's Eye. On map
 * 93 it places or removes the Enkidu and druid figures by quest stage, and on map 70 it adds the
 * ferry place and its cached transfer. CrackBuild leaves crackLight set or null for CrackTick to
 * drive; CrackTick rebuilds crackDist on demand and keeps crackWarned and crackStep between
 * frames. A local flag file can also give the party a quick start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // The painted view through the crack: a dark rock shaft above, firelight and the army below.
        private static Texture2D CrackViewTex()
        {
            // 192 by 384 with a mip chain; SetPixels lays rows out bottom to top, so v below runs
            // from 0 at the bottom row to 1 at the top.
            var tex = new Texture2D(192, 384, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[192 * 384];
            for (int row = 0; row < 384; row++)
            {
                float v = row / 383f;
                for (int col = 0; col < 192; col++)
                {
                    float u = col / 191f;
                    Color c;
                    if (v >= 0.46f)
                    {
                        // depth is 0 at v = 0.46 and reaches 1 at v = 0.86. At u = 0.42, glow is 1
                        // there (full orange) and about 0.011 at depth 1, which is almost the
                        // plain dark blue.
                        float depth = Mathf.Clamp01((v - 0.46f) / 0.4f);
                        float glow = Mathf.Exp(-depth * 4.5f) * (0.75f + 0.25f * Mathf.Exp(-Mathf.Pow((u - 0.42f) / 0.3f, 2f)));
                        c = Color.Lerp(new Color(0.05f, 0.07f, 0.17f), new Color(1f, 0.42f, 0.13f), glow);
                        // Smoke weight falls to zero once depth passes about 0.77, so it only
                        // hazes the band just above v = 0.46.
                        float smoke = Mathf.PerlinNoise(u * 5f + 3f, v * 14f) * Mathf.Clamp01(1f - depth * 1.3f);
                        c = Color.Lerp(c, new Color(0.12f, 0.09f, 0.1f), smoke * 0.45f);
                        // The ridge height wanders between 0.495 and 0.555 with u, and every pixel
                        // under it becomes a flat near-black silhouette.
                        float ridge = 0.495f + 0.06f * Mathf.PerlinNoise(u * 4.2f, 7.7f);
                        if (v < ridge)
                        {
                            c = new Color(0.035f, 0.035f, 0.06f);
                        }
                        // The tent block and the four poles (each 0.044 wide in u) are painted
                        // after the ridge, so they overwrite it with a slightly different
                        // near-black.
                        bool tent = u > 0.16f && u < 0.72f && v < 0.51f;
                        bool poles = v < 0.545f && (Mathf.Abs(u - 0.2f) < 0.022f || Mathf.Abs(u - 0.37f) < 0.022f || Mathf.Abs(u - 0.53f) < 0.022f || Mathf.Abs(u - 0.68f) < 0.022f);
                        if (tent | poles)
                        {
                            c = new Color(0.02f, 0.018f, 0.025f);
                        }
                    }
                    else
                    {
                        // Below v = 0.46, t runs from 0 to 1; squaring it keeps most of this
                        // region dark and brightens it toward the reddish-brown only near v =
                        // 0.46. The noise factor then scales the colour between 0.8 and 1.2.
                        float t = v / 0.46f;
                        c = Color.Lerp(new Color(0.03f, 0.028f, 0.035f), new Color(0.16f, 0.09f, 0.07f), t * t);
                        c *= 0.8f + 0.4f * Mathf.PerlinNoise(u * 9f, v * 30f);
                    }
                    // Multiplying a Color by a float scales alpha too, so alpha is reset to 1
                    // here.
                    c.a = 1f;
                    pixels[row * 192 + col] = c;
                }
            }
            // A fixed seed makes every call paint the same fires in the same places.
            var rng = new System.Random(99);
            for (int band = 0; band < 11; band++)
            {
                // k runs from 1/11 to 1. The first band sits at v ≈ 0.442 with spacing 0.055 and
                // size ≈ 1.5 pixels; the last sits at v = 0.045 with spacing 0.155 and size 4.6,
                // so lower bands are sparser and larger.
                float k = (band + 1) / 11f;
                float line = 0.44500002f - 0.4f * k * k;
                float spacing = 0.045f + 0.11f * k;
                float size = 1.2f + 3.4f * k;
                // Positions start just left of the texture and run until 1.05, so lights also
                // appear cut off at both edges.
                float pos = -0.05f + (float)rng.NextDouble() * spacing;
                while (pos < 1.05f)
                {
                    int cx = Mathf.RoundToInt(pos * 191f);
                    // Each light's height jitters by at most ±0.006 of the texture height around
                    // its band line.
                    int cy = Mathf.RoundToInt((line + ((float)rng.NextDouble() - 0.5f) * 0.012f) * 383f);
                    // Half the lights also get a filled triangle, shifted 2.4 × size to the right
                    // and narrowing row by row upward from cy; its left half is drawn 1.5×
                    // brighter than its right half (0.8×).
                    if (rng.NextDouble() < 0.5)
                    {
                        int half = Mathf.RoundToInt(size * 2.2f);
                        int tall = Mathf.RoundToInt(size * 2.6f);
                        int sx = cx + Mathf.RoundToInt(size * 2.4f);
                        for (int dy = 0; dy < tall; dy++)
                        {
                            // The half-width shrinks linearly from half at dy = 0 to near zero at
                            // the top row.
                            int span = Mathf.RoundToInt(half * (1f - (float)dy / tall));
                            for (int dx = -span; dx <= span; dx++)
                            {
                                int fx = sx + dx;
                                int fy = cy + dy;
                                if (fx >= 0 && fx < 192 && fy >= 0 && fy < 384)
                                {
                                    pixels[fy * 192 + fx] = new Color(0.2f, 0.05f, 0.04f, 1f) * (dx < 0 ? 1.5f : 0.8f);
                                }
                            }
                        }
                    }
                    // The light is drawn in a square of side 2 × reach + 1 around its centre,
                    // clipped to the texture.
                    int reach = Mathf.CeilToInt(size * 3.2f);
                    for (int oy = -reach; oy <= reach; oy++)
                    {
                        for (int ox = -reach; ox <= reach; ox++)
                        {
                            int qx = cx + ox;
                            int qy = cy + oy;
                            if (qx >= 0 && qx < 192 && qy >= 0 && qy < 384)
                            {
                                // dist is measured in units of size. core is full within 0.2 ×
                                // size and gone beyond 1.2 × size; halo is 0.5 at the centre and
                                // fades smoothly. Both are added to what is already there, so
                                // overlapping lights build up.
                                float dist = Mathf.Sqrt(ox * ox + oy * oy) / size;
                                float core = Mathf.Clamp01(1.2f - dist);
                                float halo = Mathf.Exp(-dist * dist * 0.45f) * 0.5f;
                                Color c = pixels[qy * 192 + qx];
                                c += new Color(1f, 0.55f, 0.18f) * halo + new Color(1f, 0.9f, 0.55f) * core;
                                c.a = 1f;
                                pixels[qy * 192 + qx] = c;
                            }
                        }
                    }
                    // Each next light is placed 0.75 to 1.25 times the band spacing further along.
                    pos += spacing * (0.75f + 0.5f * (float)rng.NextDouble());
                }
            }
            tex.SetPixels(pixels);
            // Apply uploads the pixels and rebuilds the mip chain requested at creation.
            tex.Apply();
            return tex;
        }

        private void CrackBuild()
        {
            // Cleared before any early return, so CrackTick never drives a light left over from an
            // earlier build.
            crackLight = null;
            if (map == null || map.id != 99 || dungeon == null)
            {
                return;
            }
            // The same cell (3,6) is the source of the distance grid in CrackDistances.
            Vector3 cell = DungeonBuilder.CellCenter(3, 6);
            Transform root = new GameObject("Crack in the rock").transform;
            root.SetParent(dungeon.transform, false);
            // Every piece below uses negative local x, so the scene reaches back from this plane
            // toward and past the cell centre.
            root.position = new Vector3(cell.x + 0.96f, 0f, cell.z);
            var rockTex = new Texture2D(32, 32, TextureFormat.RGBA32, true);
            rockTex.wrapMode = TextureWrapMode.Repeat;
            rockTex.filterMode = FilterMode.Bilinear;
            // A 32 by 32 tiling grey noise with shade between about 0.72 and 1, tinted by each
            // material's colour.
            for (int py = 0; py < 32; py++)
            {
                for (int px = 0; px < 32; px++)
                {
                    float shade = 0.72f + 0.2f * Mathf.PerlinNoise(px * 0.21f + 4f, py * 0.21f + 9f) + 0.1f * Mathf.PerlinNoise(px * 0.7f, py * 0.7f);
                    rockTex.SetPixel(px, py, new Color(shade, shade, shade, 1f));
                }
            }
            rockTex.Apply();
            var rock = new Material(Shader.Find("Standard")) { mainTexture = rockTex, color = new Color(0.36f, 0.36f, 0.39f) };
            rock.SetFloat("_Glossiness", 0.04f);
            var darkRock = new Material(Shader.Find("Standard")) { mainTexture = rockTex, color = new Color(0.2f, 0.2f, 0.23f) };
            darkRock.SetFloat("_Glossiness", 0.04f);
            var gap = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.01f, 0.008f, 0.008f, 1f) };
            // Queue 2999 sits one below the 3000 passed to PitSprite for the painted view.
            gap.renderQueue = 2999;
            float height = 2.5f;
            // Turned 90° about y, 1.5 wide and 2.5 tall, centred at half height so its bottom edge
            // is at y = 0.
            HallQuad(root, new Vector3(-0.03f, height * 0.5f, 0f), new Vector3(0f, 90f, 0f), new Vector2(1.5f, height), PitSprite(CrackViewTex(), Color.white, 3000));
            PitBox(root, new Vector3(-0.015f, height * 0.5f, 0f), new Vector3(0.02f, height, 2f), gap);
            // A fixed seed gives the same rock layout on every build.
            var rng = new System.Random(31);
            float climb = 0f;
            int course = 0;
            // Each course is 0.26 to 0.56 tall, so the loop makes between 5 and 10 courses. The
            // last one may reach past height, which is why t is clamped.
            while (climb < height)
            {
                float step = 0.26f + (float)rng.NextDouble() * 0.3f;
                float mid = climb + step * 0.5f;
                float t = Mathf.Clamp01(mid / height);
                climb += step;
                // centre is the z position of the opening's midline at this height: a sine sway of
                // ±0.12 plus noise of ±0.11.
                float centre = 0.12f * Mathf.Sin(t * 7.3f) + (Mathf.PerlinNoise(t * 6f, 3.1f) - 0.5f) * 0.22f;
                // open is the half-width of the gap. It is 0.035 at t = 0 and for t ≥ 0.926, where
                // the sine reaches zero, and widest near t ≈ 0.46. With the noise factor at 1,
                // that gives 0.035 + 0.2 = 0.235.
                float open = 0.035f + 0.2f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01(t * 1.08f) * Mathf.PI)), 0.8f) * (0.65f + 0.7f * Mathf.PerlinNoise(t * 11f, 8.4f));
                foreach (int side in new int[] { -1, 1 })
                {
                    // edge is the inner face on this side, jittered ±0.025; wall is the fixed
                    // outer limit at ±1.02, and the block fills the span between them.
                    float edge = centre + side * open + ((float)rng.NextDouble() - 0.5f) * 0.05f;
                    float wall = side * 1.02f;
                    float width = Mathf.Abs(wall - edge);
                    float depth = 0.34f + (float)rng.NextDouble() * 0.3f;
                    // Each block is 1.1 to 1.35 times the course height, so neighbouring courses
                    // overlap, and it is tilted a few degrees at random. C# % keeps the sign, so
                    // for course 0 on side −1 the test gives −1 and the block gets the lighter
                    // rock; dark blocks fall wherever course + side is a multiple of 3.
                    PitBox(root, new Vector3(-depth * 0.5f + 0.02f, mid, (edge + wall) * 0.5f), new Vector3(depth, step * (1.1f + (float)rng.NextDouble() * 0.25f), width), (course + side) % 3 == 0 ? darkRock : rock).transform.localRotation = Quaternion.Euler(((float)rng.NextDouble() - 0.5f) * 20f, ((float)rng.NextDouble() - 0.5f) * 12f, ((float)rng.NextDouble() - 0.5f) * 6f);
                    // In 40% of cases a small dark chip is added just inside the edge, tilted 25°
                    // to 55° toward its side.
                    if (rng.NextDouble() < 0.4)
                    {
                        PitBox(root, new Vector3(-0.1f - (float)rng.NextDouble() * 0.25f, mid, edge - side * 0.02f), new Vector3(0.16f, step * 0.7f, 0.14f), darkRock).transform.localRotation = Quaternion.Euler(side * (25f + (float)rng.NextDouble() * 30f), 0f, ((float)rng.NextDouble() - 0.5f) * 30f);
                    }
                }
                course++;
            }
            // Eleven rubble stones lie behind the face, at x from −0.45 to −1.05 and z within
            // ±0.85. Each is centred at 0.4 of its height, so its base sits slightly below the
            // floor.
            for (int i = 0; i < 11; i++)
            {
                float z = ((float)rng.NextDouble() - 0.5f) * 1.7f;
                float x = -0.45f - (float)rng.NextDouble() * 0.6f;
                float size = 0.1f + (float)rng.NextDouble() * 0.2f;
                PitBox(root, new Vector3(x, size * 0.4f, z), new Vector3(size * 1.5f, size, size * 1.2f), i % 2 == 0 ? rock : darkRock).transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 30f, (float)rng.NextDouble() * 180f, (float)rng.NextDouble() * 30f);
            }
            // A faint orange glow sprite (alpha 0.16) sits further back, at queue 3001.
            HallQuad(root, new Vector3(-0.72f, 1.25f, 0f), new Vector3(0f, 90f, 0f), new Vector2(1.5f, 3f), PitSprite(PitGlowTex(), new Color(1f, 0.5f, 0.2f, 0.16f), 3001));
            PitEmitter(root, new Vector3(-0.3f, 0.9f, 0f), 0.3f, 14f, new Vector2(0.02f, 0.05f), new Vector2(1.2f, 2.6f), 0.7f, PitGrad(new Color(1f, 0.9f, 0.5f), new Color(1f, 0.5f, 0.15f), new Color(0.5f, 0.1f, 0.04f), 1f), -0.01f, false);
            // The base intensity of 0.8 matches the floor that CrackTick scales up from.
            crackLight = new GameObject("Crack light").AddComponent<Light>();
            crackLight.transform.SetParent(root, false);
            crackLight.transform.localPosition = new Vector3(-0.85f, 1.3f, 0f);
            crackLight.type = LightType.Point;
            crackLight.range = 7f;
            crackLight.color = new Color(1f, 0.55f, 0.22f);
            crackLight.intensity = 0.8f;
        }

        // Walking distance from every cell to the crack, through open edges only.
        private void CrackDistances()
        {
            // 99 marks an unreached cell. The source (3,6) is indexed directly, so the map must be
            // at least 4 wide and 7 high.
            crackDist = new int[map.width, map.height];
            crackDistMap = map.id;
            for (int y = 0; y < map.height; y++)
            {
                for (int x = 0; x < map.width; x++)
                {
                    crackDist[x, y] = 99;
                }
            }
            var queue = new Queue<Vector2Int>();
            crackDist[3, 6] = 0;
            queue.Enqueue(new Vector2Int(3, 6));
            // Sides 0 to 3 step to y − 1, x + 1, y + 1 and x − 1 in that order, matching the side
            // argument of EdgeType.
            int[] stepX = { 0, 1, 0, -1 };
            int[] stepY = { -1, 0, 1, 0 };
            while (queue.Count > 0)
            {
                Vector2Int at = queue.Dequeue();
                for (int side = 0; side < 4; side++)
                {
                    // Only edge type 1 blocks movement; every other edge value is walked through.
                    // Only the edge as seen from the current cell is checked.
                    if (DungeonBuilder.EdgeType(map, at.x, at.y, side) != 1)
                    {
                        int nx = at.x + stepX[side];
                        int ny = at.y + stepY[side];
                        // Because the queue handles cells in order of distance, the first time a
                        // cell is reached is its shortest distance, and the 99 check enqueues each
                        // cell only once.
                        if (nx >= 0 && ny >= 0 && nx < map.width && ny < map.height && crackDist[nx, ny] == 99)
                        {
                            crackDist[nx, ny] = crackDist[at.x, at.y] + 1;
                            queue.Enqueue(new Vector2Int(nx, ny));
                        }
                    }
                }
            }
        }

        private void CrackTick()
        {
            // Leaving map 99 resets the warning, so it can be given again on a later visit.
            if (map == null || map.id != 99 || vm == null || dungeon == null)
            {
                crackWarned = false;
                return;
            }
            // The grid is rebuilt only when it is missing or was built for another map id.
            if (crackDist == null || crackDistMap != map.id)
            {
                CrackDistances();
            }
            bool armyNear = !arenaOn && state == State.Explore && vm.GetFlag(36, 153) && !vm.GetFlag(33, 153) && !vm.GetFlag(34, 153);
            // A player position outside the grid counts as unreached.
            int dist = gx >= 0 && gy >= 0 && gx < map.width && gy < map.height ? crackDist[gx, gy] : 99;
            // near is 1 at distance 0 or 1, and then falls by 1/7 per step: 4 steps gives 1 − 3/7
            // ≈ 0.57, and 8 or more gives 0.
            float near = armyNear && dist < 99 ? Mathf.Clamp01(1f - (dist - 1) / 7f) : 0f;
            if (crackLight != null)
            {
                // The light ranges from 0.8 up to 3.0, times a flicker factor of roughly 0.65 to
                // 1.1 built from slow noise and a fast sine on unscaled time.
                crackLight.intensity = (0.8f + 2.2f * near) * (0.75f + 0.25f * Mathf.PerlinNoise(Time.unscaledTime * 6f, 5.3f) + 0.1f * Mathf.Sin(Time.unscaledTime * 15f));
            }
            // While the flag condition still holds, moving out of range keeps crackWarned set, so
            // walking back does not repeat the warning.
            if (near <= 0f)
            {
                if (!armyNear)
                {
                    crackWarned = false;
                }
                return;
            }
            // near > 0.3 first holds at 5 steps (1 − 4/7 ≈ 0.43); at 6 steps it is only about
            // 0.29.
            if (!crackWarned && near > 0.3f)
            {
                crackWarned = true;
                Say("Firelight and the roar of an army pour through a crack in the rock ahead.");
                Float("The crack in the rock... and beyond it, the army.", new Vector2(640f, 300f), new Color(1f, 0.8f, 0.5f), true, 1.3f);
            }
            // Counts down on unscaled time. Sounds repeat every 0.45 s at near 0 down to 0.25 s at
            // near 1, and every volume rises with near.
            crackStep -= Time.unscaledDeltaTime;
            if (crackStep <= 0f)
            {
                crackStep = 0.45f - 0.2f * near;
                Sfx.Play("armorhit", 0.05f + 0.3f * near * near, 0.6f + 0.2f * UnityEngine.Random.value);
                if (UnityEngine.Random.value < 0.5f)
                {
                    Sfx.Play("whoosh", 0.06f + 0.18f * near, 0.5f + 0.4f * UnityEngine.Random.value);
                }
                if (UnityEngine.Random.value < 0.18f + 0.15f * near)
                {
                    Sfx.Play("mroar", 0.1f + 0.35f * near, 0.4f + 0.15f * UnityEngine.Random.value);
                }
            }
        }

        private static Voice VoiceOf(MonsterType t)
        {
            // A null type gives an empty name and so the Man voice. Tests run in order and the
            // first match wins, so a name with both "dragon" and "spawn" is Dragon. Matching is by
            // substring, so any name containing "rat" is Swarm.
            string name = (t != null ? t.name : "").ToLowerInvariant();
            if (name.Contains("dragon") || name.Contains("wyrm") || name == "namtar")
            {
                return Voice.Dragon;
            }
            if (name.Contains("serpent") || name.Contains("snake"))
            {
                return Voice.Serpent;
            }
            if (name.Contains("vermin") || name.Contains("swarm") || name.Contains("rat") || name.Contains("insect"))
            {
                return Voice.Swarm;
            }
            if (name.Contains("dog") || name.Contains("wolf") || name.Contains("bear") || name.Contains("boar") || name.Contains("beast") || name.Contains("spider") || name.Contains("lion"))
            {
                return Voice.Beast;
            }
            if (name.Contains("tree"))
            {
                return Voice.Tree;
            }
            if (name.Contains("wraith") || name.Contains("walker") || name.Contains("skeleton") || name.Contains("zombie") || name.Contains("ghoul") || name.Contains("ghost") || name.Contains("spirit") || name.Contains("shade"))
            {
                return Voice.Undead;
            }
            if (name.Contains("ogre") || name.Contains("warden") || name.Contains("spawn") || name.Contains("troll") || name.Contains("giant") || name.Contains("demon") || name.Contains("golem"))
            {
                return Voice.Brute;
            }
            return Voice.Man;
        }

        private void CreatureHurtSound(Monster m)
        {
            // Pitch jitter of ±6% for the grouped voices; the default voice plays at a fixed pitch
            // of 1.
            float pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            switch (VoiceOf(m.type))
            {
                case Voice.Dragon:
                    Sfx.Play("mgrowl", 0.9f, 0.55f * pitch);
                    return;
                case Voice.Beast:
                    Sfx.Play("mgrowl", 0.85f, 1.05f * pitch);
                    return;
                case Voice.Serpent:
                    Sfx.Play("mgrowl", 0.7f, 1.5f * pitch);
                    return;
                case Voice.Swarm:
                    Sfx.Play("mgrowl", 0.6f, 1.7f * pitch);
                    return;
                case Voice.Undead:
                    Sfx.Play("mgrowl", 0.75f, 0.65f * pitch);
                    return;
                case Voice.Brute:
                    Sfx.Play("mgrowl", 0.9f, 0.75f * pitch);
                    return;
                case Voice.Tree:
                    Sfx.Play("mgrowl", 0.8f, 0.5f * pitch);
                    return;
                default:
                    Sfx.Play("mhurt", 0.85f, 1f);
                    return;
            }
        }

        private void CreatureDeathSound(Monster m)
        {
            float pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            // Same grouping as the hurt sound. Dragon, Brute and Tree play two sounds together,
            // and Swarm adds a splat.
            switch (VoiceOf(m.type))
            {
                case Voice.Dragon:
                    Sfx.Play("mroar", 0.95f, 0.5f * pitch);
                    Sfx.Play("deathbig", 0.8f, 0.8f);
                    return;
                case Voice.Beast:
                    Sfx.Play("mgrowl", 0.9f, 0.9f * pitch);
                    return;
                case Voice.Serpent:
                    Sfx.Play("mgrowl", 0.75f, 1.4f * pitch);
                    return;
                case Voice.Swarm:
                    Sfx.Play("mgrowl", 0.65f, 1.7f * pitch);
                    Sfx.Play("splat", 0.5f, 1f);
                    return;
                case Voice.Undead:
                    Sfx.Play("mgrowl", 0.85f, 0.55f * pitch);
                    return;
                case Voice.Brute:
                    Sfx.Play("mroar", 0.85f, 0.8f * pitch);
                    Sfx.Play("deathbig", 0.7f, 1f);
                    return;
                case Voice.Tree:
                    Sfx.Play("mroar", 0.7f, 0.42f * pitch);
                    Sfx.Play("chop", 0.6f, 0.6f);
                    return;
                default:
                    Sfx.Play("mdie", 0.9f, 1f);
                    // Among default-voiced creatures, only those of size 1.1 or more add the heavy
                    // death sound.
                    if (m.type.size >= 1.1f)
                    {
                        Sfx.Play("deathbig", 0.7f, 1f);
                    }
                    return;
            }
        }

        private static bool IsDragonEye(Item it)
        {
            // Requires the title prefix, a chargeable item and a charge left; any null item or
            // title gives false.
            return it != null && it.Title != null && it.Title.StartsWith("Dragon's Eye") && it.Chargeable && !it.Empty;
        }

        private bool UseDragonEye(Hero h, Item eye)
        {
            // Summons are pruned first, so a dead Dragon Warrior does not block a new one.
            PruneSummons();
            foreach (Hero other in party)
            {
                if (other.summoned && other.Alive && other.name == "Dragon Warrior")
                {
                    Say("A Dragon Warrior is already fighting beside you. The Eye keeps its charge.");
                    Sfx.Play("miss", 0.6f, 1f);
                    // Returning false here and at the full-party check leaves the Eye's charge
                    // untouched.
                    return false;
                }
            }
            if (party.Length >= MaxParty)
            {
                Say("There is no room in the party for another ally.");
                Sfx.Play("miss", 0.6f, 1f);
                return false;
            }
            // One charge is spent, clamped so it never goes below 0.
            eye.charges = Mathf.Max(0, eye.charges - 1);
            allyName = "dragon warrior";
            allyMax = DragonWarriorStrike;
            allyFx = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
            Hero ally = Hero.Make("Dragon Warrior", new Color(0.85f, 0.3f, 0.2f), 14, 10, 4, 4);
            ally.summoned = true;
            ally.companion = true;
            ally.life = DragonWarriorLife;
            ally.maxHealth = ally.health = DragonWarriorHealth;
            // Stun capacity is set equal to health, and power to zero.
            ally.maxStun = ally.stun = ally.maxHealth;
            ally.maxPower = ally.power = 0;
            // The party array is replaced by one longer copy with the ally appended last, which is
            // why party.Length − 1 below refers to the new ally.
            var grown = new Hero[party.Length + 1];
            Array.Copy(party, grown, party.Length);
            grown[party.Length] = ally;
            party = grown;
            // The summoned body is keyed by the ally in summonBodies, at targetPos with a scale
            // that depends on stageLeft.
            summonBodies[ally] = SummonBody.Create("dragon warrior", cam, new Vector3(targetPos.x, 0f, targetPos.z), stageLeft ? 1.05f : 0.5f);
            Say(h.name + " holds up the Dragon's Eye (" + eye.charges + " of " + eye.maxCharges + " uses left): a Dragon Warrior answers and joins the fight!");
            Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", HeroFxPos(party.Length - 1), cam, 1.2f, 4f);
            Sfx.Play("buff", 0.9f, 1f);
            return true;
        }

        private void EnkiduOnMap()
        {
            // Acts only on map 93 once the "druid" quest stage is at least 2. A nonzero DruidBye
            // stage means the figures are removed, otherwise placed.
            if (map == null || map.id != 93 || dungeon == null || QuestStage("druid") < 2)
            {
                return;
            }
            if (QuestStage(DruidBye) != 0)
            {
                RemoveDruidFigures();
                return;
            }
            PlaceEnkidu();
        }

        private void RemoveDruidFigures()
        {
            if (dungeon == null)
            {
                return;
            }
            // Figures are found by name directly under the dungeon root; a missing figure is
            // skipped.
            foreach (string figure in new string[] { "Enkidu", "Quest hollin" })
            {
                Transform found = dungeon.transform.Find(figure);
                if (found != null)
                {
                    Destroy(found.gameObject);
                }
            }
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            var gone = new List<int>();
            foreach (KeyValuePair<int, string> folk in questFolk)
            {
                if (folk.Value == "hollin")
                {
                    gone.Add(folk.Key);
                }
            }
            foreach (int cell in gone)
            {
                questFolk.Remove(cell);
            }
        }

        private void EnkiduLeaves()
        {
            // The stage is set first, so PlaceEnkidu's own check keeps Enkidu from being placed
            // again.
            questStage[DruidBye] = 1;
            // The effect position is read before RemoveDruidFigures destroys the figure.
            Transform enkidu = dungeon != null ? dungeon.transform.Find("Enkidu") : null;
            if (enkidu != null && cam != null)
            {
                Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen", enkidu.position + Vector3.up * 1.2f, cam, 1f, 4f);
            }
            RemoveDruidFigures();
            Say("Enkidu and the druid are gone from the ring; only the standing stones remain.");
            Sfx.Play("buff", 0.6f, 1f);
        }

        private void PlaceEnkidu()
        {
            // An Enkidu already under the dungeon makes this return, so repeated calls add no
            // second figure.
            if (map == null || map.id != 93 || dungeon == null || dungeon.transform.Find("Enkidu") != null || QuestStage(DruidBye) != 0)
            {
                return;
            }
            int cell = -1;
            // If several cells hold "hollin", the last one enumerated wins.
            foreach (KeyValuePair<int, string> folk in questFolk)
            {
                if (folk.Value == "hollin")
                {
                    cell = folk.Key;
                }
            }
            if (cell < 0)
            {
                return;
            }
            // Cells are packed as y × width + x. For example, with width 16, cell 37 gives cx = 5
            // and cy = 2.
            int cx = cell % map.width;
            int cy = cell / map.width;
            Vector3 spot = DungeonBuilder.CellCenter(cx, cy);
            // When the player stands orthogonally next to the cell, facing is the player's own
            // direction; otherwise it is +z.
            Vector3 facing = Mathf.Abs(gx - cx) + Mathf.Abs(gy - cy) == 1 ? new Vector3(Dx[dir], 0f, -Dy[dir]) : new Vector3(0f, 0f, 1f);
            Transform druid = dungeon.transform.Find("Quest hollin");
            if (druid != null)
            {
                // The druid is hidden, not destroyed, so RemoveDruidFigures can still find and
                // remove it later.
                druid.gameObject.SetActive(false);
            }
            // The yaw turns the model along the reverse of facing; for example, facing (0,0,1)
            // gives atan2(0, −1) = 180°.
            float yaw = Mathf.Atan2(-facing.x, -facing.z) * Mathf.Rad2Deg;
            // Falls back to the plain person figure when the model version returns null.
            GameObject enkidu = Scenery.PersonModel(dungeon.transform, spot, yaw, 23, Scenery.Role.Priest, "wizard", "BRB_Druid_A_green") ?? Scenery.Person(dungeon.transform, spot, yaw, 23, Scenery.Role.Priest, "wizard");
            if (enkidu == null)
            {
                return;
            }
            enkidu.name = "Enkidu";
            enkidu.transform.localScale *= 1.45f;
            Scenery.EnkiduDress(enkidu);
            Scenery.StandingStones(dungeon.transform, spot);
        }

        // A local flag file gives a quick start: gold, attribute bonus, extra points and level.
        private void FastTestStart()
        {
            try
            {
                if (!File.Exists(FastTestFlag))
                {
                    return;
                }
                // Defaults are gold, attribute bonus, extra points and target level. Words in the
                // file override them in that order, and words after the fourth are ignored.
                int[] values = { 6000, 8, 25, 5 };
                string[] words = File.ReadAllText(FastTestFlag).Split(new char[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < words.Length && i < values.Length; i++)
                {
                    // TryParse writes 0 when a word does not parse, so such a word sets its slot
                    // to 0. A file of "500 2" gives 500 gold, +2, 25 points and level 5.
                    int.TryParse(words[i], out values[i]);
                }
                gold = values[0];
                foreach (Hero hero in party)
                {
                    hero.str += values[1];
                    hero.dex += values[1];
                    hero.intel += values[1];
                    hero.spr += values[1];
                    hero.charPoints += values[2];
                    // Each level gained adds 2 more points; heroes already at or above the target
                    // level are left at their level.
                    while (hero.level < values[3])
                    {
                        hero.level++;
                        hero.charPoints += 2;
                    }
                    hero.Recompute(true);
                }
                SyncToVm(0, 0, 0);
                Say("Fast test start: " + values[0] + " gold, +" + values[1] + " to every attribute, " + values[2] + " extra points, level " + values[3] + ".");
            }
            catch (Exception e)
            {
                // Any failure is only logged, and changes made before it stay in place.
                Debug.LogWarning("fasttest: " + e.Message);
            }
        }

        private static Transfer FerryRoute()
        {
            // The route is built once and cached in a static field, so every later call returns
            // the same Transfer object.
            if (ferryTransfer == null)
            {
                int landY = 11;
                var route = new Transfer();
                route.from = 70;
                route.ev = -2;
                route.to = 70;
                route.kind = "door";
                route.prompt = "Take the ferryman's boat to the mainland";
                // All four entries of r0 hold the landing row 11, and all four of r1 hold
                // FerryLandX.
                route.r0 = new int[] { landY, landY, landY, landY };
                route.r1 = new int[] { FerryLandX, FerryLandX, FerryLandX, FerryLandX };
                ferryTransfer = route;
            }
            return ferryTransfer;
        }

        private bool FerryStep(int x, int y, int d)
        {
            // Only the ferry cell (FerryX, FerryY) on map 70 triggers the crossing; d is not used.
            if (map == null || map.id != 70 || x != FerryX || y != FerryY)
            {
                return false;
            }
            // Queues the cached ferry route with facing 2; any other cell or map returns false and
            // sets nothing.
            pendingTransfer = FerryRoute();
            pendingFacing = 2;
            return true;
        }

        private void AddFerryPlace()
        {
            if (map == null || map.id != 70)
            {
                return;
            }
            // Uses the same y × width + x packing as questFolk cells, and adds nothing when a
            // place already occupies this cell.
            int cell = FerryY * map.width + FerryX;
            if (placeAt.ContainsKey(cell))
            {
                return;
            }
            var ferry = new Place { x = FerryX, y = FerryY, ev = 0, kind = 1, sub = 0, label = "Ferry to the mainland", said = "", info = "" };
            places.Add(ferry);
            placeAt[cell] = ferry;
        }
    }
}
