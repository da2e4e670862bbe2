/*
 * Plays a scripted battle cutscene inside the hall, one numbered beat at a time. GemTick runs each
 * frame on unscaled time. It picks the beat, restarts that beat's clock when the beat changes, and
 * moves the soldiers. A switch then sets the queen's target pose, the camera hold position, look
 * point, field of view and shake, and the effects for the current beat. The fields gemBeatT0,
 * gemStep and gemShot are shared across frames, and each beat advances gemStep only upward, so its
 * one-time actions fire exactly once. Beat 6 ends by raising gemFinish, which the next tick
 * consumes. GemRestore drops the scene references and flags so that a later run starts over.
 */
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Compares squared horizontal (x, z) distance against r, so r is already squared: 400 is a
        /// radius of 20 units and 20 is a radius of about 4.5. For example, a point at (10, 0, 10)
        /// from a camera gives 200, which counts as near in the plain case but not in the other.
        /// Only the plain case also tests the sorcerer's spot, at a squared radius of 600.
        /// </summary>
        bool GemAtCamera(Vector3 p, bool plain) { float r = plain ? 400f : 20f; foreach (Vector3 cam in GemCams) { float dx = p.x - cam.x, dz = p.z - cam.z; if (dx * dx + dz * dz < r) return true; } if (plain) { float a = p.x - GemNamtarAt.x, b = p.z - GemNamtarAt.z; if (a * a + b * b < 600f) return true; } return false; }
        /// <summary>
        /// Converts the hall-local point to world space through the hall root before spawning the
        /// effect. The sound plays on about 40% of calls, which keeps rapid bursts from stacking
        /// up, and the same local point goes on to GemFling.
        /// </summary>
        void GemFire(Vector3 local) { Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", hallRoot.transform.TransformPoint(local), cam, 7f, 4f); if (UnityEngine.Random.value < 0.4f) Sfx.Play("fire", 0.7f, UnityEngine.Random.Range(0.5f, 0.8f)); GemFling(local, 16f); }

        // Drives the queen's battle one beat at a time: arrival, the army's rout, the beam duel,
        // the sorcerer's burning, her take-off and the epilogue in which he is drawn into the portal.
        void GemTick()
        {
            // Unscaled time keeps the scene moving whatever Time.timeScale is set to.
            float dt = Time.unscaledDeltaTime;
            float now = Time.unscaledTime;
            // gemFinish is raised at the end of beat 6, and this branch consumes it on the
            // following tick, returning before any beat work.
            if (gemFinish)
            {
                gemFinish = false;
                if (scriptFinishing) FinishScript();
                // The closing pose and line run only on the final battle map, on that exact tile,
                // while exploring.
                if (map != null && map.id == FinalBattleMapId && gx == 23 && gy == 29 && state == State.Explore)
                {
                    Pose(23, 28, 2);
                    Say("The plain lies empty and smoking, and where Namtar burned there is only a scorched ring: the husk is gone, drawn up into the dark. Is he dead? Ahead, to the south, the portal still burns. Go through it and be sure.");
                }
                return;
            }
            // The epilogue forces beat 6. Otherwise the beat never steps back: if the stored beat
            // is 3 and GemBeatNow returns 2, beat stays 3.
            int beat = gemEpilogue ? 6 : Mathf.Max(GemBeatNow(), gemBeat);
            // A new beat restarts its clock and clears the step and shot counters, so that beat's
            // one-time gates start from zero.
            if (beat != gemBeat) { gemBeat = beat; gemBeatT0 = now; gemStep = 0; gemShot = 0; }
            float t = now - gemBeatT0;
            Transform root = hallRoot != null ? hallRoot.transform : null;
            // Without the hall root nothing below can place objects, so the frame ends here.
            if (root == null) return;
            // fadeOut is rebuilt from zero each frame, and beats set it only inside their fade
            // windows.
            fadeOut = 0f;
            // The queen's feet are measured a few frames in, once her pose has settled.
            if (gemMeasure < 3 && gemQueen != null)
            {
                // Counts frames and returns until the third frame, when the queen's pose has had
                // time to settle.
                if (++gemMeasure < 3) return;
                GemFindHead();
                // The drop from her pivot to her lowest vertex, less 0.15, is stored. Adding it to
                // the landing point later puts her pivot that far up, with her feet ending just
                // below the landing height. For example, a pivot at 5 with a lowest vertex at 4
                // gives 0.85.
                gemGroundLift = gemQueen.transform.position.y - FoeActor.LowestVertexY(gemQueen, gemQueen.transform.position.y, false) - 0.15f;
                GemAnim(gcFly, true, -1f, 1f);
                gemQueen.SetActive(false);
                // She is hidden again until beat 1 shows her. Resetting the beat clock makes beat
                // 1's timings count from here rather than from the measuring frames.
                gemBeatT0 = now; t = 0f;
            }
            // Lightning flashes at random gaps of 1.4 to 4 s, and the flashes are dimmer from beat
            // 3 on.
            if (now > gemNextFlash)
            {
                gemNextFlash = now + UnityEngine.Random.Range(1.4f, 4f);
                gemLightning.intensity = beat >= 3 ? 1.2f : 2.6f;
                Sfx.Play("whoosh", 0.35f, 0.4f);
            }
            // Decays at 14 per second, so a 2.6 flash dies out in about 0.19 s.
            gemLightning.intensity = Mathf.MoveTowards(gemLightning.intensity, 0f, dt * 14f);
            // rout stays at -1 until the rout clock starts, which happens 2.5 s into beat 2, or at
            // once if beat 3 or 4 is reached first.
            float rout = gemRoutT0 > 0f ? now - gemRoutT0 : -1f;
            foreach (GemSoldier s in gemArmy)
            {
                // Hidden soldiers are never re-enabled here, so once a soldier is hidden it stays
                // out of the rest of the scene.
                if (s.t == null || !s.t.gameObject.activeSelf) continue;
                // && binds before ||, so from beat 3 every soldier that was never flung is hidden,
                // and a flung one is hidden only after it has landed near a camera. The near test
                // uses the plain radius when the soldier has no animator.
                if (beat >= 3 && (!s.flying || s.down && GemAtCamera(s.t.localPosition, s.fm == null))) { s.t.gameObject.SetActive(false); continue; }
                if (s.down)
                {
                    if (s.settle > 0 && s.fm != null)
                    {
                        // settle starts at 40. The decrement applies only to the first comparison,
                        // and the others read the already-lowered value. The snaps therefore
                        // happen 3, 15 and 40 frames after landing, each one moving the lowest
                        // vertex to 0.02 above the hall root.
                        if (--s.settle == 37 || s.settle == 25 || s.settle == 0)
                        {
                            float low = FoeActor.LowestVertexY(s.t.gameObject, s.t.position.y, true);
                            float lift = root.position.y + 0.02f - low;
                            s.t.position += Vector3.up * lift;
                            // A final snap that still needs more than 0.05 is logged, since the
                            // body had not come to rest by then.
                            if (s.settle == 0 && Mathf.Abs(lift) > 0.05f) Debug.Log("GEM-SETTLE late " + s.t.name + " lift " + lift.ToString("0.00"));
                        }
                    }
                }
                else if (s.flying)
                {
                    // Gravity of 26 units/s² pulls flung soldiers into an arc.
                    s.vel += Vector3.down * 26f * dt;
                    Vector3 np = s.t.localPosition + s.vel * dt;
                    // A soldier lands only while falling below 0.5, so one launched upward from
                    // low height is not caught on its way up.
                    if (np.y < 0.5f && s.vel.y < 0f)
                    {
                        s.down = true; s.settle = 40;
                        float yaw = UnityEngine.Random.Range(0f, 360f);
                        if (s.fm != null)
                        {
                            // With a death clip, the soldier stands upright and is seeked to 98%
                            // of that clip so it appears already dead. Without one, it is tipped
                            // onto its back and its animator is stopped. A soldier with no
                            // animator is laid at 90°.
                            if (s.fm.HasDeathClip) { s.t.localRotation = Quaternion.Euler(0f, yaw, 0f); np.y = 0f; s.fm.Die(); s.fm.Seek(s.fm.DeathLength * 0.98f); }
                            else { s.t.localRotation = Quaternion.Euler(-88f, yaw, 0f); np.y = 0.3f; s.fm.enabled = false; }
                        }
                        else { s.t.localRotation = Quaternion.Euler(90f, yaw, 0f); np.y = 0.28f; }
                        // Writes the landing position with the height chosen above for the pose.
                        s.t.localPosition = np;
                    }
                    else { s.t.localPosition = np; s.t.Rotate(s.spin * dt, 0f, s.spin * 0.5f * dt); }
                }
                else if (rout >= 0f)
                {
                    if (!s.running)
                    {
                        // Each soldier waits its own delay after the rout begins, which staggers
                        // the flight.
                        if (rout < s.delay) continue;
                        s.running = true;
                        // Runs away toward the side the soldier stands on, with a small random z
                        // bias that is mostly backward. For example, a soldier at x = -3 with a z
                        // of -0.2 gets a direction of about (-0.98, 0, -0.2).
                        Vector3 dir = new Vector3(s.t.localPosition.x >= 0f ? 1f : -1f, 0f, UnityEngine.Random.Range(-0.6f, 0.2f)).normalized;
                        s.vel = dir * UnityEngine.Random.Range(10f, 15f);
                        s.t.localRotation = Quaternion.LookRotation(dir);
                        if (s.fm != null) s.fm.SetWalking(true);
                    }
                    // Runners keep their speed with no stop. From beat 3 they are hidden because
                    // they were never flung.
                    s.t.localPosition += s.vel * dt;
                }
            }
            // Her landing pose target, raised by the measured foot offset.
            Vector3 land = GemLandAt + Vector3.up * gemGroundLift;
            // The beam aims one unit above the sorcerer's spot.
            Vector3 target = GemNamtarAt + new Vector3(0f, 1f, 0f);
            // The mouth fire stays off unless beat 2's strafing run raises it.
            float mouthRate = 0f;
            switch (beat)
            {
                case 1:
                    // The portal opens 0.8 s in, but only before the mounted view has been set up.
                    if (gemPortal != null && !gemPortal.activeSelf && t > 0.8f && !gemMounted) { gemPortal.SetActive(true); gemLightning.intensity = 9f; Sfx.Play("mroar", 0.6f, 0.3f); }
                    // She appears at 2.2 s, high and far ahead, facing back toward the camera.
                    if (gemQueen != null && t > 2.2f && !gemQueen.activeSelf)
                    {
                        gemQueen.SetActive(true); GemAnim(gcFly, true, -1f, 1f);
                        gemQueenPos = new Vector3(0f, 150f, 60f); gemQueenYaw = 180f; gemQueenPitch = 35f;
                        Sfx.Play("mroar", 1f, 0.3f); Sfx.Play("mgrowl", 1f, 0.4f); Sfx.Play("deathbig", 0.6f, 0.5f);
                    }
                    if (t < 8.2f)
                    {
                        if (t > 2.2f)
                        {
                            // Her approach descends over 5 eased seconds. After 7.2 s an extra
                            // offset climbs 5 units/s and pulls back 34 units/s, so she sweeps
                            // past the camera.
                            float k = Ease(Mathf.Clamp01((t - 2.2f) / 5f));
                            GemFly(Vector3.Lerp(new Vector3(0f, 150f, 60f), new Vector3(0f, 17f, -30f), k) + (t > 7.2f ? new Vector3(0f, (t - 7.2f) * 5f, -(t - 7.2f) * 34f) : Vector3.zero), dt, 38f);
                        }
                        // A low ground camera at z -40 tracks her.
                        hallHoldPos = new Vector3(0f, 2.2f, -40f); hallHoldLook = gemQueenPos + Vector3.up * 2f;
                        cineFov = 68f; cineShake = t > 6.8f ? 0.05f : 0f;
                    }
                    else
                    {
                        // At 8.2 s the scene switches once to a view riding above and behind her,
                        // and the portal closes.
                        if (!gemMounted)
                        {
                            gemMounted = true;
                            gemQueenPos = new Vector3(0f, 78f, -70f); gemQueenYaw = 0f; gemQueenPitch = 0f;
                            if (gemPortal != null) gemPortal.SetActive(false);
                            GemCut(gemQueenPos + new Vector3(0f, 9f, -15f), gemQueenPos + new Vector3(0f, -6f, 50f), BaseFov);
                        }
                        // Her target moves forward 8 units per second.
                        GemFly(gemQueenPos + new Vector3(0f, 0f, 8f * dt), dt, 10f);
                        hallHoldPos = gemQueenPos + new Vector3(0f, 9f, -15f); hallHoldLook = gemQueenPos + new Vector3(0f, -6f, 50f);
                        cineFov = BaseFov; cineShake = 0.012f;
                    }
                    // A triangular fade peaks at full black at 8.2 s to hide the cut. For example,
                    // t = 7.95 gives 0.5.
                    if (t > 7.7f && t < 8.7f) fadeOut = 1f - Mathf.Abs(t - 8.2f) / 0.5f;
                    break;
                case 2:
                    // Beat 2 can be entered without beat 1, so it repeats the mounted setup
                    // itself.
                    if (!gemMounted)
                    {
                        gemMounted = true;
                        gemQueenPos = new Vector3(0f, 70f, -40f); gemQueenYaw = 0f; gemQueenPitch = 0f;
                        gemPortal?.SetActive(false);
                        if (gemQueen != null) gemQueen.SetActive(true);
                        GemAnim(gcFly, true, -1f, 1f);
                    }
                    // The strafing run starts from wherever she is when the beat begins.
                    if (gemStep == 0) { gemStep = 1; gemLegStart = gemQueenPos; }
                    // The army starts to run 2.5 s into the strafing run.
                    if (gemRoutT0 <= 0f && t > 2.5f) gemRoutT0 = now;
                    if (t < 8f)
                    {
                        float u = t / 8f;
                        // Over 8 s she advances 62 units in z. The u * 1.5 term makes her descent
                        // to height 34 finish by about 5.3 s. For example, at t = 4, u is 0.5 and
                        // the descent input is 0.75.
                        GemFly(new Vector3(0f, Mathf.Lerp(gemLegStart.y, 34f, Ease(Mathf.Min(1f, u * 1.5f))), Mathf.Lerp(gemLegStart.z, gemLegStart.z + 62f, u)), dt, 14f);
                        mouthRate = 180f;
                        // Fire bursts land every 0.1 s, scattered ±34 in x and 22 to 62 units
                        // ahead of her.
                        if (now > gemNextBurst)
                        {
                            gemNextBurst = now + 0.1f;
                            GemFire(new Vector3(UnityEngine.Random.Range(-34f, 34f), 0.5f, gemQueenPos.z + UnityEngine.Random.Range(22f, 62f)));
                            cineShake = 0.02f;
                        }
                        hallHoldPos = gemQueenPos + new Vector3(5f, 10f, -16f); hallHoldLook = gemQueenPos + new Vector3(0f, -8f, 40f);
                        cineFov = 76f;
                        // Tracked every frame, so the landing lerp starts from her last strafing
                        // position.
                        gemLandStart = gemQueenPos;
                    }
                    else
                    {
                        if (gemStep < 2)
                        {
                            gemStep = 2;
                            // Falls back to the hover clip when there is no landing clip.
                            GemAnim(gcLand != null ? gcLand : gcHover, false, -1f, 1f);
                            GemFling(GemLandAt, 15f); GemFling(new Vector3(0f, 0f, 60f), 12f);
                            Sfx.Play("whoosh", 0.8f, 0.4f);
                        }
                        // The landing eases over 4.5 s from her last strafing spot to the landing
                        // point.
                        float v = Ease(Mathf.Clamp01((t - 8f) / 4.5f));
                        gemQueenPos = Vector3.Lerp(gemLandStart, land, v);
                        gemQueenYaw = Mathf.LerpAngle(gemQueenYaw, 0f, dt * 4f);
                        gemQueenPitch = Mathf.Lerp(gemQueenPitch, 0f, dt * 4f);
                        // At 12.5 s she switches to the angry loop with a shake and a roar.
                        if (t > 12.5f && gemStep < 3) { gemStep = 3; GemAnim(gcAngry, true, -1f, 1f); cineShake = 0.06f; Sfx.Play("deathbig", 0.7f, 0.4f); }
                        hallHoldPos = Vector3.Lerp(gemLandStart + new Vector3(5f, 10f, -16f), new Vector3(-30f, 5f, 36f), v);
                        hallHoldLook = Vector3.Lerp(gemLandStart + new Vector3(0f, -8f, 40f), new Vector3(0f, 5f, 58f), v);
                        cineFov = Mathf.Lerp(76f, 56f, v);
                    }
                    break;
                case 3:
                    {
                        // Starts the rout here if beat 2 was skipped.
                        if (gemRoutT0 <= 0f) gemRoutT0 = now;
                        if (gemStep == 0)
                        {
                            gemStep = 1;
                            if (gemQueen != null) gemQueen.SetActive(true);
                            gemPortal?.SetActive(false);
                            GemAnim(gcAngry, true, -1f, 1f);
                            GemFling(GemLandAt, 15f); GemFling(new Vector3(0f, 0f, 60f), 12f);
                        }
                        gemQueenPos = land; gemQueenYaw = 0f; gemQueenPitch = 0f;
                        if (t > 0.5f && gemStep < 2) { gemStep = 2; Sfx.Play("mroar", 1f, 0.28f); Sfx.Play("mgrowl", 1f, 0.35f); }
                        // The sorcerer's retort fires once at 1.6 s. gemRetortT0 is not cleared on
                        // a beat change, so it never repeats.
                        if (t > 1.6f && gemRetortT0 <= 0f)
                        {
                            gemRetortT0 = now;
                            if (gemNamtarFm != null) gemNamtarFm.Attack();
                            PitAudio("VOICE_Male_B_Haha_Evil_02_mono", 1f, 0.5f, false, true);
                        }
                        if (t > 5.4f && gemStep < 3) { gemStep = 3; GemAnim(gcFire, false, 0.45f, 0.8f); }
                        if (t > 6.4f)
                        {
                            // The beam grows in over 0.5 s. Two sines make it flicker: the inner
                            // width varies ±10% around 0.9 and the outer ±15% around 2.
                            float k = Mathf.Clamp01((t - 6.4f) / 0.5f);
                            Vector3 head = GemHeadAt();
                            PlaceBeam(gemBeam, head, target, 0.9f * k * (0.9f + 0.1f * Mathf.Sin(now * 40f)));
                            PlaceBeam(gemBeamOuter, head, target, 2f * k * (0.85f + 0.15f * Mathf.Sin(now * 23f)));
                            gemNamtarLight.intensity = 2.4f * k;
                            cineShake = 0.03f;
                            if (gemNamtarFire != null) { var em = gemNamtarFire.emission; em.rateOverTime = 110f * k; }
                            if (now > gemNextBurst)
                            {
                                gemNextBurst = now + 0.35f;
                                Sfx.Play("fire", 0.8f, 0.6f);
                                Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire", root.TransformPoint(GemNamtarAt + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0.4f, UnityEngine.Random.Range(-1.5f, 1.5f))), cam, 2.2f, 4f);
                            }
                        }
                        // Four shots are chosen by time: before 1.6 s, before 5.4 s, before 9.5 s
                        // and after. Shots 1 and 3 share the same wide camera.
                        int shot = t < 1.6f ? 1 : t < 5.4f ? 2 : t < 9.5f ? 3 : 4;
                        Vector3 camP = shot == 4 ? new Vector3(10f, 2.2f, 86f) : shot == 2 ? new Vector3(0.9f, 1.45f, 71.8f) : new Vector3(-30f, 5f, 36f);
                        Vector3 look = shot == 4 ? new Vector3(0f, 2.5f, 64f) : shot == 2 ? GemNamtarAt + new Vector3(0f, 1.45f, 0f) : new Vector3(0f, 5f, 58f);
                        float fov = shot == 4 ? 46f : shot == 2 ? 38f : 56f;
                        // The first shot of the beat only records itself, because gemShot is 0, so
                        // entering the beat does not cut. Later changes, such as crossing 1.6 s
                        // into shot 2, do cut.
                        if (shot != gemShot) { if (gemShot != 0) GemCut(camP, look, fov); gemShot = shot; }
                        hallHoldPos = camP; hallHoldLook = look; cineFov = fov;
                        // Lightning is held dim during the close-up.
                        if (shot == 2) gemLightning.intensity = Mathf.Min(gemLightning.intensity, 0.3f);
                        break;
                    }
                case 4:
                    {
                        if (gemRoutT0 <= 0f) gemRoutT0 = now;
                        // The beam thins to nothing over 1.6 s and is then disabled.
                        float fade = 1f - Mathf.Clamp01(t / 1.6f);
                        if (gemBeam != null)
                        {
                            if (fade > 0.01f) { Vector3 head = GemHeadAt(); PlaceBeam(gemBeam, head, target, 0.9f * fade); PlaceBeam(gemBeamOuter, head, target, 2f * fade); }
                            else { gemBeam.SetActive(false); gemBeamOuter.SetActive(false); }
                        }
                        if (gemStep == 0 && t > 1.6f) { gemStep = 1; GemAnim(gcAngry, true, -1f, 1f); }
                        // Over 3.2 s the burn tilts him back up to 70°, squashes him to 70% height
                        // and darkens every material that has a color.
                        gemBurn = Mathf.Clamp01(t / 3.2f);
                        if (gemNamtar != null)
                        {
                            gemNamtar.transform.localRotation = Quaternion.Euler(-70f * Ease(gemBurn), 180f, 0f);
                            gemNamtar.transform.localScale = new Vector3(1f, 1f - 0.3f * gemBurn, 1f);
                            foreach (Material m in gemNamtarMats)
                                if (m != null && m.HasProperty("_Color")) m.color = Color.Lerp(Color.white, new Color(0.04f, 0.035f, 0.035f), gemBurn);
                        }
                        if (gemNamtarFire != null) { var em = gemNamtarFire.emission; em.rateOverTime = Mathf.Lerp(130f, 22f, Mathf.Clamp01((t - 5f) / 5f)); }
                        gemNamtarLight.intensity = Mathf.Lerp(2.4f, 0.8f, Mathf.Clamp01((t - 5f) / 5f));
                        // Between 5.5 and 10 s she turns 180° and backs off 8 units.
                        float turn = Ease(Mathf.Clamp01((t - 5.5f) / 4.5f));
                        gemQueenYaw = Mathf.Lerp(0f, 180f, turn); gemQueenPitch = 0f;
                        gemQueenPos = land + new Vector3(0f, 0f, -8f * turn);
                        // She walks while turning and idles once the turn is done. Before the turn
                        // starts, the angry loop from 1.6 s keeps playing.
                        if (turn > 0f && turn < 1f) GemAnim(gcWalk != null ? gcWalk : gcAngry, true, -1f, 1f);
                        else if (turn >= 1f) GemAnim(gcIdle != null ? gcIdle : gcAngry, true, -1f, 1f);
                        // Before 6.5 s the camera pushes in on the burning sorcerer. After that it
                        // holds a stare shot on the queen's head, zooming from 46 to 24 and
                        // dollying 7 units over 8 to 17 s.
                        if (t < 6.5f)
                        {
                            float k = Ease(Mathf.Clamp01(t / 4f));
                            hallHoldPos = Vector3.Lerp(new Vector3(10f, 2.2f, 86f), new Vector3(4.6f, 1.4f, 79f), k);
                            hallHoldLook = Vector3.Lerp(new Vector3(0f, 2.5f, 64f), GemNamtarAt + new Vector3(0f, 0.9f, 0f), k);
                            cineFov = Mathf.Lerp(46f, 44f, k);
                            cineShake = t < 3f ? 0.02f : 0f;
                        }
                        else
                        {
                            Vector3 head = GemHeadAt();
                            float k = Ease(Mathf.Clamp01((t - 8f) / 9f));
                            float fov = Mathf.Lerp(46f, 24f, k);
                            Vector3 camP = GemStareCam + new Vector3(0f, 0f, 7f * k);
                            // The cut to the stare shot happens once.
                            if (gemStep < 2) { gemStep = 2; GemCut(camP, head, fov); }
                            hallHoldPos = camP; hallHoldLook = head; cineFov = fov; cineShake = 0f;
                        }
                        // A fade dip centred on 6.5 s, ±0.4 s, hides the change of shot.
                        if (t > 6.1f && t < 6.9f) fadeOut = 1f - Mathf.Abs(t - 6.5f) / 0.4f;
                        break;
                    }
                case 5:
                    if (gemStep == 0)
                    {
                        gemStep = 1;
                        gemBeam?.SetActive(false); gemBeamOuter?.SetActive(false);
                        GemAnim(gcTakeOff != null ? gcTakeOff : gcHover, false, -1f, 1f);
                        Sfx.Play("mroar", 1f, 0.3f); Sfx.Play("whoosh", 0.8f, 0.5f);
                    }
                    // For 3 s she turns from 180° to 75°. Her rise speed grows by 1.2 units/s each
                    // second, so by 3 s she has climbed about 5.4.
                    if (t < 3f)
                    {
                        gemQueenYaw = Mathf.LerpAngle(180f, 75f, Ease(t / 3f)); gemQueenPitch = 0f;
                        gemQueenPos += Vector3.up * (t * 1.2f * dt);
                    }
                    else
                    {
                        GemAnim(gcFly, true, -1f, 1f);
                        Vector3 dir = Quaternion.Euler(0f, 75f, 0f) * Vector3.forward + Vector3.up * 0.55f;
                        // She heads out along yaw 75° with an upward tilt. Her speed starts at 5
                        // and grows 9 per second, capped at 34.
                        GemFly(gemQueenPos + dir.normalized * Mathf.Min(34f, 5f + (t - 3f) * 9f) * dt, dt, 32f);
                    }
                    hallHoldPos = GemStareCam; hallHoldLook = gemQueenPos + Vector3.up * 4f;
                    cineFov = Mathf.Lerp(46f, 60f, Mathf.Clamp01(t / 6f));
                    // The screen goes black over 5 to 8 s.
                    if (t > 5f) fadeOut = Mathf.Clamp01((t - 5f) / 3f);
                    break;
                case 6:
                    {
                        if (gemStep == 0)
                        {
                            gemStep = 1;
                            if (gemQueen != null) gemQueen.SetActive(false);
                            gemBeam?.SetActive(false); gemBeamOuter?.SetActive(false);
                            // When the prefab loads and a portal exists, the portal is replaced
                            // under the same parent. Otherwise the old portal is reused.
                            GameObject vortex = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
                            if (vortex != null && gemPortal != null)
                            {
                                Transform parent = gemPortal.transform.parent;
                                Destroy(gemPortal);
                                gemPortal = Instantiate(vortex, parent);
                                gemPortal.transform.localRotation = Quaternion.identity;
                            }
                            if (gemPortal != null)
                            {
                                // The portal sits 62 units above the sorcerer at scale 9, hidden
                                // until 3 s in.
                                gemPortal.transform.localPosition = GemNamtarAt + new Vector3(0f, 62f, 0f);
                                gemPortal.transform.localScale = Vector3.one * 9f;
                                gemPortal.SetActive(false);
                            }
                            gemNamtarLight.color = new Color(0.6f, 0.4f, 1f);
                            GemCut(new Vector3(3.4f, 1.2f, 70f), GemNamtarAt + new Vector3(0f, 0.8f, 0f), 50f);
                        }
                        // Only self-test and video runs set the close time here. Video waits for
                        // 13 s plus the caption's reading time; self-test waits 15 s.
                        if ((selfTestRun || videoRun) && t > (videoRun ? 13f + ReadSecs(gemCapText, 8f, 24f) : 15f) && gemCloseT0 <= 0f) gemCloseT0 = now;
                        // The epilogue fades in over 1.5 s, stays clear until a close time is set,
                        // then fades to black over 1.5 s.
                        fadeOut = t < 1.5f ? 1f - t / 1.5f : gemCloseT0 > 0f ? Mathf.Clamp01((now - gemCloseT0) / 1.5f) : 0f;
                        // lift rises over 2 to 4 s and rise over 4 to 11 s. At 11 s, rise is 1 and
                        // the body is 60.3 units up.
                        float rise = Ease(Mathf.Clamp01((t - 4f) / 7f));
                        float lift = Mathf.Clamp01((t - 2f) / 2f);
                        Vector3 body = GemNamtarAt + new Vector3(0f, 0.3f * lift + 60f * rise * rise, 0f);
                        if (gemPortal != null && !gemPortal.activeSelf && t > 3f && gemStep < 3) { gemPortal.SetActive(true); Sfx.Play("mgrowl", 0.7f, 0.3f); }
                        if (gemNamtar != null && gemStep < 3)
                        {
                            gemNamtar.transform.localPosition = body;
                            // His pitch eases from -70 to -20 as he lifts, and he spins 40° per
                            // second after 2 s.
                            gemNamtar.transform.localRotation = Quaternion.Euler(Mathf.Lerp(-70f, -20f, lift), 180f + (t > 2f ? (t - 2f) * 40f : 0f), 0f);
                            // At 11 s he vanishes at the portal and step 3 begins its close.
                            if (t > 11f)
                            {
                                gemStep = 3;
                                gemNamtar.SetActive(false);
                                gemLightning.intensity = 9f; cineShake = 0.05f;
                                Sfx.Play("deathbig", 0.6f, 0.5f); Sfx.Play("whoosh", 0.8f, 0.55f);
                            }
                        }
                        // The portal swells briefly, then spins shut.
                        if (gemStep == 3 && gemPortal != null)
                        {
                            float k = Mathf.Clamp01((t - 11f) / 2.2f);
                            // Over 2.2 s the size grows to 1.25 by k = 0.15, then eases to 0. At k
                            // = 0.15 the scale is 11.25. The 0.01 floor keeps the scale from
                            // reaching zero, and the roll angle grows as k² × 900°.
                            float size = k < 0.15f ? 1f + 0.25f * (k / 0.15f) : 1.25f * (1f - Ease((k - 0.15f) / 0.85f));
                            gemPortal.transform.localScale = Vector3.one * Mathf.Max(0.01f, 9f * size);
                            gemPortal.transform.localRotation = Quaternion.Euler(0f, 0f, k * k * 900f);
                            cineShake = Mathf.Max(cineShake, 0.03f * (1f - k));
                            // Once closed, step 4 stops this block from running again.
                            if (k >= 1f)
                            {
                                gemStep = 4;
                                gemPortal.SetActive(false);
                                gemPortal.transform.localRotation = Quaternion.identity;
                                gemLightning.intensity = 7f; cineShake = 0.07f;
                                Sfx.Play("deathbig", 0.45f, 1.1f);
                            }
                        }
                        // The fire follows the body and stops once he is gone.
                        if (gemNamtarFire != null) { gemNamtarFire.transform.localPosition = body; var em = gemNamtarFire.emission; em.rateOverTime = gemStep < 3 ? 30f : 0f; }
                        gemNamtarLight.transform.localPosition = body + new Vector3(2f, 2f, -3f);
                        gemNamtarLight.intensity = gemStep < 3 ? 1.2f + 1.5f * lift : 0f;
                        hallHoldPos = new Vector3(3.4f, 1.2f, 70f); hallHoldLook = body + new Vector3(0f, 0.8f, 0f);
                        // Lightning is capped at 0.5 while he rises, and allowed up to 9 after the
                        // portal takes him.
                        gemLightning.intensity = Mathf.Min(gemLightning.intensity, gemStep >= 3 ? 9f : 0.5f);
                        // Finishes 0.1 s after the 1.5 s close fade is complete, so the screen is
                        // already black.
                        if (gemCloseT0 > 0f && now - gemCloseT0 > 1.6f) gemFinish = true;
                        cineFov = Mathf.Lerp(50f, 62f, rise);
                        if (gemStep < 3) cineShake = 0.008f * lift;
                        break;
                    }
            }
            if (gemMouthFire != null) { var em = gemMouthFire.emission; em.rateOverTime = mouthRate; }
            // Called after the switch, so it works from the pose values this beat has just set.
            GemSetQueen();
            // Her glow is 1.6 near the ground and 5 in the air, scaled by Perlin noise to roughly
            // 0.88–1.12 for a flicker. It is off in the epilogue.
            if (gemQueenLight != null) gemQueenLight.intensity = beat >= 6 ? 0f : (gemQueenPos.y < 20f ? 1.6f : 5f) * (0.88f + 0.24f * Mathf.PerlinNoise(now * 3f, 1f));
        }

        /// <summary>
        /// Hides the beam below a width of 0.05. Otherwise it centres the beam between a and b and
        /// turns its up axis along a to b. The y scale is half the distance, so a mesh two units
        /// tall along y spans exactly from a to b.
        /// </summary>
        void PlaceBeam(GameObject beam, Vector3 a, Vector3 b, float width)
        {
            if (beam == null) return;
            beam.SetActive(width > 0.05f);
            if (!beam.activeSelf) return;
            Vector3 d = b - a;
            beam.transform.localPosition = (a + b) * 0.5f;
            beam.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
            beam.transform.localScale = new Vector3(width, d.magnitude * 0.5f, width);
        }

        /// <summary>
        /// Resets the fade, the started flag, the army list, the rout clock, the shake and the
        /// epilogue flag. It drops the scene object references without destroying them, so the next
        /// run must look them up again.
        /// </summary>
        public void GemRestore()
        {
            fadeOut = 0f;
            gemStarted = false;
            gemArmy.Clear();
            gemPortal = null;
            gemQueen = gemNamtar = gemBeam = gemBeamOuter = null;
            gemQueenFm = gemNamtarFm = null;
            gemHead = null;
            gemMouthFire = gemNamtarFire = null;
            gemNamtarMats.Clear();
            gemRoutT0 = 0f;
            cineShake = 0f;
            gemEpilogue = false;
        }
    }
}
