using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private sealed partial class mx : IEnumerator<object>, IEnumerator, IDisposable
        {
            // cja is the step to resume at and cjb the wait it yielded; cjc is the game.
            private int cja;
            private object cjb;
            public Game cjc;
            // The log line writer and, once the tavern is found, the tavern script's slot.
            private dr cjd;
            private du cje;
            // Marrow's cell as y * width + x, and the ambushes cleared on the way to him.
            private int cjf;
            private int cjg;
            // The tavern, the seconds counted by the polls, whether the volunteers choice was
            // sent, the prompts answered, and the script text last read.
            private Place cjh;
            private float cji;
            private bool cjj;
            private int cjk;
            private string cjl;
            public string logPath;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public mx(int initialState)
            {
                cja = initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Each case is one step. cja holds the step to resume at and is set to -1 on entry, so
            /// an unknown step or a thrown step ends the walkthrough. cjb is the yielded wait, and
            /// returning false ends the run.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                int a = cja;
                Game b = cjc;
                switch (a)
                {
                    default:
                        return false;
                    case 0:
                        cja = -1;
                        cjd = new dr();
                        cjd.logPath = logPath;
                        cjd.bat = cjc;
                        int num = Array.FindIndex(b.file.maps, (MapData m) => m.id == 71);
                        b.state = State.Explore;
                        b.SetPaused(paused: false);
                        b.sheetOpen = false;
                        b.placesOpen = false;
                        b.questStage.Clear();
                        b.LoadMap(num, -1, -1);
                        // Realtime waits keep running while the game is paused or timeScale is
                        // zero. This one gives the map a second to load.
                        cjb = new WaitForSecondsRealtime(1f);
                        cja = 1;
                        return true;
                    case 1:
                        cja = -1;
                        b.tourHideHud = false;
                        cjf = -1;
                        // cjf ends as the key of the last entry enumerated, which follows the
                        // dictionary's enumeration order. It stays -1 when questFolk is empty, and
                        // the run then logs and stops.
                        using (Dictionary<int, string>.Enumerator enumerator = b.questFolk.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                cjf = enumerator.Current.Key;
                            }
                        }
                        if (cjf < 0)
                        {
                            cjd.bau("marrow: not placed");
                            return false;
                        }
                        b.Pose(9, 14, 3);
                        cjb = new WaitForSecondsRealtime(0.6f);
                        cja = 2;
                        return true;
                    case 2:
                        cja = -1;
                        // cjf is a row-major cell index. With map width 40, cell 125 is x 125 % 40
                        // = 5, y 125 / 40 = 3.
                        cjd.bau("marrow: stands at " + cjf % b.map.width + "," + cjf / b.map.width + ", party at " + b.gx + "," + b.gy);
                        // The places list is opened only for the next screenshot and closed again
                        // before walking.
                        b.placesOpen = true;
                        cjb = new WaitForSecondsRealtime(0.4f);
                        cja = 3;
                        return true;
                    case 3:
                        cja = -1;
                        cjb = b.ShotTo("E:/Unity/DragonWars/Tour/marrow_places.png");
                        cja = 4;
                        return true;
                    case 4:
                        cja = -1;
                        b.placesOpen = false;
                        b.WalkTo(new Place
                        {
                            x = cjf % b.map.width,
                            y = cjf / b.map.width,
                            kind = 4,
                            sub = QuestPlaceSub,
                            label = QuestFolkName("marrow")
                        }, false);
                        // cjg counts ambushes cleared on the way and cji counts polled seconds.
                        // Both restart before the walk.
                        cjg = 0;
                        cji = 0f;
                        return Walk(b);
                    case 5:
                        cja = -1;
                        // Zeroing every foe's hp before Victory ends the ambush without playing it
                        // out.
                        foreach (Monster item2 in b.foes)
                        {
                            item2.hp = 0;
                        }
                        b.Victory();
                        cjg++;
                        cjb = new WaitForSecondsRealtime(0.1f);
                        cja = 6;
                        return true;
                    case 6:
                        cja = -1;
                        // Adds 0.1 to match the 0.1 second wait. The 0.5 second wait after an
                        // ambush is not counted toward Walk's 40 second limit.
                        cji += 0.1f;
                        return Walk(b);
                    case 7:
                        cja = -1;
                        return Offer(b);
                    case 8:
                        cja = -1;
                        // If posing on the quest giver's cell still opened no dialogue, the run
                        // stops here.
                        if (b.questDlg == null)
                        {
                            return false;
                        }
                        b.PickQuest(0);
                        cji = 0f;
                        // FightWait polls for combat for up to 6 counted seconds after the quest
                        // is accepted.
                        return FightWait(b);
                    case 9:
                        cja = -1;
                        cji += 0.1f;
                        return FightWait(b);
                    case 10:
                        cja = -1;
                        cjb = b.ShotTo("E:/Unity/DragonWars/Tour/marrow_fight.png");
                        cja = 11;
                        return true;
                    case 11:
                        cja = -1;
                        foreach (Monster item in b.foes)
                        {
                            item.hp = 0;
                        }
                        b.Victory();
                        cjb = new WaitForSecondsRealtime(0.5f);
                        cja = 12;
                        return true;
                    case 12:
                        cja = -1;
                        cjd.bau("marrow: after the fight state " + b.state + " stage " + b.QuestStage("low"));
                        b.questLastCell = -1;
                        cjb = new WaitForSecondsRealtime(0.5f);
                        cja = 13;
                        return true;
                    case 13:
                        cja = -1;
                        cjd.bau("marrow: dialogue open " + (b.questDlg != null) + ((b.questDlg != null) ? (" '" + b.questDlg.labels[0] + "'") : ""));
                        cjb = b.ShotTo("E:/Unity/DragonWars/Tour/marrow_reward.png");
                        cja = 14;
                        return true;
                    case 14:
                        cja = -1;
                        // The reward dialogue may not be open, so the first option is picked only
                        // when it is.
                        if (b.questDlg != null)
                        {
                            b.PickQuest(0);
                        }
                        cjb = new WaitForSecondsRealtime(0.5f);
                        cja = 15;
                        return true;
                    case 15:
                        cja = -1;
                        foreach (Hero hero in b.party)
                        {
                            cjd.bau(string.Concat("marrow: ", hero.name, " low magic ", hero.SkillLv(Skill.LowMagic), " power ", hero.power, "/", hero.maxPower, " items ", hero.items.Count));
                        }
                        cjd.bau("marrow: stage " + b.QuestStage("low"));
                        cjh = b.places.Find((Place q) => q.kind == 2 && q.sub == 2);
                        // Without a place of kind 2 and sub 2 the run ends before any script is
                        // started.
                        if (cjh == null)
                        {
                            return false;
                        }
                        cje = new du();
                        cje.bav = cjd;
                        b.Pose(cjh.x, cjh.y, 0);
                        cjb = new WaitForSecondsRealtime(0.3f);
                        cja = 16;
                        return true;
                    case 16:
                        cja = -1;
                        b.SyncToVm(cjh.x, cjh.y, 0);
                        cje.tslot = cjh.ev + 1;
                        b.scriptPlace = cjh;
                        b.StartScript(cje.baw);
                        // cjj records that the volunteers choice was sent. cjk counts prompts
                        // answered.
                        cjj = false;
                        cjk = 0;
                        return ScriptRound(b);
                    case 17:
                        cja = -1;
                        cji += 0.1f;
                        return ScriptWait(b);
                    case 18:
                        cja = -1;
                        // Newlines become '|' so the snapshot stays on one log line.
                        cje.bav.bau("volunteers: [" + cjl.Replace("\n", "|") + "]");
                        cjb = b.ShotTo("E:/Unity/DragonWars/Tour/marrow_volunteers.png");
                        cja = 19;
                        return true;
                    case 19:
                        cja = -1;
                        return EndScript(b);
                    case 20:
                        cja = -1;
                        cjl = null;
                        cjk++;
                        return ScriptRound(b);
                }
            }

            /// <summary>
            /// Polls every 0.1 seconds until a dialogue opens or 40 seconds are counted. Combat
            /// with foes present is routed to the ambush step first.
            /// </summary>
            private bool Walk(Game b)
            {
                if (cji < 40f && b.questDlg == null)
                {
                    if (b.state == State.Combat && b.foes.Count > 0)
                    {
                        cjb = new WaitForSecondsRealtime(0.5f);
                        cja = 5;
                        return true;
                    }
                    cjb = new WaitForSecondsRealtime(0.1f);
                    cja = 6;
                    return true;
                }
                cjd.bau("marrow: ambushes on the way " + cjg);
                cjd.bau("marrow: walked from the list, dialogue open " + (b.questDlg != null) + " at " + b.gx + "," + b.gy + " steps left " + b.walkDirs.Count);
                // When the walk timed out without a dialogue, the party is placed on the giver's
                // cell and given 0.8 seconds before the offer is logged.
                if (b.questDlg == null)
                {
                    b.Pose(cjf % b.map.width, cjf / b.map.width, 0);
                    cjb = new WaitForSecondsRealtime(0.8f);
                    cja = 7;
                    return true;
                }
                return Offer(b);
            }

            private bool Offer(Game b)
            {
                cjd.bau("marrow: dialogue open " + (b.questDlg != null) + " at " + b.gx + "," + b.gy + " stage " + b.QuestStage("low"));
                cjb = b.ShotTo("E:/Unity/DragonWars/Tour/marrow_offer.png");
                cja = 8;
                return true;
            }

            private bool FightWait(Game b)
            {
                // Moves on once combat starts or after 6 seconds without it. The log and
                // screenshot come either way.
                if (cji < 6f && b.state != State.Combat)
                {
                    cjb = new WaitForSecondsRealtime(0.1f);
                    cja = 9;
                    return true;
                }
                cjd.bau("marrow: state " + b.state + " foes " + b.foes.Count + " first " + ((b.foes.Count > 0) ? b.foes[0].type.name : "-") + " stage " + b.QuestStage("low"));
                cjb = new WaitForSecondsRealtime(1f);
                cja = 10;
                return true;
            }

            private bool ScriptRound(Game b)
            {
                // At most 14 prompts are answered. After that the script is aborted.
                if (cjk < 14)
                {
                    cji = 0f;
                    return ScriptWait(b);
                }
                return EndScript(b);
            }

            private bool ScriptWait(Game b)
            {
                // This reduces to: still in Script state with no prompt pending, or no sh at all.
                // It waits up to 4 seconds for a prompt.
                if (cji < 4f && ((b.state != State.Script || b.sh == null || b.sh.Pending == 0) && b.state == State.Script))
                {
                    cjb = new WaitForSecondsRealtime(0.1f);
                    cja = 17;
                    return true;
                }
                // Leaving Script state, or still having no prompt after the wait, ends the run.
                if (b.state != State.Script || b.sh == null || b.sh.Pending == 0)
                {
                    return EndScript(b);
                }
                cjl = b.sh.Snapshot();
                // Once the volunteers choice has been sent, the next Pending 3 prompt is logged
                // and captured, and the script is then ended rather than answered.
                if (cjj && b.sh.Pending == 3)
                {
                    cjb = new WaitForSecondsRealtime(0.4f);
                    cja = 18;
                    return true;
                }
                // Prompts are told apart by Pending and, for 3, by the snapshot text. Pending 2 is
                // always answered no.
                if (b.sh.Pending == 3 && cjl.Contains("Ask for volunteers"))
                {
                    b.sh.KeyAnswer = 193;
                    cjj = true;
                }
                else if (b.sh.Pending == 3)
                {
                    b.sh.KeyAnswer = 155;
                }
                else if (b.sh.Pending == 2)
                {
                    b.sh.YesAnswer = false;
                }
                else
                {
                    b.sh.KeyAnswer = 141;
                }
                // The answer is set before Release so the script resumes with it.
                b.sh.Release();
                cjb = new WaitForSecondsRealtime(0.5f);
                cja = 20;
                return true;
            }

            private bool EndScript(Game b)
            {
                // This always returns false, so whichever step reaches it ends the walkthrough. It
                // also clears the roster flags the script may have left set.
                b.AbortScript();
                b.rosterHub = false;
                b.rosterMode = RosterMode.None;
                cje = null;
                return false;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return cjb;
                }
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IEnumerator.Reset()
            {
                // A run cannot be restarted. A new instance is needed.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return cjb;
                }
            }
        }

        /// <summary>
        /// What the Marrow tour shares with its log lines: the log file and the game. bau writes
        /// one line to the log.
        /// </summary>
        private sealed class dr
        {
            public string logPath;
            public Game bat;

            internal void bau(string line)
            {
                AppendLog(logPath, line);
            }
        }

        /// <summary>
        /// What the Marrow tour hands the script thread: the tavern's slot, run by baw as
        /// TavernAllTour runs each tavern's.
        /// </summary>
        private sealed class du
        {
            public dr bav;
            public int tslot;

            internal void baw()
            {
                bav.bat.vm.RunSlot(tslot);
            }
        }
    }
}
