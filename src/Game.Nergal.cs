/*
 * Drives a scripted hall scene and several smaller game systems that share the partial Game class.
 * NergalEstablish flies the camera into the hall and hands off to a hold loop. NergalForFight and
 * NergalTick hide the court for a fight and bring it back once combat ends. NergalScriptGate,
 * NergalBite, NergalFor and NergalBlood stage a one-time bite cutscene by writing hallHoldPos and
 * hallHoldLook. The rest handles timed omens, a saved attack order, paragraph layout, permadeath,
 * ending a run, file-based tuning values and the height functions and mesh helpers for the pit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game
    {
        /// <summary>
        /// Restores the cinematic fields, places the camera, then runs two eased flights through
        /// CineFor and switches to the hall hold. After every wait it compares the captured session
        /// with arenaSession, so a newer session stops this coroutine before it changes any more
        /// state.
        /// </summary>
        private IEnumerator NergalEstablish()
        {
            int session = arenaSession;
            arenaSkip = false;
            cineRotInit = false;
            cineRoll = (cineShake = 0f);
            cineHovering = (cineLookOverride = false);
            cineBody = null;
            cineFov = 60f;
            arenaBars = 0f;
            cineEnding = false;
            // hallHoldPos and hallHoldLook are the resting hall framing. NergalTick and NergalBite
            // later restore these same values.
            hallHoldPos = new UnityEngine.Vector3(0f, 2.7f, 11f);
            hallHoldLook = new UnityEngine.Vector3(0f, 4.4f, 25.5f);
            cineCamPos = new UnityEngine.Vector3(0f, 1.8f, -22f);
            cineCamLook = new UnityEngine.Vector3(0f, 3.2f, 8f);
            // The camera is set directly so the first frame matches the start of the first flight.
            // The look direction is cineCamLook minus cineCamPos, which is (0, 1.4, 30).
            cam.transform.position = pitOrigin + cineCamPos;
            cam.transform.rotation = UnityEngine.Quaternion.LookRotation(cineCamLook - cineCamPos);
            // cineRot is seeded from the camera's actual rotation before cineRotInit becomes true.
            cineRot = cam.transform.rotation;
            cineRotInit = true;
            cineFovNow = 60f;
            targetPos = (pitOrigin + cineCamPos);
            // This is a real-time wait, so a changed Time.timeScale does not stretch the pause.
            yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
            if (session != arenaSession)
            {
                yield break;
            }
            Sfx.Play("mroar", 0.6f, 0.45f);
            // The first leg lasts 3.8 s. It moves the camera from z = -22 to z = -1 while the look
            // point pushes from z = 8 to z = 24. It runs only if no skip was requested and the
            // session is unchanged.
            if (!arenaSkip && session == arenaSession)
            {
                yield return CineFor(3.8f, (float t) => {
                    float e = Ease(t);
                    cineCamPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0f, 1.8f, -22f), new UnityEngine.Vector3(0f, 2f, -1f), e);
                    cineCamLook = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0f, 3.2f, 8f), new UnityEngine.Vector3(0f, 3f, 24f), e);
                });
            }
            // The second leg ends exactly on hallHoldPos and hallHoldLook, so the hold loop starts
            // where the flight stopped. The FOV eases from 60 to 58. arenaSkip stays set until it
            // is cleared below, so a skip during the first leg also skips this one.
            if (!arenaSkip && session == arenaSession)
            {
                yield return CineFor(3f, delegate(float t)
                {
                    float e = Ease(t);
                    cineCamPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0f, 2f, -1f), hallHoldPos, e);
                    cineCamLook = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0f, 3f, 24f), hallHoldLook, e);
                    cineFov = UnityEngine.Mathf.Lerp(60f, 58f, e);
                });
            }
            // A skip still reaches the handoff, but a changed session does not.
            if (session != arenaSession)
            {
                yield break;
            }
            // arenaSkip is cleared here so a later cinematic does not begin already skipped. The
            // code then switches from the cinematic to the hold and starts one HallHoldLoop.
            cineEnding = true;
            arenaSkip = false;
            targetPos = (pitOrigin + hallPark);
            hallCine = false;
            hallHold = true;
            StartCoroutine(HallHoldLoop());
        }

        /// <summary>
        /// Ends the hold, hides every court member and arms the fight watcher in NergalTick.
        /// nergalSawCombat starts false, so the court comes back only after the state has been
        /// Combat at least once.
        /// </summary>
        private void NergalForFight()
        {
            HallHoldEnd();
            foreach (Game.NergalFolk folk in this.nergalFolk)
            {
                if (folk.court && folk.t != null)
                {
                    folk.t.gameObject.SetActive(false);
                }
            }
            this.nergalFightOn = true;
            this.nergalSawCombat = false;
        }

        /// <summary>
        /// Runs every frame on unscaled time, so the crowd, the orbiting transforms and the flash
        /// keep moving under any timeScale. Cheer decays toward 0.25 at 0.35 per second: from 1.6
        /// it takes about (1.6 - 0.25) / 0.35 ≈ 3.9 s.
        /// </summary>
        private void NergalTick()
        {
            float unscaledTime = Time.unscaledTime;
            float unscaledDeltaTime = Time.unscaledDeltaTime;
            this.nergalCheer = Mathf.MoveTowards(this.nergalCheer, 0.25f, unscaledDeltaTime * 0.35f);
            foreach (Game.NergalFolk folk in this.nergalFolk)
            {
                if (!(folk.t == null) && folk.t.gameObject.activeSelf)
                {
                    // Abs(sin) gives hops that only go upward from basePos. The height is scaled
                    // by 0.7 + 2 × cheer, which is 1.2× at the resting 0.25 and 3.9× at 1.6. While
                    // cheering is off, each member sits at basePos.
                    folk.t.localPosition = folk.basePos + (this.nergalCheerOn ? (Vector3.up * Mathf.Abs(Mathf.Sin(unscaledTime * folk.speed + folk.phase)) * folk.amp * (0.7f + this.nergalCheer * 2f)) : Vector3.zero);
                    if (this.nergalCheerOn && folk.fm != null && unscaledTime > folk.nextCheer)
                    {
                        folk.fm.Attack();
                        // The next cheer comes 1 to 3.2 s later, divided by 0.6 + 2.2 × cheer. At
                        // cheer 0.25 that is about 0.87 to 2.8 s; at 1.6 it is about 0.24 to 0.78
                        // s.
                        folk.nextCheer = unscaledTime + UnityEngine.Random.Range(1f, 3.2f) / (0.6f + this.nergalCheer * 2.2f);
                    }
                }
            }
            foreach (Game.NergalBat bat in this.nergalBats)
            {
                if (!(bat.t == null))
                {
                    // Each bat circles an ellipse around (xc, zc) with an x radius of 1.3 × rad
                    // and a z radius of 0.55 × rad. Its height bobs ±0.5 at 1.7 rad/s. heading is
                    // the derivative of the position by angle, flipped for a negative speed so the
                    // bat faces the way it travels.
                    float angle = unscaledTime * bat.speed + bat.phase;
                    float dir = (bat.speed < 0f) ? -1f : 1f;
                    Vector3 pos = new UnityEngine.Vector3(bat.xc + Mathf.Cos(angle) * bat.rad * 1.3f, bat.h + Mathf.Sin(unscaledTime * 1.7f + bat.phase) * 0.5f, bat.zc + Mathf.Sin(angle) * bat.rad * 0.55f);
                    Vector3 heading = new UnityEngine.Vector3(-Mathf.Sin(angle) * 1.3f, 0f, Mathf.Cos(angle) * 0.55f) * dir;
                    bat.t.localPosition = pos;
                    if (heading.sqrMagnitude > 0.001f)
                    {
                        bat.t.localRotation = UnityEngine.Quaternion.LookRotation(heading.normalized, UnityEngine.Vector3.up);
                    }
                    // The two child transforms get equal and opposite Z rotations of up to ±48
                    // degrees, at 17 rad/s.
                    float flap = Mathf.Sin(unscaledTime * 17f + bat.phase) * 48f;
                    bat.wl.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, flap);
                    bat.wr.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, -flap);
                }
            }
            if (this.nergalFlash != null)
            {
                // The flash fades at 14 intensity units per second and stops at 0.
                this.nergalFlash.intensity = Mathf.MoveTowards(this.nergalFlash.intensity, 0f, unscaledDeltaTime * 14f);
            }
            // The watcher has three stages. If it is not armed, it returns. If it is armed and the
            // state is Combat, it records that combat was seen. If it is armed, combat was seen
            // and the state has left Combat, it restores the court once and disarms.
            if (!this.nergalFightOn)
            {
                return;
            }
            if (this.state == Game.State.Combat)
            {
                this.nergalSawCombat = true;
                return;
            }
            if (this.nergalSawCombat)
            {
                this.nergalFightOn = false;
                foreach (Game.NergalFolk folk in this.nergalFolk)
                {
                    if (folk.court && folk.t != null)
                    {
                        folk.t.gameObject.SetActive(true);
                        // Each restored court member grows back from a small scale through
                        // NergalRise.
                        base.StartCoroutine(this.NergalRise(folk.t));
                    }
                }
                // Resets the resting framing. A new HallHoldLoop starts only when hallHold is
                // false, so two loops never run at once from this path.
                this.hallHoldPos = new UnityEngine.Vector3(0f, 2.7f, 11f);
                this.hallHoldLook = new UnityEngine.Vector3(0f, 4.4f, 25.5f);
                if (!this.hallHold)
                {
                    this.hallHold = true;
                    base.StartCoroutine(this.HallHoldLoop());
                }
                Sfx.Play("mroar", 0.7f, 0.6f);
            }
        }

        /// <summary>
        /// Grows a transform from 5% to its starting scale over 1.1 s of unscaled time with a
        /// smoothstep curve. The loop leaves t just below 1.1, so the last line snaps to the exact
        /// full scale. If the object is destroyed midway, the coroutine ends quietly.
        /// </summary>
        private IEnumerator NergalRise(Transform tr)
        {
            UnityEngine.Vector3 full = tr.localScale;
            for (float t = 0f; t < 1.1f; t += Time.unscaledDeltaTime)
            {
                if (tr == null)
                {
                    yield break;
                }
                tr.localScale = full * Mathf.Lerp(0.05f, 1f, Mathf.SmoothStep(0f, 1f, t / 1.1f));
                yield return null;
            }
            if (tr != null)
            {
                tr.localScale = full;
            }
            yield break;
        }

        /// <summary>
        /// Returns true while the bite cutscene runs or at the moment it starts it, and false
        /// otherwise. The trigger fires at most once, because nergalBitten is never cleared here.
        /// It needs the Script state and visible script text containing the quoted phrase. The
        /// victim is the first party member whose trimmed, non-empty name appears as a substring of
        /// that text, and 0 if none does. For example, with names "Ann" and "Bo" and text naming
        /// only Bo, the victim is 1.
        /// </summary>
        private bool NergalScriptGate()
        {
            if (this.nergalBusy)
            {
                return true;
            }
            if (!this.nergalBitten && this.scriptHost != null && this.state == Game.State.Script)
            {
                string shown = this.scriptHost.Snapshot();
                if (shown.Contains("Excellent, excellent"))
                {
                    int victim = 0;
                    for (int i = 0; i < this.party.Length; i++)
                    {
                        if (this.party[i].name != null && this.party[i].name.Trim().Length > 0 && shown.Contains(this.party[i].name.Trim()))
                        {
                            victim = i;
                            break;
                        }
                    }
                    this.nergalBitten = true;
                    this.nergalBusy = true;
                    base.StartCoroutine(this.NergalBite(victim));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls frame once per frame with progress from 0 to 1 over dur seconds of unscaled time,
        /// then ends with frame(1) so each stage lands exactly. For example, with dur 4.2 and t =
        /// 2.1 the callback gets 0.5. Once nergalSkip is set, every later call in the same bite
        /// jumps straight to frame(1) without yielding, so the rest of the cutscene finishes in one
        /// frame.
        /// </summary>
        private IEnumerator NergalFor(float dur, Action<float> frame)
        {
            if (nergalSkip) { frame(1f); yield break; }
            for (float t = 0f; t < dur; t += Time.unscaledDeltaTime)
            {
                // The skip key counts only 1.5 s after nergalBiteT0, so a press carried over from
                // dialogue does not skip the scene.
                if (CineSkipKey() && Time.unscaledTime - nergalBiteT0 > 1.5f)
                {
                    nergalSkip = true;
                    frame(1f);
                    yield break;
                }
                frame(Mathf.Clamp01(t / dur));
                yield return null;
            }
            frame(1f);
        }

        /// <summary>
        /// Plays a single burst of 110 particles from a cone near nergalMouth and lays 9 floor
        /// quads. With no hallRoot, it does nothing.
        /// </summary>
        private void NergalBlood()
        {
            if (this.hallRoot == null)
            {
                return;
            }
            GameObject blood = new GameObject("Blood");
            blood.transform.SetParent(this.hallRoot.transform, false);
            blood.transform.localPosition = this.nergalMouth + new UnityEngine.Vector3(0f, -0.4f, -0.3f);
            ParticleSystem ps = blood.AddComponent<ParticleSystem>();
            // Stop runs before the main module is configured, because Unity rejects a duration
            // change while a system is playing.
            ps.Stop();
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.6f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 7.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.24f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.5f);
            // World simulation space keeps emitted particles in place even if the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.startColor = new ParticleSystem.MinMaxGradient(new UnityEngine.Color(0.5f, 0.02f, 0.02f, 1f), new UnityEngine.Color(0.95f, 0.05f, 0.05f, 1f));
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new ParticleSystem.Burst[]
            {
                new ParticleSystem.Burst(0f, 110)
            });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 50f;
            shape.radius = 0.25f;
            shape.rotation = new UnityEngine.Vector3(40f, 180f, 0f);
            blood.GetComponent<ParticleSystemRenderer>().material = PitSprite(PitGlowTex(), UnityEngine.Color.white, 3000);
            ps.Play();
            // Destroying the object after 5 s leaves room for the 0.6 s burst plus the longest
            // lifetime of 1.8 s.
            UnityEngine.Object.Destroy(blood, 5f);
            Material material = PitSprite(PitGlowTex(), new UnityEngine.Color(0.45f, 0.02f, 0.02f, 0.9f), 2650);
            // The fixed seed 7 makes the nine quads land in the same layout every time. Sizes run
            // from 0.6 to 2.0, x from -2.1 to 2.1 and z from 17.4 to 22.4.
            System.Random random = new System.Random(7);
            for (int i = 0; i < 9; i++)
            {
                float size = 0.6f + (float)random.NextDouble() * 1.4f;
                // Each quad sits 0.002 higher than the one before, from a base height of 0.035, so
                // overlapping quads do not z-fight.
                HallQuad(this.hallRoot.transform, new UnityEngine.Vector3(((float)random.NextDouble() - 0.5f) * 4.2f, 0.035f + (float)i * 0.002f, 17.4f + (float)random.NextDouble() * 5f), new UnityEngine.Vector3(90f, (float)random.NextDouble() * 360f, 0f), new UnityEngine.Vector2(size, size), material);
            }
            Sfx.Play("splat", 0.9f, 0.8f);
        }

        /// <summary>
        /// First it waits for every UI panel and pause to close, then for keys to be released, then
        /// for 0.5 s. After that it runs six NergalFor stages: walk in, roar, snatch, aftermath,
        /// return and hold. Each stage writes hallHoldPos and hallHoldLook. Clearing nergalBusy at
        /// the end releases NergalScriptGate.
        /// </summary>
        private IEnumerator NergalBite(int heroIndex)
        {
            this.nergalSkip = false;
            if (!this.hallHold)
            {
                this.hallHold = true;
                base.StartCoroutine(this.HallHoldLoop());
            }
            float w0 = Time.unscaledTime;
            // The 60 s limit ends the wait even if a panel stays open.
            while (Time.unscaledTime - w0 < 60f && (this.sheetOpen || (this.placesOpen || (this.chartOpen || (this.journalOpen || (this.helpOpen || (this.questDlg != null || (this.beatOpenFlag || this.paused))))))))
            {
                yield return null;
            }
            float w1 = Time.unscaledTime;
            // Waiting up to 3 s for keys to be released keeps a held key from counting as a skip.
            while (Input.anyKey && Time.unscaledTime - w1 < 3f)
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            // nergalBiteT0 marks the start that NergalFor uses for its 1.5 s skip grace.
            this.nergalBiteT0 = Time.unscaledTime;
            // The cutscene narrows the FOV to 52; it goes back to 58 near the end.
            this.cineFov = 52f;
            string[] models = new string[]
            {
                "WK_Heavy_Infantry_A_blue",
                "WK_Light_Infantry_B_blue",
                "WK_Mage_A_blue",
                "WK_Priest_B_white",
                "WK_Light_Infantry_A_blue",
                "WK_Spearman_A_blue"
            };
            UnityEngine.Vector3 spot = new UnityEngine.Vector3(0f, 0f, 17.2f);
            UnityEngine.Vector3 start = new UnityEngine.Vector3(0f, 0f, 4.8f);
            // heroIndex % 6 keeps any hero index inside the model list.
            GameObject vol = this.HallActor(this.hallRoot.transform, "Volunteer", models[heroIndex % models.Length], start, 0f, 1.85f);
            // If HallActor returns null, vt stays null and every movement step below skips the
            // actor.
            this.nergalVol = vol;
            Transform vt = (vol != null) ? vol.transform : null;
            FoeModel vfm = null;
            // The model is looked up under the same name passed to HallActor. If it is missing,
            // the walk toggles are skipped.
            this.hallModels.TryGetValue("Volunteer", out vfm);
            if (vfm != null)
            {
                vfm.SetWalking(true);
            }
            // Over 4.2 s the volunteer walks from z = 4.8 to z = 17.2 on a smoothstep curve, while
            // the camera tracks from the left side.
            yield return this.NergalFor(4.2f, delegate(float t)
            {
                float e = Mathf.SmoothStep(0f, 1f, t);
                if (vt != null)
                {
                    vt.localPosition = UnityEngine.Vector3.Lerp(start, spot, e);
                }
                this.hallHoldPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(-3.4f, 2.5f, 3f), new UnityEngine.Vector3(-3.2f, 2.3f, 11f), e);
                this.hallHoldLook = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0f, 1.6f, 9f), new UnityEngine.Vector3(0f, 2.6f, 21f), e);
            });
            if (vfm != null)
            {
                vfm.SetWalking(false);
            }
            if (this.nergalFm != null)
            {
                this.nergalFm.Attack();
            }
            Sfx.Play("mroar", 0.9f, 0.55f);
            // cineShake is 0.03 during the roar, 0.05 after the bite and 0 once the aftermath
            // ends.
            this.cineShake = 0.03f;
            yield return this.NergalFor(1.5f, delegate(float t)
            {
                this.hallHoldPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(-3.2f, 2.3f, 11f), new UnityEngine.Vector3(2.4f, 2.4f, 13.5f), t);
                this.hallHoldLook = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0f, 2.6f, 21f), new UnityEngine.Vector3(0f, 2.8f, 22f), t);
            });
            if (this.nergalFm != null)
            {
                this.nergalFm.Attack();
            }
            Sfx.Play("mroar", 1f, 0.7f);
            Sfx.Play("whoosh", 0.7f, 0.6f);
            yield return this.NergalFor(1.5f, delegate(float t)
            {
                float e = Mathf.SmoothStep(0f, 1f, t);
                if (vt != null)
                {
                    // A sine hump adds up to 0.7 of height, peaking at e = 0.5, while the actor
                    // shrinks to half size, tilts back 25° and wobbles ±12° as e grows.
                    vt.localPosition = Vector3.Lerp(spot, this.nergalMouth + new UnityEngine.Vector3(0f, -0.5f, 0.1f), e) + Vector3.up * Mathf.Sin(e * 3.1415927f) * 0.7f;
                    vt.localScale = Vector3.one * Mathf.Lerp(1f, 0.5f, e);
                    vt.localRotation = UnityEngine.Quaternion.Euler(Mathf.Lerp(0f, -25f, e), 0f, Mathf.Sin(t * 30f) * 12f * e);
                }
                if (this.nergalDragon != null)
                {
                    // The dragon lunges back 1.1 units on a quarter sine. Because t is clamped
                    // after × 1.2, the lunge reaches full depth at t ≈ 0.83 and holds there.
                    this.nergalDragon.transform.localPosition = this.nergalDragonBase + new UnityEngine.Vector3(0f, 0f, -1.1f * Mathf.Sin(Mathf.Clamp01(t * 1.2f) * 3.1415927f * 0.5f));
                }
                this.hallHoldPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(2.4f, 2.4f, 13.5f), new UnityEngine.Vector3(1.8f, 3f, 16.5f), t);
                this.hallHoldLook = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(0f, 2.8f, 22f), this.nergalMouth, t);
            });
            Sfx.Play("chop", 1f, 0.6f);
            Sfx.Play("splat", 0.8f, 0.7f);
            if (vol != null)
            {
                // The volunteer is hidden, not destroyed; the object stays referenced in
                // nergalVol.
                vol.SetActive(false);
            }
            this.cineShake = 0.05f;
            // Cheer jumps to 1.6 and NergalTick decays it. Setting nergalCheerOn starts the crowd
            // hopping and cheering.
            this.nergalCheer = 1.6f;
            this.nergalCheerOn = true;
            this.NergalBlood();
            Sfx.Play("deathbig", 0.7f, 0.55f);
            yield return this.NergalFor(2.4f, delegate(float t)
            {
                if (this.nergalDragon != null)
                {
                    // The dragon widens in x and z by up to 12% over three damped half-waves while
                    // it moves back from -1.1 to its base z.
                    float swell = 1f + 0.12f * Mathf.Sin(t * 3.1415927f * 3f) * (1f - t);
                    this.nergalDragon.transform.localScale = new UnityEngine.Vector3(this.nergalDragonScale.x * swell, this.nergalDragonScale.y, this.nergalDragonScale.z * swell);
                    this.nergalDragon.transform.localPosition = this.nergalDragonBase + new UnityEngine.Vector3(0f, 0f, Mathf.Lerp(-1.1f, 0f, t));
                }
                this.hallHoldPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(1.8f, 3f, 16.5f), new UnityEngine.Vector3(-6f, 2.4f, 12f), t);
                this.hallHoldLook = UnityEngine.Vector3.Lerp(this.nergalMouth, new UnityEngine.Vector3(-9f, 1.8f, 9f), t);
                // The grunts are drawn each frame with a 6% chance after t = 0.3, so how often
                // they sound depends on the frame rate.
                if (t > 0.3f && UnityEngine.Random.value < 0.06f)
                {
                    Sfx.Play("hgrunt", 0.5f, UnityEngine.Random.Range(0.8f, 1.3f));
                }
            });
            this.cineShake = 0f;
            this.nergalCheer = 1.2f;
            yield return this.NergalFor(1.2f, delegate(float t)
            {
                this.hallHoldLook = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(-9f, 1.8f, 9f), new UnityEngine.Vector3(0f, 3f, 22f), t);
                this.hallHoldPos = UnityEngine.Vector3.Lerp(new UnityEngine.Vector3(-6f, 2.4f, 12f), new UnityEngine.Vector3(0f, 2.7f, 11f), t);
            });
            // Snaps back to the same resting framing that NergalEstablish ends on.
            this.hallHoldPos = new UnityEngine.Vector3(0f, 2.7f, 11f);
            this.hallHoldLook = new UnityEngine.Vector3(0f, 4.4f, 25.5f);
            this.cineFov = 58f;
            // This empty 0.8 s stage only holds the shot before nergalBusy is released; it can
            // still be skipped.
            yield return this.NergalFor(0.8f, delegate(float t)
            {
            });
            this.nergalBusy = false;
            yield break;
        }

        /// <summary>
        /// Works only while the current map's id is 70. Off that map, nextOmenStep is reset to -1,
        /// so the next visit schedules a fresh omen. The first tick on the map sets the first omen
        /// 25 to 44 steps ahead, since Range with int arguments excludes the maximum. Each omen
        /// then schedules the next one 35 to 69 steps later.
        /// </summary>
        private void OmenTick()
        {
            if (this.map == null || this.map.id != 70)
            {
                this.nextOmenStep = -1;
                return;
            }
            if (this.nextOmenStep < 0)
            {
                this.nextOmenStep = this.steps + UnityEngine.Random.Range(25, 45);
                return;
            }
            if (this.steps < this.nextOmenStep)
            {
                return;
            }
            this.nextOmenStep = this.steps + UnityEngine.Random.Range(35, 70);
            // After the "shadow" beat has been seen, 60% of omens come from the shadow pool.
            bool shadow = this.beatsSeen.Contains("shadow") && UnityEngine.Random.value < 0.6f;
            string[] pool = shadow ? Game.OmensShadow : Game.OmensRoad;
            int tries = 0;
            int pick;
            do
            {
                // Shadow picks are offset by 100 so lastOmen can tell the pools apart, and pick %
                // 100 recovers the index. This requires each pool to have fewer than 100 entries.
                // The loop draws up to six times to avoid repeating the last omen; a one-entry
                // pool repeats.
                pick = UnityEngine.Random.Range(0, pool.Length) + (shadow ? 100 : 0);
                if (pick != this.lastOmen)
                {
                    break;
                }
                tries++;
            }
            while (tries < 6);
            this.lastOmen = pick;
            this.Say(pool[pick % 100]);
        }

        /// <summary>
        /// Loads the attack order once. atkRank[i] is hero i's position in the order. The saved
        /// string lists hero indices first to last. Invalid, out-of-range and duplicate entries are
        /// dropped, and missing heroes are appended in index order. For example, with count 4 and
        /// "2,0,9,0", order becomes [2,0,1,3], so rank[2] = 0, rank[0] = 1, rank[1] = 2 and rank[3]
        /// = 3. count falls back to 4 without a party and is at least 1.
        /// </summary>
        private void AtkLoad()
        {
            if (this.atkLoaded)
            {
                return;
            }
            this.atkLoaded = true;
            this.atkCustom = (UnityEngine.PlayerPrefs.GetInt("atkCustom", 0) == 1);
            int count = Mathf.Max(1, (this.party != null) ? this.party.Length : 4);
            int[] rank = new int[count];
            for (int i = 0; i < count; i++)
            {
                rank[i] = i;
            }
            string saved = UnityEngine.PlayerPrefs.GetString("atkRank", "");
            if (saved.Length > 0)
            {
                string[] parts = saved.Split(',', StringSplitOptions.None);
                List<int> order = new List<int>();
                foreach (string s in parts)
                {
                    int idx;
                    if (int.TryParse(s, out idx) && idx >= 0 && idx < count && !order.Contains(idx))
                    {
                        order.Add(idx);
                    }
                }
                for (int k = 0; k < count; k++)
                {
                    if (!order.Contains(k))
                    {
                        order.Add(k);
                    }
                }
                for (int l = 0; l < count; l++)
                {
                    rank[order[l]] = l;
                }
            }
            this.atkRank = rank;
        }

        /// <summary>
        /// Inverts atkRank back into a first-to-last list of hero indices. This needs atkRank to be
        /// a permutation of 0..n-1, which AtkLoad and AtkSwap both keep. For example, rank
        /// [1,2,0,3] saves as "2,0,1,3".
        /// </summary>
        private void AtkSave()
        {
            int[] order = new int[this.atkRank.Length];
            for (int i = 0; i < this.atkRank.Length; i++)
            {
                order[this.atkRank[i]] = i;
            }
            UnityEngine.PlayerPrefs.SetString("atkRank", string.Join<int>(",", order));
            UnityEngine.PlayerPrefs.SetInt("atkCustom", this.atkCustom ? 1 : 0);
        }

        /// <summary>
        /// With the custom order on, ranked heroes come first by rank, then the others by index.
        /// Otherwise the order is Dexterity, highest first. AtkLoad runs first so atkRank exists.
        /// </summary>
        private void SortActors(List<int> list)
        {
            AtkLoad();
            list.Sort(delegate(int a, int b)
            {
                if (this.atkCustom)
                {
                    // Summoned heroes, and heroes past the saved ranks, use 1000 plus
                    // their index as their rank.
                    int rankA = (a < this.atkRank.Length && !this.party[a].summoned) ? this.atkRank[a] : (1000 + a);
                    int rankB = (b < this.atkRank.Length && !this.party[b].summoned) ? this.atkRank[b] : (1000 + b);
                    if (rankA != rankB)
                    {
                        return rankA.CompareTo(rankB);
                    }
                }
                // Comparing b to a gives descending Dexterity. The index tie-break keeps the
                // result deterministic, because List.Sort is not stable.
                int byDex = this.party[b].dex.CompareTo(this.party[a].dex);
                if (byDex == 0)
                {
                    return a.CompareTo(b);
                }
                return byDex;
            });
        }

        /// <summary>
        /// Immediate-mode GUI, redrawn on every GUI pass. Changing the toggle saves at once. The
        /// rows list heroes by rank, found by scanning for the hero holding each position. With the
        /// custom order off, the list is re-sorted by Dexterity to preview the automatic order, and
        /// GUI.enabled greys out the Up and Down buttons.
        /// </summary>
        private void DrawOrderOptions(float x, float top, float w)
        {
            AtkLoad();
            bool val = Tog(new UnityEngine.Rect(x, top, w, 28f), atkCustom, "Set the attack order myself");
            if (val != atkCustom) { atkCustom = val; AtkSave(); }
            UnityEngine.GUIStyle st = new UnityEngine.GUIStyle(small);
            st.fontSize = 13; st.wordWrap = true;
            UnityEngine.GUI.Label(new UnityEngine.Rect(x + 26, top + 30, w - 26, 40), atkCustom
                ? "Your heroes act in the order below, first to last, every round."
                : "Off: heroes act by Dexterity, the quickest first (the manual's rule).", st);
            // Using the smaller of the two lengths keeps both arrays in range when the party size
            // differs from the saved rank count.
            int n = Mathf.Min(party.Length, atkRank.Length);
            List<int> show = new List<int>();
            for (int o = 0; o < n; o++) for (int i = 0; i < n; i++) if (atkRank[i] == o) show.Add(i);
            if (!atkCustom)
            {
                show.Sort(delegate(int a, int b) { int c = party[b].dex.CompareTo(party[a].dex); return c != 0 ? c : a.CompareTo(b); });
            }
            UnityEngine.GUI.enabled = atkCustom;
            for (int k = 0; k < show.Count; k++)
            {
                Hero h = party[show[k]];
                // Rows start 76 px below top and are 40 px apart.
                float ry = top + 76 + k * 40;
                UnityEngine.GUI.color = h.color;
                UnityEngine.GUI.Label(new UnityEngine.Rect(x, ry, 28, 30), (k + 1) + ".", small);
                UnityEngine.GUI.Label(new UnityEngine.Rect(x + 30, ry, w - 190, 30), h.name + "   (Dex " + h.dex + ")", small);
                UnityEngine.GUI.color = UnityEngine.Color.white;
                // Up and Down swap the clicked hero's rank with the hero in the row above or
                // below.
                if (k > 0 && UnityEngine.GUI.Button(new UnityEngine.Rect(x + w - 150, ry - 2, 70, 30), "Up", small)) AtkSwap(show[k], show[k - 1]);
                if (k < show.Count - 1 && UnityEngine.GUI.Button(new UnityEngine.Rect(x + w - 74, ry - 2, 74, 30), "Down", small)) AtkSwap(show[k], show[k + 1]);
            }
            UnityEngine.GUI.enabled = true;
        }

        /// <summary>
        /// Swapping two entries keeps atkRank a permutation, so AtkSave can still invert it.
        /// </summary>
        private void AtkSwap(int a, int b)
        {
            int tmp = this.atkRank[a];
            this.atkRank[a] = this.atkRank[b];
            this.atkRank[b] = tmp;
            this.AtkSave();
        }

        /// <summary>
        /// Text that is null, empty or already contains a blank line is returned unchanged.
        /// Otherwise line breaks become spaces, SentenceEnd splits the text into sentences, and
        /// sentences are regrouped into paragraphs joined by blank lines. A single sentence is
        /// never split, even past 230 characters.
        /// </summary>
        internal static string FormatParagraph(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Contains("\n\n"))
            {
                return text;
            }
            string flat = text.Replace("\r", "").Replace("\n", " ").Trim();
            string[] sentences = Game.SentenceEnd.Split(flat);
            List<string> paragraphs = new List<string>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (string part in sentences)
            {
                string sentence = part.Trim();
                if (sentence.Length != 0)
                {
                    // For example, a 100-character narration paragraph followed by a sentence
                    // opening with a quote mark starts a new paragraph, because 100 ≥ 90 and the
                    // quoting differs.
                    bool startsQuote = sentence[0] == '"' || sentence[0] == '“';
                    // A new paragraph starts at 230 characters, or earlier when quoting changes
                    // against the paragraph's first sentence and the buffer has reached
                    // 90 characters.
                    if (sb.Length > 0 && (sb.Length >= 230 || (startsQuote != quoted && sb.Length >= 90)))
                    {
                        paragraphs.Add(sb.ToString());
                        sb.Length = 0;
                    }
                    if (sb.Length == 0)
                    {
                        quoted = startsQuote;
                    }
                    else
                    {
                        sb.Append(' ');
                    }
                    sb.Append(sentence);
                }
            }
            if (sb.Length > 0)
            {
                paragraphs.Add(sb.ToString());
            }
            return string.Join("\n\n", paragraphs);
        }

        /// <summary>
        /// The setting is stored in PlayerPrefs, so it lasts across runs; the setter saves
        /// immediately.
        /// </summary>
        public static bool Permadeath
        {
            get { return UnityEngine.PlayerPrefs.GetInt("dw_permadeath", 0) == 1; }
            set { UnityEngine.PlayerPrefs.SetInt("dw_permadeath", value ? 1 : 0); UnityEngine.PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Skipped on the title screen or without a party, and summoned heroes are ignored. With
        /// permadeath off, every permaDead mark is cleared. With it on, a hero found not Alive is
        /// marked once and announced once. A marked hero seen Alive again has health and stun
        /// forced to 0 and gets a warning.
        /// </summary>
        private void PermadeathTick()
        {
            if (this.party == null || this.state == Game.State.Title)
            {
                return;
            }
            bool permadeath = Game.Permadeath;
            foreach (Game.Hero hero in this.party)
            {
                if (hero != null && !hero.summoned)
                {
                    if (!permadeath)
                    {
                        hero.permaDead = false;
                    }
                    else if (!hero.Alive)
                    {
                        if (!hero.permaDead)
                        {
                            hero.permaDead = true;
                            this.Say(hero.name + " has fallen for good.");
                        }
                    }
                    else if (hero.permaDead)
                    {
                        hero.health = 0;
                        hero.stun = 0;
                        this.Say(hero.name + " is beyond help: permadeath is on.");
                    }
                }
            }
        }

        /// <summary>
        /// Summoned heroes do not count, and a party with no non-summoned hero returns false.
        /// </summary>
        private bool AnyHeroLives()
        {
            foreach (Game.Hero hero in this.party)
            {
                if (hero != null && !hero.summoned && hero.Alive)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops the script, clears the foes and actors, and resets busy and autoFight.
        /// Time.timeScale goes back to 1 so nothing stays slowed or sped up. Switching to Title
        /// also stops PermadeathTick.
        /// </summary>
        private void EndRun()
        {
            this.AbortScript();
            this.foes.Clear();
            this.ClearActors();
            this.busy = false;
            Time.timeScale = 1f;
            this.autoFight = false;
            this.state = Game.State.Title;
            this.Say("Every hero has fallen. The run is over.");
        }

        /// <summary>
        /// Reads the tuning file once into the static pitTune. A line counts only if it splits into
        /// exactly two tokens on spaces, tabs or '=', with the second an invariant-culture float,
        /// such as "fog=0.4" or "fog 0.4". Later duplicates overwrite earlier ones. Any exception
        /// is swallowed and the dictionary stays as filled so far, with no retry. A missing key
        /// returns def.
        /// </summary>
        private static float Tune(string key, float def)
        {
            if (pitTune == null)
            {
                pitTune = new Dictionary<string, float>();
                try
                {
                    string path = "E:/Unity/DragonWars/Tour/pit_tune.txt";
                    if (System.IO.File.Exists(path))
                    {
                        foreach (string line in System.IO.File.ReadAllLines(path))
                        {
                            string[] parts = line.Split(new char[]
                            {
                                ' ',
                                '\t',
                                '='
                            }, StringSplitOptions.RemoveEmptyEntries);
                            float value;
                            if (parts.Length == 2 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                            {
                                pitTune[parts[0]] = value;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            float result;
            if (!pitTune.TryGetValue(key, out result))
            {
                return def;
            }
            return result;
        }

        /// <summary>
        /// A clamped smoothstep of x between a and b. With a &gt; b it gives a falling edge: for
        /// example, Sm(15.4, 14, 14.7) = 0.5. Sm(0.55, 0.95, 0.75) is also 0.5.
        /// </summary>
        private static float Sm(float a, float b, float x)
        {
            float s = Mathf.Clamp01((x - a) / (b - a));
            return s * s * (3f - 2f * s);
        }

        /// <summary>
        /// Past z = -33, each 1.1 units of z is one step 0.26 lower. Each step's drop happens only
        /// between 55% and 95% of its length, so it is flat otherwise. For example, z = -35.2 gives
        /// step 2 with a fraction of 0, so the height is -0.52.
        /// </summary>
        private static float PitStairH(float z)
        {
            float step = Mathf.Max(0f, -z - 33f) / 1.1f;
            float whole = Mathf.Floor(step);
            return -0.26f * (whole + Game.Sm(0.55f, 0.95f, step - whole));
        }

        /// <summary>
        /// Rises from z = -28.3 in 0.75-unit steps of 0.26 each and is capped after 20 steps at 5.2
        /// (20 × 0.26). For example, z = -26.05 gives step 3 and a height of 0.78.
        /// </summary>
        private static float PitLedgeH(float z)
        {
            float step = (z + 28.3f) / 0.75f;
            if (step <= 0f)
            {
                return 0f;
            }
            if (step >= 20f)
            {
                return 5.2f;
            }
            float whole = Mathf.Floor(step);
            return 0.26f * (whole + Game.Sm(0.55f, 0.95f, step - whole));
        }

        private static float PitH(float x, float z)
        {
            float r = Mathf.Sqrt(x * x + z * z);
            // Three 0.6-high terraces rise toward the centre between radii 15.4→14, 12.4→11 and
            // 9.8→8.6. This gives 0 beyond r = 15.4 and 1.8 inside r = 8.6.
            float h = 0.6f * Game.Sm(15.4f, 14f, r) + 0.6f * Game.Sm(12.4f, 11f, r) + 0.6f * Game.Sm(9.8f, 8.6f, r);
            // The stair corridor replaces the terrace height, while the ledge strip takes the
            // higher of the two values.
            if (z < -33f && Mathf.Abs(x) < 6f)
            {
                h = Game.PitStairH(z);
            }
            if (Mathf.Abs(x) < 3f && z > -28.3f && z < -8.6f)
            {
                h = Mathf.Max(h, Game.PitLedgeH(z));
            }
            return h;
        }

        /// <summary>
        /// Flat inside r = 36. The terrain rises by 12 to 21 toward r = 56, from two Perlin noise
        /// layers weighted 0.7 and 0.3, then by another 7 toward r = 95. A slight noise ramp starts
        /// between r = 33 and r = 40.
        /// </summary>
        private static float PitTerrain(float x, float z)
        {
            float r = Mathf.Sqrt(x * x + z * z);
            float noise = Mathf.PerlinNoise(x * 0.06f + 31f, z * 0.06f + 17f) * 0.7f + Mathf.PerlinNoise(x * 0.2f, z * 0.2f) * 0.3f;
            float h = Game.Sm(36f, 56f, r) * (12f + noise * 9f) + Game.Sm(56f, 95f, r) * 7f + noise * 1.5f * Game.Sm(33f, 40f, r);
            if (z < -30f)
            {
                // Beyond z = -30 the ground is pulled toward the stair height minus 0.5. The pull
                // is full within |x| < 3.8 and absent past |x| = 7.5, so the terrain sits just
                // under the stairs. Between z = -33 and z = -30 that target is -0.5.
                float blend = Game.Sm(3.8f, 7.5f, Mathf.Abs(x));
                h = Mathf.Lerp(((z > -33f) ? 0f : Game.PitStairH(z)) - 0.5f, h, blend);
            }
            return h;
        }

        /// <summary>
        /// Creates a child object that keeps an identity local transform, because SetParent is
        /// called with false. It assigns the shared mesh and material rather than instance copies.
        /// </summary>
        private static UnityEngine.GameObject PitObj(string name, UnityEngine.Transform parent, UnityEngine.Mesh m, UnityEngine.Material mat)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = m;
            go.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        private static UnityEngine.Mesh PitMesh(List<UnityEngine.Vector3> v, List<UnityEngine.Vector2> uv, List<int> t)
        {
            UnityEngine.Mesh mesh = new UnityEngine.Mesh();
            // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit indices
            // before the vertices are set.
            mesh.indexFormat = ((v.Count > 65000) ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16);
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            // Normals and bounds are recalculated after the single submesh's triangles are
            // assigned, since both depend on them.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
