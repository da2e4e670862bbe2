/*
 * Drives the game through endgame scenes with no player input, as Unity coroutines that screenshot
 * and log each step. Most runs share an opening: clear pause, apply the JSON save from
 * SavePath(2), wait, abort any script, mark every beat as seen, then load a map by its id and pose
 * the party. Each then polls on real-time waits, which ignore Time.timeScale. On each pass it
 * captures frames through ShotTo or FilmShot and appends a line of game state to the log path it
 * was given. It moves scripts forward by setting scriptHost.KeyAnswer and calling Release, and
 * ends each loop on a state change or a fixed pass count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Runs two passes over the map with id 84. Pass A clears bits 0x20 and 0x10 of register
        /// 154, then runs the step script at (5,9). It answers pages after pass 12, logs nearby
        /// renderers at passes 5 and 8, and stops early if combat starts. Pass B sets bit 0x20,
        /// reloads the map and uses a fresh Mushroom item, tracking frame rate until the hall
        /// closes.
        /// </summary>
        private IEnumerator NergalCourtTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            // The save is read without an existence check, so a missing file makes
            // File.ReadAllText throw and ends the coroutine here.
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            // Comes after the two-second settle, so any script running by then is cut off and the
            // tour starts from Explore.
            AbortScript(); state = State.Explore;
            // film save: beats off
            foreach (Beat b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            // FindIndex yields -1 when no map has id 84, and that -1 is what reaches both LoadMap
            // calls below.
            int nergalMap = Array.FindIndex(file.maps, m => m.id == 84);
            vm.R[154] = (byte)(vm.R[154] & ~0x20); vm.R[154] = (byte)(vm.R[154] & ~0x10);
            LoadMap(nergalMap); yield return new WaitForSecondsRealtime(1.5f);
            AbortScript(); state = State.Explore;
            Pose(5, 9, 0); tourHideHud = false;
            // Fires the step script for the cell the party was just posed on, as if the party had
            // walked there.
            RunStepScript(5, 9, 0);
            // Up to 24 passes, each about 0.7 s plus screenshot time.
            for (int k = 0; k < 24; k++)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                // If the marker file exists, only screenshots are skipped; the logging and page
                // answering below still run.
                if (!System.IO.File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    yield return ShotTo("E:/Unity/DragonWars/Tour/nergal_A_" + k.ToString("00") + ".png");
                // diagnostics: size and position of skinned parts by world position too
                if (k == 5 || k == 8)
                    foreach (SkinnedMeshRenderer smr in FindObjectsOfType<SkinnedMeshRenderer>())
                    {
                        if (!smr.enabled || !smr.gameObject.activeInHierarchy) continue;
                        // Parts for which NergalTrueBounds reports failure through ok are dropped
                        // before any size test.
                        Bounds tb = NergalTrueBounds(smr.gameObject, out bool ok);
                        if (!ok) continue;
                        // Only parts whose largest extent exceeds 2.6 units and whose centre lies
                        // within 25 units of the camera are logged.
                        float largest = Mathf.Max(tb.size.x, Mathf.Max(tb.size.y, tb.size.z));
                        string chain = smr.name; Transform pt = smr.transform.parent;
                        // Prefixes up to three ancestor names. A part Jaw under Head, Neck, Body
                        // and Root logs as Body/Neck/Head/Jaw, and Root is left out.
                        for (int h = 0; h < 3 && pt != null; h++, pt = pt.parent) chain = pt.name + "/" + chain;
                        if (largest > 2.6f && (tb.center - cam.transform.position).magnitude < 25f)
                            System.IO.File.AppendAllText(logPath, "NERGAL skinned BIG: " + chain
                                + " true size " + tb.size.ToString("0.0") + " at " + tb.center.ToString("0.0") + " cam " + cam.transform.position.ToString("0.0") + Environment.NewLine);
                    }
                if (k == 5)
                    foreach (Renderer r in FindObjectsOfType<Renderer>())
                    {
                        if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                        if (hallRoot != null && r.transform.IsChildOf(hallRoot.transform)) continue;
                        Bounds b = r.bounds;
                        // Renderer.bounds is a world-space box, so this keeps renderers centred
                        // within 16 units of the camera.
                        if ((b.center - cam.transform.position).magnitude >= 16f) continue;
                        string chain = r.name; Transform pt = r.transform.parent;
                        for (int h = 0; h < 4 && pt != null; h++, pt = pt.parent) chain = pt.name + "/" + chain;
                        System.IO.File.AppendAllText(logPath, "NERGAL other: " + chain + " size " + b.size.ToString("0.0")
                            + " at " + b.center.ToString("0.0") + " " + r.GetType().Name + Environment.NewLine);
                    }
                if (k == 5 && hallRoot != null)
                    foreach (Renderer r in hallRoot.GetComponentsInChildren<Renderer>())
                    {
                        if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                        Bounds b = r.bounds;
                        // A hall part is logged when it is both within 9 units of the camera and
                        // more than 1.2 units in some axis.
                        if ((b.center - cam.transform.position).magnitude < 9f && Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) > 1.2f)
                            System.IO.File.AppendAllText(logPath, "NERGAL near: " + r.name + " / " + (r.transform.parent != null ? r.transform.parent.name : "")
                                + " size " + b.size.ToString("0.0") + " at " + b.center.ToString("0.0") + " mat "
                                + (r.sharedMaterial != null ? r.sharedMaterial.name + " " + r.sharedMaterial.shader.name : "none") + Environment.NewLine);
                    }
                // When scriptHost is null, Pending is logged as -9 so it cannot be read as an
                // empty queue of 0.
                System.IO.File.AppendAllText(logPath, "NERGAL A " + k + " hallOn " + hallOn + " kind " + hallKind + " cine " + hallCine + " state " + state + " pending "
                    + (scriptHost != null ? scriptHost.Pending : -9) + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace("\n", " | ") : "") + "\n");
                // Pages are left untouched for the first 13 passes, so their screenshots show
                // them, and are answered only from pass 13 on.
                if (k > 12 && scriptHost != null && scriptHost.Pending != 0 && state == State.Script)
                {
                    scriptHost.KeyAnswer = 141; scriptHost.Release();
                }
                if (state == State.Combat)
                {
                    System.IO.File.AppendAllText(logPath, "NERGAL A combat started, foes " + foes.Count + "\n");
                    // Leaving the loop early still logs the places list and runs the teardown
                    // below.
                    break;
                }
            }
            // learn the review places
            foreach (Place pl in places)
                System.IO.File.AppendAllText(logPath, "NERGAL place " + pl.x + "," + pl.y + " kind " + pl.kind + " " + pl.label + Environment.NewLine);
            AbortScript();
            // Clears any arena and script left from pass A before the map is reloaded with
            // different register bits.
            if (arenaOn) LeaveArena();
            state = State.Explore;
            yield return new WaitForSecondsRealtime(1f);
            vm.R[154] = (byte)(vm.R[154] | 0x20); vm.R[154] = (byte)(vm.R[154] & ~0x10);
            LoadMap(nergalMap); yield return new WaitForSecondsRealtime(1.5f);
            AbortScript(); state = State.Explore;
            Pose(5, 9, 0);
            string mush = ChainTemplate("Mushroom");
            // Removing every copy before adding one keeps the new item last, so Count - 1 is its
            // slot. For example, three items with two mushrooms become one item, and the new
            // mushroom lands at index 1.
            party[0].items.RemoveAll(it => it.name == mush);
            party[0].items.Add(new Item { name = mush });
            UseItemHere(0, party[0].items.Count - 1);
            int lastFrame = Time.frameCount;
            for (int k = 0; k < 90; k++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                if (k % 4 == 0)
                {
                    System.IO.File.AppendAllText(logPath, "NERGAL fps B " + k + ": "
                        + ((Time.frameCount - lastFrame) / 0.5f).ToString("0") + " (hall " + hallOn + ")" + Environment.NewLine);
                }
                lastFrame = Time.frameCount;
                if (!System.IO.File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    yield return ShotTo("E:/Unity/DragonWars/Tour/nergal_B_" + k.ToString("00") + ".png");
                if (k % 4 == 0)
                    System.IO.File.AppendAllText(logPath, "NERGAL B " + k + " hallOn " + hallOn + " busy " + nergalBusy + " bitten " + nergalBitten
                        + " state " + state + " pending " + (scriptHost != null ? scriptHost.Pending : -9)
                        + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace("\n", " | ") : "") + "\n");
                // While the hall is busy or in a cinematic, the tour neither answers pages nor
                // checks for its exit.
                if (nergalBusy || hallCine) continue;
                if (scriptHost != null && state == State.Script && scriptHost.Pending != 0 && k > 3)
                {
                    // Pages with Pending 3 get key 178, and every other pending value gets 141.
                    if (scriptHost.Pending == 3) scriptHost.KeyAnswer = 178;
                    else scriptHost.KeyAnswer = 141;
                    scriptHost.Release();
                }
                // Stops once the party is back in Explore with the hall closed, but only after
                // pass 10, so the hall has time to open.
                if (state == State.Explore && !hallOn && k > 10) break;
            }
            System.IO.File.AppendAllText(logPath, "NERGAL end: bit11 " + vm.GetFlag(11, 153)
                + " hallOn " + hallOn + " state " + state + "\n");
        }

        /// <summary>
        /// Starts a bare-handed party with every Dragon Gem item removed and certain register bits
        /// cleared, then enters map 102. It takes four screenshots along column 6 and then runs one
        /// of two branches. If the aftermath marker exists, it stages the hall and QueenVictory.
        /// Otherwise it takes one step and watches for up to 60 passes.
        /// </summary>
        private IEnumerator QueenLairTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore;
            // film save
            foreach (Beat b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            // a bare-handed party
            foreach (Hero h in party)
                h.items.RemoveAll(it => it.name != null && it.name.StartsWith("Dragon Gem"));
            vm.R[170] = (byte)(vm.R[170] & ~0x40);
            // ~3 clears the two low bits; for example 0x07 becomes 0x04.
            vm.R[185] = (byte)(vm.R[185] & ~3);
            if (System.IO.File.Exists("E:/Unity/DragonWars/Tour/revisit")) vm.R[185] |= 1;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 102), -1, -1);
            yield return new WaitForSecondsRealtime(1.5f);
            // The revisit bit is set again after loading, so it is present whether or not the map
            // load rewrote register 185.
            if (System.IO.File.Exists("E:/Unity/DragonWars/Tour/revisit")) vm.R[185] |= 1;
            AbortScript(); state = State.Explore;
            // study passes
            Pose(6, 8, 0); yield return new WaitForSecondsRealtime(1.2f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/queen_mtn_a.png");
            Pose(6, 6, 0); yield return new WaitForSecondsRealtime(1f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/queen_mtn_b.png");
            Pose(6, 5, 0); yield return new WaitForSecondsRealtime(1f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/queen_mtn_c.png");
            Pose(6, 4, 0); yield return new WaitForSecondsRealtime(0.8f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/queen_mtn_d.png");
            // aftermath variant
            if (System.IO.File.Exists("E:/Unity/DragonWars/Tour/aftermath"))
            {
                // The aftermath branch poses one row past the last study shot, opens the hall and,
                // after 2.5 s, calls QueenVictory directly.
                Pose(6, 3, 0);
                HallBegin(false, 5);
                yield return new WaitForSecondsRealtime(2.5f);
                QueenVictory();
                for (int k = 0; k < 60; k++)
                {
                    yield return new WaitForSecondsRealtime(0.7f);
                    if (!System.IO.File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                        yield return ShotTo("E:/Unity/DragonWars/Tour/queen_" + k.ToString("00") + ".png");
                    File.AppendAllText(logPath, "QUEEN-AFTER " + k + " state " + state + " pending "
                        + (scriptHost != null ? scriptHost.Pending : -9) + " hallOn " + hallOn
                        + " teeth " + CountItem("Dragon Tooth") + " gems " + CountItem("Dragon Gem") + " gold " + gold
                        + " flag137 " + ((vm.R[170] & 0x40) != 0)
                        + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace("\n", " | ") : "") + Environment.NewLine);
                    // From pass 8 to 25, an open dialog is dismissed through its first action.
                    // questDlg is cleared before the call, so a dialog that the action opens
                    // survives for a later pass.
                    if (questDlg != null && k >= 8 && k < 26)
                    {
                        Action first = questDlg.acts != null && questDlg.acts.Length > 0 ? questDlg.acts[0] : null;
                        questDlg = null;
                        if (first != null) first();
                    }
                    // At pass 30 the party is posed back at (6,4) and stepped in direction 0,
                    // which fires the cell again.
                    if (k == 30) { Pose(6, 4, 0); Step(0); }
                    // After pass 30, dialogs are no longer dismissed; they are only logged.
                    if (questDlg != null && k > 30) System.IO.File.AppendAllText(logPath, "QUEEN-AFTER shut dialog: " + questDlg.title + Environment.NewLine);
                    // In this branch only Pending 1 is answered, and other pending values are left
                    // waiting.
                    if (state == State.Script && scriptHost != null && scriptHost.Pending == 1) { scriptHost.KeyAnswer = 141; scriptHost.Release(); }
                    if (scriptFinishing) FinishScript();
                }
                // Ends the tour so the stepping branch below never runs after the aftermath.
                yield break;
            }
            Step(0);
            for (int k = 0; k < 60; k++)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                if (!System.IO.File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    yield return ShotTo("E:/Unity/DragonWars/Tour/queen_" + k.ToString("00") + ".png");
                // State is logged every third pass. The frame rate comes from unscaledDeltaTime,
                // clamped at 0.001 s, so the logged value never exceeds 1000.
                if (k % 3 == 0)
                    File.AppendAllText(logPath, "QUEEN " + k + " hallOn " + hallOn + " kind " + hallKind + " cine " + hallCine + " state " + state + " pending "
                        + (scriptHost != null ? scriptHost.Pending : -9) + " map " + map.id + " at " + gx + "," + gy + " fps " + (1f / Mathf.Max(0.001f, Time.unscaledDeltaTime)).ToString("0")
                        + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace("\n", " | ") : "") + Environment.NewLine);
                if (hallCine) continue;
                // From pass 7 on, a finishing script is closed, and the rest of that pass,
                // including the combat check, is skipped.
                if (scriptFinishing && k > 6) { FinishScript(); continue; }
                if (scriptHost != null && state == State.Script && scriptHost.Pending != 0 && k > 6)
                {
                    scriptHost.KeyAnswer = 141; scriptHost.Release();
                }
                if (state == State.Combat)
                {
                    File.AppendAllText(logPath, "QUEEN combat, foes " + foes.Count + (foes.Count > 0 ? " " + foes[0].type.name : "") + Environment.NewLine);
                    // Combat before pass 31 is logged but the loop keeps going; only a later
                    // combat ends it.
                    if (k > 30) break;
                }
            }
        }

        /// <summary>
        /// Opens the hall on map 102 at (6,5) and places eight dragon models in a grid. It then
        /// parks the camera at a fixed spot above pitOrigin, hides the HUD and takes one
        /// screenshot.
        /// </summary>
        private IEnumerator DragonSheetTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore;
            // film save: beats off
            foreach (Beat b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            LoadMap(Array.FindIndex(file.maps, m => m.id == 102), 6, 5);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript(); state = State.Explore;
            HallBegin(false, 5);
            yield return new WaitForSecondsRealtime(1.5f);
            // the sheet's eight dragons, four to a row
            string[] names = { "Dragon_TerrorBringer_Blue", "Dragon_TerrorBringer_Green", "Dragon_TerrorBringer_Purple",
                "Dragon_TerrorBringer_Red", "Dragon_Usurper_Blue", "Dragon_Usurper_Green", "Dragon_Usurper_Purple", "Dragon_Usurper_Red" };
            for (int k = 0; k < names.Length; k++)
            {
                // Columns sit at -12.75, -4.25, 4.25 and 12.75, with rows at z 3 and 14. For
                // example, k = 5 gives ox (1 - 1.5) * 8.5 = -4.25 and oz 3 + 11 = 14.
                float ox = (k % 4 - 1.5f) * 8.5f, oz = 3f + (k / 4) * 11f;
                GameObject go = HallActor(hallRoot.transform, "D" + k, names[k],
                    new Vector3(ox, 0.4f, oz), 180f, 4.6f);
                // Only models that HallActor actually created are logged, so gaps in the DRAGON
                // lines show the names that failed.
                if (go != null) System.IO.File.AppendAllText(logPath, "DRAGON " + k + " " + names[k] + Environment.NewLine);
            }
            hallHold = false; hallCine = false;
            // Target and camera are set to the same pose, 12 up and 14 back from pitOrigin at yaw
            // 0 and pitch 24, so the camera starts already at its target.
            targetPos = pitOrigin + new Vector3(0, 12f, -14f);
            targetYaw = yaw = 0f;
            cam.transform.position = targetPos; cam.transform.rotation = Quaternion.Euler(24f, 0, 0);
            yield return new WaitForSecondsRealtime(1.2f);
            tourHideHud = true;
            // The half-second after hiding the HUD lets frames render without it before the
            // capture.
            yield return new WaitForSecondsRealtime(0.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/dragons_sheet.png");
        }

        /// <summary>
        /// Posts the party at (23,26) on the final battle map, facing direction 2. It adds a Dragon
        /// Gem, sets bit 0x40 of register 170, clears bit 0x80 of register 186 and uses the gem.
        /// Three loops follow: watch the gem scene, step and capture each landing, then resolve
        /// every fight without playing it until remains are present.
        /// </summary>
        private IEnumerator GemCallTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore;
            foreach (Beat b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            LoadMap(Array.FindIndex(file.maps, m => m.id == FinalBattleMapId), 23, 26);
            yield return new WaitForSecondsRealtime(1.5f);
            AbortScript(); state = State.Explore;
            Pose(23, 26, 2);
            yield return new WaitForSecondsRealtime(0.5f);
            string gem = ChainTemplate("Dragon Gem");
            party[0].items.Add(new Item { name = gem });
            // Read right after the Add, so this is the index of the new gem.
            int gemSlot = party[0].items.Count - 1;
            vm.R[170] = (byte)(vm.R[170] | 0x40);
            vm.R[186] = (byte)(vm.R[186] & ~0x80);
            UseItemHere(0, gemSlot);
            for (int k = 0; k < 150; k++)
            {
                yield return new WaitForSecondsRealtime(0.7f);
                if (!System.IO.File.Exists("E:/Unity/DragonWars/Tour/noshots"))
                    yield return ShotTo("E:/Unity/DragonWars/Tour/gem_" + k.ToString("000") + ".png");
                if (k % 4 == 0) System.IO.File.AppendAllText(logPath, "GEM " + k + " hallOn " + hallOn + " kind " + hallKind
                    + " beat " + gemBeat + " state " + state + " pending " + (scriptHost != null ? scriptHost.Pending : -9) + Environment.NewLine);
                // Leaves once play returns to Explore with the hall closed, after pass 8.
                if (state == State.Explore && !hallOn && k > 8) break;
                if (state == State.Script && scriptHost != null && scriptHost.Pending != 0)
                {
                    // Pages are answered only while the hall is closed; inside the hall they are
                    // left for the hall to drive.
                    if (!hallOn) { scriptHost.KeyAnswer = 141; scriptHost.Release(); }
                }
                // A finishing script is closed unless the hall is open with hallKind 6.
                if (scriptFinishing && (!hallOn || hallKind != 6)) FinishScript();
            }
            // record where the party stands, then step once per pass and capture each landing
            for (int k = 0; k < 14; k++)
            {
                // Map id is logged as -1 when no map is loaded.
                File.AppendAllText(logPath, "GEM-AFTER " + k + " map " + (map != null ? map.id : -1) + " at " + gx + "," + gy
                    + " dir " + dir + " state " + state + " pending " + (scriptHost != null ? scriptHost.Pending : -9)
                    + " slain " + namtarSlain + " remains " + HasRemains() + " final " + QuestStage("final")
                    + " arena " + arenaOn + " hall " + hallOn + " foes " + foes.Count
                    + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace('\n', ' ') : "") + Environment.NewLine);
                yield return ShotTo("E:/Unity/DragonWars/Tour/gemafter_" + k.ToString("00") + ".png");
                if (state == State.Combat) break;
                // a pending dialog gets a key, otherwise step
                if (state == State.Script && scriptHost != null && scriptHost.Pending > 0) { scriptHost.KeyAnswer = 141; scriptHost.Release(); }
                else if (scriptFinishing) FinishScript();
                else if (state == State.Explore && k >= 1) Step(2);
                yield return new WaitForSecondsRealtime(1.5f);
            }
            // Counts the fights resolved in the last loop; the exit test needs at least one.
            int fights = 0;
            for (int k = 0; k < 150; k++)
            {
                // Any arena cinematic is skipped as soon as it is seen.
                if (arenaCine) arenaSkip = true;
                if (state == State.Combat)
                {
                    fights++;
                    File.AppendAllText(logPath, "GEM-FIGHT " + fights + " group " + scriptFightGroup + " foes " + foes.Count + Environment.NewLine);
                    yield return new WaitForSecondsRealtime(1.0f);
                    // Ends combat with no turns played: foes and actors are cleared. A fight
                    // started by a script is closed as won through ScriptFightOver(true); any
                    // other fight simply returns to Explore.
                    foes.Clear();
                    ClearActors();
                    if (ScriptRunning) ScriptFightOver(true);
                    else state = State.Explore;
                }
                else if (state == State.Script && scriptHost != null && scriptHost.Pending > 0)
                {
                    File.AppendAllText(logPath, "GEM-PAGE " + scriptHost.Snapshot().Replace('\n', ' ') + Environment.NewLine);
                    scriptHost.KeyAnswer = 141; scriptHost.Release();
                }
                else if (scriptFinishing) FinishScript();
                // Stops when the map is gone or changed. It also stops past pass 20, after one or
                // more fights, once in Explore with no arena cinematic or entry and HasRemains
                // true.
                if (map == null || map.id != FinalBattleMapId || (state == State.Explore && fights > 0
                    && !arenaCine && !arenaEntering && k > 20 && HasRemains())) break;
                yield return new WaitForSecondsRealtime(1.0f);
            }
            File.AppendAllText(logPath, "GEM-END fights " + fights + " map " + (map != null ? map.id : -1)
                + " state " + state + " remains " + HasRemains() + Environment.NewLine);
        }

        // The story film's vignette reel: every vignette in the game.
        // filmreel:a,b,c restricts the pass to those FilmOrder ids.
        private IEnumerator FilmReelTour(string logPath, string flag)
        {
            // Plays each vignette in FilmOrder through FilmTourRun, one at a time. For each one it
            // resets arena, script and dialog state, then captures a frame every 0.8 s while a
            // film is on. It gives up after 150 s of real time.
            state = State.Explore;
            SetPaused(false);
            // Unlike the other tours, a missing save is tolerated here and the reel runs from the
            // current state.
            if (System.IO.File.Exists(SavePath(2))) ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(2f);
            AbortScript(); state = State.Explore;
            // a film save: beats off
            foreach (Beat b in Beats) beatsSeen.Add(b.id);
            beatOpenFlag = false;
            FilmsPrime();
            // These four film beats are marked seen after FilmsPrime, together with every Beat
            // above.
            foreach (string k in new string[] { "film_boots", "film_eyes", "film_forge", "film_marrowmeet" }) beatsSeen.Add(k);
            // optional filter
            string only = null;
            int op = flag.IndexOf("filmreel:");
            // Takes the first whitespace-separated token after the nine-character prefix. A flag
            // of "x filmreel:a,b y" gives only = "a,b".
            if (op >= 0) only = flag.Substring(op + 9).Trim().Split(new char[] { ' ', '\n', '\r' })[0];
            FilmsRegister();
            foreach (string id in FilmOrder)
            {
                // Ids must match a comma-separated entry exactly. If the filter is empty, no id
                // matches and every film is skipped.
                if (only != null && Array.IndexOf(only.Split(','), id) < 0) continue;
                while (filmOn) yield return null;
                if (arenaOn) LeaveArena();
                AbortScript(); state = State.Explore;
                beatOpenFlag = false;
                questDlg = null;
                yield return new WaitForSecondsRealtime(0.5f);
                float t0 = Time.unscaledTime;
                int shots = 0;
                bool done = false;
                File.AppendAllText(logPath, "FILM " + id + " start" + Environment.NewLine);
                // The callback sets done, which ends the capture loop below before the timeout.
                StartCoroutine(FilmTourRun(id, () => done = true));
                while (!done && Time.unscaledTime - t0 < 150f)
                {
                    yield return new WaitForSecondsRealtime(0.8f);
                    // Passes where no film is on take no shot, so shot numbers stay consecutive
                    // over film frames only.
                    if (!filmOn) continue;
                    if (System.IO.File.Exists("E:/Unity/DragonWars/Tour/noshots")) continue;
                    // Waiting for the end of the frame makes the capture run after rendering has
                    // finished.
                    yield return new WaitForEndOfFrame();
                    FilmShot("E:/Unity/DragonWars/Tour/film_" + id + "_" + (shots++).ToString("00") + ".png");
                }
                File.AppendAllText(logPath, "FILM " + id + (done ? " done " : " TIMEOUT ") + (Time.unscaledTime - t0).ToString("0.0") + " s, " + shots + " shots, state " + state + " arena " + arenaOn + " map " + (map != null ? map.id : -1) + " at " + gx + "," + gy + Environment.NewLine);
                // On timeout, filmSkipAll is raised and the film gets 2 s to close itself before
                // FilmEnd forces it shut.
                if (!done) { filmSkipAll = true; yield return new WaitForSecondsRealtime(2f); if (filmOn) FilmEnd(); }
            }
        }

        /// <summary>
        /// Loads every map in turn and logs each place with kind 2 and sub 2, along with the text
        /// TavernProbeText builds for it.
        /// </summary>
        private IEnumerator TavernProbeTour(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            if (System.IO.File.Exists(SavePath(2))) ApplySave(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(SavePath(2))));
            yield return new WaitForSecondsRealtime(1.5f);
            foreach (MapData hm in file.maps)
            {
                AbortScript(); state = State.Explore;
                // IndexOf finds the map by reference, so this is the position of hm in file.maps.
                LoadMap(Array.IndexOf(file.maps, hm));
                yield return new WaitForSecondsRealtime(0.3f);
                foreach (Place pl in places)
                {
                    if (pl.kind != 2 || pl.sub != 2) continue;
                    // Carriage returns become spaces and newlines become '|', so each place's text
                    // stays on one log line between the >> and << markers.
                    File.AppendAllText(logPath, "TAVERN map " + hm.id + " " + pl.x + "," + pl.y + " ev " + pl.ev + " party " + party.Length
                        + " >>" + TavernProbeText(pl).Replace('\r', ' ').Replace('\n', '|') + "<<" + Environment.NewLine);
                }
            }
        }
    }
}
