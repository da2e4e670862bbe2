/*
 * Builds a lava-sea arena under one root at pitOrigin, animates its lights, crack glow and a
 * circling queen model each frame, moves the party between the dungeon and the arena, and drives
 * cutscene camera shots inside it. ArenaBuild fills the shared lists and fields (pitFlames with
 * pitFlameRate, pitBraziers, pitGlow, arenaObsidian, arenaQueen), ArenaTick reads them every
 * frame, and ArenaCleanup destroys the roots and empties them. EnterArena saves the dungeon camera
 * state before it builds, and LeaveArena runs the cleanup before it restores that state. Cutscene
 * coroutines capture arenaSession and stop once a cleanup has raised it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The arena at Namtar's Throne of Ash: building it, entering and
    /// leaving it, and the cutscene camera that plays out inside it.
    /// </summary>
    public partial class Game
    {
        /// <summary>
        /// Builds Namtar's Throne: a lava sea, an obsidian dais with rune
        /// rings and summoning circles, the throne and its burning eye,
        /// flaming pillars, scattered rocks, fire and the circling Dragon Queen.
        /// </summary>
        private void ArenaBuild()
        {
            // Every rebuild starts from empty lists, so no entry can point at effects under an
            // earlier, destroyed root.
            pitFlames.Clear();
            pitFlameRate.Clear();
            pitBraziers.Clear();
            pitFolk.Clear();
            pitFolkPos.Clear();
            pitAssetFx.Clear();
            // Everything built below is parented under this root, so destroying pitRoot in
            // ArenaCleanup removes the whole arena at once.
            pitRoot = new GameObject("Namtar's Throne of Ash");
            pitRoot.transform.position = pitOrigin;
            // Positions below are local to T, so they are offsets from pitOrigin.
            Transform T = pitRoot.transform;

            // rock and stone materials
            pitRockMat = new Material(Shader.Find("Standard"))
            { mainTexture = PitRockTex(3), color = new Color(0.40f, 0.34f, 0.34f) };
            // This one stone material is shared by the dais wall, the steps, the throne, the
            // spikes and the pillars, and the rune plates are created with it.
            pitStoneMat = new Material(Shader.Find("Standard"))
            { mainTexture = PitRockTex(21), color = new Color(0.22f, 0.19f, 0.20f) };
            if (pitStoneMat.HasProperty("_Glossiness")) pitStoneMat.SetFloat("_Glossiness", 0.45f);
            // pitFloorMat refers to the same Material instance, not a copy, so any change made
            // through either name shows on both.
            pitFloorMat = pitStoneMat;
            // The same crack texture is used as both albedo and emission map, so the glow lines up
            // exactly with the visible cracks.
            Texture2D cr = ArenaCracksTex(4);
            arenaObsidian = new Material(Shader.Find("Standard"))
            {
                mainTexture = cr,
                color = new Color(0.95f, 0.90f, 0.90f),   // nearly white: the crack pattern still reads
            };
            // The HasProperty checks skip the float settings on a shader that lacks them.
            if (arenaObsidian.HasProperty("_Glossiness"))
                arenaObsidian.SetFloat("_Glossiness", 0.82f);
            if (arenaObsidian.HasProperty("_Metallic"))
                arenaObsidian.SetFloat("_Metallic", 0.25f);
            // emissive cracks: the crack texture glows through the glass,
            // boosted past 1 so the seams read as glowing
            arenaObsidian.EnableKeyword("_EMISSION");
            arenaObsidian.SetTexture("_EmissionMap", cr);
            // This is only the starting value, because ArenaTick overwrites _EmissionColor every
            // frame with the cutscene dim and the flicker applied.
            arenaObsidian.SetColor("_EmissionColor", new Color(1.3f, 1.0f, 0.9f));
            // tl feeds only the lower lava layer, and the glow layer builds its own texture with
            // the flag set to true.
            Texture2D tl = PitLavaTex(5, false);
            PitObj("Lava sea", T, ArenaDisc(520, -3.4f, 56, 40),
                PitSprite(tl, new Color(1, 0.8f, 0.6f, 1), 2000));
            // a second, glowing lava layer just above the first
            PitObj("Lava glow", T, ArenaDisc(520, -3.3f, 56, 55),
                PitSprite(PitLavaTex(17, true), new Color(1, 0.9f, 0.7f, 0.8f), 2001));
            // the altar dais: low obsidian
            PitObj("Dais floor", T, ArenaDisc(38, 0f, 72, 12), arenaObsidian);
            // The wall reuses the stone material instead of the glossy cracked obsidian used on
            // the floor.
            PitObj("Dais wall", T, PitCone(37, 38, -4f, 0, 72, false, false, 12), pitStoneMat);
            // two runed rings on the floor
            Material glyph = PitSprite(Texture2D.whiteTexture,
                new Color(1, 0.45f, 0.12f, 0.7f), 3000);
            // rune rings just above the floor
            PitObj("Rune ring", T, PitRing(33.2f, 34.2f, 0.04f, 96), glyph);
            // Both rings share the glyph material, so a change to it alters both.
            PitObj("Rune ring 2", T, PitRing(30.6f, 30.9f, 0.04f, 96), glyph);
            // the summoning circles: spinning rings with runed brackets
            for (int sc = 0; sc < 3; sc++)
            {
                // Three circles share one centre, 3.1 behind the dais middle. Each gets its own
                // PitSpin rate: 9, -15.6 and 12.6 for sc 0, 1 and 2, so neighbouring circles turn
                // in opposite directions. The second ring value is 0.12 above the first, or 0.32
                // for the outermost circle.
                GameObject sr = new GameObject("Summoning circle " + sc);
                sr.transform.SetParent(T, false);
                sr.transform.localPosition = new Vector3(0, 0.05f, -3.1f);
                sr.AddComponent<PitSpin>().dps = (sc % 2 == 0 ? 9f : -13f)
                    * (1 + sc * 0.2f);
                // each circle a little more yellow than the one inside it
                PitObj("ring", sr.transform, PitRing(3 + sc * 0.9f,
                    3.12f + sc * 0.9f + (sc == 2 ? 0.2f : 0), 0, 72),
                    PitSprite(Texture2D.whiteTexture, new Color(1, 0.3f + 0.2f * sc,
                        0.1f, 0.85f), 3001 + sc));
                // Plate counts are 8, 12 and 16. Plates sit at even angle steps on radius 3.06 +
                // 0.9·sc, which falls between that circle's two ring values.
                for (int r = 0; r < 8 + sc * 4; r++)
                {
                    float a = r / (float)(8 + sc * 4) * Mathf.PI * 2;
                    float rr = 3.06f + sc * 0.9f;
                    var plate = PitBox(sr.transform,
                        new Vector3(Mathf.Sin(a) * rr, 0.02f, Mathf.Cos(a) * rr),
                        new Vector3(0.18f, 0.01f, 0.5f), pitStoneMat);
                    // A y rotation of a turns local +z toward (sin a, 0, cos a), the outward
                    // radial direction, so each plate's long 0.5 side points away from the centre.
                    // The stone material it was created with is then replaced by its own glowing
                    // sprite material.
                    plate.transform.localRotation =
                        Quaternion.Euler(0, a * Mathf.Rad2Deg, 0);
                    // the rune plates take a glowing rune-fire material
                    plate.GetComponent<Renderer>().sharedMaterial = PitSprite(
                        Texture2D.whiteTexture,
                        new Color(1f, 0.6f, 0.2f, 0.95f), 3005);
                }
            }
            // the steps up to the throne
            PitBox(T, new Vector3(0, 0.5f, 22f), new Vector3(30, 1, 9), pitStoneMat);
            // The tiers climb 1 unit at a time toward the throne, narrowing from 30 to 22 to 15 to
            // 6 wide.
            PitBox(T, new Vector3(0, 1.5f, 25.5f), new Vector3(22, 1, 7), pitStoneMat);
            PitBox(T, new Vector3(0, 2.5f, 28.5f), new Vector3(15, 1, 6), pitStoneMat);
            PitBox(T, new Vector3(0, 4.3f, 30.5f), new Vector3(6, 2.6f, 4.5f), pitStoneMat);
            // the blocks flanking the top step
            PitBox(T, new Vector3(-3.9f, 5f, 30.5f), new Vector3(1.8f, 4f, 4.5f), pitStoneMat);
            PitBox(T, new Vector3(3.9f, 5f, 30.5f), new Vector3(1.8f, 4f, 4.5f), pitStoneMat);
            // the throne
            PitBox(T, new Vector3(0, 14f, 33f), new Vector3(8, 22, 2), pitStoneMat);
            // Nine spikes, for sp -4 to 4, are spaced 2.1 apart. Each step outward lowers a spike
            // by 0.7 and tilts it a further 11°, so for sp = 4 the spike sits at x 8.4, y 17.2,
            // tilted -44° about z.
            for (int sp = -4; sp <= 4; sp++)
            {   // crenellations like dragon teeth along its top
                var f = PitObj("Spike", T, PitCone(1.5f, 0.04f, 0f, 24 - Mathf.Abs(sp) * 2.2f, 10, true, false, 2), pitStoneMat);
                f.transform.localPosition = new Vector3(sp * 2.1f, 20 - Mathf.Abs(sp) * 0.7f, 33.8f);
                f.transform.localRotation = Quaternion.Euler(0, 0, -sp * 11);
            }
            // Namtar's eye: a burning glow at the throne's heart with a
            // brighter core in front of it
            GameObject eyeQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Destroy takes effect at the end of the frame, and it leaves the quad as a renderer
            // only.
            Destroy(eyeQuad.GetComponent<Collider>());
            eyeQuad.name = "Eye of Namtar";
            eyeQuad.transform.SetParent(T, false);
            // The core sits 0.1 closer to the dais centre than the eye quad (31.7 against 31.8),
            // so the smaller, brighter disc lies in front of the wider glow.
            eyeQuad.transform.localPosition = new Vector3(0, 17, 31.8f);
            eyeQuad.transform.localScale = new Vector3(10f, 10f, 1f);
            eyeQuad.GetComponent<Renderer>().sharedMaterial = PitSprite(PitGlowTex(),
                new Color(1, 0.28f, 0.1f, 1), 3040);
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(core.GetComponent<Collider>());
            core.name = "Eye core";
            core.transform.SetParent(T, false);
            core.transform.localPosition = new Vector3(0, 17, 31.7f);
            core.transform.localScale = new Vector3(3.2f, 3.2f, 1f);
            core.GetComponent<Renderer>().sharedMaterial = PitSprite(PitGlowTex(),
                new Color(1, 0.9f, 0.6f, 1), 3041);
            // This light is not added to pitBraziers, so ArenaTick never flickers it and it stays
            // at 3.2.
            Light glow = new GameObject("Eye light").AddComponent<Light>();
            glow.transform.SetParent(T, false);
            glow.transform.localPosition = new Vector3(0, 15, 24);
            glow.type = LightType.Point; glow.range = 90f;
            glow.intensity = 3.2f; glow.color = new Color(1, 0.35f, 0.15f);
            // the braziers flanking the steps
            foreach (float x in new float[] { -9f, 9f })
            {
                // Two braziers, mirrored at x = ±9 beside the steps.
                PitBrazier(T, new Vector3(x, 3f, 26), 3.4f);
            }
            // flaming pillars ringing the dais, none behind the throne
            for (int i = 0; i < 12; i++)
            {
                // Slots sit at half steps (15°, 45° … 345°). Angle 0 points along +z, toward the
                // throne, so the 15° and 345° slots fall inside the 38° gap and are skipped,
                // leaving 10 pillars.
                float a = (i + 0.5f) / 12f * Mathf.PI * 2;
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 0)) < 38) continue;
                Vector3 p = new Vector3(Mathf.Sin(a) * 34, 0, Mathf.Cos(a) * 34);
                PitObj("Pillar", T, PitCone(2.3f, 1.7f, -4f, 28, 20, true, false, 4), pitStoneMat)
                    .transform.localPosition = p;
                PitFlameFx(T, p + Vector3.up * 28.4f, 1.1f, 60, 2.4f, 5, false);
                Light pl = new GameObject("Pillar light").AddComponent<Light>();
                pl.transform.SetParent(T, false);
                pl.transform.localPosition = p + Vector3.up * 30f;
                pl.type = LightType.Point; pl.range = 45f;
                pl.intensity = 1.9f; pl.color = new Color(1, 0.5f, 0.2f);
                // Adding the pillar lights to pitBraziers is what makes ArenaTick flicker them
                // around a base of 1.9.
                pitBraziers.Add(pl);
            }
            // big rocks scattered across the lava sea
            System.Random big = new System.Random(5);
            // The fixed seed 5 gives the same layout on every build. The fountains draw from this
            // same generator after the rocks' 160 draws (four per rock), so changing the rock
            // count also moves every fountain.
            for (int i = 0; i < 40; i++)
            {
                float a = (float)big.NextDouble() * Mathf.PI * 2;
                float rr = 58 + (float)big.NextDouble() * 120;
                PitRock("Rock_Big", new Vector3(Mathf.Sin(a) * rr, -3.4f, Mathf.Cos(a) * rr),
                    18 + (float)big.NextDouble() * 30, (float)big.NextDouble() * 360, T, 0.15f);
            }
            // lava fountains out on the sea
            for (int i = 0; i < 12; i++)
            {
                float a = (float)big.NextDouble() * 360 * Mathf.Deg2Rad;
                float rr = 44 + (float)big.NextDouble() * 40;
                Vector3 p = new Vector3(Mathf.Sin(a) * rr, -3f, Mathf.Cos(a) * rr);
                var em = PitEmitter(T, p, 0.9f, 80, new Vector2(1.4f, 3.2f),
                    new Vector2(1.6f, 3), 15, PitGrad(new Color(1, 0.9f, 0.5f),
                        new Color(1, 0.45f, 0.1f), new Color(0.4f, 0.06f, 0.02f), 0.9f),
                    0.35f, false);
                // pitFlames and pitFlameRate are parallel lists: each emitter and its rate (here
                // 80, matching the emitter's second argument) must be added together so the
                // indices stay aligned.
                pitFlames.Add(em); pitFlameRate.Add(80);
            }
            // lava sparks rising around the dais
            ParticleSystem sparks = PitEmitter(T, new Vector3(0, 0.2f, 0), 40, 160,
                new Vector2(0.08f, 0.22f), new Vector2(4, 9), 3.2f,
                PitGrad(new Color(1, 0.9f, 0.5f), new Color(1, 0.5f, 0.15f),
                    new Color(0.5f, 0.1f, 0.04f), 1), -0.01f, false);
            // 160 matches the sparks emitter's second argument, just as 40 matches the haze
            // emitter below.
            pitFlames.Add(sparks); pitFlameRate.Add(160);
            // haze high over the lava
            ParticleSystem haze = PitEmitter(T, new Vector3(0, 40, 0), 45, 40,
                new Vector2(0.15f, 0.4f), new Vector2(8, 14), -1.2f,
                PitGrad(new Color(0.3f, 0.2f, 0.2f), new Color(0.2f, 0.15f, 0.15f),
                    new Color(0.1f, 0.08f, 0.08f), 0.6f), 0, true);
            pitFlames.Add(haze); pitFlameRate.Add(40);
            // Its 2.4 intensity is the base that ArenaTick multiplies each frame, and pitGlow is
            // the only handle the tick has on it.
            Light gl = new GameObject("Arena glow").AddComponent<Light>();
            gl.transform.SetParent(T, false);
            gl.transform.localPosition = new Vector3(0, 8, 4);
            gl.type = LightType.Point; gl.range = 80f;
            gl.intensity = 2.4f; gl.color = new Color(1, 0.38f, 0.14f);
            pitGlow = gl;

            // the Dragon Queen, circling far out over the lava
            ArenaQueenCreate();
        }

        /// <summary>
        /// Needs pitRoot to exist already, so it is called at the end of ArenaBuild. If no model or
        /// prefab is found it returns without a queen, and ArenaTick then skips her because
        /// arenaQueen stays null.
        /// </summary>
        private void ArenaQueenCreate()
        {
            FoeModels.Entry e = Foe3D.ModelFor(Bestiary.BroodQueen, out _);
            if (e == null || e.prefab == null) return;
            GameObject holder = new GameObject("Dragon Queen");
            holder.transform.SetParent(pitRoot.transform, false);
            // The holder is what ArenaTick moves and turns; the model inside it is only scaled and
            // offset once, here.
            GameObject q = UnityEngine.Object.Instantiate(e.prefab, holder.transform);
            q.transform.localRotation = Quaternion.identity;
            FoeModels.FixShaders(q, e);
            arenaQueenFm = FoeModel.Attach(q, e, 0.3f);
            if (arenaQueenFm != null) arenaQueenFm.Pose();
            // size: measured by her height
            bool first = false; Bounds b = default;
            // This is the world-space union of every child renderer's bounds, taken after Pose so
            // it measures the posed shape before any scaling.
            foreach (Renderer r in q.GetComponentsInChildren<Renderer>())
            {
                if (!first) { b = r.bounds; first = true; }
                else b.Encapsulate(r.bounds);
            }
            // The height falls back to 3 when there are no renderers, or when the bounds are
            // flatter than 0.01.
            float len = first && b.size.y > 0.01f ? b.size.y : 3f;
            // scaled to 11 units tall, centred on the holder
            float s = 11f / len;
            // For example, a model measuring 2.2 tall gets s = 5 and is lowered by 2.2 × 5 × 0.5 =
            // 5.5, half of her scaled 11-unit height.
            q.transform.localScale = Vector3.one * s;
            q.transform.localPosition = new Vector3(0, -len * s * 0.5f, 0);
            arenaQueen = holder;
            // This is the starting orbit angle in radians that ArenaTick advances.
            arenaQueenT = 0.6f;
        }

        /// <summary>
        /// Runs each frame on unscaled time, so changes to Time.timeScale (the battle's hit-stops)
        /// never freeze the flicker or the queen's flight.
        /// </summary>
        private void ArenaTick()
        {
            float now = Time.unscaledTime, dt = Time.unscaledDeltaTime;
            pitStorm = true;
            // The storm strength drops to 0 whenever cineHush is set, and otherwise holds at 0.9.
            pitStorm01 = cineHush ? 0f : 0.9f; // the first battle's storm
            pitYaw = cam != null ? cam.transform.eulerAngles.y : 0;
            // the lights and the crack glow flicker, dimmed during cutscenes
            float cd = arenaCine ? cineDim : 1;
            // Perlin noise of about 0 to 1 gives the glow a range of about 2.04 to 2.76 when cd is
            // 1.
            if (pitGlow != null)
                pitGlow.intensity = 2.4f * cd * (0.85f + Mathf.PerlinNoise(
                    now * 3, 1.7f) * 0.3f);
            // Offsetting the noise by i·3 keeps the lights out of step with each other, each
            // varying between about 1.33 and 2.47 at full strength.
            for (int i = 0; i < pitBraziers.Count; i++)
                if (pitBraziers[i] != null)
                    pitBraziers[i].intensity = 1.9f * cd * (0.7f
                        + Mathf.PerlinNoise(now * 4 + i * 3, 0.4f) * 0.6f);
            // At cd 0 the cracks keep 15% of their glow. The two sines move the factor between 0.5
            // and 1.3.
            if (arenaObsidian != null)
                arenaObsidian.SetColor("_EmissionColor", new Color(1.3f, 1f, 0.9f)
                    * (0.15f + 0.85f * cd)   // the crack fire dies first
                    * (0.9f + 0.3f * Mathf.Sin(now * 1.6f)
                    + 0.1f * Mathf.Sin(now * 5.3f)));
            // the Dragon Queen circles somewhere out there — huge,
            // never close enough to reach
            if (arenaQueen != null)
            {
                // With a radius of 72 she stays well outside the pillar ring at 34. At 0.16 rad/s
                // one lap takes about 39 s, while her height bobs between 32 and 40 at 2.3 times
                // the orbit rate.
                const float rr = 72f;
                arenaQueenT += dt * 0.16f;
                Vector3 pp = new Vector3(Mathf.Cos(arenaQueenT) * rr,
                    36f + Mathf.Sin(arenaQueenT * 2.3f) * 4,
                    Mathf.Sin(arenaQueenT) * rr);
                // (-sin, 0, cos) is the derivative of the orbit position, so she always faces
                // along her direction of flight.
                Vector3 heading = new Vector3(-Mathf.Sin(arenaQueenT), 0,
                    Mathf.Cos(arenaQueenT));
                arenaQueen.transform.localPosition = pp;
                // The -14° z turn is applied after the facing, so she banks about her own forward
                // axis.
                arenaQueen.transform.localRotation = Quaternion.LookRotation(heading, Vector3.up)
                    * Quaternion.Euler(0,0,-14);  // relaxed bank, not a heel-over
            }
        }

        /// <summary>
        /// The arenaOn guard keeps a second call from building a second arena over the first.
        /// </summary>
        private void EnterArena()
        {
            if (arenaOn) return;
            // the party never enters without fire bombs
            if (!Array.Exists(party, ph => ph.items.Exists(IsBomb)))
                for (int i = 0; i < 3; i++) GiveItem(new Item { name = "Fire Bomb" });
            // The respawn tile is one step behind the facing direction. It falls back to the
            // current tile when that step is off the map or Blocked.
            respawnMapId = map.id;
            respawnX = gx - Dx[dir]; respawnY = gy - Dy[dir];
            if (respawnX < 0 || respawnY < 0 || respawnX >= map.width ||
                respawnY >= map.height || Blocked(respawnX, respawnY, dir))
            { respawnX = gx; respawnY = gy; }
            respawnDir = dir;   // the doorway she came through
            arenaOn = true;
            // These saves must come before targetPos, targetYaw and dir are overwritten below,
            // because LeaveArena restores them.
            arenaSavedTarget = targetPos; arenaSavedYaw = targetYaw; arenaSavedDir = dir;
            // The dungeon is only deactivated, not destroyed, so LeaveArena can switch it back on.
            if (dungeon != null) dungeon.SetActive(false);
            if (torch != null) torch.enabled = false;
            ArenaBuild();
            // ArenaCleanup puts this back to 80.
            cam.farClipPlane = 700f;   // all that sky and stone stays in view
            PitSky(true);   // the arena's own sky
            PitAudioStart();   // the arena's music
            pitStorm = true; pitStorm01 = 0.9f;   // stormy through the whole approach
            // The player starts 6 units in front of the dais centre, facing yaw 0 (+z, toward the
            // throne). The camera is snapped there so it does not glide over from the dungeon
            // position.
            targetPos = pitOrigin + new Vector3(0f, 1.3f, -6f);
            targetYaw = yaw = 0; dir = 0;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            fade = 1f;
        }

        /// <summary>
        /// ArenaCleanup runs first, and it forces the far clip to 80. After the saved pose is
        /// restored, Atmosphere reapplies the dungeon's own camera and torch settings.
        /// </summary>
        private void LeaveArena()
        {
            if (!arenaOn) return;
            DismissSummons();
            ArenaCleanup();
            targetPos = arenaSavedTarget; targetYaw = yaw = arenaSavedYaw;
            dir = arenaSavedDir;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
            if (dungeon != null) dungeon.SetActive(true);
            if (torch != null) torch.enabled = true;
            if (map != null) DungeonBuilder.Atmosphere(map.id, cam, torch);
            fade = 1f;
        }

        /// <summary>
        /// Resets every arena, hall and cutscene flag, destroys pitRoot, pitSkyRoot and hallRoot,
        /// and empties the shared lists, leaving the state as EnterArena expects to find it.
        /// </summary>
        private void ArenaCleanup()
        {
            DismissSummons();
            arenaSession++;   // any running pit coroutine now bails out
            arenaOn = false; pitStorm = false; pitStorm01 = 0;
            armyFirstWalked = false;
            arenaEntranceDone = false;
            Bestiary.NamtarTint = Color.white; Bestiary.NamtarEvil = 0;
            arenaRiseSkip = false; riseCount = 0;
            arenaCine = false; arenaEntering = false; cineHush = false;
            cineDim = 1f;
            pitFurnace = null;
            hallOn = false; hallCine = false; hallHold = false; hallKind = 0;
            cellSceneBusy = false; ridgeDuels.Clear(); cellMode = 0;
            cineDark = 0f;
            hallThreatDone = false; hallRushPending = false;
            NergalRestore();
            QueenRestore();
            GemRestore();
            hallDoorL = hallDoorR = null;
            if (hallRoot != null) Destroy(hallRoot);
            hallCast.Clear(); hallModels.Clear();
            PitAudioStop();
            if (pitRoot != null) Destroy(pitRoot);
            if (pitSkyRoot != null) Destroy(pitSkyRoot);
            arenaQueen = null;
            arenaQueenFm = null; pitFlames.Clear();
            pitFlameRate.Clear(); pitBraziers.Clear(); pitAssetFx.Clear();
            pitGlow = null;
            if (cam != null) cam.farClipPlane = 80f;
            Time.timeScale = 1f;  // leave the battle's hit-stops behind
        }

        // ---- the cutscene engine ------------------------------------

        private bool CineSkipKey()
        {
            // GetKeyDown and GetMouseButtonDown are true only on the frame of the press, so one
            // press skips one shot.
            return Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetMouseButtonDown(0);
        }

        private void CineShowLine(string text, float jitter, Color c)
        {
            // The speaker name is always fixed here. The start is stamped with the unscaled clock
            // that the rest of the cutscene timing uses.
            cineName = "NAMTAR"; cineText = text;
            cineStart = Time.unscaledTime; cineJitter = jitter; cineTextColor = c;
        }

        private static float Ease(float t)
        {
            // Smoothstep: 0, 0.5 and 1 map to themselves with zero slope at both ends, so for
            // example 0.25 gives 0.15625.
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Drives the camera each frame toward cineCamPos, looking at the
        /// cutscene's focus, with a shake that bleeds off over time.
        /// </summary>
        private void CineCamStep(float dt)
        {
            // Works in pitOrigin-relative space. The clamped factor dt·2.2 closes about 3.7% of
            // the gap per frame at 60 fps, and a frame longer than about 0.45 s snaps the camera
            // straight to cineCamPos.
            Vector3 off = Vector3.Lerp(cam.transform.position - pitOrigin, cineCamPos,
                Mathf.Clamp01(dt * 2.2f));
            // The shake offset is written into the position itself, so the next frame lerps on
            // from the shaken point. The shake decays linearly by 0.7 per second, so a shake of
            // 0.35 is gone in 0.5 s.
            if (cineShake > 0.001f)
            {
                off += UnityEngine.Random.insideUnitSphere * cineShake;
                cineShake = Mathf.MoveTowards(cineShake, 0f, dt * 0.7f);
            }
            // Look-target priority is the override first, then a point a quarter of cineBodyH
            // above the body, then cineCamLook. Each is used in the same frame as off.
            Vector3 lookWorld = cineLookOverride ? cineLookAt
                : cineBody != null ? cineBody.localPosition + Vector3.up * (cineBodyH * 0.25f)
                : cineCamLook;
            Vector3 fwd = lookWorld - off;
            // This keeps LookRotation away from a near-zero vector when the target sits on the
            // camera.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            Quaternion looking = Quaternion.LookRotation(fwd) * Quaternion.Euler(0, 0, cineRoll);
            // The first step seeds the smoothed rotation and field of view from the live camera,
            // so a shot blends from wherever the camera was.
            if (!cineRotInit)
            {
                cineRot = cam.transform.rotation;
                cineFovNow = cam.fieldOfView;
                cineRotInit = true;
            }
            cineRot = Quaternion.Slerp(cineRot, looking, Mathf.Clamp01(dt * 3f));
            cineFovNow = Mathf.Lerp(cineFovNow, cineFov, Mathf.Clamp01(dt * 4f));
            cam.transform.position = pitOrigin + off;
            cam.transform.rotation = cineRot;
            cam.fieldOfView = cineFovNow;
            // letterbox bars glide
            arenaBars = Mathf.MoveTowards(arenaBars, cineEnding ? 0f : 1f, dt * 1.4f);
            // flash random effects (lightning) bleed off
            cineStrobe = Mathf.MoveTowards(cineStrobe, 0f, dt * 4f);
        }

        /// <summary>
        /// The hover's bob: the cutscene body floats slowly up and down and
        /// turns to face the camera.
        /// </summary>
        private void CineHover()
        {
            // The bob has an amplitude of 0.3 around cineHoverBase and a period of about 4.8 s. It
            // overwrites localPosition, so any other motion given to cineBody during a hover is
            // lost.
            if (cineBody == null) return;
            cineBody.localPosition = cineHoverBase + Vector3.up
                * (Mathf.Sin(Time.unscaledTime * 1.3f) * 0.3f);
            // Zeroing y limits the turn to yaw, so the body stays upright.
            Vector3 toCam = cam.transform.position - pitOrigin - cineBody.localPosition;
            toCam.y = 0;
            if (toCam.sqrMagnitude > 0.01f)
                cineBody.localRotation = Quaternion.Slerp(cineBody.localRotation,
                    Quaternion.LookRotation(toCam), Time.unscaledDeltaTime * 2.5f);
        }

        /// <summary>
        /// Runs a timed shot to completion — skippable with the skip keys,
        /// and abandoned if the player leaves the area (session check).
        /// `frame` receives 0..1 across the shot's duration.
        /// </summary>
        private IEnumerator CineFor(float dur, Action<float> frame)
        {
            // Captures the session so that a cleanup ends the loop on its next frame without
            // setting arenaSkip. A skip sets arenaSkip instead, for the caller to check. Because t
            // stays below dur inside the loop, frame never receives exactly 1, and a dur of 0 or
            // less runs no frames at all.
            int session = arenaSession;
            float t = 0;
            while (t < dur)
            {
                if (session != arenaSession) yield break;
                if (CineSkipKey()) { arenaSkip = true; yield break; }
                frame?.Invoke(Mathf.Clamp01(t / dur));
                CineCamStep(Time.unscaledDeltaTime);
                if (cineHovering) CineHover();
                yield return null;
                t += Time.unscaledDeltaTime;
            }
        }

        private float CineLineTime(string text)
        {
            // For example, an 88-character line stays on screen for 88 / 44 + 2.1 = 4.1 s.
            return text.Length / 44f + 2.1f;
        }

        /// <summary>One lightning bolt from the given top point to the ground.</summary>
        private IEnumerator CineBolt(Vector3 vTop)
        {
            // The strike lands 8 to 80 units from the centre. Beyond 36 its height comes from
            // PitTerrain, never below 0; closer in it stays at 0.
            float a = UnityEngine.Random.value * Mathf.PI * 2;
            float r = UnityEngine.Random.Range(8f, 80f);
            Vector3 bot = pitOrigin + new Vector3(Mathf.Sin(a) * r,
                r >= 36f ? Mathf.Max(0, PitTerrain(Mathf.Sin(a) * r, Mathf.Cos(a) * r)) : 0,
                Mathf.Cos(a) * r);
            List<Vector3> pts = new List<Vector3>();
            const int n = 14;
            // The jitter is sin(uπ)·9, so it is 0 at the first point, tiny at the last and 9 at
            // the middle. Vertical jitter is scaled to 30%, so the bolt zigzags mostly sideways.
            for (int i = 0; i < n; i++)
            {
                float u = i / (n - 1f);
                Vector3 w = Vector3.Lerp(vTop, bot, u);
                float jit = Mathf.Sin(u * Mathf.PI) * 9f;
                w += new Vector3(UnityEngine.Random.Range(-jit, jit),
                    UnityEngine.Random.Range(-jit, jit) * 0.3f,
                    UnityEngine.Random.Range(-jit, jit));
                pts.Add(w);
            }
            Color bc = new Color(0.85f, 0.6f, 1f, 1f);
            // Core and halo share the same points. The halo is wider (7 against 1.6) and faint
            // (alpha 0.22).
            LineRenderer core = PitBoltLine(pts, 1.6f, bc, 3210);
            LineRenderer halo = PitBoltLine(pts, 7f, new Color(bc.r, bc.g, bc.b, 0.22f), 3200);
            float t = 0;
            // Unscaled time keeps the bolt's 0.2 s life the same during hit-stops.
            while (t < 0.2f) { t += Time.unscaledDeltaTime; yield return null; }
            Destroy(core.gameObject); Destroy(halo.gameObject);
        }

        /// <summary>
        /// The round vignette — a radial dark-red soft-edged mask for
        /// cutscene shots. Built once, kept.
        /// </summary>
        private static Texture2D CineVig()
        {
            // The texture is cached in a static field, so it is built once and reused on every
            // later arena visit.
            if (cineVigTex != null) return cineVigTex;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            cineVigTex = tex;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // d is 0 at the centre, 1 at the edge midpoints and about 1.41 at the corners.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f)) / 32f;
                    // Pixels closer than 0.35 are clear, edge midpoints reach about 0.91 alpha,
                    // and the corners, beyond 1.15, are fully opaque.
                    float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1.15f, d));
                    cineVigTex.SetPixel(x, y, new Color(0.22f, 0f, 0.04f, alpha));
                }
            cineVigTex.Apply();
            return cineVigTex;
        }
    }
}
