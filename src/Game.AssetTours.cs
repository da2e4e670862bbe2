/*
 * Scripted camera tours that reset the game from saved JSON state, take screenshots through ShotTo
 * and append a progress line to a log file for each step. Each tour follows the same sequence:
 * apply a save or load a map, wait real seconds so loading settles, drop any running script with
 * AbortScript, force State.Explore, then pose the camera and shoot. Realtime waits keep advancing
 * while Time.timeScale is zero. AssetsTour runs a chain of AssetStop calls that share the
 * assetShot counter, which numbers the stills in the order they are taken. ByzRoute and ByzHall
 * start or meet scripts and hand their prompts to ByzAnswer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Runs every asset still in a fixed order: a chain of single-prop stops, a row of five
        /// chests, two forge angles, then the fully revealed chart. It ends by logging sampled
        /// battle track picks.
        /// </summary>
        IEnumerator AssetsTour(string logPath)
        {
            // Restarting at zero makes the first still 00. Every ShotTo here and in AssetStop
            // post-increments the counter, so the files are numbered in shooting order.
            assetShot = 0;
            state = State.Explore;
            SetPaused(false);
            // The save is applied before any wait. The two-second wait then gives whatever the
            // load started time to run, so AbortScript can clear it afterwards.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript();
            state = State.Explore;
            // Every beat in Beats counts as seen for the rest of the tour, and beatOpenFlag is
            // cleared next.
            foreach (var b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            // FindIndex gives the array position, not the id. This index is kept so the chart step
            // can return to the same map later.
            int overworldIndex = Array.FindIndex(file.maps, m => m.id == 0x46);
            LoadMap(overworldIndex, 20, 20);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript();
            state = State.Explore;
            beatOpenFlag = false;
            // FilmEnd is only called while filmOn is set. The same guard follows every later load.
            if (filmOn) FilmEnd();
            // first cell of terrain class 2 without an event, for the rock shot
            int rx = 20, ry = 20; bool found = false;
            // Scans rows from y = 0 and takes the first matching cell. Bits 4 to 6 of Byte1 hold
            // the class: Byte1 0xA3 gives 0xA3 >> 4 = 0xA, and 0xA & 7 = 2, which matches. The
            // !found test in both loop conditions ends both loops at that first match. If no cell
            // matches, rx and ry stay 20,20.
            for (int yy = 0; yy < map.height && !found; yy++)
                for (int x = 0; x < map.width && !found; x++)
                    if (((map.Byte1(x, yy) >> 4) & 7) == 2 && map.Byte2(x, yy) == 0)
                    { rx = x; ry = yy; found = true; }
            // one prop per shot, aimed close enough that the ASSET is not a pixel
            yield return AssetStop("spruce", 0x46, 20, 20, new[] { "spruce_02" }, 7f, 1.8f, logPath);
            yield return AssetStop("flowers", 0x46, 20, 20, new[] { "flower" }, 2.5f, 1f, logPath);
            yield return AssetStop("rocks", 0x46, rx, ry, new[] { "standard_rock", "tiny_rock" }, 5f, 1.6f, logPath);
            yield return AssetStop("town_barrels", 0x4E, 5, 5, new[] { "barrel_01" }, 3.5f, 1.4f, logPath);
            yield return AssetStop("town_vases", 0x4E, 5, 5, new[] { "vase_", "clay_pot" }, 2.5f, 1.2f, logPath);
            yield return AssetStop("town_crates", 0x4E, 5, 5, new[] { "wooden_box_01", "crate_0" }, 3f, 1.3f, logPath);
            yield return AssetStop("town_cart", 0x4E, 5, 5, new[] { "handcart" }, 5f, 1.6f, logPath);
            // chest ladder: five frames in a row so the levels can be compared
            var build = typeof(Scenery).GetMethod("Chest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var root = new GameObject("AssetChests").transform;
            // fwd is flattened to horizontal so the row stays level. Cross(up, fwd) is the
            // horizontal right vector: up (0,1,0) × forward (0,0,1) gives (1,0,0).
            var fwd = cam.transform.forward; fwd.y = 0; fwd.Normalize();
            var side = Vector3.Cross(Vector3.up, fwd);
            // The row is centred on the cell gx, gy at ground height. That is the cell the last
            // AssetStop posed on.
            var ctr = DungeonBuilder.CellCenter(gx, gy); ctr.y = 0;
            for (int i = 0; i < 5; i++)
            {
                var chest = new GameObject("chest" + i).transform;
                chest.SetParent(root, false);
                // Every chest sits 3.2 ahead. The side offset is -1.8 + 0.9·i: i = 0 gives -1.8, i
                // = 2 gives 0, i = 4 gives +1.8. LookRotation(-fwd) turns each chest to face the
                // camera.
                chest.position = ctr + fwd * 3.2f + side * (-1.8f + i * 0.9f);
                chest.rotation = Quaternion.LookRotation(-fwd);
                build.Invoke(null, new object[] { chest, i });
            }
            // The camera sits 1.5 up and 0.3 behind the centre and looks 0.3 above the middle
            // chest.
            var pos = ctr + Vector3.up * 1.5f - fwd * 0.3f;
            var look = ctr + fwd * 3.2f + Vector3.up * 0.3f;
            targetPos = pos; cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(look - pos);
            // targetPos, targetYaw and yaw are set to match this pose. After the wait, position
            // and rotation are written again so the shot uses this exact framing even if the
            // camera moved during the wait.
            targetYaw = yaw = cam.transform.eulerAngles.y;
            yield return new WaitForSecondsRealtime(1.2f);
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(look - pos);
            yield return ShotTo("E:/Unity/DragonWars/Tour/assets_" + (assetShot++).ToString("00") + "_chests.png");
            File.AppendAllText(logPath, "ASSET chests shot (five frames: old, old, old, stone, gold)" + Environment.NewLine);
            // The five chests are children of root, so destroying root removes all of them.
            Destroy(root.gameObject);
            // the forge on map 86: the smith props, shot from two angles
            int forgeIndex = Array.FindIndex(file.maps, m => m.id == 86);
            LoadMap(forgeIndex, 5, 8);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript();
            state = State.Explore;
            beatOpenFlag = false;
            if (filmOn) FilmEnd();
            tourHideHud = true;
            // GameObject.Find matches the exact name among active objects and returns null when
            // there is none, which leads to the log-only branch.
            var smith = GameObject.Find("Smith props");
            if (smith == null) File.AppendAllText(logPath, "ASSET forge: no Smith props (pack missing?)" + Environment.NewLine);
            else
            {
                // Shot 0 looks at a point 0.7 above the prop origin.
                look = smith.transform.position + Vector3.up * 0.7f;
                for (int i = 0; i < 2; i++)
                {
                    // Shot 0 is 1.9 in front and 1.25 up, centred. Shot 1 is 1.0 in front, 1.0 up
                    // and 0.3 to the right, aimed 0.5 up and 0.3 to the left of the origin.
                    pos = smith.transform.position + smith.transform.forward * (i == 0 ? 1.9f : 1.0f)
                        + Vector3.up * (i == 0 ? 1.25f : 1.0f) + smith.transform.right * (i == 0 ? 0f : 0.3f);
                    var rot = Quaternion.LookRotation((i == 0 ? look : smith.transform.position + Vector3.up * 0.5f + smith.transform.right * -0.3f) - pos);
                    targetPos = pos; cam.transform.position = pos;
                    cam.transform.rotation = rot;
                    targetYaw = yaw = rot.eulerAngles.y;
                    yield return new WaitForSecondsRealtime(1.2f);
                    // The pose is written again after the wait, for the same reason as the chest
                    // shot.
                    cam.transform.position = pos; cam.transform.rotation = rot;
                    yield return ShotTo("E:/Unity/DragonWars/Tour/assets_" + (assetShot++).ToString("00") + (i == 0 ? "_forge" : "_forge_anvil") + ".png");
                }
                File.AppendAllText(logPath, "ASSET forge shot" + Environment.NewLine);
            }
            // back outside: reveal the whole map and shoot the chart
            LoadMap(overworldIndex, 20, 20);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript();
            state = State.Explore;
            beatOpenFlag = false;
            if (filmOn) FilmEnd();
            // The HUD is shown again for the chart still, after being hidden for the prop shots.
            tourHideHud = false;
            // Marking every cell explored before BuildChart makes the chart show the whole map.
            for (int x = 0; x < map.width; x++)
                for (int yy = 0; yy < map.height; yy++)
                    explored[x, yy] = true;
            BuildChart();
            // The chart stays open through the 0.8 s wait and the shot, and is closed right after.
            chartOpen = true;
            yield return new WaitForSecondsRealtime(0.8f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/assets_" + (assetShot++).ToString("00") + "_chart.png");
            chartOpen = false;
            File.AppendAllText(logPath, "ASSET chart shot" + Environment.NewLine);
            var tracks = new List<string>();
            // Ten non-boss picks and one boss pick are logged on one line to show which tracks get
            // drawn.
            for (int i = 0; i < 10; i++) tracks.Add(Music.PickFightTrack(false));
            File.AppendAllText(logPath, "BATTLE TRACKS: " + string.Join(", ", tracks) + "; boss: " + Music.PickFightTrack(true) + Environment.NewLine);
        }

        /// One assets_ still: load the map if needed, find the named prop nearest
        /// the cell, frame it from dist and height, shoot.
        IEnumerator AssetStop(string label, int mapId, int x, int y, string[] names, float dist, float height, string logPath)
        {
            // If no map has this id, the stop logs and exits before ShotTo. assetShot is then not
            // incremented, so the numbering stays unbroken.
            int index = Array.FindIndex(file.maps, m => m.id == mapId);
            if (index < 0) { File.AppendAllText(logPath, "ASSET " + label + ": no map " + mapId + Environment.NewLine); yield break; }
            // The load and its 1.5 s wait happen only when no map is loaded or the id differs. The
            // cleanup on the next line runs either way.
            if (map == null || map.id != mapId) { LoadMap(index, x, y); yield return new WaitForSecondsRealtime(1.5f); }
            AbortScript(); state = State.Explore; beatOpenFlag = false;
            if (filmOn) FilmEnd();
            // Every stop poses the party on the given cell facing direction 0, even when the map
            // was not reloaded.
            Pose(x, y, 0);
            tourHideHud = true;
            yield return new WaitForSecondsRealtime(0.4f);
            Vector3 cell = DungeonBuilder.CellCenter(x, y);
            Transform best = null; float bestDist = 1e9f;
            // Searches every Transform for the one closest to the cell centre among those whose
            // name starts with any entry in names. An exact name match also passes the StartsWith
            // test. Squared distance is enough for comparing. The strict < keeps the first one
            // found on a tie.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (!t.gameObject.activeInHierarchy) continue;
                bool isProp = false;
                foreach (var n in names)
                    if (t.name == n || t.name.StartsWith(n)) isProp = true;
                if (!isProp) continue;
                float d = (t.position - cell).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = t; }
            }
            if (best == null)
            {
                File.AppendAllText(logPath, "ASSET " + label + ": nothing named " + string.Join("/", names) + " near " + x + "," + y + Environment.NewLine);
                yield break;
            }
            // Example: with the prop at (10,0,12) and the cell at (10,0,10), from is (0,0,-2),
            // which normalizes to (0,0,-1). With dist 7 and height 1.8, pos becomes (10,1.8,5).
            var propPos = best.position;
            var from = cell - propPos; from.y = 0;
            // If the prop is within 0.1 of the cell centre horizontally, the direction would be
            // near zero and could not be normalized. Vector3.back is used instead.
            if (from.sqrMagnitude < 0.01f) from = Vector3.back;
            from.Normalize();
            var pos = propPos + from * dist + Vector3.up * height;
            // The look point is 0.6 × height above the prop, but at least 0.4. Height 1.8 gives
            // 1.08, and height 0.5 would give 0.3, which clamps to 0.4.
            var look = propPos + Vector3.up * Mathf.Max(0.4f, height * 0.6f);
            var rot = Quaternion.LookRotation(look - pos);
            float wantYaw = rot.eulerAngles.y;
            targetPos = pos; targetYaw = wantYaw; yaw = wantYaw;
            cam.transform.position = pos; cam.transform.rotation = rot;
            yield return new WaitForSecondsRealtime(1.2f);
            // The pose is applied again after the wait so the still uses it even if the camera
            // drifted.
            targetPos = pos; cam.transform.position = pos; cam.transform.rotation = rot;
            yield return ShotTo("E:/Unity/DragonWars/Tour/assets_" + (assetShot++).ToString("00") + "_" + label + ".png");
            // The log records the chosen object's real name and its position to one decimal.
            File.AppendAllText(logPath, "ASSET " + label + " shot of " + best.name + " at " + propPos.ToString("0.0") + Environment.NewLine);
        }

        /// The script host's current text on one line.
        string Snap() => scriptHost == null ? "" : scriptHost.Snapshot().Replace('\n', '|');

        /// Answers up to steps script prompts, logging each one.
        IEnumerator ByzAnswer(string logPath, string tag, Func<string, bool?> yes, int steps)
        {
            for (int k = 0; k < steps; k++)
            {
                // The loop runs only while state is Script and there is no host or no pending
                // prompt. It polls every 0.1 s for at most 4 s. If state is not Script on entry,
                // it does not wait at all.
                for (float w = 0; w < 4f && (state != State.Script || scriptHost == null || scriptHost.Pending == 0) && state == State.Script;
                     w += 0.1f) yield return new WaitForSecondsRealtime(0.1f);
                // Reaching combat, or leaving the script state, ends the answering. The caller
                // then continues on its own.
                if (state == State.Combat) yield break;
                if (state != State.Script || scriptHost == null) yield break;
                // A finished script with nothing pending is closed with FinishScript, which uses
                // up one of the steps.
                if (scriptHost.Pending == 0 && scriptHost.Finished) { FinishScript(); continue; }
                // Pending 0 on an unfinished script means the 4 s wait timed out. That, or Pending
                // -1, stops the answering.
                if (scriptHost.Pending == 0) yield break;
                if (scriptHost.Pending == -1) yield break;
                string said = Snap();
                // While hallOn is set, each prompt is also shot, named by its step number.
                if (hallOn) yield return ShotTo("E:/Unity/DragonWars/Tour/hall_dialog_" + k + ".png");
                File.AppendAllText(logPath, tag + " pending " + scriptHost.Pending + " text: " + said + Environment.NewLine);
                // Pending 2 takes the yes/no value from the callback, and a null from it counts as
                // true. Pending 3 gets key 193, and any other pending value gets key 141.
                if (scriptHost.Pending == 2) { var y = yes(said); scriptHost.YesAnswer = y ?? true; }
                else if (scriptHost.Pending == 3) scriptHost.KeyAnswer = 193;
                else scriptHost.KeyAnswer = 141;
                // Release hands the answer back to the host. The 0.6 s wait lets the next prompt
                // appear before the loop polls again.
                scriptHost.Release();
                yield return new WaitForSecondsRealtime(0.6f);
            }
        }

        /// From save9, runs the event slot of three cells on map 79 and logs where each lands.
        IEnumerator ByzRoute(string logPath)
        {
            string tag = "byzroute";
            // Each start cell is run from a fresh copy of save9, so one run's outcome does not
            // carry into the next.
            int[][] cells = { new[] { 6, 6 }, new[] { 13, 11 }, new[] { 9, 8 } };
            foreach (var sp in cells)
            {
                state = State.Explore; SetPaused(false); AbortScript();
                ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/save9.json")));
                yield return new WaitForSecondsRealtime(3f);
                AbortScript(); state = State.Explore;
                // These four flags are set to the same values on every run, after the save is
                // applied.
                vm.SetFlag(36, 153, true);
                vm.SetFlag(109, 153, false);
                vm.SetFlag(33, 153, false);
                vm.SetFlag(34, 153, false);
                int crossMi = Array.FindIndex(file.maps, m => m.id == 79);
                // The vm gets its own map load, and the scene is loaded separately at the start
                // cell.
                vm.LoadMap(9);
                LoadMap(crossMi, sp[0], sp[1]);
                yield return new WaitForSecondsRealtime(2.5f);
                AbortScript(); state = State.Explore;
                Pose(sp[0], sp[1], 0);
                // The scene pose is copied to the vm so the script sees the party on this cell.
                SyncToVm(sp[0], sp[1], 0);
                int ev = map.Byte2(sp[0], sp[1]);
                File.AppendAllText(logPath, tag + " 79 cell " + sp[0] + "," + sp[1] + " ev " + ev + Environment.NewLine);
                // The event byte is shifted by one to give the slot: ev 4 runs slot 5.
                int slot = ev + 1;
                StartScript(() => vm.RunSlot(slot));
                // Accepts every yes/no prompt, for up to 10 prompts. The 2 s wait then lets any
                // move the script triggers finish before the landing is logged.
                yield return ByzAnswer(logPath, tag + " [" + sp[0] + "," + sp[1] + "]", _ => true, 10);
                yield return new WaitForSecondsRealtime(2f);
                File.AppendAllText(logPath, tag + " [" + sp[0] + "," + sp[1] + "] landed: state " + state + " map " + map.id + " at " + gx + "," + gy + Environment.NewLine);
                // Pathing and the walk to the crack run only when the script lands on
                // map 99.
                if (map.id == 99)
                {
                    // FindPath returns null when there is no path, and the log writes NONE for
                    // that. Otherwise it logs the step count.
                    var palace = FindPath(gx, gy, 3, 6);
                    var fromCrack = FindPath(gx, gy, 2, 6);
                    File.AppendAllText(logPath, tag + "   path to 3,6: " + (palace == null ? "NONE" : palace.Count + " steps") + "  to 2,6: " + (fromCrack == null ? "NONE" : fromCrack.Count + " steps") + Environment.NewLine);
                    var crackPlace = places.Find(q => q.x == 3 && q.y == 6);
                    // The walk only runs when both a place at 3,6 and a path to it exist. It then
                    // waits 4 s and answers up to 8 prompts.
                    if (crackPlace != null && palace != null)
                    {
                        WalkTo(crackPlace, false);
                        yield return new WaitForSecondsRealtime(4f);
                        yield return ByzAnswer(logPath, tag + " crack", _ => true, 8);
                        File.AppendAllText(logPath, tag + "   at crack: state " + state + " map " + map.id + " at " + gx + "," + gy + Environment.NewLine);
                    }
                }
            }
        }

        /// From base.json, moves to the start the tour flag names (tunnel, ridge or surface) and quick-saves there.
        IEnumerator ByzDrop(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            vm.SetFlag(36, 153, false);
            vm.SetFlag(109, 153, false);
            vm.SetFlag(110, 153, false);
            vm.SetFlag(35, 153, false);
            vm.SetFlag(33, 153, false);
            vm.SetFlag(34, 153, false);
            int surfaceMi = Array.FindIndex(file.maps, m => m.id == 105);
            // TourFlag is read once per keyword. "tunnel" chooses cell 9,8 facing 3, and otherwise
            // cell 7,4 facing 0 is used. "ridge" takes priority over both: map 0x63 at 2,6 facing
            // 1, with flag 36 set.
            bool atTunnel = File.ReadAllText(TourFlag).Contains("tunnel");
            int sx = atTunnel ? 9 : 7, sy = atTunnel ? 8 : 4;
            bool atRidge = File.ReadAllText(TourFlag).Contains("ridge");
            if (atRidge)
            {
                vm.SetFlag(36, 153, true);
                int ridgeMi = Array.FindIndex(file.maps, m => m.id == 0x63);
                vm.LoadMap(29);
                LoadMap(ridgeMi, 2, 6);
            }
            else
            {
                vm.LoadMap(35);
                LoadMap(surfaceMi, sx, sy);
            }
            yield return new WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore;
            if (atRidge) Pose(2, 6, 1);
            else Pose(sx, sy, atTunnel ? 3 : 0);
            yield return new WaitForSecondsRealtime(1f);
            // The captured state is written one second after posing, so the quick-save holds the
            // settled position. The log line records the flags at that moment.
            File.WriteAllText("E:/Unity/DragonWars/Tour/saves/quicksave.json", JsonUtility.ToJson(Capture()));
            File.AppendAllText(logPath, "byzdrop saved: map " + map.id + " at " + gx + "," + gy + " dir " + dir + " " + ByzFlags() + Environment.NewLine);
        }

        /// From base.json, steps into the hall cutscene and shoots it, then flies the
        /// camera through fixed hall shots, answers the dialog and shoots the fight.
        IEnumerator ByzHall(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            vm.SetFlag(36, 153, false);
            vm.SetFlag(109, 153, false);
            vm.SetFlag(110, 153, false);
            vm.SetFlag(35, 153, false);
            vm.SetFlag(33, 153, false);
            vm.SetFlag(34, 153, false);
            int surfaceMi = Array.FindIndex(file.maps, m => m.id == 105);
            vm.LoadMap(35);
            LoadMap(surfaceMi, 7, 4);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            Pose(7, 4, 0);
            yield return new WaitForSecondsRealtime(1f);
            // step forward into the cutscene and shoot it until it ends
            Step(dir);
            // Takes up to 24 frames, 0.55 s apart. The break is checked only after i > 1, so at
            // least three frames (00, 01, 02) are taken. Names are padded so 7 becomes cine_07.
            for (int i = 0; i < 24; i++)
            {
                yield return new WaitForSecondsRealtime(0.55f);
                File.AppendAllText(logPath, "byzhall cine " + i + " hallOn " + hallOn + " hallCine " + hallCine + " state " + state + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/hall_cine_" + (i < 10 ? "0" : "") + i + ".png");
                if (!hallCine && i > 1) break;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/hall_park.png");
            // Clearing hallHold and yielding one frame lets the hall leave its held state before
            // the portraits are saved.
            hallHold = false; yield return null;
            foreach (var kv in hallSpeakers)
                File.WriteAllBytes("E:/Unity/DragonWars/Tour/hall_portrait_" + kv.Key + ".png", kv.Value.art.EncodeToPNG());
            // Each entry gives a camera position, a look target and a field of view in degrees,
            // all in world units.
            var shots = new[]
            { // position, look, fov
                (name: "overview", p: new Vector3(0f, 3.8f, -13.5f), l: new Vector3(0f, 3.0f, 14.0f), fov: 60f),
                (name: "table", p: new Vector3(0f, 2.3f, 9.5f), l: new Vector3(0f, 1.3f, 16.0f), fov: 55f),
                (name: "jordan", p: new Vector3(0.6f, 1.9f, 12.5f), l: new Vector3(0f, 1.9f, 17.2f), fov: 42f),
                (name: "myrilla", p: new Vector3(1.4f, 1.7f, 13.3f), l: new Vector3(2.7f, 1.4f, 16.8f), fov: 42f),
                (name: "dais", p: new Vector3(0f, 2.8f, 15.0f), l: new Vector3(0f, 2.2f, 26.0f), fov: 62f),
                (name: "side", p: new Vector3(-9.0f, 2.4f, 5.0f), l: new Vector3(3f, 2.0f, 17f), fov: 62f),
                (name: "torch", p: new Vector3(-8.8f, 3.4f, 6.0f), l: new Vector3(-11.55f, 3.9f, 4f), fov: 40f),
                (name: "myrilla2", p: new Vector3(3.5f, 1.9f, 12.2f), l: new Vector3(2.7f, 1.5f, 16.8f), fov: 38f),
                (name: "hold", p: new Vector3(0f, 3.0f, 6f), l: new Vector3(0f, 0f, 11.9f), fov: 62f),
                (name: "wall", p: new Vector3(5.0f, 2.6f, 0f), l: new Vector3(-10f, 3.2f, 10f), fov: 66f),
                (name: "door", p: new Vector3(0f, 2.2f, 24f), l: new Vector3(0f, 3.2f, -10f), fov: 66f),
            };
            // The cinematic camera is set to start from the current rotation and field of view.
            // The bars are cleared and cineEnding is set for the flythrough.
            hallCine = true;
            cineRotInit = false;
            cineRot = cam.transform.rotation; cineRotInit = true;
            cineFovNow = cam.fieldOfView;
            arenaBars = 0f;
            cineEnding = true;
            foreach (var shot in shots)
            {
                cineCamPos = shot.p; cineCamLook = shot.l; cineFov = shot.fov;
                // Each shot gets 1.6 s of cinematic time to settle on its target before the still
                // is taken.
                yield return CineFor(1.6f, null);
                yield return ShotTo("E:/Unity/DragonWars/Tour/hall_" + shot.name + ".png");
            }
            hallCine = false; cineRotInit = false;
            // back to the first-person camera
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            yield return new WaitForSecondsRealtime(1f);
            // Refuses every yes/no prompt, for up to 14 prompts.
            yield return ByzAnswer(logPath, "byzhall", _ => false, 14);
            // wait for the fight, shooting every step
            {
                // Shoots one frame every 0.45 s, up to 40 frames, and stops as soon as combat
                // starts.
                for (int i = 0; i < 40 && state != State.Combat; i++)
                {
                    yield return new WaitForSecondsRealtime(0.45f);
                    File.AppendAllText(logPath, "byzhall threat " + i + " state " + state + " hallCine " + hallCine + " text " + (cineText ?? "-") + Environment.NewLine);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/hall_threat_" + (i < 10 ? "0" : "") + i + ".png");
                }
                if (state == State.Combat)
                {
                    // Five rush frames, 0.45 s apart, then a 1.5 s pause before the first fight
                    // shot.
                    for (int i = 0; i < 5; i++)
                    {
                        yield return ShotTo("E:/Unity/DragonWars/Tour/hall_rush_" + i + ".png");
                        yield return new WaitForSecondsRealtime(0.45f);
                    }
                    yield return new WaitForSecondsRealtime(1.5f);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/hall_fight_1.png");
                    // Each actor lunges, with 0.9 s between lunges, before the second fight shot.
                    foreach (var a in actors) { a.Lunge(); yield return new WaitForSecondsRealtime(0.9f); }
                    yield return ShotTo("E:/Unity/DragonWars/Tour/hall_fight_2.png");
                    // Setting every foe's hp to 0 and calling Victory ends the fight. The second
                    // ByzAnswer then handles whatever dialog follows.
                    foreach (var f in foes) f.hp = 0;
                    Victory(); yield return new WaitForSecondsRealtime(1f);
                }
            }
            yield return ByzAnswer(logPath, "byzhall", _ => false, 14);
            File.AppendAllText(logPath, "byzhall after: state " + state + " map " + map.id + " pos " + gx + "," + gy + " hallOn " + hallOn + " " + ByzFlags() + Environment.NewLine);
        }

        /// From base.json, shoots the council door from five spots while forced shut, then from three spots open.
        IEnumerator ByzDoor(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            vm.SetFlag(36, 153, false);
            vm.SetFlag(109, 153, false);
            vm.SetFlag(110, 153, false);
            int surfaceMi = Array.FindIndex(file.maps, m => m.id == 105);
            vm.LoadMap(35);
            LoadMap(surfaceMi, 9, 5);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            // The door is held shut for the five posed stills, then released before the open
            // shots.
            CouncilDoorForceShut = true;
            foreach (var p in new[] { (x: 9, y: 5, dir: 3, cap: "a"),
                                      (x: 8, y: 5, dir: 3, cap: "b"),
                                      (x: 7, y: 5, dir: 0, cap: "c"),
                                      (x: 9, y: 5, dir: 0, cap: "d"),
                                      (x: 9, y: 4, dir: 3, cap: "e") })
            {
                // Each pose gets 1.2 s to settle before its shot.
                Pose(p.x, p.y, p.dir);
                yield return new WaitForSecondsRealtime(1.2f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/door_shut_" + p.cap + ".png");
            }
            CouncilDoorForceShut = false;
            // The longer 1.6 s wait after release gives the door time to change before the first
            // open still.
            yield return new WaitForSecondsRealtime(1.6f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/door_open_c.png");
            Pose(8, 5, 3);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/door_open_b.png");
            Pose(9, 4, 3);
            yield return new WaitForSecondsRealtime(1.6f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/door_open_e.png");
            // The log ends with every place as x,y, kind and label, joined into one line.
            File.AppendAllText(logPath, "byzdoor places: " + string.Join(", ", places.ConvertAll(q => q.x + "," + q.y + " " + q.kind + " " + q.label).ToArray()) + Environment.NewLine);
        }
    }
}
