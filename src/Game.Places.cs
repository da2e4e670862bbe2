/*
 * Works out what each tile of the current map is by running its event in a separate probe VM, then
 * turns the results into places with scenery, markers and a clickable browser list. BuildPlaces
 * walks every cell and calls ClassifyEvent once per event number; ClassifyEvent reads the probe
 * host's flags and captured text, and for stairs it calls StairsDest. BuildMarkers then builds
 * scenery and ground rings, and PruneSpentPlaces later drops or converts places whose event has
 * gone. The probe VM and probe host are shared across all these calls, so each run resets them
 * first. DrawPlaces lists the places nearest first, and the queen checks gate the hive arch on map
 * 102.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // EVENT-BLOCK CLASSIFICATION -----------------------------------------
        //
        // Each map's tiles run their event slots through the dialog VM with a
        // throwaway probe host; the captured text and the host's flags say what
        // the tile is - a door, a shop, an inn, a person, treasure or a sign.
        int StairsDest(int ev, int x, int y, int mapNo)
        {
            // A staircase's real destination: run its own event in the probe VM
            // with the event number in register 63 and read the map register back.
            probe.RunStairs = true;
            // Any exception from the VM yields -1, and the finally block clears RunStairs so the
            // flag cannot stay on for later ClassifyEvent runs.
            try
            {
                probeVm.Reset();
                // The shared probe keeps captured text from earlier runs, so it is emptied before
                // this one.
                probe.First.Length = 0;
                probeVm.MaxSteps = 30000;
                probeVm.LoadMap(mapNo);
                probeVm.R[2] = (byte)mapNo; probeVm.R[31] = 4;
                // Register 0 gets the row counted from the other edge: with height 16 and y = 3 it
                // holds 12.
                probeVm.R[0] = (byte)(map.height - 1 - y); probeVm.R[1] = (byte)x;
                probeVm.R[63] = (byte)ev;
                // Fills the first six bytes of each of the four party records with "Hero 1", each
                // byte with its top bit set.
                for (int s = 0; s < 4; s++)
                    for (int k = 0; k < 6; k++)
                        probeVm.PartyMem[s * MemberSize + k] = (byte)("Hero 1"[k] | 128);
                // Event slots are numbered one above the event number, so event 4 runs slot 5.
                probeVm.RunSlot(ev + 1);
                // Register 2 holds the map number relative to 70, which is the same offset
                // BuildPlaces subtracts. If R[2] ends as 5, d is 75.
                int d = 70 + probeVm.R[2];
                // Returns -1 when the event leaves the map register on the current map or outside
                // ids 70 to 109.
                return d != map.id && d >= 70 && d < 110 ? d : -1;
            }
            catch (Exception) { return -1; }
            finally { probe.RunStairs = false; }
        }

        /// <summary>
        /// Classifies a tile by running its event once and testing the results in a fixed order,
        /// where the first match wins. Kind 0 means unmarked, 1 is a passage, 2 a shop, healer or
        /// tavern (by sub), 4 a person, 5 treasure and 6 a readable or sign.
        /// </summary>
        Place ClassifyEvent(int ev, int x, int y, int mapNo)
        {
            Place p = new Place { ev = ev, kind = 0, label = "", said = "" };
            probeVm.Reset();
            probe.First.Length = 0;
            // These flags are set by the probe host during the run. Without this reset, flags from
            // the previous tile would carry into this one.
            probe.Shop = probe.Healer = probe.Tavern = probe.Loot = probe.Fight = probe.Door = probe.Asked = probe.Ship = false;
            probeVm.MaxSteps = 30000;
            probeVm.LoadMap(mapNo);
            probeVm.R[2] = (byte)mapNo; probeVm.R[31] = 4;
            probeVm.R[0] = (byte)(map.height - 1 - y); probeVm.R[1] = (byte)x;
            for (int s = 0; s < 4; s++)
                for (int k = 0; k < 6; k++)
                    probeVm.PartyMem[s * MemberSize + k] = (byte)("Hero 1"[k] | 128);
            // Errors in the event are swallowed, so classification goes on with whatever text and
            // flags were captured before the failure.
            try { probeVm.RunSlot(ev + 1); } catch (Exception) { }
            // Collapses line breaks and runs of spaces into single spaces so the regex tests below
            // see one flat line.
            string said = probe.First.ToString().Replace("\r", " ").Replace("\n", " ").Trim();
            while (said.Contains("  ")) said = said.Replace("  ", " ");
            // Strips any leading "Read paragraph N." markers, bracketed or not and repeated.
            // "[Read paragraph 12.] A door" becomes "A door".
            said = System.Text.RegularExpressions.Regex.Replace(said, @"^(\[?Read paragraph \d+\.?\]?\s*)+", "").Trim();
            p.said = said;
            p.info = probe.LootInfo;
            // Trap tiles: record them unless the text is about disarming.
            p.trap = TrapRx.IsMatch(said) && !said.ToLowerInvariant().Contains("disarm");
            // LootInfo is copied into the place and then cleared so it does not carry to the next
            // tile.
            probe.LootInfo = "";
            Transfer xfer = FindCell(map.id, ev);
            // A cell transfer is dropped when the map already has an edge transfer (ev -1) to the
            // same destination with the same prompt and the probe saw no door.
            if (xfer != null && !probe.Door && travel != null && travel.transfers != null)
            {
                foreach (Transfer e in travel.transfers)
                    if (e.from == map.id && e.ev == -1 && e.to == xfer.to && e.prompt == xfer.prompt)
                    { xfer = null; break; }
            }
            System.Text.RegularExpressions.Match person = PersonRx.Match(said), obj = ObjectRx.Match(said);
            // The text counts as describing an object when an object phrase matches and comes no
            // later than any person phrase.
            bool object_is_read = obj.Success && (!person.Success || obj.Index <= person.Index);
            // Only an UNPROMPTED cell-transfer is a cell's own doing.
            bool unpromptedCell = xfer != null && string.IsNullOrEmpty(xfer.prompt);

            // The order of these branches decides ties. For example, a tile that is both a door
            // and a shop becomes a passage, and a fight tile with readable text stays unmarked.
            if (map.id == 74 && x == ShrineX && y == ShrineY)
            { p.kind = 6; p.sub = 0; p.label = "Shrine of the Universal God"; p.hole = false; p.trap = false; }
            else if (said.StartsWith("Arr", StringComparison.Ordinal) && said.IndexOf("A Pit", StringComparison.Ordinal) >= 0)
            { p.hole = true; p.trap = true; p.kind = 0; p.label = ""; }
            else if (map.id == FinalMapId && said.IndexOf("finger of rock", StringComparison.OrdinalIgnoreCase) >= 0)
            // Tiles on the final map whose text names the finger of rock stay unmarked.
            { p.kind = 0; p.label = ""; }
            else if (unpromptedCell && xfer.kind == "teleport" && HoleRx.IsMatch(said))
            { p.hole = true; p.trap = true; p.kind = 0; p.label = ""; }
            // Hidden-passage teleports stay unmarked.
            else if (unpromptedCell && xfer.kind == "teleport" && HiddenRx.IsMatch(said))
            { p.kind = 0; p.label = ""; }
            else if (probe.Door || xfer != null)
            {
                p.kind = 1;
                // The passage label prefers the transfer's prompt, then "Ship" when the probe saw
                // a ship, and otherwise a name built by PassageName.
                p.label = xfer != null && !string.IsNullOrEmpty(xfer.prompt) ? xfer.prompt : (probe.Ship ? "Ship" : PassageName(map.id, xfer, said, probe.DoorInfo));
            }
            else if (probe.Shop) { p.kind = 2; p.sub = 0; p.label = ShopName(said, 0); }
            else if (probe.Healer) { p.kind = 2; p.sub = 1; p.label = ShopName(said, 1); }
            else if (probe.Tavern) { p.kind = 2; p.sub = 2; p.label = ShopName(said, 2); }
            else if (probe.Loot && !object_is_read)
            { p.kind = 5; p.label = said.ToLowerInvariant().Contains("arena") ? "Arena prize" : "Treasure"; }
            else if (probe.Fight)
            { p.kind = 0; /* encounters stay marker-free; battles erupt from play */ }
            else if (object_is_read)
            {
                // Drops a leading "a " or "the " (any case), removes every " of", and capitalises
                // the result with Cap.
                p.kind = 6; p.label = Cap(System.Text.RegularExpressions.Regex.Replace(obj.Value.Trim(), @"^(a|the) ", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(" of", ""));
            }
            else if (SignRx.IsMatch(said.Length > 60 ? said.Substring(0, 60) : said))
            { p.kind = 6; p.sub = 1; p.label = SignText(said); }
            else if (said.Length > 0 && (probe.Asked || (person.Success && SpeechRx.IsMatch(said))))
            {
                // Kind 4 needs non-empty text plus either a question from the probe or a person
                // phrase with speech.
                p.kind = 4; p.label = person.Success ? RoleNoun(person.Value) : "Stranger";
            }

            // Stairway destinations: run the staircase's own event to read where it leads.
            if (p.kind == 1 && xfer == null && probe.DoorInfo != null && probe.DoorInfo.StartsWith("Stairs"))
            {
                int d = StairsDest(ev, x, y, mapNo);
                p.dest = d;
                if (d > 0)
                {
                    string n;
                    // Unnamed destinations fall back to the number, giving "Stairs to map 83". The
                    // final map gets "Stairs down to".
                    p.label = (d == FinalMapId ? "Stairs down to " : "Stairs to ") + (DestNames.TryGetValue(d, out n) ? n : "map " + d);
                }
            }

            // Caps labels at 70 characters: 67 characters plus "...".
            if (p.label.Length > 70) p.label = p.label.Substring(0, 67) + "...";
            return p;
        }

        /// <summary>Names a passage from its text, else from where it leads.</summary>
        static string PassageName(int mapId, Transfer t, string said, string doorInfo)
        {
            // Scenery phrases are tested in order on the lowercased text, and the first hit names
            // the passage whatever its destination.
            string s = (said ?? "").ToLowerInvariant();
            // Named pieces of scenery first.
            if (s.Contains("hidden passage")) return "Hidden passage";
            if (s.Contains("sell yourselves")) return "Slave market";
            if (s.Contains("sign up")) return "Army recruiter";
            if (s.Contains("old man sits at the helm")) return "Old man's boat";
            if (s.Contains("pilgrims won't let you board")) return "Pilgrims' boat";
            if (s.Contains("slab of stone")) return "Stone slab";
            if (s.Contains("west door")) return "Secret west door";
            if (s.Contains("set sail for the necropolis")) return "Ugly's boat";
            if (s.Contains("byzanople warriors")) return "Byzanople warriors";
            if (s.Contains("hunchback")) return "The hunchback";
            if (s.Contains("entirely submerged")) return "Sunken tunnels";
            if (s.Contains("part of the city defenses")) return "Ruined defences";
            if (s.Contains("against an entire army")) return "Through the army";
            string d = null;
            // d is only set when a transfer exists, so a non-null d below also means t is
            // non-null.
            if (t != null) DestNames.TryGetValue(t.to, out d);
            // A tile counts as stairs either from the transfer kind or from the probe's door info.
            bool stair = (t != null && t.kind == "stairs") || (doorInfo != null && doorInfo.StartsWith("Stairs"));
            if (t != null && t.kind == "teleport" && t.to == 93 && mapId == 70)
                return "Gateway to the Mystic Woods";
            if (stair && mapId == 105 && t != null && t.to == 79)
                return "Stairs up to the streets of Byzanople";
            if (stair)
                return d == null ? "Stairway" : (t.to == FinalMapId ? "Stairs down to " : "Stairs to ") + d;
            return d == null ? "Passage" : "Passage to " + d;
        }

        MapData PristineMap(int id)
        {
            // Loads the map file once and caches every map by id; a later map with the same id
            // replaces the earlier one. If the load fails, the empty dictionary stays cached and
            // lookups return null without reloading.
            if (pristineMaps == null)
            {
                pristineMaps = new Dictionary<int, MapData>();
                MapFile f = MapFile.Load();
                if (f != null && f.maps != null) foreach (MapData m in f.maps) pristineMaps[m.id] = m;
            }
            MapData pm;
            return pristineMaps.TryGetValue(id, out pm) ? pm : null;
        }

        void BuildPlaces()
        {
            // Every collection is cleared first, so when scripts are off the map ends up with no
            // places at all.
            places.Clear(); placeAt.Clear(); quietPlaces.Clear(); trapCells.Clear(); holeCells.Clear();
            Scenery.ResetClear();
            if (!ScriptsOn) return;
            // The probe host and VM are made once and reused for every later map.
            if (probeVm == null) { probe = new ProbeHost(); probeVm = new DwVm(dwData, probe); }
            if (map.id == 72) SplitTent72(probeVm, map);
            // per caches classification by event number, so an event shared by many tiles is
            // classified once, using the first tile's coordinates. chestRun keeps one treasure
            // place per event number.
            Dictionary<int, Place> per = new Dictionary<int, Place>();
            Dictionary<int, bool> canSpeak = new Dictionary<int, bool>();
            HashSet<int> chestRun = new HashSet<int>();
            var live = LiveState();
            // Maps are numbered from 70, so map id 75 runs as map number 5 in the VM.
            int mapNo = map.id - 70;
            MapData pristine = PristineMap(map.id);
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                {
                    // A tile whose live event is spent still shows a chest where
                    // the pristine map held treasure.
                    int ev = map.Byte2(x, y);
                    // A zero event means the live cell has no event left; the pristine map's event
                    // for the same cell decides whether a chest still stands there.
                    if (ev == 0)
                    {
                        int evp = pristine != null ? pristine.Byte2(x, y) : 0;
                        if (evp == 0) continue;
                        Place q2;
                        if (!per.TryGetValue(evp, out q2))
                        {
                            q2 = ClassifyEvent(evp, x, y, mapNo);
                            per[evp] = q2;
                        }
                        // A spent tile shows a chest only if the pristine event was plain
                        // treasure, and only once per pristine event.
                        if (q2.kind == 5 && q2.label == "Treasure" && chestRun.Add(evp))
                        {
                            Place ch = new Place { x = x, y = y, ev = 0, kind = 5, sub = 9, label = "Chest", said = "" };
                            places.Add(ch); placeAt[y * map.width + x] = ch;
                        }
                        continue;
                    }
                    Place q;
                    if (!per.TryGetValue(ev, out q))
                    {
                        q = ClassifyEvent(ev, x, y, mapNo);
                        per[ev] = q;
                    }
                    // Record trap and pit cells from whatever event the cell points at.
                    if (q.trap) trapCells[y * map.width + x] = ev;
                    if (q.hole) holeCells.Add(y * map.width + x);
                    if (q.kind == 0) continue;
                    // Later tiles with the same treasure event are skipped, so one chest stands
                    // for the whole run of tiles.
                    if (q.kind == 5 && q.label == "Treasure" && !chestRun.Add(ev)) continue;
                    Place pl = new Place { x = x, y = y, ev = ev, kind = q.kind, sub = q.sub, label = q.label, said = q.said, info = q.info };
                    // Action-only tiles (say nothing for a look) stay invisible
                    // until you ACT on them facing them.
                    bool quiet = false;
                    // Only people, treasure and readables are tested. The canSpeak cache stores
                    // the quiet result, which is the negation of WouldSpeak, per event.
                    if (q.kind == 4 || q.kind == 5 || q.kind == 6)
                    {
                        if (!canSpeak.TryGetValue(ev, out quiet))
                            canSpeak[ev] = quiet = !WouldSpeak(live, ev, x, y, -1);
                    }
                    // Quiet treasure is turned into a visible chest rather than hidden.
                    if (quiet && pl.kind == 5 && pl.label == "Treasure")
                    {
                        // A treasure tile that won't speak on a look is a chest
                        // to put into and take out of.
                        pl.sub = 9; pl.label = "Chest"; quiet = false;
                    }
                    if (quiet) quietPlaces.Add(pl);
                    else { places.Add(pl); placeAt[y * map.width + x] = pl; }
                }
            // Resets the probe VM so no state from the sweep remains in it.
            probeVm.Reset();
            townMap = places.Exists((Place pl) => pl.kind == 2);
            // The relabelled chest, council and ferry places are added before BuildMarkers, so
            // they get scenery and markers too.
            RelabelMovedChest();
            AddCouncilPlace();
            AddFerryPlace();
            // The true dragon's crack: its text only names it by context.
            foreach (Place pl in places)
                if (map.id == 99 && pl.x == 3 && pl.y == 6 && pl.kind == 1)
                    pl.label = "The crack in the rock";
            // BuildMarkers fills the root, anchor and marker fields that PruneSpentPlaces and
            // ClearSignsFromPits later read.
            BuildMarkers();
            ShowTrapMarks();
        }

        /// <summary>True when the map has shops, healers or taverns.</summary>
        internal bool TownMap { get { return townMap; } }

        /// <summary>Verb for a place's browser and route hint.</summary>
        string VerbFor(Place p)
        {
            switch (p.kind)
            {
                // Labels that already begin with Enter, Leave or Approach are used as they are;
                // others become "Go through: Stairs to X".
                case 1: return p.label.StartsWith("Enter") || p.label.StartsWith("Leave") || p.label.StartsWith("Approach") ? p.label : "Go through: " + p.label;
                case 2: return p.sub == 1 ? "Visit the " + p.label.ToLowerInvariant() : p.sub == 2 ? "Step into the " + p.label.ToLowerInvariant() : "Browse: " + p.label;
                // On map 92 the cell at 1,1 always reads "Approach the Clam". Quest places are
                // named directly, and plain folk are named by their lowercased role.
                case 4: return map != null && map.id == 92 && p.x == 1 && p.y == 1 ? "Approach the Clam" : p.sub != QuestPlaceSub ? "Talk to the " + p.label.ToLowerInvariant() : (p.label.StartsWith("Next step") ? p.label : "Talk to " + p.label);
                case 5: return p.sub == 9 ? "Chest: put in or take out" : "Open: " + p.label.ToLowerInvariant();
                case 6: return p.sub == 1 ? "Read the sign: " + p.label : "Look at: " + p.label.ToLowerInvariant();
                default: return p.label;
            }
        }

        /// <summary>Places whose cell no longer holds their event are spent: treasure
        /// becomes an empty chest, anything else is removed with its scenery.</summary>
        void PruneSpentPlaces()
        {
            if (map == null) return;
            bool changed = false;
            // The loop runs backwards so that RemoveAt does not skip the entry after a removed
            // one.
            for (int i = places.Count - 1; i >= 0; i--)
            {
                Place pl = places[i];
                // A place stays while its cell still holds the event it was built from.
                if (map.Byte2(pl.x, pl.y) == pl.ev) continue;
                if (pl.kind == 5 && pl.label == "Treasure")
                {
                    // A spent treasure keeps its scenery and loses only its ring, and ev 0 marks
                    // it as a chest from now on.
                    pl.sub = 9; pl.ev = 0; pl.label = "Chest";
                    if (pl.marker != null) { Destroy(pl.marker); pl.marker = null; }
                }
                else
                {
                    if (pl.root != null) Destroy(pl.root);
                    if (pl.marker != null) Destroy(pl.marker);
                    places.RemoveAt(i);
                    placeAt.Remove(pl.y * map.width + pl.x);
                }
                changed = true;
            }
            // The hot list and the minimap are only rebuilt when something changed.
            if (changed) { hotDirty = true; RebuildMinimap(); }
        }

        static string QuestFolkName(string id)
        {
            switch (id) { case "marrow": return "Marrow, the hedge-wizard"; case "hollin": return "Hollin"; case "utnapishtim": return "Utnapishtim"; case "berengaria": return "Berengaria"; }
            // Unlisted ids are capitalised, so "ferryman" becomes "Ferryman". An empty id is
            // returned unchanged.
            return id.Length > 0 ? char.ToUpperInvariant(id[0]) + id.Substring(1) : id;
        }

        void DrawPlaces()
        {
            // The browser shows the whole map, not just the player's seen slice.
            List<Place> shown = new List<Place>();
            HashSet<string> seen = new HashSet<string>();
            List<Place> all = new List<Place>(places);
            // Quest folk are keyed by cell index, so x is key % width and y is key / width.
            foreach (KeyValuePair<int, string> kv in questFolk)
                all.Add(new Place { x = kv.Key % map.width, y = kv.Key / map.width, kind = 4, sub = QuestPlaceSub, label = QuestFolkName(kv.Value) });
            {
                int tx, ty, tm;
                // The guide's target on this map is added as a quest place only when no place
                // already stands on that cell.
                if (Assisted && GuideTarget(out tm, out tx, out ty) && tm == map.id && tx >= 0
                    && !all.Exists((Place q) => q.x == tx && q.y == ty))
                    all.Add(new Place { x = tx, y = ty, kind = 4, sub = QuestPlaceSub, label = GuideSpotName() }); // your deed's own spot
            }
            {
                int tx, ty, tm, hop;
                // When the target is on another map, the route's next hop (or the target map
                // itself) is checked against this map's edge transfer. The edge exit cell is
                // listed only when the two agree.
                if (Assisted && GuideTarget(out tm, out tx, out ty) && tm != map.id
                    && !all.Exists(PlaceOnGuide))
                {
                    hop = GuideNextHop(map.id, tm);
                    if (hop < 0) hop = tm;
                    int ex, ey, reach;
                    Transfer eg = FindEdge(map.id);
                    if (eg != null && eg.to == hop && EdgeExitCell(out ex, out ey, out reach))
                        all.Add(new Place { x = ex, y = ey, kind = 1, sub = EdgeExitSub,
                            label = (string.IsNullOrEmpty(eg.prompt) ? "Leave" : eg.prompt) + " (walk off the edge of the map)" });
                }
            }
            // Sorts by grid distance from the player. A place 2 east and 3 north is at distance 5.
            all.Sort(delegate(Place a, Place b) { return (Mathf.Abs(a.x - gx) + Mathf.Abs(a.y - gy)).CompareTo(Mathf.Abs(b.x - gx) + Mathf.Abs(b.y - gy)); });
            foreach (Place p in all)
                if (seen.Add(p.kind + p.label)) shown.Add(p); // nearest first
            if (Assisted)
            {
                List<Place> up = shown.FindAll(PlaceOnGuide);
                // In assisted play, places on the guide's route move to the top while keeping
                // their distance order.
                if (up.Count > 0) { shown.RemoveAll(PlaceOnGuide); shown.InsertRange(0, up); }
            }
            // At most 11 rows are shown, and an empty list still reserves one row for the "Nothing
            // of note" line.
            int n = Mathf.Min(shown.Count, 11), rows = Mathf.Max(1, n);
            string guide = Assisted ? GuideLead(shown.Exists(PlaceOnGuide)) : null;
            GUIStyle wrapped = new GUIStyle(small) { wordWrap = true };
            float gh = guide != null ? wrapped.CalcHeight(new GUIContent(guide), 540f) : 0f, ghBox = guide != null ? Mathf.Max(26f, gh + 4f) : 0f;
            // Box height is 40 plus the guide box plus 24 per row: five rows and no guide give
            // 160.
            float ch = 40f + ghBox + rows * 24;
            Rect box = new Rect(10, 102, 560, ch);
            Box(box);
            GUI.Label(new Rect(box.x + 10, box.y + 4, box.width - 20, 28), "Places here (nearest first) - click one to walk there", small);
            if (guide != null) { GUI.color = new Color(0.45f, 1f, 0.5f); GUI.Label(new Rect(box.x + 10, box.y + 28, box.width - 20, gh + 2f), guide, wrapped); GUI.color = Color.white; }
            if (n == 0) GUI.Label(new Rect(box.x + 10, box.y + 34 + ghBox, box.width - 20, 24), "Nothing of note on this map.", small);
            for (int i = 0; i < n; i++)
            {
                Place p = shown[i];
                int dx = p.x - gx, dy = p.y - gy;
                // North is negative dy. dx 2 with dy -3 gives "3 N 2 E", and dx 0 with dy 4 gives
                // "4 S".
                string where = (dy == 0 && dx == 0 ? "here" : (dy < 0 ? (-dy) + " N " : dy > 0 ? dy + " S " : "") + (dx > 0 ? dx + " E" : dx < 0 ? (-dx) + " W" : "")).Trim();
                Rect row = new Rect(box.x + 6, box.y + 34 + ghBox + i * 24, box.width - 12, 24);
                if (row.Contains(Event.current.mousePosition)) { GUI.color = new Color(1, 1, 1, 0.14f); GUI.DrawTexture(row, white); GUI.color = Color.white; }
                string verb = VerbFor(p);
                bool blocked = sealedPlaces.Contains(p);
                bool goal = Assisted && PlaceOnGuide(p);
                GUI.color = goal ? new Color(0.35f, 1f, 0.45f) : blocked ? new Color(0.5f, 0.5f, 0.5f) : KindColor[p.kind];
                GUI.Label(new Rect(box.x + 10, box.y + 34 + ghBox + i * 24, 14, 22), goal ? "★" : "●", small);
                GUI.color = goal ? new Color(0.5f, 1f, 0.55f) : blocked ? new Color(0.62f, 0.62f, 0.66f) : Color.white;
                GUI.Label(new Rect(box.x + 28, box.y + 34 + ghBox + i * 24, box.width - 36, 22), where + "  -  " + verb + (goal ? "   (next step)" : "") + (blocked ? "   (sealed: no way in from here)" : ""), small);
                GUI.color = Color.white;
                // Each row is an invisible button over its text. Open rows walk there, and sealed
                // rows close the list and explain instead of walking.
                if (!blocked && GUI.Button(row, GUIContent.none, GUIStyle.none))
                { placesOpen = false; WalkTo(p, false); }
                else if (blocked && GUI.Button(row, GUIContent.none, GUIStyle.none))
                {
                    placesOpen = false;
                    // Say where there IS a way round, where one is known.
                    Say(map != null && map.id == FinalMapId && gx >= 3 && gx <= 8 && gy >= 12 && gy <= 16 && Assisted
                        ? "There is water all round the Isle of Woe. To go back, stand at 2,14 facing WEST and "
                          + "USE the Golden Boots to hop the water."
                        : SeaRouteHint(p) != null ? "No road leads to " + p.label + " from this shore. " + SeaRouteHint(p)
                        : "There is no way to " + p.label + " from here: a wall, water or a door stands between. Look for a way round.");
                }
            }
        }

        /// <summary>Hide sign text whose plate lies over a pit.</summary>
        void ClearSignsFromPits()
        {
            // With no pits there is nothing to hide.
            if (holeCells.Count == 0) return;
            foreach (Place pl in places)
            {
                if (pl.root == null) continue;
                foreach (TextMesh tm in pl.root.GetComponentsInChildren<TextMesh>(true))
                {
                    // Only text meshes with a child named "Plate" that has a renderer are tested.
                    Transform plate = tm.transform.Find("Plate");
                    MeshRenderer mr = plate != null ? plate.GetComponent<MeshRenderer>() : null;
                    if (mr == null) continue;
                    Bounds b = mr.bounds;
                    foreach (int cell in holeCells)
                    {
                        Vector3 c = DungeonBuilder.CellCenter(cell % map.width, cell / map.width);
                        float eps = 1.0f;
                        // The plate is hidden when its bounds come within one unit of a pit centre
                        // on both x and z; the first such pit is enough.
                        if (b.max.x > c.x - eps && b.min.x < c.x + eps
                         && b.max.z > c.z - eps && b.min.z < c.z + eps)
                        { tm.gameObject.SetActive(false); break; }
                    }
                }
            }
        }

        void BuildMarkers()
        {
            // Place lists can be built without a scene. In that case no scenery is made and root,
            // anchor and marker stay unset.
            if (dungeon == null) return; // headless probes build places with no scene
            Scenery.CeilingY = DungeonBuilder.Indoor(map.id) ? 2.5f : 1000f;
            Scenery.MapId = map.id;
            // On the final battle map every door is a portal.
            Scenery.PortalDoors = map.id == FinalBattleMapId;
            foreach (Place p in places)
            {
                // The seed depends only on the event, cell and map, so the same place gets the
                // same scenery each time. Event 3 at 2,5 on map 75 gives 23979.
                int seed = Mathf.Abs(p.ev * 7919 + p.x * 31 + p.y * 17 + map.id);
                Vector3 c = DungeonBuilder.CellCenter(p.x, p.y);
                // The portal rename happens before Piece so the scenery is built with the new
                // label.
                if (Scenery.PortalDoors && p.kind == 1) p.label = "the Portal";
                Vector3 anchor; p.root = Scenery.Piece(dungeon.transform, map, p.x, p.y, p.kind, p.sub, p.label, p.said, seed, out anchor, true);
                p.anchor = anchor;
                p.marker = Scenery.GroundRing(dungeon.transform, c, KindColor[p.kind]);
                if (map.id == 70 && p.kind == 1) Scenery.Landmark(dungeon.transform, c, p.label, seed);
            }
            foreach (int cell in holeCells)
            {
                Vector3 c = DungeonBuilder.CellCenter(cell % map.width, cell / map.width);
                Scenery.FloorHole(dungeon.transform, c, cell);
            }
            ClanhallBuild();
            Scenery.HiveDim = map.id == 102 && QueenBeaten; // slain queen: the hive goes dim
            Scenery.QuestScenery(dungeon, map);
            // The far clip plane is 260 on map 74 and 80 everywhere else.
            if (cam != null) cam.farClipPlane = map.id == 74 ? 260f : 80f;
            ClearSignsFromPits();
            // Quiet places get their scenery but no marker.
            foreach (Place p in quietPlaces)
            {
                // Quiet people and readables get scenery without a ring; quiet treasure gets
                // neither.
                if (p.kind == 5) continue; // quiet treasure gets no piece
                int seed = Mathf.Abs(p.ev * 7919 + p.x * 31 + p.y * 17 + map.id);
                Vector3 anchor; p.root = Scenery.Piece(dungeon.transform, map, p.x, p.y, p.kind, p.sub, p.label, p.said, seed, out anchor, false);
            }
            // Town soundscape around the shops and folk.
            if (DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Town)
            {
                List<Vector2Int> civic = new List<Vector2Int>();
                foreach (Place p in places)
                    if (p.kind == 2 || p.kind == 4) civic.Add(new Vector2Int(p.x, p.y));
                // Shops and folk are the sound sources, and map 71 is flagged separately.
                Scenery.TownSoundscape(dungeon.transform, map, civic, map.id == 71);
            }
        }

        /// <summary>The Brood Queen holds her arm door shut for the turned hive.</summary>
        bool QueenKeepHive()
        {
            // True only in the hall of kind 5 on map 102, while the queen has neither seen combat
            // nor been beaten.
            return hallOn && hallKind == 5 && map != null && map.id == 102 && !queenSawCombat && !QueenBeaten;
        }

        bool QueenRevisitDue(int x, int y)
        {
            return false;
        }

        /// <summary>The slain-queen hive's closed door: there is nothing left to enter for.</summary>
        bool QueenHiveShut(int nx, int ny)
        {
            // Only fires at the arch cell 6,3 on map 102 after the queen is beaten. It does not
            // open a dialog while another quest dialog is showing.
            if (map == null || map.id != 102 || nx != 6 || ny != 3 || !QueenBeaten || questDlg != null) return false;
            questDlg = new QuestDlg {
                title = "The Brood Queen's hive",
                text = "The arch breathes only cold air now. The Dragon Brood Queen lies dead among her eggs and "
                      + "her guard has fallen about her; the glow that drew you has gone out. There is nothing left "
                      + "in the hive for you. Your work here is done.",
                labels = new[] { "Turn back" }, acts = new Action[1] };
            return true;
        }

        // Standing at the hive arch outside the arena, with the queen neither
        // met nor beaten, she is due.
        bool QueenDue(int x, int y)
        {
            // Also needs the arena to be off and the bit with value 2 in VM register 185 to be
            // clear.
            return map != null && map.id == 102 && x == 6 && y == 3 && !arenaOn
                   && (vm.R[185] & 2) == 0 && !QueenBeaten;
        }

        static Texture2D EggTex(Color baseCol, Color fleck, int seed)
        {
            // A 64 by 64 texture with mipmaps that repeats when tiled.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The coarse noise adds up to about 0.25, so the base colour is scaled by
                    // roughly 0.8 to 1.05. The seed shifts the sample point so that different
                    // seeds give different patterns.
                    float noise = (Mathf.PerlinNoise(x * 0.12f + seed, y * 0.12f)) * 0.25f;
                    // A finer noise sample above 0.74 makes a speck, which blends 70 percent
                    // toward the fleck colour.
                    float speck = Mathf.PerlinNoise(x * 0.5f + seed * 3, y * 0.5f) > 0.74f ? 1f : 0f;
                    Color c = Color.Lerp(baseCol * (0.8f + noise), fleck, speck * 0.7f);
                    c.a = 1;
                    tex.SetPixel(x, y, c);
                }
            // Apply uploads the pixels set above; until it runs, the pixel changes are not shown.
            tex.Apply();
            return tex;
        }
    }
}
