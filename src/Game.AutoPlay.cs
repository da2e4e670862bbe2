/*
 * Drives the game through a fixed, scripted tour, taking screenshots with Shot and writing what it
 * sees to a text log in AutoDir, with save files redirected into a subfolder there. AutoPlay is
 * the main coroutine: it walks, fights, opens menus, crosses map doors, does a save/load round
 * trip, runs event scripts and answers their prompts, probes single events, triggers ambushes,
 * steps onto the sea and runs a last fight. AutoWatch runs beside it and logs a status line every
 * three real seconds. AnswerPrompt and ProbeEvent are nested coroutines that AutoPlay waits on
 * with yield return. When ScriptsOn is false, all script-driven sections are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // ---------------- Automated screenshots ----------------
        private IEnumerator AutoPlay()
        {
            Directory.CreateDirectory(AutoDir);
            SaveDirOverride = AutoDir + "saves";
            var logPath = AutoDir + "log.txt";
            File.WriteAllText(logPath, "autoplay start\n");
            // The handler copies each warning, error and exception, with its stack trace, into the
            // same log, so failures show up between the tour's own lines.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error || type == LogType.Warning)
                    File.AppendAllText(logPath, type + ": " + msg + "\n" + stack + "\n");
            };
            foreach (var b in Beats) beatsSeen.Add(b.id);
            // Started with its own StartCoroutine rather than yielded, so it keeps logging while
            // AutoPlay waits; its loop has no exit.
            StartCoroutine(AutoWatch(logPath));
            yield return new WaitForSeconds(1.5f);
            yield return Shot("01_title");

            state = State.Explore;
            yield return new WaitForSeconds(1.0f);
            yield return Shot("02_explore");

            // Walk until something happens: an encounter, a blockage, or the end.
            for (int i = 0; i < 10 && state == State.Explore; i++)
            {
                while (Moving() && state == State.Explore) yield return null;
                // (dir + 1) & 3 wraps 3 back to 0, and targetYaw moves the same quarter turn so
                // the camera follows the new facing.
                if (Blocked(gx, gy, dir)) { dir = (dir + 1) & 3; targetYaw += 90; }
                else Step(dir);
                yield return null;
            }
            // If ten steps brought no encounter, one is queued anyway so the walking shot and the
            // combat section that follows still have something to show.
            if (state == State.Explore) QueueCombat(null, null); // force one for the screenshot
            while (Moving() && state == State.Explore) yield return null;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("03_walk");

            // Turn until a wall is ahead.
            for (int i = 0; i < 4 && state == State.Explore && !Blocked(gx, gy, dir); i++)
            { dir = (dir + 1) & 3; targetYaw += 90; }
            while (Moving() && state == State.Explore) yield return null;

            // Combat may already be running from the walk; StartCombat is only called when it is
            // not.
            if (state != State.Combat) StartCombat();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("04_combat");

            // Setting pending alone is enough for the targeting screenshot; the attack is then
            // begun for real.
            pending = Pending.Attack;
            yield return new WaitForSeconds(0.3f);
            yield return Shot("04b_target");
            pending = Pending.Attack;
            BeginAction(Pending.Attack, 2);
            // If BeginAction left an action pending, it is resolved against the first living foe;
            // with foes[0] dead and foes[1] alive, foes[1] is the target.
            if (state == State.Combat && pending != Pending.None)
                foreach (var m in foes) if (m.Alive) { Resolve(m); break; }
            yield return new WaitForSeconds(0.5f);
            yield return Shot("05_after_attack");

            // The Options screen, then the quit confirmation.
            SetPaused(true);
            optionsOpen = true;
            // Realtime waits are used from here on because they advance on unscaled time, so they
            // still end if pausing has stopped scaled time.
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Shot("07_options");
            optionsOpen = false;
            confirmQuit = true;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("08_quit");
            SetPaused(false);

            // Foes and actors are cleared and the state reset before LoadMap, so the next map
            // starts with no combat left over.
            foes.Clear();
            ClearActors();
            state = State.Explore;

            // Another map — proves the loader is not special-cased to map 1.
            LoadMap(mapIndex + 5, -1, -1);
            yield return new WaitForSeconds(1.0f);
            yield return Shot("06_other_map");

            // Facing and yaw are set together (dir 2 with 180 degrees, dir 3 with 270 degrees, dir
            // 1 with 90 degrees), so the camera does not spin to catch up after the teleport.
            LoadMap(0, 13, 26); dir = 2; yaw = targetYaw = 180;
            yield return new WaitForSeconds(0.4f);
            // Stepping onto the doorway raises the prompt, so wait for it,
            // photograph it, answer.
            Step(2);
            // The door prompt is raised by the step, so AnswerPrompt waits for it, logs and
            // photographs it, then accepts it.
            yield return AnswerPrompt(logPath, "door prompt", "09_door_prompt");
            yield return new WaitForSeconds(0.8f);
            File.AppendAllText(logPath, "entered: map " + map.id + " cell " + gx + "," + gy
                + " facing " + dir + "\n");
            yield return Shot("10_inside");

            // And back out again.
            LoadMap(1, 26, 33); dir = 2; yaw = targetYaw = 180;
            yield return new WaitForSeconds(0.4f);
            Step(2);
            yield return AnswerPrompt(logPath, "exit prompt", "11_leave_prompt");
            yield return new WaitForSeconds(0.8f);
            File.AppendAllText(logPath, "left: map " + map.id + " cell " + gx + "," + gy
                + " facing " + dir + "\n");

            // Save / Load round trip: write a distinctive state, save to a
            // scratch slot, overwrite the state, restore, diff.
            LoadMap(0, 20, 20); dir = 1; yaw = targetYaw = 90;
            // Each value is changed away from its usual state, so a failed restore shows up as a
            // difference in the log.
            gold = 123; party[0].xp = 7; party[1].name = "Renamed";
            party[2].items.Add(Items.RandomFind(0f)); party[2].weapon = party[2].items[0];
            // before and after are built by the same expression, so the two log lines can be
            // compared field by field.
            string before = map.id + "," + gx + "," + gy + "," + dir
                + ",gold" + gold + ",xp" + party[0].xp + "," + party[1].name + "," + party[2].items.Count + ","
                + (party[2].weapon != null ? party[2].weapon.name : "-");
            var wrote = WriteSave(3);

            // The state is overwritten on a different map with reset values, so every field
            // LoadSlot restores has to come from the save itself.
            LoadMap(2, -1, -1); gold = 0; party[0].xp = 0; party[1].name = "Mira";
            party[2].items.Clear(); party[2].weapon = null;
            var restored = LoadSlot(3);
            string after = map.id + "," + gx + "," + gy + "," + dir
                + ",gold" + gold + ",xp" + party[0].xp + "," + party[1].name + "," + party[2].items.Count + ","
                + (party[2].weapon != null ? party[2].weapon.name : "-");
            File.AppendAllText(logPath, "save " + wrote + " load " + restored + "\n  before: "
                + before + "\n  after:  " + after + "\n");

            yield return new WaitForSeconds(0.3f);
            OpenSlots(false);                 // the Load menu
            paused = false;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("12_load_menu");
            // slotsOpen is closed by hand after the shot, since the menu was only opened for the
            // picture.
            slotsOpen = false;

            // Step onto an event's cell and photograph what it says.
            // Cell comes from the map's own Byte2.
            foreach (int evId in new int[] { 23 })
            {
                // Without scripts there is nothing to trigger, so the whole event section is
                // skipped.
                if (!ScriptsOn) break;
                LoadMap(1, -1, -1);
                state = State.Explore;
                SetPaused(false);
                int cx = -1, cy = -1;
                // The outer condition cx < 0 stops the row scan as soon as the inner loop finds a
                // match, so the first matching cell in row order is used.
                for (int y = 0; y < map.height && cx < 0; y++)
                    for (int x = 0; x < map.width; x++)
                        if (map.Byte2(x, y) == evId) { cx = x; cy = y; break; }
                if (cx < 0) { File.AppendAllText(logPath, "no cell for event " + evId + "\n"); continue; }
                placesOpen = true;
                dir = 0; yaw = targetYaw = 0;
                // The party stands two rows past the event cell, clamped to the last row; with
                // height 32 and cy 30, gy becomes 31 instead of 32.
                gx = cx; gy = Mathf.Min(map.height - 1, cy + 2);
                targetPos = EyePos(gx, gy);
                cam.transform.position = targetPos;
                cam.transform.rotation = Quaternion.identity;
                Reveal();
                var pl = new StringBuilder();
                // At most eight places are listed, so a crowded map does not flood the log.
                for (int i = 0; i < places.Count && i < 8; i++)
                    pl.Append("\n   " + places[i].x + "," + places[i].y + " k" + places[i].kind + " " + places[i].label);
                File.AppendAllText(logPath, "places on map " + map.id + ": " + places.Count + pl + "\n");
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Shot("14_places");
                placesOpen = false;
                int items = 0;
                foreach (var hh in party) items += hh.items.Count;
                // Gold is set to a known 200 before the event runs, so the after-shop line shows
                // the change from a fixed figure.
                gold = 200;
                // Position is moved onto the event cell itself before RunStepScript, after the
                // places shot was taken from two rows away.
                gx = cx; gy = cy;
                File.AppendAllText(logPath, "event " + evId + " cell " + cx + "," + cy
                    + " gold " + gold + " items " + items + " templates " + itemTemplates.Count + "\n");
                RunStepScript(cx, cy, 0);
                // Dialogue events finish in one burst — shoot before the
                // text is cleared.
                if (scriptFinishing)
                {
                    yield return new WaitForSecondsRealtime(0.3f);
                    File.AppendAllText(logPath, "text only: " + scriptHost.Snapshot().Replace("\n", " | ") + "\n");
                    yield return Shot("13_text_" + evId.ToString());
                    FinishScript();
                }
                // Handles up to nine prompts; each waits at most three unscaled seconds for the
                // next one and stops once the script ends without asking.
                for (int i = 0; i < 9 && (ScriptRunning || scriptHost.Pending > 0); i++)
                {
                    // Wait for the next question.
                    float w = 0;
                    while (w < 3 && scriptHost.Pending <= 0 && ScriptRunning)
                    { w += Time.unscaledDeltaTime; yield return null; }
                    if (scriptHost.Pending <= 0) break;
                    yield return new WaitForSecondsRealtime(0.2f);
                    File.AppendAllText(logPath, "prompt " + i + " type " + scriptHost.Pending + ": " + scriptHost.Snapshot().Replace("\n", " | ") + "\n");
                    yield return Shot("13_shop_" + evId + "_" + i);
                    // Prompt type 2 is answered yes, type 3 with a menu key, type 4 with the line
                    // "1", and any other type with key 0x8D.
                    if (scriptHost.Pending == 2)
                    {
                        scriptHost.YesAnswer = true;
                        scriptHost.Release();
                    }
                    else if (scriptHost.Pending == 3)
                    {
                        // The first thing offered.
                        int firstKey = 0x8D;
                        // The first Items or Range entry gives its Lo key with the top bit set (Lo
                        // 0x42 gives 0xC2); a Party entry found first gives 0xB1; with neither,
                        // 0x8D stays.
                        foreach (var en in scriptHost.MenuSpec.Entries)
                            if (en.Kind == DwMenuKind.Items || en.Kind == DwMenuKind.Range) { firstKey = 0x80 | en.Lo; break; }
                            else if (en.Kind == DwMenuKind.Party) { firstKey = 0xB1; break; }
                        scriptHost.KeyAnswer = firstKey;
                        scriptHost.Release();
                    }
                    else if (scriptHost.Pending == 4)
                    {
                        scriptHost.LineAnswer = "1";
                        scriptHost.Release();
                    }
                    else
                    {
                        scriptHost.KeyAnswer = 0x8D;
                        scriptHost.Release();
                    }
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                // A script still running after nine prompts is aborted so it cannot hold the next
                // section.
                if (ScriptRunning) AbortScript();
                yield return new WaitForSecondsRealtime(0.5f);
                int got = 0;
                foreach (var hh in party) got += hh.items.Count;
                File.AppendAllText(logPath, "after shop: gold " + gold + " items " + got
                    + " state " + state + "\n");

                // Equip test: put an armour record into the first hero's next
                // item slot in the VM and read the party back.
                SyncToVm(0, 0, 0);
                // idx is the hero's item count, which is the next free item slot; the record goes
                // in there.
                var hero = party[0]; int idx = hero.items.Count;
                var armorTpl = RecordFromItem(new Item { name = "Leather Arm." });
                // The record is copied straight into the VM's party memory: with idx 2 it lands at
                // ItemOff + 2 * ItemSize and fills ItemSize bytes.
                Array.Copy(armorTpl, 0, vm.PartyMem, ItemOff + idx * ItemSize, ItemSize);
                string armorHex = BitConverter.ToString(armorTpl, 0, 12);
                SyncFromVm();
                // party[0] is read again after SyncFromVm rather than reusing the old reference,
                // in case the sync replaced the hero object.
                hero = party[0];
                File.AppendAllText(logPath, "armor test: template " + armorHex + " items "
                    + hero.items.Count + " armor " + (hero.armor != null ? hero.armor.name + " ac" + hero.armor.ac : "none")
                    + " Ac " + hero.Ac + "\n");
            }
            if (ScriptsOn)
            {
                // Each probe loads the map with that id and runs the given event there; the first
                // probe forces key 'A' at its first menu.
                yield return ProbeEvent(logPath, 71, 21, false, force: 'A');
                yield return ProbeEvent(logPath, 72, 21, false);
                yield return ProbeEvent(logPath, 72, 10, false);
                yield return ProbeEvent(logPath, 74, 6, false);
                yield return ProbeEvent(logPath, 78, 17, false);
                yield return ProbeEvent(logPath, 79, 8, false);
                // Cell change test: note a change for the first wall cell
                // found, apply the changes, and see whether it took.
                {
                    int wx = -1, wy = -1;
                    // Scans from row 1 for the first cell that is blocked towards dir 0.
                    for (int yy = 1; yy < map.height && wx < 0; yy++)
                        for (int xx = 0; xx < map.width; xx++)
                            if (Blocked(xx, yy, 0)) { wx = xx; wy = yy; break; }
                    // dungeon is saved so the log can show whether ApplyCellChanges rebuilt the
                    // map, which shows as a different dungeon object.
                    var wasDungeon = dungeon;
                    bool wasWall = Blocked(wx, wy, 0);
                    // Cells are three bytes each; with width 32, wx 4 and wy 2 the cell starts at
                    // byte (2 * 32 + 4) * 3 = 204.
                    int idx = (wy * map.width + wx) * 3;
                    // The row is passed mirrored as height - 1 - wy, so on a 32-row map row 5
                    // becomes 26; the first byte keeps only its low four bits.
                    NoteCellChange(map.id - 70, wx, map.height - 1 - wy,
                        (byte)(map.cells[idx] & 0xF), (byte)map.cells[idx + 1], (byte)map.cells[idx + 2]);
                    bool overlay = ApplyCellChanges();
                    File.AppendAllText(logPath, "cell change test: cell " + wx + "," + wy
                        + " wall ahead " + wasWall + " -> " + Blocked(wx, wy, 0)
                        + ", map rebuilt " + (dungeon != wasDungeon)
                        + ", visible " + overlay + "\n");
                }
                var p0 = party[0];
                int lvlBefore = p0.level;
                // 450 XP is granted to the first hero and the log records level before and after,
                // remaining XP and points.
                bool levelled = p0.GainXp(450);
                var blurb = new StringBuilder();
                foreach (var h in party)
                    blurb.Append("\n   " + h.name + (h.companion ? " (companion)" : "") + " lv" + h.level
                        + " hp " + h.health + "/" + h.maxHealth + " str" + h.str + " dex" + h.dex
                        + " pts " + h.charPoints + " items " + h.items.Count);
                File.AppendAllText(logPath, "party now " + party.Length + ": level " + lvlBefore
                    + " -> " + p0.level + " (levelled " + levelled + ", xp left " + p0.xp + ", points " + p0.charPoints + ")" + blurb + "\n");
                state = State.Explore; sheetOpen = false;
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Shot("15_companions");
                // sheetHero 4 shows the fifth party member's sheet.
                sheetOpen = true; sheetHero = 4;
                yield return new WaitForSecondsRealtime(0.3f);
                yield return Shot("16_sheet_companion");
                sheetOpen = false;
            }
            // ---- Ambushes: step onto event-7 cells and fight them out.
            for (int i = 0; i < 3 && ScriptsOn; i++)
            {
                state = State.Explore; SetPaused(false); sheetOpen = false;
                LoadMap(1, -1, -1);
                // cx and cy hold the found cell; the event number searched for is 0x07.
                int cx = -1, cy = -1;
                for (int y = 0; y < map.height && cx < 0; y++)
                    for (int x = 0; x < map.width; x++)
                        if (map.Byte2(x, y) == 0x07) { cx = x; cy = y; break; }
                if (cx < 0) { File.AppendAllText(logPath, "ambush test: no event-7 cell left on this map\n"); break; }
                // Health and stun are refilled before each ambush so earlier fights do not decide
                // the outcome.
                foreach (var hh in party) { hh.health = hh.maxHealth; hh.stun = hh.maxStun; }
                gx = cx; gy = cy; targetPos = EyePos(gx, gy);
                cam.transform.position = targetPos;
                RunStepScript(cx, cy, 0);
                float w = 0;
                bool fought = false;
                // Waits while the script runs, finishes or has handed over to combat, for at most
                // 90 unscaled seconds; autoFight is turned on the first time combat is seen.
                while ((ScriptRunning || state == State.Script || state == State.Combat || scriptFinishing) && w < 90)
                {
                    w += Time.unscaledDeltaTime;
                    if (state == State.Combat) { fought = true; if (!autoFight) autoFight = true; }
                    if (scriptFinishing) FinishScript();
                    else if (scriptHost.Pending == 2) { scriptHost.YesAnswer = true; scriptHost.Release(); }
                    else if (scriptHost.Pending == 1 || scriptHost.Pending == 3)
                    { scriptHost.KeyAnswer = 0x8D; scriptHost.Release(); }
                    yield return null;
                }
                File.AppendAllText(logPath, "ambush test " + i + ": cell " + cx + "," + cy + " fought=" + fought
                    + " event byte now " + map.Byte2(cx, cy) + " (0 = used up), state " + state + ", " + w.ToString("0.0") + "s\n");
            }
            state = State.Explore; SetPaused(false); sheetOpen = false;
            // Out to the sea on the overworld.
            LoadMap(0, 13, 29); dir = 3; yaw = targetYaw = 270;
            targetPos = EyePos(gx, gy);
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0, 270, 0);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("17_overworld_sea");
            Step(3);
            yield return new WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "sea step: state " + state + ", cell " + gx + "," + gy + "\n");
            yield return Shot("18_after_sea_step");
            state = State.Explore; SetPaused(false); sheetOpen = false;

            // ---- Walk onto the sea and watch it for five seconds.
            LoadMap(0, 10, 27); dir = 3; yaw = targetYaw = 270;
            targetPos = EyePos(gx, gy);
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0, 270, 0);
            yield return new WaitForSecondsRealtime(0.3f);
            while (Moving() && state == State.Explore) yield return null;
            // Two steps are queued back to back towards dir 3.
            Step(3);
            Step(3);
            // Logged every half second; the first prompt gets a shot.
            float w2 = 0, next = 0;
            // Runs for five unscaled seconds; the loop's own update leaves w2 as it is, since w2
            // grows in the body.
            for (int i = 0; w2 < 5f; w2 = w2)
            {
                w2 += Time.unscaledDeltaTime;
                // next moves on by 0.5 at most once per frame, so a log line comes about every
                // half second; after a long frame the missed lines follow on later frames.
                if (w2 >= next)
                {
                    next += 0.5f;
                    int ph0 = 0;
                    foreach (var h in party) ph0 += h.health;
                    File.AppendAllText(logPath, "sea watch " + w2.ToString("0.0") + "s: state " + state
                        + " pending " + (ScriptsOn ? scriptHost.Pending : -1) + " running " + ScriptRunning + " finishing " + scriptFinishing
                        + " cell " + gx + " partyHP " + ph0 + " text [" + (ScriptsOn ? scriptHost.Snapshot().Replace("\n", "|") : "") + "]\n");
                }
                // i caps the prompt shot at one, taken only after the first second and only while
                // a script is showing.
                if (state == State.Script && i < 1 && w2 > 1) { i++; yield return Shot("19_sea_prompt"); }
                yield return null;
            }
            File.AppendAllText(logPath, "sea walk end: cell " + gx + "," + gy + " state " + state + "\n");
            state = State.Explore; SetPaused(false); sheetOpen = false;
            foreach (var h in party) { h.health = h.maxHealth; h.stun = h.maxStun; }
            // The party is healed and a fight started with autoFight on; next is reused as its
            // timer, capped at 90 unscaled seconds.
            StartCombat(); autoFight = true;
            next = 0;
            while (state == State.Combat && next < 90) { next += Time.unscaledDeltaTime; yield return null; }
            var ph = new StringBuilder();
            foreach (var h in party) ph.Append(" " + h.name + " " + h.health + "/" + h.maxHealth);
            File.AppendAllText(logPath, "quick fight: state " + state + " after " + next.ToString("0.0") + "s, autoFight " + autoFight + ";" + ph + "\n");
            File.AppendAllText(logPath, "autoplay done; map " + map.id + " cell " + gx + "," + gy + "\n");
        }

        private IEnumerator AutoWatch(string logPath)
        {
            while (true)
            {
                // Realtime wait, so status lines keep coming while the game is paused.
                yield return new WaitForSecondsRealtime(3f);
                // The distance from camera to targetPos and the signed yaw gap show how far a move
                // still has to go; Mathf.DeltaAngle(350, 10) gives 20, not -340.
                File.AppendAllText(logPath, "watch: state " + state + " map " + map.id
                    + " cell " + gx + "," + gy + " dir " + dir
                    + " moving " + Moving() + " (pos " + (cam.transform.position - targetPos).magnitude.ToString("0.00")
                    + ", yaw " + Mathf.DeltaAngle(yaw, targetYaw).ToString("0.0") + ") encPending " + encounterPending
                    + " paused " + paused + " script " + ScriptRunning + " pending " + (ScriptsOn ? scriptHost.Pending : -1) + "\n");
            }
        }

        // Wait for a transfer prompt to appear, photograph it, then take it —
        // so the log shows the prompt text.
        private IEnumerator AnswerPrompt(string logPath, string label, string shot)
        {
            // Waits up to five unscaled seconds for a script prompt, or for a pending transfer
            // when scripts are off.
            float t = 0;
            while (t < 5f && !(ScriptsOn ? scriptHost.Pending > 0 : pendingTransfer != null))
            { t += Time.unscaledDeltaTime; yield return null; }
            // The prompt text is read even after the timeout, giving the snapshot text or "NONE".
            string prompt = ScriptsOn ? scriptHost.Snapshot().Replace("\n", " ").Trim()
                : pendingTransfer != null ? pendingTransfer.prompt : "NONE";
            // -9 stands in the log when scripts are off and there is no script prompt type to
            // show.
            File.AppendAllText(logPath, label + ": [" + prompt + "] pending=" + (ScriptsOn ? scriptHost.Pending : -9) + "\n");
            yield return Shot(shot);
            // The prompt is answered after the shot, so the picture still shows it; with scripts
            // off the transfer is accepted even if none appeared.
            if (ScriptsOn)
            {
                if (scriptHost.Pending == 2) { scriptHost.YesAnswer = true; scriptHost.Release(); }
                else if (scriptHost.Pending == 1 || scriptHost.Pending == 3) { scriptHost.KeyAnswer = 0x8D; scriptHost.Release(); }
            }
            else AcceptTransfer();
        }

        // Step onto an arbitrary map's event cell and see what it does.
        // lastKey picks the last listed key at every menu; force overrides
        // the key given at the first menu.
        private IEnumerator ProbeEvent(string logPath, int mapId, int evId, bool lastKey, char force = '\0')
        {
            // LoadMap takes an index into file.maps, so the map id is turned into its index first;
            // an unknown id ends the probe.
            int fileIdx = Array.FindIndex(file.maps, m => m.id == mapId);
            if (fileIdx < 0 || !ScriptsOn) yield break;
            LoadMap(fileIdx, -1, -1);
            state = State.Explore; SetPaused(false);

            int cx = -1, cy = -1;
            for (int y = 0; y < map.height && cx < 0; y++)
                for (int x = 0; x < map.width; x++)
                    if (map.Byte2(x, y) == evId) { cx = x; cy = y; break; }
            // No cell carries the event: stand on a cell with a wall to the
            // north and an opening to the south, and run the event's slot
            // directly.
            bool synthetic = cx < 0;
            // The fallback search also starts at row 1 and takes the first cell blocked towards
            // dir 0 and open towards dir 2.
            if (synthetic)
            {
                for (int y = 1; y < map.height && cx < 0; y++)
                for (int x = 0; x < map.width; x++)
                    if (Blocked(x, y, 0) && !Blocked(x, y, 2)) { cx = x; cy = y; break; }
                if (cx < 0) { File.AppendAllText(logPath, "probe " + mapId + ":" + evId + " no cell and no wall\n"); yield break; }
            }
            gx = cx; gy = cy;
            targetPos = EyePos(gx, gy);
            cam.transform.position = targetPos;
            // The sum of all cell bytes is taken before the event runs and again at the end, a
            // rough sign of whether the event changed the map.
            int wallBytes = 0; for (int i = 0; i < map.cells.Length; i++) wallBytes += map.cells[i];
            File.AppendAllText(logPath, "probe " + mapId + ":" + evId + " cell " + cx + "," + cy
                + " lastKey=" + lastKey + "\n");
            if (synthetic)
            {
                SyncToVm(cx, cy, 0);
                // With no cell to step on, the VM runs slot evId + 1 directly (event 21 runs slot
                // 22) after the game state is synced in.
                int slot = evId + 1;
                StartScript(() => { vm.RunSlot(slot); });
            }
            else RunStepScript(cx, cy, 0);
            if (scriptFinishing)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                File.AppendAllText(logPath, "  text: " + scriptHost.Snapshot().Replace("\n", " | ") + "\n");
                FinishScript();
            }
            // Same prompt handling as in AutoPlay, with up to fourteen prompts and shorter 0.15
            // second pauses.
            for (int i = 0; i < 14 && (ScriptRunning || scriptHost.Pending > 0); i++)
            {
                float w = 0;
                while (w < 3 && scriptHost.Pending <= 0 && ScriptRunning)
                { w += Time.unscaledDeltaTime; yield return null; }
                if (scriptHost.Pending <= 0) break;
                yield return new WaitForSecondsRealtime(0.15f);
                File.AppendAllText(logPath, "  prompt " + i + " type " + scriptHost.Pending + ": " + scriptHost.Snapshot().Replace("\n", " | ") + "\n");
                if (scriptHost.Pending == 2) { scriptHost.YesAnswer = true; scriptHost.Release(); }
                else if (scriptHost.Pending == 3)
                {
                    int first = 0x8D;
                    // Without lastKey the first matching entry wins; with lastKey the loop does
                    // not break, so the last Items, Range or Party entry sets the key.
                    foreach (var en in scriptHost.MenuSpec.Entries)
                        if (en.Kind == DwMenuKind.Items || en.Kind == DwMenuKind.Range) { first = 0x80 | en.Lo; if (!lastKey) break; }
                        else if (en.Kind == DwMenuKind.Party) { first = 0xB1; if (!lastKey) break; }
                    // force applies only to the first prompt; 'A' becomes 0x80 | 0x41 = 0xC1, and
                    // the log clears the top bit to print 'A' again.
                    if (force != '\0' && i == 0) first = 0x80 | force;
                    File.AppendAllText(logPath, "    (menu keys: " + string.Join(",", scriptHost.MenuSpec.Entries.ConvertAll(en => en.Kind + ":" + (char)en.Lo))
                        + "; answering " + (char)(first & 0x7F) + ")\n");
                    scriptHost.KeyAnswer = first; scriptHost.Release();
                }
                else if (scriptHost.Pending == 4)
                { scriptHost.LineAnswer = "1"; scriptHost.Release(); }
                else
                { scriptHost.KeyAnswer = 0x8D; scriptHost.Release(); }
                yield return new WaitForSecondsRealtime(0.15f);
            }
            if (ScriptRunning) AbortScript();
            yield return new WaitForSecondsRealtime(0.4f);
            int wallBytes2 = 0; for (int i = 0; i < map.cells.Length; i++) wallBytes2 += map.cells[i];
            // vm.R[31] is logged next to party.Length, so a gap between the two shows in the done
            // line.
            File.AppendAllText(logPath, "  done: wall-byte sum " + wallBytes + " -> " + wallBytes2 + ", vm party size "
                + vm.R[31] + " (game " + party.Length + "), state " + state + "\n");
        }

        // The current map's local flags, low byte first.
        private int LocalFlagsNow() { return vm.R[185] | (vm.R[186] << 8); }
        /// <summary>
        /// Splits v into the two bytes, low byte into R[185] and high into R[186]; 0x1234 stores
        /// 0x34 and 0x12, and bits above 16 are dropped.
        /// </summary>
        private void SetLocalFlags(int v) { vm.R[185] = (byte)(v & 0xFF); vm.R[186] = (byte)((v >> 8) & 0xFF); }
    }
}
