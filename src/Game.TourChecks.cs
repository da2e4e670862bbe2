/*
 * Scripted tour coroutines that drive the game on their own and record the results. Each one
 * resets the pause, sheet, places and HUD flags, loads a save or a map, poses the party, and then
 * polls the script host at fixed real-time intervals. It answers any pending prompt with a chosen
 * key or with yes, then appends what it sees to a log file or takes screenshots through ShotTo.
 * All of them share the Game's party, map, places, foes, actors and scriptHost, so each calls
 * AbortScript and sets Explore before posing or walking. Waits use real time, so they still elapse
 * while the game's time scale is zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Renders the camera once into a pooled 1280×720 texture with a 24-bit depth buffer and
        /// writes the frame to path as a PNG. The camera's target texture and the active render
        /// texture are saved before the render and restored afterwards, so later frames go where
        /// they went before.
        /// </summary>
        private void FilmShot(string path)
        {
            var tmp = RenderTexture.GetTemporary(1280, 720, 24);
            var target = cam.targetTexture;
            var active = RenderTexture.active;
            cam.targetTexture = tmp;
            cam.Render();
            cam.targetTexture = target;
            // ReadPixels copies from whichever RenderTexture is active. The temporary texture must
            // therefore be made active before the read, and the previous one can only be restored
            // after it.
            RenderTexture.active = tmp;
            var img = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            img.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
            img.Apply();
            RenderTexture.active = active;
            // The temporary texture goes back to Unity's pool here. The Texture2D is a Unity
            // object that garbage collection does not free, so it is destroyed once its PNG bytes
            // are written.
            RenderTexture.ReleaseTemporary(tmp);
            File.WriteAllBytes(path, img.EncodeToPNG());
            Destroy(img);
        }
        /// <summary>
        /// Yields what films[id] returns, which makes this coroutine wait for that run to finish.
        /// It then ends filming if it is still on and calls whenDone last, so the callback sees the
        /// run fully finished.
        /// </summary>
        private IEnumerator FilmTourRun(string id, Action whenDone)
        {
            yield return films[id]();
            if (filmOn) FilmEnd();
            whenDone();
        }
        /// <summary>
        /// Tests the passage at 19,26 from the same save, first as saved and then without carried
        /// Dead Body items. It then reloads and walks to the place at 19,27, logging every prompt
        /// and where the party ends up.
        /// </summary>
        private IEnumerator Stairs88Tour(string logPath)
        {
            state = Game.State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            // Each four-second real-time wait follows a save or map load, before the tour poses
            // the party.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/save9.json")));
            yield return new WaitForSecondsRealtime(4f);

            // Trial 0: as saved.
            // Trial 1: with the carried dead bodies removed.
            for (int trial = 0; trial < 2; trial++)
            {
                // The removal in trial 1 lasts only until the save is reloaded for the walk below.
                if (trial == 1)
                {
                    int removed = 0;
                    foreach (Hero h in party)
                        removed += h.items.RemoveAll(it => it.name != null && it.name.StartsWith("Dead Body"));
                    File.AppendAllText(logPath, "stairs88 removed dead bodies: " + removed + Environment.NewLine);
                }
                AbortScript();
                state = Game.State.Explore;
                Pose(19, 26, 2);
                yield return new WaitForSecondsRealtime(0.8f);
                // The map id at the start is kept so the trial's log line shows whether the step
                // changed maps.
                int startMap = map.id;
                Step(2);
                // Six polls 0.9 s apart, about 5.4 s in all. Each poll answers at most one pending
                // prompt.
                for (int i = 0; i < 6; i++)
                {
                    yield return new WaitForSecondsRealtime(0.9f);
                    if (state == Game.State.Script && scriptHost != null && scriptHost.Pending != ScriptHost.None)
                    {
                        File.AppendAllText(logPath, "stairs88 t" + trial + " asks (pending " + scriptHost.Pending + "): "
                            + scriptHost.Snapshot().Replace("\n", " | ") + Environment.NewLine);
                        // A yes/no request gets yes, and every other pending kind gets the key
                        // '\x8d'. Release lets the waiting script continue with that answer.
                        if (scriptHost.Pending == ScriptHost.YesNoReq)
                            scriptHost.YesAnswer = true;
                        else
                            scriptHost.KeyAnswer = '\x8d';
                        scriptHost.Release();
                    }
                }
                // The last message is empty when the log has no entries.
                File.AppendAllText(logPath, "stairs88 trial " + trial + ": map " + map.id
                    + " cell " + gx + "," + gy + " state " + state + " (started on map " + startMap + ") last message: "
                    + (log.Count > 0 ? log[log.Count - 1] : "") + Environment.NewLine);
            }

            // Then reload the save and walk to the place at 19,27 from the
            // passage's north end.
            AbortScript();
            state = Game.State.Explore;
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/save9.json")));
            yield return new WaitForSecondsRealtime(4f);
            Pose(19, 24, 2);
            yield return new WaitForSecondsRealtime(0.8f);
            Place pl = null;
            // Only places of kind 1 at exactly 19,27 count. If several match, the last one in
            // places is kept.
            foreach (var p in places) if (p.kind == 1 && p.x == 19 && p.y == 27) pl = p;
            File.AppendAllText(logPath, "stairs88 walk: place at 19,27 " + (pl != null ? "found, label " + pl.label : "NOT FOUND") + Environment.NewLine);
            // When no place is found the party is not moved, but the ten polls still run and the
            // end position is logged.
            if (pl != null) WalkTo(pl);
            for (int i = 0; i < 10; i++)
            {
                yield return new WaitForSecondsRealtime(0.9f);
                if (state == Game.State.Script && scriptHost != null && scriptHost.Pending != ScriptHost.None)
                {
                    File.AppendAllText(logPath, "stairs88 walk asks: " + scriptHost.Snapshot().Replace("\n", " | ") + Environment.NewLine);
                    if (scriptHost.Pending == ScriptHost.YesNoReq) scriptHost.YesAnswer = true; else scriptHost.KeyAnswer = '\x8d';
                    scriptHost.Release();
                }
            }
            File.AppendAllText(logPath, "stairs88 walk end: map " + map.id + " cell " + gx + "," + gy + " state " + state + " last message: " + (log.Count > 0 ? log[log.Count - 1] : "") + Environment.NewLine);
        }
        /// <summary>
        /// Each prompt is chosen from the snapshot text of the menu, so the answers follow the
        /// wording the script shows, not a fixed sequence.
        /// </summary>
        private IEnumerator PutBody88Tour(string logPath)
        {
            // Put a carried Dead Body in the chest at 20,12, then walk to the
            // place at 19,27 again.
            state = Game.State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/save9.json")));
            yield return new WaitForSecondsRealtime(4f);
            AbortScript();
            state = Game.State.Explore;
            Pose(20, 11, 2);
            yield return new WaitForSecondsRealtime(0.8f);
            Place chestPl = null;
            foreach (var p in places) if (p.kind == 5 && p.x == 20 && p.y == 12) chestPl = p;
            File.AppendAllText(logPath, "putbody88 chest place: " + (chestPl != null ? chestPl.label + " sub " + chestPl.sub : "NOT FOUND") + Environment.NewLine);
            if (chestPl != null) WalkTo(chestPl);
            bool put = false;
            for (int i = 0; i < 14; i++)
            {
                yield return new WaitForSecondsRealtime(0.9f);
                // Until a body has been offered, quiet polls are skipped. After that, the first
                // quiet poll ends the loop. For example, if the offer is made on poll 5 and poll 6
                // has no prompt, the loop stops at poll 6 instead of running all 14.
                if (state != Game.State.Script || scriptHost == null || scriptHost.Pending == ScriptHost.None) { if (put) break; else continue; }
                string snap = scriptHost.Snapshot();
                File.AppendAllText(logPath, "putbody88 menu: " + snap.Replace("\n", " | ") + Environment.NewLine);
                if (scriptHost.Pending == ScriptHost.Key)
                {
                    if (snap.Contains("Who puts"))
                    {
                        scriptHost.KeyAnswer = '\xb1'; // the first hero
                    }
                    else if (snap.Contains("puts in what"))
                    {
                        // With (?m), ^ matches at each line start, so the first menu line shaped
                        // like "C) Dead Body" is taken. The answer is that letter with bit 0x80
                        // set, so 'C' (0x43) becomes 0xC3. Without a match '\x9b' is sent. put
                        // becomes true in both cases.
                        var m = System.Text.RegularExpressions.Regex.Match(snap, @"(?m)^([A-L])\) Dead Body");
                        scriptHost.KeyAnswer = m.Success ? (char)(0x80 | m.Groups[1].Value[0]) : '\x9b';
                        put = true;
                    }
                    else if (snap.Contains("A chest") || snap.Contains("An empty chest"))
                    {
                        // The chest prompt gets one key before the offer and a different key after
                        // it, so the second visit takes the other branch.
                        scriptHost.KeyAnswer = put ? '\xc4' : '\xc2';
                    }
                    else
                    {
                        scriptHost.KeyAnswer = '\x9b';
                    }
                }
                else if (scriptHost.Pending == ScriptHost.YesNoReq)
                    scriptHost.YesAnswer = true;
                else
                    scriptHost.KeyAnswer = '\x8d';
                scriptHost.Release();
            }
            yield return new WaitForSecondsRealtime(1f);
            int bodiesLeft = 0;
            // Counts Dead Body items still in the party's own inventories. This shows whether the
            // script's put changed the game-side items.
            foreach (Hero h in party) bodiesLeft += h.items.FindAll(it => it.name != null && it.name.StartsWith("Dead Body")).Count;
            File.AppendAllText(logPath, "putbody88 after put: bodies still carried (game side) = " + bodiesLeft + Environment.NewLine);
            AbortScript();
            state = Game.State.Explore;
            // The second half repeats the walk to 19,27 from 19,24, this time without reloading,
            // so the result reflects the put.
            Pose(19, 24, 2);
            yield return new WaitForSecondsRealtime(0.8f);
            Place pl = null;
            foreach (var p in places) if (p.kind == 1 && p.x == 19 && p.y == 27) pl = p;
            if (pl != null) WalkTo(pl);
            for (int i = 0; i < 10; i++)
            {
                yield return new WaitForSecondsRealtime(0.9f);
                if (state == Game.State.Script && scriptHost != null && scriptHost.Pending != ScriptHost.None)
                {
                    File.AppendAllText(logPath, "putbody88 passage asks: " + scriptHost.Snapshot().Replace("\n", " | ") + Environment.NewLine);
                    if (scriptHost.Pending == ScriptHost.YesNoReq) scriptHost.YesAnswer = true; else scriptHost.KeyAnswer = '\x8d';
                    scriptHost.Release();
                }
            }
            File.AppendAllText(logPath, "putbody88 end: map " + map.id + " cell " + gx + "," + gy + " state " + state + " last message: " + (log.Count > 0 ? log[log.Count - 1] : "") + Environment.NewLine);
        }
        private IEnumerator Pocket88Tour(string logPath)
        {
            // Load the final map, survey what is reachable from 27,17,
            // capture the hall and the door, then walk north answering
            // every prompt.
            int mapIndex = Array.FindIndex(file.maps, m => m.id == FinalMapId);
            state = Game.State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            // Loads the map found by id FinalMapId and marks the two story beats as seen before
            // the survey below.
            LoadMap(mapIndex, -1, -1);
            beatsSeen.Add("ban");
            beatsSeen.Add("dilmun");

            // Reachability survey: BFS from 27,17.
            var seen = new HashSet<int>();
            var q = new Queue<int>();
            seen.Add(17 * map.width + 27);
            q.Enqueue(17 * map.width + 27);
            while (q.Count > 0)
            {
                int c = q.Dequeue(), x = c % map.width, y = c / map.width;
                for (int d = 0; d < 4; d++)
                {
                    // Blocked is asked before the bounds test, so a move that Blocked allows but
                    // that leaves the map is still dropped by the test below.
                    if (Blocked(x, y, d)) continue;
                    int nx = x + Dx[d], ny = y + Dy[d];
                    if (nx < 0 || ny < 0 || nx >= map.width || ny >= map.height) continue;
                    // HashSet.Add returns false for a cell already seen, so each cell is queued at
                    // most once and the search ends.
                    if (seen.Add(ny * map.width + nx)) q.Enqueue(ny * map.width + nx);
                }
            }
            // The count includes the start cell itself.
            File.AppendAllText(logPath, "pocket88 reachable from 27,17: " + seen.Count + " cells; north of 26,16 blocked: "
                + Blocked(26, 16, 0) + Environment.NewLine);
            AbortScript();
            state = Game.State.Explore;
            yield return new WaitForSecondsRealtime(4f);
            Pose(26, 18, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return ShotTo(@"E:/Unity/DragonWars/Tour/pocket88_hall.png");
            Pose(26, 16, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return ShotTo(@"E:/Unity/DragonWars/Tour/pocket88_door.png");
            // The player save is applied only if the file exists. Otherwise the walk starts on the
            // freshly loaded final map.
            if (File.Exists(@"E:/Unity/DragonWars/Tour/saves/save9.json"))
            {
                bool applied = ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/save9.json")));
                File.AppendAllText(logPath, "pocket88 loaded player save: " + applied + " cell " + gx + "," + gy + " map " + map.id + Environment.NewLine);
                yield return new WaitForSecondsRealtime(4f);
            }
            AbortScript();
            state = Game.State.Explore;
            Pose(26, 18, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            // Six rounds. A pending prompt gets both a key and yes, so either kind of request is
            // satisfied. In Explore the party steps in direction 0. In any other state the round
            // only waits.
            for (int i = 0; i < 6; i++)
            {
                if (state == Game.State.Script && scriptHost != null && scriptHost.Pending != ScriptHost.None)
                {
                    scriptHost.KeyAnswer = '\x8d';  // proceed
                    scriptHost.YesAnswer = true;
                    scriptHost.Release();
                }
                else if (state == Game.State.Explore)
                {
                    Step(0);
                }
                yield return new WaitForSecondsRealtime(0.9f);
                File.AppendAllText(logPath, "pocket88 walk " + i + ": cell " + gx + "," + gy + " state " + state
                    + " last '" + (log.Count > 0 ? log[log.Count - 1] : "") + "'" + Environment.NewLine);
            }
        }
        /// <summary>
        /// Loads the save and makes sure the party is on the final map. It picks the nearest
        /// treasure place and then opens it four times with different bits set in VM registers 16
        /// and 169, logging each prompt and the register values.
        /// </summary>
        private IEnumerator Chest88Tour(string logPath)
        {
            state = Game.State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            if (File.Exists(@"E:/Unity/DragonWars/Tour/saves/save9.json"))
                ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(@"E:/Unity/DragonWars/Tour/saves/save9.json")));
            yield return new WaitForSecondsRealtime(4f);
            if (map.id != FinalMapId)
            {
                // Not on the final map: load it and stand at 20,13.
                int mapIndex88 = Array.FindIndex(file.maps, m => m.id == FinalMapId);
                // The VM's own LoadMap is called before the Game's LoadMap, which places the party
                // at 20,13.
                vm.LoadMap(18);
                LoadMap(mapIndex88, 20, 13);
                yield return new WaitForSecondsRealtime(1.5f);
            }
            AbortScript();
            state = Game.State.Explore;
            yield return new WaitForSecondsRealtime(1f);
            Place pl = null;
            // Picks the kind-5 place closest to the party by Manhattan distance; every kind-5
            // place is logged first. A place 99 or more cells away is never picked. On a tie, the
            // first one found is kept.
            float best = 99f;
            foreach (var p in places)
            {
                if (p.kind != 5) continue;
                float d = Mathf.Abs(p.x - gx) + Mathf.Abs(p.y - gy);
                File.AppendAllText(logPath, "chest88 place " + p.label + " sub " + p.sub + " ev " + p.ev + " at " + p.x + "," + p.y + Environment.NewLine);
                if (d < best) { best = d; pl = p; }
            }
            if (pl == null)
            {
                File.AppendAllText(logPath, "chest88: no treasure place" + Environment.NewLine);
                yield break;
            }
            tourHideHud = false;
            File.AppendAllText(logPath, "chest88 flags: R16=" + vm.R[16] + " R169=" + vm.R[169] + " R185=" + vm.R[185] + Environment.NewLine);
            // Trial 0 uses the registers as loaded. Trial 1 sets bit value 2 in R16. Trial 2
            // clears that bit in R16 and sets it in R169. Trial 3 sets it in both, and R169 still
            // has it from trial 2. Trials after the first also abort the script and re-pose at
            // 20,13.
            for (int trial = 0; trial < 4; trial++)
            {
                if (trial == 1) vm.R[16] |= 2;
                if (trial == 2) { vm.R[16] = (byte)(vm.R[16] & ~2); vm.R[169] |= 2; }
                if (trial == 3) { vm.R[169] |= 2; vm.R[16] |= 2; }
                if (trial > 0) { AbortScript(); state = Game.State.Explore; Pose(20, 13, 1); }
                yield return new WaitForSecondsRealtime(0.8f);
                File.AppendAllText(logPath, "chest88 trial " + trial + " R16=" + vm.R[16] + " R169=" + vm.R[169] + " R185=" + vm.R[185] + Environment.NewLine);
                WalkTo(pl);
                for (int step = 0; step < 8; step++)
                {
                    // Waits in 0.1 s steps, up to 40 of them (about 4 s), and stops early once a
                    // prompt is pending.
                    for (float t = 0f; t < 4f && !(state == Game.State.Script && scriptHost != null && scriptHost.Pending != ScriptHost.None); t += 0.1f)
                        yield return new WaitForSecondsRealtime(0.1f);
                    File.AppendAllText(logPath, "chest88 t" + trial + " step " + step + " state " + state + " pending " + (scriptHost != null ? scriptHost.Pending : -9)
                        + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace("\n", " | ") : "") + Environment.NewLine);
                    // No pending prompt after the wait ends this trial's dialogue.
                    if (scriptHost == null || scriptHost.Pending == ScriptHost.None) break;
                    // Key prompts here all get '\xc1'.
                    if (scriptHost.Pending == ScriptHost.Key) scriptHost.KeyAnswer = '\xc1';
                    else if (scriptHost.Pending == ScriptHost.YesNoReq) scriptHost.YesAnswer = true;
                    else scriptHost.KeyAnswer = '\x8d';
                    scriptHost.Release();
                    yield return new WaitForSecondsRealtime(0.8f);
                }
                yield return new WaitForSecondsRealtime(1f);
            }
        }
        /// <summary>
        /// Starts a battle at each of four spots on the map with id 102 and captures one screenshot
        /// per spot. The foe count and the hidden-occluder count are logged for each spot.
        /// </summary>
        private IEnumerator ForestFightTour(string logPath)
        {
            int mapIndex = Array.FindIndex(file.maps, m => m.id == 102);
            state = Game.State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            LoadMap(mapIndex, -1, -1);
            beatsSeen.Add("ban");
            beatsSeen.Add("dilmun");

            // Several spots on the forest floor, each shot once its combat
            // has started.
            var spots = new[] { new[] { 10, 4, 0 }, new[] { 8, 6, 0 }, new[] { 5, 9, 1 }, new[] { 9, 12, 3 } };
            int shotN = 0;
            foreach (var sp in spots)
            {
                AbortScript();
                state = Game.State.Explore;
                // Foes and actors are cleared before each pose, so every StartCombat begins with
                // none left from the previous spot.
                foes.Clear();
                ClearActors();
                Pose(sp[0], sp[1], sp[2]);
                yield return new WaitForSecondsRealtime(0.4f);
                StartCombat();
                yield return new WaitForSecondsRealtime(1f);
                File.AppendAllText(logPath, "forestfight spot " + shotN + " foes " + foes.Count + " hidden " + hiddenOccluders.Count + Environment.NewLine);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/forestfight_" + shotN + ".png");
                shotN++;
            }
            // Clears the last battle and returns to Explore so the game is not left mid-combat.
            foes.Clear();
            ClearActors();
            state = Game.State.Explore;
        }
        private IEnumerator NewFoesTour(string logPath)
        {
            // Each shown foe type, one to three of them by size, captured
            // resting, attacking and dying.
            int mapIndex = Array.FindIndex(file.maps, m => m.id == 90);
            state = Game.State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            LoadMap(mapIndex, -1, -1);
            beatsSeen.Add("ban");
            beatsSeen.Add("dilmun");
            AbortScript();
            state = Game.State.Explore;
            foes.Clear();
            ClearActors();
            Pose(8, 5, 3);
            StartCombat();
            yield return new WaitForSecondsRealtime(0.5f);
            var shown = new[] { Bestiary.Surface[0], Bestiary.ForText("loon"), Bestiary.Surface[2], Bestiary.Underworld[0], Bestiary.DragonWarrior, Bestiary.BroodQueen, Bestiary.GreatDragon };
            // The tour flag file can narrow the list to one type. "dogonly" picks "dogs" ahead of
            // "ratonly" and "vermin"; "treeonly" picks "trees" only when neither is present. For
            // example, a file containing both "treeonly" and "ratonly" shows vermin.
            if (File.ReadAllText(TourFlag).Contains("treeonly") || File.ReadAllText(TourFlag).Contains("dogonly") || File.ReadAllText(TourFlag).Contains("ratonly"))
                shown = new[] { Bestiary.ForText(File.ReadAllText(TourFlag).Contains("dogonly") ? "dogs" : (File.ReadAllText(TourFlag).Contains("ratonly") ? "vermin" : "trees")) };
            int shotN = 0;
            foreach (MonsterType t in shown)
            {
                foes.Clear();
                // Larger types get fewer copies. Size 1.6 gives 1, size 1.4 gives 2, and size 1.3
                // or less gives 3.
                int n = t.size > 1.5f ? 1 : (t.size > 1.3f ? 2 : 3);
                for (int i = 0; i < n; i++) foes.Add(new Monster(t));
                SpawnActors();
                yield return new WaitForSecondsRealtime(0.8f);
                // Logs each actor's sole height before the idle shot, with null actors skipped.
                foreach (FoeActor fa in actors) if (fa != null)
                    File.AppendAllText(logPath, "newfoes " + t.name + " soles " + fa.SoleHeight().ToString("0.00") + Environment.NewLine);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/newfoes_" + shotN + "_idle.png");
                // The attack shot is taken 0.25 s after Lunge and the dying shot 0.45 s after Die,
                // so each catches its motion partway through.
                foreach (FoeActor fa in actors) if (fa != null) fa.Lunge();
                yield return new WaitForSecondsRealtime(0.25f);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/newfoes_" + shotN + "_attack.png");
                yield return new WaitForSecondsRealtime(0.8f);
                foreach (FoeActor fa in actors) if (fa != null) fa.Die();
                yield return new WaitForSecondsRealtime(0.45f);
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/newfoes_" + shotN + "_dying.png");
                yield return new WaitForSecondsRealtime(1.5f);
                shotN++;
            }
            foes.Clear();
            ClearActors();
            state = Game.State.Explore;
        }
        private IEnumerator FoeFloorTour(string logPath)
        {
            // Log where each foe stands against the ground beneath it.
            int mapIndex = Array.FindIndex(file.maps, m => m.id == 90);
            state = Game.State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            tourHideHud = false;
            LoadMap(mapIndex, -1, -1);
            beatsSeen.Add("ban");
            beatsSeen.Add("dilmun");

            // Spots across the dungeon floor, each starting its own battle.
            var spots = new[] { new[] { 2, 14, 3 }, new[] { 13, 3, 1 }, new[] { 8, 5, 3 } };
            int shotN = 0;
            foreach (var sp in spots)
            {
                AbortScript();
                state = Game.State.Explore;
                foes.Clear();
                ClearActors();
                Pose(sp[0], sp[1], sp[2]);
                yield return new WaitForSecondsRealtime(0.4f);
                StartCombat();
                yield return new WaitForSecondsRealtime(1.2f);
                // For each actor, its own floor report is logged beside the ground the physics
                // scene finds beneath it, along with the stage depth, the combat pitch and the
                // camera height.
                foreach (FoeActor fa in actors)
                {
                    if (fa == null) continue;
                    float floorY = float.NaN;
                    // The ray starts 3 units above the actor and runs 10 units down, so it finds
                    // ground down to 7 units below the actor's position. With no hit, floorY stays
                    // NaN and is logged as such.
                    if (Physics.Raycast(fa.transform.position + Vector3.up * 3f, Vector3.down, out RaycastHit rh, 10f)) floorY = rh.point.y;
                    File.AppendAllText(logPath, "foefloor spot " + shotN + " " + fa.foe.type.name + ": " + fa.DebugFloor() + ", ground under it " + floorY.ToString("0.00")
                        + ", stageDepth " + stageDepth.ToString("0.00") + ", pitch " + combatPitch.ToString("0.0") + ", cam y " + cam.transform.position.y.ToString("0.00") + "\n");
                }
                yield return ShotTo(@"E:/Unity/DragonWars/Tour/foefloor_" + shotN + ".png");
                shotN++;
            }

            // Every foe type of the bestiary and of the maps' strings, one
            // at a time, for those that have a model.
            var types = new List<MonsterType>();
            types.AddRange(Bestiary.Surface);
            types.AddRange(Bestiary.Underworld);
            foreach (MapData md in file.maps)
                if (md.strings != null)
                    foreach (string s in md.strings)
                    {
                        MonsterType tt = Bestiary.ForText(s);
                        if (tt != null && !types.Contains(tt)) types.Add(tt);
                    }
            AbortScript();
            state = Game.State.Explore;
            foes.Clear();
            ClearActors();
            Pose(8, 5, 3);
            StartCombat();
            yield return new WaitForSecondsRealtime(0.5f);
            int shown = 0;
            foreach (MonsterType mt in types)
            {
                // Types that Foe3D has no model for are skipped. The out value is discarded.
                if (Foe3D.ModelFor(mt, out float _) == null) continue;
                foes.Clear();
                foes.Add(new Monster(mt));
                SpawnActors();
                yield return new WaitForSecondsRealtime(0.25f);
                // Only the first actor is measured, because exactly one foe is spawned for each
                // type.
                FoeActor fa = actors.Count > 0 ? actors[0] : null;
                File.AppendAllText(logPath, "foeall " + mt.name + ": soles above floor "
                    + (fa != null ? fa.SoleHeight().ToString("0.00") : "n/a") + Environment.NewLine);
                // shown is incremented after the test, so shots are taken for the 1st, 5th, 9th…
                // modelled types and are numbered 1, 5, 9….
                if (shown++ % 4 == 0)
                    yield return ShotTo(@"E:/Unity/DragonWars/Tour/foeall_" + shown + ".png");
            }
            // Clears the last spawned foe and returns to Explore when the list is exhausted.
            foes.Clear();
            ClearActors();
            state = Game.State.Explore;
        }
    }
}
