/*
 * Handles three pieces of the arena flow: a per-tick check on maps 105 and 106 that starts a step
 * script or a hall scene from the player's tile and VM flags, an IMGUI overlay that draws the
 * cinematic layers, and a coroutine that stages the rise cutscene before a scripted fight. The
 * coroutine and the overlay share the cine fields (cineDark, cineVignette, cineStrobe, arenaBars,
 * cineText, cineJitter), so the coroutine only writes values and DrawArenaCine turns them into
 * layers on each GUI pass. Every cutscene stage is guarded by arenaSkip, but the closing teardown
 * runs in both cases, restores camera and audio, then calls StartFightForScript.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {

    public partial class Game : MonoBehaviour {

        void CellTick() {
            // Leaving cells/prison re-arms the scene so a re-entry can replay it.
            if (map != null && map.id != 106 && map.id != 105) prisonSceneDone = false;
            // Leaves unless the map is 105 or 106 and the VM and camera exist; the reset just
            // above must run before this return so it still happens on other maps.
            if (map == null || (map.id != 105 && map.id != 106) || vm == null || cam == null) return;
            // The escort trigger on tile (7,3) clears cellEscort before running the step script,
            // so it fires once, and it returns before the busy check below.
            if (map.id == 105 && cellEscort && !arenaOn && state == Game.State.Explore && !ScriptRunning
                && gx == 7 && gy == 3) { cellEscort = false; RunStepScript(gx, gy, dir); return; }
            // No scene starts while one is already busy, the arena is on, a script runs or the
            // game is not in Explore.
            if (cellSceneBusy || arenaOn || ScriptRunning || state != Game.State.Explore) return;
            // The prison scene needs flag (33,153) and a tile in the corner block gx 0–1, gy 0–3;
            // prisonSceneDone stops it from firing again while the player stays in that block.
            if (map.id == 106 && vm.GetFlag(33, 153) && !prisonSceneDone && gx <= 1 && gy <= 3) {
                prisonSceneDone = true; cellSceneBusy = true;
                // Only this path sets cellMode to 1; the map 105 path below leaves cellMode
                // unchanged.
                cellMode = 1; HallBegin(true, 2); return;
            }
            // On map 105 with register 187 above 1, the 2×2 block x 7–8, y 6–7 starts the hall
            // scene; only cellSceneBusy and flag (36,153) hold back a repeat, since no done flag
            // is set here.
            if (map.id == 105 && vm.R[187] > 1 && gx >= 7 && gx <= 8 && gy >= 6 && gy <= 7 && !vm.GetFlag(36, 153)) {
                cellSceneBusy = true; HallBegin(true, 2);
            }
        }
        // Fullscreen polish: dim + letterbox + speaker line + vignette.
        void DrawArenaCine() {
            // Layers draw in a fixed order (dark, vignette, strobe, bars, text, hint, finale), so
            // each later one covers the earlier ones; the oversized rect covers the full 720-high
            // area whatever the horizontal offset.
            if (cineDark > 0.001f) {
                GUI.color = new Color(0, 0, 0.01f, Mathf.Clamp01(cineDark));
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                GUI.color = Color.white;
            }
            if (cineVignette > 0.001f) {
                GUI.color = new Color(1, 1, 1, cineVignette);
                // The vignette spans x −400 to 1680, wider than the dark layer's height-limited
                // area but narrower than its rect.
                GUI.DrawTexture(new Rect(-400, -10, 1480 + 600, 730 + 10), CineVig());
                GUI.color = Color.white;
            }
            if (cineStrobe > 0.001f) {
                // Strobe alpha is capped at 0.85, so even cineStrobe = 1 never paints solid white.
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01(cineStrobe) * 0.85f);
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                GUI.color = Color.white;
            }
            if (arenaBars > 0.001f) {
                GUI.color = Color.black;
                // SmoothStep eases the bar height; arenaBars 0.5 gives 32 px and 1 gives the full
                // 64 px, and each bar runs 10 px past the screen edge.
                float h = 64 * Mathf.SmoothStep(0, 1, arenaBars);
                GUI.DrawTexture(new Rect(-3000, -10, 7300, h + 10), white);
                GUI.DrawTexture(new Rect(-3000, 720 - h, 7300, h + 10), white);
                GUI.color = Color.white;
            }
            if (cineText != null) {
                // Typewriter reveal at 44 characters per unscaled second, so it still advances
                // when Time.timeScale changes; 0.5 s after cineStart shows 22 characters, capped
                // at the text length.
                int n = Mathf.Min(cineText.Length, (int)((Time.unscaledTime - cineStart) * 44f));
                // Jitter is rerolled on every GUI call; the backing box moves only 0.4 of the
                // text's offset.
                float jx = cineJitter > 0 ? UnityEngine.Random.Range(-cineJitter, cineJitter) : 0;
                float jy = cineJitter > 0 ? UnityEngine.Random.Range(-cineJitter, cineJitter) : 0;
                GUI.color = new Color(0.04f, 0, 0.03f, 0.84f);
                GUI.DrawTexture(new Rect(170 + jx * 0.4f, 506 + jy * 0.4f, 940, 124), white);
                GUI.color = new Color(0.85f, 0.2f, 0.35f);
                // Accent lines sit on the box's top and bottom edges (506 and 628, box ends at
                // 630) and do not jitter.
                GUI.DrawTexture(new Rect(170, 506, 940, 2), white);
                GUI.DrawTexture(new Rect(170, 628, 940, 2), white);
                GUI.color = Color.white;
                // Styles are rebuilt from title and body on each call.
                var ns = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.UpperLeft };
                ns.normal.textColor = new Color(1f, 0.4f, 0.5f);
                GUI.Label(new Rect(196 + jx, 512 + jy, 880, 30), cineName, ns);
                var bs = new GUIStyle(body) { fontSize = 23, wordWrap = true, fontStyle = FontStyle.Bold };
                bs.normal.textColor = cineTextColor;
                GUI.Label(new Rect(196 + jx, 546 + jy, 890, 84), cineText.Substring(0, n), bs);
            }
            // The skip hint is drawn on every call, even when no line is showing.
            var hint = new GUIStyle(small) { alignment = TextAnchor.MiddleRight, fontSize = 15 };
            hint.normal.textColor = new Color(0.8f, 0.78f, 0.78f);
            GUI.Label(new Rect(800, 690, 460, 24), "Space: skip", hint);
            DrawFinale();
        }

        // NAMTAR RISE: the body lies on the dim chamber floor; light and bolts close in;
        // the body stands and speaks its curse; minions erupt; then the fight starts.
        IEnumerator NamtarRise() {
            // All cine state is reset first, because DrawArenaCine reads these fields as soon as
            // arenaCine is set.
            arenaCine = true; cineRotInit = false; cineDark = 0;
            arenaSkip = false; cineEnding = false; arenaBars = 0; cineText = null; cineShake = 0; cineHush = true; cineHovering = false; cineLookOverride = true;
            cineDim = 1; cineRoll = 0; cineFov = 64; cineVignette = 0; cineStrobe = 0; cineJitter = 0; cineMats.Clear(); cineMatOrig.Clear(); cineBody = null;
            // The post-increment makes the first rise 0: tint index 0, NamtarEvil 1, scale 1.12;
            // the third rise gives scale 1.36 and H 8.16.
            int rise = riseCount++;
            Color tint = RiseTints[rise % RiseTints.Length];
            Bestiary.NamtarTint = tint;
            Bestiary.NamtarEvil = rise + 1;
            float scale = 1f + 0.12f * (rise + 1);
            // Glow is the tint at 55% per channel with alpha 0.9; it colours the aura, the motes
            // and the braziers.
            var glow = new Color(Mathf.Clamp01(tint.r * .55f), Mathf.Clamp01(tint.g * .55f), Mathf.Clamp01(tint.b * .55f), .9f);
            var root = pitRoot.transform;
            var eye = new Vector3(0f, 1.6f, -6f);
            var spot = new Vector3(0f, 0, 9f);
            float H = 6f * scale;
            // Cold open on the character-first view (low angle, eye on the body), still.
            cineCamPos = new Vector3(0f, .7f, -3.5f); cineLookAt = spot + new Vector3(0, .4f, 0);
            // One frame passes before audio and set-up change.
            yield return null;
            pitStorm01 = 0; if (pitChant != null) pitChant.volume = 0;   // chant silent until the body stands
            // The furnace drops low through the dim.
            if (pitFurnace != null) pitFurnace.volume *= 0.2f;
            // Heartbeat and wind handles are kept so later phases can change their pitch and
            // volume and the teardown can destroy them.
            var heart = PitAudio("Heartbeat_Pulse_04_loop_mono", .9f, .7f, true, false);
            var wind = PitAudio("WIND_Storm_Blowing_Howling_03_loop_mono", .05f, .8f, true, false);
            FoeModel fm; List<Material> mats;
            var body = PitMakeBody(out fm, out mats, H);
            var bt = body.transform;
            Quaternion standRot = Quaternion.LookRotation(new Vector3(0, 0, -1));   // upright, facing the camera
            // Tipping the stand pose 90° about X lays the body along the floor; lyingPos keeps it
            // just above the spot.
            Quaternion lyingRot = Quaternion.Euler(90, 0, 0) * standRot;            // laid out along the floor
            Vector3 lyingPos = spot + new Vector3(0, .55f, 0);
            Vector3 standPos = spot + new Vector3(0, H * .5f, 0);
            bt.localPosition = lyingPos; bt.localRotation = lyingRot;
            // Body + sword take the tint; the tinted colours are kept, then dimmed.
            foreach (var m in mats) {
                m.color = m.color * tint;
                cineMats.Add(m); cineMatOrig.Add(m.color);
                m.color = m.color * .3f;
            }
            var aura = new GameObject("Rise aura").AddComponent<Light>();
            aura.transform.SetParent(root, false);
            aura.transform.localPosition = spot + new Vector3(0, 2.5f, 0);
            // The aura starts dark and its range grows by 6 with each rise.
            aura.type = LightType.Point; aura.range = 22 + 6 * rise; aura.intensity = 0; aura.color = glow;
            // Parallel lists: index i of each describes the same mote.
            var motes = new List<Transform>(); var moteAng = new List<float>(); var moteRad = new List<float>();
            var moteSpd = new List<float>(); var moteHigh = new List<float>();
            Material moteMat = PitSprite(PitGlowTex(), glow, 3050);
            for (int i = 0; i < 70; i++) {
                var mo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(mo.GetComponent<Collider>()); mo.transform.SetParent(root, false);
                mo.transform.localScale = Vector3.one * UnityEngine.Random.Range(.25f, .6f);
                // All 70 motes share one material, have no collider and stay hidden until the
                // light phase.
                mo.GetComponent<Renderer>().sharedMaterial = moteMat; mo.SetActive(false);
                motes.Add(mo.transform); moteAng.Add(UnityEngine.Random.value * 360f);
                moteRad.Add(UnityEngine.Random.Range(2f, 9f)); moteSpd.Add(UnityEngine.Random.Range(60f, 160f));
                moteHigh.Add(UnityEngine.Random.Range(0f, 5f));
            }
            // Vortex stays null if the prefab is missing; every later use is null-checked.
            GameObject vortex = null;
            var vtxPrefab = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
            if (vtxPrefab != null) {
                vortex = Instantiate(vtxPrefab, root); vortex.name = "Rise swirl";
                vortex.transform.localPosition = spot + new Vector3(0, .15f, 0);
                vortex.transform.localRotation = Quaternion.Euler(90, 0, 0);
                vortex.transform.localScale = Vector3.one * .1f;
            }
            // The dim rolls in, vignette creeps up.
            cineName = ""; cineText = "Something is happening..."; cineStart = Time.unscaledTime; cineJitter = .3f;
            cineTextColor = new Color(.85f, .8f, .95f);
            yield return CineFor(3.6f, delegate(float t) {
                // Clamp01(t*3) makes dim and dark reach their targets in the first third of the
                // phase; at t=0.2 dim is 0.55 and dark 0.3.
                cineDim = Mathf.Lerp(1f, .25f, Mathf.Clamp01(t * 3f)); cineDark = Mathf.Lerp(0, .5f, Mathf.Clamp01(t * 3f)); cineVignette = Mathf.Lerp(0, .6f, t);
                cineCamPos = new Vector3(0f, .7f, -3.5f) + new Vector3(0, 0, .8f * t);   // slow push in
                // Wind volume follows the mute flag and the volume and master settings.
                if (wind != null) wind.volume = Sfx.Muted ? 0f : Mathf.Clamp01(Mathf.Lerp(.05f, .25f, t) * Sfx.Volume * Sfx.Master);
                if (heart != null) heart.pitch = Mathf.Lerp(.7f, .9f, t);
            });
            // Lazarus light from above/below before the body even wakes.
            if (!arenaSkip) {
                PitAudio("SPACE_WARP_Complex_01_Deep_mono", .9f, .8f, false);
                PitAudio("MAGIC_SPELL_Dark_Pulse_Echo_mono", .85f, .7f);
                cineText = null;
                PitSurge(2.4f);
                foreach (var brz in pitBraziers) if (brz != null) brz.color = glow;  // all torches burn the evil's colour
                foreach (var t in motes) t.gameObject.SetActive(true);
                // nextBolt starts at 0, so a bolt fires on the first frame and then every 0.3 s;
                // about half of them also strike and strobe.
                float nextBolt = 0f;
                yield return CineFor(4.2f, delegate(float t) {
                    float e = Ease(t);
                    for (int i = 0; i < motes.Count; i++) {
                        // Orbit speed scales from 0.6× to 2.4× as the eased progress goes from 0
                        // to 1.
                        moteAng[i] += moteSpd[i] * Time.unscaledDeltaTime * (.6f + e * 1.8f);
                        // The radius shrinks toward 0.4 along e², so the motes close in late in
                        // the phase.
                        float r = Mathf.Lerp(moteRad[i], .4f, e * e);
                        float a = moteAng[i] * Mathf.Deg2Rad;
                        motes[i].localPosition = spot + new Vector3(Mathf.Sin(a) * r,
                            .4f + moteHigh[i] * (1f - e * .6f) + e * 1.5f, Mathf.Cos(a) * r);
                        // Quads copy the camera rotation so they face it.
                        motes[i].rotation = cam.transform.rotation;
                    }
                    if (vortex != null) vortex.transform.localScale = Vector3.one * Mathf.Lerp(.1f, 8f, e);
                    aura.intensity = Mathf.Lerp(0f, 9f + 4f * rise, e);
                    // Max keeps shake from dropping below a value set elsewhere.
                    cineShake = Mathf.Max(cineShake, .02f + .08f * t);
                    cineCamPos = Vector3.Lerp(new Vector3(0, .7f, -2.7f), new Vector3(2.5f, 2.2f, -1.0f), e);
                    cineLookAt = spot + new Vector3(0, .8f + 1.2f * e, 0);
                    cineDark = Mathf.Lerp(.5f, .3f, t);
                    cineFov = Mathf.Lerp(64, 74, t);
                    if (heart != null) heart.pitch = Mathf.Lerp(.9f, 1.4f, t);
                    if (Time.unscaledTime > nextBolt) {
                        nextBolt = Time.unscaledTime + .3f;
                        StartCoroutine(CineBolt(pitOrigin + spot + new Vector3(0, 1.0f, 0)));
                        if (UnityEngine.Random.value < .5f) { PitStrike(1.5f); cineStrobe = Mathf.Max(cineStrobe, .3f); }
                    }
                });
            }
            // THE RISE — the body stands. Grind, growls, violent shake in a tight view.
            if (!arenaSkip) {
                PitAudio("FRICTION_Stone_Slide_Rumble_03_mono", 1f, .6f, false);
                PitAudio("MONSTER_Growl_Deep_01_Long_mono", .9f, .5f);
                cineCamPos = new Vector3(0, 1.6f, -5.5f);
                yield return CineFor(4.2f, delegate(float t) {
                    float u = Ease(t);
                    // Rotation finishes at t=0.8, while position follows upright², so half upright
                    // is only a quarter of the way up.
                    float upright = Ease(Mathf.Clamp01(t * 1.25f));   // the tipping start outpaces the move
                    bt.localRotation = Quaternion.Slerp(lyingRot, standRot, upright);
                    bt.localPosition = Vector3.Lerp(lyingPos, standPos, upright * upright)
                        + new Vector3(Mathf.Sin(t * 13f) * .05f, 0, 0); // a juddering start, not a clean drift
                    for (int i = 0; i < cineMats.Count; i++)
                        if (cineMats[i] != null) cineMats[i].color = Color.Lerp(cineMatOrig[i] * .3f, cineMatOrig[i] * .75f + new Color(.08f, .02f, .1f), u);
                    cineLookAt = Vector3.Lerp(spot + new Vector3(0, 1.4f, 0), spot + new Vector3(0, H * .7f, 0), u);
                    cineCamPos = Vector3.Lerp(new Vector3(2.5f, 2.2f, -1.0f), eye, u);
                    // Shake peaks at 0.15 at mid-phase.
                    cineShake = Mathf.Max(cineShake, .05f + .1f * Mathf.Sin(t * Mathf.PI));
                    cineDark = Mathf.Lerp(.3f, .15f, t); cineFov = Mathf.Lerp(74, 66, t); cineDim = Mathf.Lerp(.25f, .8f, t);
                    for (int i = 0; i < motes.Count; i++) {                       // motes widen to a whirlwind
                        moteAng[i] += 120f * Time.unscaledDeltaTime;
                        float a = moteAng[i] * Mathf.Deg2Rad; float r = Mathf.Lerp(.4f, 5f, u);
                        // Mote height reaches up to 7.5 for a mote with the highest offset of 5.
                        motes[i].localPosition = spot + new Vector3(Mathf.Sin(a) * r, .5f + 7f * u * moteHigh[i] / 5f, Mathf.Cos(a) * r);
                        motes[i].rotation = cam.transform.rotation;
                    }
                    if (UnityEngine.Random.value < .04f) { PitStrike(1.5f); cineStrobe = Mathf.Max(cineStrobe, .25f); }
                });
                // Heart is nulled so the teardown skips it.
                if (heart != null) { Destroy(heart.gameObject); heart = null; }
                // Snapping to the exact pose removes the judder offset still present at t=1.
                bt.localRotation = standRot; bt.localPosition = standPos;   // standing — body holds
                // The impact: pink-white flash and shockwave.
                PitAudio("EXPLOSION_Medium_Impact_Rumble_Tail_mono", 1f, .7f);
                cineShake = .8f; cineStrobe = .8f;
                StartCoroutine(PitShockwave(0f, new Color(1f, .6f, .9f, .9f), 40f, 1.4f, .3f));
                if (vortex != null) Destroy(vortex);   // swirl out on the hit, not the detonation
                foreach (var t in motes) if (t != null) t.gameObject.SetActive(false);
            }
            // The risen body speaks its curse; Space skips straight to the fight.
            if (!arenaSkip) {
                // The index is clamped, so rises past the last curse repeat it.
                string curse = RiseCurses[Mathf.Min(rise, RiseCurses.Length - 1)];
                cineLookOverride = true; cineLookAt = spot + new Vector3(0, H * .65f, 0);
                CineShowLine(curse, 3.5f, new Color(1f, .55f, .6f));
                PitAudio("VOICE_Male_B_Haha_Evil_02_mono", 1f, .5f);
                PitAudio("MONSTER_Growl_Deep_01_Long_mono", 1f, .55f);
                PitAudio("MAGIC_SPELL_Dark_Pulse_Echo_mono", .8f, .6f);
                if (fm != null) fm.Attack();
                PitStrike(2);
                cineStrobe = .5f;
                yield return CineFor(CineLineTime(curse), delegate(float t) {
                    cineCamPos = eye + new Vector3(.6f * Mathf.Sin(t * 2f), .25f * t, 1.4f * t);   // locked close, crushing in
                    cineFov = Mathf.Lerp(58f, 66f, t); cineVignette = .5f; cineDark = .15f;
                    if (UnityEngine.Random.value < .03f) { PitStrike(1.5f); cineStrobe = Mathf.Max(cineStrobe, .25f); }
                });
                cineText = null;
            }
            // The lists are declared outside the guard so the teardown can loop over them even
            // when they stay empty.
            var minions = new List<GameObject>();
            var minionRise = new List<Vector3>();
            if (!arenaSkip) {
                var mobs = new List<MonsterType>();
                // Namtar itself is filtered out of the fight group, so only the summoned types are
                // built.
                foreach (var t in Bestiary.NamtarFight(scriptFightGroup)) if (t.name != Bestiary.Namtar.name) mobs.Add(t);  // what it summoned
                if (fm != null) fm.Attack();
                PitAudio("MONSTER_Cry_mono", 1f, .5f);
                PitAudio("THUNDER_Clap_Rumble_02_stereo", 1f, .7f, false, false);
                PitAudio("DESTRUCTION_Rocks_01_mono", 1f, .55f);
                for (int k = 0; k < mobs.Count; k++) {
                    // Minions alternate sides and step outward in pairs: k=0 at −4.2, k=1 at 4.2,
                    // k=2 at −5.7, k=3 at 5.7.
                    float sideX = (k % 2 == 0 ? -1f : 1f) * (4.2f + 1.5f * (k / 2));
                    var at = spot + new Vector3(sideX, 0, -.8f);
                    FoeModel fm2; List<Material> mats2;
                    var mob = PitMakeBody(out fm2, out mats2, 3.2f, mobs[k]);
                    // The start height equals minionRise − 3.7, the same value the lerp below
                    // begins from, so there is no jump.
                    mob.transform.localPosition = at + new Vector3(0, -2f, 0);
                    mob.transform.localRotation = standRot;
                    minions.Add(mob); minionRise.Add(at + new Vector3(0, 1.7f, 0));
                    PitSpawn("Finale/RealFire", "FireExplosionGroundRadialHR", at + new Vector3(0, .3f, 0), 2.6f, null);
                    StartCoroutine(PitShockwave(0.1f * k, new Color(1f, .45f, .2f, .85f), 30f, 1.2f, .3f));
                    // Vfx takes a world position, so pitOrigin is added to the local spot.
                    Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", pitOrigin + at + Vector3.up, cam, 3f + rise, 4f);
                    if (fm2 != null) fm2.Attack();
                }
                cineShake = 1f; cineStrobe = .9f;
                cineCamPos = new Vector3(0f, 2.4f, -5f);
                cineLookAt = spot + new Vector3(0, 2.2f, 0);
                yield return CineFor(2.4f, delegate(float t) {
                    // Minions finish rising at t=0.625 and then hold.
                    float u = Ease(Mathf.Clamp01(t * 1.6f));
                    for (int i = 0; i < minions.Count; i++) minions[i].transform.localPosition = Vector3.Lerp(minionRise[i] + new Vector3(0, -3.7f, 0), minionRise[i], u);
                    cineFov = Mathf.Lerp(80, 70, t);
                    cineShake = Mathf.Max(cineShake, .1f * (1f - t)); cineDark = .1f;
                });
            }
            // Flash out, clear the set, then start the fight.
            finaleFlashAt = Time.unscaledTime; cineStrobe = 1f;
            cineEnding = true; cineText = null;
            PitAudio("THUNDER_Clap_Rumble_01_stereo", 1f, .9f, false, false);
            // Objects are destroyed 0.2 s after the full strobe is set.
            yield return new WaitForSecondsRealtime(.2f);
            if (heart != null) Destroy(heart.gameObject);
            if (wind != null) Destroy(wind.gameObject);
            Destroy(body); Destroy(aura.gameObject);
            if (vortex != null) Destroy(vortex);
            foreach (var t in motes) if (t != null) Destroy(t.gameObject);
            foreach (var m in minions) Destroy(m);
            cineBody = null;
            // Braziers return to a fixed orange instead of their earlier colour.
            foreach (var brz in pitBraziers) if (brz != null) brz.color = new Color(1f, .5f, .2f);   // embers back to normal
            PitSurge(1f);
            cineHush = false; cineDim = 1; cineRoll = 0; cineVignette = 0; cineDark = 0; cineLookOverride = false; cineJitter = 0;
            pitStorm01 = .9f; cineRotInit = false; cineMats.Clear(); cineMatOrig.Clear();
            if (pitChant != null) pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01(.32f * Sfx.Volume * Sfx.Master);
            if (pitFurnace != null) pitFurnace.volume = Sfx.Muted ? 0f : Mathf.Clamp01(.5f * Sfx.Volume * Sfx.Master);
            // The camera goes back to targetPos, identity rotation and BaseFov before the fight
            // starts.
            cam.transform.position = targetPos; cam.transform.rotation = Quaternion.identity; cam.fieldOfView = BaseFov;
            Time.timeScale = 1f; arenaCine = false; arenaBars = 0; arenaEntering = false; arenaRiseSkip = true;
            StartFightForScript();
        }
    }
}
