/*
 * Draws the whole IMGUI layer of the game (title screen, exploration HUD with minimap and log, and
 * the hand-off to cutscene, combat and script windows), and holds the helpers that feed it. OnGUI
 * picks one screen per pass in a fixed priority, then lays fade, pause and save-slot overlays on
 * top, all on a 1280x720 canvas scaled to the screen height. Say and SheetSay push text into the
 * shared log that DrawHud shows. Also here are the torchlight-and-boots omen on map 105, built on
 * a cached flood-fill distance grid; pack sorting and auto-arranging with a one-level undo; and
 * the assisted-mode guide that turns story flags into a target map and cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using MScript = MoonSharp.Interpreter.Script;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        #region Core

        /// <summary>
        /// Appends to the shared log and caps it at 60 entries by dropping the oldest, so the 61st
        /// message removes index 0. Setting the scroll to float.MaxValue makes the next scroll view
        /// clamp to its bottom, showing the newest line.
        /// </summary>
        void Say(string s)
        {
            log.Add(s);
            if (log.Count > 60) log.RemoveAt(0);
            logScroll.y = float.MaxValue;
        }

        /// <summary>
        /// Builds the GUI styles once; the null check on title is the guard. This has to run from
        /// inside OnGUI, because Unity only allows GUI.skin to be read during a GUI pass.
        /// </summary>
        void Styles()
        {
            if (title != null) return;
            title = new GUIStyle(GUI.skin.label) { fontSize = 46, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = new Color(0.95f, 0.8f, 0.45f);
            body = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
            body.normal.textColor = new Color(0.92f, 0.9f, 0.85f);
            small = new GUIStyle(body) { fontSize = 14 };
            bold = new GUIStyle(body) { fontStyle = FontStyle.Bold, fontSize = 16 };
            button = new GUIStyle(GUI.skin.button) { fontSize = 17 };
            bar = new GUIStyle();
        }

        void OnGUI()
        {
            if (file == null || map == null) return;
            Styles();
            // Scales a 1280x720 virtual canvas to the screen height and centres it across the
            // width. At 2560x1080, sx is 1.5, the canvas spans 1920 pixels, and the x offset is
            // (2560-1920)/2 = 320.
            float sx = Screen.height / 720f;
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1280f * sx) * 0.5f, 0, 0), Quaternion.identity, new Vector3(sx, sx, 1));
            // While paused or while the slot screen is open, every control drawn below is inert.
            // The pause and slot overlays are drawn last, after GUI.enabled has been restored.
            GUI.enabled = !paused && !slotsOpen;
            // Only one branch runs per pass, in priority order: title, film, hall and arena
            // cutscenes, pit, the special hall, and then the normal HUD unless the tour hides it.
            if (state == State.Title) DrawTitle();
            else if (filmOn) DrawFilm();
            else if (hallCine) DrawHallCine();
            else if (arenaCine) DrawArenaCine();
            else if (pitOn) DrawPit();
            else if (hallOn && hallKind == 6) { if (state == State.Script && !GemCaption() && scriptHost != null && scriptHost.Pending != 0) DrawScript(); }
            else if (!tourHideHud)
            {
                DrawInteractSpots();
                DrawTavernNames();
                // In exploration an open beat replaces the HUD outright. DrawHud also calls
                // DrawBeat itself, so the beat can show over the HUD in other states.
                if (beatOpenFlag && state == State.Explore) DrawBeat(); else DrawHud();
                if (state == State.Explore && sheetOpen) DrawSheet();
                if (state == State.Explore && (rosterHub || rosterMode != 0)) DrawRoster();
                if (state == State.Combat) DrawCombat();
                if (state == State.Script && !hallCine && !ScriptWindowHidden())
                {
                    // While the roster is open it takes the mouse; the scene window is drawn disabled beneath it.
                    if (rosterMode != 0) GUI.enabled = false;
                    DrawScript();
                    // Restores input before the roster is drawn on top of the script window, so
                    // the roster keeps the mouse.
                    GUI.enabled = !paused && !slotsOpen;
                    DrawRoster();
                }
                if (state == State.Defeat) DrawDefeat();
                DrawReelCard();
                DrawFloaters();
                DrawRitual();
                if (pendingTransfer != null) DrawTransferPrompt();
            }
            // Re-enables input so the fade, pause and slot overlays drawn after this point respond
            // even when the HUD was disabled.
            GUI.enabled = true;
            // The fade uses whichever of the two fade values is larger, eased with SmoothStep. The
            // rectangle reaches far past the 1280-wide canvas so it also covers the side bars
            // outside the centred canvas.
            if (Mathf.Max(fade, fadeOut) > 0.001f && state != State.Title)
            {
                GUI.color = new Color(0, 0, 0, Mathf.SmoothStep(0f, 1f, Mathf.Max(fade, fadeOut)));
                GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                GUI.color = Color.white;
            }
            // Pause and slots are mutually exclusive here, and slots are drawn last so they sit
            // above everything else.
            if (paused && !slotsOpen) DrawPause();
            if (slotsOpen) DrawSlots();
        }

        void Box(Rect r) { GUI.DrawTexture(r, panel); }

        // -----------------------------------------------------------------------
        //  Title
        // -----------------------------------------------------------------------
        void DrawTitle()
        {
            // The shade rectangle is oversized for the same reason as the fade: it covers the
            // screen beyond the centred canvas.
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
            GUI.DrawTexture(new Rect(200, 70, 880, 560), panel);
            GUI.Label(new Rect(140, 94, 1000, 80), "DRAGON WARS", title);
            GUIStyle sub = new GUIStyle(small) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            sub.normal.textColor = new Color(0.72f, 0.66f, 0.9f);
            GUI.Label(new Rect(240, 172, 800, 28), "A RE-IMAGINING OF THE 1989 CLASSIC", sub);
            // Shows the intro from just after its first blank line. If Intro has no "\n\n",
            // IndexOf gives -1 and the text starts at index 1.
            GUI.Label(new Rect(240, 222, 800, 210), Intro.Substring(Intro.IndexOf("\n\n") + 2), body);
            GUIStyle tb = new GUIStyle(button) { fontSize = 21, fontStyle = FontStyle.Bold };
            bool haveSaves = HasSaves;
            float bw = 240, gap = 22;
            // Centres the button row on x = 640. With saves there are three buttons, 3*240 + 2*22
            // = 764 wide, so bx = 640 - 382 = 258. Without saves there are two, 502 wide, so bx =
            // 389.
            float bx = 640f - (haveSaves ? bw * 1.5f + gap : bw + gap * 0.5f);
            // Starting a game clears the seen beats and any open beat flag before switching to
            // exploration.
            if (GUI.Button(new Rect(bx, 448, bw, 54), "Begin  (Enter)", tb))
            {
                beatsSeen.Clear();
                beatOpenFlag = false;
                state = State.Explore;
                FastTestStart();
            }
            if (haveSaves && GUI.Button(new Rect(bx + bw + gap, 448, bw, 54), "Load game  (L)", tb)) OpenSlots(false);
            // The Options button sits one slot to the right of Begin, or two when the Load button
            // is shown.
            if (GUI.Button(new Rect(bx + bw * (haveSaves ? 2 : 1) + gap * (haveSaves ? 2 : 1), 448, bw, 54), "Options", tb)) { SetPaused(true); optionsOpen = true; }
            if (GUI.Button(new Rect(540, 584, 200, 34), "Read the manual (PDF)", button)) OpenManual();
            // The manual note disappears once real time passes manualNoteUntil, so the time scale
            // does not affect it.
            if (manualNote.Length > 0 && Time.realtimeSinceStartup < manualNoteUntil)
                GUI.Label(new Rect(240, 618, 800, 24), manualNote, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
            GUIStyle cs = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(240, 528, 800, 28), "W / S  move        A / D  turn        Q / E  sidestep        Space or click  talk, shop, open doors", cs);
            GUI.Label(new Rect(240, 556, 800, 28), "P  places here        C  character sheet        Esc  menu", cs);
            GUIStyle foot = new GUIStyle(small) { alignment = TextAnchor.LowerRight };
            // The build stamp is loaded on every GUI pass. Only the text after the first '|' is
            // shown; a missing stamp, or one without '|', leaves just the version.
            TextAsset stampFile = Resources.Load<TextAsset>("BuildStamp");
            string built = stampFile != null && stampFile.text.Contains("|") ? "   " + stampFile.text.Split('|')[1].Trim() : "";
            GUI.Label(new Rect(700, 670, 560, 40), "v" + Application.version + built, foot);
        }

        // -----------------------------------------------------------------------
        //  Main game screen (exploration)
        // -----------------------------------------------------------------------
        void DrawHud()
        {
            // The finale banner shows only on the final map while FinaleLock holds and no pit or
            // arena scene is running.
            if (FinaleLock && !pitOn && !arenaCine && map != null && map.id == FinalMapId) DrawFinaleBanner();
            Box(new Rect(10, 10, 300, 56));
            GUI.Label(new Rect(20, 14, 290, 24), "Map " + map.id + "   (" + map.width + " x " + map.height + ")", bold);
            // dir indexes "NESW", so 0 is north and it must stay within 0..3.
            GUI.Label(new Rect(20, 36, 290, 24), "Facing " + "NESW"[dir] + "   cell " + gx + "," + gy + "   steps " + steps, small);
            // Map 70 gets a wider box to fit the extra "T: chart" hint appended below.
            Box(new Rect(10, 70, map.id == 70 ? 600 : 520, 28));
            GUI.Label(new Rect(20, 74, 590, 24), "Gold " + gold + "    Space: visit   C: sheet   P: places   J: journal   F1: help" + (map.id == 70 ? "   T: chart" : ""), small);

            if (Assisted && map.id != FinalMapId) DrawObjectiveLine();

            if (placesOpen) DrawPlaces();
            DrawInteractHint();

            // The minimap shows a 15x15 window (view 7 cells each way) centred on the party.
            Rect mm = new Rect(1064, 14, 200, 200);
            Box(new Rect(mm.x - 6, mm.y - 6, mm.width + 12, mm.height + 12));
            // The minimap texture is taken to carry 9 padding cells on every side (18 in total),
            // which keeps the window inside the texture near map edges.
            int padW = map.width + 18;
            int padH = map.height + 18;
            int view = 7;
            int span = 2 * view + 1;
            // Texture coordinates run bottom-up, so the v origin is flipped. On a 32x32 map, padW
            // is 50; with gx = 0, u = (0+9-7)/50 = 0.04 and the window width is 15/50 = 0.3.
            GUI.DrawTextureWithTexCoords(mm, miniTex,
                new Rect((gx + 9 - view) / (float)padW, 1 - (gy + 9 + view + 1) / (float)padH,
                         span / (float)padW, span / (float)padH));
            DrawFinaleBeacon(mm);
            // Hover readout: the cell under the pointer on the chart.
            if (mm.Contains(Event.current.mousePosition) && !journalOpen && !sheetOpen)
            {
                // Each cell is 200/15, about 13.3 pixels. A pointer in column cx maps to tx = gx -
                // 7 + cx, so column 7 is the party's own cell.
                float cs = mm.width / span;
                Vector2 m = Event.current.mousePosition;
                int cx = Mathf.FloorToInt((m.x - mm.x) / cs), cy = Mathf.FloorToInt((m.y - mm.y) / cs);
                int tx = gx - view + cx, ty = gy - view + cy;
                // Window cells that fall outside the map (the padding) get no outline or readout.
                if (tx >= 0 && ty >= 0 && tx < map.width && ty < map.height)
                {
                    // Four 1.5-pixel strips outline the hovered cell.
                    GUI.color = new Color(1f, 0.9f, 0.4f, 0.9f);
                    GUI.DrawTexture(new Rect(mm.x + cx * cs, mm.y + cy * cs, cs, 1.5f), white);
                    GUI.DrawTexture(new Rect(mm.x + cx * cs, mm.y + (cy + 1) * cs - 1.5f, cs, 1.5f), white);
                    GUI.DrawTexture(new Rect(mm.x + cx * cs, mm.y + cy * cs, 1.5f, cs), white);
                    GUI.DrawTexture(new Rect(mm.x + (cx + 1) * cs - 1.5f, mm.y + cy * cs, 1.5f, cs), white);
                    GUI.color = Color.white;
                    // The readout is a dark strip along the bottom edge of the chart.
                    Rect tip = new Rect(mm.x, mm.yMax - 26, mm.width, 26);
                    GUI.color = new Color(0, 0, 0, 0.8f);
                    GUI.DrawTexture(tip, white);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(tip.x + 8, tip.y + 1, tip.width - 16, 24), "Cell " + tx + "," + ty + (tx == gx && ty == gy ? "  (you)" : ""), small);
                }
            }

            for (int i = 0; i < party.Length; i++) DrawCard(party[i], CardRect(i), IsActing(i));

            Rect lr = new Rect(904, 556, 366, 154);
            Box(lr);
            GUILayout.BeginArea(new Rect(lr.x + 8, lr.y + 6, lr.width - 16, lr.height - 12));
            logScroll = GUILayout.BeginScrollView(logScroll);
            // Only the last 14 of the up to 60 stored lines are laid out each frame.
            for (int i = Mathf.Max(0, log.Count - 14); i < log.Count; i++) GUILayout.Label(log[i], small);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Drawn in this order, so each panel sits over the ones before it.
            DrawChart();
            DrawJournal();
            DrawBeat();
            DrawQuest();
            DrawHelp();
            DrawFinale();
            DrawFirstRun();
            DrawBanner();
        }

        /// <summary>
        /// Fills a bar in proportion to v/max, clamped to 0..1. The max is floored at 1 to avoid
        /// dividing by zero. For v = 30 and max = 120, a quarter of the width is filled.
        /// </summary>
        void Meter(Rect r, int v, int max, Texture2D fill)
        {
            GUI.DrawTexture(r, hpBack);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(v / (float)Mathf.Max(1, max)), r.height), fill);
        }

        // Distance of every cell from the cells the host marches out of (6,4 and 6,6).
        void AmbushDistances()
        {
            // Breadth-first flood from both start cells at once. 99 marks a cell not yet reached,
            // and stays on cells that cannot be reached. The map id is stored so the grid is
            // rebuilt when the map changes. The code indexes cell (6,6), so the map must be at
            // least 7x7.
            ambushDist = new int[map.width, map.height];
            ambushDistMap = map.id;
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++) ambushDist[x, y] = 99;
            var q = new Queue<Vector2Int>();
            foreach (Vector2Int c in new[] { new Vector2Int(6, 4), new Vector2Int(6, 6) })
            {
                ambushDist[c.x, c.y] = 0;
                q.Enqueue(c);
            }
            // Direction d = 0..3 steps y-1, x+1, y+1, x-1. The same d is passed to EdgeType, so
            // the two must agree.
            int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
            while (q.Count > 0)
            {
                Vector2Int c = q.Dequeue();
                for (int d = 0; d < 4; d++)
                {
                    // An edge of type 1 is never crossed, so distances follow the corridors rather
                    // than straight lines.
                    if (DungeonBuilder.EdgeType(map, c.x, c.y, d) == 1) continue;
                    int nx = c.x + dx[d], ny = c.y + dy[d];
                    if (nx < 0 || ny < 0 || nx >= map.width || ny >= map.height) continue;
                    if (ambushDist[nx, ny] != 99) continue;
                    ambushDist[nx, ny] = ambushDist[c.x, c.y] + 1;
                    q.Enqueue(new Vector2Int(nx, ny));
                }
            }
        }

        // The host on the march announces itself: a torch glow and boots far down the corridor,
        // growing as it comes.
        void AmbushOmenTick()
        {
            // Off map 105, or before the scene is built, the omen is reset so it can warn again
            // the next time.
            if (map == null || map.id != 105 || vm == null || cam == null || dungeon == null) { ambushWarned = false; return; }
            // The omen is live only in exploration outside the arena, and only while all four
            // flags in block 153 are clear.
            bool hot = !arenaOn && state == State.Explore &&
                       !vm.GetFlag(36, 153) && !vm.GetFlag(110, 153) &&
                       !vm.GetFlag(33, 153) && !vm.GetFlag(34, 153);
            if (ambushDist == null || ambushDistMap != map.id) AmbushDistances();
            // A party outside the grid counts as unreachable (99).
            int d = gx >= 0 && gy >= 0 && gx < map.width && gy < map.height ? ambushDist[gx, gy] : 99;
            // Closeness ramps from 0 at distance 9 to 1 at distance 1 and clamps there. Distance 5
            // gives 1 - 4/8 = 0.5; distance 9 or more gives 0.
            float prox = hot && d < 99 ? Mathf.Clamp01(1f - (d - 1) / 8f) : 0f;
            // The glow light is created once, on first approach, parented to the dungeon, at cell
            // (6,5) between the two start cells.
            if (ambushLight == null && prox > 0f)
            {
                ambushLight = new GameObject("Ambush glow").AddComponent<Light>();
                ambushLight.transform.SetParent(dungeon.transform, false);
                Vector3 c = DungeonBuilder.CellCenter(6, 5);
                ambushLight.transform.position = new Vector3(c.x, 1.6f, c.z);
                ambushLight.type = LightType.Point;
                ambushLight.range = 12;
                ambushLight.color = new Color(1f, 0.55f, 0.22f);
                ambushLight.intensity = 0f;
            }
            if (ambushLight != null)
            {
                float t = Time.unscaledTime;
                // Brightness grows with the square of closeness, times a flicker between 0.58 and
                // 1.12. At prox 0.5 the base is 2.4 * 0.25 = 0.6. Once prox falls to 0 the light
                // stays but goes dark.
                ambushLight.intensity = 2.4f * prox * prox * (0.7f + 0.3f * Mathf.PerlinNoise(t * 6f, 3.1f) + 0.12f * Mathf.Sin(t * 17f));
            }
            // While the omen is still live, the warned flag survives stepping out of range, so the
            // message does not repeat on walking back.
            if (prox <= 0f) { if (!hot) ambushWarned = false; return; }
            // The warning fires first at distance 6 (prox 0.375). Distance 7 gives only 0.25.
            if (!ambushWarned && prox > 0.3f)
            {
                ambushWarned = true;
                Say("Far ahead, torchlight flickers on the stone, and you hear the tramp of many boots.");
                Float("Torchlight ahead... and boots, many of them.", new Vector2(640, 300), new Color(1f, 0.8f, 0.5f), true, 1.3f);
            }
            ambushStep -= Time.unscaledDeltaTime;
            if (ambushStep <= 0f)
            {
                // Boot steps speed up from every 0.5 s at prox 0 to every 0.32 s at prox 1, with
                // volume from 0.05 to 0.35. Near the end, roughly one step in three adds a whoosh.
                ambushStep = 0.50f - 0.18f * prox;
                Sfx.Play("armorhit", 0.05f + 0.30f * prox * prox, 0.5f + 0.08f * UnityEngine.Random.value);
                if (prox > 0.55f && UnityEngine.Random.value < 0.35f) Sfx.Play("whoosh", 0.08f + 0.15f * prox, 0.35f);
            }
        }

        // ---------------------------------------------------------------------------
        //  Character sheet action feedback
        // ---------------------------------------------------------------------------
        void SheetSay(string m)
        {
            // Writes to the log and also sets the note and time the character sheet reads back.
            Say(m);
            sheetNote = m;
            sheetNoteAt = Time.unscaledTime;
        }

        void UndoArrange()
        {
            // One level of undo: each snapshot restores its hero's pack order and the five worn
            // slots, and then the snapshot list is dropped. The detail and give selections are
            // cleared because items may have changed hands.
            if (arrangeUndo == null) return;
            foreach (var snap in arrangeUndo)
            {
                snap.hero.items.Clear();
                snap.hero.items.AddRange(snap.items);
                snap.hero.weapon = snap.weapon; snap.hero.armor = snap.armor; snap.hero.shield = snap.shield;
                snap.hero.helm = snap.helm; snap.hero.cloak = snap.cloak;
            }
            arrangeUndo = null;
            detailItem = null;
            giveItem = null;
            SheetSay("Gear put back the way it was.");
        }

        // Orders each pack: worn gear first, then weapons, armour, scrolls,
        // Dragonstones and the rest. Items move nowhere; undoable like Auto-arrange.
        void SortGear()
        {
            // Every hero is snapshotted before any sorting, including packs that end up unchanged,
            // so undo restores the whole party.
            var snaps = new List<ArrangeSnapshot>();
            int moved = 0;
            foreach (Hero h in party)
            {
                snaps.Add(new ArrangeSnapshot
                {
                    hero = h, items = new List<Item>(h.items),
                    weapon = h.weapon, armor = h.armor, shield = h.shield, helm = h.helm, cloak = h.cloak
                });
                // Packs with fewer than two items cannot change order.
                if (h.items.Count < 2) continue;
                var order = new Dictionary<Item, int>();
                // The original positions are the final tiebreak, which makes the result
                // deterministic even though List.Sort is not stable.
                for (int i = 0; i < h.items.Count; i++) order[h.items[i]] = i;
                var sorted = new List<Item>(h.items);
                sorted.Sort((a, b) =>
                {
                    // The arguments are swapped so that equipped items (true) sort before
                    // unequipped ones.
                    int c = IsEquipped(h, b).CompareTo(IsEquipped(h, a));
                    if (c == 0) c = SortRank(a).CompareTo(SortRank(b));
                    if (c == 0 && a.isArmor && b.isArmor) c = a.ArmorSlot.CompareTo(b.ArmorSlot);
                    if (c == 0) c = string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                    return c != 0 ? c : order[a].CompareTo(order[b]);
                });
                bool changed = false;
                // Compares by reference. Only packs whose order actually changed are rewritten and
                // counted.
                for (int i = 0; i < sorted.Count; i++) if (!ReferenceEquals(sorted[i], h.items[i])) { changed = true; break; }
                if (changed)
                {
                    h.items.Clear();
                    h.items.AddRange(sorted);
                    moved++;
                }
            }
            // When nothing moved, arrangeUndo is left as it was, so an earlier undo stays
            // available.
            if (moved == 0) { SheetSay("Every pack is already in order."); return; }
            arrangeUndo = snaps;
            detailItem = null;
            giveItem = null;
            SheetSay("Sorted " + moved + " pack" + (moved == 1 ? "" : "s") + ": worn gear first, then weapons, armour, scrolls, Dragonstones and the rest.");
        }

        // Hands out the party's gear: one weapon each to whoever gains most from it, armour
        // slot by slot in front-rank order, scrolls to whoever can learn them, Dragonstones to
        // the least loaded caster, and the rest back to its owner where there is room.
        // Undoable.
        void AutoArrange()
        {
            int n = party.Length;
            // The undo snapshot is taken before any pack is touched.
            arrangeUndo = new List<ArrangeSnapshot>();
            foreach (Hero h in party)
                arrangeUndo.Add(new ArrangeSnapshot { hero = h, items = new List<Item>(h.items),
                    weapon = h.weapon, armor = h.armor, shield = h.shield, helm = h.helm, cloak = h.cloak });

            // Every item goes into one pool and remembers its original holder. load counts the
            // items assigned to each hero so far.
            List<Item> all = new List<Item>();
            var owner = new Dictionary<Item, int>();
            for (int i = 0; i < n; i++) foreach (Item it in party[i].items) { all.Add(it); owner[it] = i; }
            var dest = new Dictionary<Item, int>();
            var load = new int[n];
            // A dead hero has capacity 0, so no step can hand them anything.
            int capOf(int i) { return party[i].Alive ? party[i].ItemCapacity : 0; }
            bool FitsPack(int i) { return load[i] < capOf(i); }
            // Keeps an item with its owner if there is room, else gives it to the first living
            // hero with room. If everyone is full it stays with the owner even over capacity.
            int holderFor(int old)
            {
                if (FitsPack(old)) return old;
                for (int i = 0; i < n; i++) if (party[i].Alive && FitsPack(i)) return i;
                return old;
            }
            bool take(Item it, int who)
            {
                if (!FitsPack(who)) return false;
                dest[it] = who;
                load[who]++;
                return true;
            }

            // Weapons first: one each, to whoever gains most over bare fists.
            var weaponWinner = new Dictionary<Item, int>();
            var armorWinner = new Dictionary<Item, int>();
            int wMoved = 0, armMoved = 0, scrMoved = 0, scrKept = 0;
            var weapons = all.FindAll(it => it.isWeapon);
            var armed = new bool[n];
            // Greedy rounds: each round picks the single weapon-hero pair with the largest gain
            // above 0.01. That hero is then marked armed, so no one gets two weapons. The loop
            // stops when no pair gains anything.
            while (true)
            {
                Item best = null;
                int bestHero = -1;
                float bestGain = 0.01f;
                foreach (Item it in weapons)
                {
                    if (dest.ContainsKey(it)) continue;
                    for (int i = 0; i < n; i++)
                    {
                        if (armed[i] || !party[i].Alive || !FitsPack(i)) continue;
                        // Casters gain less from a weapon.
                        float v = (WeaponScore(it, party[i]) - WeaponScore(Items.Fists, party[i])) * (party[i].maxPower > 0 ? 0.6f : 1f);
                        // With the caster factor applied, a raw gain of 10 for a hero with power
                        // counts as 6, so a fighter with a gain of 7 wins instead.
                        if (v > bestGain) { bestGain = v; best = it; bestHero = i; }
                    }
                }
                if (best == null) break;
                take(best, bestHero);
                weaponWinner[best] = bestHero;
                armed[bestHero] = true;
                wMoved++;
            }
            // Armour: each slot's best pieces to the front rank first.
            var rankOrder = new List<int>();
            for (int i = 0; i < n; i++) rankOrder.Add(i);
            // Sorts the party by FrontRank, highest first.
            rankOrder.Sort((x, y) => FrontRank(party[y]).CompareTo(FrontRank(party[x])));
            // For each of the four armour slots, the pieces go out from highest ac down, one per
            // hero, in rank order. A hero whose pack is full is skipped and the piece goes to the
            // next hero.
            for (int a = 0; a < 4; a++)
            {
                int slot = a;
                var pieces = all.FindAll(it => it.isArmor && it.ArmorSlot == slot);
                pieces.Sort((x, y) => y.ac.CompareTo(x.ac));
                int next = 0;
                foreach (int i in rankOrder)
                {
                    if (next >= pieces.Count) break;
                    if (party[i].Alive && FitsPack(i) && take(pieces[next], i))
                    {
                        armorWinner[pieces[next]] = i;
                        armMoved++;
                        next++;
                    }
                }
            }
            // Scrolls: to the best learner of that school who does not know the spell yet,
            // or the one with the lighter pack.
            foreach (Item it in all.FindAll(it => it.IsScroll))
            {
                // A scroll goes to a hero with room who has magic, has skill in its school and
                // does not yet know the spell. Highest skill wins, ties go to the lighter pack.
                // Unmatched scrolls are left for the final owner pass.
                SpellDef sp = Spells.ForScroll(it.scroll);
                int who = -1;
                if (sp != null)
                    for (int i = 0; i < n; i++)
                    {
                        Hero h = party[i];
                        if (!FitsPack(i) || !h.KnowsMagic || h.SkillLv(sp.school) == 0) continue;
                        if (h.spells.Contains(sp)) continue;
                        if (who < 0 || h.SkillLv(sp.school) > party[who].SkillLv(sp.school) ||
                            (h.SkillLv(sp.school) == party[who].SkillLv(sp.school) && load[i] < load[who])) who = i;
                    }
                if (who >= 0) { take(it, who); scrMoved++; }
                else scrKept++;
            }
            // Dragonstones to the least loaded caster.
            foreach (Item it in all.FindAll(it => it.IsDragonstone))
            {
                // Only heroes with power and room qualify. On equal loads the lowest index keeps
                // the stone.
                int who = -1;
                for (int i = 0; i < n; i++)
                {
                    if (party[i].maxPower <= 0 || !FitsPack(i)) continue;
                    if (who < 0 || load[i] < load[who]) who = i;
                }
                if (who >= 0) take(it, who);
            }
            // Everything else stays with its owner, or goes to whoever has room.
            foreach (Item it in all)
                if (!dest.ContainsKey(it)) take(it, holderFor(owner[it]));

            int moved = 0;
            // Every pack and worn slot is emptied and rebuilt from the pool. Gear that won no slot
            // in the passes above comes back unworn.
            foreach (Hero h in party) { h.items.Clear(); h.weapon = h.armor = h.shield = h.helm = h.cloak = null; }
            foreach (Item it in all)
            {
                // Items with no destination (none are left after the owner pass) would fall back
                // to their owner. moved counts only items whose holder changed.
                int who = dest.ContainsKey(it) ? dest[it] : owner[it];
                party[who].items.Add(it);
                if (who != owner[it]) moved++;
                if (weaponWinner.TryGetValue(it, out int wi) && wi == who) party[who].weapon = it;
                if (armorWinner.TryGetValue(it, out int ai) && ai == who) party[who].Wear(it);
            }
            detailItem = null;
            giveItem = null;
            string msg = "Gear sorted: " + wMoved + " weapon" + (wMoved == 1 ? "" : "s") + " and " + armMoved + " armour piece" +
                         (armMoved == 1 ? "" : "s") + " put on, " + moved + " item" + (moved == 1 ? "" : "s") + " changed hands";
            if (scrMoved > 0) msg += ", " + scrMoved + " scroll" + (scrMoved == 1 ? "" : "s") + " sent to a caster who can learn " + (scrMoved == 1 ? "it" : "them");
            if (scrKept > 0) msg += "; " + scrKept + " scroll" + (scrKept == 1 ? "" : "s") + " nobody can use yet stayed put";
            SheetSay(msg + ".");
        }

        /// Fighters rank before casters, then by strength and health.
        static float FrontRank(Hero h)
        {
            // Non-casters get +1000 on top of str*3 + maxHealth. A fighter with str 15 and 40
            // health scores 1085; a caster with str 10 and 30 health scores 60.
            return (h.maxPower > 0 ? 0f : 1000f) + h.str * 3f + h.maxHealth;
        }

        // ---------------------------------------------------------------------------
        //  Assisted mode
        // ---------------------------------------------------------------------------

        public static bool Assisted
        {
            // Stored in PlayerPrefs and on by default (1). Setting it saves at once.
            get { return PlayerPrefs.GetInt("dw_assisted", 1) == 1; }
            set { PlayerPrefs.SetInt("dw_assisted", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// Whether anyone in the party carries an item whose name contains the given text.
        bool PartyHolds(string part)
        {
            // Case-insensitive substring match on item names; items with no name are skipped.
            foreach (Hero h in party)
                if (h.items.Exists(it => it.name != null && it.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            return false;
        }

        /// Whether a map has been explored in this game.
        bool Seen(int mapId) { return exploredByMap.ContainsKey(mapId); }

        /// Flag bit in block 153.
        bool Fl(int bit) { return vm != null && vm.GetFlag(bit, 153); }

        /// Flag bit in block 185.
        bool Fl185(int bit) { return vm != null && vm.GetFlag(bit, 185); }

        /// A guide step counts as done when it is done, or when any later step from
        /// step 10 on is done.
        bool GuideDone(int i)
        {
            // Later steps vouch only from index 10 on. For step 4, finishing step 10 counts it
            // done; for step 11, only steps 12 and up count.
            if (Guide[i].done(this)) return true;
            for (int k = Mathf.Max(i + 1, 10); k < Guide.Length; k++)
                if (Guide[k].done(this)) return true;
            return false;
        }

        /// The first step not yet done, from the top.
        int GuideCurrent()
        {
            // When every step counts as done, the last step is returned rather than an
            // out-of-range index.
            for (int i = 0; i < Guide.Length; i++) if (!GuideDone(i)) return i;
            return Guide.Length - 1;
        }

        /// Where the guide sends the party; when the target lies on another map that is
        /// reached by sea from here, the sea step on this map instead.
        bool GuideTarget(out int tm, out int tx, out int ty)
        {
            seaLead = null;
            if (!GuideTargetBase(out tm, out tx, out ty)) return false;
            // When the target lies on another map and SeaStep yields a cell here, the target
            // becomes that cell on the current map.
            if (map != null && tm != map.id && SeaStep(tm, out int sx, out int sy)) { tm = map.id; tx = sx; ty = sy; }
            return true;
        }

        bool GuideTargetBase(out int tm, out int tx, out int ty)
        {
            // Starts at -1. Cases that set only tm leave tx and ty at -1, naming a map with no
            // cell. Not assisted, no vm, or a step index with no case returns false.
            tm = -1; tx = -1; ty = -1;
            if (!Assisted || vm == null) return false;
            switch (GuideCurrent())
            {
                case 2:
                    tm = 84; tx = 5; ty = 9;
                    break;
                case 3:
                    tm = 78; tx = 5; ty = 4;
                    break;
                case 4:
                    tm = FinalMapId; tx = 5; ty = 14;
                    break;
                case 0:
                    tm = 70; break;
                case 1:
                    tm = 80; break;
                case 5:
                    tm = 91; tx = 5; ty = 4; break;
                case 6:
                    tm = 85; tx = 4; ty = 3;
                    break;
                case 7:
                    // With flag 14 set, the target depends on whether anyone carries an item named
                    // with "Skull". Without the flag, only map 86 is given.
                    if (Fl(14) && !PartyHolds("Skull")) { tm = FinalMapId; tx = 5; ty = 13; }
                    else if (Fl(14)) { tm = 86; tx = 5; ty = 7; }
                    else tm = 86;
                    break;
                case 8:
                    // The cell chosen depends on which map the party is on now, and on map 90 also
                    // on flag 1 in block 185.
                    if (map != null && map.id == 108) { tm = 108; tx = 7; ty = 7; }
                    else if (!Fl185(1) && map != null && map.id == 90) { tm = 90; tx = 6; ty = 4; }
                    else if (map != null && map.id == 90) { tm = 90; tx = 5; ty = 9; }
                    else tm = 90;
                    break;
                case 9:
                    tm = 74;
                    break;
                case 10:
                    tm = 74; tx = 5; ty = 8;
                    break;
                case 11:
                    tm = FinalBattleMapId; tx = 15; ty = 9;
                    break;
                case 12:
                    tm = FinalMapId;
                    break;
                default:
                    return false;
            }
            return true;
        }
        #endregion
    }
}
