/*
 * Runs the Pit scene of the finale. PitTick reads input, moves the viewer over the walkable ground
 * through PitClamp, places the camera, and moves the phase from Walk to Ledge, then from After to
 * Cinematic when the player leaves. PitAnimate, called from PitTick, flickers the lights, decays
 * the shake, eases the cinematic bars and calls PitStormUpdate. That method ramps pitStorm01
 * toward a target set by position and phase, and the lightning, flames, chant and bolts all read
 * that level. Every Pit sound hangs under one host object, so PitAudioStop can remove them
 * together. DrawPit draws from the state fields set here, and PitLeave fades out, tears the scene
 * down and returns to the final map.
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
        /// Builds three cloud quads, each on its own deck object whose PitSpin dps is set from spd;
        /// a storm multiplies that by 1.6 (deck 2: 0.4 × 1.6 = 0.64) and swaps in the darker
        /// palette. Nothing is built without pitSkyRoot.
        /// </summary>
        private void PitClouds(bool storm)
        {
            if (pitSkyRoot == null) return;
            // three decks of cloud around the dome, some above the walls (the storm darkens them and speeds them up)
            float[] hs = {90f, 130f, 175f};
            Color[] cs = storm
                ? new[] {new Color(0.34f, 0.14f, 0.11f, 0.92f), new Color(0.24f, 0.1f, 0.1f, 0.85f), new Color(0.50f, 0.22f, 0.16f, 0.7f)}
                : new[] {new Color(1f, 1f, 1f, 0.9f), new Color(0.93f, 0.96f, 1f, 0.75f), new Color(1f, 0.96f, 0.88f, 0.6f)};
            float[] spd = {0.9f, -0.6f, 0.4f};
            for (int i = 0; i < 3; i++)
            {
                var deck = new GameObject("Cloud layer " + i);
                deck.transform.SetParent(pitSkyRoot.transform, false);
                // Set after parenting, so each deck sits at pitOrigin whatever the sky root's own
                // position.
                deck.transform.position = pitOrigin;
                var pit = deck.AddComponent<PitSpin>();
                pit.dps = spd[i] * (storm ? 1.6f : 1f);
                // The quad's collider is removed so the cloud takes no part in physics.
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad); Destroy(q.GetComponent<Collider>());
                q.transform.SetParent(deck.transform, false);
                // Offsets per deck: i=0 gives (-40, 90, 30), i=1 gives (0, 130, 0), i=2 gives (40,
                // 175, -30).
                q.transform.localPosition = new Vector3(i * 40f - 40f, hs[i], i * -30f + 30f);
                q.transform.localRotation = Quaternion.Euler(90f, i * 55f, 0f);   // faces down into the dome
                // Higher decks are smaller: 1100, 950, then 800 units square.
                q.transform.localScale = new Vector3(1100f - i * 150f, 1100f - i * 150f, 1f);
                // Queues 3000, 3001 and 3002 give the three decks a fixed draw order among
                // themselves.
                q.GetComponent<Renderer>().sharedMaterial = PitSprite(PitCloudTex(), cs[i], 3000 + i);
            }
        }

        // the storm: how strong it is this beat, growing with the climb up to the ledge
        private void PitStormUpdate(float dt)
        {
            float target = 0f;
            if (pitStorm && pitOn)
            {
                // On the walk the target grows with z: at z = -41 it is (31 / 62) × 0.75 ≈ 0.375,
                // and it reaches 0.75 from z = -10 on. Standing in the stair strip adds 0.15.
                if (pitPhase == PitPhase.Walk) target = Mathf.Clamp01((pitPos.z + 72f) / 62f) * 0.75f + (pitInLedge ? 0.15f : 0f);
                else if (pitPhase == PitPhase.Ledge || pitPhase == PitPhase.Cinematic) target = 1f;
            }
            // Moves at 0.5 per second, so going from calm to full storm takes two seconds.
            pitStorm01 = Mathf.MoveTowards(pitStorm01, target, dt * 0.5f);
            // The level above still ramps, down to 0 in After, but flames, glow, chant and shake
            // are left alone in After and Cinematic.
            if (!pitStorm || pitPhase == PitPhase.After || pitPhase == PitPhase.Cinematic) return;
            // Flame emission runs from 1× base rate in calm to 1.9× at full storm.
            PitSurge(1f + pitStorm01 * 0.9f);           // the fires answer the wind
            pitGlowMul = 1f + pitStorm01 * 0.7f;
            if (pitChant != null)
            {
                // Chant volume runs from 0.3 to 0.85 before the global volume settings; muted
                // gives 0.
                pitChant.volume = Sfx.Muted ? 0f : Mathf.Clamp01((0.3f + pitStorm01 * 0.55f) * Sfx.Volume * Sfx.Master);
                pitChant.pitch = Mathf.Lerp(0.8f, 0.6f, pitStorm01);
            }
            // A floor on the shake: PitAnimate decays it at 0.4 per second, and this refresh keeps
            // the ledge trembling.
            if (pitPhase == PitPhase.Ledge) pitShake = Mathf.Max(pitShake, 0.03f);
        }

        /// <summary>
        /// Throws lightning while the Pit or the arena is on and the storm lasts. Waits use real
        /// time, so a changed timeScale does not slow them.
        /// </summary>
        private IEnumerator PitLightning()
        {
            yield return new WaitForSecondsRealtime(1.5f);
            while ((pitOn || arenaOn) && pitStorm)
            {
                float lv = pitStorm01;
                // The gap shrinks from 5.5 s at level 0 to 0.55 s at level 1, then is scaled by
                // 0.6 to 1.4.
                yield return new WaitForSecondsRealtime(Mathf.Lerp(5.5f, 0.55f, lv) * UnityEngine.Random.Range(0.6f, 1.4f));
                // Checked again after the wait, because the scene or the storm may have ended
                // meanwhile.
                if (!pitOn && !arenaOn || !pitStorm || cam == null) yield break;
                lv = pitStorm01;
                // Skips only this strike; the loop keeps running.
                if (cineHush) continue;     // the film holds its breath and uses one of its own
                // The integer Range excludes its maximum: above 0.75 this makes 2 to 4 bolts,
                // above 0.4 it makes 1 or 2, and otherwise one.
                int n = lv > 0.75f ? UnityEngine.Random.Range(2, 5) : lv > 0.4f ? UnityEngine.Random.Range(1, 3) : 1;
                for (int i = 0; i < n; i++) StartCoroutine(PitBolt(lv));
                PitStrike(1f + lv);
                // Thunder follows the flash by 0.3 to 0.9 s.
                yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(0.3f, 0.9f));
                PitAudio(UnityEngine.Random.value < 0.5f ? "THUNDER_Clap_Rumble_01_stereo" : "THUNDER_Clap_Rumble_03_stereo",
                    0.35f + 0.55f * lv, UnityEngine.Random.Range(0.75f, 1.05f), false, false);
            }
        }

        // one crooked stroke: a jagged path with little forks, white body with a blue aura
        private static LineRenderer PitBoltLine(List<Vector3> pts, float width, Color c, int queue)
        {
            // A world-space line through pts; the caller owns the returned object and destroys it.
            var go = new GameObject("Lightning bolt");
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; lr.numCapVertices = 3; lr.numCornerVertices = 2;
            lr.material = PitSprite(Texture2D.whiteTexture, c, queue);
            lr.widthMultiplier = width;
            // thinner up in the sky, full width where it strikes
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(1f, 1f));
            lr.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++) lr.SetPosition(i, pts[i]);
            return lr;
        }

        /// <summary>
        /// One bolt: builds its lines and a point light, flickers the light for a fraction of a
        /// second, then destroys all of them.
        /// </summary>
        private IEnumerator PitBolt(float lv)
        {
            // from the sky over the amphitheatre, usually ahead of where you look
            float a = pitYaw * Mathf.Deg2Rad;
            // Three bolts in four land within ±1 radian of the facing yaw; the rest can land
            // anywhere around. Sin for x and cos for z match the forward vector PitTick uses.
            float az = UnityEngine.Random.value < 0.75f ? a + UnityEngine.Random.Range(-1f, 1f) : UnityEngine.Random.value * Mathf.PI * 2f;
            float rr = UnityEngine.Random.Range(50f, 110f);
            // The colour moves toward pink as the storm grows, at most 85% of the way.
            Color hot = Color.Lerp(new Color(0.85f, 0.9f, 1f), new Color(1f, 0.4f, 0.6f), lv * 0.85f);
            bool crossing = UnityEngine.Random.value < 0.4f;        // one that runs across the sky instead of down
            Vector3 sky = pitOrigin + new Vector3(Mathf.Sin(az) * rr, UnityEngine.Random.Range(110f, 150f), Mathf.Cos(az) * rr);
            Vector3 gnd;
            if (crossing)
            {
                float az2 = az + UnityEngine.Random.Range(0.4f, 0.9f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                // A crossing bolt ends at another bearing 0.4 to 0.9 rad away and only 5 to 30
                // units lower, so it stays in the sky.
                gnd = pitOrigin + new Vector3(Mathf.Sin(az2) * rr, sky.y - UnityEngine.Random.Range(5f, 30f), Mathf.Cos(az2) * rr);
            }
            else
            {
                // A falling bolt ends 8 units further out, on the terrain height but never below
                // 0.
                float gx = Mathf.Sin(az) * (rr + 8f), gz = Mathf.Cos(az) * (rr + 8f);
                gnd = pitOrigin + new Vector3(gx, Mathf.Max(0f, PitTerrain(gx, gz)), gz);
            }
            // the trunk jags its way down
            int n = 16; var pts = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                // u runs 0 to 1 across the 16 points.
                float u = (float)i / (n - 1);
                Vector3 p = Vector3.Lerp(sky, gnd, u);
                // The sin envelope is zero at both ends, so the endpoints stay put and the jag
                // peaks mid-stroke. Vertical jitter is scaled to 0.4 of the horizontal.
                float jig = Mathf.Sin(u * Mathf.PI) * (crossing ? 9f : 8f);
                pts.Add(p + new Vector3(UnityEngine.Random.Range(-jig, jig), UnityEngine.Random.Range(-jig, jig) * 0.4f, UnityEngine.Random.Range(-jig, jig)));
            }
            var objs = new List<GameObject>();
            // Core and aura trace the same path; queue 3210 draws the core over the 3200 aura.
            objs.Add(PitBoltLine(pts, 1.8f, hot, 3210).gameObject);                                  // white-hot core
            objs.Add(PitBoltLine(pts, 7f, new Color(hot.r, hot.g, hot.b, 0.2f), 3200).gameObject);     // blue aura
            int forks = lv > 0.5f ? 3 : 1;
            for (int f = 0; f < forks; f++)
            {
                // Range(3, 12) starts each fork at points 3 to 11, away from both ends.
                int at = UnityEngine.Random.Range(3, n - 4);
                var branch = new List<Vector3>();
                Vector3 fp = pts[at];
                Vector3 dir = new Vector3(UnityEngine.Random.Range(-1f, 1f), -UnityEngine.Random.Range(0.3f, 1f), UnityEngine.Random.Range(-1f, 1f)).normalized;
                // Six points, each stepping 4 to 9 units along dir plus sideways jitter. Dir's y
                // is always negative, so forks lean downward.
                for (int k = 0; k < 6; k++) { branch.Add(fp); fp += dir * UnityEngine.Random.Range(4f, 9f) + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f)); }
                objs.Add(PitBoltLine(branch, 0.8f, hot, 3210).gameObject);
            }
            var fl = new GameObject("Lightning light").AddComponent<Light>();
            // The light sits 10 units below the bolt's midpoint.
            fl.transform.position = pts[n / 2] - Vector3.up * 10f;
            fl.type = LightType.Point; fl.range = 240f; fl.color = hot; objs.Add(fl.gameObject);
            // Peak intensity is 8 to 20 and the flash lasts 0.22 to 0.42 s, both rising with the
            // level.
            float peak = 8f + 12f * lv;
            float life = 0.22f + 0.2f * lv;
            for (float t = 0f; t < life; t += Time.unscaledDeltaTime)
            {
                // Fades linearly while flickering: Repeat(t × 36, 1) cycles 36 times a second, and
                // the first 30% of each cycle drops to 0.3×.
                fl.intensity = peak * (1f - t / life) * (Mathf.Repeat(t * 36f, 1f) > 0.3f ? 1f : 0.3f);
                yield return null;
            }
            // Skips entries that are already destroyed.
            foreach (var o in objs) if (o != null) Destroy(o);
        }

        /// <summary>
        /// pitPos is relative to pitOrigin. The shake adds a random offset of up to pitShake in any
        /// direction, and roll is always 0.
        /// </summary>
        private void PitCamPlace()
        {
            cam.transform.position = pitOrigin + pitPos +
                (pitShake > 0f ? UnityEngine.Random.insideUnitSphere * pitShake : Vector3.zero);
            cam.transform.rotation = Quaternion.Euler(pitPitch, pitYaw, 0f);
        }

        // the walkable ground: the ring around the pit, the causeway to the south,
        // and the stair that climbs from the causeway up to the ledge
        private Vector3 PitClamp(Vector3 prev, Vector3 p)
        {
            // Works in coordinates relative to the pit centre and returns y = 0, leaving height to
            // the caller. pitInLedge records whether the viewer is on the stair.
            float x = p.x, z = p.z;
            // The stair strip: |x| < 3 and z between -28.3 and -8.7.
            bool inStair = Mathf.Abs(x) < 3f && z > -28.3f && z < -8.7f;
            if (!pitInLedge && inStair)
            {
                // The stair is entered only from its south foot (prev.z ≤ -28) within 2.45 of its
                // centre line. Otherwise the point is pushed to x = ±3.05, just outside the strip,
                // so its sides act as walls.
                if (prev.z <= -28f && Mathf.Abs(x) < 2.45f) pitInLedge = true;
                else x = x < 0f ? -3.05f : 3.05f;
            }
            if (pitInLedge)
            {
                // On the stair the path is 5 wide and stops at z = -9.2; going back south past
                // -28.3 clears the flag.
                x = Mathf.Clamp(x, -2.5f, 2.5f);
                z = Mathf.Min(z, -9.2f);
                if (z <= -28.3f) pitInLedge = false;
            }
            else if (z > -33f)
            {
                // The ring keeps radius between 7.7 and 33. For example, (0, 40) becomes (0, 33)
                // and (0, 5) becomes (0, 7.7).
                float d = Mathf.Sqrt(x * x + z * z);
                if (d > 33f) { x *= 33f / d; z *= 33f / d; }
                if (d < 7.7f && d > 0.01f) { x *= 7.7f / d; z *= 7.7f / d; }    // past its wall
            }
            else
            {
                // South of z = -33 lies the causeway, 7.4 wide and ending at z = -74.
                x = Mathf.Clamp(x, -3.7f, 3.7f);
                z = Mathf.Max(z, -74f);
            }
            // the people of the Pit are in the way too
            for (int i = 0; i < pitFolkPos.Count; i++)
            {
                float dx = x - pitFolkPos[i].x, dz = z - pitFolkPos[i].z;
                float d = dx * dx + dz * dz;
                // Pushes the point out to 0.55 from each person; the lower bound avoids dividing
                // by zero when exactly on top of one.
                if (d < 0.55f * 0.55f && d > 0.0001f)
                {
                    float dd = Mathf.Sqrt(d);
                    x = pitFolkPos[i].x + dx / dd * 0.55f; z = pitFolkPos[i].z + dz / dd * 0.55f;
                }
            }
            return new Vector3(x, 0f, z);
        }

        // lock and hide the cursor while the mouse looks around, free it otherwise
        private void PitCursor(bool look)
        {
            // Returns early so the cursor state is only written when it changes.
            if (look == pitCursorLocked) return;
            pitCursorLocked = look;
            Cursor.lockState = look ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !look;
        }

        // who you are facing, and what they say. The Pit's own people speak in turn; the
        // strangers in the crowd answer from a small list.
        private void PitTalkTick()
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.KeypadEnter))
                PitTalkFaced();
        }

        /// <summary>
        /// Picks the nearest person in the horizontal plane within 3.8 (3.8² = 14.44) and within
        /// about 57° of the facing direction (dot &gt; 0.55).
        /// </summary>
        private void PitTalkFaced()
        {
            Vector3 fwd = new Vector3(Mathf.Sin(pitYaw * Mathf.Deg2Rad), 0f, Mathf.Cos(pitYaw * Mathf.Deg2Rad));
            int best = -1; float bd = 14.44f;     // within 3.8
            // Bounded by both lists, since positions and people are indexed together.
            for (int i = 0; i < pitFolkPos.Count && i < pitFolk.Count; i++)
            {
                Vector3 to = pitFolkPos[i] - new Vector3(pitPos.x, pitFolkPos[i].y, pitPos.z); to.y = 0f;
                float d = to.sqrMagnitude;
                if (d < bd && d > 0.01f && Vector3.Dot(to.normalized, fwd) > 0.55f) { bd = d; best = i; }
            }
            if (best < 0) return;
            // The first PitNamed.Length people are named and have their own lines; everyone after
            // them shares the crowd table.
            bool named = best < PitNamed.Length;
            var name = named ? PitNamed[best] : "A citizen";
            var tab = named ? PitTalk[name] : PitTalkCrowd;
            // Each crowd member gets a separate counter key.
            string k = named ? name : "crowd" + best;
            pitTalkIdx.TryGetValue(k, out int i0);
            pitTalkIdx[k] = i0 + 1;
            pitTalkName = name;
            pitTalkText = tab[(named ? i0 : i0 + best) % tab.Length];
            // The line stays on screen for 8 seconds.
            pitTalkUntil = Time.unscaledTime + 8f;
            Sfx.Play("found", 0.35f, 1.3f);
        }

        private void PitTick()
        {
            float dt = Time.unscaledDeltaTime;
            // while a beat is open, only its buttons respond
            CardsTick();
            // While a beat is open the scene still animates and the camera is placed, but
            // movement, look and throw input are skipped.
            if (beatOpenFlag) { BeatInput(); PitAnimate(dt); PitCamPlace(); return; }
            PitAnimate(dt);
            // free look only when the eye is free: while walking, the mouse has to steer
            PitCursor(pitPhase != PitPhase.Walk);
            if (pitPhase == PitPhase.Ledge || pitPhase == PitPhase.After)
            {
                pitYaw += Input.GetAxis("Mouse X") * 2.6f;
                pitPitch = Mathf.Clamp(pitPitch - Input.GetAxis("Mouse Y") * 2.6f, -60f, 60f);
            }
            // steering: ←/→ or A/D turn, ↑/↓ or W/S walk, Q/E sidestep, PgUp/PgDn or R/F look up and down
            if (pitPhase == PitPhase.Walk || pitPhase == PitPhase.After)
            {
                float turn = (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D) ? 1f : 0f)
                           - (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A) ? 1f : 0f);
                float mov = (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f)
                          - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
                float side = (Input.GetKey(KeyCode.E) ? 1f : 0f) - (Input.GetKey(KeyCode.Q) ? 1f : 0f);
                // Turning runs at 95° per second, and pitch keys at 55° per second within ±60°.
                pitYaw += turn * 95f * dt;
                if (Input.GetKey(KeyCode.PageUp) || Input.GetKey(KeyCode.R)) pitPitch = Mathf.Clamp(pitPitch - 55f * dt, -60f, 60f);
                if (Input.GetKey(KeyCode.PageDown) || Input.GetKey(KeyCode.F)) pitPitch = Mathf.Clamp(pitPitch + 55f * dt, -60f, 60f);
                var fwd = new Vector3(Mathf.Sin(pitYaw * Mathf.Deg2Rad), 0f, Mathf.Cos(pitYaw * Mathf.Deg2Rad));
                // Forward turned 90° clockwise: forward (0, 0, 1) gives right (1, 0, 0).
                Vector3 rt = new Vector3(fwd.z, 0f, -fwd.x);
                float speed = Input.GetKey(KeyCode.LeftShift) ? 9f : 5f;
                Vector3 prev = new Vector3(pitPos.x, 0f, pitPos.z);
                Vector3 wish = prev + (fwd * mov + rt * side) * speed * dt;
                Vector3 cl = PitClamp(prev, wish);
                // Eye height is 1.7 above the ground from PitH. Height eases in at rate 12 × dt,
                // so stair steps rise smoothly.
                float gy = PitH(cl.x, cl.z) + 1.7f;
                pitPos = new Vector3(cl.x, Mathf.Lerp(pitPos.y, gy, Mathf.Clamp01(dt * 12f)), cl.z);
                // Reaching the top of the stair (z > -12.6 and height > 6.5) switches to Ledge.
                if (pitPhase == PitPhase.Walk && pitInLedge && pitPos.z > -12.6f && pitPos.y > 6.5f)
                    pitPhase = PitPhase.Ledge;
            }
            else if (pitPhase == PitPhase.Ledge)
            {
                // On the ledge the viewer is drawn steadily toward a fixed viewpoint.
                pitPos = Vector3.Lerp(pitPos, new Vector3(0f, 6.9f, -10.4f), Mathf.Clamp01(dt * 2.5f));
            }
            PitCamPlace();
            // The throw can start only once (pitThrown). pitAutoThrow triggers it without a key
            // and is consumed here.
            if (pitPhase == PitPhase.Ledge && HasRemains() && !pitThrown &&
                (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || pitAutoThrow))
            {
                pitAutoThrow = false;
                StartCoroutine(PitThrow());
            }
            if (pitPhase == PitPhase.After)
            {
                PitTalkTick();
                // once the way out is open, Space leaves; the automatic run leaves by itself after a while
                if (pitEscapeAt > 0f && Time.unscaledTime > pitEscapeAt && (Input.GetKeyDown(KeyCode.Space) || (finaleAuto && Time.unscaledTime > pitEscapeAt + 26f)))
                {
                    // The phase changes before the coroutine starts, so input and storm effects
                    // stop at once.
                    pitPhase = PitPhase.Cinematic;
                    StartCoroutine(PitLeave());
                }
            }
        }

        // the remains held before the eye, swaying a little, until they are let go
        private void PitBodyUpdate()
        {
            // Until the remains are let go, they are placed each frame in front of the view. The
            // offset turns with yaw and 30% of pitch and bobs ±0.012.
            if (pitBody == null || pitBodyFree) return;
            float t = Time.unscaledTime;
            Quaternion camR = Quaternion.Euler(0f, pitYaw, 0f);
            Quaternion lookR = Quaternion.Euler(pitPitch * 0.3f, pitYaw, 0f);
            pitBody.transform.localPosition = pitPos + lookR * new Vector3(0.05f, -0.66f + Mathf.Sin(t * 1.7f) * 0.012f, 0.98f);
            pitBody.transform.localRotation = camR * Quaternion.Euler(10f, 18f, -88f);
            pitBody.transform.localScale = Vector3.one * 0.62f;
            // The light flickers around 1.1 to 2.0.
            if (pitBodyLight != null) pitBodyLight.intensity = 1.1f + Mathf.PerlinNoise(t * 4f, 0.2f) * 0.9f;
        }

        /// <summary>
        /// Driven by unscaled time, so it keeps going whatever Time.timeScale is.
        /// </summary>
        private void PitAnimate(float dt)
        {
            float t = Time.unscaledTime;
            if (pitLavaA != null) pitLavaA.localRotation = Quaternion.Euler(0f, t * 3f, 0f);
            if (pitLavaB != null) pitLavaB.localRotation = Quaternion.Euler(0f, -t * 5f, 0f);
            // Glow is the tuned base (default 1.9) times the storm multiplier, times flicker
            // between about 0.88 and 1.18.
            if (pitGlow != null) pitGlow.intensity = Tune("glow", 1.9f) * pitGlowMul * (0.88f + Mathf.PerlinNoise(t * 3f, 1.7f) * 0.3f);
            for (int i = 0; i < pitBraziers.Count; i++)
                if (pitBraziers[i] != null)
                    pitBraziers[i].intensity = 1.5f * (0.75f + Mathf.PerlinNoise(t * 5f + i * 3f, 0.4f) * 0.5f);
            if (pitShake > 0f) pitShake = Mathf.Max(0f, pitShake - dt * 0.4f);
            // The bars ease in on Ledge and Cinematic and out otherwise, taking about 0.7 s.
            pitBars = Mathf.MoveTowards(pitBars, pitPhase == PitPhase.Ledge || pitPhase == PitPhase.Cinematic ? 1f : 0f, dt * 1.4f);
            PitStormUpdate(dt);
            PitBodyUpdate();
        }

        private IEnumerator PitLeave()
        {
            // The fade to black takes about 1.1 s at rate 0.9.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime * 0.9f) { pitBlack = t; yield return null; }
            pitBlack = 1f; PitAudioStop(); PitCursor(false); Time.timeScale = 1f; pitBars = 0f; pitInLedge = false;
            // pitBody is cleared so PitBodyUpdate stops before the roots are destroyed.
            pitBody = null;
            if (pitRoot != null) Destroy(pitRoot);
            if (pitSkyRoot != null) Destroy(pitSkyRoot);
            if (torch != null) torch.enabled = true;
            cam.farClipPlane = 80f;
            // back to the final map
            int i = Array.FindIndex(file.maps, m => m.id == FinalMapId);
            // Finds the final map by id and loads it, passing 20 and 12.
            LoadMap(i, 20, 12);
            // The camera is set straight to the new heading and position, so nothing carries over
            // from the pit view.
            dir = 2; targetYaw = yaw = 180f;
            cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            cam.transform.position = targetPos;
            pitOn = false;
            // The Pit's black is cleared as the general fade is set to 1.
            pitBlack = 0f; fade = 1f;
        }

        /// <summary>
        /// Layout assumes a screen 720 high. Full-width rects run from -3000 and are 7300 wide so
        /// they cover any width.
        /// </summary>
        private void DrawPit()
        {
            DrawBeat();
            var small = new GUIStyle(this.small) { alignment = TextAnchor.MiddleCenter, fontSize = 17 };
            small.normal.textColor = new Color(1f, 0.93f, 0.75f);
            var big = new GUIStyle(small) { fontSize = 22, fontStyle = FontStyle.Bold };
            float t = Time.unscaledTime - pitStart;
            if (pitBars > 0.001f)   // the cinematic bars
            {
                GUI.color = Color.black;
                // The bars grow to 64 pixels, eased by SmoothStep.
                float barH = 64f * Mathf.SmoothStep(0f, 1f, pitBars);
                GUI.DrawTexture(new Rect(-3000f, -10f, 7300f, barH + 10f), white);
                GUI.DrawTexture(new Rect(-3000f, 720f - barH, 7300f, barH + 10f), white);
                GUI.color = Color.white;
            }
            if (!beatOpenFlag)
            {
                // The walking hint shows only for the first 40 seconds.
                if (pitPhase == PitPhase.Walk && !pitThrown && t < 40f)
                    GUI.Label(new Rect(140f, 664f, 1000f, 28f),
                        "W / S  walk     A / D  turn     Q / E  sidestep     Shift  run        Climb the stair to the ledge above the Pit", small);
                if (pitPhase == PitPhase.Ledge && !pitThrown)
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.55f);
                    GUI.DrawTexture(new Rect(300f, 596f, 680f, 46f), white);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(300f, 603f, 680f, 34f), "Space: cast Namtar's remains into the Pit", big);
                    GUI.Label(new Rect(300f, 648f, 680f, 24f), "move the mouse to look around", small);
                }
                if (pitPhase == PitPhase.After && pitEscapeAt > 0f && Time.unscaledTime > pitEscapeAt)
                {
                    GUI.Label(new Rect(140f, 686f, 1000f, 26f),
                        "walk and look around  (W A S D, mouse)     Enter or click: talk to someone nearby", small);
                    // Blinks: visible for 1.15 s of every 1.6 s.
                    if (Mathf.Repeat(Time.unscaledTime, 1.6f) < 1.15f)
                        GUI.Label(new Rect(140f, 658f, 1000f, 26f), "press Space to continue", big);
                }
                // the word they give back, read at the bottom of the screen like anywhere else
                if (pitTalkUntil > Time.unscaledTime && pitTalkText != null)
                {
                    GUI.color = new Color(0.04f, 0.03f, 0.03f, 0.88f);
                    GUI.DrawTexture(new Rect(190f, 520f, 900f, 110f), white);
                    GUI.color = new Color(0.9f, 0.7f, 0.3f);
                    GUI.DrawTexture(new Rect(190f, 520f, 900f, 2f), white);
                    GUI.DrawTexture(new Rect(190f, 628f, 900f, 2f), white);
                    GUI.color = Color.white;
                    var nm = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.UpperLeft };
                    GUI.Label(new Rect(214f, 526f, 860f, 30f), pitTalkName, nm);
                    var bd = new GUIStyle(body) { fontSize = 20, wordWrap = true };
                    bd.normal.textColor = new Color(0.95f, 0.92f, 0.84f);
                    GUI.Label(new Rect(214f, 556f, 852f, 70f), pitTalkText, bd);
                }
            }
            // the fade to black
            if (pitBlack > 0.001f)
            {
                GUI.color = new Color(0f, 0f, 0f, pitBlack);
                GUI.DrawTexture(new Rect(-3000f, -10f, 7300f, 740f), white);
                GUI.color = Color.white;
            }
            DrawFinale();
        }

        // the Pit wants to be heard as well as seen: the big furnace loop under the
        // braziers, a low chant far below, and the thunder that answers them
        private void PitAudioStart()
        {
            // The host is created before any PitAudio call, since PitAudio returns null without
            // it. Both loops are left without echo.
            pitStorm = true; pitGlowMul = 1f;
            pitAudioHost = new GameObject("Pit audio");
            pitFurnace = PitAudio("FIRE_Hot_Furnice_Smooth_loop_mono", 0.5f, 0.9f, true, false);
            pitChant = PitAudio("DEMON_Deep_Voice_Chant_01_loop_mono", 0.32f, 0.78f, true, false);
        }

        private void PitAudioStop()
        {
            // Destroying the host removes every source parented under it.
            if (pitAudioHost != null) Destroy(pitAudioHost);
            pitAudioHost = null; pitChant = null;
        }

        // a 2D voice into the host, with an optional echo. Returns nothing if the file
        // is not here or there is no host - the sound is an ornament.
        private AudioSource PitAudio(string clip, float vol, float pitch, bool loop = false, bool echo = true)
        {
            var ac = Resources.Load<AudioClip>("DragonWars/finale/" + clip);
            if (ac == null || pitAudioHost == null) return null;
            var go = new GameObject(clip);
            go.transform.SetParent(pitAudioHost.transform, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = ac;
            // Uses the same volume rule as the chant update, so the two stay consistent.
            s.volume = Sfx.Muted ? 0f : Mathf.Clamp01(vol * Sfx.Volume * Sfx.Master);
            s.pitch = pitch;
            s.loop = loop;
            s.spatialBlend = 0f;
            if (echo)
            {
                var ef = go.AddComponent<AudioEchoFilter>();
                ef.delay = 430f; ef.decayRatio = 0.55f; ef.wetMix = 0.9f; ef.dryMix = 1f;
                go.AddComponent<AudioReverbFilter>().reverbPreset = AudioReverbPreset.Cave;
            }
            s.Play();
            // One-shots destroy themselves after the clip's length divided by pitch, plus 5 s for
            // the echo tail. A 4 s clip at pitch 0.8 lasts 10 s; pitch is floored at 0.1.
            if (!loop) Destroy(go, ac.length / Mathf.Max(0.1f, pitch) + 5f);
            return s;
        }

        // the fires flare with the storm: the same flames, turned up together, as fire will
        private void PitSurge(float mul)
        {
            // pitFlameRate holds each flame's base rate at the same index, so rates scale from the
            // base and never compound.
            for (int i = 0; i < pitFlames.Count; i++)
            {
                if (pitFlames[i] == null) continue;
                // The emission module is a handle; setting its rate changes the particle system
                // itself.
                var em = pitFlames[i].emission;
                em.rateOverTime = pitFlameRate[i] * mul;
            }
        }

        // the sky director answers the strike
        private void PitStrike(float power)
        {
            // Does nothing when no sky director is active.
            if (SkyDirector.Active != null) SkyDirector.Active.Strike(power);
        }
    }
}
