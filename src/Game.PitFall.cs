/*
 * Stages the finale at the pit as a chain of coroutines timed in unscaled, real seconds. PitThrow
 * builds or reuses the body, swings the camera, then throws and sinks it; near the end it starts
 * PitBreak, which clears the storm and starts the beam, the light and the celebration, and
 * afterwards PitThrow starts PitQueenFlight. These coroutines share the class's pit fields
 * (pitRoot, pitPos, pitYaw, pitPitch, pitGlowMul, pitShake, pitOn), and the long-running loops end
 * when pitOn goes false. The rest of the file holds text helpers for sign, role and shop names,
 * and routines that copy the script VM's state and replay an event on a separate probe VM, either
 * to learn whether it would speak or to collect what a tavern volunteers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
        // Namtar's body for the finale. Height is the body's height; the prefab scales to it. Without a model, a capsule stands in.
        GameObject PitMakeBody(out FoeModel fm, out List<Material> mats, float height = 1.5f, MonsterType kind = null, Transform parent = null) {
            // fm stays null when the capsule fallback is used, so callers must check it before
            // posing or killing the model.
            fm = null;
            mats = new List<Material>();
            float foeScale;
            // A null kind falls back to Namtar's model entry.
            FoeModels.Entry e = Foe3D.ModelFor(kind ?? Bestiary.Namtar, out foeScale);
            GameObject holder = new GameObject("Namtar's body");
            // With no parent given, the holder goes under pitRoot, so pitRoot must exist then;
            // false keeps the holder's local transform at identity.
            holder.transform.SetParent(parent != null ? parent : pitRoot.transform, false);
            GameObject go;
            Bounds b;
            // Fallback body: a capsule with its collider removed, a fixed scale and one new
            // material, which is also returned in mats so the fade pass can still darken it.
            if (e == null || e.prefab == null) {
                go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(holder.transform, false);
                go.transform.localScale = new Vector3(0.45f, 0.7f, 0.45f);
                Material m = new Material(Shader.Find("Standard")) { color = new Color(0.3f, 0.15f, 0.35f) };
                go.GetComponent<Renderer>().sharedMaterial = m;
                mats.Add(m);
                return holder;
            }
            // The model is a child of the holder, so callers move and turn the holder while the
            // model carries the size and offset set below.
            go = Instantiate(e.prefab, holder.transform);
            go.transform.localRotation = Quaternion.identity;
            FoeModels.FixShaders(go, e);
            fm = FoeModel.Attach(go, e, 0);
            // Bounds are measured after Pose, so they reflect whatever pose it sets.
            if (fm != null) fm.Pose();
            // height: measured on this one body, whatever the model's units, then scaled
            bool any = false; b = default(Bounds);
            // Renderer.bounds are world-space boxes; their union gives the height of the whole
            // model, all parts included.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>()) {
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            // With no renderer or a near-flat box, 1.8 is assumed. Example: a model 3.6 tall with
            // height 1.5 gives sc of about 0.417.
            float nat = any && b.size.y > 0.01f ? b.size.y : 1.8f;
            float sc = height / nat;
            go.transform.localScale = Vector3.one * sc;
            // The model drops by half its scaled height (0.75 for height 1.5), which puts its
            // middle at the holder's origin if its pivot is at its feet. Renderer.materials gives
            // per-renderer copies, so the fade below does not touch the prefab's shared materials,
            // and only those with a _Color property are kept.
            go.transform.localPosition = new Vector3(0, -nat * sc * 0.5f, 0);
            // materials for the fade pass
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                foreach (Material m in r.materials)
                    if (m.HasProperty("_Color")) mats.Add(m);
            return holder;
        }

        /// <summary>
        /// Runs real seconds at quarter speed, then ramps back over 0.8 real seconds. Example: real
        /// 1.5 gives 1.5 s at 0.25, then the ramp.
        /// </summary>
        IEnumerator PitSlowMo(float real) {   // slow motion for a while; then a short ease back to full speed
            Time.timeScale = 0.25f;
            yield return new WaitForSecondsRealtime(real);
            // Unscaled delta is needed because timeScale itself is being changed; scaled time
            // would stretch the ramp fourfold at its start.
            for (float t = 0; t < 1; t += Time.unscaledDeltaTime / 0.8f) {
                Time.timeScale = Mathf.Lerp(0.25f, 1, t);
                yield return null;
            }
            // The loop stops short of t = 1, so full speed is set exactly here.
            Time.timeScale = 1;
        }

        // a shock ring that grows and fades
        IEnumerator PitShockwave(float delay, Color col, float maxR, float dur, float y) {
            // The delay is in real seconds, so slow motion does not postpone the ring.
            yield return new WaitForSecondsRealtime(delay);
            // The pit may have been torn down during the delay; then no ring is made.
            if (pitRoot == null) yield break;
            GameObject go = PitObj("Shockwave", pitRoot.transform, PitRing(0.9f, 1f, 0, 72), PitSprite(Texture2D.whiteTexture, col, 3100));
            go.transform.localPosition = new Vector3(0, y, 0);
            Material mat = go.GetComponent<Renderer>().sharedMaterial;
            for (float t = 0; t < 1; t += Time.unscaledDeltaTime / dur) {
                // Ease-out: e = 1 - (1 - t)^2, so at t = 0.5 the ring is three quarters of the way
                // from scale 2 to maxR while its alpha falls linearly to zero.
                float e = 1 - (1 - t) * (1 - t);
                go.transform.localScale = Vector3.one * Mathf.Lerp(2f, maxR, e);
                Color c = col; c.a = (1 - t) * col.a; mat.color = c;
                yield return null;
            }
            UnityEngine.Object.Destroy(go);
        }

        // A tall, warm light beam rising out of the pit, turned to face the camera; held while the finale runs, then faded.
        IEnumerator PitBeam() {
            if (pitRoot == null) yield break;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "Light beam";
            go.transform.SetParent(pitRoot.transform, false);
            // The material starts fully transparent; the rise below fades it in.
            Material mat = PitSprite(PitBeamTex(), new Color(1f, 0.93f, 0.7f, 0f), 3050);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            float width = 14f, height = 190f;
            // The beam rises over 2.2 s with ease-out; its centre sits at 1 + half the current
            // height, so the bottom stays at y = 1. Example: at e = 0.5 the height is 95 and the
            // centre 48.5.
            for (float t = 0; t < 1; t += Time.unscaledDeltaTime / 2.2f) {
                float e = 1 - (1 - t) * (1 - t);
                go.transform.localScale = new Vector3(width, height * e, 1);
                go.transform.localPosition = new Vector3(0, 1f + height * e * 0.5f, 0);
                // Turns only about the vertical axis, since y is zeroed; the size check avoids a
                // zero look direction when the camera is straight above.
                Vector3 fwd = cam.transform.position - go.transform.position; fwd.y = 0;
                if (fwd.sqrMagnitude > 0.01f) go.transform.rotation = Quaternion.LookRotation(-fwd);
                mat.color = new Color(1f, 0.93f, 0.7f, t * 0.55f);
                yield return null;
            }
            // Held up to 40 real seconds or until pitOn goes false; width breathes by ±6% and
            // alpha swings between 0.43 and 0.57.
            for (float hold = 0; hold < 40f && pitOn; )   // seconds
            {
                hold += Time.unscaledDeltaTime;
                Vector3 fwd = cam.transform.position - go.transform.position; fwd.y = 0;
                if (fwd.sqrMagnitude > 0.01f) go.transform.rotation = Quaternion.LookRotation(-fwd);
                go.transform.localScale = new Vector3(width * (1f + Mathf.Sin(hold * 1.1f) * 0.06f), height, 1);
                mat.color = new Color(1f, 0.93f, 0.7f, 0.5f + Mathf.Sin(hold * 1.4f) * 0.07f);
                yield return null;
            }
            // The fade lasts 6 s and stops early if the beam has been destroyed, as when pitRoot
            // goes with it.
            for (float t = 0; t < 1 && go != null; t += Time.unscaledDeltaTime / 6f) {
                mat.color = new Color(1f, 0.93f, 0.7f, (1 - t) * 0.5f);
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        // Joy's light: a directional from above, faded in over four seconds. Kept under the pit's root.
        IEnumerator PitJoy() {
            if (pitRoot == null) yield break;
            Light l = new GameObject("Joy light").AddComponent<Light>();
            l.transform.SetParent(pitRoot.transform, false);
            l.type = LightType.Directional;
            // Only the rotation matters for a directional light: 52 degrees down, 25 degrees
            // around.
            l.transform.rotation = Quaternion.Euler(52, 25, 0);
            l.color = new Color(1f, 0.93f, 0.78f);
            l.intensity = 0f;
            l.shadows = LightShadows.Soft;
            l.shadowStrength = 0.50f;
            // Intensity eases from 0 to 1.2 over 4 real seconds; the light is not removed when the
            // coroutine ends.
            for (float t = 0; t < 1; t += Time.unscaledDeltaTime / 4f) {
                l.intensity = Mathf.Lerp(0f, 1.2f, Mathf.SmoothStep(0, 1, t));
                yield return null;
            }
            // The loop stops short of t = 1, so the final intensity is set exactly.
            l.intensity = 1.2f;
        }

        // Namtar's remains go into the Pit: the camera swings to the rim, the body is lifted, thrown in an arc and sinks
        // burning; then the pit breaks and the queen comes.
        IEnumerator PitThrow() {
            // Phase and flags are set before the first yield, so other code sees the cinematic
            // state at once.
            pitPhase = PitPhase.Cinematic;
            pitThrown = true;
            pitNearRim = false;
            // Reuses a body already on show, or builds a default one so the throw always has
            // something to carry.
            if (pitBody == null) pitBody = PitMakeBody(out pitBodyFm, out pitBodyMats);
            GameObject body = pitBody;
            FoeModel fm = pitBodyFm;
            List<Material> mats = pitBodyMats;
            Vector3 p0 = pitPos, p1 = new Vector3(0, 6.9f, -10.4f);   // the camera swings to the rim
            float y0 = pitYaw, y1 = 0, pt0 = pitPitch, pt1 = 21f;
            // DeltaAngle takes the short way round: from yaw 350 to 0 it gives +10, not -350.
            float dy = Mathf.DeltaAngle(y0, y1);
            PitAudio("THUNDER_Clap_Rumble_02_stereo", 0.9f, 0.9f, false, false);
            PitStrike(1f);
            // Chant volume follows the Sfx mute, volume and master settings, clamped to 0..1, and
            // its pitch drops to 0.7.
            if (pitChant != null) { pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01(0.7f * Sfx.Volume * Sfx.Master); pitChant.pitch = 0.7f; }
            for (float t = 0; t < 1; t += Time.unscaledDeltaTime / 1.7f) {
                float e = Mathf.SmoothStep(0, 1, t);
                pitPos = Vector3.Lerp(p0, p1, e);
                pitYaw = y0 + dy * e;
                pitPitch = Mathf.Lerp(pt0, pt1, e);
                PitSurge(1f + e * 0.6f);
                yield return null;
            }
            // The eased loop ends just before t = 1, so the camera's end values are set exactly.
            pitPos = p1; pitYaw = y1; pitPitch = pt1;
            pitBodyFree = true;
            Vector3 held = body.transform.localPosition;
            // The lift target is offset from the camera's new position: 1.1 up and 1.7 along z.
            Vector3 lifted = pitPos + new Vector3(0, 1.1f, 1.7f);   // lifted up in front of the camera
            UnityEngine.Quaternion r0 = body.transform.localRotation;
            for (float t = 0; t < 1; t += Time.unscaledDeltaTime / 1.4f) {
                float e = Mathf.SmoothStep(0, 1, t);
                // A small bob of ±0.015 at frequency 12 rides on the lift while the body grows
                // from 0.62 to full scale.
                body.transform.localPosition = Vector3.Lerp(held, lifted, e) + Vector3.up * Mathf.Sin(t * 12) * 0.015f;
                body.transform.localRotation = UnityEngine.Quaternion.Slerp(r0, UnityEngine.Quaternion.Euler(0, -20, -70), e);
                body.transform.localScale = Vector3.one * Mathf.Lerp(0.62f, 1f, e);
                PitSurge(1.6f + e * 0.8f);
                yield return null;
            }
            Vector3 s0 = body.transform.localPosition;
            Vector3 target = new Vector3(0, 1.3f, 0.3f);   // mid-air above the drop
            Vector3 ctrl = new Vector3(0, 12f, -3.5f);
            PitAudio("MONSTER_Roar_01_mono", 0.5f, 0.5f, false, true);
            for (float t = 0; t < 1; t += Time.unscaledDeltaTime / 1.5f) {
                // Blends 35% smoothstep with 65% linear, so the throw starts with speed rather
                // than from rest. Example: t = 0.25 gives about 0.217; t = 0.5 gives 0.5.
                float e = t * t * (3 - 2 * t) * 0.35f + t * 0.65f;
                // Quadratic Bézier from s0 to target, pulled up by ctrl at y = 12; at e = 0.5 the
                // point is a quarter of s0, half of ctrl and a quarter of target.
                body.transform.localPosition = (1 - e) * (1 - e) * s0 + 2 * (1 - e) * e * ctrl + e * e * target;
                body.transform.localRotation = UnityEngine.Quaternion.Euler(e * 640, 20 + e * 220, -70 + e * 300);
                yield return null;
            }
            body.transform.localPosition = target;
            // the remains are gone for good
            foreach (Hero h in party) h.items.RemoveAll(i => i.name == RemainsName);
            FinalMark(5);
            if (fm != null) fm.Die();
            // PitSlowMo slows scaled time, but this coroutine counts unscaled seconds, so the sink
            // keeps its real-time length.
            StartCoroutine(PitSlowMo(1.5f));   // the world slows as he falls
            // Two rings: gold at once and higher, orange 0.45 s later, lower and wider.
            StartCoroutine(PitShockwave(0, new Color(1f, 0.75f, 0.35f, 0.9f), 55, 1.7f, 2.2f));   // gold, above the body's arc
            StartCoroutine(PitShockwave(0.45f, new Color(1f, 0.45f, 0.15f, 0.7f), 70, 2.2f, 1.2f));   // a wider orange ring, lower
            pitShake = 1.9f;
            pitGlowMul = 3.4f;
            PitSurge(3.8f);
            PitSpawn("Finale/RealFire", "FireExplosionBigArcsHR", new Vector3(0, 1.3f, 0), 2.8f, null);
            PitSpawn("Finale/Legacy", "BigExplosionEffect", new Vector3(0, 1.3f, 0), 3.2f, null);
            Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", pitOrigin + new Vector3(0, 2.2f, 0), cam, 6.0f, 6f);   // a burst of fire at the pit
            Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulEvilDeath", pitOrigin + new Vector3(0, 2.4f, 0), cam, 4.5f, 6f);   // and a soul rises out of it
            PitAudio("MONSTER_Cry_mono", 1f, 0.52f, false, true);        // his cry as the pit takes him
            PitAudio("ZOMBIE_Scream_01_mono", 0.85f, 0.46f, false, true);// and a scream with it
            PitAudio("THUNDER_Clap_Rumble_01_stereo", 1f, 0.8f, false, false);   // and thunder
            PitEmitter(body.transform, Vector3.zero, (0.4f), 60f, new Vector2(0.5f, 1.1f), new Vector2(0.6f, 1.2f), 2.5f,
                PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.5f, 0.1f), new Color(0.3f, 0.05f, 0.02f), 0.9f), -0.05f, false);
            // Start colours are kept per material, in the same order as mats, so each can lerp
            // from its own colour to the char colour.
            List<Color> origCols = new List<Color>();
            foreach (Material m in mats) origCols.Add(m.color);
            float sinkTime = 5.4f;   // the drop, unhurried
            float nextBolt = 0.4f;
            bool cleared = false;
            // The sink lasts 5.4 real seconds: y eases from 1.3 to -1.4, scale from 1 to 0.55, and
            // the sideways wobble shrinks as e grows.
            for (float t = 0; t < 1; t += Time.unscaledDeltaTime / sinkTime) {
                float e = Mathf.SmoothStep(0, 1, t);
                body.transform.localPosition = new Vector3(Mathf.Sin(t * 9) * 0.12f * (1 - e),
                    Mathf.Lerp(1.3f, -1.4f, e), 0.3f - 0.3f * e);
                body.transform.localRotation = UnityEngine.Quaternion.Euler(640 + e * 40, 240 + t * 160, 230 + Mathf.Sin(t * 11) * 12);
                body.transform.localScale = Vector3.one * Mathf.Lerp(1.0f, 0.55f, e);
                // Colours reach the char colour once t passes 1/2.2, about 2.5 s in; materials
                // destroyed meanwhile are skipped.
                for (int i = 0; i < mats.Count; i++) if (mats[i] != null)
                        mats[i].color = Color.Lerp(origCols[i], new Color(0.08f, 0.03f, 0.02f), Mathf.Clamp01(t * 2.2f));
                // t * sinkTime is elapsed real seconds; bolts fall at 0.4, 1.3, 2.2, 3.1, 4.0 and
                // 4.9 s, six in all unless one long frame skips some.
                if (t * sinkTime > nextBolt) { nextBolt += 0.9f; PitStrike(1.1f); }   // bolts all the way down
                if (t > 0.55f) {                                                        // the last stretch: heat and glow ease down
                    // Past 55% both values ramp down linearly; at t = 0.775, halfway through, the
                    // surge is 2.7 and the glow 2.5.
                    PitSurge(Mathf.Lerp(3.8f, 1.6f, (t - 0.55f) / 0.45f));
                    pitGlowMul = Mathf.Lerp(3.4f, 1.6f, (t - 0.55f) / 0.45f);
                }
                // cleared makes sure PitBreak is started only once.
                if (t > 0.86f && !cleared) { cleared = true; StartCoroutine(PitBreak()); }   // the pit breaks behind the last of him
                yield return null;
            }
            // pitBody is cleared so a later throw builds a fresh body.
            UnityEngine.Object.Destroy(body);
            pitBody = null;
            if (!cleared) StartCoroutine(PitBreak());   // the break starts even if a long frame skipped past it
            // The After phase begins 2.2 real seconds after the body is gone, and the escape time
            // is set 3.5 s after that.
            yield return new WaitForSecondsRealtime(2.2f);
            pitPhase = PitPhase.After;
            pitEscapeAt = Time.unscaledTime + 3.5f;
            StartCoroutine(PitQueenFlight());
        }

        // The dragon queen comes down from high up and circles the pit while the finale runs.
        IEnumerator PitQueenFlight() {
            if (pitRoot == null) yield break;
            // The queen circles at radius 28 around the pit's origin, starting at angle -2.2
            // radians and 60 high.
            float a = -2.2f;
            GameObject q = HallActor(pitRoot.transform, "PitQueen", "DragonQueen_1",
                new Vector3(Mathf.Sin(a) * 28, 60, Mathf.Cos(a) * 28), 0, GemQueenH);
            // With no actor made there is no flight.
            if (q == null) yield break;
            FoeModel qm; hallModels.TryGetValue("PitQueen", out qm);
            FoeModels.Entry qe = FoeModels.Get() != null ? FoeModels.Get().Find("DragonQueen_1") : null;
            // Uses the first clip found: flying, then hover; without a model or a clip she moves
            // unanimated.
            AnimationClip fly = GemClip(qe, "flying fwd") ?? GemClip(qe, "hover");
            if (qm != null && fly != null) qm.PlayClip(fly, true, -1, 1f);
            Sfx.Play("mroar", 0.6f, 0.45f);
            float t = 0; bool queenShot = false;
            while (q != null && pitOn) {
                // Angular speed is 0.30 radians per real second, about 21 s per lap.
                float dt = Time.unscaledDeltaTime; t += dt; a += dt * 0.30f;
                // Height eases from 60 down to 12.5 over the first 7 s, with a ±1.5 bob on top.
                float h = Mathf.Lerp(60f, 12.5f, Mathf.SmoothStep(0, 1, t / 7f)) + Mathf.Sin(a * 2.3f) * 1.5f;
                if (selfTestRun && !queenShot && t > 9f) {   // self-test: one screenshot of the queen
                    queenShot = true;
                    // Yaw comes from atan2 of the x and z offset; pitch is the negated elevation
                    // angle of the queen seen from pitPos.
                    Vector3 d = q.transform.localPosition - pitPos;   // point the still camera at her
                    pitYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    pitPitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
                    // One frame passes so the new aim is in place before the shot is taken.
                    yield return null; yield return ShotTo("E:/Unity/DragonWars/Tour/pit_queen.png");
                }
                q.transform.localPosition = new Vector3(Mathf.Sin(a) * 28, h, Mathf.Cos(a) * 28);
                // atan2(cos a, -sin a) is the yaw of the path's tangent, so she faces along her
                // flight, with a 16-degree roll into the turn.
                q.transform.localRotation = Quaternion.Euler(0, Mathf.Atan2(Mathf.Cos(a), -Mathf.Sin(a)) * Mathf.Rad2Deg, 0)
                    * Quaternion.Euler(0, 0, -16);   // banked into the turn
                yield return null;
            }
        }

        IEnumerator PitBreak() {
            finaleFlashAt = Time.unscaledTime;
            PitAudio("THUNDER_Clap_Rumble_03_stereo", 1f, 0.7f, false, false);   // the last thunder
            // The thunder plays 0.45 real seconds before the storm, sky, glow and heat all change.
            yield return new WaitForSecondsRealtime(0.45f);
            pitStorm = false;
            PitSky(false);                  // the sky clears
            pitGlowMul = 0.4f;
            PitSurge(0.4f);                 // heat falls
            // the smoke stops
            for (int i = 0; i < pitFlames.Count; i++)
                if (pitFlames[i] != null && pitFlames[i].name == "Smoke") {
                    // Only the emission stops, so smoke already in the air fades out on its own.
                    ParticleSystem.EmissionModule em = pitFlames[i].emission;
                    em.rateOverTime = 0f;
                }
            // Asset effects with "Smoke" in their name, in any case, are destroyed; every other
            // one shrinks to 55%.
            foreach (GameObject fx in pitAssetFx) if (fx != null) {
                    if (fx.name.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0) UnityEngine.Object.Destroy(fx);
                    else fx.transform.localScale *= 0.55f;   // the fire left burns smaller
                }
            if (pitGlow != null) pitGlow.color = new Color(1f, 0.74f, 0.42f);
            if (pitLavaMat != null) pitLavaMat.color = new Color(1f, 0.82f, 0.58f, 1f);
            // The chant's GameObject is destroyed and the field nulled, so the later null checks
            // skip it.
            if (pitChant != null) { UnityEngine.Object.Destroy(pitChant.gameObject); pitChant = null; }   // the chant ends
            pitShake = 0;
            // Beam, light and celebration run side by side.
            StartCoroutine(PitBeam());
            StartCoroutine(PitJoy());
            StartCoroutine(PitCelebrate());
        }

        // The aftermath: the crowd cheers and shouts, applause, and fireworks over the pit.
        IEnumerator PitCelebrate() {
            // The cheer loops for as long as the sound plays.
            PitAudio("CROWD_Cheer_On_01_mono_loop", 0.85f, 1f, true, false);
            string[] named = { "You did it, my dears!", "The woods are safe!", "The Pit is quiet!", "The Sun rises again!",
                             "Well fought!", "It is over...", "Rest now, Beast.", "Byzanople is free!",
                             "Hail the heroes!", "Namtar is dead!" };   // shouted one by one by the first folk
            for (int i = 0; i < pitFolk.Count; i++)      // everyone cheers
                if (pitFolk[i] != null) pitFolk[i].Cheer(99999f);
            // The first ten folk, at most, shout the named lines in order, 0.18 s apart; a null
            // folk is skipped but the wait still passes.
            for (int i = 0; i < named.Length && i < pitFolk.Count; i++) {
                if (pitFolk[i] != null) pitFolk[i].Shout(named[i]);
                yield return new WaitForSecondsRealtime(0.18f);
            }
            string[] crowd = { "Hurrah!", "He's gone!", "Dilmun is free!", "We're free!", "Thank you!", "Hail!",
                             "The Beast is dead!", "Hooray!", "Bless you!", "Never again!" };
            yield return new WaitForSecondsRealtime(1.2f);
            PitAudio("AUDIENCE_Clapping_Hall_06_loop_stereo", 0.55f, 1f, true, false);
            // Up to 90 beats 1.4 real seconds apart, about two minutes; fireworks burst 24 to 38
            // above the pit, 6 to 26 out, at a random angle.
            for (int i = 0; i < 90 && pitOn; i++) {         // fireworks every third beat, a shout from the crowd each beat
                if (i % 3 == 0) {
                    float an = UnityEngine.Random.value * Mathf.PI * 2f, dist = 6f + UnityEngine.Random.value * 20f;
                    Vector3 pv = pitOrigin + new Vector3(Mathf.Sin(an) * dist, 24f + UnityEngine.Random.value * 14f,
                                                          Mathf.Cos(an) * dist);
                    string[] bits = { "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange",
                                      "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire",
                                      "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen",
                                      "Prefabs/Combat/Explosions/FrostExplosion/FrostExplosion" };
                    Vfx.Spawn(bits[UnityEngine.Random.Range(0, bits.Length)], pv, cam, 6f + UnityEngine.Random.value * 5f, 5f);
                    PitAudio(UnityEngine.Random.value < 0.5f ? "FIREWORKS_Airbomb_01_Explode_Crackle_Mixed_mono"
                                                             : "FIREWORKS_Airbomb_02_Explode_Crackle_Mixed_mono",
                        0.5f, 0.9f + UnityEngine.Random.value * 0.3f, false, false);
                }
                // Random.Range with ints excludes the top, so the shouter's index runs from 10 to
                // Count - 1; this needs more than 12 folk.
                if (pitFolk.Count > 12) {                    // the crowd past the first ten folk gets a word
                    int who = UnityEngine.Random.Range(10, pitFolk.Count);
                    Scenery.Folk f = pitFolk[who];
                    if (f != null) {
                        f.Shout(crowd[UnityEngine.Random.Range(0, crowd.Length)]);
                        if (i % 2 == 0)                     // every other beat, a nova over the one who shouted
                            Vfx.Spawn("Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow",
                                      f.transform.position + Vector3.up * 0.2f, cam, 2.4f, 3f);
                    }
                }
                yield return new WaitForSecondsRealtime(1.4f);
            }
        }

        bool OnHole {
            // Cells are numbered row by row: gy * width + gx. With no map this is false.
            get { return map != null && holeCells.Contains(gy * map.width + gx); }
        }

        static string Cap(string s) {
            // Upper-cases the first character only; an empty string comes back as it is.
            return s.Length != 0 ? char.ToUpper(s[0]) + s.Substring(1) : s;
        }

        // A sign's label: the quoted part of what it says, trimmed and shortened.
        static string SignText(string said) {
            string text = said;
            // The first of a straight double quote, an opening curly quote or an apostrophe starts
            // the label.
            int open = said.IndexOfAny(new char[] { '"', '\u201C', '\'' });
            if (open >= 0) {
                // A curly opening quote pairs with a curly closing one, others with themselves;
                // LastIndexOf keeps any inner quotes. Example: He says "Keep out." gives Keep out.
                char close = said[open] == '\u201C' ? '\u201D' : said[open];
                int end = said.LastIndexOf(close);
                // With no closing quote, or one within two characters of the opening, everything
                // after the opening quote is taken.
                text = end > open + 2 ? said.Substring(open + 1, end - open - 1) : said.Substring(open + 1);
            }
            text = text.Trim().TrimEnd('.', ',', ' ');
            // Labels over 44 characters are cut to 41 plus "...", so they never exceed 44.
            if (text.Length > 44) text = text.Substring(0, 41).TrimEnd() + "...";
            return text.Length != 0 ? text : "Sign";
        }

        // A found word turned into a single role name.
        static string RoleNoun(string found) {
            // Irregular plurals and ghost-like words are mapped first; otherwise one trailing s is
            // dropped unless the word ends in ss or has three letters or fewer: "guards" gives
            // Guard, "boss" gives Boss.
            string w = found.ToLowerInvariant();
            if (w == "men") return "Man";
            if (w == "women") return "Woman";
            if (w == "ladies") return "Lady";
            if (w == "thieves") return "Thief";
            if (w == "dwarves") return "Dwarf";
            if (w == "children") return "Child";
            if (w == "fairy" || w == "fairies" || w.StartsWith("spirit") || w.StartsWith("ghost") || w.StartsWith("wraith")
                || w.StartsWith("specter") || w.StartsWith("phantom"))
                return "Spirit";
            if (w.EndsWith("s") && !w.EndsWith("ss") && w.Length > 3) w = w.Substring(0, w.Length - 1);
            return Cap(w);
        }

        // A shop's name from what its entry says and its kind (1 healer, 2 tavern or inn).
        static string ShopName(string said, int sub) {
            // A null entry counts as empty; the first matching test wins, so "a smith's armor"
            // gives Weaponsmith.
            string s = (said ?? "").ToLowerInvariant();
            if (sub == 1) return s.Contains("temple") ? "Temple Healer" : "Healer";
            // "inn" without "in " gives Inn: "the inn" is an Inn, but "an inn in town" is a
            // Tavern.
            if (sub == 2) return s.Contains("inn") && !s.Contains("in ") ? "Inn" : "Tavern";
            if (s.Contains("black market")) return "Black Market";
            if (s.Contains("slave")) return "Slave Market";
            if (s.Contains("weapon") || s.Contains("sword") || s.Contains("blade") || s.Contains("smith")) return "Weaponsmith";
            if (s.Contains("armor") || s.Contains("armour") || s.Contains("mail")) return "Armorer";
            if (s.Contains("scroll") || s.Contains("spell") || s.Contains("magic") || s.Contains("wizard")) return "Magic Shop";
            if (s.Contains("potion") || s.Contains("herb") || s.Contains("remed")) return "Apothecary";
            if (s.Contains("food") || s.Contains("bread") || s.Contains("provision")) return "Provisions";
            if (s.Contains("general")) return "General Store";
            return "Market Stall";
        }

        // A copy of the script state as it would be now, leaving the running VM as it was.
        byte[] LiveState() {
            // Null when scripts are off or a script is running, so callers must handle null.
            if (!ScriptsOn || ScriptRunning) return null;
            try {
                // Saves the VM, syncs the current position and facing into it, saves that as the
                // live copy, then restores the first save.
                byte[] saved = vm.SaveState();
                SyncToVm(0, 0, dir);
                byte[] live = vm.SaveState();
                vm.LoadState(saved);
                return live;
            } catch (Exception ex) {
                Debug.LogWarning("Could not copy the script state: " + ex.Message);
                return null;
            }
        }

        // Runs the event on the probe VM for each facing: does it say, ask or open anything?
        bool WouldSpeak(byte[] live, int ev, int x, int y, int onlyFacing = -1) {
            // Without a live state or a probe VM, the event is assumed to speak.
            if (live == null || probeVm == null) return true;
            for (int pass = 0; pass < 2; pass++) {
                for (int facing = 0; facing < 4; facing++) {
                    // onlyFacing is masked to 0..3, so 5 tests facing 1.
                    if (onlyFacing >= 0 && facing != (onlyFacing & 3)) continue;
                    try {
                        probe.Live = true;
                        probeVm.Reset();
                        probeVm.LoadState(live);
                        // Probe results are cleared before each run so they belong to this facing
                        // alone.
                        probe.First.Length = 0;
                        probe.Shop = probe.Healer = probe.Tavern = probe.Loot = probe.Fight = probe.Door = probe.Asked = probe.Ship = false;
                        probe.LootInfo = "";
                        // The step cap bounds a looping script; any exception counts as speaking.
                        probeVm.MaxSteps = 30000;
                        // The row is counted from the map's other edge: with height 16, y = 3
                        // becomes 12. The event number goes in R[63], and its slot is ev + 1.
                        probeVm.R[0] = (byte)(map.height - 1 - y);
                        probeVm.R[1] = (byte)x;
                        probeVm.R[3] = (byte)facing;
                        probeVm.R[62] = 0;
                        probeVm.R[63] = (byte)ev;
                        probeVm.RunSlot(ev + 1);
                    } catch (Exception) {
                        return true;
                    } finally {
                        probe.Live = false;
                    }
                    // Any text, question, shop, healer, tavern, loot, fight or door outcome counts
                    // as speaking.
                    if (probe.First.ToString().Trim().Length > 0 || probe.Asked || probe.Shop || probe.Healer || probe.Tavern
                        || probe.Loot || probe.Fight || probe.Door)
                        return true;
                }
            }
            return false;
        }

        // What the tavern's script volunteers, run on the probe VM from the live state.
        string TavernProbeText(Place p) {
            // Returns an empty string when the place or either VM is missing.
            if (p == null || probeVm == null || vm == null) return "";
            try {
                probe.Live = true;
                // Volunteers mode makes the probe collect text into Vol, starting at stage 0.
                probe.Volunteers = true;
                probe.VolStage = 0;
                probe.Vol.Length = 0;
                probeVm.Reset();
                // Each call loads a fresh copy of the live state, so the main VM is left as it
                // was.
                probeVm.LoadState(LiveState());
                probe.First.Length = 0;
                probe.Shop = probe.Healer = probe.Tavern = probe.Loot = probe.Fight = probe.Door = probe.Asked = probe.Ship = false;
                probe.LootInfo = "";
                // A far larger step cap than WouldSpeak uses, so longer scripts run through.
                probeVm.MaxSteps = 200000;
                probeVm.R[0] = (byte)(map.height - 1 - p.y);
                probeVm.R[1] = (byte)p.x;
                // Uses the party's current facing rather than trying all four.
                probeVm.R[3] = (byte)dir;
                probeVm.R[62] = 0;
                probeVm.R[63] = (byte)p.ev;
                probeVm.RunSlot(p.ev + 1);
            } catch (Exception ex) {
                // A failure adds a marker after a bar, keeping any text already gathered.
                probe.Vol.Append("|[probe stopped: " + ex.GetType().Name + "]");
            } finally {
                probe.Live = false;
                probe.Volunteers = false;
            }
            return probe.Vol.ToString();
        }
    }
}
