/*
 * Runs the engine in vm when the player steps onto a cell, and feeds its results back into the
 * game. SyncToVm writes the party and position into engine registers and memory. StartScript runs
 * the engine's work on a background thread. While it runs, ScriptTick and ScriptKeys pass each
 * frame's answers through scriptHost. When it ends, FinishScript reads the party, gold and
 * position back and changes the field or cell if the engine moved the party. AfterScript then
 * drops places that no longer speak and settles any pending field spell. Register 0 holds the
 * flipped row (height-1-y), register 1 the column, register 2 the field (map.id minus 70),
 * register 3 the facing and register 31 the party size.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Adds starting spells to a newly joined hero for each magic skill above level zero, so
        /// one hero can gain several groups: LowMagic plus SunMagic gives MageFire, LesserHeal and
        /// SunLight.
        /// </summary>
        static void GiveSkillSpells(Hero h)
        {
            if (h.SkillLv(Skill.LowMagic) > 0) { h.spells.Add(Spells.MageFire); h.spells.Add(Spells.LesserHeal); }
            if (h.SkillLv(Skill.SunMagic) > 0) { h.spells.Add(Spells.SunLight); }
            if (h.SkillLv(Skill.HighMagic) > 0) { h.spells.Add(Spells.ElvarsFire); }
            if (h.SkillLv(Skill.DruidMagic) > 0) { h.spells.Add(Spells.GreaterHealing); }
        }

        /// <summary>
        /// Must run before the engine works on a step. Rows are flipped, so on a map 32 high, y=5
        /// becomes R[0]=26. facing&amp;3 keeps the facing in 0..3.
        /// </summary>
        void SyncToVm(int x, int y, int facing)
        {
            vm.R[0] = (byte)(map.height - 1 - y);                   // far coordinate (row)
            vm.R[1] = (byte)x;                                      // near coordinate (column)
            vm.R[3] = (byte)(facing & 3);
            vm.R[31] = (byte)party.Length;
            // The field number is map.id minus 70, so map 74 is field 4. The engine map is
            // reloaded only when R[87] holds a different field.
            int curMap = map.id - 70;
            if (vm.R[87] != curMap) vm.LoadMap(curMap);
            vm.R[2] = (byte)curMap;
            // Cleared first so carriedBefore holds only the items of the party as it stands right
            // now.
            carriedBefore.Clear();
            for (int i = 0; i < party.Length; i++)
            {
                WriteMember(i, party[i]);
                foreach (var it in party[i].items) carriedBefore.Add(it);
            }
            // Runs last, after the members are written, so the edit lands in the event bytes of
            // the field just loaded.
            FixDragonsEyeLoot();
        }

        /// <summary>
        /// Only on map 74, and only when R[86] points at memory. Finds the first byte 7 that is
        /// followed by a count above 1 and then 255, and preceded by 4,1 or by 5,0 or 83,0. It sets
        /// that count to 1 and stops. Starting at 2 and requiring i+2 &lt; Length keeps all five
        /// reads inside the array.
        /// </summary>
        void FixDragonsEyeLoot()
        {
            if (map.id != 74) return;
            byte[] ev = vm.Mem(vm.R[86]);
            if (ev == null) return;
            for (int i = 2; i + 2 < ev.Length; i++)
                if (((ev[i - 2] == 4 && ev[i - 1] == 1) || (ev[i - 1] == 0 && (ev[i - 2] == 5 || ev[i - 2] == 83))) &&
                    ev[i] == 7 && ev[i + 1] > 1 && ev[i + 2] == 255) { ev[i + 1] = 1; return; }
        }

        /// <summary>
        /// Rebuilds the party from engine party memory after a script. Each engine slot is matched
        /// by name to an existing hero, and a slot with no match becomes a new companion. Heroes
        /// left unmatched are handled after the loop.
        /// </summary>
        void SyncFromVm()
        {
            // The size comes from R[31] but never drops below min(4, party size) or above 7. With
            // 3 heroes and R[31]=0, n is 3; with 6 heroes and R[31]=9, n is 7.
            int n = Mathf.Clamp(vm.R[31], Mathf.Min(4, party.Length), 7);
            var now = new List<Hero>();
            var old = new List<Hero>(party);
            var newcomers = new List<Hero>();
            for (int i = 0; i < n; i++)
            {
                string nm = MemberName(vm.PartyMem, i*MemberSize);
                // A matched hero is taken out of old at once, so two slots with the same name bind
                // to two different heroes instead of one.
                Hero h = old.Find(p => p.name == nm);
                bool fresh = h == null;
                if (fresh)
                    h = new Hero { name = nm.Length > 0 ? nm : "Companion", companion = true,
                                   color = CompanionColors[Mathf.Max(0, i - 4) % CompanionColors.Length] };
                else old.Remove(h);
                // ReadMember returning true queues the hero for a level message, which is said
                // only after the new party is in place.
                if (ReadMember(i, h, fresh)) newcomers.Add(h);
                if (fresh) { GiveSkillSpells(h); Say(h.name+" joins the party!"); Sfx.Play("levelup", 0.7f, 1f); }
                now.Add(h);
            }
            // Leftover companions are dropped with a message. Leftover non-companions are appended
            // after the engine's slots, and only the first 7 are kept.
            foreach (var o in old) if (o.companion) Say(o.name+" leaves the party.");
            foreach (var o in old) if (!o.companion) now.Add(o);
            if (now.Count > 7) now.RemoveRange(7, now.Count - 7);
            party = now.ToArray();
            // Keeps the character sheet's selected index inside the rebuilt party.
            sheetHero = Mathf.Clamp(sheetHero, 0, party.Length - 1);
            foreach (var h in newcomers) Say(h.name+" reaches level "+h.level+"! (+2 points: press C)");
            long g = 0;
            // Sums gold only over slots that exist in engine memory (i < n), so appended heroes
            // add nothing. The sum is a long, so it cannot overflow before the cap at
            // int.MaxValue.
            for (int i = 0; i < party.Length && i < n; i++) g += GetU32(vm.PartyMem, i*MemberSize + GoldOff);
            gold = (int)Math.Min(g, int.MaxValue);
            }

        /// <summary>
        /// Entry point for a step onto cell x,y in direction d. It returns at once when scripts are
        /// off or one is already running.
        /// </summary>
        void RunStepScript(int x, int y, int d)
        {
            if (!ScriptsOn || ScriptRunning) return;
            // With the main gate open, cells whose second map byte is 5, 2 or 7 run no script.
            if (MainGateOpen && x >= 0 && y >= 0 && x < map.width && y < map.height)
            {
                int m0 = map.Byte2(x, y);
                if (m0 == 5 || m0 == 2 || m0 == 7) return;
            }
            // A ferry step and ClamReask are dealt with before the engine is touched; a handled
            // ferry step ends the work here.
            if (FerryStep(x, y, d)) return;
            ClamReask(x, y);
            scriptStepDir = d;
            // SyncToVm is given 0,0 for the other registers, and its position registers are then
            // overwritten with the stepped cell, using the same row flip.
            SyncToVm(0, 0, d);
            vm.R[0] = (byte)(map.height - 1 - y);
            vm.R[1] = (byte)x;
            scriptPlace = null;
            if (x >= 0 && y >= 0 && x < map.width && y < map.height)
                placeAt.TryGetValue(y * map.width + x, out scriptPlace);
            // Saved so AfterScript can tell whether the visited place's event was already the one
            // in R[62] before this step.
            scriptArmedBefore = vm.R[62];
            // A tavern plays its film first. The step script starts only in the callback, which
            // sets scriptPlace again so the script sees the tavern place when it finally runs.
            if (TavernDue(scriptPlace))
            {
                var tp = scriptPlace;
                string vid = "film_tavern_"+map.id+"_"+tp.x+"_"+tp.y;
                bool first = beatsSeen.Add(vid);   // true the first time this place shows the film
                StartCoroutine(TavernEnter(tp, first,
                    TavernVolunteers(tp), () => {
                        scriptPlace = tp;
                        StartScript(() => vm.StepOnCell());
                    }, false));
                return;
            }
            // The first due scene wins, and the engine still runs afterwards. A queen revisit is
            // the exception: it sets its flag and returns without a step script. The ridge is
            // checked only when no other scene is due.
            if (HallCouncilDue(x,y)) HallBegin(true, 0);
            else if (TunnelDue(x,y)) HallBegin(true, 1);
            else if (NergalDue(x,y)) HallBegin(true, 4);
            else if (QueenDue(x,y)) HallBegin(true, 5);
            else { if (QueenRevisitDue(x,y)) { queenRevisit = true; HallBegin(true, 5); return; }
                   if (RidgeDue(x,y)) HallBegin(true, 3); }
            // A kind-5 place labelled Treasure or Chest runs ChestSession instead of the plain
            // step. sub 9 marks it as already spent.
            if (scriptPlace != null && scriptPlace.kind == 5 &&
                (scriptPlace.label == "Treasure" || scriptPlace.label == "Chest"))
            {
                bool spent = scriptPlace.sub == 9;
                // Copies into locals so the lambda sees this step's values even if scriptPlace
                // changes before the thread runs.
                int cx0 = x, cy0 = y, cev = scriptPlace.ev;
                // A spent chest whose event would still speak from any side (-1) is turned back
                // into an unspent Treasure.
                if (spent && cev != 0 && WouldSpeak(LiveState(), cev, x, y, -1))
                { scriptPlace.sub = 0; scriptPlace.label = "Treasure"; spent = false; }
                StartScript(() => ChestSession(cx0, cy0, spent, cev));
                return;
            }
            StartScript(() => vm.StepOnCell());
        }

        /// <summary>Run the script work on a worker thread. A short script
        /// that ends at once with a single line is shown as a floating line;
        /// otherwise the script window takes over.</summary>
        void StartScript(Action work)
        {
            // Resets shared host state before the thread starts, because ScriptTick reads
            // Finished, Pending and the text as soon as state becomes Script.
            scriptHost.Reset();
            scriptFinishing = false;
            typedLine = "";
            // An OperationCanceledException, as raised through scriptHost.Abort, ends the work
            // quietly. Any other exception is kept in Error. Finished is set in every case so the
            // main thread sees the end.
            scriptThread = new System.Threading.Thread(() => {
                try { work(); }
                catch (OperationCanceledException) { }
                catch (Exception e) { scriptHost.Error = e; }
                finally { scriptHost.Finished = true; }
            }) { IsBackground = true, Name = "DragonWarsScript" };
            scriptThread.Start();
            // Waits up to 25 ms. A script that ends within that time can be handled without
            // opening the window.
            if (scriptThread.Join(25))
            {
                // Unseen text with no error goes either to a floating line or to a window that
                // waits for a key. With nothing unseen, or with an error, the script is finished
                // at once.
                if (scriptHost.Unseen && scriptHost.Error == null)
                {
                    string one = scriptHost.Snapshot().Replace("\r", "").Trim();
                    // Only untitled, single-line text of 1 to 48 characters floats. It is finished
                    // right away, so state never becomes Script.
                    if (one.Length > 0 && one.Length <= 48 && one.IndexOf('\n') < 0 && scriptHost.Title.Length == 0)
                    {
                        Float(one, new Vector2(640, 250), new Color(0.75f, 0.9f, 1f), false, 1.3f);
                        flashCount++;
                        if (!OnHole) Sfx.Play("whoosh", 0.35f, 0.7f);
                        FinishScript();
                        return;
                    }
                    // scriptFinishing tells ScriptTick not to finish on its own; the next key or
                    // click in ScriptKeys calls FinishScript.
                    state = State.Script;
                    scriptFinishing = true;
                }
                else FinishScript();
                return;
            }
            // The thread is still working, so ScriptTick and ScriptKeys drive it from here on.
            state = State.Script;
        }

        /// <summary>Each party member's gold and carried item names, keyed by
        /// member name.</summary>
        Dictionary<string, KeyValuePair<long, List<string>>> TakeShopSnap()
        {
            var snap = new Dictionary<string, KeyValuePair<long, List<string>>>();
            // The member count comes from R[31], held within 1..7.
            int n = Mathf.Clamp((int)vm.R[31], 1, 7);
            for (int m = 0; m < n; m++)
            {
                var itemNames = new List<string>();
                for (int q = 0; q < ItemSlots; q++)
                {
                    // For member 1 and slot 2, the record starts at MemberSize + ItemOff +
                    // 2*ItemSize. A slot counts only when byte 11 of its record is nonzero.
                    int o = m*MemberSize + ItemOff + q*ItemSize;
                    if (vm.PartyMem[o+11] != 0)
                    {
                        var r = new byte[ItemSize];
                        Array.Copy(vm.PartyMem, o, r, 0, ItemSize);
                        itemNames.Add(RecordName(r, 0));
                    }
                }
                // Keyed by member name, so a later member with the same name replaces the earlier
                // entry.
                snap[MemberName(vm.PartyMem, m*MemberSize)] = new KeyValuePair<long, List<string>>(GetU32(vm.PartyMem, m*MemberSize + GoldOff), itemNames);
            }
            return snap;
        }

        /// <summary>An item name cut at its '@' suffix and trimmed.</summary>
        static string ShopItemName(string n)
        {
            // Cuts only when '@' comes after the first character: "Sword @" gives "Sword",
            // "@Sword" stays whole before trimming, and null gives "".
            int c = n == null ? -1 : n.IndexOf('@');
            string a = c > 0 ? n.Substring(0, c) : (n ?? "");
            return a.Trim();
        }

        /// <summary>Each time the engine asks something new, compare the
        /// party's gold and items with the last look and report purchases,
        /// sales and items moved to or from a chest.</summary>
        void ShopWatch()
        {
            if (scriptHost == null) return;
            // Compares only while the engine waits and its ask counter has moved, so each new
            // question is checked once.
            if (scriptHost.Pending <= 0) return;
            int a = scriptHost.Asks;
            if (a == shopAsks) return;
            shopAsks = a;
            var snap = TakeShopSnap();
            // The first look after a reset only records a baseline, because shopSnap was cleared
            // in FinishScript.
            if (shopSnap != null)
            {
                foreach (var kv in snap)
                {
                    KeyValuePair<long, List<string>> was;
                    if (!shopSnap.TryGetValue(kv.Key, out was)) continue;   // newly joined; changes were their own
                    long goldDiff = kv.Value.Key - was.Key;
                    // Removing one copy per match gives a difference that counts copies: two
                    // Torches before and three after leaves gained=[Torch].
                    var gained = new List<string>(kv.Value.Value);
                    foreach (string i in was.Value) gained.Remove(i);
                    var gone = new List<string>(was.Value);
                    foreach (string i in kv.Value.Value) gone.Remove(i);
                    string said = null; bool coin = false;
                    // Only gains with gold falling reads as a purchase, and only losses with gold
                    // rising as a sale; the price is the size of the gold change.
                    if (gained.Count > 0 && gone.Count == 0 && goldDiff < 0)
                    { said = kv.Key + " bought the " + ShopItemName(gained[0]) + " for " + (-goldDiff) + " gold."; coin = true; }
                    else if (gone.Count > 0 && gained.Count == 0 && goldDiff > 0)
                    { said = kv.Key + " sold the " + ShopItemName(gone[0]) + " for " + goldDiff + " gold."; coin = true; }
                    else if (goldDiff == 0 && gained.Count > 0 != gone.Count > 0 &&
                             Time.unscaledTime - chestNoticedAt > 1f)
                    {
                        string seenLow = scriptHost.SeenSoFar().ToLowerInvariant();
                        // The wording comes from the text shown so far: mention of a chest or of
                        // loot makes it a move into or out of the chest.
                        bool into = seenLow.Contains("chest") || seenLow.Contains("who will get loot");
                        if (gained.Count > 0)
                            said = kv.Key + (into ? " takes the " : " gets the ") + gained[0].Replace("@", "").Replace("$", "").Trim() + (into ? " out of the chest." : ".");
                        else
                            said = kv.Key + (into ? " puts the " + gone[0].Replace("@", "").Replace("$", "").Trim() + " in the chest." : " gives up the " + gone[0].Replace("@", "").Replace("$", "").Trim() + ".");
                    }
                    if (said != null)
                    {
                        shopSaid = true;   // the script's closing line is skipped, this says the same thing
                        Say(said);
                        floaters.Add(new Floater { text = said, pos = new Vector2(640, Mathf.Clamp(scriptTop - 30, 36, 250)),
                            color = coin ? new Color(1f, 0.88f, 0.4f) : new Color(0.7f, 1f, 0.7f), still = true, age = -2.2f });
                        if (coin) Sfx.Play("coin", 0.8f, 1f); else Sfx.Play("found", 0.5f, 1f);
                    }
                }
            }
            // The new snapshot becomes the baseline for the next question.
            shopSnap = snap;
        }

        /// <summary>Per-frame work while a script runs: the shop watch, fight
        /// requests, one-line texts flashed and answered, and finishing.</summary>
        void ScriptTick()
        {
            // The shop watch runs before the pending request is answered, so it compares the state
            // as it was at this question.
            ShopWatch();
            Glide();
            ApplyCellChanges();
            // Pending 5 asks for a fight. Setting -1 stops a second start on the next frame, and
            // it is the value ScriptFightOver waits for.
            if (scriptHost.Pending == 5)
            {
                scriptHost.Pending = -1;
                StartFightForScript();
                return;
            }
            string one;
            // A one-line text is flashed and answered at once with 0x8D, the code KeyCodeFor gives
            // Return.
            if (scriptHost.Pending == 1 && IsOneLiner(out one))
            {
                // The same text repeated within 0.8 s is answered but not flashed again.
                if (one != lastFlash || Time.unscaledTime - lastFlashAt > 0.8f)
                {
                    Float(one, new Vector2(640, Mathf.Clamp(scriptTop - 34, 40, 250)),
                        new Color(0.75f, 0.9f, 1f), scriptTop < 250, 1.3f);
                    if (!OnHole) Sfx.Play("whoosh", 0.3f, 0.7f);
                    lastFlash = one;
                    lastFlashAt = Time.unscaledTime;
                    flashCount++;
                }
                scriptHost.KeyAnswer = 0x8D;
                scriptHost.Release();
                return;
            }
            if (scriptHost.Finished && !scriptFinishing)
            {
                // A finished script with unseen text keeps the window until a key reaches
                // ScriptKeys; otherwise it is wrapped up here.
                if (scriptHost.Unseen && scriptHost.Error == null) { scriptFinishing = true; return; }
                FinishScript();
            }
        }

        void StartFightForScript()
        {
            // Open hall scenes of kinds 3, 4 and 5 are first handed over to the fight.
            if (hallOn && hallKind == 3) HallHoldEnd();
            if (hallOn && hallKind == 4) NergalForFight();
            if (hallOn && hallKind == 5) QueenForFight();
            // On map 105, groups 2 and 0 show the threat scene the first time, with hall kind 0
            // for group 2 and kind 1 for group 0, and return without combat. Later requests call
            // HallForFight and go on to combat.
            if (map.id == 105 && (scriptFightGroup == 2 || scriptFightGroup == 0))
            {
                if (!hallThreatDone) { hallThreatDone = true; HallBegin(false, scriptFightGroup != 0 ? 0 : 1); StartCoroutine(HallThreat()); return; }
                else HallForFight();
            }
            // On the final map, the first request from group 9 or 6 plays the arena entrance and
            // returns without combat.
            if (map.id == FinalBattleMapId && !arenaEntranceDone && !arenaEntering && (scriptFightGroup == 9 || scriptFightGroup == 6))
            { arenaEntranceDone = arenaEntering = true; EnterArena(); StartCoroutine(PitCinematic()); return; }
            // Later requests from groups 6 to 9 play the rise scene unless arenaRiseSkip is set.
            // The skip is cleared below, so it covers one request only.
            if (map.id == FinalBattleMapId && arenaEntranceDone && !arenaEntering && !arenaRiseSkip && scriptFightGroup >= 6 && scriptFightGroup <= 9)
            { arenaEntering = true; StartCoroutine(NamtarRise()); return; }
            arenaRiseSkip = false;
            string text = scriptHost.LastText != null ? scriptHost.LastText.Trim() : "";
            // A named monster may be chosen from the script's last text; if none matches, no text
            // is passed to StartCombat.
            MonsterType forcedNamed = text.Length > 0 ? Bestiary.ForText(text) : null;
            if (map.id == FinalBattleMapId && (scriptFightGroup == 10 || (scriptFightGroup >= 6 && scriptFightGroup <= 9))) EnterArena();
            state = State.Explore;
            forcedFoes = Bestiary.DragonFight(map.id, scriptFightGroup);
            // Map 99 and group 10 on the final map fight in waves. The first wave starts now, the
            // rest stay in armyWaves, and any named monster is dropped.
            if (map.id == 99 || (map.id == FinalBattleMapId && scriptFightGroup == 10))
            {
                armyWaves = map.id == 99 ? Bestiary.KingshomeWaves() : Bestiary.ArmyWaves(map.id == FinalBattleMapId ? 1.6f : 1f);
                forcedFoes = armyWaves[0];
                armyWaves.RemoveAt(0);
                forcedNamed = null; text = "";
            }
            Debug.Log("[Fight] map "+map.id+" group "+scriptFightGroup+(forcedFoes!=null?" -> dragons":""));
            StartCombat(forcedNamed != null ? text : null, forcedNamed);
        }

        /// <summary>Called when a script's fight ends: true on win.</summary>
        void ScriptFightOver(bool won)
        {
            // Acts only while a script fight is pending (Pending -1, set in ScriptTick). It then
            // hands the result back and wakes the engine thread.
            if (scriptHost == null || scriptHost.Pending != -1) return;
            scriptHost.FightWon = won;
            state = State.Script;
            scriptHost.Release();
        }

        void AbortScript()
        {
            if (scriptHost != null && ScriptRunning) scriptHost.Abort();
            scriptFinishing = false;
        }

        void FinishScript()
        {
            // Read before any map change, so the sound choice below reflects where the script
            // began.
            bool local = OnHole;
            if (arenaOn) { if (NergalKeepCourt()) NergalSettleCourt();
                           else if (QueenKeepHive()) QueenSettleHive();
                           else LeaveArena(); }
            // Clears the shop watch so the next script starts from a new baseline.
            shopSnap = null; shopAsks = -1;
            scriptFinishing = false;
            scriptTop = 250;
            Place visited = scriptPlace;
            scriptPlace = null;
            RosterAfterScript(visited);
            // Waits up to 200 ms for the thread before reading its error and text.
            if (scriptThread != null) scriptThread.Join(200);
            if (scriptHost.Error != null) Debug.LogWarning("Script error: " + scriptHost.Error.Message);
            ApplyCellChanges();
            string s = scriptHost.Snapshot().Replace("\n", " ").Replace("@", "").Replace("$", "").Trim();
            bool shopRan = shopSaid; shopSaid = false;
            // When the shop watch already reported a change, closing text containing " gets " is
            // skipped. Text longer than 220 characters is cut and marked with "...".
            if (s.Length > 0 && (!shopRan || !s.Contains(" gets ")))
            {
                Say(s.Length > 220 ? s.Substring(0, 220)+"..." : s);
            }
            // SyncFromVm runs before the position registers are read, so party changes are settled
            // before any move.
            SyncFromVm();
            int oldField = map.id - 70;
            int newMapNo = vm.R[2];
            int dlY = vm.R[0], dlX = vm.R[1]; int dlFacing = vm.R[3] & 3;
            // On the final map, a jump to field 18 from cell 17,15 under these quest conditions is
            // redirected. The party stays on the current field at column 23, row 26, facing 2.
            // R[0] stores the flipped row, so the same-field code below turns it back into y=26.
            if (map.id == FinalBattleMapId && newMapNo == 18 && gx == 17 && gy == 15 && !namtarSlain && QuestStage("final")==0 && !HasRemains())
            {
                vm.R[2] = (byte)oldField;
                vm.R[0] = (byte)(map.height - 1 - 26);
                vm.R[1] = 23;
                vm.R[3] = 2;
                newMapNo = oldField;
                dlY = vm.R[0]; dlX = vm.R[1]; dlFacing = 2;
                dir = 2; targetYaw = yaw = 180f; cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
                Say("The portal swallows you whole. The stone melts away beneath your feet, and you stand on a sun-blasted battle plain, the horizon an uncomfortable distance away. The air is thick with swampy murk, and before you, a million strong, stands the army Namtar will march on Oceana.");
            }
            // Only field numbers below 40 that differ from the current one move the party. If no
            // map has id 70 plus that number, the move falls through to same-field placement.
            if (newMapNo != oldField && newMapNo < 40)
            {
                int idx = Array.FindIndex(file.maps, m => m.id == 70 + newMapNo);
                if (idx >= 0)
                {
                    MapData next = file.maps[idx];
                    vm.LoadMap(newMapNo);
                    // Flips the row with the new map's height and clamps both coordinates into
                    // that map.
                    LoadMap(idx, Mathf.Clamp(dlX, 0, next.width-1),
                                 Mathf.Clamp(next.height - 1 - dlY, 0, next.height-1));
                    dir = dlFacing;
                    // Facing 0 to 3 becomes a yaw of 0, 90, 180 or 270 degrees.
                    targetYaw = yaw = dlFacing * 90f;
                    cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
                    cam.transform.position = targetPos;
                    if (!local) Sfx.Play("whoosh", 0.4f, 0.6f);
                    if (oldField == 27 && newMapNo == 18) NamtarRemainsFound();
                    state = State.Explore;
                    Autosave();
                    // The voyage film: an answer that was 'Sailing' to an exit.
                    string sLow = s.ToLowerInvariant();
                    string plLow = visited != null && visited.label != null ? visited.label.ToLowerInvariant() : "";
                    // The voyage film plays after the move when the text mentions sailing or a
                    // voyage, or the place label mentions a boat or ship, and films are allowed.
                    if ((sLow.Contains("sail") || sLow.Contains("voyage") || plLow.Contains("boat") || plLow.Contains("ship")) && FilmsAllowed())
                        StartCoroutine(FilmThen(FilmVoyage(PlaceTitle(map.id), plLow.Contains("boat")), () => BannerFor(map.id)));
                    return;
                }
            }
            // Same field: apply where the script left you.
            int nx = Mathf.Clamp(dlX, 0, map.width - 1);
            int ny = Mathf.Clamp(map.height - 1 - dlY, 0, map.height - 1);
            if (nx != gx || ny != gy)
            {
                gx = nx; gy = ny;
                targetPos = EyePos(gx, gy);
                cam.transform.position = targetPos;
                Reveal();
            }
            if (state == State.Script) state = State.Explore;
            AfterScript(visited);
        }

        /// <summary>What happens after the engine lets go: chests put away,
        /// passage hints, silent places dropped, and a pending field spell
        /// paid for or cast.</summary>
        void AfterScript(Place visited)
        {
            // A chest flagged for storing goes quiet only if it is still a listed place.
            if (chestToStore)
            {
                chestToStore = false;
                if (visited != null && visited.kind == 5 && places.Contains(visited)) GoQuiet(visited, false);
            }
            // Passage visits are logged with the count of carried items named "Dead Body" and the
            // event armed before the step.
            if (visited != null && visited.kind == 1)
            {
                int bodies = 0;
                foreach (var h in party)
                    bodies += h.items.FindAll(it => it.name != null && it.name.StartsWith("Dead Body")).Count;
                Debug.Log("[Passage] map "+map.id+" place "+visited.x+","+visited.y+" ev "+visited.ev+" spoke="+scriptHost.Spoke+
                          " error="+(scriptHost.Error != null ? scriptHost.Error.Message : "none")+" state="+state+" deadBodies="+bodies+
                          " armedBefore="+scriptArmedBefore);
            }
            // On map 74, a quiet, error-free visit to a passage labelled "Leave..." starts the
            // transfer found for its event, using the direction of the step.
            if (visited != null && visited.kind == 1 && map.id == 74 && visited.label != null && visited.label.StartsWith("Leave") &&
                scriptHost.Error == null && state == State.Explore && pendingTransfer == null)
            {
                Transfer t = FindCell(map.id, visited.ev);
                if (t != null) BeginTransfer(t, scriptStepDir);
            }
            // On the final map, a silent passage warns about the first hero found carrying a Dead
            // Body, then stops looking.
            if (visited != null && visited.kind == 1 && scriptHost.Error == null && !scriptHost.Spoke && state == State.Explore && map.id == FinalMapId)
            {
                foreach (var h in party)
                {
                    if (!h.items.Exists(it => it.name != null && it.name.StartsWith("Dead Body"))) continue;
                    Say(h.name+" is carrying a Dead Body, and the passage will not take it. Leave it behind first: a chest will keep it.");
                    var warn = new Color(1f, 0.82f, 0.45f);
                    floaters.Add(new Floater { text = h.name+" carries a Dead Body.", pos = new Vector2(640, 200), color = warn, still = true, age = -3f });
                    floaters.Add(new Floater { text = "The passage will not take it: leave it in a chest.", pos = new Vector2(640, 236), color = warn, still = true, age = -3f });
                    Sfx.Play("whoosh", 0.35f, 0.7f);
                    break;
                }
            }
            // Each error-free visit to the pilgrims' boat on map 98 repeats the Pilgrim Garb
            // reminder.
            if (visited != null && visited.kind == 1 && map.id == 98 && visited.label == "Pilgrims' boat" && scriptHost.Error == null && state == State.Explore)
            {
                var warn = new Color(1f, 0.82f, 0.45f);
                Say("Every hero must be wearing Pilgrim Garb to board the pilgrims' boat (equip it from the character sheet, C).");
                floaters.Add(new Floater { text = "To board, every hero must wear Pilgrim Garb.", pos = new Vector2(640, 200), color = warn, still = true, age = -3f });
                floaters.Add(new Floater { text = "Equip it from the character sheet (C).", pos = new Vector2(640, 236), color = warn, still = true, age = -3f });
            }
            // A kind 4, 5 or 6 place that stayed silent, and whose event was not already armed
            // before the step, is checked for going quiet. A spent chest is never checked.
            if (visited != null && scriptHost.Error == null && !scriptHost.Spoke && scriptArmedBefore != visited.ev && places.Contains(visited) &&
                (visited.kind == 4 || visited.kind == 5 || visited.kind == 6) && !(visited.kind == 5 && visited.sub == 9))
            {
                byte[] live = LiveState();
                // If the event would speak from some other side but not from this step's
                // direction, the place stays and the player is told. Otherwise it is dropped.
                if (live != null && !WouldSpeak(live, visited.ev, visited.x, visited.y, scriptStepDir) &&
                    WouldSpeak(live, visited.ev, visited.x, visited.y, -1))
                    Say("Nothing happens from this side.");
                else GoQuiet(visited, true);
            }
            // The pending spell is cleared before it is used, so a second call cannot charge it
            // twice.
            if (pendingSpellHero != null)
            {
                Hero caster = pendingSpellHero;
                SpellDef spell = pendingSpell;
                int cost = pendingSpellCost;
                pendingSpellHero = null; pendingSpellCost = 0; pendingSpell = null;
                // If the script spoke, the cost is taken with power held at 0 or above. If it
                // stayed silent, the spell is cast as an ordinary field spell.
                if (scriptHost.Spoke && scriptHost.Error == null)
                {
                    caster.power = Mathf.Max(0, caster.power - cost);
                    if (map != null && map.id == 78 && spell != null && spell.name == "Create Wall" &&
                        scriptHost.Snapshot().Contains("seals up the leak"))
                        LeakSealed(caster.name);
                }
                else if (spell != null) CastField(caster, spell, true);
            }
            // Runs whenever a place was visited or the engine spoke, since either can change which
            // places still talk.
            if (visited != null || scriptHost.Spoke) RefreshQuiet();
        }

        void GoQuiet(Place p, bool say)
        {
            // An already spent chest is left alone, and a Treasure chest only turns spent: its
            // place stays listed and only its marker goes.
            if (p.kind == 5 && p.sub == 9) return;
            if (p.kind == 5 && p.label == "Treasure")
            {
                p.sub = 9; p.label = "Chest";
                // Unity's equality makes a destroyed object also count as null.
                if (p.marker != null) { Destroy(p.marker); p.marker = null; }
                hotDirty = true;
                RebuildMinimap();
                return;
            }
            // Any other place is unlisted. Non-chest places are kept in quietPlaces.
            places.Remove(p);
            placeAt.Remove(p.y * map.width + p.x);
            if (p.kind != 5) quietPlaces.Add(p);
            if (p.marker != null) { Destroy(p.marker); p.marker = null; }
            if (p.root != null)
            {
                // Chest and clam scenery is destroyed whole; other places lose only their text
                // labels.
                if (p.kind == 5 || p.root.GetComponentInChildren<ShellClam>() != null)
                { Destroy(p.root); p.root = null; }
                else foreach (TextMesh tmG in p.root.GetComponentsInChildren<TextMesh>()) if (tmG != null) Destroy(tmG.gameObject);
            }
            if (say && p.kind == 4) Say("The "+p.label.ToLowerInvariant()+" has nothing more to say.");
            hotDirty = true;
            // ReferenceEquals compares identity, so the hover target is cleared only when it is
            // this very place.
            if (ReferenceEquals(hot, p)) hot = null;
            RebuildMinimap();
        }

        /// <summary>Evaluate every speaking place against live engine state and
        /// drop the ones that would no longer speak.</summary>
        void RefreshQuiet()
        {
            // Returns without doing anything while a script runs or when there is no live engine
            // state to test against.
            if (!ScriptsOn || ScriptRunning || map == null || places.Count == 0) return;
            byte[] live = LiveState();
            if (live == null) return;
            var memo = new Dictionary<int, bool>();
            // Walks backwards because GoQuiet removes entries from places during the loop.
            for (int i = places.Count - 1; i >= 0; i--)
            {
                Place p = places[i];
                if (p.kind != 4 && p.kind != 5 && p.kind != 6) continue;
                if (p.kind == 5 && p.sub == 9) continue;
                // Results are cached per event, so ten places sharing one event are tested once.
                if (!memo.TryGetValue(p.ev, out bool talks))
                    memo[p.ev] = talks = WouldSpeak(live, p.ev, p.x, p.y, -1);
                if (!talks) GoQuiet(p, false);
            }
        }

        /// <summary>
        /// Builds a MonsterType from a name, colour, shape and size, with fixed values 1, 1, 0 and
        /// 0 for its other arguments.
        /// </summary>
        static MonsterType Look(string name, Color c, int shape, float size)
        {
            return new MonsterType(name, 1, 1, 0, c, 0, size, shape);
            }
        void ScriptKeys()
        {
            if (hallCine) return;
            if (rosterMode != RosterMode.None) return;
            // Records when the pending state last changed, for the hold-off below.
            if (scriptHost.Pending != ksLastPend) { ksLastPend = scriptHost.Pending; ksPendSince = Time.unscaledTime; }
            // For 0.45 s after a new wait or the start of finishing, key and mouse presses are
            // swallowed so one press cannot skip fresh text.
            if ((scriptHost.Pending == 1 || scriptFinishing) && Time.unscaledTime - ksPendSince < 0.45f)
            {
                if (Event.current.type == EventType.KeyDown || Event.current.type == EventType.MouseDown)
                    Event.current.Use();
                return;
            }
            Event e = Event.current;
            int pend = scriptHost.Pending;
            // An open paragraph closes on any key or left or right click, and that input goes no
            // further.
            if (paraOpen > 0)
            {
                if (e.type == EventType.MouseDown || (e.type == EventType.KeyDown && (e.keyCode != KeyCode.None || e.character != 0)))
                { e.Use(); paraOpen = 0; }
                return;
            }
            // "Any key": polled here as well as taken from the event.
            if ((pend == 1 || scriptFinishing) &&
                Input.anyKeyDown && ksAnyFrame != Time.frameCount)
            {
                // Event handlers can run several times in one frame, so ksAnyFrame limits the
                // polled any-key answer to once per frame.
                ksAnyFrame = Time.frameCount;
                if (scriptFinishing) FinishScript(); else { scriptHost.KeyAnswer = 0x8D; scriptHost.Release(); }
                return;
            }
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                foreach (var lk in paraLinks)
                    if (lk.rect.Contains(e.mousePosition)) { e.Use(); paraOpen = lk.n; return; }
            }
            // While waiting for any key, or finishing, a click or key press either ends the script
            // or answers with the Return code.
            if ((pend == 1 || scriptFinishing) &&
                (e.type == EventType.MouseDown || (e.type == EventType.KeyDown && (e.keyCode != KeyCode.None || e.character != 0))))
            {
                e.Use();
                if (scriptFinishing) FinishScript(); else { scriptHost.KeyAnswer = 0x8D; scriptHost.Release(); }
                return;
            }
            if (e.type != EventType.KeyDown) return;
            if (scriptFinishing) return;
            // Pending 4 takes no keys here.
            if (pend == 4) return;
            int c = KeyCodeFor(e);
            if (c == 0) return;                       // keys with no engine code are ignored
            // Pending 1 and 3 take any key that has an engine code.
            if (pend == 1 || pend == 3) { e.Use(); scriptHost.KeyAnswer = c; scriptHost.Release(); }
            else if (pend == 2)
            {
                // Clears the high bit: typed 'y' becomes 0xD9, and 0xD9 & 0x7F is 0x59, 'Y'.
                int k = c & 0x7F;
                // Y or Return means yes; N (78) or Escape (0x9B) means no.
                if (k == 'Y' || c == 0x8D) { e.Use(); scriptHost.YesAnswer = true; scriptHost.Release(); }
                else if (k == 78 || c == 0x9B) { e.Use(); scriptHost.YesAnswer = false; scriptHost.Release(); }
                // anything else does nothing until Y or N
            }
        }

        /// <summary>
        /// Maps a key event to an engine code with the high bit set: Return 0x8D, Escape 0x9B,
        /// Space 0xA0. Other named keys, such as the arrows, give 0.
        /// </summary>
        static int KeyCodeFor(Event e)
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) return 0x8D;
            if (e.keyCode == KeyCode.Escape) return 0x9B;
            if (e.keyCode == KeyCode.Space) return 0xA0;
            // Character events are uppercased and get the high bit: 'a' becomes 0x41 | 0x80 =
            // 0xC1.
            if (e.keyCode == KeyCode.None && e.character != 0) return 0x80 | char.ToUpperInvariant(e.character);
            return 0;
        }

        /// <summary>True when the script window need not be drawn: nothing to
        /// show yet, or only a one-line text that ScriptTick flashes.</summary>
        bool ScriptWindowHidden()
        {
            // Finishing, and any wait other than 0 or 1, always shows the window.
            if (scriptFinishing || (scriptHost.Pending != 1 && scriptHost.Pending != 0)) return false;
            if (scriptHost.Title.Length == 0 && scriptHost.Snapshot().Trim().Length == 0) return true;
            string one; return IsOneLiner(out one);
        }

        /// <summary>The script text so far, when it is a single short line
        /// without a title.</summary>
        bool IsOneLiner(out string text)
        {
            // Uses the same rules as StartScript's early check: untitled, one line, 1 to 48
            // characters.
            text = scriptHost.Snapshot().Replace("\r", "").Trim();
            return scriptHost.Title.Length == 0 && text.Length > 0 && text.Length <= 48 && text.IndexOf('\n') < 0;
        }
    }
}
