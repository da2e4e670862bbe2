/*
 * Scripted capture runs on maps 105 and 99. Each one logs game state to a text file and saves
 * screenshots, so a scene can be checked frame by frame. They are Unity coroutines that wait with
 * WaitForSecondsRealtime, so their timing ignores Time.timeScale. The running ones share one setup
 * order: force Explore and unpause, apply a base save, abort any script that started, reset flags
 * in bank 153, load the VM map and then the scene map, and abort again. They read shared Game
 * fields (state, hallOn, hallKind, hallCine, gx, gy) and answer prompts through scriptHost's
 * Pending, YesAnswer or KeyAnswer and Release. ByzPath and ByzCrack only read map data and log it.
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
        // Tunnel capture on map 105: the hall scene from the marching tile at 6,5, the answer both ways
        // and, when the tour flag holds "chain", the run that follows.
        IEnumerator ByzTunnel(string logPath, bool surrender)
        {
            // State is reset before the save is applied, so a run starts from Explore and unpaused
            // whatever the previous run left behind.
            state = State.Explore; SetPaused(false);
            // The save path is TourFlag with its "tour.flag" name replaced, so base.json must sit
            // in Tour/saves below the folder that holds the flag file.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(TourFlag.Replace("tour.flag", "Tour/saves/base.json"))));
            yield return new WaitForSecondsRealtime(3f);
            // Applying the save can leave a script running. It is aborted after the wait and state
            // is forced back to Explore, so the map load below does not run under that script.
            AbortScript(); state = State.Explore;
            // fresh ambush state
            vm.SetFlag(36, 153, false); vm.SetFlag(109, 153, false); vm.SetFlag(110, 153, false);
            vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);
            // FindIndex gives the position in file.maps, not the map id; it is -1 when no entry
            // has id 105.
            int localH = Array.FindIndex(file.maps, m => m.id == 105);
            // The VM map number and the scene map id differ (35 and 105); the VM map is loaded
            // first and the scene is then built at index localH with the party on tile 6,5.
            vm.LoadMap(35); LoadMap(localH, 6, 5);
            yield return new WaitForSecondsRealtime(3f);
            // A second abort, because loading the map can start its own script.
            AbortScript(); state = State.Explore;
            Pose(6, 5, 0);
            yield return new WaitForSecondsRealtime(1f);
            // The single step out of the posed tile comes after a one-second settle. Everything
            // logged below is what follows this step.
            Step(0);
            // The tag starts every log line and screenshot group, so yes and no runs can share one
            // log.
            string tag = surrender ? "tunyes" : "tunno";
            // Up to 26 half-second ticks. Names are padded to two digits, so k = 7 writes
            // tun_cine_07.png and k = 12 writes tun_cine_12.png.
            for (int k = 0; k < 26; k++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                File.AppendAllText(logPath, tag + " cine " + k + " hallOn " + hallOn + " kind " + hallKind + " hallCine " + hallCine + " state " + state + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/tun_cine_" + (k < 10 ? "0" : "") + k + ".png");
                // The k > 1 guard means a plain hall still yields three frames, for k = 0, 1 and
                // 2, before the loop ends.
                if (!hallCine && k > 1) break;  // plain hall: back to the pending answer; the showpiece keeps going
            }
            yield return new WaitForSecondsRealtime(1.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/tun_hold.png");
            // Each hall speaker's portrait texture is written as a PNG named by its dictionary
            // key.
            foreach (var kvP in hallSpeakers) File.WriteAllBytes("E:/Unity/DragonWars/Tour/tun_portrait_" + kvP.Key + ".png", kvP.Value.art.EncodeToPNG());
            // The answer goes to ByzAnswer as a lambda that ignores its argument and returns
            // surrender.
            yield return ByzAnswer(logPath, tag, t => surrender, 14);
            // This loop polls only while a script is running, for at most 40 ticks of 0.45 s.
            for (int k = 0; k < 40 && state == State.Script; k++)
            {
                yield return new WaitForSecondsRealtime(0.45f);
                File.AppendAllText(logPath, tag + " after " + k + " state " + state + " hallCine " + hallCine + " text " + (cineText ?? "-") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/tun_threat_" + (k < 10 ? "0" : "") + k + ".png");
                // A plain hall leaves after at least five frames (k = 4 is the first that passes)
                // once there is no host or a prompt is waiting, that is, Pending is not -1.
                if (!hallCine && k > 3 && (scriptHost == null || scriptHost.Pending != -1)) break;
            }
            // If the threat led to a fight, five rush frames and two fight frames are taken. The
            // fight is then ended at once with zero foe hit points and Victory, so later steps run
            // without combat rounds.
            if (state == State.Combat)
            {
                for (int k = 0; k < 5; k++) { yield return ShotTo("E:/Unity/DragonWars/Tour/tun_rush_" + k + ".png"); yield return new WaitForSecondsRealtime(0.45f); }
                yield return new WaitForSecondsRealtime(1.5f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/tun_fight_1.png");
                // Each actor lunges in turn, 0.9 s apart, so the second fight frame catches the
                // animation.
                foreach (var m in actors) { m.Lunge(); yield return new WaitForSecondsRealtime(0.9f); }
                yield return ShotTo("E:/Unity/DragonWars/Tour/tun_fight_2.png");
                foreach (var m in foes) m.hp = 0;
                Victory();
                yield return new WaitForSecondsRealtime(1f);
            }
            // A second ByzAnswer handles any prompt that follows the fight or the threat.
            yield return ByzAnswer(logPath, tag, t => surrender, 14);
            // The flag file is read again here. The chain runs only if its text contains "chain"
            // anywhere.
            if (File.ReadAllText(TourFlag).Contains("chain"))
                for (int k = 0; k < 90; k++)
                {
                    yield return new WaitForSecondsRealtime(0.6f);
                    // Pending is logged as -9 when there is no host, which keeps that case apart
                    // from the real -1 value.
                    File.AppendAllText(logPath, tag + " chain " + k + " map " + map.id + " at " + gx + "," + gy + " state " + state + " hallOn " + hallOn + " kind " + hallKind + " cine " + hallCine + " R187 " + vm.R[187] + " pending " + (scriptHost != null ? scriptHost.Pending : -9) + Environment.NewLine);
                    // The names are padded to three digits: k = 5 gives chain_005.png and k = 42
                    // gives chain_042.png.
                    yield return ShotTo("E:/Unity/DragonWars/Tour/chain_" + (k < 10 ? "00" : k < 100 ? "0" : "") + k + ".png");
                    // Prompts are answered only while a script runs, a host exists and no
                    // cinematic is playing, so no answer is sent during a showpiece.
                    if (state == State.Script && scriptHost != null && !hallCine)
                    {
                        // This stop test comes before the generic yes answer. The yes/no prompt in
                        // hall kind 0 at 7,3 is left open for a person to answer, and the end line
                        // below is skipped.
                        if (scriptHost.Pending == 2 && hallKind == 0 && gx == 7 && gy == 3)
                        {
                            File.AppendAllText(logPath, tag + " reached Jordan's question" + Environment.NewLine);
                            yield break;
                        }
                        // Pending 0 without Finished, and any other value, is left alone this tick
                        // and checked again after the next 0.6 s wait.
                        if (scriptHost.Pending == 2) { scriptHost.YesAnswer = true; scriptHost.Release(); }         // the plain yes/no hall questions
                        else if (scriptHost.Pending == 1) { scriptHost.KeyAnswer = 141; scriptHost.Release(); }     // the hall key prompts
                        else if (scriptHost.Pending == 0 && scriptHost.Finished) FinishScript();
                    }
                }
            // The end line appears when the chain is off or runs out after 90 ticks. It includes
            // ByzFlags' six-flag summary.
            File.AppendAllText(logPath, tag + " end: state " + state + " map " + map.id + " pos " + gx + "," + gy + " hallOn " + hallOn + " " + ByzFlags() + Environment.NewLine);
        }

        // The ambush light on map 105, shot from four tiles in a row
        IEnumerator ByzOmen(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(TourFlag.Replace("tour.flag", "Tour/saves/base.json"))));
            yield return new WaitForSecondsRealtime(3f);
            // The abort and Explore reset after each load match ByzTunnel; a script left running
            // would otherwise hold the party at the start tile.
            AbortScript();
            state = State.Explore;
            vm.SetFlag(36, 153, false); vm.SetFlag(109, 153, false); vm.SetFlag(110, 153, false);
            vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);   // fresh ambush state
            int loc = Array.FindIndex(file.maps, m => m.id == 105);
            vm.LoadMap(35);
            // The scene opens at 6,8; the first pose below moves the party to 6,9 before any shot.
            LoadMap(loc, 6, 8);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            // The HUD stays visible in these shots.
            tourHideHud = false;
            // Four poses with y falling from 9 to 5 and 6,6 skipped, all facing 0. The letter
            // names both the log line and the shot.
            var steps = new[] { (6, 9, "a"), (6, 8, "b"), (6, 7, "c"), (6, 5, "d") };
            foreach (var (px, py, tag) in steps)
            {
                Pose(px, py, 0);
                yield return new WaitForSecondsRealtime(1.5f);
                // The light intensity is written with two decimals, or "-" when there is no ambush
                // light.
                File.AppendAllText(logPath, "byzomen " + tag + " at " + gx + "," + gy + " light " + (ambushLight != null ? ambushLight.intensity.ToString("0.00") : "-") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/omen_" + tag + ".png");
            }
        }

        // Map 105's drawn passage edges and event tiles, plus a flood from the known standing spots
        // and the shortest walks from three tiles to 6,4 or 6,6.
        IEnumerator ByzPath(string logPath)
        {
            // Only map data is read here; no save, load or wait happens, so the run finishes in
            // one step.
            int loc = Array.FindIndex(file.maps, m => m.id == 105);
            var spot = file.maps[loc];
            for (int y = 0; y < spot.height; y++)
            {
                // Each map row gives two log lines. The first draws the direction-0 edge above
                // each cell; the second draws each cell's direction-3 edge and its event mark. Row
                // numbers are padded to two digits.
                var row = new System.Text.StringBuilder("byzpath " + (y < 10 ? "0" : "") + y + " ");
                for (int x = 0; x < spot.width; x++)
                {
                    // Edge type 0 draws "+  ", 2 draws "+D ", 3 draws "+? ", and any other value,
                    // such as 1, draws "+--".
                    int n = DungeonBuilder.EdgeType(spot, x, y, 0), s = DungeonBuilder.EdgeType(spot, x, y, 3);
                    row.Append((n == 0 ? "+  " : n == 2 ? "+D " : n == 3 ? "+? " : "+--"));
                }
                File.AppendAllText(logPath, row + Environment.NewLine);
                var rowS = new System.Text.StringBuilder("byzpath    ");
                for (int x = 0; x < spot.width; x++)
                {
                    int s = DungeonBuilder.EdgeType(spot, x, y, 3);
                    // Each cell takes three characters: the edge mark (blank, D, ? or |), then "e"
                    // when Byte2 is nonzero or "." otherwise. A walled cell with an event gives
                    // "|e ".
                    rowS.Append((s == 0 ? " " : s == 2 ? "D" : s == 3 ? "?" : "|") + (spot.Byte2(x, y) != 0 ? "e" : ".") + " ");
                }
                File.AppendAllText(logPath, rowS + Environment.NewLine);
            }
            // A breadth-first flood is run from each of the three starts to see which cells it can
            // reach.
            var starts = new[] { new Vector2Int(6, 9), new Vector2Int(7, 5), new Vector2Int(6, 5) };
            foreach (var s0 in starts)
            {
                // Cells are keyed as y * 100 + x, so 7,5 is 507 and 6,4 is 406. The key is unique
                // only while x stays below 100.
                var seen = new HashSet<int> { s0.y * 100 + s0.x };
                var queue = new Queue<Vector2Int>(); queue.Enqueue(s0);
                // Direction d moves by these offsets: 0 gives y - 1, 1 gives x + 1, 2 gives y + 1,
                // 3 gives x - 1. The same codes name the edges drawn above.
                int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
                while (queue.Count > 0)
                {
                    var c = queue.Dequeue();
                    for (int d = 0; d < 4; d++)
                    {
                        // Only edge type 1 blocks; open edges and types 2 and 3 are passed. The
                        // edge is read from the current cell's side only.
                        if (DungeonBuilder.EdgeType(spot, c.x, c.y, d) == 1) continue;
                        int nx = c.x + dx[d], ny = c.y + dy[d];
                        if (nx < 0 || ny < 0 || nx >= spot.width || ny >= spot.height) continue;
                        // HashSet.Add returns false for a cell already seen, so each cell is
                        // queued once and the flood ends.
                        if (seen.Add(ny * 100 + nx)) queue.Enqueue(new Vector2Int(nx, ny));
                    }
                }
                // The count includes the start cell. The four checks use the keys 406, 606, 307
                // and 906 for 6,4, 6,6, 7,3 and 6,9.
                File.AppendAllText(logPath, "byzpath from " + s0.x + "," + s0.y + " reaches " + seen.Count + " cells; includes 6,4: " + seen.Contains(406) + " 6,6: " + seen.Contains(606) + " 7,3: " + seen.Contains(307) + " 6,9: " + seen.Contains(906) + Environment.NewLine);
            }
            // For each start, a second breadth-first search stores each cell's parent and stops at
            // the first of 6,4 or 6,6 it reaches, which gives a shortest walk by cell count.
            foreach (var from in new[] { new Vector2Int(9, 13), new Vector2Int(7, 11), new Vector2Int(7, 5) })
            {
                var back = new Dictionary<int, int>(); // cell -> previous cell
                // The start's parent is -1, which ends the walk back along the parents below.
                var queue = new Queue<Vector2Int>(); queue.Enqueue(from); back[from.y * 100 + from.x] = -1;
                int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
                int goal = -1;
                // The goal < 0 test, together with the inner break, stops the search as soon as a
                // target cell is queued.
                while (queue.Count > 0 && goal < 0)
                {
                    var c = queue.Dequeue();
                    for (int d = 0; d < 4; d++)
                    {
                        if (DungeonBuilder.EdgeType(spot, c.x, c.y, d) == 1) continue;
                        int nx = c.x + dx[d], ny = c.y + dy[d];
                        // The parent dictionary doubles as the seen set; a cell already in it is
                        // skipped.
                        if (nx < 0 || ny < 0 || nx >= spot.width || ny >= spot.height || back.ContainsKey(ny * 100 + nx)) continue;
                        back[ny * 100 + nx] = c.y * 100 + c.x; queue.Enqueue(new Vector2Int(nx, ny));
                        // stop at 6,4 or 6,6
                        if (nx == 6 && (ny == 4 || ny == 6)) { goal = ny * 100 + nx; break; }
                    }
                }
                var way = new List<string>();
                // Parents are followed from the goal down to -1, inserting at the front, so the
                // list reads from start to goal; key 507 prints as "7,5". If no target is
                // reachable, goal stays -1 and an empty way is logged.
                for (int n2 = goal; n2 >= 0; n2 = back[n2]) way.Insert(0, (n2 % 100) + "," + (n2 / 100));
                File.AppendAllText(logPath, "byzpath way from " + from.x + "," + from.y + ": " + string.Join(" -> ", way) + Environment.NewLine);
            }
            yield break;
        }

        // A walk on map 105 from 10,6 with a fresh ambush state; random fights are cleared on the way.
        IEnumerator ByzWalk(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(TourFlag.Replace("tour.flag", "Tour/saves/base.json"))));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            vm.SetFlag(36, 153, false); vm.SetFlag(109, 153, false); vm.SetFlag(110, 153, false);
            vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);   // fresh ambush state
            int loc = Array.FindIndex(file.maps, m => m.id == 105);
            vm.LoadMap(35);
            LoadMap(loc, 10, 6);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            // The walk starts from a pose at 10,6 facing 2, after the same setup as the other
            // map-105 runs.
            Pose(10, 6, 2);
            yield return new WaitForSecondsRealtime(1f);
            // Eight moves in the direction codes that Step takes; each is followed by 1.1 s for
            // the move and any encounter to start.
            int[] dirs = { 2, 3, 2, 3, 3, 3, 0, 0 };
            for (int i = 0; i < dirs.Length; i++)
            {
                Step(dirs[i]);
                yield return new WaitForSecondsRealtime(1.1f);
                // A random fight is ended at once with zero foe hit points and Victory, so the
                // walk can go on.
                if (state == State.Combat)
                {
                    File.AppendAllText(logPath, "byzwalk random fight at " + gx + "," + gy + " (cleared)" + Environment.NewLine);
                    foreach (var m in foes) m.hp = 0;
                    Victory();
                    yield return new WaitForSecondsRealtime(1.5f);
                    // Victory can leave a script running; it is finished only when a host exists,
                    // and then state is forced to Explore either way.
                    if (state == State.Script && scriptHost != null) FinishScript();
                    state = State.Explore;
                }
                File.AppendAllText(logPath, "byzwalk step " + i + " now " + gx + "," + gy + " dir " + dir + " state " + state + " hallOn " + hallOn + " light " + (ambushLight != null ? ambushLight.intensity.ToString("0.00") : "-") + Environment.NewLine);
                // The walk stops as soon as the hall is on, before that step's shot. The final
                // shot below is still taken.
                if (hallOn) break;
                // Shots are taken only after steps 2, 5 and 6.
                if (i == 2 || i == 5 || i == 6) yield return ShotTo("E:/Unity/DragonWars/Tour/walk_" + i + ".png");
            }
            yield return new WaitForSecondsRealtime(2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/walk_end.png");
        }

        // The hall scene on map 99 from 2,6, then the fight waves; with "flee" in the tour flag the
        // party flees the first fight and the capture follows what comes after.
        IEnumerator ByzRidge(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(TourFlag.Replace("tour.flag", "Tour/saves/base.json"))));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            // Map 99 is paired with VM map 29.
            int loc = Array.FindIndex(file.maps, m => m.id == 99);
            vm.LoadMap(29);
            LoadMap(loc, 2, 6);
            // Flag 36 is set here, while the map-105 runs clear it. Here the flags are written
            // after LoadMap, but ByzCrackView writes them before.
            vm.SetFlag(36, 153, true);
            vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            Pose(2, 6, 1);
            yield return new WaitForSecondsRealtime(1.5f);
            // The party is posed at 2,6 facing 1 and steps once in direction 1 to open the hall
            // scene.
            Step(1);
            for (int k = 0; k < 40; k++)
            {
                yield return new WaitForSecondsRealtime(0.6f);
                File.AppendAllText(logPath, "byzridge cine " + k + " hallOn " + hallOn + " kind " + hallKind + " hallCine " + hallCine + " state " + state + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_cine_" + (k < 10 ? "0" : "") + k + ".png");
                if (!hallCine && k > 1) break;  // plain hall: back to the pending answer; the showpiece keeps going
            }
            yield return new WaitForSecondsRealtime(1.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_hold.png");
            foreach (var kvP in hallSpeakers) File.WriteAllBytes("E:/Unity/DragonWars/Tour/ridge_portrait_" + kvP.Key + ".png", kvP.Value.art.EncodeToPNG());
            // Fleeing is chosen only when the flag file's text contains "flee".
            bool fleeing = File.ReadAllText(TourFlag).Contains("flee");
            int wave = 0;
            // Each pass handles one case: a script prompt, a fight to flee, a fight to win, or
            // leaving once back in Explore. The loop ends after 60 passes or six won waves.
            for (int k = 0; k < 60 && wave < 6; k++)
            {
                if (state == State.Script && scriptHost != null)
                {
                    // Pending -1 means nothing to answer yet; the loop waits and polls again, and
                    // that pass still counts toward the 60.
                    if (scriptHost.Pending == -1) { yield return new WaitForSecondsRealtime(0.5f); continue; }
                    if (scriptHost.Pending == 1) { scriptHost.KeyAnswer = 141; scriptHost.Release(); }          // the hall's key prompt
                    else if (scriptHost.Pending == 2) { scriptHost.YesAnswer = true; scriptHost.Release(); }     // yes/no prompts
                    else if (scriptHost.Pending == 0 && scriptHost.Finished) FinishScript();
                    yield return new WaitForSecondsRealtime(0.7f);
                    continue;
                }
                // Only the first fight met is fled. The outer break below ends the run, so no
                // waves are counted on this path.
                if (state == State.Combat && fleeing)
                {
                    yield return new WaitForSecondsRealtime(3f);
                    // Flee is tried up to 30 times, 0.5 s apart, until state leaves Combat.
                    for (int f = 0; f < 30 && state == State.Combat; f++) { Flee(); yield return new WaitForSecondsRealtime(0.5f); }
                    for (int f = 0; f < 70; f++)
                    {
                        yield return new WaitForSecondsRealtime(0.7f);
                        File.AppendAllText(logPath, "byzridge capture " + f + " map " + map.id + " at " + gx + "," + gy
                            + " state " + state + " hallOn " + hallOn + " kind " + hallKind + " cine " + hallCine + " beat " + ridgeBeat + Environment.NewLine);
                        yield return ShotTo("E:/Unity/DragonWars/Tour/capture_" + (f < 10 ? "0" : "") + f + ".png");
                        if (state == State.Script && scriptHost != null && !hallCine)
                        {
                            // A key prompt at ridgeBeat 2 first gets eight arrival shots, 0.9 s
                            // apart; any other key prompt gets one extra shot after 2.2 s, such as
                            // capture_03b.png for f = 3. Both are answered with the same key.
                            if (scriptHost.Pending == 1 && ridgeBeat == 2)
                            {
                                for (int m = 0; m < 8; m++)
                                {
                                    yield return new WaitForSecondsRealtime(0.9f);
                                    yield return ShotTo("E:/Unity/DragonWars/Tour/arrive_" + m + ".png");
                                }
                                scriptHost.KeyAnswer = 141; scriptHost.Release();
                            }
                            else if (scriptHost.Pending == 1)
                            {
                                yield return new WaitForSecondsRealtime(2.2f);
                                yield return ShotTo("E:/Unity/DragonWars/Tour/capture_" + (f < 10 ? "0" : "") + f + "b.png");
                                scriptHost.KeyAnswer = 141; scriptHost.Release();
                            }
                            else if (scriptHost.Pending == 2) { scriptHost.YesAnswer = true; scriptHost.Release(); }
                            else if (scriptHost.Pending == 0 && scriptHost.Finished) FinishScript();
                        }
                        // The capture stops once map 106 is reached with the hall off, and only
                        // after at least six frames.
                        if (map.id == 106 && !hallOn && f > 5) break;
                    }
                    break;
                }
                if (state == State.Combat)
                {
                    string foeNames = "";
                    // Each foe name gets a trailing ", ". "behind" logs how many army waves are
                    // left, or 0 when the list is null.
                    foreach (var m in foes) foeNames += m.type.name + ", ";
                    File.AppendAllText(logPath, "byzridge wave " + wave + ": " + foeNames + "behind " + (armyWaves != null ? armyWaves.Count : 0) + Environment.NewLine);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_wave" + wave + "_a.png");
                    // Only the first wave gets 14 walk-in frames. They log camera and actor
                    // positions relative to pitOrigin, each vector to one decimal.
                    if (wave == 0) for (int f = 0; f < 14; f++)
                    {
                        yield return new WaitForSecondsRealtime(0.45f);
                        string pos = ""; foreach (var m in actors) pos += (m.transform.position - pitOrigin).ToString("0.0") + " ";
                        File.AppendAllText(logPath, "walkin " + f + " cam " + (cam.transform.position - pitOrigin).ToString("0.0") + " foes " + pos + Environment.NewLine);
                        yield return ShotTo("E:/Unity/DragonWars/Tour/walkin_" + (f < 10 ? "0" : "") + f + ".png");
                    }
                    yield return new WaitForSecondsRealtime(1f);
                    yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_wave" + wave + "_b.png");
                    foreach (var m in actors) m.Lunge();
                    yield return new WaitForSecondsRealtime(0.9f);
                    // Zero hit points and Victory end the wave at once. The count goes up, so the
                    // sixth victory ends the loop.
                    foreach (var m in foes) m.hp = 0;
                    Victory();
                    wave++;
                    yield return new WaitForSecondsRealtime(1.2f);
                    continue;
                }
                // The run ends once state is Explore and the hall is off; any other state is
                // polled again after 0.5 s.
                if (state == State.Explore && !hallOn) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return new WaitForSecondsRealtime(2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/ridge_end.png");
            File.AppendAllText(logPath, "byzridge end: state " + state + " map " + map.id + " pos " + gx + "," + gy + " hallOn " + hallOn + " flags33/34 " + vm.GetFlag(33, 153) + "/" + vm.GetFlag(34, 153) + Environment.NewLine);
        }

        // The edges and event bytes of map 99's rows 4..8, columns 0..5
        IEnumerator ByzCrack(string logPath)
        {
            int loc = Array.FindIndex(file.maps, m => m.id == 99);
            var spot = file.maps[loc];
            // Rows 4 to 8 and columns 0 to 5 inclusive, so 30 cells in five lines.
            for (int y = 4; y <= 8; y++)
            {
                var row = new System.Text.StringBuilder("byzcrack row " + y + ": ");
                for (int x = 0; x <= 5; x++)
                {
                    // The expression starts with a string, so the four edge codes for directions 0
                    // to 3 are appended as digits, not added. A cell at x = 2 with edges 1,0,0,1
                    // and event 0 prints as "2:1001 ev0".
                    row.Append(x + ":" + DungeonBuilder.EdgeType(spot, x, y, 0) + DungeonBuilder.EdgeType(spot, x, y, 1) + DungeonBuilder.EdgeType(spot, x, y, 2) + DungeonBuilder.EdgeType(spot, x, y, 3) + " ev" + spot.Byte2(x, y) + "  ");
                }
                File.AppendAllText(logPath, row + Environment.NewLine);
            }
            File.AppendAllText(logPath, "byzcrack look " + DungeonBuilder.LookFor(99) + Environment.NewLine);
            yield break;
        }

        // The pit light on map 99, shot from three poses
        IEnumerator ByzCrackView(string logPath)
        {
            state = State.Explore; SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(TourFlag.Replace("tour.flag", "Tour/saves/base.json"))));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            int loc = Array.FindIndex(file.maps, m => m.id == 99);
            // Flags are written before the loads here. The pose list then frames the pit from 2,8
            // and 2,7 facing 0, and 2,6 facing 1.
            vm.SetFlag(36, 153, true);
            vm.SetFlag(33, 153, false); vm.SetFlag(34, 153, false);
            vm.LoadMap(29);
            LoadMap(loc, 2, 8);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            var frames = new[] { (2, 8, 0, "a"), (2, 7, 0, "b"), (2, 6, 1, "c") };
            foreach (var (px, py, d, tag) in frames)
            {
                Pose(px, py, d);
                yield return new WaitForSecondsRealtime(1.6f);
                // The crack light's intensity is logged with two decimals, or "-" when the light
                // is null.
                File.AppendAllText(logPath, "byzcrackview " + tag + " at " + gx + "," + gy + " light " + (crackLight != null ? crackLight.intensity.ToString("0.00") : "-") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/crack_" + tag + ".png");
            }
        }

        /// <summary>
        /// Six bank-153 flags in a fixed order, separated by slashes. Flag 35 is among them, though
        /// none of the runs here set or clear it.
        /// </summary>
        string ByzFlags()
        {
            return "flags 36/109/35/110/33/34 = " + vm.GetFlag(36, 153)
                + "/" + vm.GetFlag(109, 153)
                + "/" + vm.GetFlag(35, 153)
                + "/" + vm.GetFlag(110, 153)
                + "/" + vm.GetFlag(33, 153)
                + "/" + vm.GetFlag(34, 153);
        }
    }
}
