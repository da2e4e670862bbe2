/*
 * Builds Nergal's court as one self-contained scene under a root object placed at pitOrigin, then
 * hides everything else in the scene. NergalBuild clears the shared lists and flags and lays out
 * the room, decor, lights and global render settings. It statically batches the plain primitives,
 * calls NergalPeople to place the actors and bats, renders a one-off portrait through
 * NergalPortrait, and disables every other visible renderer, recording each in nergalHidden.
 * NergalPortrait must follow NergalPeople because it reads nergalDragon and nergalMouth set there.
 * NergalTrueBounds measures a posed model, and NergalSpeaker attaches the portrait to lines that
 * read as Nergal's speech.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DragonWars;

public partial class Game : MonoBehaviour
{
    void NergalBuild()
    {
        // Every list and flag the court uses is reset first, so a second build does not pile new
        // lights, actors or bats on top of the previous ones.
        pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear(); pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
        hallCast.Clear(); hallModels.Clear(); nergalFolk.Clear(); nergalStatic.Clear(); nergalBats.Clear(); nergalCheer = 0; nergalCheerOn = false;
        nergalBusy = nergalBitten = nergalFightOn = nergalSawCombat = nergalSkip = false; nergalVol = null; nergalFlash = null;
        // Everything below is parented to H with local coordinates, so the whole hall moves with
        // pitOrigin.
        hallRoot = new GameObject("Nergal's court"); hallRoot.transform.position = pitOrigin;
        Transform H = hallRoot.transform;
        Color glowTint = new(0.78f, .76f, .62f);
        Material wallMat = HallMat(ProceduralArt.Bricks(new Color(0.42f, .44f, .36f), 9), Color.white, 22f, 4.5f, 0.05f);
        Material glowMat = NergalMat(glowTint, 0.22f), stoneMat = NergalMat(new Color(0.5f, .48f, .4f), 0.15f);
        Material floorMat = HallMat(HallFloorTex(), new Color(0.62f, .72f, .6f), 8f, 15f, 0.22f);
        Material ceilMat = NergalMat(new Color(0.05f, .06f, .05f), 0.1f), goldMat = NergalMat(new Color(0.34f, 0.28f, 0.18f), 0.2f);
        Material woodMat = NergalMat(new Color(0.18f, 0.28f, 0.16f), 0.05f), boneMat = NergalMat(new Color(0.85f, .82f, .7f), 0.3f);
        Material eyeMat = NergalMat(new Color(0.02f, 0.05f, 0.03f), 0f);
        eyeMat.EnableKeyword("_EMISSION"); eyeMat.SetColor("_EmissionColor", new Color(0.1f, 0.5f, .2f));
        pitStoneMat = stoneMat;
        // Floor and ceiling are 24.5 wide and 46 deep, centred at z 7.5, so the room spans z -15.5
        // to 30.5 and x -12.25 to 12.25.
        PitBox(H, new Vector3(0, -0.15f, 7.5f), new Vector3(24.5f, 0.3f, 46f), floorMat);
        PitBox(H, new Vector3(0, 9.15f, 7.5f), new Vector3(24.5f, 0.3f, 46f), ceilMat);
        PitBox(H, new Vector3(-12.25f, 4.5f, 7.5f), new Vector3(0.5f, 9f, 46f), wallMat);
        PitBox(H, new Vector3(12.25f, 4.5f, 7.5f), new Vector3(0.5f, 9f, 46f), wallMat);
        PitBox(H, new Vector3(0, 4.5f, 30.25f), new Vector3(24.5f, 9f, 0.5f), wallMat);
        // The front wall is two 9-wide slabs covering x ±3 to ±12, plus a lintel over the gap from
        // y 5.4 to 9.0, which leaves a doorway 6 wide and 5.4 high.
        PitBox(H, new Vector3(-7.5f, 4.5f, -15.25f), new Vector3(9f, 9f, 0.5f), wallMat);
        PitBox(H, new Vector3(7.5f, 4.5f, -15.25f), new Vector3(9f, 9f, 0.5f), wallMat);
        PitBox(H, new Vector3(0, 7.2f, -15.25f), new Vector3(6f, 3.6f, 0.5f), wallMat);
        // the carpet runs down the middle, toward the throne
        HallQuad(H, new Vector3(0, 0.015f, 2.5f), new Vector3(90, 0, 0), new Vector2(3.6f, 36f),
            HallMat(HallCarpetTex(), new Color(0.55f, .75f, .45f), 1f, 14f, 0.1f));
        // glowing ribs arching up both sides of the hall
        for (int z = -10; z <= 28; z += 6)
            foreach (float side in new[] { -1f, 1f })
            {
                for (int i = 0; i < 9; i++)
                {
                    // t walks a quarter turn in nine equal steps, sampled at step midpoints, so
                    // the ends are never exactly at 0 or 90 degrees; with radii 11.6 and 6.5 the
                    // arc runs from x ≈ 11.56, y ≈ 2.97 at the wall (i = 0) to x ≈ 1.01, y ≈ 8.88
                    // near the ceiling (i = 8).
                    float t = (i + .5f) / 9 * Mathf.PI * .5f;
                    float x = side * 11.6f * Mathf.Cos(t), y = 2.4f + 6.5f * Mathf.Sin(t);
                    float dx = -side * 11.6f * Mathf.Sin(t), dy = 6.5f * Mathf.Cos(t);
                    // dx and dy hold the arc's tangent (dx/dt and dy/dt).
                    // Turning about Z by atan2(-dx, dy) lays each box's long Y axis along that
                    // tangent, so the nine boxes follow the curve.
                    float ang = Mathf.Atan2(-dx, dy) * Mathf.Rad2Deg;
                    var s = PitBox(H, new Vector3(x, y, z), new Vector3(0.34f, 1.9f, 0.34f), glowMat);
                    s.transform.localRotation = Quaternion.Euler(0, 0, ang);
                }
            }
        // skulls set into the side walls, a few of them burning green
        for (int z = -13; z <= 28; z += 3)
            foreach (float side in new[] { -1f, 1f })
                for (int k = 0; k < 3; k++)
                {
                    // Three rows of skulls sit at heights 1.4, 3.1 and 4.8, just inside the wall's
                    // inner face at x ±12.0; the middle row is shifted 1.2 along z to stagger
                    // them.
                    var sp = new Vector3(side * 11.82f, 1.4f + k * 1.7f, z + k % 2 * 1.2f);
                    // The first turn faces a skull into the hall, and the second adds a yaw
                    // jitter. For z = 4, k = 1 the jitter is (28 + 13) % 30 - 15 = -4 degrees; C#
                    // keeps the sign of a negative dividend, so skulls with negative z get a
                    // jitter between -44 and -15.
                    var toward = Quaternion.Euler(0, side > 0 ? -90f : 90f, 0) * Quaternion.Euler(0, (z * 7 + k * 13) % 30 - 15f, 0);
                    // When NergalSkull returns null, the skull is rebuilt from plain spheres below
                    // instead.
                    if (NergalSkull(H, sp, 0.62f, toward, z * 5 + k * 3 + (side > 0 ? 1 : 0), (z + k) % 11 == 0) != null) continue;
                    // fallback sphere only if the asset did not load
                    var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The colliders are removed because these pieces are only decoration.
                    Destroy(ball.GetComponent<Collider>());
                    ball.transform.SetParent(H, false);
                    ball.transform.localPosition = sp;
                    ball.transform.localScale = new Vector3(0.5f, 0.56f, 0.5f);
                    ball.GetComponent<Renderer>().sharedMaterial = boneMat;
                    foreach (float e in new[] { -0.11f, 0.11f })
                    {
                        var eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        Destroy(eye.GetComponent<Collider>());
                        eye.transform.SetParent(H, false);
                        // The eyes are offset by -side × 0.2, which moves them toward the hall's
                        // centre line, onto the skull's face.
                        eye.transform.localPosition = sp + new Vector3(-side * 0.2f, 0.06f, e);
                        eye.transform.localScale = Vector3.one * 0.12f;
                        eye.GetComponent<Renderer>().sharedMaterial = eyeMat;
                    }
                }
        // columns down both sides, each with a base and a cap
        foreach (float side in new[] { -1f, 1f })
            foreach (float z in new[] { -6f, 4f, 14f, 24f })
            {
                var at = new Vector3(side * 7.5f, 0, z);
                PitObj("Column", H, PitCone(0.6f, 0.5f, 0.4f, 8.2f, 14, true, false, 3f), stoneMat).transform.localPosition = at;
                // The base slab spans y 0 to 0.4 and the cap spans 8.15 to 8.65, around the
                // column's 8.2 height.
                PitBox(H, at + Vector3.up * 0.2f, new Vector3(1.6f, 0.4f, 1.6f), glowMat);
                PitBox(H, at + Vector3.up * 8.4f, new Vector3(1.5f, 0.5f, 1.5f), glowMat);
            }
        // Nergal's banners on the back wall
        var banner = new Material(Shader.Find("Standard"))
        {
            mainTexture = HallBannerTex(new Color(0.12f, .24f, .12f), new Color(.7f, .72f, .55f))
        };
        // _Mode 1 together with the keyword, tag and AlphaTest queue below puts the Standard
        // shader in cutout mode, so texels with alpha under the 0.4 cutoff are discarded instead
        // of blended.
        banner.SetFloat("_Glossiness", .05f); banner.SetFloat("_Mode", 1);
        banner.SetOverrideTag("RenderType", "TransparentCutout");
        banner.EnableKeyword("_ALPHATEST_ON");
        banner.SetFloat("_Cutoff", .4f);
        banner.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
        // At z 29.95 the banners sit just in front of the back wall's inner face at z 30.0, so
        // they are not buried in it.
        HallQuad(H, new Vector3(0, 5.6f, 29.95f), Vector3.zero, new Vector2(5.2f, 8.2f), banner);
        HallQuad(H, new Vector3(-8.6f, 4.6f, 29.95f), Vector3.zero, new Vector2(2.4f, 5.6f), banner);
        HallQuad(H, new Vector3(8.6f, 4.6f, 29.95f), Vector3.zero, new Vector2(2.4f, 5.6f), banner);
        // the steps and dais of his throne at the end of the hall
        PitBox(H, new Vector3(0, .15f, 21.2f), new Vector3(15f, .3f, 2f), stoneMat);
        // The steps rise in 0.3 increments, so their tops are at 0.3, 0.6 and 0.9; the 0.9 dais
        // top is the height the throne actors stand on below.
        PitBox(H, new Vector3(0, .3f, 23.2f), new Vector3(14f, .6f, 2f), stoneMat);
        PitBox(H, new Vector3(0, .45f, 26.6f), new Vector3(13f, .9f, 7f), stoneMat);
        // A fixed seed makes the bone pile and the bench clutter identical on every build. Both
        // loops draw from this one generator, so any change in the draws here moves everything
        // placed after it.
        var rng = new System.Random(84);
        for (int i = 0; i < 170; i++)
        {
            // d ranges from 1.6 to 5.8; it sets both the spread of the pile and how high a bone
            // may sit.
            float a = (float)rng.NextDouble() * Mathf.PI * 2, d = 1.6f + (float)rng.NextDouble() * 4.2f;
            // Bones fill an ellipse, stretched 1.3× along x and squashed to 0.45× along z, centred
            // at z 28.2. Height above 0.9 is capped at max(0.1, 3.4 − 0.55d), so d = 1.6 allows up
            // to 2.52 while d = 5.8 allows only 0.21, heaping the pile in the middle.
            var p = new Vector3(Mathf.Cos(a) * d * 1.3f, .9f + (float)rng.NextDouble() * Mathf.Max(.1f, 3.4f - d * .55f),
                27.4f + Mathf.Sin(a) * d * .45f + .8f);
            if (p.z < 25.2f && Mathf.Abs(p.x) < 2.6f) continue;         // clear of the throne dais
            // All four random draws in the arguments happen whether or not a skull is made. The
            // fallback below takes four more, so every later position depends on whether
            // NergalSkull returned null. Bones in the inner pile (d < 2.6) are drawn 25% larger.
            if (NergalSkull(H, p, (.5f + (float)rng.NextDouble() * .45f) * (d < 2.6f ? 1.25f : 1f), Quaternion.Euler((float)rng.NextDouble() * 360, (float)rng.NextDouble() * 360, (float)rng.NextDouble() * 360), i * 7 + 3, i % 13 == 5) != null) continue;
            var bone = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(bone.GetComponent<Collider>());
            bone.transform.SetParent(H, false);
            bone.transform.localPosition = p; bone.transform.localScale = new Vector3(.52f, .58f, .52f) * (.8f + (float)rng.NextDouble() * .5f);
            bone.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 360, (float)rng.NextDouble() * 360, 0);
            bone.GetComponent<Renderer>().sharedMaterial = boneMat;
        }
        for (int i = -4; i <= 4; i++)
        {
            // Nine glowing rods fan out behind the throne: the centre rod (i = 0) is 9.0 tall at y
            // 7.2, and the end rods (i = ±4) are 6.2 tall at y 5.2.
            var w = PitBox(H, new Vector3(i * 1.25f, 5.2f + (4 - Mathf.Abs(i)) * .5f, 29.4f), new Vector3(.38f, 6.2f + (4 - Mathf.Abs(i)) * .7f, .38f), glowMat);
            w.transform.localRotation = Quaternion.Euler(-8, 0, -i * 7);    // stream away from Nergal
        }
        // This slab spans y 0.9 to 1.4, so it rests directly on the dais top.
        PitBox(H, new Vector3(0, 1.15f, 26f), new Vector3(5.6f, .5f, 3.6f), boneMat);
        // a bench of bones and wood along each side wall
        foreach (float side in new[] { -1f, 1f })
        {
            // The bench top covers z 2.5 to 17.5. The legs are placed at z 3, 10 and 17, since the
            // next step, 24, fails the 17.5 bound.
            PitBox(H, new Vector3(side * 10.6f, .7f, 10f), new Vector3(1.2f, .14f, 15f), goldMat);
            for (float z = 3f; z <= 17.5f; z += 7f)
                PitBox(H, new Vector3(side * 10.6f, .35f, z), new Vector3(1f, .7f, .3f), goldMat);
            // Sixteen items sit 0.92 apart, from z 3 to 16.8, at y 0.86, just above the bench top.
            // Every third item is a flat cylinder, and the material alternates by parity, so the
            // two patterns interleave.
            for (int i = 0; i < 16; i++)
            {
                var c = GameObject.CreatePrimitive(i % 3 == 0 ? PrimitiveType.Cylinder : PrimitiveType.Sphere);
                Destroy(c.GetComponent<Collider>());
                c.transform.SetParent(H, false);
                c.transform.localPosition = new Vector3(side * 10.6f + ((float)rng.NextDouble() - .5f) * .7f, .86f, 3f + i * .92f);
                c.transform.localScale = i % 3 == 0 ? new Vector3(.22f, .1f, .22f) : new Vector3(.28f, .2f, .28f);
                c.GetComponent<Renderer>().sharedMaterial = i % 2 == 0 ? boneMat : woodMat;
            }
        }
        // braziers down the hall, and two by his throne
        foreach (float side in new[] { -1f, 1f })
            foreach (float z in new[] { 0f, 9f, 18f })
                NergalBrazier(H, new Vector3(side * 5.2f, 0, z), 1.5f, stoneMat);
        foreach (float side in new[] { -1f, 1f }) NergalBrazier(H, new Vector3(side * 6.4f, .9f, 22.5f), 1.7f, stoneMat);
        var fill = new GameObject("Hall fill").AddComponent<Light>();
        fill.transform.SetParent(H, false);
        fill.transform.localPosition = new Vector3(0, 7.5f, 20f);
        fill.type = LightType.Point; fill.range = 28; fill.intensity = 1.7f; fill.color = new Color(.55f, 1f, .6f);
        var seat = new GameObject("Throne light").AddComponent<Light>();
        seat.transform.SetParent(H, false);
        seat.transform.localPosition = new Vector3(0, 6.5f, 22f);
        seat.type = LightType.Point; seat.range = 14; seat.intensity = 1.6f; seat.color = new Color(.8f, 1f, .7f);
        pitBraziers.Add(seat);
        HallQuad(H, new Vector3(0, .04f, 17.2f), new Vector3(90, 0, 0), new Vector2(5.5f, 5.5f), PitSprite(PitGlowTex(), new Color(.3f, 1f, .5f, .6f), 2600));
        // the snap's flash: a green light before the throne, starting dark
        nergalFlash = new GameObject("Snap flash").AddComponent<Light>();
        nergalFlash.transform.SetParent(H, false);
        nergalFlash.transform.localPosition = new Vector3(0, 3.4f, 18.5f);
        // The flash starts at zero intensity, so it stays invisible until other code raises it.
        nergalFlash.type = LightType.Point; nergalFlash.range = 16; nergalFlash.intensity = 0; nergalFlash.color = new Color(.7f, 1f, .8f);
        // These global ambient, fog and camera settings are overwritten here and not saved; only
        // the pixel light count below keeps its previous value.
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
        RenderSettings.ambientLight = new Color(.34f, .4f, .33f);
        RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Exponential; RenderSettings.fogDensity = .009f;
        RenderSettings.fogColor = new Color(.04f, .07f, .05f);
        cam.backgroundColor = new Color(.02f, .04f, .03f);
        // Iterating a Transform visits direct children only. Objects named "Sphere", "Cube" or
        // "Cylinder" keep the default names CreatePrimitive gives, so the raw primitives made
        // above are collected.
        foreach (Transform t in H)
        {
            string n = t.name;
            if (t.GetComponent<MeshFilter>() != null && t.GetComponent<Light>() == null && t.GetComponent<ParticleSystem>() == null
                && (n == "Sphere" || n == "Cube" || n == "Cylinder")) nergalStatic.Add(t.gameObject);
        }
        // Static batching freezes these objects in place, so none of them may be moved afterwards.
        // Actors and bats are created later in NergalPeople and are never part of the batch.
        if (nergalStatic.Count > 1) StaticBatchingUtility.Combine(nergalStatic.ToArray(), H.gameObject);
        // The previous pixel light count is kept in nergalPixelLights before it is raised to four.
        nergalPixelLights = QualitySettings.pixelLightCount;
        QualitySettings.pixelLightCount = 4;
        NergalPeople(H);
        // his portrait, so the dialog plate has a face in it
        hallSpeakers.Clear();
        // This runs after NergalPeople, because the portrait needs nergalDragon and nergalMouth.
        NergalPortrait();
        // the rest of the world is not part of his hall; tuck it away
        nergalHidden.Clear();
        // Only renderers that are enabled and active are switched off and recorded; those already
        // disabled are skipped, so re-enabling nergalHidden cannot wake them. Renderers under the
        // hall or the camera are left alone.
        foreach (var r in FindObjectsOfType<Renderer>())
            if (r != null && r.enabled && r.gameObject.activeInHierarchy && !r.transform.IsChildOf(H)
                && (cam == null || !r.transform.IsChildOf(cam.transform)))
                { r.enabled = false; nergalHidden.Add(r); }
    }
    /// <summary>
    /// Bounds come from each skinned mesh baked in its current pose. Renderer bounds of mesh-filter
    /// objects are used only when no skinned vertex was found. If neither is found, ok stays false
    /// and default bounds are returned.
    /// </summary>
    static Bounds NergalTrueBounds(GameObject g, out bool ok)
    {
        ok = false;
        Bounds b = default;
        foreach (var sk in g.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // BakeMesh with useScale true already applies the renderer's scale, so the matrix
            // below uses unit scale to avoid scaling twice.
            var mesh = new Mesh(); sk.BakeMesh(mesh, true);
            var m = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
            foreach (var v in mesh.vertices)
            {
                var w = m.MultiplyPoint3x4(v);
                // The first vertex seeds a zero-size box, and every later vertex grows it.
                if (!ok) { b = new Bounds(w, Vector3.zero); ok = true; }
                else b.Encapsulate(w);
            }
            // Each baked mesh is destroyed once measured, so repeated calls do not leave meshes
            // behind.
            UnityEngine.Object.Destroy(mesh);
        }
        if (!ok)
            foreach (var mf in g.GetComponentsInChildren<MeshFilter>())
            {
                var r = mf.GetComponent<Renderer>(); if (r == null) continue;
                if (!ok) { b = r.bounds; ok = true; }
                else b.Encapsulate(r.bounds);
            }
        return b;
    }
    /// <summary>Nergal, his inner circle and the crowd, all on one floor.</summary>
    void NergalPeople(Transform root)
    {
        // Nergal, the size he cast himself, presiding over his court
        var boss = HallActor(root, "Nergal", "Dragon_Usurper_Green", new Vector3(0, .9f, 26.4f), 180f, 8.2f);
        // HallActor can return null. In that case only a fixed mouth position is set, and
        // nergalDragon is not assigned here.
        if (boss != null)
        {
            nergalDragon = boss;
            foreach (var r in boss.GetComponentsInChildren<Renderer>())
            {
                // Reading materials gives this renderer its own copies, so the tint does not leak
                // into shared assets; the array must be assigned back, as done below, for the
                // edits to show.
                var ms = r.materials;
                foreach (var mm in ms)
                {
                    if (mm == null || !mm.HasProperty("_Color")) continue;
                    // Materials with "wing" in their name get a redder tint; every other material
                    // gets a pale stone tint, and textures are removed so only the flat colour
                    // shows.
                    bool wing = mm.name.ToLowerInvariant().Contains("wing");
                    mm.mainTexture = null;
                    mm.color = wing ? new Color(.6f, .48f, .42f) : new Color(.66f, .64f, .52f);
                    if (mm.HasProperty("_Glossiness")) mm.SetFloat("_Glossiness", .35f);
                }
                r.materials = ms;
            }
            hallModels.TryGetValue("Nergal", out nergalFm);
            // stretch him to fill the throne and set him down on it
            boss.transform.localScale = new Vector3(1.5f, 1f, 1.3f);
            float dy = FoeActor.LowestVertexY(boss, boss.transform.position.y, false);
            boss.transform.position += Vector3.up * (root.position.y + .9f - 1.7f - dy);
            // The base position and scale are captured only after the stretch and the height
            // correction, so they hold the seated pose.
            nergalDragonBase = boss.transform.localPosition;
            nergalDragonScale = boss.transform.localScale;
            // find his mouth from his bounds
            var bounds = new Bounds(); bool hasBounds = false;
            foreach (var r in boss.GetComponentsInChildren<Renderer>())
            {
                if (!hasBounds) { bounds = r.bounds; hasBounds = true; } else bounds.Encapsulate(r.bounds);
            }
            // The mouth is the bounds centre pushed forward along Nergal's facing by 80% of the
            // z-extent. Its height is halfway between his pivot and his top, so a top 6 units
            // above the pivot puts the mouth 3 units up.
            var mouth = hasBounds ? bounds.center + boss.transform.forward * bounds.extents.z * .8f
                : boss.transform.position + new Vector3(0, 2.6f, -1.5f);
            if (hasBounds) mouth.y = boss.transform.position.y + (bounds.max.y - boss.transform.position.y) * .5f;
            // The mouth is stored in root-local space, so it stays correct wherever pitOrigin puts
            // the hall.
            nergalMouth = root.InverseTransformPoint(mouth);
            var portL = new GameObject("Nergal glow").AddComponent<Light>();
            // As a child of the boss, the glow follows him when he moves.
            portL.transform.SetParent(boss.transform, false);
            portL.transform.localPosition = new Vector3(0, 2.2f, -1.5f);
            portL.type = LightType.Point; portL.range = 9; portL.intensity = .7f; portL.color = new Color(.7f, 1f, .75f);
        }
        else nergalMouth = new Vector3(0, 2.6f, 24.2f);
        // eight goblins of his court on the carpet before him
        string[] goblins = { "Goblin_1", "Goblin_2", "Goblin_3", "Goblin_4", "Goblin_5", "Goblin_6", "Goblin_7", "Goblin_8" };
        for (int i = 0; i < 8; i++)
        {
            // Goblins alternate sides with integer i / 2 spreading them outward, and i % 3
            // staggers z: i = 0 is at (-2.2, 12.5), i = 1 at (2.2, 13.6) and i = 2 at (-3.2,
            // 14.7).
            var at = new Vector3((i % 2 == 0 ? -1f : 1f) * (2.2f + i / 2 * 1.0f), 0, 12.5f + i % 3 * 1.1f);
            NergalPerson(root, "CourtGob" + i, goblins[i % goblins.Length], at, 180f + (at.x < 0 ? -15f : 15f), 1.9f, .12f, true);
        }
        // the crowd along both walls, facing the carpet
        for (int i = 0; i < 12; i++)
        {
            // Pairs of crowd members step 3.2 down the hall from z 3 to 20.6, at x ±8.6 to ±9.0; a
            // yaw of 90 on the left wall and -90 on the right turns each one toward the carpet.
            var at = new Vector3((i % 2 == 0 ? -1f : 1f) * (8.6f + i % 3 * .2f), 0, 3f + i / 2 * 3.2f);
            NergalPerson(root, "Crowd" + i, goblins[(i * 5 + 3) % goblins.Length], at,
                (at.x > 0 ? -90f : 90f) + i % 3 * 10f, 1.75f + i % 4 * .14f, .2f, false);
        }
        // what shares the dais with him: the simps at the base of the steps
        string[] crowds = { "NPC_Servant_01", "NPC_Queen_04", "NPC_Servant_03", "NPC_Character_female_01",
                    "NPC_Servant_05", "NPC_Plague_doctor_02", "NPC_Servant_02", "NPC_Servant_04" };
        for (int i = 0; i < crowds.Length; i++)
        {
            // The simps climb outward and backward in pairs: i = 0 stands at (-2.8, 0.6, 22.2),
            // and i = 7 at (6.55, 0.96, 23.25).
            var at = new Vector3((i % 2 == 0 ? -1f : 1f) * (2.8f + i / 2 * 1.25f), 0, 22.2f + i / 2 * .35f);
            NergalPerson(root, "Simp" + i, crowds[i], new Vector3(at.x, .6f + i / 2 * .12f, at.z - i / 2 * 0f),
                180f - (at.x > 0 ? 18f : -18f), 1.75f, .26f, false);
        }
        NergalPerson(root, "Brute0", "NPC_Executioner_01", new Vector3(-5.2f, .9f, 24.2f), 180f, 2.3f, .02f, false);
        NergalPerson(root, "Brute1", "NPC_Executioner_01", new Vector3(5.2f, .9f, 24.2f), 180f, 2.3f, .02f, false);
        // bats, each a small body with two flat wings, circling over his throne
        var batMat = NergalMat(new Color(0.06f, .05f, .07f), .1f);
        // Unlike the seeded bone pile, the bats use UnityEngine.Random, so their paths differ on
        // every build.
        for (int k = 0; k < 12; k++)
        {
            var t = new GameObject("Bat" + k).transform; t.SetParent(root, false);
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(t, false); body.transform.localScale = new Vector3(.15f, .11f, .28f);
            body.GetComponent<Renderer>().sharedMaterial = batMat;
            var wing = new Transform[2];
            for (int s = 0; s < 2; s++)
            {
                float sg = s == 0 ? -1f : 1f;
                var piv = new GameObject("Wing").transform; piv.SetParent(t, false);
                // Each wing cube is 0.52 wide and offset 0.26 outward, so its inner edge sits on
                // the pivot; turning the pivot flaps the wing about the body's side.
                piv.localPosition = new Vector3(sg * .07f, .02f, 0);
                var w = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(w.GetComponent<Collider>());
                w.transform.SetParent(piv, false);
                w.transform.localPosition = new Vector3(sg * .26f, 0, -.02f); w.transform.localScale = new Vector3(.52f, .015f, .22f);
                w.GetComponent<Renderer>().sharedMaterial = batMat;
                wing[s] = piv;
            }
            // Phase covers roughly one full turn, the random sign picks the circling direction at
            // 0.5 to 1.4 in size, and bats circle at radius 2.5 to 8 and height 4.2 to 8.4 around
            // (0, 24.5).
            nergalBats.Add(new NergalBat { t = t, wl = wing[0], wr = wing[1], phase = UnityEngine.Random.value * 6.28f,
                speed = (UnityEngine.Random.value < .5f ? -1f : 1f) * (.5f + UnityEngine.Random.value * .9f),
                rad = 2.5f + UnityEngine.Random.value * 5.5f, h = 4.2f + UnityEngine.Random.value * 4.2f,
                xc = 0f, zc = 24.5f });
        }
        // the rats at the foot of the dais
        var rats = new[] { new Vector3(-1.4f, .6f, 22.6f), new Vector3(1.1f, .6f, 23.1f), new Vector3(.1f, .6f, 21.9f),
                   new Vector3(-2.6f, .6f, 23.4f), new Vector3(2.5f, .6f, 22.4f) };
        // Rats alternate between the two models, with yaw fanning from 136 to 224 degrees and
        // sizes cycling through 1.0, 1.18 and 1.36.
        for (int i = 0; i < rats.Length; i++)
            NergalPerson(root, "Rat" + i, i % 2 == 0 ? "MutantRat_V1" : "MutantRat_V2", rats[i], 180f + (i - 2) * 22f,
                1.0f + i % 3 * .18f, 0f, false);
    }
    /// <summary>Nergal's face, rendered once through a temporary camera, so the
    /// dialog plate behind his bubble has something in it.</summary>
    void NergalPortrait()
    {
        // Without a dragon, no portrait is made and hallSpeakers gets no "Nergal" entry.
        if (nergalDragon == null) return;
        var camRig = new GameObject("Portrait camera");
        // The camera is disabled, so it draws only on the explicit Render call below and never in
        // the normal frame loop.
        var c = camRig.AddComponent<Camera>(); c.enabled = false;
        c.clearFlags = CameraClearFlags.SolidColor;
        c.backgroundColor = new Color(0.04f, 0.1f, 0.06f, 1f);
        c.fieldOfView = 24; c.nearClipPlane = .1f; c.farClipPlane = 14f;
        var pl = new GameObject("Portrait light").AddComponent<Light>();
        pl.type = LightType.Point; pl.range = 20f; pl.intensity = .7f; pl.color = new Color(.85f, 1f, .85f);
        // The focus point is half a unit above the mouth, converted to world space because the
        // camera is not under the hall root.
        var fp = hallRoot.transform.TransformPoint(nergalMouth + new Vector3(0f, .5f, 0f));
        // The camera sits 6.5 units toward -z from the focus, the side Nergal faces with his
        // 180-degree yaw.
        camRig.transform.position = fp + new Vector3(0f, 0.3f, -6.5f); camRig.transform.LookAt(fp);
        c.fieldOfView = 30f; c.farClipPlane = 30f;
        pl.transform.position = camRig.transform.position + new Vector3(0.8f, 1.2f, 0.5f);
        // The frame is 380 by 472 with a 24-bit depth buffer, rendered once into the texture.
        var tex = new RenderTexture(380, 472, 24); c.targetTexture = tex; c.Render();
        // ReadPixels reads from RenderTexture.active, so the target has to be made active first;
        // Apply then uploads the copied pixels.
        RenderTexture.active = tex;
        var png = new Texture2D(tex.width, tex.height, TextureFormat.RGB24, false);
        png.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); png.Apply();
        // The active target and the camera's target are cleared before the texture is destroyed,
        // so nothing is left pointing at it.
        RenderTexture.active = null; c.targetTexture = null;
        UnityEngine.Object.Destroy(tex); UnityEngine.Object.Destroy(camRig); UnityEngine.Object.Destroy(pl.gameObject);
        nergalSpeaker = new Speaker { name = "Nergal", art = png };
        hallSpeakers["Nergal"] = nergalSpeaker;
    }
    Speaker NergalSpeaker(string text)
    {
        // Lines are matched after trimming. Any line opening with a double quote counts as
        // Nergal's, as does one containing a listed phrase, with case-sensitive matching. So "
        // \"Kneel.\"" returns his speaker, while "The crowd laughs" returns null.
        string t = text.Trim();
        if (t.StartsWith("\"") || t.Contains("Nergal says") || t.Contains("Nergal laughs") || t.Contains("Nergal roars")
            || t.Contains("Nergal cautions"))
            return nergalSpeaker;
        // The caller also receives null when no portrait was made, since nergalSpeaker is set only
        // in NergalPortrait.
        return null;
    }
}
