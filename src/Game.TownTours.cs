/*
 * Drives scripted tours of the running game for inspection. Each tour puts the game back into
 * exploring, loads a save or a map, poses or walks the party and waits in real time. It then
 * answers the script host's pending reads and appends what it saw to the log at logPath, saving
 * screenshots under TourDir. The tours share Game's state, places, party, gold and scriptHost, so
 * each one overwrites what the previous one left. Prompts are handled the same way throughout:
 * poll scriptHost.Pending, set KeyAnswer or YesAnswer, then call Release. The ship tours first
 * sweep every map with id 70 or more to collect docks, then revisit each dock and try its menu
 * options, one reload per option.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DragonWars.Vm;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Loads the base save, then stages a fight against each named foe
        // and takes a screenshot of it.
        private IEnumerator FoeView(string logPath)
        {
            // State and pause are reset before the save is applied, so the load starts from plain
            // exploring and not from a menu or fight left by an earlier tour.
            state = State.Explore;
            SetPaused(false);
            ApplySave(
                JsonUtility.FromJson<SaveData>(File.ReadAllText(TourDir + "saves/base.json")));
            // WaitForSecondsRealtime ignores Time.timeScale, so these waits still elapse even if
            // the game is paused; the three seconds let the loaded save settle before any script
            // it started is cut off.
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            // The same foe text appears three times, so the same foe is staged three times; the
            // frame count in the screenshot name keeps the three files from overwriting each
            // other.
            foreach (var name in new[] { "drunk", "drunk", "drunk" })
            {
                var mt = Bestiary.ForText(name);
                // A name the Bestiary cannot resolve is logged and skipped, so one bad name does
                // not stop the rest of the list.
                if (mt == null)
                {
                    File.AppendAllText(logPath, "no foe for " + name + Environment.NewLine);
                    continue;
                }
                // The map is reloaded on every pass so each fight starts from the same square,
                // 25,5 on the map whose id is 71.
                LoadMap(Array.FindIndex(
                        @file.maps, m => m.id == 71),
                    25,
                    5);
                yield return new WaitForSecondsRealtime(2f);
                AbortScript(); // the entry script may itself open a screen
                state = State.Explore;
                // Posing only after the script abort and the state reset means the facing set here
                // is not changed again by the entry script.
                Pose(25, 5, 2);
                // forcedFoes must be set before StartCombat; the fight is built from three copies
                // of the same monster type.
                forcedFoes = new List<MonsterType> { mt, mt, mt };
                StartCombat();
                // Four seconds of real time pass before the shot so the fight scene has time to
                // appear.
                yield return new WaitForSecondsRealtime(4f);
                yield return ShotTo(
                    TourDir + "foe_" + name.Replace(' ', '_') + "_" + Time.frameCount + ".png");
                // Clearing foes and going back to exploring lets the next pass reload the map
                // without the previous fight still active.
                state = State.Explore;
                foes.Clear();
            }
        }

        // Crowd walkers, close-ups and the talk squares of a few maps, with
        // a log of places and skinned-mesh materials.
        private IEnumerator NpcView(string logPath)
        {
            state = State.Explore;
            SetPaused(false);
            ApplySave(
                JsonUtility.FromJson<SaveData>(File.ReadAllText(TourDir + "saves/base.json")));
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            // Loads map 71 at square 19,7 after the save has settled, then repeats the abort and
            // reset because entering the map can start its own script.
            LoadMap(Array.FindIndex(@file.maps, m => m.id == 71), 19, 7);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            tourHideHud = false;
            Pose(19, 7, 0);
            yield return new WaitForSecondsRealtime(0.8f);
            // Only walkers within 6 world units of the camera are switched to walking: 36 is the
            // square of 6, compared against sqrMagnitude to avoid a square root.
            foreach (var f in UnityEngine.Object.FindObjectsOfType<Scenery.Folk>())
            {
                if ((f.transform.position - Camera.main.transform.position).sqrMagnitude < 36f)
                {
                    f.walking = true;
                    f.faceCamera = false;
                }
            }
            // Each NpcHuman's grandparent name is logged with its Gap value, so the log lines can
            // be matched to the screenshots that follow.
            foreach (var np in UnityEngine.Object.FindObjectsOfType<NpcHuman>())
            {
                File.AppendAllText(
                    logPath,
                    "gap walking " + np.transform.parent.parent.name + ": " + np.Gap()
                    + Environment.NewLine);
            }
            // Eight shots spaced about 0.11 seconds apart cover roughly 0.9 seconds of the walk
            // cycle.
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForSecondsRealtime(0.11f);
                yield return ShotTo(TourDir + "walk_" + i + ".png");
            }
            LoadMap(System.Array.FindIndex(@file.maps, m => m.id == 72), 10, 14);
            yield return new WaitForSecondsRealtime(3f);
            AbortScript();
            state = State.Explore;
            // DebugHold is set just before the close-ups, and the shown code leaves it set for the
            // rest of the tour.
            NpcHuman.DebugHold = true;
            // Two facings, 0 and 3, are shot from the same square 10,14 on map 72, with a 1.2
            // second wait after each Pose before its shot.
            foreach (int d in new[] { 0, 3 })
            {
                Pose(10, 14, d);
                yield return new WaitForSecondsRealtime(1.2f);
                yield return ShotTo(TourDir + "close_" + d + ".png");
            }
            // Each listed map id is looked up by id rather than by position; an id missing from
            // @file.maps gives -1 and is skipped.
            foreach (int id in new[] { 71, 72, 76, 78, 80 })
            {
                int mi = Array.FindIndex(@file.maps, m => m.id == id);
                if (mi < 0)
                {
                    continue;
                }

                // Square 1,1 is only a loading position; the shots below re-pose the party at each
                // talk square.
                LoadMap(mi, 1, 1);
                yield return new WaitForSecondsRealtime(3f);
                AbortScript();
                state = State.Explore;
                // Each place is logged as "x,y kind label", comma-separated, giving one line per
                // map that names every place the shots below may show.
                File.AppendAllText(
                    logPath,
                    "map " + id + " places: " + string.Join(
                        ", ",
                        places.ConvertAll(
                                q => q.x + "," + q.y + " " + q.kind + " " + q.label)
                            .ToArray())
                    + Environment.NewLine);
                // Every skinned mesh in the scene is logged, including ones left from earlier maps
                // that are still loaded.
                var skinned = UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>();
                for (int a = 0; a < skinned.Length; a++)
                {
                    var r = skinned[a];
                    // At most 60 blend shape names are written per mesh; a mesh with 80 shapes
                    // logs the count 80 but only the names of shapes 0 to 59.
                    if (r.sharedMesh != null && r.sharedMesh.blendShapeCount > 0)
                    {
                        File.AppendAllText(
                            logPath,
                            "blend " + r.name + " " + r.sharedMesh.blendShapeCount + ": "
                            + string.Join(
                                ",",
                                Enumerable.Range(
                                        0,
                                        Math.Min(60, r.sharedMesh.blendShapeCount))
                                    .Select(i => r.sharedMesh.GetBlendShapeName(i)))
                            + Environment.NewLine);
                    }
                    // The material test relies on Unity's Object bool conversion, which is false
                    // for a null or destroyed material, so empty slots log "null" instead of
                    // throwing; the texture test does the same.
                    foreach (var mt in r.sharedMaterials)
                    {
                        File.AppendAllText(
                            logPath,
                            "mat " + r.name + " | " + (mt
                                ? mt.name + " shader=" + mt.shader.name
                                    + " sup=" + mt.shader.isSupported
                                    + " tex=" + (mt.mainTexture
                                        ? mt.mainTexture.name + " "
                                            + mt.mainTexture.width
                                        : "NULL")
                                    + " col=" + mt.color
                                : "null")
                            + Environment.NewLine);
                    }
                }
                foreach (var q in places)
                {
                    // Only places of kind 2 or 4 are photographed.
                    if (q.kind == 2 || q.kind == 4)
                    {
                        // Each tuple is an x offset, a y offset and a facing. For a place at 5,7
                        // the party is posed at 5,8 facing 0, 5,6 facing 2, 4,7 facing 1 and 6,7
                        // facing 3, one shot each.
                        foreach (var o in new[] {
                            (0, 1, 0), (0, -1, 2), (-1, 0, 1), (1, 0, 3) })
                        {
                            Pose(q.x + o.Item1, q.y + o.Item2, o.Item3);
                            yield return new WaitForSecondsRealtime(0.9f);
                            yield return ShotTo(TourDir + "tour_" + id + "_" + q.x + "_" + q.y + "_" + o.Item3 + ".png");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs HealTourOld in full by yielding its enumerator, so its waits and shots happen
        /// inside this coroutine.
        /// </summary>
        private IEnumerator HealTour(string logPath)
        {
            yield return HealTourOld(logPath);
        }

        // Stands the party, worn down, in front of the first healer found
        // and answers its prompts, logging health and gold before and after.
        private IEnumerator HealTourOld(string logPath)
        {
            // Only map 71 is listed, and the break at the end of the body stops after the first
            // map that has a healer.
            foreach (var mid in new[] { 71 })
            {
                int mi = Array.FindIndex(@file.maps, m => m.id == mid);
                if (mi < 0)
                {
                    continue;
                }

                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                // The -1,-1 arguments are passed through to LoadMap unchanged; the party is posed
                // explicitly once a healer is found.
                LoadMap(mi, -1, -1);
                yield return new WaitForSecondsRealtime(1.2f);
                Place healer = null;
                foreach (var q in places)
                {
                    // The healer is the first place of kind 2 whose sub is 1; places of kind 2
                    // with other sub values are passed over.
                    if (q.kind == 2 && q.sub == 1)
                    {
                        healer = q;
                        break;
                    }
                }

                if (healer == null)
                {
                    File.AppendAllText(logPath, "map " + mid + ": no healer" + Environment.NewLine);
                    continue;
                }

                tourHideHud = false;
                // Gold and health are set after the map load so the before-and-after log shows
                // only what the healer changed.
                gold = 500;
                foreach (var p in party)
                {
                    // Health and stun drop to a quarter of their maximum, but never below 1: a
                    // maximum of 30 gives 7 by integer division, and a maximum of 3 gives 0, which
                    // is raised to 1.
                    p.health = Mathf.Max(1, p.maxHealth / 4);
                    p.stun = Mathf.Max(1, p.maxStun / 4);
                }

                File.AppendAllText(
                    logPath,
                    "map " + mid + " healer '" + healer.label + "' ev " + healer.ev + " hp before "
                    + party[0].health + "/" + party[0].maxHealth + " gold " + gold
                    + Environment.NewLine);
                // Posing on the healer's square and then calling WalkTo on the same place is how
                // the party is brought onto the square that triggers its script.
                Pose(healer.x, healer.y, 0);
                yield return new WaitForSecondsRealtime(0.4f);
                WalkTo(healer, false);
                for (int step = 0; step < 9; step++)
                {
                    // Polls in 0.1 second steps for up to 4 seconds, about 40 polls, and stops
                    // early once a script is waiting on input.
                    for (float t = 0; t < 4f && !(state == State.Script && scriptHost != null && scriptHost.Pending != 0); t += 0.1f)
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                    }

                    // A pending value of -9 in the log means there was no script host at all, as
                    // distinct from a host with nothing pending.
                    File.AppendAllText(
                        logPath,
                        "  step " + step + " state " + state + " pending "
                        + (scriptHost != null ? scriptHost.Pending : -9) + " text: "
                        + ((state == State.Script && scriptHost != null)
                            ? scriptHost.Snapshot().Replace("\n", " | ")
                            : "-")
                        + Environment.NewLine);
                    yield return ShotTo(TourDir + mid + "_heal_" + step + ".png");
                    // Once the script has nothing left to ask, the talk is over and the loop stops
                    // before the ninth step.
                    if (scriptHost == null || scriptHost.Pending == 0)
                    {
                        break;
                    }

                    // A pending value of 3 is answered with a key. From step 4 onward the fixed
                    // 0x9b is sent; before that the menu text is read to choose the key.
                    if (scriptHost.Pending == 3)
                    {
                        // the first menu's first option, whatever it is called
                        var m = System.Text.RegularExpressions.Regex.Match(
                            scriptHost.Snapshot(), @"(?m)^\s*([A-Za-z0-9])\)\s");
                        // Used when no "X)" line exists: the menu is split into lines and the
                        // first blank line is found.
                        var items = scriptHost.Snapshot().Split('\n');
                        int blank = Array.FindIndex(
                            items, l => l.Trim().Length == 0);
                        // otherwise the first line after the first blank one
                        string nonGold = blank < 0 ? null : Array.Find(
                            items,
                            l => Array.IndexOf(items, l) > blank
                                 && l.Trim().Length > 0);
                        // Menu keys are sent with the high bit set on the uppercase character: "b)
                        // Heal" gives 'B', 0x42, and 0x80 | 0x42 is 0xC2.
                        scriptHost.KeyAnswer = step >= 4
                            ? 0x9b
                            : (m.Success
                                   ? 0x80 | char.ToUpperInvariant(
                                       m.Groups[1].Value[0])
                                   : (nonGold != null
                                         ? 0x80
                                           | char.ToUpperInvariant(
                                               nonGold.Trim()[0])
                                         : 0x8d));
                    }
                    else if (scriptHost.Pending == 2)
                    {
                        // A pending value of 2 takes the yes answer rather than a key.
                        scriptHost.YesAnswer = true;
                    }
                    else
                    {
                        // Any other pending kind gets the fixed 0x8d key.
                        scriptHost.KeyAnswer = 0x8d;
                    }

                    // Release is called only after the answer is set, so the script reads the new
                    // answer when it resumes.
                    scriptHost.Release();
                    yield return new WaitForSecondsRealtime(0.8f);
                }
                // One more second of real time lets the healer's effect on health and gold land
                // before the after line is logged.
                yield return new WaitForSecondsRealtime(1f);
                File.AppendAllText(
                    logPath,
                    "  after: state " + state + " hp " + party[0].health + "/"
                    + party[0].maxHealth + " stun " + party[0].stun + " gold " + gold
                    + Environment.NewLine);
                break;
            }
        }

        // Walks to the first talk square of map 71 and answers the shop
        // prompts with a fixed key sequence, logging gold and items.
        private IEnumerator ShopTour(string logPath)
        {
            // The map with id 71 is found by id; the shop is looked up in places once the map is
            // loaded.
            int mi = Array.FindIndex(@file.maps, m => m.id == 71);
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(mi, -1, -1);
            yield return new WaitForSecondsRealtime(1f);
            tourHideHud = false;
            gold = 500;

            Place shop = null;
            foreach (var q in places)
            {
                // The shop is simply the first place of kind 2 on the map, whatever its sub value.
                if (q.kind == 2)
                {
                    shop = q;
                    break;
                }
            }

            // With no kind 2 place the tour logs and ends, since there is nothing to walk to.
            if (shop == null)
            {
                File.AppendAllText(logPath, "no shop" + Environment.NewLine);
                yield break;
            }

            Pose(shop.x, shop.y, 0);
            yield return new WaitForSecondsRealtime(0.4f);
            WalkTo(shop, false);
            for (int step = 0; step < 11; step++)
            {
                // give the script time to reach its next read
                for (float t = 0; t < 4f && !(state == State.Script && scriptHost != null && scriptHost.Pending != 0); t += 0.1f)
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                }
                File.AppendAllText(
                    logPath,
                    "shop step " + step + " pending " + (scriptHost != null ? scriptHost.Pending : -9)
                    + " title '" + (scriptHost != null ? scriptHost.Title : "") + "' text: "
                    + (scriptHost != null ? scriptHost.Snapshot().Replace("\n", " | ") : "-")
                    + Environment.NewLine);
                yield return ShotTo(TourDir + "71_shop_" + step + ".png");
                // Gold and the first party member's items are logged after every step, so the log
                // shows which answer changed them.
                File.AppendAllText(
                    logPath,
                    "  gold " + gold + " T-Rex items: "
                    + string.Join(",", party[0].items.ConvertAll(i => i.name)) + Environment.NewLine);
                if (scriptHost == null || scriptHost.Pending == 0)
                {
                    break;
                }

                // Keys are sent by step: 177 at step 0, 194 at step 1, 193 at steps 2 and 3, and
                // 155 at every later step up to the eleventh.
                scriptHost.KeyAnswer = step == 0 ? 177
                               : (step == 1 ? 194
                                            : (step == 2 ? 193
                                                         : (step == 3 ? 193 : 155)));
                scriptHost.Release();
                yield return new WaitForSecondsRealtime(0.6f);
            }
        }

        // Finds every ship dock and tries each option of its menu in turn.
        private IEnumerator ShipAllTour(string logPath)
        {
            // Each dock is packed into a Vector3Int as map id in x, square x in y and square y in
            // z.
            var docks = new List<Vector3Int>();
            foreach (var mp in @file.maps)
            {
                // Maps with id below 70 are skipped by the sweep, so their Ship places are never
                // tried.
                if (mp.id < 70)
                {
                    continue;
                }

                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                // Each map is loaded only long enough for places to fill; the label "Ship" must
                // match exactly, case included.
                LoadMap(Array.IndexOf(@file.maps, mp), -1, -1);
                yield return new WaitForSecondsRealtime(0.4f);
                for (int i = 0; i < places.Count; i++)
                {
                    if (places[i].label == "Ship")
                    {
                        docks.Add(new Vector3Int(mp.id, places[i].x, places[i].y));
                    }
                }
            }
            File.AppendAllText(
                logPath, "ship docks found: " + docks.Count + Environment.NewLine);
            foreach (var d in docks)
            {
                File.AppendAllText(
                    logPath, "== dock map " + d.x + " at " + d.y + "," + d.z + Environment.NewLine);
                var letters = new List<char>();
                // Up to eight passes per dock, one menu option per pass, with the map reloaded
                // every time so each option starts from the same dock.
                for (int pass = 0; pass < 8; pass++)
                {
                    state = State.Explore;
                    SetPaused(false);
                    sheetOpen = false;
                    placesOpen = false;
                    // Any script left from the previous option is aborted and given 1.2 seconds
                    // before the reload, so the old menu cannot answer for the new pass.
                    AbortScript();
                    yield return new WaitForSecondsRealtime(1.2f);
                    state = State.Explore;
                    LoadMap(Array.FindIndex(@file.maps, m => m.id == d.x), -1, -1);
                    yield return new WaitForSecondsRealtime(0.6f);
                    // The dock is found again by its stored square and label after each reload; if
                    // it is gone, the remaining options for this dock are dropped.
                    var dock = places.Find(q => q.x == d.y && q.y == d.z && q.label == "Ship");
                    if (dock == null)
                    {
                        break;
                    }

                    Pose(dock.x, dock.y, 0);
                    yield return new WaitForSecondsRealtime(0.3f);
                    // aim the VM at the dock and start its enter script directly
                    SyncToVm(dock.x, dock.y, 0);
                    // The slot is copied into a local before the lambda so the started script uses
                    // this pass's value.
                    int dslot = dock.ev + 1;
                    StartScript(() => vm.RunSlot(dslot));
                    {
                        float t = 0;
                        // Waits in 0.1 second steps for up to 6 seconds, and only a pending value
                        // of 3, a menu read, ends the wait early.
                        while (t < 6f && !(state == State.Script && scriptHost != null && scriptHost.Pending == 3))
                        {
                            yield return new WaitForSecondsRealtime(0.1f);
                            t += 0.1f;
                        }
                    }
                    // No menu within 6 seconds means this dock cannot be driven, so its state is
                    // logged and its later passes are skipped.
                    if (scriptHost == null || scriptHost.Pending != 3)
                    {
                        File.AppendAllText(
                            logPath,
                            "  no menu (state " + state + " pending " + (scriptHost != null ? scriptHost.Pending : -9)
                            + " running " + ScriptRunning + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace('\n', '|') : "") + ")"
                            + Environment.NewLine);
                        break;
                    }

                    string menu = scriptHost.Snapshot();
                    // The menu letters are read once, on pass 0; later passes reuse them and
                    // assume the menu is unchanged.
                    if (pass == 0)
                    {
                        File.AppendAllText(
                            logPath, "  menu: " + menu.Replace('\n', '|') + Environment.NewLine);
                        // the menu's own letters: "X) text" lines below the title
                        var lines = menu.Split('\n');
                        bool first = false;
                        foreach (var raw in lines)
                        {
                            string l = raw.Trim();
                            if (l.Length == 0)
                            {
                                continue;
                            }

                            // The first non-blank line is taken as the title and skipped; the
                            // first character of every later non-blank line becomes a key, so
                            // "Ship", "A) Sail", "B) Leave" gives A and B.
                            if (!first)
                            {
                                first = true;
                                continue;
                            }

                            letters.Add(char.ToUpperInvariant(l[0]));
                        }

                        // If the menu had no lines after its title, the eight letters A to H are
                        // tried in order.
                        if (letters.Count == 0)
                        {
                            foreach (char c in "ABCDEFGH")
                            {
                                letters.Add(c);
                            }
                        }
                    }

                    // Once every letter has been tried, the dock is done; with letters A and B,
                    // pass 2 stops here.
                    if (pass >= letters.Count)
                    {
                        break;
                    }

                    char key = letters[pass];
                    // Setting the high bit on the letter forms the key; 'A', 0x41, is sent as
                    // 0xC1.
                    scriptHost.KeyAnswer = 0x80 | key;
                    scriptHost.Release();
                    yield return new WaitForSecondsRealtime(2.5f);
                    // let any follow-up prompt resolve (declines, returns)
                    for (int extra = 0; extra < 4 && state == State.Script && scriptHost != null && scriptHost.Pending != 0; extra++)
                    {
                        scriptHost.KeyAnswer = 0x8d;
                        scriptHost.YesAnswer = true;
                        scriptHost.Release();
                        yield return new WaitForSecondsRealtime(1f);
                    }
                    // The log records where the option left the party: state, current map id (or
                    // -1), square gx,gy and facing.
                    File.AppendAllText(
                        logPath,
                        "  option " + key + " -> state " + state + " map " + (map != null ? map.id : -1)
                        + " at " + gx + "," + gy + " dir " + dir + Environment.NewLine);
                }
            }
        }

        // Like ShipAllTour, with the facing and a single option read from the
        // tour flag, and optionally walking back onto the ship after landing.
        IEnumerator ShipBackTour(string logPath)
        {
            // The facing comes from a "shipback" entry in the tour flag file, one digit; without
            // one it stays 0, so "shipback 3" poses the party facing 3 at every dock.
            int shipDir = 0;
            var sm = System.Text.RegularExpressions.Regex.Match(
                File.ReadAllText(TourFlag), @"shipback\s+(\d)");
            if (sm.Success)
            {
                shipDir = int.Parse(sm.Groups[1].Value);
            }
            File.AppendAllText(logPath, "facing " + shipDir + Environment.NewLine);
            var docks = new List<Vector3Int>();
            foreach (var mp in @file.maps)
            {
                if (mp.id < 70)
                {
                    continue;
                }

                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                placesOpen = false;
                LoadMap(Array.IndexOf(@file.maps, mp), -1, -1);
                yield return new WaitForSecondsRealtime(0.4f);
                for (int i = 0; i < places.Count; i++)
                {
                    if (places[i].label == "Ship")
                    {
                        docks.Add(new Vector3Int(mp.id, places[i].x, places[i].y));
                    }
                }
            }
            File.AppendAllText(logPath, "ship docks found: " + docks.Count + Environment.NewLine);
            // The loop runs by index with docks.Count read each time, so docks added on landing
            // are visited later in the same run; a foreach would throw when the list grows.
            for (int di = 0; di < docks.Count; di++)
            {
                var d = docks[di];
                // The "only=" option is read again for each dock; when it holds one capital
                // letter, only docks on map 80 are tried and only that letter is sent.
                var om = System.Text.RegularExpressions.Regex.Match(
                    File.ReadAllText(TourFlag), @"only=([A-Z])");
                if (om.Success && d.x != 80)
                {
                    continue;
                }
                File.AppendAllText(logPath, "== dock map " + d.x + " at " + d.y + "," + d.z + Environment.NewLine);
                var letters = new List<char>();
                for (int pass = 0; pass < 8; pass++)
                {
                    state = State.Explore;
                    SetPaused(false);
                    sheetOpen = false;
                    placesOpen = false;
                    AbortScript();
                    yield return new WaitForSecondsRealtime(1.2f);
                    state = State.Explore;
                    LoadMap(Array.FindIndex(@file.maps, m => m.id == d.x), -1, -1);
                    yield return new WaitForSecondsRealtime(0.6f);
                    var dock = places.Find(q => q.x == d.y && q.y == d.z && q.label == "Ship");
                    if (dock == null)
                    {
                        break;
                    }

                    Pose(dock.x, dock.y, shipDir);
                    yield return new WaitForSecondsRealtime(0.3f);
                    // With "walk" in the flag the party walks onto the dock; otherwise its script
                    // is started directly at slot ev + 1 after syncing the VM with the chosen
                    // facing.
                    if (File.ReadAllText(TourFlag).Contains("walk"))
                    {
                        WalkTo(dock, false);
                    }
                    else
                    {
                        SyncToVm(dock.x, dock.y, shipDir);
                        int dslot = dock.ev + 1;
                        StartScript(() => vm.RunSlot(dslot));
                    }
                    {
                        float t = 0;
                        // Either way, the tour waits up to 6 seconds for a pending value of 3
                        // before treating the dock as having no menu.
                        while (t < 6f && !(state == State.Script && scriptHost != null && scriptHost.Pending == 3))
                        {
                            yield return new WaitForSecondsRealtime(0.1f);
                            t += 0.1f;
                        }
                    }
                    if (scriptHost == null || scriptHost.Pending != 3)
                    {
                        File.AppendAllText(
                            logPath,
                            "  no menu (state " + state + " pending " + (scriptHost != null ? scriptHost.Pending : -9)
                            + " running " + ScriptRunning + " text: " + (scriptHost != null ? scriptHost.Snapshot().Replace('\n', '|') : "") + ")"
                            + Environment.NewLine);
                        break;
                    }
                    string menu = scriptHost.Snapshot();
                    if (pass == 0)
                    {
                        File.AppendAllText(
                            logPath, "  menu: " + menu.Replace('\n', '|') + Environment.NewLine);
                        var lines = menu.Split('\n');
                        bool first = false;
                        foreach (var raw in lines)
                        {
                            string l = raw.Trim();
                            if (l.Length == 0)
                            {
                                continue;
                            }
                            if (!first)
                            {
                                first = true;
                                continue;
                            }
                            letters.Add(char.ToUpperInvariant(l[0]));
                        }
                        if (letters.Count == 0)
                        {
                            foreach (char c in "ABCDEFGH") letters.Add(c);
                        }
                    }
                    // With "only=" set, the single given letter is sent on pass 0 and the dock is
                    // left on pass 1.
                    if (pass >= letters.Count || (om.Success && pass > 0))
                    {
                        break;
                    }
                    char key = letters[pass];
                    // The flag letter replaces the parsed one, but the parsed letters still supply
                    // the count checked above.
                    if (om.Success) key = om.Groups[1].Value[0];
                    scriptHost.KeyAnswer = 0x80 | key;
                    scriptHost.Release();
                    yield return new WaitForSecondsRealtime(2.5f);
                    for (int extra = 0; extra < 4 && state == State.Script && scriptHost != null && scriptHost.Pending != 0; extra++)
                    {
                        scriptHost.KeyAnswer = 0x8d;
                        scriptHost.YesAnswer = true;
                        scriptHost.Release();
                        yield return new WaitForSecondsRealtime(1f);
                    }
                    // After landing, any Ship place on the current map that is not yet in docks is
                    // added. The Exists check on map id and square prevents duplicates, so the
                    // loop ends once no new docks turn up.
                    if (map != null)
                    {
                        for (int i = 0; i < places.Count; i++)
                        {
                            if (places[i].label == "Ship"
                                && !docks.Exists(q => q.x == map.id && q.y == places[i].x && q.z == places[i].y))
                            {
                                docks.Add(new Vector3Int(map.id, places[i].x, places[i].y));
                                File.AppendAllText(
                                    logPath,
                                    "  new dock found on landing: map " + map.id + " at "
                                    + places[i].x + "," + places[i].y + Environment.NewLine);
                            }
                        }
                    }
                    File.AppendAllText(
                        logPath,
                        "  option " + key + " -> state " + state + " map " + (map != null ? map.id : -1)
                        + " at " + gx + "," + gy + " dir " + dir + Environment.NewLine);
                    // with the round flag, walk back onto the nearest Ship square
                    if (state == State.Explore
                        && File.ReadAllText(TourFlag).Contains("round"))
                    {
                        Place back = null;
                        foreach (var q in places)
                        {
                            if (q.label == "Ship")
                            {
                                // The nearest Ship place is chosen by grid distance, the sum of
                                // the x and y differences: from 10,4 a ship at 12,7 is 5 away. On
                                // a tie the first one found is kept, because the comparison is
                                // strict.
                                if (back == null
                                    || Mathf.Abs(q.x - gx) + Mathf.Abs(q.y - gy)
                                       < Mathf.Abs(back.x - gx) + Mathf.Abs(back.y - gy))
                                {
                                    back = q;
                                }
                            }
                        }
                        if (back != null)
                        {
                            WalkTo(back, false);
                            float t = 0;
                            // The walk back gets up to 8 seconds to reach any pending read, and
                            // that read is logged but not answered.
                            while (t < 8f && !(state == State.Script && scriptHost != null && scriptHost.Pending != 0))
                            {
                                yield return new WaitForSecondsRealtime(0.1f);
                                t += 0.1f;
                            }
                            File.AppendAllText(
                                logPath,
                                "    walk back onto ship at " + back.x + "," + back.y + " -> state " + state
                                + " pending " + (scriptHost != null ? scriptHost.Pending : -9) + " text: "
                                + (scriptHost != null ? scriptHost.Snapshot().Replace('\n', '|') : "") + Environment.NewLine);
                        }
                        else
                        {
                            // The party landed on a map with no Ship place, so there is nothing to
                            // walk back to.
                            File.AppendAllText(
                                logPath,
                                "    no ship place near landing" + Environment.NewLine);
                        }
                    }
                }
            }
        }
    }
}
