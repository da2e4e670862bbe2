/*
 * Handles free exploration: grid pathfinding, walking the party to chosen places, picking the
 * place that Space or F acts on, the on-screen hints and click spots, and the scripted departure
 * of Irkalla on the final map, plus item checks on map 92. WalkTo turns a target into a list of
 * directions in walkDirs. InteractTick uses up that list one move per idle frame, turning before
 * each step. When a walk is cut short it records resumeTarget and retries later. Distances serves
 * FindPath, ComputeHot and the Irkalla walk alike. ComputeHot caches its result in the hot fields
 * and is rerun only when hotDirty is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Does nothing unless helpOpen is set. Otherwise it shades the screen and draws a panel
        /// with a title, one row per HelpKeys entry and a closing hint. Each entry's [0] is the
        /// key, right-aligned in gold, and its [1] is the text.
        /// </summary>
        void DrawHelp()
        {
            if (!helpOpen) return;
            // The height is 80 plus 34 per key row plus 50. With ten keys, that is 470.
            Rect r = new Rect(390, 110, 500, 80 + HelpKeys.Length * 34 + 50);
            // The shade rectangle reaches far past the 1280-wide frame the panel sits in, so it
            // covers the whole view behind the panel.
            GUI.DrawTexture(new Rect(-2000, -10, 5300f, 740f), shadeTex);
            Box(r);
            Box(r);
            GUI.Label(new Rect(r.x, r.y + 12, r.width, 44), "Controls", new GUIStyle(title) { fontSize = 32 });
            GUIStyle right = new GUIStyle(bold) { alignment = TextAnchor.MiddleRight };
            right.normal.textColor = new Color(1f, 0.85f, 0.4f);
            for (int i = 0; i < HelpKeys.Length; i++)
            {
                // Rows are 34 apart starting 70 below the panel top, so row 2 sits at r.y + 138.
                float yy = r.y + 70 + i * 34;
                GUI.Label(new Rect(r.x + 20, yy, 170, 30), HelpKeys[i][0], right);
                GUI.Label(new Rect(r.x + 206, yy, r.width - 220, 30), HelpKeys[i][1], small);
            }
            GUI.Label(new Rect(r.x, r.yMax - 38, r.width, 28), "F1 or Esc to close",
                      new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
        }

        /// <summary>
        /// Returns true only when the cell's event number is in splashEvents, a per-map set of
        /// events whose script slot starts with a fixed four-byte pattern. It returns false for
        /// event 0, when scripts are off or when there is no vm.
        /// </summary>
        bool IsSplash(int x, int y)
        {
            int ev = map.Byte2(x, y);
            if (ev == 0 || !ScriptsOn || vm == null) return false;
            // The set is rebuilt only when the map id differs from the cached splashMap, so the
            // 255-slot scan runs once per map.
            if (splashMap != map.id)
            {
                splashMap = map.id;
                splashEvents = new HashSet<int>();
                byte[] buf = vm.Mem(map.id);
                for (int s = 1; s < 256; s++)
                {
                    // The bytes for event s are read at the offset of slot s + 1. Offsets that are
                    // negative or too close to the buffer's end are skipped.
                    int o = vm.SlotOffset(map.id, s + 1);
                    // A null buffer leaves the set empty, so no cell on that map counts as splash.
                    if (buf != null && o >= 0 && o + 3 < buf.Length && buf[o] == 88 && buf[o + 1] == 8 && buf[o + 2] == 3 && buf[o + 3] == 0)
                        splashEvents.Add(s);
                }
            }
            return splashEvents.Contains(ev);
        }

        // Dijkstra to one cell, or to every cell (target = -1) while honoring walls/doors.
        void Distances(int sx, int sy, int goalX, int goalY, out int[] dist, out int[] from)
        {
            // Every cell starts at int.MaxValue with from = -1. A cell that still holds
            // int.MaxValue afterwards is unreachable, and -1 also marks the start cell.
            int w = map.width, h = map.height;
            dist = new int[w * h]; from = new int[w * h];
            for (int i = 0; i < dist.Length; i++) { dist[i] = int.MaxValue; from[i] = -1; }
            // Each queue key packs the distance into the high 32 bits and the cell index into the
            // low 32 bits. Min therefore gives the nearest cell, with ties going to the lower
            // index.
            var q = new SortedSet<long>();
            dist[sy * w + sx] = 0;
            q.Add(0L << 32 | (uint)(sy * w + sx));
            // There is no early exit at the goal: the search always fills dist for every reachable
            // cell, and the goal only changes step costs.
            while (q.Count > 0)
            {
                long node = q.Min;
                q.Remove(node);
                int d = (int)(node >> 32), ci = (int)(node & 0xffffffff);
                // Entries left behind when a cell later got a shorter distance are skipped here
                // rather than removed from the set.
                if (d > dist[ci]) continue;
                int cx = ci % w, cy = ci / w;
                for (int dir = 0; dir < 4; dir++)
                {
                    // Walls and doors are checked on the current cell and direction before the
                    // neighbour's bounds are tested.
                    if (Blocked(cx, cy, dir)) continue;
                    int nx = cx + Dx[dir], ny = cy + Dy[dir];
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    // Splash cells are never entered, so paths route around them and any place on
                    // one is unreachable.
                    if (IsSplash(nx, ny)) continue;
                    // a cell holding an event costs extra unless it is the goal
                    int stepCost = 10 + (map.Byte2(nx, ny) != 0 && (nx != goalX || ny != goalY) ? 250 : 0);
                    int nd = d + stepCost, ni = ny * w + nx;
                    // from stores the direction used to enter the cell, which FindPath later
                    // follows backwards.
                    if (nd < dist[ni]) { dist[ni] = nd; from[ni] = dir; q.Add((long)nd << 32 | (uint)ni); }
                }
            }
        }

        /// <summary>
        /// Returns the list of directions from the start to the target cell. The list is empty when
        /// both are the same cell, and the result is null when the target cannot be reached.
        /// </summary>
        List<int> FindPath(int sx, int sy, int tx, int ty)
        {
            if (sx == tx && sy == ty) return new List<int>();
            Distances(sx, sy, tx, ty, out var dist, out var from);
            int w = map.width, goal = ty * w + tx;
            if (dist[goal] == int.MaxValue) return null; // unreachable
            var path = new List<int>();
            int cx = tx, cy = ty;
            // Walks back from the target, undoing each stored direction with Dx/Dy, until it
            // reaches the start. Reversing the collected list then gives the order in which the
            // steps are taken.
            while (cx != sx || cy != sy)
            {
                int d = from[cy * w + cx];
                path.Add(d);
                cx -= Dx[d]; cy -= Dy[d];
            }
            path.Reverse();
            return path;
        }

        // turn the party to face direction d
        void Turn(int d)
        {
            // The number of quarter turns, from 0 to 3. Example: dir 3 to d 0 gives (0 - 3 + 4) &
            // 3 = 1, so +90. A value of 2 turns 180, and 0 leaves the yaw alone.
            int steps = (d - dir + 4) & 3;
            if (steps == 1) targetYaw += 90f; else if (steps == 3) targetYaw -= 90f; else if (steps == 2) targetYaw += 180f;
            // dir changes at once while only targetYaw is adjusted. The minimap is rebuilt for the
            // new facing.
            dir = d;
            RebuildMinimap();
        }

        void WalkTo(Place p, bool resume = false)
        {
            // A fresh call resets the resume counter and target. A resume call keeps them, so
            // InteractTick's limit of five retries holds.
            if (state != State.Explore || p == null) return;
            if (!resume) { resumeTries = 0; resumeTarget = null; }
            // Edge exits are handed to WalkOffEdge and are not pathed here.
            if (p.sub == EdgeExitSub) { WalkOffEdge(p); return; }
            var path = FindPath(gx, gy, p.x, p.y);
            if (path == null) { Say("There is no way through to the " + p.label.ToLowerInvariant() + " from here."); return; }
            // a quest giver: walk up to them
            if (p.sub == QuestPlaceSub)
            {
                // Quest givers never set faceFor or call OnArrive. The walk only brings the party
                // next to them, and speaking is left to Space.
                sheetOpen = false;
                questLastCell = -1;
                if (path.Count == 0) { Say("You are standing right by " + p.label + ". Press Space to speak."); return; }
                walkDirs.Clear();
                walkDirs.AddRange(path);
                walkTarget = p;
                if (!resume) Say("You go to speak with " + p.label + ".");
                return;
            }
            sheetOpen = false;
            faceFor = p;   // turn to face the thing once we are there
            if (path.Count == 0)
            {
                // When already standing on the place, arrival runs at once, as if the party had
                // just stepped in its current facing.
                lastStepDir = dir;   // treat like a step onto it: talk to what is in front of us
                // R[62] is written only when scripts are on and none is running.
                if (ScriptsOn && !ScriptRunning) vm.R[62] = 0;
                OnArrive();
            }
            else
            {
                // R[62] is cleared only when it equals the event byte of the target cell; any
                // other value is left as it is.
                if (ScriptsOn && !ScriptRunning && vm.R[62] != 0 && map.Byte2(p.x, p.y) == vm.R[62]) vm.R[62] = 0;
                walkDirs.Clear();
                walkDirs.AddRange(path);
                walkTarget = p;
                Say(p.kind == 4 ? "You go to speak with the " + p.label.ToLowerInvariant() + "." : "You head for: " + p.label + ".");
            }
        }

        void InteractTick()
        {
            // While ritualBusy is set, nothing here runs, not even pruning or hot-spot updates.
            if (ritualBusy) return;
            if (FinaleLock) { HidePlacesForFinale(); return; }
            pruneTimer -= Time.deltaTime;
            // Spent places are pruned at most every 0.6 seconds instead of every frame.
            if (pruneTimer <= 0f) { pruneTimer = 0.6f; PruneSpentPlaces(); }
            // the hot spot is only recomputed when the map, position or facing changes
            if (hotMap != map.id || hotGx != gx || hotGy != gy || hotDir != dir) hotDirty = true;

            if (walkDirs.Count > 0)
            {
                // any movement key stops the walk; a pending transfer or encounter stops it too
                bool anyOther = Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.A)
                    || Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.E)
                    || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
                    || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
                    || Input.GetKeyDown(KeyCode.Escape);
                // A movement key also drops any pending resume. A transfer or encounter only stops
                // the walk and keeps a resumeTarget that was already set.
                if (anyOther || pendingTransfer != null || encounterPending) { walkDirs.Clear(); walkTarget = null; if (anyOther) resumeTarget = null; }
                else if (!Moving())
                {
                    // One direction is consumed per frame in which the party is not moving. If it
                    // needs a turn, the turn happens this frame and the step waits until Moving()
                    // is false again.
                    int d = walkDirs[0];
                    // A step that changes state, starts a script, queues a transfer or clears the
                    // map ends the walk. If the party is not yet on the target cell, that target
                    // is kept in resumeTarget.
                    if (dir != d) Turn(d);   // the turn plays out first
                    else { walkDirs.RemoveAt(0); Step(d); if (state != State.Explore || ScriptRunning || pendingTransfer != null || map == null) { if (walkTarget != null) { if (gx != walkTarget.x || gy != walkTarget.y) resumeTarget = walkTarget; } walkDirs.Clear(); walkTarget = null; } }
                }
                // An emptied list marks the hot spot dirty, so it is recomputed from the new cell
                // on the next pass.
                if (walkDirs.Count == 0) { walkTarget = null; hotDirty = true; }
                // While walking, the resume, facing and hot-spot code below is skipped.
                return;
            }

            // The walk was cut short by something else: finish it once that is over.
            // Any movement key cancels the intention.
            if (resumeTarget != null)
            {
                // Escape is not in this list: it stops an active walk but leaves a pending resume
                // in place.
                if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.A)
                    || Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.E)
                    || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
                    || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)) resumeTarget = null;
                else if (!Moving() && !ScriptRunning && !scriptFinishing && pendingTransfer == null && !encounterPending
                         && !sheetOpen)
                {
                    // resumeTarget is cleared before the retry check, so after five resumes the
                    // target is dropped for good. Only a fresh WalkTo resets resumeTries.
                    Place rt = resumeTarget; resumeTarget = null;
                    if (resumeTries++ < 5) { WalkTo(rt, resume: true); return; }
                }
            }

            // reached the thing we walked over to: face it
            if (faceFor != null && !Moving() && !ScriptRunning && !scriptFinishing && pendingTransfer == null && !encounterPending)
            {
                // faceFor is used up on the first idle frame even when no turn follows.
                Place p = faceFor; faceFor = null;
                // Only kinds 2 and 4 are faced, and only when the party stands on the place's own
                // cell and it has a root object.
                if (p.root != null && gx == p.x && gy == p.y && (p.kind == 4 || p.kind == 2))
                {
                    // The offset from the cell centre to the object, flattened. Below 0.2 units
                    // (squared 0.04) the object counts as centred and no turn is made.
                    Vector3 to = p.root.transform.position - DungeonBuilder.CellCenter(p.x, p.y); to.y = 0f;
                    if (to.sqrMagnitude > 0.04f)
                    {
                        int best = 0; float bestDot = -2f;
                        // The direction whose Dir3 vector has the largest dot product with the
                        // offset wins. An offset of (0.5, 0, 0) picks the Dir3 entry pointing
                        // closest to +x.
                        for (int i = 0; i < 4; i++) { float dot = Vector3.Dot(to.normalized, Dir3[i]); if (dot > bestDot) { bestDot = dot; best = i; } }
                        if (best != dir) Turn(best);
                    }
                }
            }

            if (hotDirty) ComputeHot();

            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.F))
            {
                // The key only acts after uiBlockedUntil and while no sheet, places, chart or
                // journal panel is open.
                if (Time.unscaledTime >= uiBlockedUntil && hot != null && !sheetOpen && !placesOpen && !chartOpen && !journalOpen && pendingTransfer == null)
                    WalkTo(hot);
            }
        }

        // nearest place in reach ahead: a short walk
        void ComputeHot()
        {
            // The map, position and facing used are stored here, so InteractTick can tell when
            // they change.
            hotDirty = false; hotMap = map.id; hotGx = gx; hotGy = gy; hotDir = dir;
            hot = null; hotDist = 0;
            sealedPlaces.Clear();
            if (places.Count == 0) return;
            // Every place is measured from one Dijkstra run from the party's cell. With no goal
            // cell, every event cell carries the 250 penalty, including the place's own cell.
            Distances(gx, gy, -1, -1, out var dist, out _);
            foreach (Place p in places)
            {
                // Sealed places are those that cannot be reached, except a place on the party's
                // own cell. DrawInteractSpots hides them.
                if (dist[p.y * map.width + p.x] == int.MaxValue && (p.x != gx || p.y != gy)) sealedPlaces.Add(p);
            }
            // where you stand first; else the best score within nine steps.
            int best = int.MaxValue;
            foreach (Place p in places)
            {
                bool here = p.x == gx && p.y == gy;
                if (here)
                {
                    // A place of kind 1, 2 or 4 under the party sets best to -1000, which no
                    // scored place beats, and it overrides any earlier choice.
                    if (p.kind == 1 || p.kind == 2 || p.kind == 4)
                    { best = -1000; hot = p; hotDist = 0; }
                    continue;
                }
                int d = dist[p.y * map.width + p.x];
                if (d == int.MaxValue) continue;
                // Example: an event cell three plain steps away costs 10 + 10 + 260 = 280, and
                // (280 - 250) / 10 = 3.
                int steps = (d - 250) / 10; // step cost minus the goal tile's event penalty
                if (steps > 9) continue;
                if (p.kind == 6) continue;          // edge steps are for walking
                // a place in front of the party wins close ties
                int offX = p.x - gx, offY = p.y - gy;
                bool inFront = offX * Dx[dir] + offY * Dy[dir] > 0;
                // Being in front takes 12 off the score. A place 3 steps ahead scores 18 and beats
                // one 2 steps behind, which scores 20. Ties keep the earlier place in the list
                // because the comparison is strict.
                int adjusted = steps * 10 - (inFront ? 12 : 0);
                if (adjusted < best) { best = adjusted; hot = p; hotDist = steps; }
            }
        }

        // A pill of darker glass with the small key caps showing what the button presses.
        static Rect Pill(float cx, float y, float w)
        {
            // The rectangle is centred on cx. Example: cx 640 with w 300 gives x 490, 32 high.
            return new Rect(cx - w * 0.5f, y, w, 32f);
        }
        void DrawInteractHint()
        {
            // Nothing is shown during the finale, outside exploration, with a sheet, places or
            // roster open, or while a transfer is pending.
            if (FinaleLock || state != State.Explore || sheetOpen || placesOpen || pendingTransfer != null || rosterHub || rosterMode != RosterMode.None) return;
            bool walking = walkDirs.Count > 0 && walkTarget != null;
            if (!walking && hot == null) return;
            string text = walking ? "Walking to: " + walkTarget.label + "     (any move key stops)"
                : VerbFor(hot) + (hotDist > 1 ? "     " + hotDist + " steps" : "");
            Color col = walking ? new Color(0.92f, 0.9f, 0.85f) : KindColor[hot.kind];
            GUIStyle b = bold;
            // b is the shared bold style, not a copy. Its colour and alignment are saved here and
            // put back at the end, so other labels drawn with bold are not affected.
            Color savedColor = b.normal.textColor; TextAnchor savedAlign = b.alignment;
            // Width grows with the text. Example: 30 characters without walking give 30 × 9.2 +
            // 120 = 396, and the result is kept between 280 and 800.
            float w = Mathf.Clamp(text.Length * 9.2f + (walking ? 40f : 120f), 280f, 800f);
            Rect r = Pill(640f, 504f, w); r.height = 36f;
            GUI.DrawTexture(r, panel);
            GUI.color = col;
            GUI.DrawTexture(new Rect(r.x, r.y, 4, r.height), white);
            GUI.DrawTexture(new Rect(r.xMax - 4, r.y, 4, r.height), white);
            GUI.color = Color.white;
            float textX = r.x + 14;
            if (!walking)
            {
                Rect keycap = new Rect(r.x + 12, r.y + 6, 62, 24);
                GUI.color = new Color(col.r, col.g, col.b, 0.9f); GUI.DrawTexture(keycap, white); GUI.color = Color.white;
                b.alignment = TextAnchor.MiddleCenter; b.normal.textColor = new Color(0.08f, 0.07f, 0.09f);
                GUI.Label(keycap, "SPACE", b);
                // The keycap takes up the left of the pill, so the text starts further right.
                textX = r.x + 84;
            }
            b.alignment = TextAnchor.MiddleLeft; b.normal.textColor = col;
            GUI.Label(new Rect(textX, r.y, r.xMax - textX - 8, r.height), text, b);
            b.normal.textColor = savedColor; b.alignment = savedAlign;
        }

        // The same things on screen: a clickable area over everything worth walking to.
        // Clicking one walks to it.
        void DrawInteractSpots()
        {
            if (FinaleLock || state != State.Explore || sheetOpen || placesOpen || pendingTransfer != null || cam == null || places.Count == 0 || rosterHub || rosterMode != RosterMode.None) return;
            // s scales the 720-high UI frame to the screen, and ox is the side margin. A 2560 ×
            // 1080 screen gives s = 1.5 and ox = (2560 - 1920) / 2 = 320.
            float s = Screen.height / 720f, ox = (Screen.width - 1280f * s) / 2f;   // overlays draw in the letterboxed UI frame
            Place focus = null; Rect focusR = default(Rect);
            foreach (Place p in places)
            {
                if (sealedPlaces.Contains(p)) continue;   // unreachable places get no spot
                Vector3 w = cam.WorldToScreenPoint(p.anchor);
                // Points behind the camera, closer than 0.8 or further than 16 get no spot.
                if (w.z < 0.8f || w.z > 16f) continue;                    // behind, or left far out front
                // The y value is flipped because screen points count up from the bottom while GUI
                // positions count down from the top.
                float sx = (w.x - ox) / s, sy = (Screen.height - w.y) / s;
                // a pillar on the thing, sized by distance
                float h = Mathf.Clamp(230f / w.z, 44f, 170f);
                Rect glow = new Rect(sx - h * 0.5f, sy - h * 0.1f, h, h * 1.3f);
                // Spots whose centre falls outside the central band of the frame are skipped.
                if (glow.center.y < 110 || glow.center.y > 540 || glow.center.x > 1050f || glow.center.x < 5) continue;
                // An invisible button does the click handling. After a click, no further spots or
                // frame are drawn this frame.
                if (GUI.Button(glow, GUIContent.none, GUIStyle.none)) { WalkTo(p); return; }   // a click walks there
                // When spots overlap, the last one in the list under the mouse gets the frame.
                if (glow.Contains(Event.current.mousePosition)) { focus = p; focusR = glow; }
            }
            if (focus != null)   // a thin frame around the spot under the mouse
            {
                GUI.color = KindColor[focus.kind];
                GUI.DrawTexture(new Rect(focusR.x, focusR.y, focusR.width, 2), white);
                GUI.DrawTexture(new Rect(focusR.x, focusR.yMax - 2, focusR.width, 2), white);
                GUI.DrawTexture(new Rect(focusR.x, focusR.y, 2, focusR.height), white);
                GUI.DrawTexture(new Rect(focusR.xMax - 2, focusR.y, 2, focusR.height), white);
                GUI.color = Color.white;
                string txt = "Click: " + VerbFor(focus);
                // The caption's centre is kept between x 200 and 880 and sits 36 above the spot,
                // but no higher than y 112.
                Rect cap = Pill(Mathf.Clamp(focusR.center.x, 200, 880f), Mathf.Max(112, focusR.y - 36), txt.Length * 9 + 30);
                GUI.DrawTexture(cap, panel);
                // ss is the shared small style, so its alignment is changed only around this one
                // label.
                GUIStyle ss = small; ss.alignment = TextAnchor.MiddleCenter;
                GUI.Label(cap, txt, ss);
                ss.alignment = TextAnchor.UpperLeft;
            }
        }

        // Irkalla's speaker on the final map, built once and cached.
        Speaker IrkallaSpeaking()
        {
            // Returns null unless irkallaScript is set this frame and the party is on the final
            // map.
            if (!irkallaScript || map == null || map.id != FinalMapId) return null;
            Speaker sp;
            // The speaker is cached in speakers under IrkallaStageId, so the portrait is built
            // only the first time.
            if (!speakers.TryGetValue(IrkallaStageId, out sp))
            {
                MonsterType t = Look("Irkalla", new Color(0.85f, 0.45f, 0.3f), 1, 1f);
                sp = new Speaker { name = "Irkalla", look = t,
                                   art = ProceduralArt.MonsterPortrait(t) };
                try
                {   // a scenery portrait; the procedural head is the fallback
                    Texture2D real = Scenery.Portrait(Scenery.Role.Merchant, "", 0, "NPC_Character_female_03");
                    if (real != null) sp.art = real;
                }
                catch (System.Exception e) { Debug.LogWarning("[Portrait] " + e.Message); }
                speakers[IrkallaStageId] = sp;
            }
            return sp;
        }
        // her figure in the dungeon (null if nobody is there)
        Transform FindIrkalla()
        {
            if (dungeon == null) return null;
            // The search includes inactive objects and returns the first one named exactly
            // "Irkalla".
            foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t.name == "Irkalla") return t;
            return null;
        }
        void DropIrkallaChains()
        {
            if (dungeon == null) return;
            // every chain prop, found by name
            var torn = new List<GameObject>();
            foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
                if (System.Array.IndexOf(IrkallaChains, t.name) >= 0) torn.Add(t.gameObject);
            foreach (GameObject t in torn) Destroy(t);
        }

        // once she has left, her figure, chains and torch are cleared when the map is entered
        void IrkallaOnMap()
        {
            // Clearing irkallaWalking on each map entry allows a later departure to start again.
            irkallaWalking = false;
            // While her stage is still 0 she stays chained. After that, each entry removes her,
            // her chains and her light.
            if (map == null || map.id != FinalMapId || QuestStage(IrkallaStageId) == 0) return;
            DropIrkallaChains();
            Transform who = FindIrkalla();
            if (who != null) Destroy(who.gameObject);
            foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t.name == "Irkalla light") Destroy(t.gameObject);
        }
        void IrkallaGone()
        {
            // The stage is set before the map check, so she counts as gone even when this runs
            // away from the final map.
            questStage[IrkallaStageId] = 1;
            irkallaWalking = false;
            if (map == null || map.id != FinalMapId || dungeon == null) return;
            DropIrkallaChains();
            Transform who = FindIrkalla();
            if (who != null) Destroy(who.gameObject);
            foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t.name == "Irkalla light") Destroy(t.gameObject);   // the torch went with her
            Say("Irkalla has gone out over the ash, and out of the Pit.");
        }
        void IrkallaTick()
        {
            // IrkallaSpeaking works only when something sets irkallaScript again later in the same
            // frame.
            irkallaScript = false;   // readied each frame
            ClamGoneTick();
            SmithToldTick();
            ChronicleTick();
            // once quest bit 106 is set, hand over a Water Pot unless someone already carries one
            if (vm != null && map != null && QuestStage("irkpotion") == 0
                && QuestBit(vm.R, 106) && state == State.Explore)
            {
                // The stage is set before the inventory check, so the pot is offered at most once.
                // If someone already has one, or no template matches, no pot is ever given.
                questStage["irkpotion"] = 1;
                bool have = false;
                foreach (Hero h in party) if (h.items.Exists(it => it.name != null && it.name.StartsWith("Water Pot"))) have = true;
                string pot = null;
                // The first key in dictionary order that starts with "Water Pot" is the one given.
                foreach (string k in itemTemplates.Keys) if (k.StartsWith("Water Pot")) { pot = k; break; }
                if (!have && pot != null)
                {
                    GiveItem(new Item { name = pot });
                    Say("Irkalla's vial: a Water Potion, to breathe the waters of the surface realm.");
                    Sfx.Play("found", 0.6f, 1f);
                }
            }
            IrkallaKeyPrompt();
            // Departure needs the final map, quest bit 106, stage 0 and no walk already under way.
            if (irkallaWalking || map == null || map.id != FinalMapId || dungeon == null || vm == null
                || QuestStage(IrkallaStageId) != 0 || !QuestBit(vm.R, 106)) return;
            // she leaves only during free exploration, and only once her scene has been
            // seen or films are off
            if (state != State.Explore || beatOpenFlag || questDlg != null || Moving() || FinaleLock || filmOn) return;
            if (!beatsSeen.Contains("irkallafree") && FilmsAllowed()) return;
            Transform who = FindIrkalla();
            if (who == null) return;
            // IrkallaLeaves sets irkallaWalking before its first yield, so the next frame's call
            // does not start a second coroutine.
            StartCoroutine(IrkallaLeaves(who));
        }
        void IrkallaKeyPrompt()
        {
            // The prompt belongs to cell (5,14) on the final map. Leaving that cell resets
            // irkPrompted, so coming back can show it again.
            if (map == null || map.id != FinalMapId || gx != 5 || gy != 14) { irkPrompted = false; return; }
            if (irkPrompted || !Assisted || vm == null || QuestBit(vm.R, 106) || QuestStage(IrkallaStageId) != 0) return;
            if (state != State.Explore || Moving() || questDlg != null || beatOpenFlag || filmOn
                || ScriptRunning || sheetOpen || paused) return;
            int who = -1, slot = -1;
            // The first hero in party order who carries an item starting "Silver K" is chosen,
            // together with the first such slot.
            for (int p = 0; p < party.Length && who < 0; p++)
                for (int i = 0; i < party[p].items.Count; i++)
                {
                    string nm = party[p].items[i].name;
                    if (nm != null && nm.StartsWith("Silver K")) { who = p; slot = i; break; }
                }
            if (who < 0) return;
            irkPrompted = true;
            string bearer = party[who].name;
            // The lambda captures these copies, which are fixed once the prompt exists.
            int when = who, at = slot;   // stable copies for the click callback
            Debug.Log("[Irkalla] key prompt: " + bearer + " holds the Silver Key (slot " + slot + ")");
            questDlg = new QuestDlg
            {
                title = "Irkalla, bound in silver",
                text  = "The chains that hold her are enchanted silver, and she watches your pack the way a starving woman watches bread.\n\n"
                      + bearer + " carries the Silver Key Nergal gave you. It was made for these chains.",
                labels = new[] { "Use the Silver Key on her chains", "Not yet" },
                acts = new System.Action[] { () => { Debug.Log("[Irkalla] key used from the prompt"); UseItemHere(when, at); }, null }
            };
        }

        // she is freed: she shouts, turns toward the camera, then walks out by an exit
        IEnumerator IrkallaLeaves(Transform who)
        {
            irkallaWalking = true;
            // The stage is set at the start, so even if the walk is cut short, IrkallaOnMap
            // removes her on the next entry to this map.
            questStage[IrkallaStageId] = 1;   // gone from here on
            Scenery.Folk f = who.GetComponentInChildren<Scenery.Folk>(true);
            if (f != null) f.chained = false;
            if (f != null) { f.faceCamera = false; f.Shout("Namtar will answer for this."); }
            DropIrkallaChains();
            Sfx.Play("buff", 0.6f, 1.0f);

            // she turns toward the camera for a moment before the walk starts
            float t0 = Time.time;
            // For 2.2 seconds she turns toward the camera, easing by 6 × deltaTime per frame. The
            // loop ends early if she or the camera is gone.
            while (Time.time - t0 < 2.2f && who != null && cam != null)
            {
                Vector3 to = cam.transform.position - who.position; to.y = 0;
                if (to.sqrMagnitude > 0.01f)
                    who.rotation = Quaternion.Slerp(who.rotation, Quaternion.LookRotation(to), 6f * Time.deltaTime);
                yield return null;
            }

            // The route starts just off her spot, then goes through cells (3,14) and (2,14). The
            // grid route from (2,14) to the exit is added after that.
            Vector3 start = who.position; start.z -= 1.0f; start.x -= 0.30f;
            var path = new List<Vector3> { start, DungeonBuilder.CellCenter(3, 14), DungeonBuilder.CellCenter(2, 14) };
            // then on to the exit toward Mystic Woods, or else any exit she can reach
            Place egress = places.Find(p => p.kind == 1 && p.label != null && p.label.Contains("Mystic Woods"));
            if (egress == null)
                egress = places.Find(p => p.kind == 1 && FindPath(2, 14, p.x, p.y) != null);
            if (egress != null)
            {
                var steps = FindPath(2, 14, egress.x, egress.y);
                if (steps != null)
                {
                    int ex = 2, ey = 14;
                    foreach (int dd in steps) { ex += Dx[dd]; ey += Dy[dd]; path.Add(DungeonBuilder.CellCenter(ex, ey)); }
                }
            }
            if (f != null) f.walking = true;   // walking pace, not combat
            foreach (Vector3 target in path)
            {
                while (who != null && map != null && map.id == FinalMapId)
                {
                    Vector3 p = who.position;
                    Vector3 to = target - p; to.y = 0;
                    if (to.sqrMagnitude < 0.01f) break;
                    who.rotation = Quaternion.Slerp(who.rotation, Quaternion.LookRotation(to), 8f * Time.deltaTime);
                    // She moves at most 1.9 units per second and never overshoots. A point counts
                    // as reached within 0.1 units (squared 0.01).
                    who.position = p + to.normalized * Mathf.Min(to.magnitude, 1.9f * Time.deltaTime);
                    yield return null;
                }
                // Leaving the final map stops the walk without destroying her; the stage already
                // set handles her on return.
                if (who == null || map == null || map.id != FinalMapId) break;
            }
            if (who != null && map != null && map.id == FinalMapId)
            {
                Destroy(who.gameObject);
                foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Irkalla light") Destroy(t.gameObject);   // the torch leaves with her
                Say("Irkalla climbs the stairs out of the Pit and is gone.");
            }
            irkallaWalking = false;
        }
        // on map 92, when none of these items is carried, clear flag 1/185
        void ClamScratchFlag()
        {
            if (map == null || map.id != 92 || vm == null) return;
            // A single hero carrying any of these items ends the method, so the flag stays set.
            foreach (Hero h in party) if (h.items.Exists(it => it.name != null && (it.name.StartsWith("Skull")
                || it.name.StartsWith("Freedom") || it.name.StartsWith("Sword of Fr")))) return;
            vm.GetFlag(14, 153); vm.SetFlag(1, 185, false);
        }
        // at the clam square on map 92, note a carried clam item; otherwise clear its flags
        void ClamReask(int x, int y)
        {
            // Acts only on cell (1,1) of map 92.
            if (map == null || map.id != 92 || x != 1 || y != 1 || vm == null) return;
            foreach (Hero h in party) if (h.items.Exists(it => it.name != null && (it.name.StartsWith("Clam")
                || it.name.StartsWith("Skull") || it.name.StartsWith("Freedom")))) { questStage["clamtaken"] = 1; break; }
            // Once clamtaken is set, or flag (14,153) is set, both flags are left alone. Otherwise
            // (1,185) and (31,153) are cleared.
            if (QuestStage("clamtaken") != 0 || vm.GetFlag(14, 153)) return;
            vm.SetFlag(1, 185, false); vm.SetFlag(31, 153, false);
        }
        // once a clam item has been carried on map 92, the giant clam prop goes
        void ClamGoneTick()
        {
            if (map == null || map.id != 92 || dungeon == null || state != State.Explore) return;
            // clamtaken is only ever set here, never cleared, so carrying one of these items once
            // is enough.
            foreach (Hero h in party) if (h.items.Exists(it => it.name != null && (it.name.StartsWith("Clam")
                || it.name.StartsWith("Skull") || it.name.StartsWith("Freedom")))) { questStage["clamtaken"] = 1; break; }
            if (QuestStage("clamtaken") == 0) return;
            // After that, every call in exploration on map 92 removes any object named "Giant
            // clam", including inactive ones.
            foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == "Giant clam") Destroy(t.gameObject);
        }
    }
}
