/*
 * Coroutines on the partial Game class that each reset the game from a JSON save, stage a scene,
 * and then record it as screenshots taken through ShotTo and as text lines appended to the log
 * path. Each one starts the same way. It sets explore state, unpauses, applies the save, waits
 * three seconds, then aborts any running script and forces explore state again before doing its
 * own work. All waits use real, unscaled time, so they run the same whatever the time scale. The
 * coroutines read and change the class's shared state, map, party position, foes and vm registers,
 * and leave that state as they last set it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Stages fights with the smallest, a middling and the biggest monsters
        // on a few maps and logs how many foes the stage takes.
        System.Collections.IEnumerator CrowdView(string logPath)
        {
            state = State.Explore; SetPaused(false);
            // The whole save is read in one go. If the file is missing, the read throws and the
            // coroutine stops at this step.
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            // The three-second wait lets the load settle. AbortScript and the second explore
            // assignment then drop any script the load left running, so the staging below starts
            // from a free party.
            AbortScript(); state = State.Explore; tourHideHud = false;
            // Each call opens, appends one line and closes the file. Lines therefore land in call
            // order and stay written even if a later step throws.
            Action<string> L = t => System.IO.File.AppendAllText(logPath, t + Environment.NewLine);

            // Extreme monster sizes.
            MonsterType big = null, mid = Bestiary.Surface[Bestiary.Surface.Length / 2];
            // Neither pick goes by size: small is the first surface entry and mid is the entry at
            // half the length, for example index 4 of 9. An empty surface list throws here.
            MonsterType small = Bestiary.Surface[0];
            // Only a strictly larger size replaces the current pick, so ties keep the earlier
            // entry. The underworld scan below reads big.size with no null check, so it relies on
            // at least one surface entry.
            foreach (MonsterType m in Bestiary.Surface) if (big == null || m.size > big.size) big = m;
            foreach (MonsterType m in Bestiary.Underworld) if (m.size > big.size) big = m;
            L("big " + big.name + " size " + big.size + "; mid " + mid.name + " " + mid.size
              + "; small " + small.name + " " + small.size);
            // The counter runs across all maps, so each of the fifteen shots (three maps times
            // five sets) gets its own file.
            int shotN = 0;
            int[] mapsToTry = { 71, 76, 84 };
            foreach (int mapId in mapsToTry)
            {
                // The map is found by its id rather than by its position in file.maps.
                LoadMap(Array.FindIndex(file.maps, m => m.id == mapId), -1, -1);
                yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
                AbortScript(); state = State.Explore;
                // Five foe sets are tried per map, and the last one mixes all three picks.
                foreach (MonsterType[] set in
                    new[] {new[]{small, small},
                           new[]{mid, mid, mid},
                           new[]{big, big},
                           new[]{big, big, big}, new[]{big, small, mid}})
                {
                    // A new list is built for each fight, so later changes to forcedFoes cannot
                    // alter the shared set arrays.
                    forcedFoes = new List<MonsterType>(set);
                    StartCombat();
                    yield return new UnityEngine.WaitForSecondsRealtime(1.2f);
                    // Comparing foes.Count with the number asked shows how many foes the stage
                    // actually took; a count below set.Length means some were dropped.
                    L("map " + mapId + " cell " + gx + "," + gy + " capacity " + stageCapacity
                      + " foes " + foes.Count + " (" + set.Length + " asked) first " + set[0].name);
                    // The name joins the shot number, the map id, the set size and the first foe's
                    // name with spaces turned into underscores. For example, the third shot on map
                    // 71 with two of a type named "X Y" gives crowd_2_m71_2X_Y.png.
                    yield return ShotTo("E:/Unity/DragonWars/Tour/crowd_" + (shotN++)
                        + "_m" + mapId + "_" + set.Length + set[0].name.Replace(' ', '_') + ".png");
                    // The fight is torn down by hand instead of being played out, and the next set
                    // starts from an empty foe list.
                    foes.Clear(); ClearActors(); state = State.Explore;
                    yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
                }
            }
        }

        // Finds the first fight cell on the listed maps, resolves the arrival
        // there and watches the end of the fight: how long the emptied
        // message box stays on screen before the party is back exploring.
        System.Collections.IEnumerator FightEnd(string logPath)
        {
            state = State.Explore; SetPaused(false);
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = false;
            Action<string> L = t => System.IO.File.AppendAllText(logPath, t + Environment.NewLine);
            // Here mid is a map id, not a monster. mid - 70 passes 1 to 7 to ClassifyEvent.
            foreach (int mid in new[]{71, 72, 73, 74, 75, 76, 77})
            {
                LoadMap(Array.FindIndex(file.maps, m => m.id == mid), -1, -1);
                yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
                AbortScript(); state = State.Explore;
                // The scan goes row by row and then across each row, so the first fight cell found
                // is the lowest y, then the lowest x.
                for (int y = 0; y < map.height; y++)
                {
                    for (int x = 0; x < map.width; x++)
                    {
                        // A Byte2 value of zero is skipped as no event. Any other value is
                        // classified, and ClassifyEvent fills probe, which the next check reads.
                        int ev = map.Byte2(x, y);
                        if (ev == 0) continue;
                        ClassifyEvent(ev, x, y, mid - 70);
                        if (!probe.Fight) continue;
                        L("fight cell map " + mid + " " + x + "," + y + " ev " + ev);
                    Pose(x, y, 0);
                        yield return new UnityEngine.WaitForSecondsRealtime(0.4f);
                        // Clear the one-check flag and resolve the arrival.
                    vm.R[62] = 0;
                    OnArrive();
                    // t caps the watch at 40 seconds of real time. emptySeen adds up the frame
                    // times during which the message box is open but empty.
                    float t = 0f, emptySeen = 0f;
                    bool sawCombat = false;
                    int frames = 0;
                    while (t < 40f)
                    {
                        t += UnityEngine.Time.unscaledDeltaTime;
                        ++frames;
                        // autoFight is set on every combat frame, so the fight resolves without
                        // input.
                        if (state == State.Combat) { sawCombat = true; autoFight = true; }
                        else if (sawCombat && state == State.Script && scriptHost != null
                                 && !ScriptWindowHidden()
                                 && scriptHost.Title.Length == 0 && scriptHost.Snapshot().Trim().Length == 0)
                        {
                            // The message box has emptied but has not been
                            // taken down: this is the gap the user sees
                            // before the wait-key prompt.
                            emptySeen += UnityEngine.Time.unscaledDeltaTime;
                            // Only the first frames of the empty box, under 0.1 s in total, get a
                            // screenshot. Frames spent inside ShotTo are not added to t or
                            // emptySeen, because each pass adds just one frame time.
                            if (emptySeen < 0.1f)
                                yield return ShotTo("E:/Unity/DragonWars/Tour/fightend_empty.png");
                        }
                        else if (sawCombat && state == State.Explore)
                            break;   // combat over and the box closed
                        yield return null;
                    }
                        // This result is logged for the first fight cell only, whether the loop
                        // broke on return to explore or ran out the 40 seconds.
                        L("result: sawCombat " + sawCombat + " empty box visible for "
                          + emptySeen.ToString("0.00") + "s, final state " + state);
                        // yield break ends the whole coroutine, so no later cell or map is tried.
                        yield break;
                }
                }
            }
            // This line is reached only when no cell on any listed map was classified as a fight.
            L("no scripted fight cell found");
        }

        // Loads the user's auto save, walks to the ship place and logs the
        // script state along the way.
        System.Collections.IEnumerator ShipUser(string logPath)
        {
            state = State.Explore; SetPaused(false);
            // This run starts from the user's auto save, not from the base save the other
            // coroutines use.
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/user_auto.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = false;
            Action<string> L = t => System.IO.File.AppendAllText(logPath, t + Environment.NewLine);
            L("loaded: map " + map.id + " at " + gx + "," + gy + " dir " + dir + " state "
              + state + " places " + places.Count);
            foreach (Place p in places)
                L("  place " + p.x + "," + p.y + " ev " + p.ev + " kind " + p.kind + " '" + p.label + "'");
            // The register indexes are read as they stand; the words in the log are its own labels
            // for them.
            L("R189 " + vm.R[189] + " armed " + vm.R[62]
                + " cur " + vm.R[63] + " vmmap " + vm.R[2] + " loaded " + vm.R[87]
                + " scriptsOn " + ScriptsOn);

            // The lookup takes the first place whose label is exactly "Ship".
            Place ship = places.Find(q => q.label == "Ship");
            if (ship == null) { L("NO SHIP PLACE"); yield break; }

            WalkTo(ship, false);
            // The loop polls every 0.3 s, up to 40 times (about 12 seconds at most), and stops
            // once no walk steps are queued and the party is not moving.
            for (int i = 0; i < 40 && (walkDirs.Count > 0 || Moving()); ++i)
                yield return new UnityEngine.WaitForSecondsRealtime(0.3f);
            // The extra wait gives any arrival handling time to start before the state is logged.
            yield return new UnityEngine.WaitForSecondsRealtime(1.2f);

            L("after walk: at " + gx + "," + gy + " state " + state
              + " scriptRunning " + ScriptRunning + " pending " + (pendingTransfer != null));
            L("after walk: armed " + vm.R[62] + " cur " + vm.R[63]
              + " vmXY " + vm.R[1] + "," + vm.R[0] + " cellEv " + vm.CellEventAtParty());

			yield return ShotTo("E:/Unity/DragonWars/Tour/su_0.png");

            // Run the cell over the top, with combat detection re-armed, the
            // way a body left standing on an event cell would be re-checked.
            vm.R[62] = 0;
            // This is the second run of the arrival handling on the same cell, with R[62] cleared
            // just before it, so the log can compare the two runs.
            OnArrive();
            yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
            L("forced rerun: state " + state + " scriptRunning " + ScriptRunning);
            yield return ShotTo("E:/Unity/DragonWars/Tour/su_1.png");
            // Whatever the rerun started is aborted, so phase two begins in explore state.
            AbortScript(); state = State.Explore;
            yield return new UnityEngine.WaitForSecondsRealtime(0.5f);

            L("phase2 start: state " + state + " armed " + vm.R[62] + " hot " + (hot == null ? "none" : hot.label));
            // Give ComputeHot a fresh look at the party position.
            ComputeHot();
            L("phase2 hot after compute: " + (hot == null ? "none" : hot.label));
            // The ship place is looked up again rather than reusing the earlier reference.
            ship = places.Find(q => q.label == "Ship");
            WalkTo(ship, false);
            // This is a fixed wait rather than a poll, so the walk may still be under way when the
            // state is logged.
            yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
            L("phase2 after WalkTo: state " + state + " scriptRunning " + ScriptRunning);
            yield return ShotTo("E:/Unity/DragonWars/Tour/su_2.png");
        }

        // Logs the walls and events of part of map 79, then poses the party
        // on the approach to the spy and engineer event cells and shoots them.
        System.Collections.IEnumerator CastDemo(string logPath)
        {
            state = State.Explore; SetPaused(false);
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 79), 6, 15);
            yield return new UnityEngine.WaitForSecondsRealtime(2.5f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            int shot = 0;
            // The dump covers rows 11 to 15 and columns 0 to 9 with no bounds checks, so it relies
            // on map 79 being at least 10 wide and 16 high. Each entry gives the north wall, the
            // west wall and the event byte.
            for (int y = 11; y <= 15; y++)
            {
                StringBuilder row = new StringBuilder("row " + y + ": ");
                for (int x = 0; x <= 9; x++)
                    row.Append("(" + x + " N" + map.NorthWall(x, y) + " W" + map.WestWall(x, y)
                        + " e" + map.Byte2(x, y) + ") ");
                System.IO.File.AppendAllText(logPath, row + Environment.NewLine);
            }

            // Direction steps: 0 north, 1 east, 2 south, 3 west.
            Func<int, int> stepX = k => k == 3 ? -1 : k == 1 ? 1 : 0;
            // y grows southward here, so north steps y by -1 and south by +1. Any other value,
            // such as -1, steps by zero.
            Func<int, int> stepY = k => k == 2 ? 1 : k == 0 ? -1 : 0;
            foreach (var ev in new (int x, int y, string who)[] { (2, 14, "spy"), (7, 12, "eng") })
            {
                int open = -1;
                for (int n = 0; n < 5; n++)
                {
                    // For the spy, the first pass tries west (3) and the passes after try 0 to 3
                    // in turn. For the engineer, the first pass yields -1 and is skipped.
                    int d = n == 0 ? (ev.who == "spy" ? 3 : -1) : n - 1;
                    // A direction is taken only if the edge type is zero and the neighbour is
                    // inside the map and has no event.
                    if (d < 0 || DungeonBuilder.EdgeType(map, ev.x, ev.y, d) != 0) continue;
                    int nx = ev.x + stepX(d), ny = ev.y + stepY(d);
                    if (nx >= 0 && ny >= 0 && nx < map.width && ny < map.height && map.Byte2(nx, ny) == 0)
                    {
                        open = d;
                        break;
                    }
                }
                // When no direction qualifies, open stays -1, both steps are zero and no approach
                // poses are added.
                int sx = stepX(open), sy = stepY(open);
                System.IO.File.AppendAllText(logPath, ev.who + " event cell " + ev.x + "," + ev.y
                    + " neighbour dir " + open + Environment.NewLine);
                var poses = new List<(int x, int y, int d)>();
                if (open >= 0)
                {
                    // The approach runs from the side opposite the free neighbour, facing toward
                    // it. For the spy at 2,14 with open 3 (west), the poses are 4,14, then 3,14,
                    // then 2,14, all facing west. These approach cells are not checked for walls.
                    poses.Add((ev.x - 2 * sx, ev.y - 2 * sy, open));
                    poses.Add((ev.x - sx, ev.y - sy, open));
                    poses.Add((ev.x, ev.y, open));
                    if (ev.who != "spy")
                        poses.Add((ev.x + 2 * sx, ev.y + 2 * sy, (open + 2) & 3));
                }
                if (ev.who == "eng")
                {
                    for (int s = 0; s < 4; s++)
                    {
                        int edge = DungeonBuilder.EdgeType(map, ev.x, ev.y, s);
                        // The first side whose edge type is 1 or 3 adds one on-cell pose facing
                        // that side.
                        if (edge == 1 || edge == 3) { poses.Add((ev.x, ev.y, s)); break; }
                    }
                }
                foreach (var p in poses)
                {
                    // Poses outside the map are skipped without using a shot number, so numbering
                    // stays continuous across both cells.
                    if (p.x < 0 || p.y < 0 || p.x >= map.width || p.y >= map.height) continue;
                    Pose(p.x, p.y, p.d);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.9f);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/cast_" + ev.who + "_" + (shot++) + ".png");
                    // On the spy's own cell, three more frames are taken 0.6 s apart.
                    if (ev.who == "spy" && p.x == ev.x && p.y == ev.y)
                    {
                        for (int q = 0; q < 3; q++)
                        {
                            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
                            yield return ShotTo("E:/Unity/DragonWars/Tour/cast_idle_" + q + ".png");
                        }
                    }
                    System.IO.File.AppendAllText(logPath, "  shot from " + p.x + "," + p.y
                        + " facing " + p.d + Environment.NewLine);
                }
            }
        }

        // Shoots map 79 from a set of viewpoints, then waits for a walker to
        // die and shoots the body from all four sides.
        System.Collections.IEnumerator ApproachView(string logPath)
        {
            state = State.Explore; SetPaused(false);
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 79), 6, 15);
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            System.IO.File.AppendAllText(logPath, "map " + map.id + " " + map.width + "x" + map.height
                + Environment.NewLine);
            foreach (Place p in places)
                System.IO.File.AppendAllText(logPath, "place " + p.x + "," + p.y + " ev " + p.ev
                    + " kind " + p.kind + " '" + p.label + "'" + Environment.NewLine);

            int n = 0;
            // Each triple is x, y and facing; the eight views are saved as ap_0 to ap_7.
            foreach (var v in new[] { (6, 15, 0), (6, 12, 0), (5, 13, 0), (7, 12, 0),
                                      (2, 14, 0), (2, 14, 1), (2, 1, 0), (6, 1, 0) })
            {
                Pose(v.Item1, v.Item2, v.Item3);
                yield return new UnityEngine.WaitForSecondsRealtime(0.8f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/ap_" + (n++) + ".png");
            }

            Pose(6, 12, 2);
            yield return new UnityEngine.WaitForSecondsRealtime(1f);
            // Sixteen frames are taken 1.1 s apart, about 17.6 seconds in all, and the two-digit
            // names sort as storm_00 to storm_15.
            for (int s = 0; s < 16; s++)
            {
                yield return new UnityEngine.WaitForSecondsRealtime(1.1f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/storm_" + s.ToString("00") + ".png");
            }

            // The poll checks every 2 s for at most 30 rounds, about a minute, and ends as soon as
            // any walker is dead. Null entries are skipped.
            for (int t = 0; t < 30; t++)
            {
                int dead = 0;
                foreach (Scenery.Walker w in Scenery.Walker.All)
                    if (w != null && w.Dead) dead++;
                if (dead > 0) break;
                yield return new UnityEngine.WaitForSecondsRealtime(2f);
            }

            // The dead walkers are counted again after the wait. first is the first dead walker in
            // list order.
            int deadCount = 0;
            Scenery.Walker first = null;
            foreach (Scenery.Walker w in Scenery.Walker.All)
            {
                if (w != null && w.Dead)
                {
                    deadCount++;
                    if (first == null) first = w;
                }
            }
            System.IO.File.AppendAllText(logPath, "walkers " + Scenery.Walker.All.Count + " dead " + deadCount
                + Environment.NewLine);
            if (first != null)
            {
                // World units map to cells by dividing by 2 and negating z. A body at x 10, z -6
                // maps to cell 5,3.
                int px = Mathf.RoundToInt(first.transform.position.x / 2f);
                int py = Mathf.RoundToInt(-first.transform.position.z / 2f);
                System.IO.File.AppendAllText(logPath, "first dead at " + px + "," + py + Environment.NewLine);
                // Every view faces the body: from one cell south facing 0, from three cells north
                // facing 2, from east facing 3, and from west facing 1.
                var views = new[] { (px, py + 1, 0), (px, py - 3, 2), (px + 1, py, 3), (px - 1, py, 1) };
                for (int u = 0; u < 4; u++)
                {
                    var v = views[u];
                    if (v.Item1 < 0 || v.Item2 < 0 || v.Item1 >= map.width || v.Item2 >= map.height) continue;
                    Pose(v.Item1, v.Item2, v.Item3);
                    yield return new UnityEngine.WaitForSecondsRealtime(0.8f);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/dead_" + u + ".png");
                }
            }
        }

        // Builds a barkeep far below the map with its own camera and light
        // and shoots a close-up of the face.
        System.Collections.IEnumerator FaceView(string logPath)
        {
            state = State.Explore; SetPaused(false);
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 71), 25, 5);
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore;
            Pose(25, 5, 2);
            tourHideHud = true;

            Transform root = new GameObject("FaceTest").transform;
            // The staging point sits 400 units down the y axis. The barkeep, camera and light are
            // all placed relative to it.
            Vector3 at = new Vector3(0f, -400f, 0f);
            Scenery.Folk folk = Scenery.Person(root, at, 0f, 1, Scenery.Role.Merchant, "barkeep")
                .GetComponent<Scenery.Folk>();
            // GetComponent can return null, so faceCamera is set only when a Folk is present.
            if (folk != null) folk.faceCamera = false;

            Camera cam = new GameObject("FaceCam").AddComponent<Camera>();
            // A higher depth draws later, and the solid clear fills the whole view, so this camera
            // covers any camera with a lower depth.
            cam.depth = 50f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.45f, 0.4f, 0.38f);
            // The camera sits 0.75 in front at 1.52 high and looks at 1.47. With a narrow 24°
            // field of view this frames the head, and the 0.05 near plane keeps close geometry
            // from being cut.
            cam.transform.position = at + new Vector3(0f, 1.52f, 0.75f);
            cam.transform.LookAt(at + new Vector3(0f, 1.47f, 0f));
            cam.fieldOfView = 24f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 20f;

            Light light = new GameObject("FaceLight").AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 6f;
            light.intensity = 1.4f;
            light.color = new Color(1f, 0.85f, 0.65f);
            // The light is about 1.48 from the aimed point, from offset 0.6, 2.1, 1.2 to 0, 1.47,
            // 0, which is well inside its range of 6.
            light.transform.position = at + new Vector3(0.6f, 2.1f, 1.2f);

            yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/face_0.png");
        }

        // Lines up walking men and thieves far below the map on a floor of
        // their own and shoots a run of frames of the walk.
        System.Collections.IEnumerator WalkView(string logPath)
        {
            state = State.Explore; SetPaused(false);
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 71), 25, 5);
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore;
            Pose(25, 5, 2);
            tourHideHud = true;

            Transform root = new GameObject("WalkTest").transform;
            Vector3 at = new Vector3(0f, -400f, 0f);
            // Each entry is a name, a number and a role, passed to Scenery.Person in a different
            // order.
            var cast = new[] { ("man", 2, Scenery.Role.Peasant), ("man", 5, Scenery.Role.Peasant),
                               ("thief", 3, Scenery.Role.Thief), ("thief", 4, Scenery.Role.Thief) };
            // Stepping by 1.5 places the four figures at -2.25, -0.75, 0.75 and 2.25, evenly
            // spaced on both sides of the centre.
            float offset = -2.25f;
            foreach (var c in cast)
            {
                Scenery.Folk folk = Scenery.Person(root, at + new Vector3(offset, 0f, 0f), 90f, c.Item2, c.Item3, c.Item1)
                    .GetComponent<Scenery.Folk>();
                if (folk != null)
                {
                    folk.walking = true;
                    folk.faceCamera = false;
                }
                offset += 1.5f;
            }

            Camera main = Camera.main;
            // The old main camera is disabled and the new one is tagged MainCamera, so Camera.main
            // then resolves to this camera. The old camera is not switched back on in this method.
            if (main != null) main.enabled = false;
            Camera cam = new GameObject("WalkCam").AddComponent<Camera>();
            cam.gameObject.tag = "MainCamera";
            cam.depth = 50f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.45f, 0.4f, 0.38f);
            cam.transform.position = at + new Vector3(0f, 1f, -5.5f);
            cam.transform.LookAt(at + new Vector3(0f, 0.9f, 0f));
            cam.fieldOfView = 38f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 30f;

            Light light = new GameObject("WalkLight").AddComponent<Light>();
            // A directional light lights by its rotation alone; its position has no effect on the
            // lighting.
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            light.transform.position = at;
            light.transform.rotation = Quaternion.Euler(35f, -30f, 0f);

            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The floor's centre is 0.05 down and it is 0.1 thick, so its top sits exactly at the
            // figures' feet. Its width of 9 spans -4.5 to 4.5, which covers the outer figures at
            // ±2.25.
            floor.transform.position = at + new Vector3(0f, -0.05f, 0f);
            floor.transform.localScale = new Vector3(9f, 0.1f, 4f);

            // Ten frames are taken 0.13 s apart, named wv_00 to wv_09.
            for (int i = 0; i < 10; i++)
            {
                yield return new UnityEngine.WaitForSecondsRealtime(0.13f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/wv_" + i.ToString("00") + ".png");
            }
        }

        // Starts a fight against two dogs, shoots the opening, then lets the
        // fight run itself and shoots it until it ends.
        System.Collections.IEnumerator HoundView(string logPath)
        {
            state = State.Explore; SetPaused(false);
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = false;
            // The monster type is looked up from the text "dogs", and the same type is used for
            // both foes.
            MonsterType mt = Bestiary.ForText("dogs");
            LoadMap(Array.FindIndex(file.maps, m => m.id == 71), 25, 5);
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore;
            Pose(25, 5, 2);
            forcedFoes = new List<MonsterType> { mt, mt };
            StartCombat();
            // Four opening frames are taken 1.2 s apart before the fight is set to run itself.
            for (int i = 0; i < 4; i++)
            {
                yield return new UnityEngine.WaitForSecondsRealtime(1.2f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/hound_a" + i + ".png");
            }
            autoFight = true;
            for (int i = 0; i < 12; i++)
            {
                yield return new UnityEngine.WaitForSecondsRealtime(0.9f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/hound_b" + i.ToString("00") + ".png");
                // The state is checked after each shot, so the first frame after the fight ends is
                // still captured.
                if (state != State.Combat) break;
            }
        }

        // Moves the party to a fixed spot on map 71 and writes a quick save there.
        System.Collections.IEnumerator NpcDrop(string logPath)
        {
            state = State.Explore; SetPaused(false);
            string json = System.IO.File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json");
            ApplySave(UnityEngine.JsonUtility.FromJson<SaveData>(json));
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore;
            // The index is looked up once by map id and used for the load.
            int index = Array.FindIndex(file.maps, m => m.id == 71);
            LoadMap(index, 25, 5);
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore;
            Pose(25, 5, 2);
            yield return new UnityEngine.WaitForSecondsRealtime(1f);
            // Capture's result is written as JSON and replaces any quick save already there.
            System.IO.File.WriteAllText("E:/Unity/DragonWars/Tour/saves/quicksave.json",
                UnityEngine.JsonUtility.ToJson(Capture()));
            System.IO.File.AppendAllText(logPath, "npcdrop saved: map " + map.id + " at " + gx + "," + gy
                + Environment.NewLine);
        }
    }
}
