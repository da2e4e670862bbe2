/*
 * Scripted tours drive the game through taverns, map skies and story beats, writing one log line
 * per case and saving screenshots. Below them sit trap sensing and disarming, travel between maps,
 * and the build of the tunnel scene on map 105. Sensed traps are kept per map as sets of cell keys
 * (y * width + x) against trapCells, and disarming clears both the map's cell byte and the VM's
 * copy of the grid. A door or edge transfer is parked in pendingTransfer until
 * DrawTransferPrompt's Yes calls AcceptTransfer; any other transfer runs at once.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars {
    public partial class Game : MonoBehaviour {

        /// <summary>
        /// Tavern tour: every numbered tavern on every map, in order, run
        /// through whatever prompts it shows until the volunteer menu comes up.
        /// Each run lands in its own log line: what the tavern ended on, and
        /// how large the party was once the menu was up.
        /// </summary>
        IEnumerator TavernAllTour(string logPath) {
            // Each tavern is stored as (map id, x, y) in a Vector3Int, so s.x below is a map id
            // and not an index.
            var spots = new List<Vector3Int>();
            foreach (var m in file.maps) {
                // Clears any open sheet, places list or pause before each load, so every map is
                // loaded from plain exploring.
                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                LoadMap(System.Array.IndexOf(file.maps, m), -1, -1);
                yield return new WaitForSecondsRealtime(0.4f);
                // places is read only after the load and its wait, so it holds the map just
                // loaded; the kind 2, sub 2 test is the same one used to find the place again
                // below.
                foreach (var p in places)
                    if (p.kind == 2 && p.sub == 2)
                        spots.Add(new Vector3Int(m.id, p.x, p.y));
            }
            // Each spot later writes exactly one line, either "place gone" or a result, so this
            // count matches the lines that follow.
            File.AppendAllText(logPath, "taverns found: " + spots.Count + System.Environment.NewLine);
            foreach (var s in spots) {
                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                // Clears whatever the previous tavern left behind: its running script, the roster
                // hub and mode, and the menu-seen flag.
                AbortScript();
                rosterHub = false;
                rosterMode = RosterMode.None;
                tavernMenuSeen = false;
                // the fader left time to lift, or the greeting is pressed
                // from inside the white.
                yield return new WaitForSecondsRealtime(0.8f);
                state = State.Explore;
                // Turns the stored map id back into an index; the tour map list is walked again
                // because each run may have moved the party.
                LoadMap(System.Array.FindIndex(file.maps, m => m.id == s.x), -1, -1);
                yield return new WaitForSecondsRealtime(0.6f);
                // Null when the reloaded map no longer has a matching place at those coordinates;
                // that spot is logged and skipped.
                var pl = places.Find(p => p.x == s.y && p.y == s.z && p.kind == 2 && p.sub == 2);
                if (pl == null) { File.AppendAllText(logPath, "map " + s.x + " " + s.y + "," + s.z + ": place gone" + System.Environment.NewLine); continue; }
                // The pose and the short wait come before SyncToVm, so the VM is given the square
                // the camera already stands on before the script starts.
                Pose(pl.x, pl.y, 0);
                yield return new WaitForSecondsRealtime(0.3f);
                SyncToVm(pl.x, pl.y, 0);
                // The script slot is one past the place's event number, so ev 3 runs slot 4;
                // scriptPlace is set before the start so the script can see its place.
                int slot = pl.ev + 1;
                scriptPlace = pl;
                StartScript(() => vm.RunSlot(slot));
                string result = "script ended";
                // At most 14 prompts are answered per tavern; if all are used up, result stays
                // "script ended" and falls through to the late check below.
                for (int guard = 0; guard < 14; guard++) {
                    // never trust that the script is waiting: a wait in the
                    // middle of it answers within the second, and a pending
                    // left standing for anything longer is the question.
                    for (float t = 0; t < 4f && state == State.Script && (scriptHost == null || scriptHost.Pending == 0); t += 0.1f)
                        yield return new WaitForSecondsRealtime(0.1f);
                    // The wait above lasts up to 4 s in 0.1 s steps; this stops the tavern when
                    // the script has left Script state or still has nothing pending after that
                    // time.
                    if (state != State.Script || scriptHost == null || scriptHost.Pending == 0) break;
                    // The volunteer menu is recognised by its text in the host's snapshot; it is
                    // logged with TavernMenuUp and the party size and left unanswered.
                    if (scriptHost.Pending == ScriptHost.MenuReq && scriptHost.Snapshot().Contains("Ask for volunteers")) {
                        yield return new WaitForSecondsRealtime(0.3f);
                        result = "VOLUNTEER MENU up=" + TavernMenuUp() + " party " + party.Length;
                        break;
                    } else if (scriptHost.Pending == ScriptHost.MenuReq)
                        scriptHost.KeyAnswer = 155;   // the first choice of the prompt's list
                    else if (scriptHost.Pending == ScriptHost.YesNoReq)
                        scriptHost.YesAnswer = false;
                    else
                        scriptHost.KeyAnswer = 141;   // Esc over a key menu
                    // The answer chosen above is released to the script, then half a second lets
                    // the next prompt come up.
                    scriptHost.Release();
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Still "script ended" means the loop stopped without reaching the volunteer menu.
                if (result == "script ended") {
                    // a prompt answered late can still hold the script open;
                    // give it a second before reading how it ended.
                    yield return new WaitForSecondsRealtime(1f);
                    // Records the state and roster hub flag the tavern left behind.
                    result = "ended: state " + state + " hub " + rosterHub;
                }
                // One line per tavern, with the map id, coordinates and the place's label.
                File.AppendAllText(logPath, "map " + s.x + " " + s.y + "," + s.z
                    + " '" + pl.label + "': " + result + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Sky tour: every map asked for, loaded and given time for its sky to
        /// be chosen, then photographed at each sky of its programme - held,
        /// and blending into the next - and once under a lightning strike.
        /// </summary>
        IEnumerator SkyTour(string logPath, List<int> ids) {
            // Ids with no matching map are skipped without a log line.
            foreach (int id in ids) {
                int index = System.Array.FindIndex(file.maps, m => m.id == id);
                if (index < 0) continue;
                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                LoadMap(index, -1, -1);
                // The HUD is hidden for the shots that follow.
                tourHideHud = true;
                // 1.2 s gives the newly loaded map time to choose its sky before
                // SkyDirector.Active is read.
                yield return new WaitForSecondsRealtime(1.2f);
                SkyDirector director = SkyDirector.Active;
                // Without a director the map gets a log line and no pictures.
                if (director == null) {
                    File.AppendAllText(logPath, "sky " + id + ": no sky director (indoors, or the baked pictures are missing)\n");
                    continue;
                }
                SkyProgram prog = director.Program;
                // look down the first open way
                int facing = 0;
                // Faces the first unblocked direction from the party's square; if all four are
                // blocked, facing stays 0.
                for (int d = 0; d < 4; d++) {
                    if (!Blocked(gx, gy, d)) { facing = d; break; }
                }
                Pose(gx, gy, facing);
                float at = 0f;
                // at holds the start time of step k in the programme. Each sky is shot halfway
                // through its hold and, when there is more than one step, halfway through its
                // fade. For hold 10 and fade 4 on step 0, shots come at 5 s and 12 s, and at
                // becomes 14.
                for (int k = 0; k < prog.steps.Length; k++) {
                    SkyStep s = prog.steps[k];
                    director.Seek(at + s.hold * 0.5f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return ShotTo(TourDir + id + "_sky" + k + "_" + s.sky.key + ".png");
                    // A programme with a single sky has no blend to photograph.
                    if (prog.steps.Length > 1) {
                        director.Seek(at + s.hold + s.fade * 0.5f);
                        yield return new WaitForSecondsRealtime(0.5f);
                        yield return ShotTo(TourDir + id + "_sky" + k + "_fade.png");
                    }
                    // at moves past this step's hold and fade, so the next Seek lands inside the
                    // next step.
                    at += s.hold + s.fade;
                }
                // Returns to the start of the programme before the lightning shot; the 0.05 s wait
                // catches the strike near its brightest.
                director.Seek(0f);
                yield return new WaitForSecondsRealtime(0.4f);
                director.Strike(1.2f);
                yield return new WaitForSecondsRealtime(0.05f);
                yield return ShotTo(TourDir + id + "_flash.png");
                // Map 71 gets one more strike shot from a fixed pose.
                if (id == 71) {
                    Pose(24, 8, 1);
                    director.Seek(0f);
                    yield return new WaitForSecondsRealtime(0.4f);
                    director.Strike(1.1f);
                    yield return new WaitForSecondsRealtime(0.045f);
                    yield return ShotTo(TourDir + "71_storm.png");
                }
                // Programme length is written with no decimals.
                File.AppendAllText(logPath, "sky " + id + ": " + prog.steps.Length + " skies, storm gap "
                    + prog.stormGap + " s, programme " + prog.Length.ToString("0") + " s\n");
            }
        }

        /// <summary>
        /// Story tour: the walk out of the first map onto map 70 and the beat
        /// card it opens, the save carrying the beats seen, and the card on
        /// map 72 held through two fights.
        /// </summary>
        IEnumerator StoryTour(string logPath) {
            // Seen beats are cleared, so the log shows only what this run opens.
            beatsSeen.Clear();
            beatOpenFlag = false;
            int overworldIndex = System.Array.FindIndex(file.maps, m => m.id == 70);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            // Starts on the map at index 1, on a fixed square facing direction 2, with the yaw set
            // to match (direction × 90).
            LoadMap(1, 26, 33);
            dir = 2; targetYaw = yaw = 180f;
            yield return new WaitForSecondsRealtime(0.4f);
            // The step onto the exit raises a prompt, which AnswerPrompt handles, photographs and
            // logs.
            Step(2);
            yield return AnswerPrompt(logPath, "exit prompt", "story_prompt");
            // wait up to six seconds for the arrival on map 70.
            float arrive = 0;
            // Unscaled time keeps this wait moving even if the game is paused; it ends on arrival
            // or after 6 s.
            while (map.id != 70 && arrive < 6f) { arrive += Time.unscaledDeltaTime; yield return null; }
            File.AppendAllText(logPath, "arrived: map " + map.id + " state " + state + " after "
                + arrive.ToString("0.0") + "s\n");
            yield return new WaitForSecondsRealtime(1.2f);
            // Logs whether entering map 70 opened a beat card, and which one.
            File.AppendAllText(logPath, "beat open after entering map 70: " + beatOpenFlag + " (" + (beat != null ? beat.id : "-") + ")\n");
            yield return new WaitForSecondsRealtime(1f);
            // The first shot is taken while the card is still typing; the second comes 6.5 s
            // later, once it is done.
            yield return ShotTo(TourDir + "story_typing.png");
            yield return new WaitForSecondsRealtime(6.5f);
            yield return ShotTo(TourDir + "story_done.png");
            // close the card, and see whether anything opens it again.
            beatStart = Time.unscaledTime - 1000f;
            beatOpenFlag = false;
            yield return new WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "beats seen: " + string.Join(",", beatsSeen) + "; reopened: " + beatOpenFlag + "\n");
            // the beats seen travel in the save file.
            var save = Capture();
            File.AppendAllText(logPath, "saved beats: " + (save.beats == null ? "none" : string.Join(",", save.beats)) + "\n");
            // ban is made unseen and dilmun marked seen before map 72 loads, so map 72 is tested
            // with ban still to show.
            beatsSeen.Remove("ban");
            beatsSeen.Add("dilmun");
            LoadMap(System.Array.FindIndex(file.maps, m => m.id == 72), -1, -1);
            yield return new WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "map 72 entry: state " + state + ", script running " + ScriptRunning + "\n");
            // Any script started on entering map 72 is stopped and exploring is resumed, so the
            // 2.5 s wait shows whether the card opens by itself.
            AbortScript();
            state = State.Explore;
            SetPaused(false);
            yield return new WaitForSecondsRealtime(2.5f);
            File.AppendAllText(logPath, "ban card open on map 72: " + beatOpenFlag + " (" + (beat != null ? beat.id : "-") + ")\n");
            // A fight is started and then ended by hand, clearing foes and actors and returning to
            // Explore without resolving it; the logs record the card and the ban beat before and
            // after.
            StartCombat();
            yield return new WaitForSecondsRealtime(0.6f);
            File.AppendAllText(logPath, "during the fight: card open " + beatOpenFlag
                + ", state " + state + ", ban seen " + beatsSeen.Contains("ban") + "\n");
            yield return ShotTo(TourDir + "story_fight.png");
            foes.Clear();
            ClearActors();
            state = State.Explore;
            yield return new WaitForSecondsRealtime(1f);
            File.AppendAllText(logPath, "after the fight: card open " + beatOpenFlag
                + " (" + (beat != null ? beat.id : "-") + "), ban seen " + beatsSeen.Contains("ban") + "\n");
            // and a second fight, started while the card may still be open.
            StartCombat();
            yield return new WaitForSecondsRealtime(0.6f);
            File.AppendAllText(logPath, "fight under an open card: card open " + beatOpenFlag
                + ", ban seen " + beatsSeen.Contains("ban") + System.Environment.NewLine);
            foes.Clear();
            ClearActors();
            state = State.Explore;
            yield return new WaitForSecondsRealtime(1f);
            File.AppendAllText(logPath, "and after it: card open " + beatOpenFlag
                + ", ban seen " + beatsSeen.Contains("ban") + System.Environment.NewLine);
        }

        // ------------------------------------------------------------- traps

        bool TrapSensed(int x, int y) {
            HashSet<int> sensed;
            // False when nothing has been sensed on this map yet. Cells use the key y * width + x,
            // so (5,3) on a 32-wide map is 101.
            return sensedTraps.TryGetValue(map.id, out sensed) && sensed.Contains(y * map.width + x);
        }

        /// <summary>Marks every trap within r cells of the party as sensed; returns how many were new.</summary>
        int SenseTraps(int r) {
            HashSet<int> sensed;
            if (!sensedTraps.TryGetValue(map.id, out sensed))
                sensedTraps[map.id] = sensed = new HashSet<int>();
            int found = 0;
            foreach (var trap in trapCells) {
                // Decodes the key back into coordinates: 101 % 32 = 5, 101 / 32 = 3.
                int x = trap.Key % map.width;
                int y = trap.Key / map.width;
                // Range is a square of side 2r+1 around the party. sensed.Add is false for traps
                // already known, so those are neither counted again nor marked explored again.
                if (Mathf.Abs(x - gx) <= r && Mathf.Abs(y - gy) <= r && sensed.Add(trap.Key)) {
                    explored[x, y] = true;
                    found++;
                }
            }
            // Marks and minimap are redrawn even when nothing new was found.
            ShowTrapMarks();
            RebuildMinimap();
            return found;
        }

        /// <summary>
        /// Destroys every existing mark, then places a red ring for each sensed cell that is still
        /// a trap; with no dungeon or nothing sensed, it leaves no marks at all.
        /// </summary>
        void ShowTrapMarks() {
            foreach (var mark in trapMarks)
                if (mark != null) Destroy(mark);
            trapMarks.Clear();
            HashSet<int> sensed;
            if (dungeon == null || !sensedTraps.TryGetValue(map.id, out sensed)) return;
            foreach (int cell in sensed)
                if (trapCells.ContainsKey(cell))
                    trapMarks.Add(Scenery.GroundRing(dungeon.transform,
                        DungeonBuilder.CellCenter(cell % map.width, cell / map.width), new Color(1f, 0.15f, 0.1f)));
        }

        /// <summary>Disarms the trap underfoot, or else the one in the open cell ahead.</summary>
        bool DisarmTrapHere() {
            // ahead may lie off the map, so it is used only when aheadOpen confirms the cell is in
            // bounds and the way there is not blocked.
            int here = gy * map.width + gx;
            int ahead = (gy + Dy[dir]) * map.width + gx + Dx[dir];
            bool aheadOpen = gx + Dx[dir] >= 0 && gx + Dx[dir] < map.width
                && gy + Dy[dir] >= 0 && gy + Dy[dir] < map.height && !Blocked(gx, gy, dir);
            // The trap underfoot wins over the one ahead; -1 means there is nothing to disarm.
            int cell = trapCells.ContainsKey(here) ? here : aheadOpen && trapCells.ContainsKey(ahead) ? ahead : -1;
            if (cell < 0) return false;
            int x = cell % map.width;
            // Three bytes per cell, so cell 101 starts at byte 303 and the trap byte cleared is
            // 305.
            int at = (cell / map.width * map.width + x) * 3;
            map.cells[at + 2] = 0;
            if (vm != null) {
                // The VM keeps its own copy of the grid, found by map id minus 70; the same byte
                // is cleared there, with a bounds check, so the VM does not see the trap again.
                DwMapInfo info = vm.Data.GetMap(map.id - 70);
                byte[] grid = info != null ? vm.Mem(info.Resource) : null;
                if (grid != null && info.GridOffset + at + 2 < grid.Length)
                    grid[info.GridOffset + at + 2] = 0;
            }
            // Dropping the cell from both trapCells and the sensed set removes its mark on the
            // redraw.
            trapCells.Remove(cell);
            HashSet<int> sensed;
            if (sensedTraps.TryGetValue(map.id, out sensed))
                sensed.Remove(cell);
            ShowTrapMarks();
            RebuildMinimap();
            return true;
        }

        // ------------------------------------------------------------ the journey

        void LoadTravel() {
            travel = TransferFile.Load();
        }

        /// <summary>A transfer out of this event square; where there are several, one at random.</summary>
        Transfer FindCell(int mapId, int ev) {
            // With no travel table loaded there are no transfers at all.
            if (travel == null || travel.transfers == null) return null;
            var found = new List<Transfer>();
            foreach (var t in travel.transfers)
                if (t.from == mapId && t.ev == ev)
                    found.Add(t);
            // Random.Range excludes its upper bound, so any match can be picked; for three matches
            // the index is 0, 1 or 2.
            if (found.Count != 0) return found[Random.Range(0, found.Count)];
            return null;
        }

        /// <summary>The transfer off the map's edge, a door preferred.</summary>
        Transfer FindEdge(int mapId) {
            // ev below zero marks an edge transfer. The first one found is kept unless a later
            // door replaces a non-door; among doors, the first wins.
            if (travel == null || travel.transfers == null) return null;
            Transfer best = null;
            foreach (var t in travel.transfers)
                if (t.from == mapId && t.ev < 0)
                    if (best == null || t.kind == "door" && best.kind != "door")
                        best = t;
            return best;
        }

        void BeginTransfer(Transfer t, int facing) {
            // Doors and edge exits wait for the Yes/No prompt; a transfer from an event square
            // runs at once.
            if (t.kind == "door" || t.ev < 0) {
                pendingTransfer = t;
                pendingFacing = facing;
                return;
            }
            DoTransfer(t, facing);
        }

        /// <summary>
        /// pendingTransfer is cleared before the transfer, so the prompt is gone whatever the
        /// transfer does.
        /// </summary>
        void AcceptTransfer() {
            var t = pendingTransfer;
            pendingTransfer = null;
            if (t != null) DoTransfer(t, pendingFacing);
        }

        /// <summary>
        /// Loads the destination on the square that matches the arrival facing and snaps the camera
        /// there, with no turn or glide.
        /// </summary>
        void DoTransferNow(Transfer t, int facing) {
            int index = System.Array.FindIndex(file.maps, m => m.id == t.to);
            // An unknown destination id leaves the party where it is and shows a message.
            if (index < 0) {
                Say("The way is blocked.");
                return;
            }
            MapData dest = file.maps[index];
            // r1 and r0 hold one entry per facing; the facing is clamped into 0..3 before it is
            // used as their index.
            int face = Mathf.Clamp(facing, 0, 3);
            int x = Mathf.Clamp(t.r1[face], 0, dest.width - 1);
            // r0 counts rows from the opposite edge, so it is flipped: on a 40-high map, r0 of 5
            // gives y 34. Both coordinates are clamped into the map.
            int y = Mathf.Clamp(dest.height - 1 - t.r0[face], 0, dest.height - 1);
            LoadMap(index, x, y);
            dir = face;
            // Setting targetYaw and yaw to the same value, together with the direct camera writes,
            // means there is no turn from the old view.
            targetYaw = yaw = face * 90f;
            cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            cam.transform.position = targetPos;
            Sfx.Play("whoosh", 0.4f, 0.6f);
            // The game autosaves after each completed transfer.
            Autosave();
        }

        void DrawTransferPrompt() {
            var r = new Rect(390f, 230f, 500f, 230f);
            Box(r);
            Box(r);
            // Adds a question mark when the prompt ends without punctuation, so "Enter the gate"
            // becomes "Enter the gate?".
            string question = pendingTransfer.prompt.Trim();
            if (!question.EndsWith("?") && !question.EndsWith(".") && !question.EndsWith("!"))
                question += "?";
            // Copies the title style, enlarged and wrapping, so the shared style is left
            // unchanged.
            var style = new GUIStyle(title) { fontSize = 28, wordWrap = true };
            GUI.Label(new Rect(r.x + 24f, r.y + 20f, r.width - 48f, 110f), question, style);
            if (GUI.Button(new Rect(r.x + 50f, r.y + 150f, 190f, 52f), "Yes  (Enter)", button))
                AcceptTransfer();
            // No simply drops the pending transfer, and the party stays put.
            if (GUI.Button(new Rect(r.x + 260f, r.y + 150f, 190f, 52f), "No  (Esc)", button))
                pendingTransfer = null;
        }

        // ------------------------------------------------- the tunnel under Byzanople

        /// <summary>True on the two tunnel squares of map 105 while none of its four flags is set.</summary>
        bool TunnelDue(int x, int y) {
            // Only squares (6,4) and (6,6) of map 105 count, and only with the arena off and none
            // of the four VM flags set; the flags are read only on map 105.
            if (map != null && map.id == 105 && x == 6 && (y == 4 || y == 6))
                return !arenaOn && !vm.GetFlag(36, 153) && !vm.GetFlag(110, 153)
                    && !vm.GetFlag(33, 153) && !vm.GetFlag(34, 153);
            return false;
        }

        /// <summary>
        /// Every list of pit and hall objects is cleared first, then the whole scene is parented
        /// under one root at pitOrigin, so all positions below are local to it.
        /// </summary>
        void TunnelBuild() {
            pitFlames.Clear();
            pitFlameRate.Clear();
            pitBraziers.Clear();
            pitFolk.Clear();
            pitFolkPos.Clear();
            pitAssetFx.Clear();
            hallCast.Clear();
            hallModels.Clear();
            hallRoot = new GameObject("Tunnel under Byzanople");
            hallRoot.transform.position = pitOrigin;
            Transform root = hallRoot.transform;

            Material vaultMat = HallMat(ProceduralArt.Bricks(new Color(0.52f, 0.48f, 0.42f), 9), Color.white, 1f, 1f, 0.05f);
            Material stoneMat = HallMat(ProceduralArt.Bricks(new Color(0.45f, 0.42f, 0.38f), 4), Color.white, 6f, 1.5f, 0.05f);
            Material floorMat = HallMat(HallFloorTex(), new Color(0.75f, 0.72f, 0.68f), 3f, 18f, 0.15f);
            Material timberMat = HallMat(null, new Color(0.22f, 0.14f, 0.08f), 1f, 1f, 0.15f);
            Material ironMat = HallMat(null, new Color(0.12f, 0.12f, 0.13f), 1f, 1f, 0.4f);
            // The stone material is kept in pitStoneMat as well as being used here.
            pitStoneMat = stoneMat;

            // the vault over the whole length
            GameObject vault = PitObj("Vault", root, PitCone(3.5f, 3.5f, -33f, 33f, 28, false, true, 10f), vaultMat);
            // The cone runs from -33 to 33 and is rotated onto the tunnel's length; centred at z
            // 19, it covers z -14 to 52, like the 66-long floor and walls.
            vault.transform.localPosition = new Vector3(0f, 1.3f, 19f);
            vault.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            // floor, the low walls either side, and black at both ends
            PitBox(root, new Vector3(0f, -0.15f, 19f), new Vector3(8f, 0.3f, 66f), floorMat);
            // Low walls at x ±3.55, with black end caps set just beyond the floor at z 52.2 and
            // -14.2.
            foreach (float side in new[] { -1f, 1f })
                PitBox(root, new Vector3(side * 3.55f, 0.65f, 19f), new Vector3(0.5f, 1.3f, 66f), stoneMat);
            PitBox(root, new Vector3(0f, 2.5f, 52.2f), new Vector3(9f, 7f, 0.4f), HallMat(null, new Color(0.01f, 0.01f, 0.01f), 1f, 1f, 0f));
            PitBox(root, new Vector3(0f, 2.5f, -14.2f), new Vector3(9f, 7f, 0.4f), HallMat(null, new Color(0.01f, 0.01f, 0.01f), 1f, 1f, 0f));

            // timber frames every eight units: two posts, a beam, two braces
            for (float z = -8f; z <= 48f; z += 8f) {
                // Frames stand at z -8, 0 and so on up to 48, eight in all.
                foreach (float side in new[] { -1f, 1f })
                    PitBox(root, new Vector3(side * 3f, 1.75f, z), new Vector3(0.34f, 3.5f, 0.34f), timberMat);
                PitBox(root, new Vector3(0f, 3.5f, z), new Vector3(6.6f, 0.32f, 0.4f), timberMat);
                PitBox(root, new Vector3(-2.2f, 3.15f, z), new Vector3(1.4f, 0.14f, 0.2f), timberMat).transform.localRotation = Quaternion.Euler(0f, 0f, 40f);
                PitBox(root, new Vector3(2.2f, 3.15f, z), new Vector3(1.4f, 0.14f, 0.2f), timberMat).transform.localRotation = Quaternion.Euler(0f, 0f, -40f);
            }

            // torches on both walls, each with its flame and its light
            foreach (float z in new[] { -4f, 12f, 28f, 44f }) {
                // Four positions on each of two walls make eight torches; each light sits 0.7
                // toward the middle and above its flame, and is kept in pitBraziers.
                foreach (float side in new[] { -1f, 1f }) {
                    var at = new Vector3(side * 2.75f, 2.3f, z);
                    PitBox(root, at, new Vector3(0.22f, 0.4f, 0.22f), ironMat);
                    HallFlame(root, at + Vector3.up * 0.28f, 1f);
                    Light torch = new GameObject("Torch light").AddComponent<Light>();
                    torch.transform.SetParent(root, false);
                    torch.transform.localPosition = at + new Vector3(-side * 0.7f, 0.7f, 0f);
                    torch.type = LightType.Point;
                    torch.range = 13f;
                    torch.intensity = 1.5f;
                    torch.color = new Color(1f, 0.6f, 0.3f);
                    pitBraziers.Add(torch);
                }
            }

            // rubble, kept off the middle where the princess stands
            var rng = new System.Random(5);
            // The fixed seed 5 gives the same rubble on every build. Pieces fall within x ±2.8 and
            // z -12 to 50, and any landing within |x| < 1.2 and 8 < z < 22 is dropped, so fewer
            // than 26 may appear.
            for (int i = 0; i < 26; i++) {
                float x = ((float)rng.NextDouble() - 0.5f) * 5.6f;
                float z = -12f + (float)rng.NextDouble() * 62f;
                float size = 0.12f + (float)rng.NextDouble() * 0.22f;
                if (!(Mathf.Abs(x) < 1.2f && z > 8f && z < 22f))
                    PitBox(root, new Vector3(x, size * 0.5f, z), new Vector3(size * 1.6f, size, size * 1.2f), stoneMat)
                        .transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 180f, 0f);
            }

            // A cool light over z 12.5, inside the clear stretch left in the rubble.
            Light princessLight = new GameObject("Princess light").AddComponent<Light>();
            princessLight.transform.SetParent(root, false);
            princessLight.transform.localPosition = new Vector3(0f, 3.2f, 12.5f);
            princessLight.type = LightType.Point;
            princessLight.range = 9f;
            princessLight.intensity = 0.8f;
            princessLight.color = new Color(0.85f, 0.9f, 1f);

            // These are global render settings: flat ambient light, exponential fog and a
            // near-black background for the tunnel.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.17f, 0.15f, 0.14f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = 0.03f;
            RenderSettings.fogColor = new Color(0.04f, 0.035f, 0.035f);
            cam.backgroundColor = new Color(0.02f, 0.02f, 0.02f);

            // the cast stands in formation, built and then hidden
            foreach (var f in TunnelFormation)
                HallActor(root, f.Item1, f.Item2, new Vector3(f.Item3, 0f, f.Item4), 180f, f.Item5);
            // Speakers are reset and the princess's portrait is registered after the cast is
            // built.
            hallSpeakers.Clear();
            HallPortrait("Myrilla", "Princess Myrilla", 1.62f);
            // Each formation member that was built is hidden; entries missing from hallCast or
            // null are skipped.
            foreach (var f in TunnelFormation) {
                GameObject actor;
                if (hallCast.TryGetValue(f.Item1, out actor) && actor != null)
                    actor.SetActive(false);
            }
        }
    }
}
