/*
 * Scripted tour coroutines that drive the game to particular scenes, trigger their events, append
 * what happens to a log file and capture screenshots. Each tour follows the same order: force the
 * Explore state, unpause, close the sheet and places panels, load a map, wait for it to settle,
 * then pose the party and act. Progress is checked by polling state, scriptHost.Pending, VM
 * registers or flags between short waits, and almost all of these waits use real time. Each ShotTo
 * is yielded in line, so a capture finishes before the tour moves on.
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
        // Uses an item on the start square of map 73, then walks onto the dock of
        // map 80 once per key in DW_SHIP_KEYS and answers the ship menu with it.
        IEnumerator TourShip(string logPath)
        {
            // The map id is looked up in file.maps each time, because a map's position in the
            // array need not match its id.
            int start = Array.FindIndex(file.maps, m => m.id == 73);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(start, -1, -1);
            yield return new WaitForSecondsRealtime(1f);

            for (int y = 0; y < map.height; y++)
            {
                for (int x = 0; x < map.width; x++)
                {
                    if (map.Byte2(x, y) == 2)
                    {
                        Pose(x, y, 0);
                        // Setting y to the height and then breaking leaves both loops, so the
                        // party is posed on the first square, in row-major order, whose second
                        // byte is 2.
                        y = map.height;
                        break;
                    }
                }
            }
            yield return new WaitForSecondsRealtime(0.4f);

            // Clearing the inventory and adding one random find leaves exactly one item for the
            // use call that follows.
            party[0].items.Clear();
            party[0].items.Add(Items.RandomFind(0f));
            File.AppendAllText(logPath, "use-here: can " + CanUseHere + " at " + gx + "," + gy
                + " ev " + map.Byte2(gx, gy) + Environment.NewLine);
            UseItemHere(0, 0);
            yield return new WaitForSecondsRealtime(1f);

            File.AppendAllText(logPath, "use-here: state " + state + " running " + ScriptRunning
                + " last log: " + (log.Count > 0 ? log[log.Count - 1] : "-") + Environment.NewLine);
            // Any script the item started is aborted and the state is forced back, so the dock
            // visits below begin from plain exploration.
            AbortScript();
            state = State.Explore;

            // Each character of the variable is one answer, tried in turn; if the variable is
            // unset, only "S" is tried.
            string keys = Environment.GetEnvironmentVariable("DW_SHIP_KEYS") ?? "S";
            for (int k = 0; k < keys.Length; k++)
            {
                char key = keys[k];
                int dock = Array.FindIndex(file.maps, m => m.id == 80);
                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                // The dock map is reloaded for every key, so each answer is tried from a freshly
                // loaded map.
                LoadMap(dock, -1, -1);
                yield return new WaitForSecondsRealtime(1f);

                tourHideHud = false;
                Place at = null;
                foreach (Place p in places)
                {
                    if (p.ev == 10)
                    {
                        at = p;
                        break;
                    }
                }
                if (at == null)
                {
                    File.AppendAllText(logPath, "no dock event 10 on map 80" + Environment.NewLine);
                    // If no place on the map has event 10, this key is logged and skipped, and the
                    // next key still runs.
                    continue;
                }
                Pose(at.x, at.y, 0);
                yield return new WaitForSecondsRealtime(0.4f);

                WalkTo(at, false);
                // Polls every 0.1 s for at most about 4 s, stopping early once a script is running
                // with three pending.
                for (float t = 0f; t < 4f && (state != State.Script || scriptHost == null || scriptHost.Pending != 3); t += 0.1f)
                    yield return new WaitForSecondsRealtime(0.1f);

                string text = scriptHost != null ? scriptHost.Snapshot() : "";
                File.AppendAllText(logPath, "state " + state + " pending " + (scriptHost != null ? scriptHost.Pending : -9)
                    + " R189 " + vm.R[189] + Environment.NewLine + text + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/80_ship_menu.png");

                var choice = new { Success = true, Groups = new string[] { "", key.ToString() } };
                if (!choice.Success) continue;
                // OR-ing 128 sets the high bit of the character code, so 'S' (83) is sent as 211.
                scriptHost.KeyAnswer = 128 | key;
                scriptHost.Release();
                yield return new WaitForSecondsRealtime(2.5f);

                // Up to eight more releases, 1.5 s apart, each answering 141 and yes, stop once
                // the script stops pending or the state leaves Script.
                for (int n = 0; n < 8 && state == State.Script && scriptHost != null && scriptHost.Pending != 0; n++)
                {
                    scriptHost.KeyAnswer = 141;
                    scriptHost.YesAnswer = true;
                    scriptHost.Release();
                    yield return new WaitForSecondsRealtime(1.5f);
                }
                yield return new WaitForSecondsRealtime(1f);

                File.AppendAllText(logPath, "after choosing " + choice.Groups[1] + ": R189 " + vm.R[189]
                    + " state " + state + " map " + map.id + " at " + gx + "," + gy
                    + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace("\n", " | ") : "-") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/80_ship_after_" + key + ".png");
            }
        }

        // Loads the autosave, stands on the slab of map 75 and lets the strongest
        // hero try it until flag 153 is set or twelve tries have passed.
        IEnumerator TourSlab(string logPath)
        {
            string save = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData/LocalLow/DefaultCompany/Dragon Wars/autosave.json");
            state = State.Explore;
            SetPaused(false);
            // File.ReadAllText throws if the autosave file is missing, which ends this tour before
            // anything else runs.
            ApplySave(JsonUtility.FromJson<SaveData>(File.ReadAllText(save)));
            yield return new WaitForSecondsRealtime(2.5f);

            // Loading the save can start a script, so it is aborted and Explore is forced before
            // the slab is approached.
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            if (map.id != 75)
            {
                LoadMap(Array.FindIndex(file.maps, m => m.id == 75), -1, -1);
                yield return new WaitForSecondsRealtime(1.5f);
                AbortScript();
                state = State.Explore;
            }

            Pose(14, 2, 1);
            yield return new WaitForSecondsRealtime(0.5f);
            // The party is posed one step away and then steps, so the slab's square is entered by
            // a move.
            Step(1);
            yield return TourSettle(2.5f);

            TourLog(logPath, TourStatus("at the slab"));
            // The search starts from party[0] even if that hero is dead; only a living hero with
            // strictly higher strength replaces it, so ties keep the earlier hero.
            Hero strongest = party[0];
            foreach (Hero h in party)
            {
                if (h.Alive && h.str > strongest.str)
                    strongest = h;
            }
            // Tries stop at twelve or as soon as flag 153 in group 5 is set, whichever comes
            // first.
            for (int i = 0; i < 12 && !vm.GetFlag(5, 153); i++)
            {
                UseAttrHere(strongest, 0);
                yield return TourSettle(2f);
                TourLog(logPath, TourStatus("try " + i + " (" + strongest.name + " Strength " + strongest.str + ")"));
            }

            vm.R[62] = 0;
            // With register 62 cleared, the step script for the current square and facing is run
            // again directly, without moving.
            RunStepScript(gx, gy, dir);
            yield return new WaitForSecondsRealtime(2f);
            TourLog(logPath, TourStatus("stepped on it again"));
            yield return ShotTo("E:/Unity/DragonWars/Tour/slabrun.png");
        }

        // Walks a 5x5 grid over the map and shoots the most open street square of
        // each cell, facing the longest free run.
        IEnumerator TourStreets(int id, string logPath)
        {
            int index = Array.FindIndex(file.maps, m => m.id == id);
            // An id not found in file.maps ends the tour before anything is loaded.
            if (index < 0) yield break;
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(index, -1, -1);
            // Unlike the other tours, this one hides the HUD, so the street shots show only the
            // map view.
            tourHideHud = true;
            yield return new WaitForSecondsRealtime(1.2f);

            var taken = new List<Vector2Int>();
            int shots = 0;
            // Cell centres are 3, 8, 13 and so on. Since cy < height - 2, the ±2 offsets stay
            // inside the map. The grid stops once 18 shots are taken.
            for (int cy = 3; cy < map.height - 2 && shots < 18; cy += 5)
            {
                for (int cx = 3; cx < map.width - 2 && shots < 18; cx += 5)
                {
                    int bestX = -1, bestY = -1, best = -1;
                    for (int oy = -2; oy <= 2; oy++)
                    {
                        for (int ox = -2; ox <= 2; ox++)
                        {
                            int x = cx + ox, y = cy + oy;
                            if (x >= 1 && y >= 1 && x < map.width - 1 && y < map.height - 1 && map.Byte2(x, y) == 0)
                            {
                                // Each open neighbour is worth three points and each square of
                                // offset from the cell centre costs one: OpenCount 3 at offset
                                // (1,-2) scores 9-1-2=6, the same as OpenCount 2 at the centre.
                                // Because the comparison is strict, the first of two equal scores
                                // is kept.
                                int score = OpenCount(x, y) * 3 - Mathf.Abs(ox) - Mathf.Abs(oy);
                                if (score > best)
                                {
                                    best = score;
                                    bestX = x;
                                    bestY = y;
                                }
                            }
                        }
                    }
                    // A cell is skipped if none of its 25 squares has byte 0 or if the chosen
                    // square has no open neighbour.
                    if (bestX < 0 || OpenCount(bestX, bestY) < 1) continue;

                    bool near = false;
                    foreach (Vector2Int v in taken)
                    {
                        // A squared distance under 16 means closer than 4 squares: a shot at (3,3)
                        // rules out (6,3), at 9, but not (7,3), at 16.
                        if ((v.x - bestX) * (v.x - bestX) + (v.y - bestY) * (v.y - bestY) < 16)
                            near = true;
                    }
                    if (near) continue;

                    int face = 0, run = -1;
                    for (int d = 0; d < 4; d++)
                    {
                        int len = 0, x = bestX, y = bestY;
                        // Each run is capped at 8 and ends on a blocked side or on stepping off
                        // the map. Strict comparison keeps the lowest direction on ties, so equal
                        // runs face index 0, logged as N.
                        while (len < 8 && !Blocked(x, y, d))
                        {
                            x += Dx[d];
                            y += Dy[d];
                            len++;
                            if (x < 0 || y < 0 || x >= map.width || y >= map.height) break;
                        }
                        if (len > run)
                        {
                            run = len;
                            face = d;
                        }
                    }

                    taken.Add(new Vector2Int(bestX, bestY));
                    Pose(bestX, bestY, face);
                    yield return new WaitForSecondsRealtime(0.3f);
                    // The two-digit counter names the files _street_00 up to at most _street_17.
                    yield return ShotTo(TourDir + id + "_street_" + shots.ToString("00") + ".png");
                    File.AppendAllText(logPath, "  street " + shots + " at " + bestX + "," + bestY
                        + " facing " + "NESW"[face] + " (run " + run + ")\n");
                    shots++;
                }
            }
        }

        // Visits the sun quest giver without and with low magic, wins the fight it
        // starts and logs the quest stage and the party's skills afterwards.
        IEnumerator TourSun(string logPath)
        {
            int index = Array.FindIndex(file.maps, m => m.id == 76);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            // Quest stages are cleared and both magic skills removed, so the first visit sees a
            // party without any magic.
            questStage.Clear();
            foreach (Hero h in party)
            {
                h.skills.Remove(Skill.LowMagic);
                h.skills.Remove(Skill.SunMagic);
            }
            LoadMap(index, -1, -1);
            yield return new WaitForSecondsRealtime(1f);

            tourHideHud = false;
            int cell = -1;
            // The loop leaves cell as the key of the last entry enumerated, and -1 if questFolk is
            // empty.
            foreach (KeyValuePair<int, string> q in questFolk)
                cell = q.Key;
            beatOpenFlag = false;
            // Every beat id is added to beatsSeen before the party is posed.
            foreach (Beat b in Beats)
                beatsSeen.Add(b.id);
            if (cell < 0)
            {
                TourLog(logPath, "sun: not placed");
                yield break;
            }
            // The cell is a row-major index: with a width of 32, cell 70 gives x 6 and y 2.
            Pose(cell % map.width, cell / map.width, 0);
            yield return new WaitForSecondsRealtime(0.8f);

            TourLog(logPath, "sun: no magic -> " + (questDlg == null ? "no dialogue"
                : questDlg.labels.Length + " button(s): " + questDlg.labels[0]));
            yield return ShotTo("E:/Unity/DragonWars/Tour/sun_turned_away.png");

            if (questDlg != null) PickQuest(0);
            // This indexes the fourth hero, so the party needs at least four members.
            party[3].skills[Skill.LowMagic] = 1;
            questLastCell = -1;
            yield return new WaitForSecondsRealtime(0.5f);

            TourLog(logPath, "sun: with low magic -> " + (questDlg != null ? questDlg.labels[0] : "no dialogue"));
            yield return ShotTo("E:/Unity/DragonWars/Tour/sun_offer.png");

            PickQuest(0);
            // Waits at most about 6 s for the quest choice to start combat, checking every 0.1 s.
            for (float t = 0f; t < 6f && state != State.Combat; t += 0.1f)
                yield return new WaitForSecondsRealtime(0.1f);

            TourLog(logPath, "sun: state " + state + " first " + (foes.Count > 0 ? foes[0].type.name : "-")
                + " stage " + QuestStage("sun"));
            // Setting every foe's hp to 0 before calling Victory ends the fight without playing
            // it.
            foreach (Monster foe in foes)
                foe.hp = 0;
            Victory();
            questLastCell = -1;
            // This wait runs on scaled time, so it completes only while Time.timeScale is above
            // zero.
            yield return new WaitForSeconds(1f);

            TourLog(logPath, "sun: stage " + QuestStage("sun") + " dialogue " + (questDlg != null ? questDlg.title : "none"));
            yield return ShotTo("E:/Unity/DragonWars/Tour/sun_reward.png");

            if (questDlg != null) PickQuest(0);
            yield return new WaitForSecondsRealtime(0.5f);

            foreach (Hero h in party)
                TourLog(logPath, "sun: " + h.name + " low " + h.SkillLv(Skill.LowMagic) + " sun "
                    + h.SkillLv(Skill.SunMagic) + " items " + h.items.Count);
            TourLog(logPath, "sun: stage " + QuestStage("sun"));
        }
    }
}
