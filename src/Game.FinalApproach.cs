/*
 * Runs the in-game films and the final quest, mostly once per frame on unscaled time so they keep
 * moving while the game is paused. Two coroutines animate the cave and shrine films for as long as
 * their film stays current. A blocking call from a script publishes a film request, and the main
 * loop's ScriptFilmTick plays it and releases the caller. The final approach keeps its progress as
 * a bitmask in questStage["final"] and is gated by HasRemains and finaleBusy. FinalTick drives the
 * carried body, the card queue, the portal and trail, route stations and the ledge trigger, in
 * that order, and FinaleRitual leads into the credits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Keeps the cave film alive: the heart's throb, the lamps, the glints,
        // beams between the crystal tips, chimes, and the heroes turning.
        IEnumerator CaveLife(List<GameObject> heroes, Transform heart, Transform halo, Light heartLight,
            List<Light> lamps, List<Color> lampHue, List<Transform> glints, List<float> glintSize,
            List<Vector3> tips, Vector3 heartAt, Material[] glows, Color[] hues, Material heartMat)
        {
            // Both timers start at zero, so the first beam and chime fire on the first frame their
            // conditions hold.
            float nextBeam = 0f, nextChime = 0f;
            // The tint eases toward caveTint rather than jumping; at 60 fps each frame closes
            // about 2.7% of the gap (0.0167 × 1.6).
            Color tint = caveTint;
            // Yaw is tracked per hero and starts at zero for each one.
            float[] heroYaw = new float[heroes.Count];
            // Ends on the frame filmOn drops or another film takes filmName, so the caller needs
            // no stop signal.
            while (filmOn && filmName == "cave")
            {
                float t = Time.unscaledTime;
                float dt = Time.unscaledDeltaTime;
                tint = Color.Lerp(tint, caveTint, Mathf.Clamp01(dt * 1.6f));
                // throb swings between 0.44 and 1.0 with a period of about 2.6 s (2π / 2.4).
                float throb = 0.72f + 0.28f * Mathf.Sin(t * 2.4f);
                // Either cavePulse or caveDim at zero blacks out the halo, lights and lamps below.
                float glow = cavePulse * caveDim;
                if (heart != null)
                    heart.localScale = new Vector3(1f, 1f + 0.03f * Mathf.Sin(t * 2.4f) * cavePulse, 1f);
                if (halo != null)
                {
                    // Copying the camera rotation keeps the halo quad facing the viewer.
                    halo.rotation = cam.transform.rotation;
                    // The factor runs from 0.2 to 1.1; at full glow and throb the halo is 17.6 by
                    // 22.
                    halo.localScale = new Vector3(16f, 20f, 1f) * (0.2f + 0.9f * glow * throb);
                }
                if (heartLight != null)
                {
                    heartLight.intensity = 3.4f * glow * throb;
                    heartLight.color = tint;
                }
                // glows and hues are read as parallel arrays, so hues must be at least as long as
                // glows.
                for (int i = 0; i < glows.Length; i++)
                    glows[i].SetColor("_EmissionColor", Color.Lerp(hues[i], tint, 0.5f) * (0.1f + 0.42f * glow * throb));
                heartMat.SetColor("_EmissionColor", Color.Lerp(Color.white, tint, 0.6f) * (0.3f + 0.9f * glow * throb));
                // lamps and lampHue are parallel lists indexed together.
                for (int i = 0; i < lamps.Count; i++)
                {
                    if (lamps[i] == null) continue;
                    // Each lamp is shifted 1.3 rad in phase from the one before, so the lamps do
                    // not flicker in unison.
                    lamps[i].intensity = 2.6f * glow * (0.7f + 0.3f * Mathf.Sin(t * 1.7f + i * 1.3f));
                    lamps[i].color = Color.Lerp(lampHue[i], tint, 0.65f);
                }
                Quaternion face = cam.transform.rotation;
                // glints and glintSize are parallel lists.
                for (int i = 0; i < glints.Count; i++)
                {
                    if (glints[i] == null) continue;
                    // i % 7 cycles the speed through seven values from 1.3 to 3.4. Max drops the
                    // negative half of the wave, so each glint is gone for half its cycle.
                    float sparkle = Mathf.Max(0f, Mathf.Sin(t * (1.3f + i % 7 * 0.35f) + i * 2.1f));
                    // Cubing sharpens the flash, so a sine of 0.5 gives only 0.125. The pulse
                    // factor reaches full strength once cavePulse reaches 0.625.
                    sparkle = sparkle * sparkle * sparkle * caveDim * Mathf.Clamp01(cavePulse * 1.6f);
                    glints[i].rotation = face;
                    glints[i].localScale = Vector3.one * glintSize[i] * sparkle;
                }
                // Needs more than two tips, and both pulse and dim above one half.
                if (cavePulse > 0.5f && caveDim > 0.5f && t >= nextBeam && tips.Count > 2)
                {
                    // The next beam comes after 0.35 to 0.85 s while caveFace is positive,
                    // otherwise after 0.7 to 1.2 s.
                    nextBeam = t + (caveFace > 0f ? 0.35f : 0.7f) + UnityEngine.Random.value * 0.5f;
                    // The integer Random.Range excludes its upper bound. The two picks are
                    // independent, so a beam can start and end on the same tip.
                    Vector3 from = tips[UnityEngine.Random.Range(0, tips.Count)];
                    Vector3 to = tips[UnityEngine.Random.Range(0, tips.Count)];
                    Color beam = new Color(tint.r, tint.g, tint.b, 0.8f);
                    // A beam first drops from a point 3 to 9 units above the heart onto a tip,
                    // then a thinner beam jumps from that tip to another.
                    StartCoroutine(FilmBeamCo(heartAt + Vector3.up * (3f + UnityEngine.Random.value * 6f), from, beam, 0.05f, 0.5f));
                    StartCoroutine(FilmBeamCo(from, to, beam, 0.035f, 0.6f));
                }
                if (cavePulse > 0.5f && caveDim > 0.5f && t >= nextChime)
                {
                    // Chimes come every 2.4 to 5.0 s, at a random pitch between 1.3 and 2.2.
                    nextChime = t + 2.4f + UnityEngine.Random.value * 2.6f;
                    Sfx.Play("ice", 0.16f, 1.3f + UnityEngine.Random.value * 0.9f);
                }
                for (int i = 0; i < heroes.Count; i++)
                {
                    // With neither caveDizzy nor caveFace set, heroes are left at their last
                    // rotation.
                    if (heroes[i] == null || (caveDizzy <= 0f && caveFace <= 0f)) continue;
                    Vector3 at = heroes[i].transform.localPosition;
                    // When dizzy, each hero swings up to ±115° at its own speed and phase.
                    // Otherwise Atan2(dx, dz) gives the yaw that faces heartAt, with 0° along +z.
                    // This compares a local position with heartAt, so both must be in the same
                    // space.
                    float want = caveDizzy > 0f
                        ? Mathf.Sin(t * (0.55f + i * 0.13f) + i * 1.9f) * 115f
                        : Mathf.Atan2(heartAt.x - at.x, heartAt.z - at.z) * Mathf.Rad2Deg;
                    // LerpAngle takes the short way round the 0/360 seam. The turn rate is faster
                    // when facing (3) than when dizzy (2.2).
                    heroYaw[i] = Mathf.LerpAngle(heroYaw[i], want, Mathf.Clamp01(dt * (caveDizzy > 0f ? 2.2f : 3f)));
                    heroes[i].transform.localRotation = Quaternion.Euler(0f, heroYaw[i], 0f);
                }
                yield return null;
            }
        }

        // Keeps the shrine film alive: the idol turns to stone, its eyes wake and
        // blink in pairs, and the light shafts breathe.
        IEnumerator ShrineLife(GameObject idol, Material stone, List<Transform> eyes, List<Transform> shafts)
        {
            float t0 = Time.unscaledTime;
            bool stoned = false;
            float awake = 0f;
            List<float> shaftW = new List<float>();
            // Each shaft's starting width is stored so breathing scales from that width instead of
            // compounding frame by frame.
            foreach (Transform s in shafts) shaftW.Add(s.localScale.x);
            while (filmOn && filmName == "shrine")
            {
                float t = Time.unscaledTime;
                // After 0.6 s, and only once, every renderer under the idol (inactive ones too)
                // gets stone in every material slot.
                if (!stoned && idol != null && t - t0 > 0.6f)
                {
                    stoned = true;
                    foreach (Renderer r in idol.GetComponentsInChildren<Renderer>(true))
                    {
                        // The material array is edited as a copy and assigned back, since changing
                        // elements of the returned array does not update the renderer.
                        Material[] mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++) mats[i] = stone;
                        r.sharedMaterials = mats;
                    }
                    // Animators are frozen at speed 0 and legacy Animation components are
                    // disabled, so the stone pose holds.
                    foreach (Animator an in idol.GetComponentsInChildren<Animator>(true)) an.speed = 0f;
                    foreach (Animation an in idol.GetComponentsInChildren<Animation>(true)) an.enabled = false;
                }
                // awake moves toward shrineEyes at 0.6 per second, so waking fully from 0 to 1
                // takes about 1.7 s.
                awake = Mathf.MoveTowards(awake, shrineEyes, Time.unscaledDeltaTime * 0.6f);
                for (int i = 0; i < eyes.Count; i++)
                {
                    if (eyes[i] == null) continue;
                    // Integer division i / 2 gives eyes 0 and 1 one phase and eyes 2 and 3 the
                    // next, so eyes blink in pairs. The cycle lasts about 4.35 s (1 / 0.23), and
                    // the lid is shut (squashed to 0.1) for about 0.15 s of it.
                    float lid = Mathf.Repeat(t * 0.23f + i / 2 * 0.37f, 1f) < 0.035f ? 0.1f : 1f;
                    // Eye size runs from 0.11 × 0.35 asleep to 0.11 × 1.2 fully awake.
                    eyes[i].localScale = new Vector3(1f, lid, 1f) * 0.11f * (0.35f + 0.85f * awake);
                }
                for (int i = 0; i < shafts.Count; i++)
                {
                    if (shafts[i] == null) continue;
                    Vector3 sc = shafts[i].localScale;
                    // Widths breathe between 0.8 and 1.05 of the stored width, each shaft offset
                    // by 1.7 rad.
                    sc.x = shaftW[i] * (0.8f + 0.25f * Mathf.Sin(t * 0.5f + i * 1.7f));
                    shafts[i].localScale = sc;
                }
                yield return null;
            }
        }

        // Gives a film actor a talking head, if it has one.
        void FilmTalkSetup(GameObject actor, string who)
        {
            if (actor == null) return;
            Transform head = null;
            // Searches inactive children too. The first transform in hierarchy order that is named
            // "Head" or ends in " Head" is used.
            foreach (Transform t in actor.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.EndsWith(" Head") || t.name == "Head") { head = t; break; }
            }
            if (head == null) return;
            // The talker is only added when a head is found, so actors without one stay silent.
            FilmTalker talker = actor.AddComponent<FilmTalker>();
            talker.head = head;
            talker.body = actor.transform;
            StartCoroutine(FilmTalkCo(talker, who));
        }

        /// <summary>
        /// Called from the script side and blocks until the main thread has handled the request. It
        /// returns true only if the film played and was not skipped with skip-all.
        /// </summary>
        internal bool ScriptFilm(string id)
        {
            // Both flags are reset before the id is published. If the tick could Set the event
            // before Reset ran, the caller would wait until cancelled.
            scriptFilmPlayed = false;
            scriptFilmDone.Reset();
            scriptFilmWanted = id;
            // Polling every 100 ms lets a cancelled or vanished script host break the wait.
            while (!scriptFilmDone.Wait(100))
            {
                if (scriptHost == null || scriptHost.Cancel)
                {
                    // Clearing the request stops a later tick from playing a film nobody is
                    // waiting for.
                    scriptFilmWanted = null;
                    throw new OperationCanceledException();
                }
            }
            return scriptFilmPlayed;
        }

        void ScriptFilmTick()
        {
            // Reads and clears the request, so each request is handled on exactly one frame.
            string id = scriptFilmWanted;
            if (id == null) return;
            scriptFilmWanted = null;
            bool seen = beatsSeen.Contains("film_" + id);
            // Short-circuit order means PlayFilm only runs when films are allowed, no reel is
            // playing and the film has not been seen. Its callback sets the result before
            // releasing the caller.
            if (!FilmsAllowed() || filmReel || seen || !PlayFilm(id, delegate
            {
                scriptFilmPlayed = !filmSkipAll; scriptFilmDone.Set();
            }))
            {
                Debug.Log("[Film] " + id + " not shown from the script: allowed " + FilmsAllowed()
                    + " reel " + filmReel + " seen " + seen);
                // A refused film still signals done, with scriptFilmPlayed left false, so the
                // script resumes at once.
                scriptFilmDone.Set();
                return;
            }
            // Marking the film as seen makes later script requests for it refuse.
            beatsSeen.Add("film_" + id);
        }

        // ----- the final approach: the carry, the trail, the chamber (map 88) -----
        bool HasRemains()
        {
            // True if any hero in the party carries an item named RemainsName.
            foreach (Hero h in party) if (h.items.Exists(delegate (Item i) { return i.name == RemainsName; })) return true;
            return false;
        }

        /// <summary>
        /// Station i is done when bit i of the final stage is set; stations 0 and 2 done give 5. An
        /// int holds at most 31 station bits.
        /// </summary>
        bool FinalDone(int i) { return (QuestStage("final") & (1 << i)) != 0; }
        void FinalMark(int i) { questStage["final"] = QuestStage("final") | (1 << i); }

        // Queues title/text pairs as story cards.
        void Cards(params string[] titleAndText)
        {
            // The loop steps in pairs, so an odd trailing string is ignored. Ids are final0,
            // final2 and so on, restarting with each call.
            for (int i = 0; i + 1 < titleAndText.Length; i += 2)
                cardQueue.Enqueue(new Beat { id = "final" + i, title = titleAndText[i], text = titleAndText[i + 1] });
        }

        void NamtarRemainsFound()
        {
            // Once any station bit is set the stage is non-zero, so the remains cannot be handed
            // out again mid-run.
            if (HasRemains() || QuestStage("final") != 0) return;
            GiveItem(new Item { name = RemainsName });
            if (map != null && map.id == FinalMapId)
            {
                // On the final map the view is snapped to direction 0 at once, so yaw, targetYaw
                // and the camera agree.
                dir = 0;                   // facing where the run is: straight down the corridor
                targetYaw = yaw = 0f;
                if (cam != null) cam.transform.rotation = Quaternion.identity;
            }
            questStage["final"] = 0;
            Cards(
                "What Is Left of Namtar", "The body is small, and it will not stay cold. Something in it still beats, slow as a buried drum. Namtar was never born of Dilmun: he climbed out of the Pit of Magan, and that is where he has to go back. North along the wall, across the burning ground, over the narrow bridge, to the finger of rock above the Pit. Everything that is left of his army knows it too.");
            Say("Carry Namtar's remains to the finger of rock above the Pit.");
        }

        // Cards play one after another; under finaleAuto an open card closes
        // itself once it has been read.
        bool CardsTick()
        {
            // With finaleAuto, a card closes itself only after its text is fully shown and a read
            // time has passed. For 330 characters that is 330 / 55 + 3.5 = 9.5 s.
            if (beatOpenFlag && finaleAuto && beat != null && BeatShown() >= beat.text.Length
                && Time.unscaledTime - beatStart > beat.text.Length / 55f + 3.5f)
                beatOpenFlag = false;
            // Returns true only on the frame a new card opens, which makes FinalTick skip the rest
            // of that frame.
            if (!beatOpenFlag && cardQueue.Count > 0)
            {
                Beat b = cardQueue.Dequeue();
                beat = b; beatStart = Time.unscaledTime; beatOpenFlag = true; beatReplay = true;
                return true;
            }
            return false;
        }

        // The body, carried in front of the camera while exploring.
        void CarriedBodyTick()
        {
            // The body shows only while exploring with the remains and no finale, pit, arena or
            // credits is active. Any of those removes it on the next tick.
            bool wanted = cam != null && map != null && state == State.Explore && HasRemains()
                && !finaleBusy && !pitOn && !arenaOn && !creditsOpen;
            if (wanted && carriedBody == null)
            {
                List<Material> mats; FoeModel model;
                // Parented to the camera, so the pose below is in camera space and the body
                // follows every turn.
                carriedBody = PitMakeBody(out model, out mats, 1.5f, null, cam.transform);
                var glow = new GameObject("Body glow").AddComponent<Light>();
                glow.transform.SetParent(carriedBody.transform, false); glow.type = LightType.Point;
                glow.range = 6f; glow.color = new Color(0.95f, 0.35f, 0.7f); glow.intensity = 1.4f;
            }
            if (carriedBody == null) return;
            // Destroyed rather than hidden, so it is rebuilt fresh the next time it is wanted.
            if (!wanted) { Destroy(carriedBody); carriedBody = null; return; }
            float t = Time.unscaledTime;
            carriedBody.transform.localPosition = new Vector3(
                0.05f, -0.66f + Mathf.Sin(t * 1.7f) * 0.012f, 0.98f);
            carriedBody.transform.localRotation = Quaternion.Euler(10f, 18f, -88f);
            carriedBody.transform.localScale = Vector3.one * 0.62f;
        }

        void FinalTick()
        {
            // Runs before the state check, so the body is also removed outside exploration.
            CarriedBodyTick();
            if (map == null || state != State.Explore) return;
            // Portal and station logic wait on frames where a card opens.
            if (CardsTick()) return;
            PortalTick();
            if (finaleBusy || map.id != FinalMapId || ScriptRunning || Moving() || beatOpenFlag
                || questDlg != null || !HasRemains()) return;
            // The row-major cell index only changes when the party enters a new cell, so a station
            // triggers once per entry.
            int cell = gy * map.width + gx;
            if (cell == lastFinalCell) return;
            lastFinalCell = cell;
            // The ledge cell is checked before the stations and starts the ritual whatever
            // stations remain.
            if (gx == FinalEdgeX && gy == FinalEdgeY) { StartCoroutine(FinaleRitual()); return; }
            for (int i = 0; i < FinalStations.Length; i++)
            {
                FinalStation s = FinalStations[i];
                // Bounds are inclusive. The first undone station whose rectangle holds the party
                // wins.
                if (!FinalDone(i) && gx >= s.x0 && gx <= s.x1 && gy >= s.y0 && gy <= s.y1)
                { FinalStationHit(i); return; }
            }
        }

        // A warning in the log and as two still floaters mid-screen.
        void FinalWarn(string headline, string detail)
        {
            Say(headline + " " + detail);
            Color c = new Color(1f, 0.82f, 0.45f);
            floaters.Add(new Floater { text = headline, pos = new Vector2(640f, 200f), color = c, still = true, age = -3f });
            // An empty detail adds only the headline floater.
            if (detail.Length > 0)
                floaters.Add(new Floater { text = detail, pos = new Vector2(640f, 236f), color = c, still = true, age = -3f });
            Sfx.Play("whoosh", 0.5f, 0.6f);
        }

        // The cairn rests and restocks the party; every other station is a fight.
        void FinalStationHit(int i)
        {
            string id = FinalStations[i].id;
            if (id == "cairn")
            {
                // The cairn is marked at once, unlike fight stations, which are marked only after
                // a win.
                FinalMark(i);
                foreach (Hero h in party)
                {
                    // Every hero is brought back to full health, stun and power, including the
                    // dead.
                    if (!h.Alive) h.health = Mathf.Max(1, h.maxHealth / 2);
                    h.health = h.maxHealth;
                    h.stun = h.maxStun;
                    h.power = h.maxPower;
                }
                GiveItem(Items.Dragonstone());
                GiveItem(Items.Dragonstone());
                GiveScroll("Major Heal");
                GiveScroll("Fire Storm");
                Cards("A Pilgrims' Cairn", "Someone piled these stones long before Namtar. In the hollow beneath them lie the small gifts of travellers who never reached the Pit: a few stones that hold a charge, two scrolls kept dry in oilcloth. You rest. The wounds close, the breath comes back. The body in your arms is heavier now, and hotter, and it has begun to whisper.");
                Sfx.Play("levelup", 0.8f, 1f);
                // Saving right after the rest gives a restore point partway along the trail.
                Autosave();
                return;
            }
            string warning;
            switch (id)
            {
                case "dead": warning = "The dead of the Pit rise out of the rock to take him back!"; break;
                case "wardens": warning = "The Gate of the Wardens: Namtar's captains bar the road."; break;
                case "hounds": warning = "At the head of the bridge, the hounds of the Pit are waiting."; break;
                default: warning = "Namtar's brood will not let go of the body without a fight!"; break;
            }
            FinalWarn(warning, "");
            // Foes are chosen by station index, not by id.
            forcedFoes = Bestiary.FinalWave(i);
            // The delegate captures i, so only a won fight sets the bit. A fled or lost fight
            // leaves the station armed.
            questFightNext = delegate
            {
                FinalMark(i);
                Say("The way is clear.");
            };
            QueueCombat(warning, null);
        }

        internal bool NeverSlip(int group)
        {
            // Returns true only for the listed map and group pairs, and for every group on map 99.
            if (map == null) return false;
            if (map.id == FinalBattleMapId && group >= 6 && group <= 10) return true;
            if (map.id == 99) return true;
            if (map.id == 105 && group == 2) return true;
            if (map.id == 71 && group == 2) return true;
            if (map.id == 84 && group == 14) return true;
            if (map.id == 102 && group == 4) return true;
            return false;
        }

        // North up the west wall, east along row 6, then south to the ledge at (20,13).
        static Vector2Int[] BuildFinalRoute()
        {
            // Builds 30 cells from (8,16) to (20,13): 11 going up, 12 going east, 7 going down.
            // Each cell touches the one before it.
            List<Vector2Int> route = new List<Vector2Int>();
            for (int y = 16; y >= 6; y--) route.Add(new Vector2Int(8, y));
            for (int x = 9; x <= 20; x++) route.Add(new Vector2Int(x, 6));
            for (int y = 7; y <= 13; y++) route.Add(new Vector2Int(20, y));
            return route.ToArray();
        }

        void FinaleTrailBuild()
        {
            finaleTrail = new GameObject("Finale trail");
            // Parented to the dungeon, so the trail goes away with the dungeon.
            finaleTrail.transform.SetParent(dungeon.transform, false);
            finaleTrailRunes.Clear();
            // Every route cell except the last gets a rune, 29 in all; the last cell is the ledge
            // under the portal.
            for (int i = 0; i < FinalRoute.Length - 1; i++)
            {
                Vector3 c = DungeonBuilder.CellCenter(FinalRoute[i].x, FinalRoute[i].y);
                GameObject rune = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The collider is removed so the rune quads do not block movement.
                Destroy(rune.GetComponent<Collider>());
                rune.transform.SetParent(finaleTrail.transform, false);
                rune.transform.position = c + new Vector3(0f, 0.06f, 0f);
                // Lying flat, just 0.06 above the cell centre.
                rune.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                rune.transform.localScale = Vector3.one * 1.5f;
                Renderer r = rune.GetComponent<Renderer>();
                r.sharedMaterial = PitSprite(PitGlowTex(), new Color(0.72f, 0.35f, 1f, 0.9f), 3000);
                // The renderers are kept so PortalTick can ripple their alpha.
                finaleTrailRunes.Add(r);
                // A light on every fourth rune (indices 0, 4, … 28) gives 8 lights along the
                // trail.
                if (i % 4 == 0)
                {
                    var gl = new GameObject("Rune light").AddComponent<Light>();
                    gl.transform.SetParent(finaleTrail.transform, false);
                    gl.transform.position = c + new Vector3(0f, 1.3f, 0f);
                    gl.type = LightType.Point; gl.range = 6f; gl.intensity = 1.1f;
                    gl.color = new Color(0.7f, 0.35f, 1f);
                }
            }
        }

        // The route cell nearest the party.
        int FinalRouteIndex()
        {
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < FinalRoute.Length; i++)
            {
                // Uses Manhattan distance. The strict less-than gives ties to the earlier route
                // cell.
                float d = Mathf.Abs(FinalRoute[i].x - gx) + Mathf.Abs(FinalRoute[i].y - gy);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        void DrawFinaleBanner()
        {
            int idx = FinalRouteIndex();
            // Standing on the nearest route cell aims at the one after it; otherwise the banner
            // points back onto the route.
            Vector2Int next = FinalRoute[Mathf.Min(FinalRoute.Length - 1,
                idx + (FinalRoute[idx].x == gx && FinalRoute[idx].y == gy ? 1 : 0))];
            if (gx == FinalRoute[FinalRoute.Length - 1].x && gy == FinalRoute[FinalRoute.Length - 1].y)
                next = FinalRoute[FinalRoute.Length - 1];
            int dx = next.x - gx, dy = next.y - gy;
            // Facing and right vectors come from dir and (dir + 1) & 3, which wraps 3 back to 0.
            int fx = Dx[dir], fy = Dy[dir];
            int rx = Dx[(dir + 1) & 3], ry = Dy[(dir + 1) & 3];
            // Dot products project the offset onto facing and right. With facing (1,0) and next at
            // dx 0, dy 1, ahead is 0 and side is 1, so the banner says to your right (assuming
            // index dir + 1 lies to the right).
            int ahead = dx * fx + dy * fy, side = dx * rx + dy * ry;
            // Ties between ahead and side favour the ahead wording.
            string which = Mathf.Abs(ahead) >= Mathf.Abs(side)
                ? (ahead > 0 ? "straight ahead" : "turn around")
                : (side > 0 ? "to your right" : "to your left");
            // Counts the route cells left after the nearest one: 29 at the start, 0 on the ledge.
            int steps = FinalRoute.Length - 1 - idx;
            GUIStyle h = new GUIStyle(bold) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            // The title pulses from violet to white about every 2.1 s.
            h.normal.textColor = Color.Lerp(new Color(0.8f, 0.5f, 1f), Color.white,
                0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f));
            GUI.color = new Color(0f, 0f, 0f, 0.62f);
            GUI.DrawTexture(new Rect(350f, 8f, 580f, 58f), white);
            GUI.color = Color.white;
            GUI.Label(new Rect(350f, 10f, 580f, 28f), "Carry Namtar's remains to the Pit", h);
            GUIStyle s = new GUIStyle(small) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            s.normal.textColor = new Color(0.9f, 0.85f, 1f);
            GUI.Label(new Rect(350f, 38f, 580f, 24f), which + "  -  follow the violet runes  -  " + steps + " steps", s);
        }

        // A pulsing mote on the minimap where the route ends, clamped to its edge
        // when out of view.
        void DrawFinaleBeacon(Rect mr)
        {
            if (!FinaleLock || map == null || map.id != FinalMapId) return;
            Vector2Int end = FinalRoute[FinalRoute.Length - 1];
            // The minimap shows 15 cells across, so cs is pixels per cell.
            float cs = mr.width / 15f;
            float dx = (end.x - gx) * cs, dy = (end.y - gy) * cs;
            Vector2 p = mr.center + new Vector2(dx, dy);
            // Clamping to a square inset 7 px from the edge keeps the mote on the map when the end
            // is out of view. With a width of 150, cs is 10 and an end 12 cells east would sit 120
            // px out, but it is held at 68.
            float inner = mr.width * 0.5f - 7f;
            p.x = Mathf.Clamp(p.x, mr.center.x - inner, mr.center.x + inner);
            p.y = Mathf.Clamp(p.y, mr.center.y - inner, mr.center.y + inner);
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            GUI.color = new Color(0.8f, 0.4f, 1f, 0.35f + 0.4f * pulse);
            GUI.DrawTexture(new Rect(p.x - 12f, p.y - 12f, 24f, 24f), white);
            GUI.color = new Color(1f, 0.95f, 1f, 1f);
            GUI.DrawTexture(new Rect(p.x - 4f, p.y - 4f, 8f, 8f), white);
            GUI.color = Color.white;
        }

        // The portal over the ledge and the rune trail leading to it, shown while
        // the remains are carried on map 88.
        void PortalTick()
        {
            // Runs only on the final map with a dungeon built, and not during the pit scene.
            if (map == null || map.id != FinalMapId || pitOn || dungeon == null) return;
            bool wanted = HasRemains() && !finaleBusy;
            if (wanted && finalePortal == null)
            {
                GameObject prefab = Resources.Load<GameObject>("ETFX/Prefabs/Interactive/Portals/VortexPortal/VortexPortalPurple");
                // If the prefab fails to load, nothing is built and the trail waits too, since the
                // trail is built only alongside the portal.
                if (prefab == null) return;
                finalePortal = Instantiate(prefab, dungeon.transform);
                finalePortal.name = "Finale portal";
                if (finaleTrail == null) FinaleTrailBuild();
                finalePortal.transform.position = DungeonBuilder.CellCenter(FinalEdgeX, FinalEdgeY) + new Vector3(0f, 1.2f, 0f);
                finalePortal.transform.localScale = Vector3.one * 0.8f;
                var glow = new GameObject("Portal light").AddComponent<Light>();
                glow.transform.SetParent(finalePortal.transform, false);
                // The light sits 0.6 in front of the portal's local face.
                glow.transform.localPosition = new Vector3(0f, 0f, -0.6f);
                glow.type = LightType.Point; glow.range = 13f; glow.intensity = 2.4f;
                glow.color = new Color(0.75f, 0.4f, 1f);
                finalePortalLight = glow;
            }
            if (finalePortal == null) return;
            if (wanted)
            {
                // The flattened direction turns the portal only about the vertical. The 90° tilt
                // stands the prefab up toward the camera.
                Vector3 toCam = cam.transform.position - finalePortal.transform.position;
                toCam.y = 0f;
                // Skipped when the camera is almost over the portal, where LookRotation would get
                // a near-zero vector.
                if (toCam.sqrMagnitude > 0.01f)
                    finalePortal.transform.rotation = Quaternion.LookRotation(toCam) * Quaternion.Euler(90f, 0f, 0f);
                if (finalePortalLight != null)
                    finalePortalLight.intensity = 1.5f + Mathf.PerlinNoise(Time.time * 2f, 0.3f) * 0.9f;
                for (int i = 0; i < finaleTrailRunes.Count; i++)
                {
                    if (finaleTrailRunes[i] == null) continue;
                    Color c = finaleTrailRunes[i].sharedMaterial.color;
                    // Alpha waves between 0.3 and 1. The -0.6 × i phase moves the crest toward the
                    // ledge at about 6.7 runes per second.
                    c.a = 0.3f + 0.7f * Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f - i * 0.6f));
                    finaleTrailRunes[i].sharedMaterial.color = c;
                }
                return;
            }
            // Once the remains are gone or the finale starts, the portal, trail and rune list are
            // all removed together.
            Destroy(finalePortal);
            finalePortal = null;
            if (finaleTrail != null)
            {
                Destroy(finaleTrail);
                finaleTrail = null;
                finaleTrailRunes.Clear();
            }
        }

        // ----- the finger of rock: the ledge, the journey, the pit (map 88 -> 97) -----
        bool FinaleLock { get { return finaleBusy || pitOn || (party != null && HasRemains()); } }

        // Put every place and its marker away for the finale.
        void HidePlacesForFinale()
        {
            // Clears the hovered place, the open places panel and any pending transfer before
            // hiding roots and markers.
            hot = null; placesOpen = false; pendingTransfer = null;
            foreach (Place p in places)
            {
                if (p.root != null && p.root.activeSelf) p.root.SetActive(false);
                if (p.marker != null && p.marker.activeSelf) p.marker.SetActive(false);
            }
        }

        IEnumerator FinaleRitual()
        {
            // Setting this first makes FinalTick stop triggering, and makes PortalTick and
            // CarriedBodyTick remove the portal, trail and body.
            finaleBusy = true;
            HidePlacesForFinale();
            Cards("The Finger of Rock", "The rock ends in a ledge, and beyond the ledge a stair. It climbs out of the cavern toward a red glow and a wind that smells of rain. The body is hot against your chest now, and it no longer lies still.");
            while (cardQueue.Count > 0 || beatOpenFlag) yield return null;
            // Yielding the nested coroutine waits for the whole pit scene.
            yield return PitScene();
            Cards(
                "The Pit Closes", "The stone shudders. Cracks run through the cavern like the veins of a leaf, and the heat drains out of the air. Far above, in the cells of Purgatory and the streets of Byzanople, people who do not know why look up from what they are doing, and breathe easier.",
                "Dilmun", "It will take years to rebuild. But no one will ever again be sold for coin to a god in a hole. You walked out of Purgatory with nothing. You walk back into the light with a name.");
            while (cardQueue.Count > 0 || beatOpenFlag) yield return null;
            // Saves once the closing cards are gone, just before the credits open.
            Autosave();
            creditsOpen = true;
            creditsStart = Time.unscaledTime;
            finaleBusy = false;
        }

        void CreditsInput()
        {
            float t = Time.unscaledTime - creditsStart;
            // Roll length is 10 s plus 0.9 s per line, so 40 lines give 46 s.
            float length = 6f + CreditLines.Length * 0.9f + 4f;
            bool pressed = Input.anyKeyDown || Input.GetMouseButtonDown(0);
            // A key press only closes the credits after 4 s and within the last 3 s of the roll.
            // finaleAuto closes them 3 s after the end, and Escape closes them at any time.
            if ((pressed && t > 4f && t > length - 3f)
                || (finaleAuto && t > length + 3f)
                || (pressed && Input.GetKeyDown(KeyCode.Escape)))
            {
                creditsOpen = false;
                state = State.Title;
            }
        }
    }
}
