/*
 * Plays the scripted arrival of Namtar over the pit as one coroutine, then hands control to the
 * fight. It runs in phases: hush, cracking ground, sky tear, descent and landing, rise, spoken
 * lines, dive. Each phase is yielded through CineFor with a per-frame callback, and each is
 * skipped once arenaSkip is set. The phases drive shared cine* fields and RenderSettings, and add
 * temporary audio, lights and objects under pitRoot. The closing block always runs, skipped or
 * not. It undoes that state, restores the materials recorded in cineMats and cineMatOrig, and
 * calls StartFightForScript last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars
{
    // =====================[ THE FINALE: the sky splits, Namtar descends ]=====================
    //
    // `Game`'s partial: the ground cracks, the sky tears open, Namtar comes down onto the pit, speaks his lines,
    // and the cinematic hands over to the fight.
    public partial class Game : MonoBehaviour
    {
        public IEnumerator PitCinematic()
        {
            // Every cine field is reset here, so a second run starts from a clean state. cineMats
            // and cineMatOrig are cleared because the restore loop at the end pairs them by index.
            this.arenaCine = true; this.cineRotInit = false; this.cineDark = 0; this.arenaSkip = false;
            cineEnding = false; this.arenaBars = 0; this.cineText = null; this.cineShake = 0;
            this.cineHush = false; this.cineHovering = false;
            this.cineLookOverride = false; this.cineDim = 1f; this.cineRoll = 0; this.cineFov = BaseFov;
            this.cineVignette = 0; this.cineStrobe = 0; this.cineJitter = 0; this.cineMats.Clear(); this.cineMatOrig.Clear();
            Vector3 eye = new Vector3(0, 1.6f, -6); this.cineCamPos = eye;
            this.cineLookOverride = true; this.cineLookAt = new Vector3(0, 13f, 30);
            var pr = this.pitRoot.transform;
            AudioSource heart = null, wind = null, chant = null; GameObject vortex = null; Light vortexLight = null;
            // Any of these children may be missing. Each later use checks for null, and the scales
            // fall back to 10 and 3 so the restore step still has a value.
            Transform eyeT = pr.Find("Eye of Namtar"), coreT = pr.Find("Eye core");
            Light eyeLight = pr.Find("Eye light") != null ? pr.Find("Eye light").GetComponent<Light>() : null;
            Vector3 eyeScale = eyeT != null ? eyeT.localScale : Vector3.one * 10, coreScale = coreT != null ? coreT.localScale : Vector3.one * 3;
            // Waits one frame before the first phase starts.
            yield return null;

            // — the hush: the chant stops, a heartbeat and the storm come in under a flashing sky
            this.cineHush = true; this.pitStorm01 = 0;
            // The pit loops are silenced or ducked here. Their volumes are rebuilt from the Sfx
            // settings at the end rather than restored from these values.
            if (this.pitChant != null) { this.pitChant.volume = 0; }
            if (this.pitFurnace != null) { this.pitFurnace.volume *= 0.15f; }
            heart = this.PitAudio("Heartbeat_Pulse_04_loop_mono", 0.95f, 0.72f, true, false); wind = this.PitAudio("WIND_Storm_Blowing_Howling_03_loop_mono", 0.05f, 0.8f, true, false);
            yield return this.CineFor(5f, t => {
                // The flash repeats 7 times per unit of t and is lit for 35% of each cycle. At
                // t=0.03, 0.21<0.35 gives strobe 0.55. At t=0.1, 0.7 is past 0.35, so the strobe
                // is 0. The ambient light uses the same test to switch between 0.9 and 0.08.
                this.cineStrobe = (t * 7f) % 1f < 0.35f ? 0.55f : 0;
                RenderSettings.ambientMode = AmbientMode.Flat; RenderSettings.ambientLight = new Color(0.65f, 0.28f, 0.9f) * ((t * 7f) % 1f < 0.35f ? 0.9f : 0.08f);
                });

            // — the ground cracks open around the party
            var cracks = new List<Transform>();
            var crackDir = new List<Vector3>(); var crackLen = new List<float>();
            // Each phase checks arenaSkip on its own. A skip set during one phase stops every
            // later phase and jumps to the restore block.
            if (!arenaSkip)
            {
                this.PitAudio("FRICTION_Stone_Slide_Rumble_03_mono", 1f, 0.55f, false, true);
                this.PitAudio("EXPLOSION_Long_Distant_Impact_Rumble_mono", 0.95f, 0.7f, false, false); this.PitAudio("DESTRUCTION_Rocks_01_mono", 0.85f, 0.65f, false, true);
                var gem = PitSprite(Texture2D.whiteTexture, new Color(1f, 0.38f, 0.1f, 0.95f), 3002);
                // Lays out 18 cracks, fanned from -80 to 80 degrees with ±4 degrees of jitter. For
                // example, i=0 gives -80 and i=17 gives 80. The extra 180 turns Vector3.forward
                // toward -z, so the cracks run from z=26 back toward the camera at z=-6.
                for (int i = 0; i < 18; i++)
                {
                    float ang = Mathf.Lerp(-80f, 80f, i / 17f) + UnityEngine.Random.Range(-4f, 4f) + 180f;
                    var dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                    var c = PitBox(pr, new Vector3(0, 0.06f, 26f), new Vector3(0.5f, 0.02f, 0.01f), this.pitStoneMat);
                    // Every crack is given the same gem material, replacing pitStoneMat. Setting
                    // sharedMaterial.color in the loop below therefore recolours all of them at
                    // once.
                    c.GetComponent<Renderer>().sharedMaterial = gem; cracks.Add(c.transform); crackDir.Add(dir); crackLen.Add(UnityEngine.Random.Range(26f, 38f));
                }
                foreach (var br in this.pitBraziers) if (br != null) { br.color = new Color(0.7f, 0.3f, 1f); }
                this.PitSurge(3.2f);
                yield return this.CineFor(4.8f, t => {
                    // The hush lifts at t=4, before this 4.8 phase ends. The vignette ramps by
                    // t/4.8 to 1, and the jitter grows with t.
                    this.cineStrobe = (t % 0.3f) < 0.18f ? 0.6f : 0f; this.cineJitter = t * 0.3f; this.cineVignette = t / 4.8f; this.cineHush = t < 4f;
                    // Lerp clamps its factor, so the ambient colour reaches the dark purple at t=4
                    // (4×0.25=1). It then only flickers between the 1.2 and 0.7 multipliers.
                    RenderSettings.ambientMode = AmbientMode.Flat; RenderSettings.ambientLight = Color.Lerp(new Color(0.65f, 0.28f, 0.9f), new Color(0.02f, 0.01f, 0.04f), t * 0.25f) * ((t % 0.3f) < 0.18f ? 1.2f : 0.7f);
                    for (int i = 0; i < cracks.Count; i++) if (cracks[i] != null)
                    {
                        // A crack's length grows with t, up to its random 26–38. Its centre is
                        // re-rolled every frame between 8 and len-8 along its direction, which
                        // makes it flicker along the crack line.
                        var m = cracks[i]; var d = crackDir[i]; float len = crackLen[i] * t;
                        m.localPosition = new Vector3(0, 0.06f, 26f) + d * (UnityEngine.Random.Range(8f, len - 8f)); m.localScale = new Vector3(0.5f, 0.02f, Mathf.Max(0.1f, len));
                        // The yaw from Atan2(d.x, d.z) turns the box's local z axis, the one
                        // scaled by len, along the crack direction.
                        m.localRotation = Quaternion.Euler(0, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0);
                        // The alpha fades in over the first third of t (0.95×min(1, 3t)). All
                        // cracks share this material, so every iteration writes the same colour.
                        m.GetComponent<Renderer>().sharedMaterial.color = new Color(1f, 0.38f, 0.1f, 0.95f * Mathf.Min(1f, t * 3f));
                    }
                });
            }

            // — the tear in the sky
            if (!this.arenaSkip)
            {
                this.PitAudio("SPACE_WARP_Complex_01_Deep_mono", 1f, 0.75f, false, true);
                this.PitAudio("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.95f, 0.65f, false, true);
                chant = this.PitAudio("DEMON_Deep_Voice_Chant_03_loop_mono", 0.1f, 0.7f, true, false);
                // The portal prefab is optional. If Resources.Load finds nothing, vortex stays
                // null and only the point light is made.
                var portal = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
                Vector3 vpos = new Vector3(0, 78, 36);
                if (portal != null)
                {
                    vortex = Instantiate(portal, pr);
                    vortex.name = "Tear in the sky";
                    vortex.transform.localPosition = vpos;
                    vortex.transform.localScale = Vector3.one * 0.1f;
                }
                var vl = new GameObject("Vortex light").AddComponent<Light>();
                vl.transform.SetParent(pr, false);
                vl.transform.localPosition = vpos - new Vector3(0, 8, 4);
                vl.type = LightType.Point; vl.range = 180; vl.intensity = 0; vl.color = new Color(0.7f, 0.35f, 1f);
                vortexLight = vl;
                this.cineHush = false; this.pitStorm01 = 0.9f;
                // nextBolt is captured by the callback. After each strike it moves ahead by
                // 0.5–1.1 units of t, so bolts fall at random intervals while the tear opens.
                float nextBolt = 0;
                yield return this.CineFor(5.2f, t => {
                    // k is progress from 0 to 1 over the 5.2 phase. It drives the tear's scale
                    // from 0.1 to 11 and its light from 0 to 6, while the camera watches the tear.
                    float k = Mathf.Clamp01(t / 5.2f);
                    if (vortex != null) vortex.transform.localScale = Vector3.one * Mathf.Lerp(0.1f, 11f, k);
                    if (vortexLight != null) vortexLight.intensity = Mathf.Lerp(0f, 6f, k);
                    this.cineLookAt = vpos;
                    if (t >= nextBolt) { nextBolt = t + UnityEngine.Random.Range(0.5f, 1.1f); this.PitStrike(1.2f); }
                });
            }

            // — Namtar's body, dark until he lands
            FoeModel model; List<Material> mats;
            Vector3 landing = new Vector3(0, 0.2f, 12);
            // Builds the body and returns its model and materials through out parameters. The body
            // starts high at (0,90,36), above the tear.
            GameObject body = this.PitMakeBody(out model, out mats, this.cineBodyH, null, null);
            this.cineBody = body.transform;
            body.transform.localPosition = new Vector3(0, 90, 36);
            // Each material's colour is saved at the same index in cineMatOrig, then set
            // near-black. The restore loop reads both lists by index to put the colours back.
            foreach (var mat in mats)
            {
                this.cineMats.Add(mat);
                this.cineMatOrig.Add(mat.color);
                mat.color = new Color(0.02f, 0.01f, 0.04f);
            }
            this.PitEmitter(body.transform, Vector3.zero, 0.8f, 110, new Vector2(0.8f, 1.8f), new Vector2(0.7f, 1.4f), 1.6f,
                PitGrad(new Color(0.9f, 0.55f, 1f), new Color(0.6f, 0.15f, 0.8f), new Color(0.2f, 0.02f, 0.3f), 0.9f), -0.05f, false);
            this.PitEmitter(body.transform, new Vector3(0, 2.5f, -1), 1.2f, 60, new Vector2(2, 4), new Vector2(1.2f, 2.2f), -0.5f,
                PitGrad(new Color(0.05f, 0.03f, 0.08f), new Color(0.04f, 0.02f, 0.06f), new Color(0.02f, 0.01f, 0.03f), 0.7f), 0, true);
            var lt = new GameObject("Namtar aura").AddComponent<Light>(); lt.transform.SetParent(body.transform, false);
            lt.transform.localPosition = new Vector3(0, 2, 2); lt.type = LightType.Point; lt.range = 40; lt.intensity = 5; lt.color = new Color(0.72f, 0.3f, 1f);
            // Makes two glow quads, mirrored at ±0.55 sideways. Each sits at 37% of the body
            // height and 10% of it forward. Their colliders are removed.
            foreach (float s in new float[] { -0.55f, 0.55f })
            {
                var glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(glow.GetComponent<Collider>());
                glow.transform.SetParent(body.transform, false);
                glow.transform.localPosition = new Vector3(s, this.cineBodyH * 0.37f, this.cineBodyH * 0.1f);
                glow.transform.localScale = Vector3.one * 1.1f;
                glow.GetComponent<Renderer>().sharedMaterial = PitSprite(PitGlowTex(), new Color(1f, 0.25f, 0.15f, 1f), 3060);
            }

            // — the descent, the drop and the landing
            if (!this.arenaSkip)
            {
                this.PitAudio("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 1f, 0.55f, false, true);
                this.PitAudio("MONSTER_Growl_Deep_01_Long_mono", 0.95f, 0.42f, false, true);
                this.cineLookOverride = false;
                this.cineCamPos = new Vector3(0, 0.9f, -5);
                this.cineFov = 80;
                this.cineRoll = 0;
                Vector3 top = new Vector3(0, 78, 36);
                Vector3 hov = new Vector3(0, 24, 15);
                // step is int(t×2), so it changes twice per unit of t. Starting lastStep at -1
                // makes the first frame count as a change. Each change raises the shake to at
                // least 0.2, giving a thud rhythm during the descent.
                int lastStep = -1;
                yield return this.CineFor(5.2f, t => {
                    float k = Mathf.SmoothStep(0f, 1f, t / 5.2f);
                    body.transform.localPosition = Vector3.Lerp(top, hov, k);
                    int step = (int)(t * 2f);
                    if (step != lastStep) { lastStep = step; this.cineShake = Mathf.Max(this.cineShake, 0.2f); }
                });
                // Skips are checked again between sub-steps, so a skip during the descent also
                // cancels the drop and the landing.
                if (!this.arenaSkip)
                {
                    this.PitAudio("IMPACT_Incoming_Reverse_Crackle_Bang_01_mono", 1f, 0.8f, false, false);
                    // The drop starts from wherever the descent left the body and reaches the
                    // landing point in 0.5.
                    Vector3 from = body.transform.localPosition;
                    yield return this.CineFor(0.5f, t => body.transform.localPosition = Vector3.Lerp(from, landing, Mathf.Clamp01(t / 0.5f)));
                }
                if (!this.arenaSkip)
                {
                    // The body is snapped to the exact landing point, because the drop's last
                    // frame may stop short of it.
                    body.transform.localPosition = landing;
                    this.cineShake = 1.5f;
                    this.cineFov = 56;
                    this.cineStrobe = 1;
                    this.cineDark = 0.08f;
                    this.cineRoll = 0;
                    // The heartbeat is destroyed and nulled here, so the restore block's null
                    // check skips it.
                    if (heart != null)
                    {
                        Destroy(heart.gameObject);
                        heart = null;
                    }
                    this.PitAudio("EXPLOSION_Medium_Impact_Rumble_Tail_mono", 1f, 0.7f, false, true);
                    this.PitAudio("DESTRUCTION_Rocks_01_mono", 1f, 0.55f, false, true);
                    this.PitAudio("THUNDER_Clap_Rumble_02_stereo", 1f, 0.7f, false, false);
                    this.StartCoroutine(this.PitShockwave(0f, new Color(1f, 0.7f, 0.95f, 0.95f), 70f, 1.9f, 0.4f));
                    this.StartCoroutine(this.PitShockwave(0.35f, new Color(1f, 0.4f, 0.2f, 0.8f), 85f, 2.3f, 0.4f));
                    this.StartCoroutine(this.PitShockwave(0.7f, new Color(0.7f, 0.3f, 1f, 0.7f), 100f, 2.8f, 0.4f));
                    this.PitSpawn("Finale/RealFire", "FireExplosionGroundRadialHR", landing + new Vector3(0, 0.3f, 0), 3.2f, null);
                    this.PitSpawn("Finale/Legacy", "BigExplosionEffect", landing + new Vector3(0, 0.5f, 0), 3.5f, null);
                    // Unlike the PitSpawn calls above, this spawn is given pitOrigin plus landing.
                    Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", this.pitOrigin + landing + Vector3.up * 1.5f, this.cam, 7f, 5f);
                    this.StartCoroutine(this.PitSlowMo(1.3f));
                    this.PitStrike(1.6f);
                    // hoverBase and hovering are set for the spoken line. This phase itself only
                    // decays the shake, from 1.5 down to 0 over the line's time.
                    this.cineHoverBase = landing;
                    this.cineHovering = true;
                    this.CineShowLine(NamtarLines[0], 3.5f, new Color(1f, 0.55f, 0.6f));
                    this.PitAudio("MONSTER_Growl_Deep_01_Long_mono", 1f, 0.5f, false, true);
                    this.PitAudio("VOICE_Male_B_Haha_Evil_01_mono", 0.9f, 0.5f, false, true);
                    if (model != null) model.Attack();
                    this.cineCamPos = new Vector3(0, 1.2f, -2);
                    this.cineLookOverride = false;
                    yield return this.CineFor(this.CineLineTime(NamtarLines[0]), t => this.cineShake = Mathf.Max(0f, 1.5f - t));
                }
            }

            // — he rises over the pit
            if (!this.arenaSkip)
            {
                this.cineText = null;
                this.PitAudio("DEMON_Deep_Voice_Chant_05_loop_mono", 0f, 0.7f, false, true);
                this.PitAudio("ANIMAL_Dragon_Growl_03_mono", 0.9f, 0.6f, false, true);
                this.PitAudio("FRICTION_Stone_Slide_Rumble_03_mono", 0.7f, 0.5f, false, true);
                Vector3 h0 = landing;
                Vector3 h1 = new Vector3(0, 8.2f, 28.2f);
                // Hovering is turned off while the body rises to h1, so only the lerp places it.
                // Hovering is turned back on around h1 afterwards.
                this.cineHovering = false;
                yield return this.CineFor(5.5f, t => body.transform.localPosition = Vector3.Lerp(h0, h1, Mathf.SmoothStep(0f, 1f, t / 5.5f)));
                this.cineHoverBase = h1;
                this.cineHovering = true;
            }

            // — his lines
            Color lineColor = new Color(1f, 0.5f, 0.55f);
            Vector3[] linePos = new Vector3[] { new Vector3(4, 8, 21), new Vector3(-4, 5, 18), new Vector3(0, 10, 14), new Vector3(0, 4.5f, 9) };
            for (int i = 1; i < NamtarLines.Length && !this.arenaSkip; i++)
            {
                bool last = i == NamtarLines.Length - 1;
                // Line index 3 is the whisper. It gets 0.6 instead of 3.5, a pale colour, breath
                // and laugh sounds, a heavy vignette, no growl and no attack animation.
                bool whisper = i == 3;
                this.CineShowLine(NamtarLines[i], whisper ? 0.6f : 3.5f, whisper ? new Color(0.85f, 0.75f, 0.95f) : lineColor);
                if (whisper)
                {
                    this.PitAudio("MONSTER_Breath_03_Slow_mono", 0.9f, 0.5f, false, true);
                    this.PitAudio("VOICE_Male_B_Haha_Evil_02_mono", 0.8f, 0.45f, false, true);
                    this.cineVignette = 0.8f;
                }
                else
                {
                    this.PitAudio(i % 2 == 1 ? "MONSTER_Growl_Deep_01_Long_mono" : "VOICE_Male_B_Haha_Evil_02_mono", 1f, 0.48f + 0.03f * i, false, true);
                    this.PitAudio("MAGIC_SPELL_Dark_Pulse_Echo_mono", 0.7f, 0.6f, false, true);
                    this.cineFov = 58;
                    this.cineShake = Mathf.Max(this.cineShake, 0.45f);
                }
                this.PitStrike(2f);
                this.cineStrobe = Mathf.Max(this.cineStrobe, 0.5f);
                // The roll alternates by line: odd lines lean negative and even lines positive, at
                // 5 degrees, or 1.5 for the whisper. For example, i=1 gives -5, i=2 gives +5 and
                // i=3 gives +1.5.
                this.cineRoll = (i % 2 == 0 ? 1f : -1f) * (whisper ? 1.5f : 5f);
                this.cineDark = whisper ? 0.5f : 0.3f;
                // The eye light flares to 10, or 14 on the last line, while a line plays. It drops
                // back to 3.2 after each line.
                if (eyeLight != null) eyeLight.intensity = 10;
                if (model != null && !whisper) model.Attack();
                // The last line adds a thunderclap, a cry, a heavy shake and the largest surge.
                if (last)
                {
                    this.PitAudio("THUNDER_Clap_Rumble_03_stereo", 1f, 0.7f, false, false);
                    this.PitAudio("MONSTER_Cry_mono", 1f, 0.45f, false, true);
                    this.cineShake = 0.9f;
                    this.PitSurge(4f);
                    if (eyeLight != null) eyeLight.intensity = 14;
                }
                // Each frame the camera moves a fraction, unscaledDeltaTime×2 clamped to 1, of the
                // way to its spot. It eases in regardless of timeScale. i does not change while
                // this callback runs, because the loop waits on it.
                yield return this.CineFor(this.CineLineTime(NamtarLines[i]), t => this.cineCamPos = Vector3.Lerp(this.cineCamPos, linePos[(i - 1) % linePos.Length], Mathf.Clamp01(Time.unscaledDeltaTime * 2f)));
                if (eyeLight != null) eyeLight.intensity = 3.2f;
            }
            this.cineText = null;
            this.cineHovering = false;

            // — the dive at the party
            if (!this.arenaSkip)
            {
                this.PitAudio("MONSTER_Cry_mono", 1f, 0.42f, false, true);
                this.PitAudio("MONSTER_Growl_Deep_01_Long_mono", 1f, 0.4f, false, true);
                // The dive starts from the current hover base and ends just in front of the camera
                // at eye within one unit of t.
                Vector3 d0 = this.cineHoverBase;
                Vector3 d1 = new Vector3(0, 3, -2.5f);
                this.cineCamPos = eye;
                this.cineLookOverride = false;
                yield return this.CineFor(1f, t => body.transform.localPosition = Vector3.Lerp(d0, d1, Mathf.Clamp01(t)));
            }
            // These flags mark the flash and the end of the cinematic. They are set even after a
            // skip, so every run ends with the same cut.
            this.finaleFlashAt = Time.unscaledTime;
            this.cineStrobe = 1;
            this.cineEnding = true;
            this.cineText = null;
            this.PitAudio("THUNDER_Clap_Rumble_01_stereo", 1f, 0.9f, false, false);
            // Uses real time, so the pause lasts 0.2 whatever Time.timeScale was left at.
            // timeScale is set back to 1 below.
            yield return new WaitForSecondsRealtime(0.2f);

            // — restore the scene and start the fight
            if (heart != null) Destroy(heart.gameObject);
            if (wind != null) Destroy(wind.gameObject);
            if (chant != null) Destroy(chant.gameObject);
            Destroy(body);
            this.cineBody = null;
            // The tear is left open at its full scale with a dimmer light, so it stays in the sky
            // for the fight even if its opening phase was skipped.
            if (vortex != null) vortex.transform.localScale = Vector3.one * 11;
            if (vortexLight != null) vortexLight.intensity = 1.6f;
            foreach (var br in this.pitBraziers) if (br != null) { br.color = new Color(1f, 0.5f, 0.2f); }
            this.PitSurge(1f);
            if (eyeT != null) eyeT.localScale = eyeScale;
            if (coreT != null) coreT.localScale = coreScale;
            if (eyeLight != null) eyeLight.intensity = 3.2f;
            // Restores each darkened material from the colour saved at the same index, skipping
            // any that were destroyed.
            for (int m = 0; m < this.cineMats.Count; m++)
                if (this.cineMats[m] != null) this.cineMats[m].color = this.cineMatOrig[m];
            this.cineHush = false;
            this.cineDim = 1f;
            this.cineRoll = 0;
            this.cineVignette = 0;
            this.cineDark = 0;
            this.cineLookOverride = false;
            this.cineJitter = 0;
            this.pitStorm01 = 0.9f;
            this.cineRotInit = false;
            // The pit loops are rebuilt from the Sfx settings and clamped to 0..1, rather than
            // from the values ducked at the start.
            if (this.pitChant != null) this.pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01(0.32f * Sfx.Volume * Sfx.Master);
            if (this.pitFurnace != null) this.pitFurnace.volume = Sfx.Muted ? 0f : Mathf.Clamp01(0.5f * Sfx.Volume * Sfx.Master);
            // The camera is put back at targetPos with no rotation and the base field of view,
            // before the arena flags are cleared.
            this.cam.transform.position = this.targetPos;
            this.cam.transform.rotation = Quaternion.identity;
            this.cam.fieldOfView = BaseFov;
            Time.timeScale = 1f;
            this.arenaCine = false;
            this.arenaBars = 0;
            this.arenaEntering = false;
            this.arenaRiseSkip = true;
            // The fight starts only after every cine and arena flag above has been reset.
            this.StartFightForScript();
        }
    }
}
