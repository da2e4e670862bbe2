/*
 * Drives a scripted walkthrough of the Marrow quest as a Unity coroutine. It loads a map, finds
 * the quest giver, walks the party to him while clearing ambushes, takes the quest, wins the fight
 * and logs the party. It then runs the tavern script, answering its prompts until the volunteers
 * screen or a prompt cap is reached. MoveNext is a hand-written state machine: each case changes
 * game fields, stores a real-time wait or a screenshot object in current, and records the next
 * step. The helpers Walk, Offer, FightWait, ScriptRound, ScriptWait and EndScript choose that next
 * step from game state. MarrowLog carries the log path and game to AppendLog, and MarrowTavernRun
 * hands the script thread a slot to run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private sealed partial class MarrowTourRun : IEnumerator<object>, IEnumerator, IDisposable
        {
            // The step to resume at and the wait it yielded; owner is the game.
            private int step;
            private object current;
            public Game owner;
            // The log line writer and, once the tavern is found, the tavern script's slot.
            private MarrowLog log;
            /// <summary>
            /// Created at step 15 once a tavern is found, and set back to null by EndScript.
            /// </summary>
            private MarrowTavernRun tavernRun;
            // Marrow's cell as y * width + x, and the ambushes cleared on the way to him.
            private int marrowCell;
            private int ambushes;
            // The tavern, the seconds counted by the polls, whether the volunteers choice was
            // sent, the prompts answered, and the script text last read.
            private Place tavern;
            private float waited;
            private bool volunteersSent;
            private int prompts;
            private string snapshot;
            /// <summary>
            /// Copied into the MarrowLog at step 0, so it and owner must be set before the first
            /// MoveNext.
            /// </summary>
            public string logPath;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public MarrowTourRun(int initialState)
            {
                // MoveNext begins at case 0 only when initialState is 0; any value with no case
                // makes the first MoveNext return false.
                step = initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Each case is one step. step holds the step to resume at and is set to -1 on entry, so
            /// an unknown step or a thrown step ends the walkthrough. current holds the yielded wait, and
            /// returning false ends the run.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                Game game = owner;
                switch (step)
                {
                    default:
                        return false;
                    case 0:
                        step = -1;
                        log = new MarrowLog();
                        log.logPath = logPath;
                        log.game = owner;
                        // purgatory is the index in game.file.maps of the map with id 71, or -1
                        // when none matches, and it is passed to LoadMap unchanged.
                        int purgatory = Array.FindIndex(game.file.maps, (MapData m) => m.id == 71);
                        // These lines put the game into Explore with no pause, sheet or places
                        // overlay and no quest stages before the map loads.
                        game.state = State.Explore;
                        game.SetPaused(paused: false);
                        game.sheetOpen = false;
                        game.placesOpen = false;
                        game.questStage.Clear();
                        game.LoadMap(purgatory, -1, -1);
                        // WaitForSecondsRealtime counts unscaled time, so a paused or slowed
                        // timeScale does not stall the tour.
                        current = new WaitForSecondsRealtime(1f);
                        step = 1;
                        return true;
                    case 1:
                        step = -1;
                        game.tourHideHud = false;
                        marrowCell = -1;
                        // marrowCell ends as the key of the last entry enumerated, which follows the
                        // dictionary's enumeration order. It stays -1 when questFolk is empty, and
                        // the run then logs and stops.
                        using (Dictionary<int, string>.Enumerator enumerator = game.questFolk.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                marrowCell = enumerator.Current.Key;
                            }
                        }
                        if (marrowCell < 0)
                        {
                            log.Write("marrow: not placed");
                            return false;
                        }
                        game.Pose(9, 14, 3);
                        current = new WaitForSecondsRealtime(0.6f);
                        step = 2;
                        return true;
                    case 2:
                        step = -1;
                        // marrowCell is a row-major cell index. With map width 40, cell 125 is
                        // x 125 % 40 = 5, y 125 / 40 = 3.
                        log.Write("marrow: stands at " + marrowCell % game.map.width + "," + marrowCell / game.map.width + ", party at " + game.gx + "," + game.gy);
                        // The places overlay stays open only for the screenshot taken at step 3
                        // and is closed at step 4.
                        game.placesOpen = true;
                        current = new WaitForSecondsRealtime(0.4f);
                        step = 3;
                        return true;
                    case 3:
                        step = -1;
                        // The screenshot object becomes current, so the caller resumes this run at
                        // step 4 after it.
                        current = game.ShotTo("E:/Unity/DragonWars/Tour/marrow_places.png");
                        step = 4;
                        return true;
                    case 4:
                        step = -1;
                        game.placesOpen = false;
                        // The walk target is built from marrowCell with the same row-major split
                        // that step 2 logs, and Walk then polls until the walk ends.
                        game.WalkTo(new Place
                        {
                            x = marrowCell % game.map.width,
                            y = marrowCell / game.map.width,
                            kind = 4,
                            sub = QuestPlaceSub,
                            label = QuestFolkName("marrow")
                        }, false);
                        // ambushes counts those cleared on the way and waited counts polled seconds.
                        // Both restart before the walk.
                        ambushes = 0;
                        waited = 0f;
                        // Walk sets step and current itself, so its result is returned as this
                        // step's result.
                        return Walk(game);
                    case 5:
                        step = -1;
                        // Setting every foe's hp to 0 and calling Victory ends an ambush at once,
                        // and the run then counts it and polls again through step 6.
                        foreach (Monster foe in game.foes)
                        {
                            foe.hp = 0;
                        }
                        game.Victory();
                        ambushes++;
                        current = new WaitForSecondsRealtime(0.1f);
                        step = 6;
                        return true;
                    case 6:
                        step = -1;
                        // Each poll adds 0.1 to match its 0.1 s wait, so the 40 limit in Walk is
                        // about 400 polls. An ambush adds only this 0.1 and not its 0.5 s wait, so
                        // waited can fall behind real time.
                        waited += 0.1f;
                        return Walk(game);
                    case 7:
                        step = -1;
                        return Offer(game);
                    case 8:
                        step = -1;
                        // With no quest dialogue open the run ends here, without the tavern part.
                        if (game.questDlg == null)
                        {
                            return false;
                        }
                        // The first option is chosen, and waited restarts so FightWait gets its
                        // own 6-second budget.
                        game.PickQuest(0);
                        waited = 0f;
                        return FightWait(game);
                    case 9:
                        step = -1;
                        waited += 0.1f;
                        return FightWait(game);
                    case 10:
                        step = -1;
                        current = game.ShotTo("E:/Unity/DragonWars/Tour/marrow_fight.png");
                        step = 11;
                        return true;
                    case 11:
                        step = -1;
                        // Ends the quest fight the same way step 5 ends an ambush.
                        foreach (Monster foe in game.foes)
                        {
                            foe.hp = 0;
                        }
                        game.Victory();
                        current = new WaitForSecondsRealtime(0.5f);
                        step = 12;
                        return true;
                    case 12:
                        step = -1;
                        log.Write("marrow: after the fight state " + game.state + " stage " + game.QuestStage("low"));
                        game.questLastCell = -1;
                        current = new WaitForSecondsRealtime(0.5f);
                        step = 13;
                        return true;
                    case 13:
                        step = -1;
                        // labels[0] is read only when the dialogue exists, and otherwise an empty
                        // string is appended.
                        log.Write("marrow: dialogue open " + (game.questDlg != null) + ((game.questDlg != null) ? (" '" + game.questDlg.labels[0] + "'") : ""));
                        current = game.ShotTo("E:/Unity/DragonWars/Tour/marrow_reward.png");
                        step = 14;
                        return true;
                    case 14:
                        step = -1;
                        // The reward dialogue may be absent, and its first option is picked only
                        // when it is open.
                        if (game.questDlg != null)
                        {
                            game.PickQuest(0);
                        }
                        current = new WaitForSecondsRealtime(0.5f);
                        step = 15;
                        return true;
                    case 15:
                        step = -1;
                        foreach (Hero hero in game.party)
                        {
                            // One line per hero gives low magic level, power against its maximum,
                            // and the number of items carried.
                            log.Write(string.Concat("marrow: ", hero.name, " low magic ", hero.SkillLv(Skill.LowMagic), " power ", hero.power, "/", hero.maxPower, " items ", hero.items.Count));
                        }
                        log.Write("marrow: stage " + game.QuestStage("low"));
                        // tavern is the first place with kind 2 and sub 2. When none exists the
                        // run returns false here, without EndScript.
                        tavern = game.places.Find((Place q) => q.kind == 2 && q.sub == 2);
                        if (tavern == null)
                        {
                            return false;
                        }
                        tavernRun = new MarrowTavernRun();
                        tavernRun.log = log;
                        // The party is posed at the tavern, and after 0.3 s step 16 syncs the same
                        // position and facing to the vm before the script starts.
                        game.Pose(tavern.x, tavern.y, 0);
                        current = new WaitForSecondsRealtime(0.3f);
                        step = 16;
                        return true;
                    case 16:
                        step = -1;
                        game.SyncToVm(tavern.x, tavern.y, 0);
                        // The slot is one above the tavern's ev. With ev 4, RunSlot runs slot 5.
                        tavernRun.tslot = tavern.ev + 1;
                        game.scriptPlace = tavern;
                        // RunSlot is passed as a delegate, so the slot runs under StartScript
                        // while this run keeps polling scriptHost.
                        game.StartScript(tavernRun.RunSlot);
                        // volunteersSent records that the volunteers choice was sent. prompts counts the
                        // prompts answered.
                        volunteersSent = false;
                        prompts = 0;
                        return ScriptRound(game);
                    case 17:
                        step = -1;
                        waited += 0.1f;
                        return ScriptWait(game);
                    case 18:
                        step = -1;
                        // Newlines become "|" so the whole script screen fits on one log line.
                        tavernRun.log.Write("volunteers: [" + snapshot.Replace("\n", "|") + "]");
                        current = game.ShotTo("E:/Unity/DragonWars/Tour/marrow_volunteers.png");
                        step = 19;
                        return true;
                    case 19:
                        step = -1;
                        // After the volunteers screenshot the script is aborted and the run ends.
                        return EndScript(game);
                    case 20:
                        step = -1;
                        // The old snapshot is dropped and one more answered prompt is counted
                        // before ScriptRound checks the cap.
                        snapshot = null;
                        prompts++;
                        return ScriptRound(game);
                }
            }

            /// <summary>
            /// Polls every 0.1 s until waited reaches 40 or a quest dialogue opens. During combat
            /// with foes it goes to step 5 after 0.5 s. Once polling stops, it either poses the
            /// party on Marrow's cell and offers after 0.8 s at step 7, or offers at once when the
            /// dialogue is already open.
            /// </summary>
            private bool Walk(Game game)
            {
                if (waited < 40f && game.questDlg == null)
                {
                    if (game.state == State.Combat && game.foes.Count > 0)
                    {
                        current = new WaitForSecondsRealtime(0.5f);
                        step = 5;
                        return true;
                    }
                    current = new WaitForSecondsRealtime(0.1f);
                    step = 6;
                    return true;
                }
                // Both lines are written once, when polling stops, and they record whether the
                // walk reached the dialogue and how many walk steps remain.
                log.Write("marrow: ambushes on the way " + ambushes);
                log.Write("marrow: walked from the list, dialogue open " + (game.questDlg != null) + " at " + game.gx + "," + game.gy + " steps left " + game.walkDirs.Count);
                if (game.questDlg == null)
                {
                    // Moves the party straight onto Marrow's cell, so the offer can still be tried
                    // when the walk fell short.
                    game.Pose(marrowCell % game.map.width, marrowCell / game.map.width, 0);
                    current = new WaitForSecondsRealtime(0.8f);
                    step = 7;
                    return true;
                }
                return Offer(game);
            }

            /// <summary>
            /// Logs where the party stands and the quest stage, then yields a screenshot. Step 8
            /// decides whether a dialogue is there to answer.
            /// </summary>
            private bool Offer(Game game)
            {
                log.Write("marrow: dialogue open " + (game.questDlg != null) + " at " + game.gx + "," + game.gy + " stage " + game.QuestStage("low"));
                current = game.ShotTo("E:/Unity/DragonWars/Tour/marrow_offer.png");
                step = 8;
                return true;
            }

            /// <summary>
            /// Waits up to 6 polled seconds for combat to begin. Either way it logs the state and
            /// first foe, and the screenshot at step 10 follows after 1 s, so steps 10 and 11 run
            /// even when no fight began.
            /// </summary>
            private bool FightWait(Game game)
            {
                if (waited < 6f && game.state != State.Combat)
                {
                    current = new WaitForSecondsRealtime(0.1f);
                    step = 9;
                    return true;
                }
                // The first foe's type name is read only when foes is not empty, and "-" is logged
                // otherwise.
                log.Write("marrow: state " + game.state + " foes " + game.foes.Count + " first " + ((game.foes.Count > 0) ? game.foes[0].type.name : "-") + " stage " + game.QuestStage("low"));
                current = new WaitForSecondsRealtime(1f);
                step = 10;
                return true;
            }

            /// <summary>
            /// Allows at most 14 answered prompts. With prompts 0 through 13 it waits for the next
            /// prompt, and at 14 it aborts the script and ends the run.
            /// </summary>
            private bool ScriptRound(Game game)
            {
                if (prompts < 14)
                {
                    // waited restarts every round, so each prompt gets its own 4-second wait.
                    waited = 0f;
                    return ScriptWait(game);
                }
                return EndScript(game);
            }

            private bool ScriptWait(Game game)
            {
                // This reduces to: still in Script state with no prompt pending, or no scriptHost at all.
                // It waits up to 4 seconds for a prompt.
                if (waited < 4f && ((game.state != State.Script || game.scriptHost == null || game.scriptHost.Pending == 0) && game.state == State.Script))
                {
                    current = new WaitForSecondsRealtime(0.1f);
                    step = 17;
                    return true;
                }
                // If the script has left Script state or has no prompt pending after the wait, the
                // script is aborted and the run ends.
                if (game.state != State.Script || game.scriptHost == null || game.scriptHost.Pending == 0)
                {
                    return EndScript(game);
                }
                snapshot = game.scriptHost.Snapshot();
                // Once the volunteers choice has been sent, the next prompt with Pending 3 is
                // taken as the volunteers screen: it is logged and shot at step 18, then the
                // script ends at step 19.
                if (volunteersSent && game.scriptHost.Pending == 3)
                {
                    current = new WaitForSecondsRealtime(0.4f);
                    step = 18;
                    return true;
                }
                // The Pending value picks the answer field. A 3 is answered with a key, chosen by
                // whether the snapshot offers the volunteers choice, a 2 gets YesAnswer false, and
                // any other value gets the last key.
                if (game.scriptHost.Pending == 3 && snapshot.Contains("Ask for volunteers"))
                {
                    game.scriptHost.KeyAnswer = 193;
                    volunteersSent = true;
                }
                else if (game.scriptHost.Pending == 3)
                {
                    game.scriptHost.KeyAnswer = 155;
                }
                else if (game.scriptHost.Pending == 2)
                {
                    game.scriptHost.YesAnswer = false;
                }
                else
                {
                    game.scriptHost.KeyAnswer = 141;
                }
                // Release comes after the answer fields are set, and the next round runs at step
                // 20 after 0.5 s.
                game.scriptHost.Release();
                current = new WaitForSecondsRealtime(0.5f);
                step = 20;
                return true;
            }

            /// <summary>
            /// Aborts the tavern script, clears the roster hub and roster mode, drops the tavern
            /// slot, and returns false so the caller stops the run.
            /// </summary>
            private bool EndScript(Game game)
            {
                game.AbortScript();
                game.rosterHub = false;
                game.rosterMode = RosterMode.None;
                tavernRun = null;
                return false;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IEnumerator.Reset()
            {
                // The state machine cannot restart, so Reset throws.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// What the Marrow tour shares with its log lines: the log file and the game. Write writes
        /// one line to the log.
        /// </summary>
        private sealed class MarrowLog
        {
            public string logPath;
            public Game game;

            /// <summary>
            /// Each call appends exactly one line to the file at logPath through AppendLog.
            /// </summary>
            internal void Write(string line)
            {
                AppendLog(logPath, line);
            }
        }

        /// <summary>
        /// What the Marrow tour hands the script thread: the tavern's slot, run by RunSlot as
        /// TavernAllTour runs each tavern's.
        /// </summary>
        private sealed class MarrowTavernRun
        {
            public MarrowLog log;
            public int tslot;

            internal void RunSlot()
            {
                // The game is reached through log, so log must be set before the script thread
                // calls RunSlot, and tslot picks the vm slot to run.
                log.game.vm.RunSlot(tslot);
            }
        }
    }
}
