/*
 * Builds the lake ferry, works out and casts spells from charged items, and runs the cutscene
 * machinery. FilmBegin saves the hero's camera pose, picks or creates filmRoot and starts
 * FilmCamLoop. Each frame, that loop eases the camera toward the filmPos, filmLook and filmFov
 * targets that scene coroutines set through FilmCam, FilmDolly and FilmRun. FilmSay and FilmNote
 * put captions into filmCap, and DrawFilm types them on with FilmShown and draws them over fades
 * and letterbox bars. FilmEnd must close each FilmBegin: clearing filmOn stops every film loop,
 * created objects are destroyed and the view is put back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // The ferry at the lake's landing: a raft with a rowing boat moored
        // alongside, a lantern on its post and the ferryman aboard.
        private void FerryBuild()
        {
            // Builds only on map id 70 with a dungeon present. The raft is a child of the dungeon
            // object, so it is hidden along with it when a staged film deactivates the dungeon.
            if (map == null || map.id != 70 || dungeon == null) return;
            // The raft's origin is the centre of the ferry cell, and every PitBox offset below is
            // local to it.
            Vector3 at = DungeonBuilder.CellCenter(FerryX, FerryY);
            var raft = new GameObject("Ferry").transform;
            raft.SetParent(dungeon.transform, false);
            raft.position = at;
            // Three materials are shared by all the boxes: plank for decking, beam for posts and
            // rails, and pale for the thin strip at the boat end.
            var plank = Scenery.Lit(new Color(0.45f, 0.31f, 0.18f), 0.1f);
            var beam = Scenery.Lit(new Color(0.28f, 0.19f, 0.11f), 0.1f);
            var pale = Scenery.Lit(new Color(0.62f, 0.55f, 0.38f), 0.05f);
            // The deck is 2.2 by 1.5 and centred at x 0.2, so it spans x from -0.9 to 1.3, with
            // its top at 0.12.
            PitBox(raft, new Vector3(0.2f, 0.07f, 0f), new Vector3(2.2f, 0.1f, 1.5f), plank);
            // Six cross beams at 0.4 spacing (x = -0.8, -0.4, 0, 0.4, 0.8, 1.2), each 0.02 thick
            // and centred at 0.13, so they sit right on the deck top.
            for (int i = 0; i < 6; i++)
                PitBox(raft, new Vector3(-0.8f + i * 0.4f, 0.13f, 0f), new Vector3(0.05f, 0.02f, 1.5f), beam);
            // On each long side (z = ±0.7) there is a 0.9 post at x 1.15 near the boat and a 0.7
            // post at x -0.5; both start at the deck.
            foreach (float z in new[] { -0.7f, 0.7f })
            {
                PitBox(raft, new Vector3(1.15f, 0.45f, z), new Vector3(0.12f, 0.9f, 0.12f), beam);
                PitBox(raft, new Vector3(-0.5f, 0.35f, z), new Vector3(0.1f, 0.7f, 0.1f), beam);
            }

            // The boat is a child of the raft, so it follows the raft, while FerryBob moves it on
            // its own.
            var boat = new GameObject("Rowing boat").transform;
            boat.SetParent(raft, false);
            // At x 1.55 the boat lies just past the raft's edge at 1.3, sitting slightly lower.
            boat.localPosition = new Vector3(1.55f, -0.02f, 0f);
            PitBox(boat, new Vector3(0f, 0.12f, 0f), new Vector3(1f, 0.1f, 1.9f), plank);
            // Hull sides at x ±0.46 run the full 1.9 length.
            foreach (float x in new[] { -0.46f, 0.46f })
                PitBox(boat, new Vector3(x, 0.3f, 0f), new Vector3(0.08f, 0.34f, 1.9f), beam);
            // End boards at z ±0.98 close the hull across its 1.9 length.
            foreach (float s in new[] { -1f, 1f })
                PitBox(boat, new Vector3(0f, 0.3f, s * 0.98f), new Vector3(0.95f, 0.34f, 0.08f), beam);
            // Two thwarts across the hull at z ±0.4.
            foreach (float z in new[] { -0.4f, 0.4f })
                PitBox(boat, new Vector3(0f, 0.34f, z), new Vector3(0.9f, 0.05f, 0.2f), plank);
            // The lantern pole at z -0.85 rises from 0.2 to 1.4.
            PitBox(boat, new Vector3(0f, 0.8f, -0.85f), new Vector3(0.05f, 1.2f, 0.05f), beam);

            // The light is parented to the boat, so it moves with the boat's bobbing.
            var lantern = new GameObject("Ferry lantern").AddComponent<Light>();
            lantern.transform.SetParent(boat, false);
            lantern.transform.localPosition = new Vector3(0f, 1.35f, -0.85f);
            lantern.type = LightType.Point;
            lantern.range = 6f;
            lantern.intensity = 1.1f;
            lantern.color = new Color(1f, 0.72f, 0.4f);
            // A bright cube sits at the same local point as the light, so the light seems to come
            // from it.
            PitBox(boat, new Vector3(0f, 1.35f, -0.85f), new Vector3(0.12f, 0.16f, 0.12f),
                   Scenery.Lit(new Color(1f, 0.8f, 0.45f), 0.8f));
            PitBox(raft, new Vector3(1.2f, 0.18f, 0f), new Vector3(0.5f, 0.025f, 0.03f), pale);

            // The ferryman is handed the raft, not the boat. Person may return null, which is why
            // the rename is guarded.
            var man = Scenery.Person(raft, new Vector3(0.1f, 0.12f, 0.35f), -90f, 77,
                                     Scenery.Role.Peasant, "boatman ferryman");
            if (man != null) man.name = "Ferryman";
            // FerryBob receives the boat's starting local y as its rest height.
            boat.gameObject.AddComponent<FerryBob>().baseY = boat.localPosition.y;
        }

        // Which spell an item casts, read off the item's .ITX template: byte 6 is the id
        // into SpellIdNames.
        //
        // Returns null for anything that is not a usable combat spell: the books (0x80 and
        // 0x83), ids with no spell behind them, spells not castable in combat, and summons.
        private SpellDef ItemSpell(Item it)
        {
            // Items that cannot hold charges never cast. The template is found by name first, then
            // by Title, and a null string is swapped out so TryGetValue never gets a null key.
            if (it == null || !it.Chargeable) return null;
            if (!itemTemplates.TryGetValue(it.name ?? "", out var b)
                && !itemTemplates.TryGetValue(it.Title ?? "", out b)) return null;
            // b[6] is a byte, so id falls in 0 to 255. The length check below drops any id past
            // the end of SpellIdNames.
            int id = b[6];
            if (id == 0x80 || id == 0x83) return null;
            if (id >= SpellIdNames.Length || SpellIdNames[id] == null) return null;
            var sp = Spells.ForScroll(SpellIdNames[id]);
            if (sp == null || !sp.InCombat || sp.kind == SpellKind.Summon) return null;
            return sp;
        }

        // Items whose title starts with "Dragon" cast at level 3, anything else at level 2.
        private static int ItemSpellPower(Item it)
        {
            // A null item or a null title gives 2.
            return it != null && it.Title != null && it.Title.StartsWith("Dragon") ? 3 : 2;
        }

        // A spell cast from the item menu: the same casting the SPELL command does.
        private void PickItemSpell(Item it, SpellDef sp)
        {
            // The actor is read before any state changes. It is the caster for spells that need no
            // target.
            var a = Acting;
            // Closing the item menu and clearing combatItem hands control to the spell flow.
            // castingItem stays set so SpendItemCharge can find the source.
            itemMenu = false;
            combatItem = null;
            castingItem = it;
            spell = sp;
            // Variable spells take the item's power, and fixed spells keep their own. For example,
            // a variable spell from an item titled "Dragon Rod" casts at 3.
            spellPower = sp.variable ? ItemSpellPower(it) : sp.power;
            // Foe spells wait for a target among the living foes, whose count goes to BeginAction.
            // Ally spells set pending and wait for an ally pick. Anything else casts at once with
            // no target and ends the hero's turn.
            if (sp.NeedsFoe)
                BeginAction(Pending.SpellFoe, foes.FindAll(f => f.Alive).Count);
            else if (sp.NeedsAlly)
                pending = Pending.SpellAlly;
            else { CastSpell(a, sp, spellPower, null, null); EndHeroTurn(); }
        }

        // Spend a charge of the item being cast from; nothing if there is none.
        private void SpendItemCharge()
        {
            // castingItem is set by PickItemSpell. When it is null, nothing is spent and nothing
            // is said.
            var it = castingItem;
            if (it == null) return;
            // The count is clamped so it never goes below zero. At 0 it stays 0, and the message
            // still reports "0 of" the maximum.
            it.charges = Mathf.Max(0, it.charges - 1);
            Say("The " + it.Title + " has " + it.charges + " of " + it.maxCharges + " charges left.");
        }


        // ---------- the film ----------
        //
        // Set-piece cutscenes shot out of the real 3D world. The dungeon is parked,
        // a scene is built above the map, and the camera drives through it —
        // ease-in/ease-out, snap cuts, zooms, and screen shake that always decays to
        // nothing. Letterbox bars, fades and subtitles go on top.
        //
        // The scene is built on demand and torn down after; the view returns to
        // where it was.

        /// <summary>The hall currently standing in for the world, whatever made it.</summary>
        private Transform FR => filmRoot.transform;

        // Common begin/end so callers don't have to remember the bookkeeping
        // (parking the world, ducking music, restoring the torch in FilmEnd).
        private void FilmBegin(string name, bool staged, int sky = 0,
                               bool inHall = false)
        {
            // Every field read by FilmCamLoop and DrawFilm is reset here, so nothing carries over
            // from an earlier film. filmOn must be true before the loop starts, because the loop
            // exits as soon as it is false.
            filmOn = true;
            filmName = name;
            filmStaged = staged;
            filmInHall = inHall;
            filmSkipAll = false;
            filmNext = false;
            filmCap = null; filmWho = null;
            filmCapHold = false;
            filmBars = 0f; filmWhite = 0f; filmBlack = 0f; filmShake = 0f;
            filmEase = 2.2f;
            filmFlicker.Clear(); filmFlickerBase.Clear(); filmLoose.Clear();
            // Make sure leftover windows are closed before this one takes over.
            sheetOpen = false; placesOpen = false; chartOpen = false;
            journalOpen = false;
            walkDirs.Clear(); walkTarget = null; resumeTarget = null;
            pendingTransfer = null; questDlg = null;
            // The hero's target, yaw and facing are saved so FilmEnd can restore them after a film
            // outside the hall.
            filmSavedTarget = targetPos; filmSavedYaw = targetYaw; filmSavedDir = dir;
            // Cut into the hall only if it is standing.
            filmInHall = inHall && hallRoot != null;
            // In the hall, the hall's own root is reused, and FilmEnd leaves it standing.
            if (filmInHall) { filmRoot = hallRoot; filmBase = pitOrigin; }
            else if (staged)
            {
                // A staged film builds a fresh root at pitOrigin and hides the dungeon and torch.
                // It raises the far clip to 700, and FilmEnd sets it back to 80.
                filmRoot = new GameObject("Film " + name);
                filmBase = pitOrigin;
                filmRoot.transform.position = filmBase;
                if (dungeon != null) dungeon.SetActive(false);
                if (torch != null) torch.enabled = false;
                cam.farClipPlane = 700f;
                // Clearing the cast and model tables means FilmModel and FilmActing only find
                // entries added after this point.
                hallCast.Clear(); hallModels.Clear();
                // A sky value of 1 or 2 calls PitSky, with true only for 2. A value of 0 sets a
                // near-black solid background, flat ambient light and thin exponential fog.
                if (sky > 0) PitSky(sky == 2);
                else
                {
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = new Color(0.02f, 0.02f, 0.03f);
                    RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                    RenderSettings.ambientLight = new Color(0.2f, 0.19f, 0.2f);
                    RenderSettings.fog = true;
                    RenderSettings.fogMode = FogMode.Exponential;
                    RenderSettings.fogDensity = 0.012f;
                    RenderSettings.fogColor = new Color(0.04f, 0.04f, 0.05f);
                }
            }
            else
            {
                // An unstaged film leaves the world in place and uses a root at the origin, so its
                // local positions are world positions.
                filmRoot = new GameObject("Film " + name);
                filmBase = Vector3.zero;       // the tavern stays where it was
                filmRoot.transform.position = Vector3.zero;
            }
            // The loop's targets start from the camera as it is now, relative to filmBase, looking
            // 5 units ahead, so the first frames do not jump.
            filmPos = cam.transform.position - filmBase;
            filmLook = filmPos + cam.transform.forward * 5f;
            filmFov = filmFovNow = cam.fieldOfView;
            filmRot = cam.transform.rotation;
            // Duck the music under the scene, less so for a reel.
            Music.Duck = filmReel ? 0.9f : 0.45f;
            Debug.Log("[Film] begin " + name);
            if (filmReel) reelInT0 = Time.unscaledTime;   // reel clock (see FilmReel)
            StartCoroutine(FilmCamLoop());
        }
        private void FilmEnd()
        {
            // A second call does nothing, because filmOn is already false.
            if (!filmOn) return;
            Debug.Log("[Film] end " + filmName + (filmSkipAll ? " (skipped)" : ""));
            if (filmReel) ReelFreeze();
            // Clearing filmOn ends FilmCamLoop at its next check and stops any FilmWait, FilmRun
            // or FilmSay loop.
            filmOn = false;
            filmCap = null; filmWho = null;
            filmBars = 0f; filmWhite = 0f; filmBlack = 0f; filmShake = 0f;
            Music.Duck = 1f;
            // Time scale goes back to 1 whatever a scene set it to.
            Time.timeScale = 1f;
            // Everything in filmLoose is destroyed whether or not the root is. Entries that are
            // already destroyed are skipped.
            foreach (var o in filmLoose) if (o != null) Object.Destroy(o);
            filmLoose.Clear();
            filmFlicker.Clear(); filmFlickerBase.Clear();
            // A hall root belongs to the hall and is kept. A created root is destroyed together
            // with everything built under FR.
            if (filmRoot != null && !filmInHall) Object.Destroy(filmRoot);
            filmRoot = null;
            // Page cut: resume the hall at the hero's place, no scene restart.
            if (filmInHall)
            {
                // After a hall film, the camera goes to hallPark facing yaw 0 and direction 0
                // rather than to the saved pose.
                targetPos = pitOrigin + hallPark;
                targetYaw = yaw = 0f; dir = 0;
                cam.transform.position = targetPos;
                cam.transform.rotation = Quaternion.Euler(0f, targetYaw, 0f);
                cam.fieldOfView = BaseFov;
            }
            else
            {
                // Only a staged film hid the world, so only it has to restore the sky, storm
                // state, dungeon, torch, atmosphere and the 80 far clip.
                if (filmStaged)
                {
                    if (pitSkyRoot != null) Object.Destroy(pitSkyRoot);
                    pitStorm = false; pitStorm01 = 0f;
                    hallCast.Clear(); hallModels.Clear();
                    if (dungeon != null) dungeon.SetActive(true);
                    if (torch != null) torch.enabled = true;
                    if (map != null) DungeonBuilder.Atmosphere(map.id, cam, torch);
                    cam.farClipPlane = 80f;
                }
                // Restores the pose saved by FilmBegin.
                targetPos = filmSavedTarget;
                targetYaw = yaw = filmSavedYaw;
                dir = filmSavedDir;
                cam.transform.position = targetPos;
                cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                cam.fieldOfView = BaseFov;
            }
            // After the film, input is held off for 0.4 seconds of unscaled time, and the move-key
            // guard is set too.
            fade = 1f;
            moveKeyGuard = true;
            uiBlockedUntil = Time.unscaledTime + 0.4f;
        }

        private IEnumerator FilmCamLoop()
        {
            // Runs once per frame on unscaled time, so it keeps working at any timeScale until
            // filmOn is false.
            while (filmOn)
            {
                float dt = Time.unscaledDeltaTime;
                // These presses only set filmNext. FilmSay decides what a press means.
                if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)
                    || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetMouseButtonDown(0))
                    filmNext = true;

                // The camera keeps moving — nothing in a cutscene is static —
                // even while the reader sits on the current line.
                Vector3 cur = cam.transform.position - filmBase;
                // Each frame the camera covers dt * filmEase of the remaining distance; at 60 fps
                // with ease 2.2 that is about 3.7%. A cut jumps straight to filmPos.
                Vector3 eased = filmCutNow ? filmPos :
                    Vector3.Lerp(cur, filmPos, Mathf.Clamp01(dt * filmEase));
                // Ease any subtitle tilt in and out so it reads as a camera
                // choice, not a half-second snap.
                filmCapTilt = Mathf.MoveTowards(filmCapTilt,
                    filmCap != null ? 1f : 0f, dt * 1.5f);
                // A near-zero look vector would break LookRotation, so it falls back to forward.
                Vector3 look = filmLook - eased;
                if (look.sqrMagnitude < 0.0001f) look = Vector3.forward;
                // A nod toward the eye line while a subtitle is up.
                Quaternion tr = Quaternion.LookRotation(look)
                    * Quaternion.Euler(filmFovNow * 0.14f * filmCapTilt, 0f, 0f);
                // The caption nod tilts about x by fov * 0.14 * filmCapTilt degrees; at fov 60
                // with a caption fully up that is 8.4. Rotation eases slightly faster than
                // position.
                filmRot = filmCutNow ? tr :
                    Quaternion.Slerp(filmRot, tr,
                        Mathf.Clamp01(dt * (filmEase + 0.8f)));
                // The field of view eases at a fixed rate of 3 per second, or snaps on a cut.
                filmFovNow = filmCutNow ? filmFov :
                    Mathf.Lerp(filmFovNow, filmFov, Mathf.Clamp01(dt * 3f));
                // A cut lasts one frame. The flag is cleared only after position, rotation and
                // field of view have all snapped.
                filmCutNow = false;
                // Shake offsets only the drawn camera, not targetPos. It decays linearly at 0.25
                // per second, so a shake of 0.5 dies out in 2 seconds.
                Vector3 shake = filmShake > 0.0005f ? Random.insideUnitSphere * filmShake : Vector3.zero;
                cam.transform.position = filmBase + eased + shake;
                cam.transform.rotation = filmRot;
                cam.fieldOfView = filmFovNow;
                targetPos = filmBase + eased;          // keep the base honest
                filmShake = Mathf.MoveTowards(filmShake, 0f, dt * 0.25f);
                // The bars grow in over about 0.6 seconds and stay, and white flashes fade at 1.1
                // per second. filmBlack is never changed here, so scenes drive fades to black
                // themselves.
                filmBars = Mathf.MoveTowards(filmBars, 1f, dt * 1.6f);
                filmWhite = Mathf.MoveTowards(filmWhite, 0f, dt * 1.1f);

                float now = Time.unscaledTime;
                // filmFlicker and filmFlickerBase are parallel lists, filled together by
                // FilmLight. Each light swings between 0.78 and 1.22 times its base, and the i
                // offset keeps the lights out of step.
                for (int i = 0; i < filmFlicker.Count; i++)
                    if (filmFlicker[i] != null)
                        filmFlicker[i].intensity = filmFlickerBase[i] *
                            (0.78f + Mathf.PerlinNoise(now * 4.5f + i * 3.1f, 0.4f) * 0.44f);
                yield return null;
            }
        }

        // ---------- camera moves ----------

        /// <summary>Queue the next camera move. cut=true to snap.</summary>
        private void FilmCam(Vector3 pos, Vector3 look, float fov, bool cut = false)
        {
            // Only sets the targets. FilmCamLoop performs the motion.
            filmPos = pos; filmLook = look; filmFov = fov;
            if (cut) filmCutNow = true;
        }

        private IEnumerator FilmWait(float s)
        {
            // Ends early if the whole film is skipped or stopped.
            for (float t = 0; t < s && !filmSkipAll && filmOn; t += Time.unscaledDeltaTime)
                yield return null;
        }

        private IEnumerator FilmRun(float dur, System.Action<float> frame)
        {
            // frame receives the elapsed fraction from 0 to 1. After the loop it always receives
            // exactly 1, even on a skip or a zero duration, so the end state is always reached.
            for (float t = 0; t < dur && !filmSkipAll && filmOn; t += Time.unscaledDeltaTime)
            {
                frame(Mathf.Clamp01(t / dur));
                yield return null;
            }
            frame(1f);
        }

        /// <summary>Drive the camera toward a target over dur seconds, eased.</summary>
        private IEnumerator FilmDolly(float dur, Vector3 p0, Vector3 l0,
                                      Vector3 p1, Vector3 l1, float fov0 = -1f, float fov1 = -1f)
        {
            // Snaps to the start pose, then slides the targets along Ease(k). FilmCamLoop still
            // smooths toward them, so the camera trails the curve slightly. A fov of -1 keeps the
            // current one, and the fov only animates when both ends are given.
            FilmCam(p0, l0, fov0 > 0 ? fov0 : filmFov, true);
            yield return FilmRun(dur, k =>
            {
                float e = Ease(k);
                filmPos = Vector3.Lerp(p0, p1, e);
                filmLook = Vector3.Lerp(l0, l1, e);
                if (fov0 > 0 && fov1 > 0) filmFov = Mathf.Lerp(fov0, fov1, e);
            });
        }

        private IEnumerator FilmSay(string who, string text)
        {
            // filmNext is cleared so a press made before this line cannot advance it.
            filmWho = who; filmCap = text;
            filmCapT0 = Time.unscaledTime; filmNext = false;
            // Shown text waits for the reader (the caption type-on starts
            // here too — see FilmShown). videoRun paces by the text's length
            // like a narrator; selfTestRun uses a fixed reading time so the
            // automated checks aren't slowed down.
            filmCapHold = true;
            // The self-test reading time is length / 30 + 1.2 seconds, clamped to 2.2 to 7. A
            // 60-character line gets 3.2 seconds, and a 300-character line gets 7.
            float read = Mathf.Clamp(text.Length / 30f + 1.2f, 2.2f, 7f);
            while (!filmSkipAll && filmOn)
            {
                float shownFor = Time.unscaledTime - filmCapT0;
                if (filmNext)
                {
                    filmNext = false;
                    // Ignore the keypress that landed the line, and let the
                    // text finish typing before the next press advances.
                    if (shownFor > 0.35f)
                    {
                        // Moving the start back 1000 seconds makes FilmShown return the full
                        // length at once.
                        if (FilmShown() < text.Length)
                            filmCapT0 = Time.unscaledTime - 1000f; // first press reveals all
                        else break;
                    }
                }
                // With neither run flag set, a line closes only on a press, a skip or the end of
                // the film.
                if ((selfTestRun || videoRun) && shownFor > (videoRun ? ReadSecs(text, 3f, 20f) : read))
                    break;
                yield return null;
            }
            filmCap = null; filmWho = null; filmCapHold = false;
            filmNext = false;
        }

        /// <summary>
        /// Unlike FilmSay, this returns at once and does not wait. The caption stays until it is
        /// replaced, and calling with no arguments clears it.
        /// </summary>
        private void FilmNote(string text = null, string who = null)
        {
            filmWho = who; filmCap = text;
            filmCapT0 = Time.unscaledTime;     // type-on (FilmShown)
            filmCapHold = false;
        }

        // ---------- drawing ----------

        private int FilmShown() => filmCap == null ? 0
            : Mathf.Clamp((int)((Time.unscaledTime - filmCapT0) * 60f), 0, filmCap.Length);

        /// <summary>
        /// Draws in a 1280 by 720 layout. Fades and bars reach from -3000 to 4300 horizontally,
        /// well past the 1280 width.
        /// </summary>
        private void DrawFilm()
        {
            // fades
            if (filmBlack > 0.001f)
            {
                GUI.color = new Color(0, 0, 0, Mathf.Clamp01(filmBlack));
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
            }
            if (filmWhite > 0.001f)
            {
                GUI.color = new Color(0.96f, 0.97f, 1f, Mathf.Clamp01(filmWhite));
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
            }
            GUI.color = Color.black;
            // Bars are 58 pixels at full size, eased with SmoothStep. Each rect is 10 pixels
            // taller and starts at -10, so it extends past the screen edge.
            float bar = 58f * Mathf.SmoothStep(0f, 1f, filmBars);
            GUI.DrawTexture(new Rect(-3000, -10, 7300, bar + 10), white);
            GUI.DrawTexture(new Rect(-3000, 720 - bar, 7300, bar + 10), white);
            GUI.color = Color.white;

            if (filmCap != null)
            {
                // A small panel behind the text, with the speaker's name above it.
                var capSt = new GUIStyle(body) { fontSize = 21, wordWrap = true,
                                                  alignment = TextAnchor.UpperCenter };
                capSt.normal.textColor = new Color(0.95f, 0.92f, 0.85f);
                float w = 900f;
                float textH = capSt.CalcHeight(new GUIContent(filmCap), w - 48f);
                // Panel height adds 60 pixels with a speaker name or 30 without, plus 24 for the
                // continue prompt while held. Its bottom sits at 652, 10 above the lower bar's
                // edge at 662.
                float panelH = textH + (filmWho != null ? 60f : 30f) + (filmCapHold ? 24f : 0f);
                var panel = new Rect(640f - w * 0.5f, 652f - panelH, w, panelH);
                GUI.color = new Color(0.04f, 0.03f, 0.05f, 0.84f);
                GUI.DrawTexture(panel, white);
                GUI.color = new Color(0.85f, 0.65f, 0.3f, 0.9f);
                GUI.DrawTexture(new Rect(panel.x, panel.y, w, 2f), white);
                GUI.DrawTexture(new Rect(panel.x, panel.yMax - 2f, w, 2f), white);
                GUI.color = Color.white;

                float y = panel.y + 12f;
                if (filmWho != null)
                {
                    var who = new GUIStyle(title) { fontSize = 22, alignment = TextAnchor.UpperCenter };
                    who.normal.textColor = new Color(0.97f, 0.8f, 0.4f);
                    GUI.Label(new Rect(panel.x, y, w, 30), filmWho, who);
                    y += 32f;
                }
                // Text types on at 60 characters per second from filmCapT0, so a 120-character
                // line takes 2 seconds.
                GUI.Label(new Rect(panel.x + 24f, y, w - 48f, textH + 6f),
                          filmCap.Substring(0, FilmShown()), capSt);
                // The prompt appears only once the full text is typed, and it blinks: it is
                // visible for 0.95 of every 1.4 seconds.
                if (filmCapHold && FilmShown() >= filmCap.Length
                    && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.95f)
                {
                    var cont = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
                    cont.normal.textColor = new Color(0.75f, 0.73f, 0.7f);
                    GUI.Label(new Rect(panel.x, panel.yMax - 26f, w, 22f),
                              "Space or click to go on", cont);
                }
            }
            DrawTavernNames();
            var hint = new GUIStyle(small) { alignment = TextAnchor.MiddleRight, fontSize = 13 };
            hint.normal.textColor = new Color(0.6f, 0.58f, 0.58f);
            // The skip hint is hidden in video runs.
            if (!videoRun)
                GUI.Label(new Rect(900, 694, 364, 22), "Esc: skip the scene", hint);
            DrawReelCard();
        }

        // ---------- scene shortcuts ----------

        // A point light, optionally flickering.
        private Light FilmLight(Vector3 pos, Color c, float range, float intensity,
                                bool flicker = false)
        {
            var go = new GameObject("Film light");
            go.transform.SetParent(FR, false);
            go.transform.localPosition = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = intensity;
            l.color = c;
            // Only flickering lights join the lists, and each one is paired with its starting
            // intensity, which FilmCamLoop scales.
            if (flicker) { filmFlicker.Add(l); filmFlickerBase.Add(intensity); }
            return l;
        }

        // Sun. Eased back once a sky is present.
        private Light FilmSun(Vector3 euler, Color c, float intensity)
        {
            var go = new GameObject("Film sun");
            go.transform.SetParent(FR, false);
            go.transform.localRotation = Quaternion.Euler(euler);
            if (pitSkyRoot != null) intensity *= 0.35f;
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            l.color = c;
            l.shadows = LightShadows.Soft;
            l.shadowStrength = 0.7f;
            return l;
        }

        /// <summary>
        /// A triangle fan: vertex 0 is the centre, followed by seg + 1 rim points, with the first
        /// point repeated so the last triangle closes. The rim runs clockwise seen from above, so
        /// the face points up. With tile above 0, the UVs are x and z divided by tile; otherwise
        /// the disc maps onto the unit square.
        /// </summary>
        private static Mesh FilmDisc(float r, float y, int seg, float tile = 0f)
        {
            var verts = new List<Vector3> { new Vector3(0, y, 0) };
            var uvs = new List<Vector2> { tile > 0 ? Vector2.zero : new Vector2(0.5f, 0.5f) };
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                var v = new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r);
                verts.Add(v);
                uvs.Add(tile > 0 ? new Vector2(v.x / tile, v.z / tile)
                                 : new Vector2(0.5f + Mathf.Sin(a) * 0.5f, 0.5f + Mathf.Cos(a) * 0.5f));
            }
            var tris = new List<int>();
            for (int i = 0; i < seg; i++) { tris.Add(0); tris.Add(1 + i); tris.Add(2 + i); }
            return PitMesh(verts, uvs, tris);
        }

        private static Material FilmStone(Color c, int seed, float tu, float tv)
        {
            // Each call makes a new material: procedural bricks tiled tu by tv, nearly matte.
            var m = new Material(Shader.Find("Standard"))
            {
                mainTexture = ProceduralArt.Bricks(c, seed),
                mainTextureScale = new Vector2(tu, tv)
            };
            m.SetFloat("_Glossiness", 0.08f);
            return m;
        }

        private static Material FilmMat(Color c, float gloss = 0.1f, float metal = 0f)
        {
            var m = new Material(Shader.Find("Standard")) { color = c };
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        private static Material FilmGlow(Color c, float power)
        {
            var m = new Material(Shader.Find("Standard")) { color = c };
            // The Standard shader only uses _EmissionColor once the keyword is on. The glow is the
            // colour times power.
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * power);
            return m;
        }

        private GameObject FilmBox(Vector3 pos, Vector3 size, Material m, Transform parent = null)
            => PitBox(parent != null ? parent : FR, pos, size, m);

        private GameObject FilmPrim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m,
                                    Transform parent = null)
        {
            var go = GameObject.CreatePrimitive(t);
            // The primitive's collider is removed. Destroy takes effect at the end of the frame.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent != null ? parent : FR, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = m;
            return go;
        }

        private void FilmColumn(Vector3 p, float h, float r, Material m)
        {
            // The base box spans 0 to 0.3 and the capital spans h - 0.4 to h, both wider than the
            // shaft.
            PitObj("Column", FR, PitCone(r, r * 0.86f, 0.3f, h - 0.4f, 16, true, false, 3f), m)
                .transform.localPosition = p;
            FilmBox(p + Vector3.up * 0.15f, new Vector3(r * 2.8f, 0.3f, r * 2.8f), m);
            FilmBox(p + Vector3.up * (h - 0.2f), new Vector3(r * 2.7f, 0.4f, r * 2.7f), m);
        }

        /// <summary>A standing brazier — post, cup and a real flame.</summary>
        private void FilmBrazier(Vector3 p, float height, Material stone,
                                 float fire = 2.2f, Color? light = null)
        {
            // The post runs from the ground to height, with a flat cup 0.1 above it and the flame
            // at 0.22. A flickering light sits 1.2 above the top, with range 14 and intensity 1.5,
            // warm orange unless another colour is given.
            FilmBox(p + Vector3.up * height * 0.5f, new Vector3(0.6f, height, 0.6f), stone);
            FilmPrim(PrimitiveType.Cylinder, p + Vector3.up * (height + 0.1f),
                     new Vector3(1.05f, 0.12f, 1.05f), stone);
            HallFlame(FR, p + Vector3.up * (height + 0.22f), fire);
            FilmLight(p + Vector3.up * (height + 1.2f),
                      light ?? new Color(1f, 0.62f, 0.3f), 14f, 1.5f, true);
        }

        /// <summary>A hall actor placed by hand.</summary>
        private GameObject FilmActor(string name, string key, Vector3 pos, float yaw, float height)
        {
            // HallActor may return null, so the hand tweak checks first and includes inactive
            // children.
            var t = HallActor(FR, name, key, pos, yaw, height);
            // Townsfolk ("NPC_" keys) stand with relaxed hands.
            if (t != null && key != null && key.StartsWith("NPC_"))
                foreach (var h in t.GetComponentsInChildren<NpcHands>(true))
                    h.relax = true;
            return t;
        }

        private FoeModel FilmModel(string name)
        {
            // Unknown names return null. FilmActing also returns null when the cast object has
            // been destroyed.
            return hallModels.TryGetValue(name, out var m) ? m : null;
        }

        private NpcHands FilmActing(string name)
        {
            if (!hallCast.TryGetValue(name, out var go) || go == null) return null;
            return go.GetComponentInChildren<NpcHands>(true);
        }

        private Vector3 PartyOff(int i, float col)
        {
            // A col of 0 gives member i's line position and 1 its column position, smoothstepped
            // in between. Members past the line's count get the zero vector.
            float k = Mathf.SmoothStep(0f, 1f, col);
            return i < partyLine.Count ? Vector3.Lerp(partyLine[i], partyCol[i], k) : Vector3.zero;
        }
    }
}
