/*
 * Builds the Pit of Magan scene procedurally: a walled arena floor with a lava shaft at its
 * centre, stepped tiers, braziers, particle fire and smoke, and a long stair down to a rock wall.
 * PitBuild is the entry point: it clears the shared pit lists, creates pitRoot and the three rock,
 * floor and stone materials, then runs the builders in a fixed order, since they all parent to
 * root and read those materials. The mesh helpers (PitCone, PitRing, PitDisc) and texture helpers
 * feed PitObj and PitSprite. Flame emitters that are registered land in pitFlames, with their
 * configured rate at the same index in pitFlameRate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
    public partial class Game : MonoBehaviour {

        // ===== Pit of Magan: cone geometry =====

        static Mesh PitCone(float rBot, float rTop, float yBot, float yTop, int seg, bool cap, bool inward = false, float uvScale = 2f) {
            // Builds the side wall of a frustum around the Y axis from seg+1 bottom/top vertex
            // pairs. The first and last pair share a position but differ in u, so the texture
            // wraps with no seam jump. Example: seg=48 gives 98 side vertices and 96 triangles.
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int i = 0; i <= seg; i++) {
                float a = i / (float)seg * Mathf.PI * 2f;
                float s = Mathf.Sin(a), c = Mathf.Cos(a);
                v.Add(new Vector3(s * rBot, yBot, c * rBot)); uv.Add(new Vector2(i / (float)seg * uvScale, 0));
                // The v coordinate grows by one unit per 3 world units of height, so texel density
                // on the wall follows its real height.
                v.Add(new Vector3(s * rTop, yTop, c * rTop)); uv.Add(new Vector2(i / (float)seg * uvScale, (yTop - yBot) / 3f));
                if (i < seg) {
                    int b = i * 2;
                    // Vertex b is the bottom and b+1 the top at angle i, and b+2 and b+3 are the
                    // same pair at angle i+1. The inward order reverses the winding, so the front
                    // face is on the inside, as the Shaft needs.
                    if (inward) tri.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });
                    else tri.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
                }
            }
            // The optional cap is a fan at yTop with its own rim vertices, so its radial UVs don't
            // clash with the wall's strip UVs.
            if (cap) {
                int center = v.Count;
                v.Add(new Vector3(0, yTop, 0)); uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= seg; i++) {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Sin(a) * rTop, yTop, Mathf.Cos(a) * rTop));
                    uv.Add(new Vector2(0.5f + Mathf.Sin(a) * 0.5f, 0.5f + Mathf.Cos(a) * 0.5f));
                }
                // The fan uses vertices center+1 to center+seg+1, so the closing triangle reuses
                // the duplicated rim vertex rather than wrapping back to index 0.
                for (int i = 0; i < seg; i++) tri.AddRange(new[] { center, center + 2 + i, center + 1 + i });
            }
            return PitMesh(v, uv, tri);
        }
        /// <summary>
        /// Builds a flat annulus at height y from inner/outer vertex pairs with the same winding as
        /// an outward cone. UVs are the planar position divided by 3, so the texture repeats every
        /// 3 world units whatever the radius.
        /// </summary>
        static Mesh PitRing(float rIn, float rOut, float y, int seg) {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            for (int i = 0; i <= seg; i++) {
                float a = i / (float)seg * Mathf.PI * 2f;
                float s = Mathf.Sin(a), c = Mathf.Cos(a);
                v.Add(new Vector3(s * rIn, y, c * rIn)); uv.Add(new Vector2(s * rIn / 3f, c * rIn / 3f));
                v.Add(new Vector3(s * rOut, y, c * rOut)); uv.Add(new Vector2(s * rOut / 3f, c * rOut / 3f));
                if (i < seg) { int b = i * 2; tri.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 }); }
            }
            return PitMesh(v, uv, tri);
        }
        /// <summary>
        /// Builds a flat disc as a fan around vertex 0. UVs map the circle into the 0..1 square, so
        /// one copy of the texture spans the disc at any radius.
        /// </summary>
        static Mesh PitDisc(float r, float y, int seg) {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            v.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= seg; i++) {
                float a = i / (float)seg * Mathf.PI * 2f;
                v.Add(new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r));
                uv.Add(new Vector2(0.5f + Mathf.Sin(a) * 0.5f, 0.5f + Mathf.Cos(a) * 0.5f));
            }
            for (int i = 0; i < seg; i++) tri.AddRange(new[] { 0, 2 + i, 1 + i });
            return PitMesh(v, uv, tri);
        }

        // ===== Pit of Magan: procedural textures =====

        static Texture2D PitRockTex(int seed) {
            // Produces a 128x128 mipmapped rock texture. The seed only shifts where Perlin noise
            // is sampled, so a given seed always gives the same image.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++) {
                    float s = x * 0.07f, t = y * 0.07f;
                    // Three octaves weighted 0.55, 0.3 and 0.15 (summing to 1). The third octave
                    // does not use the seed, so its fine detail is shared across seeds.
                    float n = Mathf.PerlinNoise(s + seed, t) * 0.55f
                        + Mathf.PerlinNoise(x * 0.21f, y * 0.21f + seed) * 0.3f
                        + Mathf.PerlinNoise(x * 0.6f, y * 0.6f) * 0.15f;
                    // thin dark veins
                    float vein = Mathf.Abs(Mathf.PerlinNoise(x * 0.045f + 9f, y * 0.045f + seed) - 0.5f) < 0.025f ? 0.45f : 1f;
                    // Brightness sits roughly between 0.34 (n=0) and 0.94 (n=1), and vein pixels
                    // are scaled by 0.45.
                    float v = (0.34f + n * 0.6f) * vein;
                    // The unequal channel multipliers give the grey a warm reddish cast.
                    px[y * 128 + x] = new Color(v * 1.05f, v * 0.93f, v * 0.88f, 1f);
                }
            tex.SetPixels(px); tex.Apply(); return tex;
        }

        static Texture2D PitLavaTex(int seed, bool overlay) {
            // Produces a 256x256 lava texture: two octaves drive the glow colour, and a third
            // noise marks dark crust.
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++) {
                    float s = x / 256f, t = y / 256f;
                    float n = Mathf.PerlinNoise(s * 5f + seed, t * 5f) * 0.6f
                        + Mathf.PerlinNoise(s * 13f, t * 13f + seed) * 0.4f;
                    // The crust mask is 0 where that noise is below 0.52 and 1 above 0.7, with a
                    // smooth ramp between.
                    float rock = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.52f, 0.7f, Mathf.PerlinNoise(s * 7f + 40f + seed, t * 7f + 11f)));
                    // Glow goes from deep orange at n≤0.4 to yellow at n≥0.733, then blends toward
                    // near-black crust by at most 85%, so crust keeps some glow.
                    Color hot = Color.Lerp(Color.Lerp(new Color(1f, 0.28f, 0.03f), new Color(1f, 0.85f, 0.35f),
                        Mathf.Clamp01((n - 0.4f) * 3f)), new Color(0.12f, 0.03f, 0.02f), rock * 0.85f);
                    var c = hot;
                    // The overlay layer is most opaque over hot lava. Example: n=0.5 with no crust
                    // gives 0.15+0.44=0.59, and full crust gives 0.15. The base layer stays
                    // opaque.
                    c.a = overlay ? Mathf.Clamp01(0.15f + (1f - rock) * 0.55f * n * 1.6f) : 1f;
                    px[y * 256 + x] = c;
                }
            tex.SetPixels(px); tex.Apply(); return tex;
        }

        static Texture2D PitBeamTex() {
            // Built once and cached in the static pitBeamTex, so later calls return the same
            // texture.
            if (pitBeamTex != null) return pitBeamTex;
            var tex = new Texture2D(128, 4, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            pitBeamTex = tex;
            for (int x = 0; x < 128; x++) {
                // t is 0 at the centre column and 1 at both edges, so alpha is (1-t)^1.7: full in
                // the middle and 0 at x=0 and x=127. Clamp wrapping keeps the edges from bleeding
                // into each other.
                float t = Mathf.Abs(x / 127f * 2f - 1f);
                float a = Mathf.Pow(Mathf.Clamp01(1f - t), 1.7f);
                for (int y = 0; y < 4; y++) pitBeamTex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            pitBeamTex.Apply(); return pitBeamTex;
        }

        static Texture2D PitGlowTex() {
            // Cached like the beam texture. It is shared by every particle renderer and by the
            // stair opening.
            if (pitGlowTex != null) return pitGlowTex;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            pitGlowTex = tex;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    // Radial falloff squared. Example: a pixel 16 from the centre has d=0.5 and
                    // alpha 0.25. Corners beyond radius 32 are 0.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32)) / 32f;
                    float a = Mathf.Clamp01(1f - d);
                    a *= a;
                    pitGlowTex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            pitGlowTex.Apply(); return pitGlowTex;
        }

        /// <summary>
        /// Each call creates a new material. The queue value sets draw order among the pit's
        /// transparent layers, such as 1999, 2000 and 2001 for the lava discs and 3000 for
        /// particles.
        /// </summary>
        static Material PitSprite(Texture2D tex, Color tint, int queue) {
            return new Material(Shader.Find("Sprites/Default")) {
                mainTexture = tex, color = tint, renderQueue = queue
            };
        }

        /// <summary>
        /// Builds one looping particle system under parent. World simulation space leaves emitted
        /// particles in place if the parent moves.
        /// </summary>
        ParticleSystem PitEmitter(Transform parent, Vector3 pos, float radius, float rate,
            Vector2 size, Vector2 life, float rise, Gradient fade, float gravity, bool smoke = false) {
            var go = new GameObject(smoke ? "Smoke" : "Flames");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The cap of 1200 limits how many particles are alive at once; when it is reached, new
            // emission is held back.
            main.maxParticles = 1200;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            // Start speed varies from 0.6 to 1.2 times rise, so the particles don't move as one
            // sheet.
            main.startSpeed = new ParticleSystem.MinMaxCurve(rise * 0.6f, rise * 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            // Start rotation is in radians, so 0 to 6.28 covers a full random turn.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            // Callers pass small negative values, which pull particles slightly upward.
            main.gravityModifier = gravity;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 5f;
            shape.radius = radius;
            // Rotating the cone -90° about X points its emission axis from local +Z to +Y, so
            // particles leave upward.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(fade);
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Flames peak mid-life and shrink to 0.15 of their size. Smoke starts at 0.4 and
            // swells to 1.6.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, smoke ? 0.4f : 0.7f),
                new Keyframe(0.5f, 1f),
                new Keyframe(1f, smoke ? 1.6f : 0.15f)));
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.material = PitSprite(PitGlowTex(), Color.white, 3000);
            return ps;
        }

        /// <summary>
        /// Three colour keys at 0, 0.45 and 1. Alpha fades in to peak by 12% of life, holds 60% of
        /// peak at 60%, and reaches 0 at death, so particles neither pop in nor pop out.
        /// </summary>
        static Gradient PitGrad(Color a, Color b, Color c, float peak) {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 0.45f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, 0.12f),
                    new GradientAlphaKey(peak * 0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // ===== Pit of Magan: decor assets =====

        /// <summary>First Resources prefab in the folder whose name contains the text.</summary>
        static GameObject PitAsset(string folder, string contains) {
            // Loads the whole folder on every call and returns the first case-insensitive name
            // match in load order, or null.
            foreach (var p in Resources.LoadAll<GameObject>(folder))
                if (p.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0) return p;
            return null;
        }

        /// <summary>Spawns a prefab under the pit (or the given parent), placed and scaled.</summary>
        GameObject PitSpawn(string folder, string contains, Vector3 local, float scale,
            Transform parent = null) {
            var prefab = PitAsset(folder, contains);
            if (prefab == null) return null;
            // With no parent given, the prefab goes under pitRoot, so PitBuild must have created
            // pitRoot first. Position and rotation are local and the scale is uniform.
            var go = (GameObject)Instantiate(prefab, parent != null ? parent : pitRoot.transform);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * scale;
            // Every spawned prefab is tracked in pitAssetFx. The method returns null when no
            // prefab matches, and callers here ignore the result.
            pitAssetFx.Add(go);
            return go;
        }

        /// <summary>One flame emitter, optionally registered with the pit's flames.</summary>
        void PitFlameFx(Transform parent, Vector3 pos, float radius, float rate,
            float size, float rise, bool addToPit) {
            // Particle size ranges from 0.7 to 1.4 times size, with life from 0.8 to 1.7 s. The
            // colour goes pale yellow, then orange, then dark red, with peak alpha 0.85.
            var emitter = PitEmitter(parent, pos, radius, rate, new Vector2(size * 0.7f, size * 1.4f),
                new Vector2(0.8f, 1.7f), rise,
                PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.5f, 0.1f), new Color(0.5f, 0.08f, 0.02f), 0.85f),
                -0.04f, false);
            if (addToPit) {
                // pitFlames and pitFlameRate are parallel lists, so the emitter and its configured
                // rate must be added together to keep their indices in step.
                pitFlames.Add(emitter);
                pitFlameRate.Add(rate);
            }
        }

        // ===== Pit of Magan: build =====

        void PitBuild() {
            // Clearing the shared lists first keeps a repeated build from mixing in entries from
            // an earlier one.
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
            pitRoot = new GameObject("Pit of Magan");
            pitRoot.transform.position = pitOrigin;
            var root = pitRoot.transform;

            // All three materials are created before any builder runs, because the builders assign
            // them to their meshes and primitives.
            pitRockMat = new Material(Shader.Find("Standard")) {
                mainTexture = PitRockTex(3), color = new Color(0.45f, 0.41f, 0.4f)
            };
            pitRockMat.mainTextureScale = new Vector2(1f, 1f);
            // The guard skips the smoothness value when the found shader has no such property.
            if (pitRockMat.HasProperty("_Glossiness")) pitRockMat.SetFloat("_Glossiness", 0.08f);

            pitFloorMat = new Material(Shader.Find("Standard")) {
                mainTexture = ProceduralArt.Flagstones(new Color(0.5f, 0.45f, 0.41f), 11),
                color = new Color(0.52f, 0.47f, 0.45f)
            };
            if (pitFloorMat.HasProperty("_Glossiness")) pitFloorMat.SetFloat("_Glossiness", 0.12f);

            pitStoneMat = new Material(Shader.Find("Standard")) {
                mainTexture = PitRockTex(21), color = new Color(0.3f, 0.26f, 0.25f)
            };
            if (pitStoneMat.HasProperty("_Glossiness")) pitStoneMat.SetFloat("_Glossiness", 0.2f);

            // Builders run in this order and all parent to root; the lava glow light is added last
            // at 4.5 units above the shaft.
            PitBuildTerrain(root);
            PitBuildPit(root);
            PitBuildStair(root);
            PitBuildLedge(root);
            PitScatter(root);
            PitClearRoute(root);
            PitPopulate(root);
            PitUnstickPeople(root);

            var glowGo = new GameObject("Pit glow");
            glowGo.transform.SetParent(root, false);
            glowGo.transform.localPosition = new Vector3(0f, 4.5f, 0f);
            var glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.range = 50f;
            glow.intensity = Tune("glow", 1.9f);
            glow.color = new Color(1f, 0.42f, 0.14f);
            pitGlow = glow;
        }

        void PitBuildTerrain(Transform root) {
            // A 97x97 vertex grid at 2-unit spacing spans -96 to +96 on both axes, with heights
            // taken from PitTerrain.
            int N = 97;
            // the surrounding cliffs
            var lv = new List<Vector3>(); var luv = new List<Vector2>(); var ltri = new List<int>();
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++) {
                    float x = -96f + i * 2f, z = -96f + j * 2f;
                    lv.Add(new Vector3(x, PitTerrain(x, z), z));
                    luv.Add(new Vector2(x / 7f, z / 7f));
                }
            for (int j = 0; j < N - 1; j++)
                for (int i = 0; i < N - 1; i++) {
                    float mx = -96f + (i + 0.5f) * 2f, mz = -96f + (j + 0.5f) * 2f;
                    // leave the arena's hole open, except along the stair approach
                    if (Mathf.Sqrt(mx * mx + mz * mz) < 36f && !(Mathf.Abs(mx) < 8f && mz < -30f)) continue;
                    // Vertices are stored row by row, so a cell's corners are a, a+1, a+N and
                    // a+N+1.
                    int a = j * N + i, b = a + 1, c = a + N, d = c + 1;
                    ltri.AddRange(new[] { a, c, b, b, c, d });
                }
            PitObj("Cliffs", root, PitMesh(lv, luv, ltri), pitRockMat);

            // the arena floor: a disc of flat tiles
            var sv = new List<Vector3>(); var suv = new List<Vector2>(); var stri = new List<int>();
            // Each 2x2 tile gets its own four vertices. Tiles whose centre lies within 36.6 are
            // kept, which is slightly past the 36-unit cliff hole, so floor and cliff overlap at
            // the seam.
            for (float x = -38f; x < 38f; x += 2f)
                for (float z = -38f; z < 38f; z += 2f) {
                    float mx = x + 1f, mz = z + 1f;
                    // stay inside the disc and leave the stair opening
                    if (Mathf.Sqrt(mx * mx + mz * mz) > 36.6f || (Mathf.Abs(mx) < 4.3f && mz < -33f)) continue;
                    int n = sv.Count;
                    sv.Add(new Vector3(x, 0f, z)); sv.Add(new Vector3(x + 2f, 0f, z));
                    sv.Add(new Vector3(x, 0f, z + 2f)); sv.Add(new Vector3(x + 2f, 0f, z + 2f));
                    // UV is position divided by 4, so the flagstone texture repeats every 4 units
                    // across tile borders.
                    suv.Add(new Vector2(x / 4f, z / 4f)); suv.Add(new Vector2((x + 2f) / 4f, z / 4f));
                    suv.Add(new Vector2(x / 4f, (z + 2f) / 4f)); suv.Add(new Vector2((x + 2f) / 4f, (z + 2f) / 4f));
                    stri.AddRange(new[] { n, n + 2, n + 1, n + 1, n + 2, n + 3 });
                }
            PitObj("Arena floor", root, PitMesh(sv, suv, stri), pitFloorMat);
        }

        void PitBuildPit(Transform root) {
            // stepped tiers down to the rim
            PitObj("Tier 1", root, PitCone(15.4f, 14f, 0f, 0.6f, 48, true, false, 8f), pitFloorMat);
            // The tiers step upward toward the centre: tops at 0.6, 1.2 and 1.8, with radii
            // shrinking from 15.4 to 8.6.
            PitObj("Tier 2", root, PitCone(12.4f, 11f, 0.6f, 1.2f, 48, true, false, 7f), pitFloorMat);
            PitObj("Tier 3", root, PitCone(9.8f, 8.6f, 1.2f, 1.8f, 48, false, false, 6f), pitStoneMat);
            // The rim ring's outer radius, 8.7, reaches just past Tier 3's top radius of 8.6 and
            // so covers its open top.
            PitObj("Rim", root, PitRing(6.8f, 8.7f, 1.8f, 48), pitStoneMat);
            // the shaft wall down to the lava
            PitObj("Shaft", root, PitCone(6.8f, 6.8f, 0.6f, 1.8f, 48, false, true, 6f), pitStoneMat);

            pitLavaMat = PitSprite(PitLavaTex(5, false), Color.white, 2000);
            // The lava discs are slightly wider than the shaft so they meet its wall. pitLavaA and
            // pitLavaB keep the two lava layers' transforms.
            var lava = PitObj("Lava", root, PitDisc(6.85f, 0.85f, 40), pitLavaMat);
            pitLavaA = lava.transform;
            // a translucent second layer over the base lava
            var overlay = PitObj("Lava flow", root, PitDisc(6.8f, 0.9f, 40),
                PitSprite(PitLavaTex(17, true), new Color(1f, 0.9f, 0.7f, 0.85f), 2001));
            pitLavaB = overlay.transform;
            // a dim layer deeper in the pit
            PitObj("Pit ash", root, PitDisc(6.7f, 0.3f, 24), PitSprite(PitLavaTex(31, false),
                new Color(0.6f, 0.2f, 0.1f, 1f), 1999));

            // flames rising from the lava, embers from the deep, smoke over the rim
            PitFlameFx(root, new Vector3(0f, 1f, 0f), 5.8f, 150f * Tune("flames", 1f), 3.2f, 5.5f, true);
            // Both flame rings store their Tune-scaled rate in pitFlameRate.
            PitFlameFx(root, new Vector3(0f, 1f, 0f), 3.2f, 90f * Tune("flames", 1f), 4.4f, 8.5f, true);
            // Embers are small and long-lived (3 to 6 s) and come from a wide base. They are
            // registered by hand with the same 70 passed as their rate.
            var deep = PitEmitter(root, new Vector3(0f, 1.2f, 0f), 5.5f, 70f, new Vector2(0.09f, 0.2f),
                new Vector2(3f, 6f), 8f,
                PitGrad(new Color(1f, 0.9f, 0.5f), new Color(1f, 0.55f, 0.15f), new Color(0.6f, 0.15f, 0.05f), 1f),
                -0.02f, false);
            pitFlames.Add(deep);
            pitFlameRate.Add(70f);
            // Smoke starts at 5 units, above the rim, with few large slow particles, and is
            // registered with its rate of 9.
            var smoke = PitEmitter(root, new Vector3(0f, 5f, 0f), 5f, 9f, new Vector2(7f, 12f),
                new Vector2(7f, 11f), 3f,
                PitGrad(new Color(0.22f, 0.1f, 0.08f), new Color(0.12f, 0.1f, 0.1f), new Color(0.08f, 0.08f, 0.08f), 0.5f),
                -0.01f, true);
            pitFlames.Add(smoke);
            pitFlameRate.Add(9f);

            // prefab fire from the finale resources, where present
            float fire = Tune("fire", 3.2f);
            PitSpawn("Finale/RealFire", "FireFieldHR", new Vector3(0f, 0.95f, 0f), fire * 1.0f);
            PitSpawn("Finale/RealFire", "FireSphereHR", new Vector3(0f, 2.2f, 0f), fire * 0.9f);
            PitSpawn("Finale/Legacy", "FlamesParticleEffect", new Vector3(0f, 1f, 0f), Tune("legacyfire", 2.2f));
            PitSpawn("Finale/Legacy", "SparksEffect", new Vector3(0f, 2f, 0f), 2.5f);

            // eight braziers around the amphitheatre
            for (int i = 0; i < 8; i++) {
                // The half-step offset puts brazier 0 at 22.5° rather than on the stair axis. The
                // y of 1.2 matches Tier 2's top.
                float a = (i + 0.5f) / 8f * Mathf.PI * 2f;
                Vector3 p = new Vector3(Mathf.Sin(a) * 11.7f, 1.2f, Mathf.Cos(a) * 11.7f);
                PitBrazier(root, p, 2.4f);
            }

            // rocks strewn along the rim
            for (int i = 0; i < 26; i++) {
                // Rocks get a small angle offset and a radius wobble of ±0.25 around 8. The scale
                // cycles 0.9, 1.2, 1.5, and each rock's yaw follows its angle in degrees.
                float a = (i / 26f) * Mathf.PI * 2f + 0.07f;
                float r = 8.0f + Mathf.Sin(i * 3.1f) * 0.25f;
                Vector3 p = new Vector3(Mathf.Sin(a) * r, 1.8f, Mathf.Cos(a) * r);
                PitRock("Rock_Medium", p, 0.9f + (i % 3) * 0.3f, a * Mathf.Rad2Deg, root, 0.1f);
            }
        }

        void PitBrazier(Transform root, Vector3 p, float height) {
            // stone pillar
            var pillar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Colliders are removed from every primitive here, so none of this decor blocks
            // physics.
            Destroy(pillar.GetComponent<Collider>());
            pillar.transform.SetParent(root, false);
            // The cube is centred at half its height, so its base sits at p.
            pillar.transform.localPosition = p + Vector3.up * height * 0.5f;
            pillar.transform.localScale = new Vector3(0.75f, height, 0.75f);
            pillar.GetComponent<Renderer>().sharedMaterial = pitStoneMat;
            // basin on top
            var basin = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(basin.GetComponent<Collider>());
            basin.transform.SetParent(root, false);
            // The basin centre is 0.12 above the pillar top. Unity's cylinder primitive is 2 units
            // tall, so a 0.14 Y scale makes a basin 0.28 thick.
            basin.transform.localPosition = p + Vector3.up * (height + 0.12f);
            basin.transform.localScale = new Vector3(1.3f, 0.14f, 1.3f);
            basin.GetComponent<Renderer>().sharedMaterial = pitStoneMat;
            // brazier flame and light
            Vector3 fp = p + Vector3.up * (height + 0.3f);
            // Brazier flames are not added to pitFlames. Only their lights are tracked, in
            // pitBraziers.
            PitFlameFx(root, fp, 0.35f, 36f, 0.9f, 2.4f, false);
            var lg = new GameObject("Brazier light");
            lg.transform.SetParent(root, false);
            lg.transform.localPosition = fp + Vector3.up * 0.8f;
            var li = lg.AddComponent<Light>();
            li.type = LightType.Point;
            li.range = 15f;
            li.intensity = 1.5f;
            li.color = new Color(1f, 0.6f, 0.3f);
            pitBraziers.Add(li);
        }

        void PitBuildStair(Transform root) {
            // wide stairs leading down from the arena's edge
            int steps = 37;
            float tr = 1.1f, io = 33f;
            for (int k = 0; k <= steps; k++) {
                // There are 38 treads. Each is tr=1.1 deep and drops 0.26. Example: k=0 spans z
                // -32.725 to -33.825 with its top at y=0, and k=37 has its top at -9.62 and ends
                // near z=-74.5.
                float zOut = -io - tr * (k - 0.25f), zIn = -io - tr * (k + 0.75f), y = -0.26f * k;
                var tread = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(tread.GetComponent<Collider>());
                tread.transform.SetParent(root, false);
                // The tread is 0.88 thick and hangs below y, so y is its top surface.
                tread.transform.localScale = new Vector3(8.4f, 0.9f - 0.02f, Mathf.Abs(zOut - zIn));
                tread.transform.localPosition = new Vector3(0, y - tread.transform.localScale.y * 0.5f,
                    (zOut + zIn) * 0.5f);
                tread.GetComponent<Renderer>().sharedMaterial = pitFloorMat;
            }

            // a gate pillar with a brazier on each side of the stair head
            for (int side = -1; side <= 1; side += 2) {
                var post = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(post.GetComponent<Collider>());
                post.transform.SetParent(root, false);
                // Posts 7.6 tall are centred at 3.8, so their bases rest on y=0. Each post's
                // brazier starts at its top, 7.6.
                post.transform.localPosition = new Vector3(5.2f * side, 3.8f, -33.5f);
                post.transform.localScale = new Vector3(1.9f, 7.6f, 1.9f);
                post.GetComponent<Renderer>().sharedMaterial = pitStoneMat;
                PitBrazier(root, new Vector3(5.2f * side, 7.6f, -33.5f), 0.3f);
            }

            // lintel across the gate
            var lintel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(lintel.GetComponent<Collider>());
            lintel.transform.SetParent(root, false);
            // The lintel spans 7.65 to 9.15, resting just above the post tops. Its 12.8 width
            // covers both posts' outer faces at ±6.15.
            lintel.transform.localPosition = new Vector3(0f, 8.4f, -33.5f);
            lintel.transform.localScale = new Vector3(12.8f, 1.5f, 2.1f);
            lintel.GetComponent<Renderer>().sharedMaterial = pitStoneMat;

            // rock wall behind the foot of the stairs
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(wall.GetComponent<Collider>());
            wall.transform.SetParent(root, false);
            // The wall's front face is at z=-75, just past the last tread.
            wall.transform.localPosition = new Vector3(0f, 8f, -78f);
            wall.transform.localScale = new Vector3(26f, 50f, 6f);
            wall.GetComponent<Renderer>().sharedMaterial = pitRockMat;

            // dark opening in the wall
            var opening = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(opening.GetComponent<Collider>());
            opening.transform.SetParent(root, false);
            // The quad sits 0.1 in front of the wall face, spanning y -9.4 to -3.4, with its
            // bottom near the foot of the stairs. The 180° turn makes it face back up the stairs.
            opening.transform.localPosition = new Vector3(0f, -6.4f, -74.9f);
            opening.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            opening.transform.localScale = new Vector3(7f, 6f, 1f);
            opening.GetComponent<Renderer>().sharedMaterial = PitSprite(PitGlowTex(), Color.black, 1900);
            opening.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) {
                color = Color.black
            };
        }
    }
}
