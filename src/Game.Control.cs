/*
 * Drives the Assisted-mode guide, the first-run mode choice, map-name banners, faded map transfers
 * and two quest payouts for the Game MonoBehaviour. GuideLead, PlaceOnGuide and PlaceLeadsTo all
 * ask GuideNextHop for the first map on a breadth-first route to the guide's target map, and that
 * answer is cached in the hop fields until the start map, goal map or place count changes. The
 * first-run screen goes through three steps: FirstRunTick opens it, then key input or the buttons
 * drawn by DrawFirstRun call FirstRunPick, which stores the choice in PlayerPrefs and closes it.
 * DoTransfer either changes maps at once or runs TransferFade, which holds transferBusy during the
 * fade and may then play a voyage film followed by BannerFor. BoonTick limits QueenTick,
 * IrkallaTick and the Silver Key boon to one run every 0.7 seconds of unscaled time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // --- journal guide (assisted mode) -------------------------------------

        // Where the next step points, as a line under the objective.
        string GuideLead(bool rowShown)
        {
            int tm, tx, ty;
            // Returns null when there is no map or no guide target; once those exist, a pending
            // seaLead text takes priority over every map-based lead.
            if (map == null || !GuideTarget(out tm, out tx, out ty)) return null;
            string goal = Guide[GuideCurrent()].title;
            if (seaLead != null) return "★ Next: " + goal + ". " + seaLead;
            // On the target map, a non-negative tx means a particular cell is the goal, and a
            // negative tx means that reaching the map itself is the goal.
            if (map.id == tm)
                return "★ Next: " + goal + (tx >= 0 ? " - the spot is on this map."
                                                   : " - you are in the right place.");
            string what;
            int hop = GuideNextHop(map.id, tm);
            // If no route is found, the target map itself is named instead of a hop.
            if (hop < 0) hop = tm;
            string next = DestNames.TryGetValue(hop, out what) ? what : "map " + hop;
            // Leaving map 80 for 84, 87 or 91 means a sea trip, so the lead asks for a sailing.
            // This matches the fixed edges added in GuideNextHop and the ship-word test in
            // PlaceLeadsTo.
            if (map.id == 80 && hop == 84 || map.id == 80 && hop == 87 || map.id == 80 && hop == 91)
                return "★ Next: " + goal + ". Bribe the pirates if they bar the way, then speak "
                     + "to the harbour master at the dock and sail to " + next + ".";
            var path = FindEdge(map.id);
            // The edge-walk wording is used only when the row is not shown and this map's edge
            // exit goes straight to the next hop.
            if (!rowShown && path != null && path.to == hop)
                return "★ Next: " + goal + ". Leave by walking off the edge of this map, towards "
                     + next + ".";
            return "★ Next: " + goal + ". Head for " + next + (rowShown ? " (the green row)." : ".");
        }

        string GuideSpotName()
        {
            return "Next step: " + Guide[GuideCurrent()].title;
        }

        int GuideNextHop(int from, int to)
        {
            // The places count is part of the cache key because edges read from place labels
            // change whenever the place list changes.
            if (from == hopFrom && to == hopTo && places.Count == hopPlaces) return hopVal;
            hopFrom = from; hopTo = to; hopVal = -1; hopPlaces = places.Count;
            // A result of -1 means there is no next hop. It is also cached when transfer data is
            // absent or when start and goal are the same map.
            if (travel == null || travel.transfers == null || from == to) return hopVal;
            var prev = new Dictionary<int, int>();
            var queue = new Queue<int>();
            // prev records, for each map reached, the first hop taken out of from. The start
            // points to itself only to mark it as seen.
            prev[from] = from;
            queue.Enqueue(from);

            var edges = new List<KeyValuePair<int, int>>();
            // Only destinations 70 to 109 are kept, and none into 71. Transfers out of 71 count
            // only when their ev is 10, and the transfer from 70 to 91 is dropped.
            foreach (var t in travel.transfers)
                if (t.to >= 70 && t.to <= 109 && !(t.from == 71 && t.ev != 10) && t.to != 71 && !(t.from == 70 && t.to == 91))
                    edges.Add(new KeyValuePair<int, int>(t.from, t.to));
            // Label edges are added only when searching from the map the party is on, since places
            // describe that map. Any kind-1 place whose label contains a destination name links to
            // it.
            if (map != null && map.id == from)
                foreach (var p in places)
                    if (p.kind == 1 && p.label != null)
                        foreach (var kv in DestNames)
                            if (kv.Key != 71 && p.label.IndexOf(kv.Value, StringComparison.OrdinalIgnoreCase) >= 0)
                                edges.Add(new KeyValuePair<int, int>(from, kv.Key));
            // The final map gets direct links to six towns, and map 80 gets four fixed links
            // below.
            foreach (int town in new[] {93, 74, 86, 90, 84, 109})
                edges.Add(new KeyValuePair<int, int>(FinalMapId, town));
            edges.Add(new KeyValuePair<int, int>(80, 84));
            edges.Add(new KeyValuePair<int, int>(80, 91));
            edges.Add(new KeyValuePair<int, int>(80, 87));
            edges.Add(new KeyValuePair<int, int>(80, 70));
            while (queue.Count > 0)
            {
                int m = queue.Dequeue();
                foreach (var e in edges)
                    if (e.Key == m && !prev.ContainsKey(e.Value))
                    {
                        // The first hop is carried forward through the search. From 80, edge 80→84
                        // sets prev[84]=84, and a later 84→X sets prev[X]=prev[84]=84.
                        prev[e.Value] = m == from ? e.Value : prev[m];
                        // The search stops as soon as the goal is reached, so the route has the
                        // fewest hops. When routes tie, the order of the edges list decides.
                        if (e.Value == to) { hopVal = prev[e.Value]; return hopVal; }
                        queue.Enqueue(e.Value);
                    }
            }
            return hopVal;
        }

        bool PlaceOnGuide(Place p)
        {
            int tm, tx, ty;
            if (map == null || !GuideTarget(out tm, out tx, out ty)) return false;
            // On the target map only the exact target cell is marked, and nothing is marked if the
            // goal is the whole map.
            if (map.id == tm) return tx >= 0 && p.x == tx && p.y == ty;
            // Away from the target map, every edge-exit place counts as on the guide, whichever
            // way it leads.
            if (p.sub == EdgeExitSub) return true;
            return PlaceLeadsTo(p, tm);
        }

        // A place on this map that takes the party one hop closer to the target:
        // at the harbour, anything to do with ships; elsewhere a transfer or a
        // label naming the next map.
        bool PlaceLeadsTo(Place p, int tm)
        {
            int hop = GuideNextHop(map.id, tm);
            if (hop < 0) hop = tm;
            string name;
            // At map 80, when the hop is by sea, any label containing one of the ship words below
            // counts. The label is lowered first so the check ignores case.
            if (map.id == 80 && (hop == 84 || hop == 87 || hop == 91))
            {
                if (p.label == null) return false;
                string l = p.label.ToLowerInvariant();
                return l.Contains("harbour") || l.Contains("harbor") || l.Contains("dock") || l.Contains("ship")
                    || l.Contains("boat") || l.Contains("captain") || l.Contains("ferry");
            }
            // Everywhere else only kind-1 places count.
            if (p.kind != 1) return false;
            // A place counts if a transfer from this map with the same ev goes to the hop. Failing
            // that, it counts if its label contains the hop's name.
            if (travel != null && travel.transfers != null)
                foreach (var t in travel.transfers)
                    if (t.from == map.id && t.ev == p.ev && t.to == hop) return true;
            return p.label != null && DestNames.TryGetValue(hop, out name)
                && p.label.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // --- first run: pick how much guidance the game gives ------------------

        // Once per install, a short screen says what the game is and asks for
        // Assisted or Classic.
        void FirstRunTick()
        {
            // The screen opens only while exploring and never during a self test. The PlayerPrefs
            // key keeps it from opening again once a choice is saved.
            if (firstRunOpen || selfTestRun || state != State.Explore) return;
            if (PlayerPrefs.GetInt("dw_firstrun_done", 0) == 1) return;
            firstRunOpen = true;
        }

        bool FirstRunInput()
        {
            if (!firstRunOpen) return false;
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Return)) FirstRunPick(true);
            else if (Input.GetKeyDown(KeyCode.Alpha2)) FirstRunPick(false);
            // Returns true on every call while the screen is open, even when no choice key was
            // pressed.
            return true;
        }

        void FirstRunPick(bool assisted)
        {
            Assisted = assisted;
            PlayerPrefs.SetInt("dw_firstrun_done", 1);
            // Save writes the flag at once, not only when the application quits.
            PlayerPrefs.Save();
            firstRunOpen = false;
            Say(assisted
                ? "Assisted mode on: J > Guide shows your next step. Change it any time in Options."
                : "Classic mode: no hints. You can turn Assisted mode on in Options.");
        }

        void DrawFirstRun()
        {
            if (!firstRunOpen || state != State.Explore) return;
            // a dim over the world, and a choice in the middle of it
            GUI.color = new Color(0, 0, 0, 0.65f);
            // The dimming rectangle reaches far past the card on every side so it covers the whole
            // GUI area.
            GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
            GUI.color = Color.white;

            var wrap = new GUIStyle(small) { wordWrap = true, fontSize = 16 };

            var card = new Rect(300, 130, 680, 440);
            Box(card);
            Box(card);
            GUI.Label(new Rect(card.x, card.y + 14, card.width, 50), "How do you want to play?",
                new GUIStyle(title) { fontSize = 34 });
            GUI.Label(new Rect(card.x + 30, card.y + 76, card.width - 60, 176),
                "Dragon Wars (1989) gave no help at all: no map, no quest log, no hints. "
                + "The remake can guide you, or leave you to find your own way.\n\n"
                + "Assisted: a journal Guide with your next step, a line on the screen, and hints at key places.\n\n"
                + "Classic: nothing but the world and your wits.", wrap);
            GUI.Label(new Rect(card.x + 30, card.y + 256, card.width - 60, 66),
                "Walk with W A S D or the arrows, Q and E sidestep. Space visits what glows. "
                + "C: character sheet. P: places nearby. J: journal. F1: all keys.", wrap);

            // The buttons call the same FirstRunPick as keys 1, Enter and 2.
            if (GUI.Button(new Rect(card.x + 40, card.y + 330, 290, 56), "Assisted  (1 or Enter)", button)) FirstRunPick(true);
            if (GUI.Button(new Rect(card.x + 350, card.y + 330, 290, 56), "Classic  (2)", button)) FirstRunPick(false);
            GUI.Label(new Rect(card.x, card.yMax - 34, card.width, 26),
                "You can change this any time in Options.",
                new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 });
        }

        // The map's own music track once its zone score is ready; until then
        // the generic theme plays.
        string ZoneTrack()
        {
            if (map == null) return "game";
            string zone = ZoneScore.ZoneFor(map.id);
            if (zone == null) return "game";
            // The zone score is requested on every call. The generic "game" track is returned
            // until Ready reports the score, and also when the map has no zone.
            ZoneScore.Request(zone);
            if (!ZoneScore.Ready(zone)) return "game";
            return "zone_" + zone;
        }

        // --- quests, told as a person would ------------------------------------

        // The journal's Guide page: every step, the current one with its tip,
        // then the general tips.
        void DrawGuidePage(Rect r)
        {
            int cur = GuideCurrent();
            float y = r.y + 54;
            var wrap = new GUIStyle(small) { wordWrap = true, fontSize = 14 };
            GUI.Label(new Rect(r.x + 24, y, r.width - 48, 24),
                "Assisted mode is on (turn it off in Options for the original, unguided game).",
                new GUIStyle(small) { fontSize = 13 });
            y += 28;
            for (int i = 0; i < Guide.Length; i++)
            {
                bool done = GuideDone(i);
                // Finished steps are green with "x", the current unfinished step is yellow with
                // ">" and shows its how text, and the rest are grey with "-".
                bool now = i == cur && !done;
                GUI.color = done ? new Color(0.55f, 0.8f, 0.5f)
                          : now ? new Color(1f, 0.9f, 0.5f) : new Color(0.65f, 0.65f, 0.7f);
                GUI.Label(new Rect(r.x + 24, y, 22, 22), done ? "x" : now ? ">" : "-", small);
                GUI.Label(new Rect(r.x + 50, y, r.width - 80, 22), Guide[i].title, now ? bold : small);
                y += 22;
                if (now)
                {
                    // The height is measured with the same style and width as the label, so the
                    // next row starts just below the wrapped text.
                    float h = wrap.CalcHeight(new GUIContent(Guide[i].how), r.width - 110);
                    GUI.color = new Color(1f, 0.95f, 0.75f);
                    GUI.Label(new Rect(r.x + 70, y, r.width - 110, h), Guide[i].how, wrap);
                    y += h + 6;
                }
                GUI.color = Color.white;
            }
            y += 6;
            GUI.Label(new Rect(r.x + 24, y, r.width - 48, 22), "General tips", bold);
            y += 24;
            foreach (var tip in AssistTips)
            {
                float h = wrap.CalcHeight(new GUIContent(tip), r.width - 70);
                GUI.Label(new Rect(r.x + 36, y, r.width - 70, h), "- " + tip, wrap);
                y += h + 3;
            }
        }

        // The next step of the guide, as a line on screen.
        void DrawObjectiveLine()
        {
            var g = Guide[GuideCurrent()];
            // The line is hidden only when the current step is the last one and it is done.
            if (GuideDone(GuideCurrent()) && GuideCurrent() == Guide.Length - 1) return;
            Box(new Rect(10, 102, 520, 26));
            GUI.color = new Color(1f, 0.92f, 0.6f);
            GUI.Label(new Rect(20, 104, 505, 24), "Next: " + g.title + "   (J > Guide)", small);
            GUI.color = Color.white;
        }

        static string ItemHint(Item it)
        {
            if (it == null || it.name == null) return null;
            // Each ItemHints row is a pair: row[0] is a case-insensitive substring of the item
            // name, and row[1] is the hint. The first matching row wins.
            foreach (var row in ItemHints)
                if (it.name.IndexOf(row[0], StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Assisted hint: " + row[1];
            return null;
        }

        static CellHint H(int map, int x, int y, string text, Func<Game, bool> when = null)
        {
            // A null when means the hint applies every time the party stands on the cell.
            return new CellHint { map = map, x = x, y = y, text = text, when = when };
        }

        // Hints tied to the cell the party stands on; the general place hints
        // only in Assisted mode.
        void AssistTick()
        {
            if (map == null || state != State.Explore || Moving()) return;
            // The cell index is row-major. For example, gx=3, gy=2 on a map of width 10 gives 23.
            int cell = gy * map.width + gx;
            // The hints below run once per cell entered, not on every frame the party stands
            // still.
            if (cell == hintCell && map.id == hintMap) return;
            hintCell = cell;
            hintMap = map.id;
            if (map.id == 90)
            {
                var locked = Fl185(1);
                // The grate is shown while Fl185(1) is clear and hidden once it is set. SetActive
                // is called only when its state differs.
                if (Scenery.StairGrate != null && Scenery.StairGrate.activeSelf == locked) Scenery.StairGrate.SetActive(!locked);
                if (!locked && gx == 5 && gy == 9)
                    Say("An iron grate is locked across the stairs, and it bears the seal of the "
                        + "Bureau. In Lansk money changes everything: a little lubrication in the "
                        + "right official's palm would grease these hinges.");
            }
            // These two story messages fire in both modes, because the Assisted check comes after
            // them.
            if (map.id == FinalBattleMapId && gx == 23 && gy == 26
                && PartyHolds("Dragon Gem") && !Fl185(8) && !Fl185(7))
                Say("Namtar's army fills the plain from edge to edge: no blade will cut a way through "
                    + "that. In your pack the Dragon Gem has grown hot, and it beats like a heart. The "
                        + "Brood Queen swore to answer it in dire need. Use it here.");
            if (!Assisted) return;
            // Only the first matching cell hint is said.
            foreach (var h in CellHints)
                if (h.map == map.id && h.x == gx && h.y == gy && (h.when == null || h.when(this)))
                { Say(h.text); break; }
        }

        // --- banner -------------------------------------------------------------

        static string PlaceTitle(int id)
        {
            string name;
            // The first letter is capitalised, so "harbor" would become "Harbor". LandNames
            // entries are used unchanged.
            if (DestNames.TryGetValue(id, out name) && name.Length > 0)
                return char.ToUpper(name[0]) + name.Substring(1);
            if (LandNames.TryGetValue(id, out name)) return name;
            return null;
        }

        void BannerFor(int id)
        {
            if (selfTestRun || tourHideHud) return;
            // Map 108 never gets a banner.
            if (id == 108) return;
            string name = PlaceTitle(id);
            if (name == null) return;
            bannerText = name;
            // The start is set half a second ahead. DrawBanner treats a negative age as not yet
            // due, so the name appears after a short pause.
            bannerStart = Time.unscaledTime + 0.5f;
        }

        void DoTransfer(Transfer t, int facing)
        {
            if (transferBusy) return;
            // In self tests, with the HUD hidden for a tour, or with no camera, the map changes at
            // once with no fade.
            if (selfTestRun || tourHideHud || cam == null || t == null)
            {
                DoTransferNow(t, facing);
                return;
            }
            StartCoroutine(TransferFade(t, facing));
        }

        // A pure curtain: fade to black, change maps, fade back. DoTransfer
        // ignores new transfers while one is in flight.
        IEnumerator TransferFade(Transfer t, int facing)
        {
            transferBusy = true;
            // The sound is chosen from the prompt text first, then from the transfer kind.
            string prompt = (t.prompt ?? "").ToLowerInvariant();
            if (prompt.Contains("stair"))
            {
                Sfx.Play("step_stone", 0.7f, 0.8f);
            }
            else if (t.kind == "door")
            {
                Sfx.Play("step_wood", 0.7f, 0.85f);
            }
            else
            {
                Sfx.Play("whoosh", 0.45f, 0.6f);
            }
            // fadeOut rises by one step per frame over about 0.3 s of unscaled time. At 60 fps
            // each step adds about 0.056, or roughly 18 frames.
            for (float k = 0; k < 1; k += Time.unscaledDeltaTime / 0.3f)
            {
                fadeOut = Mathf.Clamp01(k);
                yield return null;
            }
            fadeOut = 1;
            DoTransferNow(t, facing);
            // One frame is held at full black after the map change before the screen clears.
            yield return null;
            fadeOut = 0;
            // transferBusy is cleared before any film starts, so DoTransfer accepts new transfers
            // again at this point.
            transferBusy = false;
            bool aboard = t == ferryTransfer;
            // Boat trips play the voyage film, then the banner of the map they
            // land on.
            bool boat = aboard || prompt.Contains("boat") || prompt.Contains("ship")
                        || prompt.Contains("ferry") || prompt.Contains("sail");
            // The film plays only if films are allowed and the game is still exploring. FilmThen
            // shows the banner of the new map after it. The second argument is true for ferry
            // trips and for boat or ferry prompts, and false for ship or sail prompts.
            if (boat && FilmsAllowed() && state == State.Explore)
                StartCoroutine(FilmThen(
                    FilmVoyage(aboard ? "the mainland shore" : PlaceTitle(map.id), aboard || prompt.Contains("boat") || prompt.Contains("ferry")),
                    () => BannerFor(map.id)));
        }

        void DrawBanner()
        {
            float age = Time.unscaledTime - bannerStart;
            // Nothing is drawn before the start time, after BannerLife, with empty text, while a
            // beat or the first-run screen is open, or outside exploring.
            if (age < 0 || age > BannerLife || bannerText.Length == 0 || beatOpenFlag || state != State.Explore || firstRunOpen)
                return;
            // The banner fades in over the first 0.7 s and out over the last 0.9 s. At age 0.35
            // the first factor is 0.5.
            float fade = Mathf.Clamp01(age / 0.7f) * Mathf.Clamp01((BannerLife - age) / 0.9f);
            var big = new GUIStyle(title) { fontSize = 44, alignment = TextAnchor.MiddleCenter };
            var shade = new GUIStyle(big);
            shade.normal.textColor = new Color(0, 0, 0, 0.85f * fade);
            big.normal.textColor = new Color(1f, 0.9f, 0.62f, fade);
            var row = new Rect(140, 430, 1000, 60);
            // Four copies offset by 2 px draw a dark outline behind the text.
            foreach (var o in new[] { new Vector2(-2, 0), new Vector2(2, 0), new Vector2(0, -2), new Vector2(0, 2) })
                GUI.Label(new Rect(row.x + o.x, row.y + o.y, row.width, row.height), bannerText, shade);
            GUI.Label(row, bannerText, big);

            // The underline grows from 80 to 440 px wide over 1.1 s and stays centred on x=640.
            float width = 80 + 360 * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 1.1f));
            GUI.color = new Color(0.85f, 0.65f, 0.3f, fade);
            GUI.DrawTexture(new Rect(640 - width * 0.5f, 492, width, 2), white);
            GUI.color = Color.white;
        }

        // --- the dragon queen's quest parts -------------------------------------

        static bool QuestBit(byte[] r, int bit)
        {
            // Bit 0 is the high bit of r[153]. For bit 11 the byte is r[154] and the mask is
            // 128>>3, which is 16.
            return (r[153 + bit / 8] & 128 >> (bit & 7)) != 0;
        }

        internal void NoteScriptFightWon(int group)
        {
            // These flags only record the win; QueenTick and other code act on them later.
            if (map != null && map.id == 102 && group == 4) queenWon = true;
            if (map != null && map.id == FinalBattleMapId && group >= 6 && group <= 9) namtarSlain = true;
        }

        /// <summary>
        /// The queen counts as beaten only on map 102, when bit 1 of R[185] is set, and QueenTick
        /// sets that bit.
        /// </summary>
        internal bool QueenBeaten => vm != null && map != null && map.id == 102 && (vm.R[185] & 1) != 0;

        internal bool OnNamtarPlain { get { var m = map; return m != null && m.id == FinalBattleMapId; } }

        void BoonTick()
        {
            if (Time.unscaledTime < boonNext || vm == null || !ScriptsOn || ScriptRunning || state != State.Explore)
                return;
            QueenTick();
            IrkallaTick();
            boonNext = Time.unscaledTime + 0.7f;
            // The boon is given while quest bit 11 is set and bit 106 is clear, unless some party
            // member already holds an item starting "Silver K".
            if (!QuestBit(vm.R, 11) || QuestBit(vm.R, 106)) return;
            foreach (var m in party)
                if (m.items.Exists(it => it.name != null && it.name.StartsWith("Silver K"))) return;
            string key = null;
            // The item name is taken from the first template key with that prefix, in the
            // dictionary's enumeration order.
            foreach (var k in itemTemplates.Keys) if (k.StartsWith("Silver K")) { key = k; break; }
            if (key == null) return;
            GiveItem(new Item { name = key });
            Say("Nergal's boon: a Silver Key. Do with it what you will.");
        }

        // Beating the Dragon Brood Queen pays out her hoard, once.
        void QueenTick()
        {
            if (!queenWon) return;
            // The flag is cleared first, so one win triggers at most one check even when the
            // checks below return early.
            queenWon = false;
            // QueenBeaten stops a second payout if the flag is raised again after the bit is set.
            if (map == null || map.id != 102 || QueenBeaten) return;
            vm.R[185] |= 1;
            gold += QueenHoardGold;
            SyncToVm(0, 0, 0);
            Say("The Dragon Brood Queen yields. Her brood's hoard is yours: " + QueenHoardGold + " gold.");
            Float("+" + QueenHoardGold + " gold: the brood's hoard",
                new Vector2(640, 200), new Color(1, 0.85f, 0.35f), true, 1.3f);
            Sfx.Play("found", 0.8f, 1f);
        }

        static Texture2D ArenaCracksTex(int seed)
        {
            const int n = 256;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = x / (float)n, v = y / (float)n;
                    // Two noise layers are used. Glow appears where the noise crosses 0.5, which
                    // makes thin crack lines.
                    float f1 = Mathf.PerlinNoise(u * 6f + seed, v * 6f);
                    float f2 = Mathf.PerlinNoise(u * 15f + 9f, v * 15f + seed);
                    float c = Mathf.Abs(f1 - .5f) * 2f, c2 = Mathf.Abs(f2 - .5f) * 2f;
                    // c is twice the distance from 0.5, so glow is 1 at c=0 and 0 from c=0.05 up.
                    // At c=0.025, SmoothStep gives 0.5. The second layer is narrower (0.035) and
                    // weighted 0.6.
                    float glow = Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, c / .05f))
                               + .6f * Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, c2 / .035f));
                    glow = Mathf.Clamp01(glow);
                    // The rock base ranges from 0.025 to 0.065, so cells without cracks stay
                    // almost black.
                    float rock = .025f + Mathf.PerlinNoise(u * 40, v * 40) * .04f;
                    // Squaring glow keeps most of the crack orange and turns only the brightest
                    // centres yellow.
                    var lava = Color.Lerp(new Color(1f, .28f, .05f), new Color(1f, .8f, .35f), glow * glow);
                    px[y * n + x] = new Color(rock + lava.r * glow, rock * .9f + lava.g * glow,
                                              rock * 1.1f + lava.b * glow, 1);
                }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        static Mesh ArenaDisc(float r, float y, int seg, float tile)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Vertex 0 is the centre. The ring follows as vertices 1 to seg+1, and its first and
            // last points coincide at angles 0 and 2π.
            verts.Add(new Vector3(0, y, 0));
            uvs.Add(Vector2.zero);
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                var p = new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r);
                verts.Add(p);
                // UVs are planar from x and z divided by tile, so a texture with Repeat wrap tiles
                // once every tile units.
                uvs.Add(new Vector2(p.x / tile, p.z / tile));
            }
            // One triangle per segment fans out from the centre to two neighbouring ring vertices.
            for (int i = 0; i < seg; i++) { tris.Add(0); tris.Add(2 + i); tris.Add(1 + i); }
            return PitMesh(verts, uvs, tris);
        }
    }
}
