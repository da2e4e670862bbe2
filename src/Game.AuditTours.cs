/*
 * Staged capture runs for the game, each a coroutine that puts play into explore mode, loads the
 * base save or a map, waits in unscaled real time for the scene to settle, then appends findings
 * to the log path and takes screenshots through ShotTo. ViewAtTour takes its map, cell, facing and
 * tag from a flag string. The other routines walk fixed cells, fixed map lists or every map in
 * file.maps. All of them share the Game's own fields (state, map, places, gx/gy/dir, tourHideHud,
 * the VM flags), so each routine sets what it needs itself. Every routine except ViewAtTour calls
 * AbortScript after each load so a script started by the load does not take over the frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // tour hook: stand at a cell of a map, log the cells and places around
        // it and shoot the view; tags add the walk-to, wake and step checks
        IEnumerator ViewAtTour(string logPath, string flag)
        {
            // The words after "viewat" are map id, x, y, an optional facing (default 0) and an
            // optional tag; for example "viewat 86 10 5 2 wake" gives id 86, cell 10,5, facing 2
            // and tag "wake".
            string[] w = flag.Substring(flag.IndexOf("viewat") + 6).Trim().Split(' ');
            int id = int.Parse(w[0]), x = int.Parse(w[1]), y = int.Parse(w[2]),
                d = w.Length > 3 ? int.Parse(w[3]) : 0;
            // Closes the sheet and places panels so neither shows in the shot, whatever the
            // previous step left open.
            state = State.Explore; SetPaused(false); sheetOpen = false; placesOpen = false;
            // game state the scenes assume, staged by flag
            if (flag.Contains("won")) { vm.SetFlag(34, 153, true); }
            // Removing the stage, rather than leaving it alone, keeps a druid stage set by an
            // earlier step from leaking into scenes that expect none.
            if (flag.Contains("druid2")) { questStage["druid"] = 2; } else { questStage.Remove("druid"); }
            // Passes -1,-1 as the start cell; Pose below moves the party to the requested cell
            // once the map has settled.
            LoadMap(Array.FindIndex(file.maps, m => m.id == id), -1, -1);
            // Real-time waits keep running even when timeScale is changed, so pausing or unpausing
            // cannot stretch them.
            yield return new WaitForSecondsRealtime(1f);
            tourHideHud = false;
            Pose(x, y, d);
            yield return new WaitForSecondsRealtime(1.5f);
            // Counts every cell of the whole map for which IsSplash holds, scanning row by row.
            int water = 0; for (int a = 0; a < map.height; a++) for (int b = 0; b < map.width; b++) if (IsSplash(b, a)) water++;
            // Logs gx, gy and dir as they stand after Pose, which shows where the party really
            // ended up.
            File.AppendAllText(logPath, "viewat: map " + map.id + " at " + gx + "," + gy + " dir " + dir + ", water cells " + water + Environment.NewLine);
            // A window of up to 9 by 9 cells around the target, clamped to the map; for example y
            // 2 on a 20-row map gives rows 0 to 6.
            for (int yy = Mathf.Max(0, y - 4); yy <= Mathf.Min(map.height - 1, y + 4); yy++)
            {
                StringBuilder sb = new StringBuilder("viewat row " + yy + ":");
                for (int xx = Mathf.Max(0, x - 4); xx <= Mathf.Min(map.width - 1, x + 4); xx++)
                    sb.Append("  " + xx + "[e" + map.Byte2(xx, yy) + " " + Edge(xx, yy, 0) + Edge(xx, yy, 1) + Edge(xx, yy, 2) + Edge(xx, yy, 3) + "]");
                File.AppendAllText(logPath, sb + Environment.NewLine);
            }
            // Manhattan distance under 6, so places up to 5 cells away in x and y combined are
            // logged.
            foreach (Place pl in places)
                if (Mathf.Abs(pl.x - x) + Mathf.Abs(pl.y - y) < 6)
                    File.AppendAllText(logPath, "viewat place " + pl.x + "," + pl.y + " kind " + pl.kind + " sub " + pl.sub + " '" + pl.label + "' ev " + pl.ev + Environment.NewLine);
            string tag = w.Length > 4 ? w[4].Trim() : "";
            // open the destinations menu, from here
            if (tag == "walkto")
            {
                // Fills gd with a step count for each cell, indexed y * width + x; the reach lines
                // below treat int.MaxValue as unreachable.
                Distances(gx, gy, -1, -1, out int[] gd, out int[] gs);
                // Only places for which SeaRouteHint returns a non-null hint are logged.
                foreach (Place pl in places) { string sr = SeaRouteHint(pl); if (sr != null) File.AppendAllText(logPath, "viewat sea " + pl.label + ": " + sr + Environment.NewLine); }
                // The half-second wait lets the opened destinations panel draw before the shot
                // taken below.
                placesOpen = true; yield return new WaitForSecondsRealtime(0.5f);
                foreach (Place pl in places)
                    File.AppendAllText(logPath, "viewat reach " + pl.x + "," + pl.y + " '" + pl.label + "' " + (gd[pl.y * map.width + pl.x] == int.MaxValue ? "no" : "YES " + gd[pl.y * map.width + pl.x] + " steps") + Environment.NewLine);
            }
            // Shot name carries the tag, so an empty tag gives plain "viewat.png" and each tag
            // keeps its own file.
            yield return ShotTo("E:/Unity/DragonWars/Tour/viewat" + tag + ".png");
            // The wake check only runs on map 86; on any other map the tag is ignored here.
            if (tag.Contains("wake") && map.id == 86)
            {
                // Clearing the beat before setting the flag keeps a pending beat from covering the
                // film that the flag should start.
                beatOpenFlag = false; beat = null;
                yield return new WaitForSecondsRealtime(1f);
                vm.SetFlag(14, 153, true);
                // Polls every 0.1 s for up to 40 s for a film to begin; if none starts, the log
                // below records false and the run carries on.
                float t = 0f; while (t < 40f && !filmOn) { yield return new WaitForSecondsRealtime(0.1f); t += 0.1f; }
                File.AppendAllText(logPath, "viewat wake: film started " + filmOn + Environment.NewLine);
                // After 4 s of film it sets filmSkipAll, then waits at most 6 s more; FilmEnd is
                // forced only if the film is still running after that.
                yield return new WaitForSecondsRealtime(4f); filmSkipAll = true;
                float w0 = Time.unscaledTime; while (filmOn && Time.unscaledTime - w0 < 6f) yield return null;
                File.AppendAllText(logPath, "viewat wake: film " + filmOn + " " + filmName + " state " + state + Environment.NewLine);
                if (filmOn) FilmEnd();
                yield return new WaitForSecondsRealtime(1f);
                // Clears the beat and shows the HUD again, since the film may have left either
                // behind.
                beatOpenFlag = false; beat = null; tourHideHud = false;
                // Three samples, taken 2 s, 8 s and 14 s after the film, each logged and shot as
                // _0, _1 and _2.
                for (int k = 0; k < 3; k++)
                {
                    yield return new WaitForSecondsRealtime(k == 0 ? 2f : 6f);
                    var line = new StringBuilder("viewat wake " + k + ": film " + filmOn + " dwarves " + clanDwarves.Count + " |");
                    // Null entries are skipped in the positions, but the Count logged above still
                    // includes them.
                    foreach (var q in clanDwarves) if (q != null) line.Append(" " + (q.IsStone ? "STONE" : "alive") + "@" + q.transform.position.x.ToString("0.0") + "," + q.transform.position.z.ToString("0.0"));
                    File.AppendAllText(logPath, line + Environment.NewLine);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/viewat" + tag + "_" + k + ".png");
                }
            }
            if (tag.Contains("step"))
            {
                // Calls Step with the current facing from Pose, so the step goes the way the party
                // looks.
                Step(dir);
                // Up to about 8 s for the step to start a film, then up to 100 s for it to end.
                // Pending is logged as -1 when scriptHost is null.
                float tw = 0f; while (tw < 8f && !filmOn) { yield return new WaitForSecondsRealtime(0.1f); tw += 0.1f; }
                // Logs the film name, or "none" when no film started in the 8 s window.
                File.AppendAllText(logPath, "viewat step: at " + gx + "," + gy + " state " + state + " film " + (filmOn ? filmName : "none") + " script pending " + (scriptHost != null ? scriptHost.Pending : -1) + Environment.NewLine);
                float t0 = Time.unscaledTime;
                while (filmOn && Time.unscaledTime - t0 < 100f) yield return null;
                yield return new WaitForSecondsRealtime(1.5f);
                // Elapsed seconds since t0 are rounded to whole seconds, and newlines in the
                // script text become " | " so the entry stays on one log line.
                File.AppendAllText(logPath, "viewat step: after " + (Time.unscaledTime - t0).ToString("0") + " s film " + filmOn + " state " + state + " script pending " + (scriptHost != null ? scriptHost.Pending : -1) + " text [" + (scriptHost != null ? scriptHost.Snapshot().Replace("\n", " | ") : "") + "]" + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/viewat" + tag + "_after.png");
            }
        }

        // tour hook: a gibbet in front of the camera for each hip and spine seat pose
        IEnumerator SkelCage(string logPath)
        {
            state = State.Explore; SetPaused(false);
            // Starts from the base save so the scene does not depend on what earlier steps left
            // behind.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json"))); yield return new WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            // The same cell 19,7 is passed to LoadMap and to Pose, and each wait is followed by
            // AbortScript so a script started on arrival is cut off.
            LoadMap(Array.FindIndex(file.maps, m => m.id == 71), 19, 7); yield return new WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore; Pose(19, 7, 0);
            yield return new WaitForSecondsRealtime(1f);
            int shot = 0;
            // Four shots in order: hip -1 with spine -1, then -1 and 1, 1 and -1, 1 and 1,
            // numbered 0 to 3 in the file names.
            foreach (float hip in new[] { -1f, 1f })
                foreach (float spine in new[] { -1f, 1f })
                {
                    Scenery.SeatHip = hip; Scenery.SeatSpine = spine;
                    var holder = new GameObject("SkelTest").transform;
                    var cam = Camera.main.transform;
                    // Places the gibbet 1.9 ahead of the camera, then forces its height to 0.25
                    // below the camera, whatever the camera's pitch.
                    Vector3 at = cam.position + cam.forward * 1.9f; at.y = cam.position.y - 0.25f;
                    // The offset of 0.85 sideways and 1.7 down is applied before TestGibbet builds
                    // under the holder.
                    Scenery.TestGibbet(holder, at - new Vector3(0.85f, 1.7f, 0f));
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/skelcage_" + (shot++) + "_hip" + hip + "_spine" + spine + ".png");
                    // Destroying the holder after each shot keeps the next pose from overlapping
                    // the last one.
                    UnityEngine.Object.Destroy(holder.gameObject);
                }
        }

        /// <summary>
        /// Builds a row of seven people far below the map with its own camera and light, so the
        /// shot shows only them and no map scenery.
        /// </summary>
        IEnumerator IdleView(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            // Loads map 71 at 25,5 to give a normal explore state before the camera is swapped
            // out.
            LoadMap(Array.FindIndex(file.maps, m => m.id == 71), 25, 5);
            yield return new WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore;
            Pose(25, 5, 2); tourHideHud = true;
            // a person in each pose, in a row
            var holder = new GameObject("IdleTest").transform;
            Vector3 q = new Vector3(0f, -400f, 0f);   // far below the world, out of the way
            // People sit at x offsets (i - 3) * 1.15, from -3.45 to 3.45; i 5 is a King, i 6 a
            // Guard and the rest Walkers, and odd i (1, 3, 5) walk.
            for (int i = 0; i < 7; i++)
            {
                var f = Scenery.Person(holder, q + new Vector3((i - 3) * 1.15f, 0f, 0f), 0f, i,
                    i == 6 ? Scenery.Role.Guard : (i == 5 ? Scenery.Role.King : Scenery.Role.Walker), null).GetComponent<Scenery.Folk>();
                // GetComponent may find no Folk, so the flags are only set when one exists.
                if (f != null) { f.faceCamera = false; f.walking = i % 2 == 1; }
            }
            // and a camera of its own looking at them
            Camera cm = Camera.main; if (cm != null) cm.enabled = false;
            Camera c = new GameObject("IdleCam").AddComponent<Camera>();
            c.gameObject.tag = "MainCamera"; c.depth = 50; c.clearFlags = CameraClearFlags.SolidColor;
            c.backgroundColor = new Color(0.45f, 0.4f, 0.38f);
            // The camera stands 6.2 in front of the row at height 1.2 and looks at 0.95; the far
            // clip of 30 leaves the map, 400 units above, out of view.
            c.transform.position = q + new Vector3(0f, 1.2f, 6.2f); c.transform.LookAt(q + new Vector3(0f, 0.95f, 0f));
            c.fieldOfView = 40f; c.nearClipPlane = 0.1f; c.farClipPlane = 30f;
            Light li = new GameObject("IdleLight").AddComponent<Light>(); li.type = LightType.Directional;
            li.intensity = 1.1f; li.transform.rotation = Quaternion.Euler(35, 200, 0);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/idle_0.png");
        }

        // tour hook: check that every sign board stays within its cell and under
        // the ceiling, and shoot each sign
        IEnumerator SignAudit(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            Directory.CreateDirectory("E:/Unity/DragonWars/Tour/signs");
            Action<string> L = t => File.AppendAllText(logPath, t + Environment.NewLine);
            // first the holes on map 74
            LoadMap(Array.FindIndex(file.maps, m => m.id == 74), -1, -1);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            L("holes on 74: " + holeCells.Count + " places on 74: " + places.Count);
            int holesShot = 0;
            foreach (int hc in holeCells)
            {
                // Splits the cell index back into x and y; for example width 32 and hc 70 give
                // 6,2.
                int hx = hc % map.width, hy = hc / map.width;
                for (int b = 0; b < 4; b++)
                {
                    // Tries each of the four sides and stands one cell back from the hole, facing
                    // it; off-map or Blocked spots are skipped and only the first usable side is
                    // shot.
                    int px = hx - Dx[b], py = hy - Dy[b];
                    if (px < 0 || py < 0 || px >= map.width || py >= map.height || Blocked(px, py, b)) continue;
                    Pose(px, py, b);
                    yield return new WaitForSecondsRealtime(0.6f);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/signs/hole_" + hx + "_" + hy + ".png");
                    holesShot++;
                    break;
                }
                if (holesShot >= 3) break;
            }
            foreach (MapData m in file.maps)
            {
                LoadMap(Array.IndexOf(file.maps, m), -1, -1);
                yield return new WaitForSecondsRealtime(0.7f);
                AbortScript(); state = State.Explore; tourHideHud = true;
                // Indoor maps cap the boards at 2.5; outdoors the cap of 1000 lets nothing count
                // as too high.
                float ceilY = DungeonBuilder.Indoor(m.id) ? 2.5f : 1000f;
                int outside = 0, seen = 0;
                // Iterates a copy of places, so the loop still works if the list changes while
                // boards are read.
                foreach (Place p in new List<Place>(places))
                    if (p.root != null)
                        foreach (TextMesh tm in p.root.GetComponentsInChildren<TextMesh>(true))
                        {
                            var mr = tm.GetComponentInChildren<MeshRenderer>(true);
                            var plate = tm.transform.Find("Plate");                   // the painted board
                            var pr = plate != null ? plate.GetComponent<MeshRenderer>() : null;
                            // Only text meshes with a "Plate" child that has a renderer count as
                            // boards; the rest are skipped and not counted as seen.
                            if (pr == null) continue;
                            seen++;
                            Bounds b = pr.bounds;
                            Vector3 c = DungeonBuilder.CellCenter(p.x, p.y);
                            float half = 1.05f;
                            // A board passes if it stays within 1.05 of the cell centre in x and
                            // within 1.95 (1.05 + 0.9) in z; for example centre x 10 and min.x 8.9
                            // fail, since 8.9 < 8.95.
                            bool bad = b.min.x < c.x - half || b.max.x > c.x + half
                                || b.min.z < c.z - half - 0.9f || b.max.z > c.z + half + 0.9f;
                            // The 0.01 margin keeps a board exactly at the ceiling from being
                            // flagged.
                            bool rise = b.max.y > ceilY + 0.01f;
                            if (bad || rise)
                            {
                                outside++;
                                L("OUT m" + m.id + " " + p.x + "," + p.y + " '" + tm.text.Replace("\n", " ") + "' "
                                    + (bad ? "sideways[dx " + (b.min.x - c.x).ToString("0.00") + ".." + (b.max.x - c.x).ToString("0.00")
                                    + " dz " + (b.min.z - c.z).ToString("0.00") + ".." + (b.max.z - c.z).ToString("0.00") + " kind " + p.kind
                                    + " rot " + tm.transform.eulerAngles.y.ToString("0") + "] " : "")
                                    + (rise ? "above-ceiling top=" + b.max.y.ToString("0.00") : ""));
                            }
                        }
                L("boards m" + m.id + ": " + seen + " checked, " + outside + " out");
                // the signs: each one, from in front of its face
                var posts = new List<Place>(places);
                // Only kind 1 places and kind 6 places with sub 1 are treated as sign posts and
                // shot.
                foreach (Place p in posts)
                    if (p.kind == 1 || (p.kind == 6 && p.sub == 1))
                    {
                        if (p.root == null) continue;
                        Vector3 back = -p.root.transform.forward; int dd = 0; float best = -9;
                        // Picks the k whose (Dx[k], -Dy[k]) pair gives the largest dot product
                        // with the board's back vector in x and z; best starts at -9, so k 0 is
                        // always taken first and then replaced by any larger product.
                        for (int k = 0; k < 4; k++) { float d = back.x * Dx[k] + back.z * -Dy[k]; if (d > best) { best = d; dd = k; } }
                        int bx = p.x - Dx[dd], by = p.y - Dy[dd];
                        // Stands one cell back from the sign along the chosen side if that cell is
                        // on the map and not Blocked; otherwise shoots from the sign's own cell.
                        if (bx >= 0 && by >= 0 && bx < map.width && by < map.height && !Blocked(bx, by, dd))
                            Pose(bx, by, dd);
                        else Pose(p.x, p.y, dd);
                        yield return new WaitForSecondsRealtime(0.35f);
                        L("m" + m.id + " " + p.x + "," + p.y + " '" + p.label + "'");
                        yield return ShotTo("E:/Unity/DragonWars/Tour/signs/m" + m.id + "_" + p.x + "_" + p.y + ".png");
                    }
            }
        }

        // tour hook: log what each door does, and every cell that drops or
        // teleports the walker
        IEnumerator PassageAudit(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore;
            StringBuilder sb = new StringBuilder();
            foreach (MapData m in file.maps)
            {
                LoadMap(Array.IndexOf(file.maps, m), -1, -1);
                // A single frame is enough here, since this pass only reads data and takes no
                // pictures.
                yield return null;
                AbortScript(); state = State.Explore;
                foreach (Place p in places)
                    if (p.kind == 1)
                    {
                        // DoorInfo is read back after ClassifyEvent, so clearing it first keeps
                        // one door's text from showing up on the next.
                        probe.DoorInfo = "";
                        ClassifyEvent(p.ev, p.x, p.y, m.id - 70);
                        sb.Append("map " + m.id + " " + p.x + "," + p.y + " ev " + p.ev + " label '" + p.label + "' said '" + (p.said ?? "").Replace("\n", " ") + "' door: " + probe.DoorInfo + Environment.NewLine);
                    }
            }
            // Overwrites the file with the whole report at once instead of appending.
            File.WriteAllText("E:/Unity/DragonWars/Tour/passages.txt", sb.ToString());
            // every cell whose event text promises a fall, a chute or a hole,
            // or that teleports
            StringBuilder fp = new StringBuilder();
            // Fragments are joined into one case-insensitive regex; "trap ?door" matches both
            // trapdoor and trap door, and "gives? way" matches give way and gives way.
            string[] fall = { "fall", "floor", "plung", "trap ?door", "gives? way", "collaps", "swallow", "chute", "hole", "drop" };
            var rx = new System.Text.RegularExpressions.Regex(string.Join("|", fall), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (MapData m in file.maps)
            {
                LoadMap(Array.IndexOf(file.maps, m), -1, -1);
                yield return null;
                AbortScript(); state = State.Explore;
                for (int y = 0; y < map.height; y++)
                    for (int x = 0; x < map.width; x++)
                    {
                        // Every cell with a nonzero Byte2 value is classified, not only cells that
                        // became places.
                        int ev = map.Byte2(x, y); if (ev == 0) continue;
                        probe.DoorInfo = "";
                        Place pl = ClassifyEvent(ev, x, y, m.id - 70);
                        Transfer tr = FindCell(m.id, ev);
                        string said = (pl.said ?? "").Replace("\n", " ");
                        // A cell is listed if its text matches a fall fragment or its transfer is
                        // of kind "teleport"; the text is cut to 90 characters.
                        if (rx.IsMatch(said) || (tr != null && tr.kind == "teleport"))
                            fp.Append("map " + m.id + " " + x + "," + y + " ev " + ev + " kind " + pl.kind + " label '" + pl.label + "' transfer " + (tr == null ? "-" : tr.kind + "->" + tr.to) + " said '" + (said.Length > 90 ? said.Substring(0, 90) : said) + "'" + Environment.NewLine);
                    }
            }
            File.WriteAllText("E:/Unity/DragonWars/Tour/falls.txt", fp.ToString());
        }

        // tour hook: walk the shipped maps on save-stamped state, logging and
        // shooting each, without the HUD in the frame
        IEnumerator Showcase(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText("E:/Unity/DragonWars/Tour/saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript(); state = State.Explore; tourHideHud = true;
            Directory.CreateDirectory("E:/Unity/DragonWars/Tour/show");
            int shot = 0;
            // Each entry is map id, x, y and facing; x -1 means no Pose, so the shot uses wherever
            // LoadMap puts the party.
            foreach (var s in new[] { (71, -1, -1, 0), (71, 12, 3, 1), (71, 29, 6, 0),
                                      (70, -1, -1, 0), (72, -1, -1, 0), (73, -1, -1, 0), (74, -1, -1, 0),
                                      (93, -1, -1, 0), (84, -1, -1, 0), (102, -1, -1, 0), (85, -1, -1, 0),
                                      (86, -1, -1, 0), (88, -1, -1, 0), (79, 6, 15, 0), (79, 6, 12, 0), (105, -1, -1, 0),
                                      (99, -1, -1, 0), (97, -1, -1, 0) })
            {
                int i = System.Array.FindIndex(file.maps, m => m.id == s.Item1);
                // Map ids missing from file.maps are skipped, and the shot counter is not advanced
                // for them.
                if (i < 0) continue;
                LoadMap(i, s.Item2, s.Item3);
                yield return new WaitForSecondsRealtime(2.2f);
                AbortScript(); state = State.Explore; tourHideHud = true;
                if (s.Item2 >= 0) Pose(s.Item2, s.Item3, s.Item4);
                yield return new WaitForSecondsRealtime(0.8f);
                File.AppendAllText(logPath, "shot " + shot + " map " + map.id + " at " + gx + "," + gy + Environment.NewLine);
                // Two-digit numbering keeps the files in order; for example shot 3 on map 72 gives
                // s03_m72.png.
                yield return ShotTo("E:/Unity/DragonWars/Tour/show/s" + (shot++).ToString("00") + "_m" + s.Item1 + ".png");
            }
        }
    }
}
