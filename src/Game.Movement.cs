/*
 * Drives the party's walk over a map's grid. LoadMap tears down and rebuilds the scene for a map,
 * then picks or takes a start cell and resets facing and step counters. Step moves one cell,
 * wrapping or handing off at the map's border, and OnArrive then runs cell scripts, transfers,
 * text events or a random fight roll. Edge is the one reading of a cell's walls shared by Blocked,
 * the start search, the minimap and secret-door reveals, with directions 0 to 3 meaning north,
 * east, south and west. Update runs every frame: it ticks camera, light, music and other systems,
 * then dispatches input by state, while the camera glides toward targetPos and targetYaw and
 * Moving holds back input until it settles.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
        // --- Movement between maps ---
        private void LoadMap(int index, int startX = -1, int startY = -1) {
            // ArenaCleanup runs while arenaOn is still set, before the old map is replaced.
            if (arenaOn) ArenaCleanup();
            // fromId is -1 when no map has been loaded yet, which skips storing cameFromMap and
            // the leaving map's local flags.
            int fromId = map != null ? map.id : -1;
            if (fromId >= 0) cameFromMap = fromId;
            // The respawn map is forgotten only when a different, non-negative index is loaded and
            // its map is not the respawn map; reloading the current index or passing a negative
            // index keeps it. The modulo wraps the index: with 12 maps, 12 loads map 0 and -1
            // loads map 11.
            if (index >= 0 && (index + file.maps.Length) % file.maps.Length != mapIndex
                && file.maps[(index + file.maps.Length) % file.maps.Length].id != respawnMapId)
                respawnMapId = -1;
            mapIndex = (index + file.maps.Length) % file.maps.Length;
            map = file.maps[mapIndex];
            FixMapCells();
            // A map's local flags belong to the map: they are stored on leaving and restored on return.
            if (vm != null) {
                // keepLocalFlags is a one-shot: when set, this load neither stores nor restores
                // flags and just clears it. Otherwise flags move only on a change of map id: the
                // leaving map's flags are saved under its id, and the arriving map gets its saved
                // value, or 0 on a first visit.
                if (keepLocalFlags) keepLocalFlags = false;
                else if (fromId != map.id) {
                    if (fromId >= 0) mapLocalFlags[fromId] = LocalFlagsNow();
                    SetLocalFlags(mapLocalFlags.TryGetValue(map.id, out int f) ? f : 0);
                }
            }
            // Caves and ruins hide secret doors.
            secretDoors = DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Cave
                || DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Ruins;
            // The old scene root is destroyed, and the walk queue and targets are dropped because
            // their cells belong to the old map.
            if (dungeon != null) Destroy(dungeon);
            walkDirs.Clear();
            walkTarget = null;
            resumeTarget = null;
            hotDirty = true;
            if (cam != null && !tourHideHud) fade = 1f;   // the title tour keeps the curtain up
            // The banner shows only on a change of map id, not when the same map is reloaded.
            if (fromId != map.id) BannerFor(map.id);
            bool indoor = DungeonBuilder.Indoor(map.id);
            GateSetMap();
            // EdgeExits is static state read by DungeonBuilder, so it must be set before Build. It
            // is true when FindEdge finds a link for this map, except on map 71.
            DungeonBuilder.EdgeExits = FindEdge(map.id) != null && map.id != 71;
            // AddSplashWater parents its quads to dungeon, so it has to come after Build.
            dungeon = DungeonBuilder.Build(map, indoor);
            CouncilDoorBuild();
            FerryBuild();
            CrackBuild();
            ShrineBuild();
            GateBuild();
            FerryDoorBuild();
            if (map.id != 70) AddSplashWater();
            // A map's explored grid survives revisits. It is replaced by a fresh all-false grid
            // only when it is missing or its size no longer matches the map.
            if (!exploredByMap.TryGetValue(map.id, out explored)
                || explored.GetLength(0) != map.width || explored.GetLength(1) != map.height)
                exploredByMap[map.id] = explored = new bool[map.width, map.height];
            // Cleared on every load, so each text event in OnArrive can fire again once per visit.
            seenEvents.Clear();
            DungeonBuilder.Atmosphere(map.id, cam, torch);
            Ambience.Set(DungeonBuilder.LookFor(map.id), map.id);
            // A negative startX means no start was given: FindStart picks one and the party faces
            // the longest open run. A given start always faces direction 0.
            bool findStart = startX < 0;
            if (findStart) FindStart(out startX, out startY);
            gx = startX; gy = startY;
            dir = findStart ? BestDirection(gx, gy) : 0;
            // Both step counters restart, so a random fight cannot come in the first steps after
            // arriving.
            steps = stepsSinceFight = 0;
            targetPos = EyePos(gx, gy);
            targetYaw = yaw = dir * 90f;
            // A camera far from the new start snaps there instead of gliding.
            if (cam != null && (cam.transform.position - targetPos).sqrMagnitude > 2500f) {
                // The check uses the squared distance, so 2500 means a snap only beyond 50 units;
                // shorter distances are left to Glide.
                cam.transform.position = targetPos;
                cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
                cam.fieldOfView = BaseFov;
            }
            // BuildPlaces comes before Reveal because Reveal redraws the minimap, which reads
            // places.
            BuildPlaces();
            QuestsOnMap();
            Reveal();
            Say(indoor ? "You step into the dark."
                : map.id == 71 ? "The stink of Purgatory, and eyes watching from every doorway."
                : DungeonBuilder.LookFor(map.id) == DungeonBuilder.Look.Bridge
                    ? "Boards creak underfoot; water runs far below."
                    : "Open sky above, and the road ahead.");
        }

        // --- Splash water ---
        // One water quad per splash cell, all sharing one scrolling material;
        // indoor water is emissive.
        private void AddSplashWater() {
            // Nothing is added when ScriptsOn is false.
            if (!ScriptsOn) return;
            // The material is made lazily at the first splash cell, so a map without splash cells
            // creates no material and no WaterScroll component.
            Material wetMat = null;
            for (int y = 0; y < map.height; y++) {
                for (int x = 0; x < map.width; x++) {
                    if (!IsSplash(x, y)) continue;
                    if (wetMat == null) {
                        wetMat = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"));
                        wetMat.mainTexture = ProceduralArt.Water(new Color(.05f, .2f, .4f), new Color(.6f, .82f, .95f), 5);
                        if (wetMat.HasProperty("_Glossiness")) wetMat.SetFloat("_Glossiness", 0.9f);
                        if (DungeonBuilder.Indoor(map.id)) {
                            wetMat.EnableKeyword("_EMISSION");
                            wetMat.SetTexture("_EmissionMap", wetMat.mainTexture);
                            wetMat.SetColor("_EmissionColor", new Color(.16f, .3f, .42f));
                        }
                        // One WaterScroll on the dungeon root holds the shared material, and it
                        // goes away with the root on the next load.
                        dungeon.AddComponent<DungeonBuilder.WaterScroll>().mat = wetMat;
                    }
                    var w = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // The collider that CreatePrimitive adds is removed, so the water takes no
                    // part in physics.
                    Destroy(w.GetComponent<Collider>());
                    w.name = "Water";
                    w.transform.SetParent(dungeon.transform, false);
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // Indoor water sits at 0.12 and outdoor water at 0.04 above the ground.
                    w.transform.position = new Vector3(c.x, DungeonBuilder.Indoor(map.id) ? .12f : .04f, c.z);
                    // Rotating 90 degrees about X lays the quad flat, and a scale of 2 makes it 2
                    // by 2 units.
                    w.transform.rotation = Quaternion.Euler(90, 0, 0);
                    w.transform.localScale = new Vector3(2f, 2f, 1);
                    w.GetComponent<MeshRenderer>().sharedMaterial = wetMat;
                }
            }
        }

        // --- Map traversal helpers ---
        private int BestDirection(int cx, int cy) {
            // Counts open steps in each direction until a blocked edge or the grid border. bestLen
            // starts at -1 so direction 0 wins when every count is 0, and the strict comparison
            // keeps the first direction on a tie: lengths 2, 5, 5, 0 give direction 1.
            int best = 0, bestLen = -1;
            for (int d = 0; d < 4; d++) {
                int len = 0, x = cx, y = cy;
                while (!Blocked(x, y, d)) {
                    x += Dx[d]; y += Dy[d];
                    // Leaving the grid ends the count even on a wrapping map, and the step that
                    // left is not counted.
                    if (x < 0 || y < 0 || x >= map.width || y >= map.height) break;
                    len++;
                }
                if (len > bestLen) { bestLen = len; best = d; }
            }
            return best;
        }

        // Find the biggest connected region and start at its cell nearest the map's centre.
        private void FindStart(out int sx, out int sy) {
            // A label of 0 means unvisited and region ids start at 1; sizes[0] is a placeholder so
            // that sizes[id] lines up with id.
            int[,] label = new int[map.width, map.height];
            List<int> sizes = new List<int> { 0 };
            Queue<Vector2Int> q = new Queue<Vector2Int>();
            for (int y0 = 0; y0 < map.height; y0++)
                for (int x0 = 0; x0 < map.width; x0++) {
                    if (label[x0, y0] != 0) continue;
                    // Every unlabelled cell starts a new breadth-first flood, so a closed-in cell
                    // becomes a region of size 1.
                    int id = sizes.Count; sizes.Add(0);
                    label[x0, y0] = id; q.Enqueue(new Vector2Int(x0, y0));
                    while (q.Count > 0) {
                        Vector2Int c = q.Dequeue(); sizes[id]++;
                        for (int d = 0; d < 4; d++) {
                            // Neighbours join only through an unblocked edge and never across the
                            // grid border, so on a wrapping map the two sides count as one region
                            // only if they connect inside the grid.
                            if (Blocked(c.x, c.y, d)) continue;
                            int nx = c.x + Dx[d], ny = c.y + Dy[d];
                            if (nx < 0 || ny < 0 || nx >= map.width || ny >= map.height || label[nx, ny] != 0) continue;
                            label[nx, ny] = id; q.Enqueue(new Vector2Int(nx, ny));
                        }
                    }
                }
            // Ties go to the region found first in row order, since only a strictly larger size
            // replaces it.
            int biggest = 1;
            for (int i = 2; i < sizes.Count; i++) if (sizes[i] > sizes[biggest]) biggest = i;
            sx = sy = 0;
            int best = int.MaxValue;
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                    if (label[x, y] == biggest) {
                        // Manhattan distance to the centre cell, using integer halves: on a 16 by
                        // 9 map the centre is (8, 4), and (6, 5) scores 3. Ties keep the first
                        // cell in row order.
                        int dist = Mathf.Abs(x - map.width / 2) + Mathf.Abs(y - map.height / 2);
                        if (dist < best) { best = dist; sx = x; sy = y; }
                    }
        }

        /// <summary>
        /// Eye height is 1.3 above the cell centre; step targets, map starts and the wrap offset
        /// all use it.
        /// </summary>
        private static Vector3 EyePos(int cx, int cy) {
            Vector3 c = DungeonBuilder.CellCenter(cx, cy);
            return new Vector3(c.x, 1.3f, c.z);
        }
        /// <summary>
        /// Returns the raw edge value of one side of a cell. Sides 0 (north) and 3 (west) read the
        /// cell's own walls. Sides 2 (south) and 1 (east) read the north or west wall of the next
        /// cell. At the border they wrap to row or column 0 on wrapping maps and return 1
        /// otherwise, and cells outside the grid always read 1.
        /// </summary>
        private int Edge(int cx, int cy, int d) {
            if (cx < 0 || cy < 0 || cx >= map.width || cy >= map.height) return 1;
            switch (d) {
                case 0: return map.NorthWall(cx, cy);
                case 3: return map.WestWall(cx, cy);
                case 2: return cy + 1 < map.height ? map.NorthWall(cx, cy + 1) : (map.Wraps ? map.NorthWall(cx, 0) : 1);
                default: return cx + 1 < map.width ? map.WestWall(cx + 1, cy) : (map.Wraps ? map.WestWall(0, cy) : 1);
            }
        }
        /// <summary>
        /// Edge values 0 and 2 are passable, 3 passes only on maps with secret doors, and 1 or any
        /// other value blocks.
        /// </summary>
        private bool Blocked(int cx, int cy, int d) {
            int e = Edge(cx, cy, d);
            if (e == 0 || e == 2) return false;
            return !(e == 3 && secretDoors);
        }
        /// <summary>
        /// Counts the passable sides of a cell, from 0 to 4.
        /// </summary>
        private int OpenCount(int cx, int cy) {
            int n = 0;
            for (int d = 0; d < 4; d++) if (!Blocked(cx, cy, d)) n++;
            return n;
        }
        /// <summary>
        /// Marks a 7 by 7 square centred on the party, clipped to the grid, as explored, then
        /// redraws the minimap. It runs on every step and every map load.
        /// </summary>
        private void Reveal() {
            for (int dy = -3; dy <= 3; dy++)
                for (int dx = -3; dx <= 3; dx++) {
                    int x = gx + dx, y = gy + dy;
                    if (x >= 0 && y >= 0 && x < map.width && y < map.height) explored[x, y] = true;
                }
            RebuildMinimap();
        }

        // The minimap knows three kinds of edge: open, door and wall. A secret door
        // that has been revealed is drawn as a door.
        private static int Kind(int edge) => edge == 2 ? 1 : edge == 0 ? 0 : 2;
        /// <summary>
        /// A revealed secret door is found by the key (cy*width+cx)*4+d, the same key RevealSecrets
        /// adds: on a width of 16, cell (3, 2) facing east gives (2*16+3)*4+1 = 141. An unrevealed
        /// secret door falls through to Kind and is drawn as a wall.
        /// </summary>
        private int KindAt(int cx, int cy, int d) {
            int e = Edge(cx, cy, d);
            if (e == 3 && shownSecrets.TryGetValue(map.id, out var set) && set.Contains((cy * map.width + cx) * 4 + d)) return 1;
            return Kind(e);
        }

        // Reveals the secret doors within r cells; -1 where the map has none.
        private int RevealSecrets(int r) {
            // A map's set is created on first use and kept across visits.
            if (!secretDoors) return -1;
            if (!shownSecrets.TryGetValue(map.id, out var set)) shownSecrets[map.id] = set = new HashSet<int>();
            int n = 0;
            // The square has a side of 2r+1 cells around the party and is clipped to the grid.
            for (int y = Mathf.Max(0, gy - r); y <= Mathf.Min(map.height - 1, gy + r); y++)
                for (int x = Mathf.Max(0, gx - r); x <= Mathf.Min(map.width - 1, gx + r); x++)
                    for (int d = 0; d < 4; d++) {
                        // set.Add returns false for a door already shown, so each door counts
                        // once. The result is the number newly revealed, which is 0 when every
                        // door in range was already known.
                        if (Edge(x, y, d) != 3 || !set.Add((y * map.width + x) * 4 + d)) continue;
                        explored[x, y] = true;
                        n++;
                    }
            return n;
        }

        // The map's cells plus a ring of margin around them, so edge-of-map doors are visible too.
        private void RebuildMinimap() {
            // With a cell size of 8 pixels and a margin of 1 on a 16 by 16 map, the texture is
            // 18*8 = 144 pixels square.
            int cellPx = MiniScale, margin = MiniPad;
            int w = map.width + 2 * margin, h = map.height + 2 * margin;
            int px = w * cellPx, py = h * cellPx;
            // The texture is reallocated only when the map's size changes; otherwise the same
            // texture is overwritten.
            if (miniTex == null || miniTex.width != px || miniTex.height != py) {
                miniTex = new Texture2D(px, py, TextureFormat.RGBA32, false);
                miniTex.filterMode = FilterMode.Point;
                miniTex.wrapMode = TextureWrapMode.Clamp;
            }
            // A new Color32 array is all zeros, so unexplored cells and the margin stay fully
            // transparent.
            var pix = new Color32[px * py];
            Color32 floor = new Color32(210, 190, 140, 255), wallStone = new Color32(52, 46, 62, 255),
                doorStone = new Color32(196, 118, 52, 255), wallWet = new Color32(46, 98, 170, 255), away = new Color32(230, 40, 30, 255);
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++) {
                    if (!explored[x, y]) continue;
                    // A sensed trap gets a red mark in the middle of its cell.
                    bool sensed = trapCells.ContainsKey(y * map.width + x) && TrapSensed(x, y);
                    bool wet = IsSplash(x, y);
                    // Each pixel within MiniWall of a side takes the highest kind among the sides
                    // it touches, so a corner shared by a door and a wall gets kind 2. Kind 2
                    // paints the colour named floor, kind 1 paints doorStone, and kind 0 (the
                    // cell's inside and its open sides) paints wallStone, or wallWet on splash
                    // cells of maps other than 70.
                    for (int py2 = 0; py2 < cellPx; py2++)
                        for (int px2 = 0; px2 < cellPx; px2++) {
                            int k = 0;
                            if (py2 < MiniWall) k = Mathf.Max(k, KindAt(x, y, 0));
                            if (px2 < MiniWall) k = Mathf.Max(k, KindAt(x, y, 3));
                            if (py2 >= cellPx - MiniWall) k = Mathf.Max(k, KindAt(x, y, 2));
                            if (px2 >= cellPx - MiniWall) k = Mathf.Max(k, KindAt(x, y, 1));
                            // Texture rows count from the bottom, so py - 1 - row puts map row 0
                            // at the top. The trap mark covers the 2 by 2 pixels around the cell
                            // centre, which are pixels 3 and 4 when cellPx is 8.
                            pix[(py - 1 - ((y + margin) * cellPx + py2)) * px + (x + margin) * cellPx + px2] =
                                sensed && px2 >= cellPx / 2 - 1 && px2 <= cellPx / 2 && py2 >= cellPx / 2 - 1 && py2 <= cellPx / 2
                                    ? away : k == 2 ? floor : k == 1 ? doorStone : wet && map.id != 70 ? wallWet : wallStone;
                        }
                }
            // Each place on an explored cell gets a 3 by 3 marker in its kind's colour at the cell
            // centre, drawn over the walls.
            foreach (Place pl in places) {
                if (!explored[pl.x, pl.y]) continue;
                Color32 c = KindColor[pl.kind];
                for (int j = -1; j <= 1; j++)
                    for (int k = -1; k <= 1; k++)
                        pix[(py - 1 - ((pl.y + margin) * cellPx + cellPx / 2 + j)) * px + (pl.x + margin) * cellPx + cellPx / 2 + k] = c;
            }
            // The party arrow is a triangle in cell coordinates u and v, each running from -0.5 to
            // 0.5, where ahead lies along the facing and side across it. A pixel is painted when
            // ahead lies between -0.4 and 0.46 and side is at most half of 0.46 - ahead. That
            // gives a base 0.86 wide that narrows to a point at 0.46.
            float fdx = Dx[dir], fdy = Dy[dir];
            for (int py2 = 0; py2 < cellPx; py2++)
                for (int px2 = 0; px2 < cellPx; px2++) {
                    float u = (px2 + .5f) / cellPx - .5f, v = (py2 + .5f) / cellPx - .5f;
                    float ahead = u * fdx + v * fdy, side = Mathf.Abs(-u * fdy + v * fdx);
                    if (ahead < -.4f || ahead > .46f || side > .5f * (.46f - ahead)) continue;
                    pix[(py - 1 - ((gy + margin) * cellPx + py2)) * px + (gx + margin) * cellPx + px2] = new Color32(255, 220, 80, 255);
                }
            // The whole frame goes in at once, and Apply is needed before the drawn texture shows
            // the new pixels.
            miniTex.SetPixels32(pix);
            miniTex.Apply();
        }

        private void Update() {
            // Scenery reads the camera position as the party's position every frame.
            if (cam != null) Scenery.PartyPos = cam.transform.position;
            PermadeathTick();
            // fade drops at 2.4 per second of unscaled time, so the curtain LoadMap raises clears
            // in about 0.42 seconds whatever the time scale.
            if (fade > 0) fade = Mathf.MoveTowards(fade, 0, Time.unscaledDeltaTime * 2.4f);
            if (state != lastFolkState) {      // folk panic when a fight starts and calm down after it
                if (state == State.Combat) Scenery.Panic(cam.transform.position, 40f);
                else if (lastFolkState == State.Combat) Scenery.Calm();
                lastFolkState = state;
            }
            // In combat the camera turns towards the combat pitch; otherwise any tilt levels out.
            if (state == State.Combat) {
                cam.transform.rotation = Quaternion.RotateTowards(cam.transform.rotation,
                    Quaternion.Euler(combatPitch, yaw, 0), 240f * Time.unscaledDeltaTime);
            } else {
                // DeltaAngle maps the pitch into -180..180. Tilts of 90 degrees or more are left
                // alone, and so is a residue under 0.01 degrees.
                float tilt = Mathf.DeltaAngle(0f, cam.transform.eulerAngles.x);
                if (Mathf.Abs(tilt) > 0.01f && Mathf.Abs(tilt) < 90f)
                    cam.transform.rotation = Quaternion.RotateTowards(cam.transform.rotation,
                        Quaternion.Euler(0, yaw, 0), 240f * Time.unscaledDeltaTime);
            }
            // The field of view moves toward the combat or base value at 90 degrees per second.
            cam.fieldOfView = Mathf.MoveTowards(cam.fieldOfView, state == State.Combat ? combatFov : BaseFov, 90f * Time.unscaledDeltaTime);
            // Perlin noise over time gives a flicker of plus or minus 9 percent. With lightSteps
            // left and a lightBonus of 4, the range swings between about 13.7 and 16.4.
            float flicker = 1f + (Mathf.PerlinNoise(Time.time * 6f, 0.3f) - 0.5f) * 0.18f;
            torch.range = (11f + (lightSteps > 0 ? lightBonus : 0f)) * flicker;
            HandleEscape();
            CombatTick();
            CheerTick();
            ChestNoticeTick();
            MoveKeyGuardTick();
            ScriptFilmTick();
            Music.MuteKeyBlocked = state == State.Combat && !autoFight;
            // The first condition that holds picks the song. Film reels come first, then halls,
            // then credits and the finale, and last the usual title, combat, defeat and zone
            // tracks; the final fallback is the empty song.
            string song = filmReel && filmOn && reelZone != null ? ReelTrack()
                : hallOn && hallKind == 6 ? "war"
                : hallOn && hallKind == 5 && state != State.Combat && !queenPulling ? "lair"
                : hallOn && hallKind == 3 && state != State.Combat ? (ridgeBeat == 5 ? "ending" : "war")
                : creditsOpen ? "ending"
                : pitOn && pitPhase == PitPhase.After
                    || (finaleBusy && !pitOn && state == State.Explore)
                    ? "ending"
                : !pitOn && !arenaCine ? state == State.Title ? "title" : state == State.Combat ? fightTrack : state == State.Defeat ? "" : ZoneTrack()
                : "";
            Music.Tick(song);
            // The first value is 0.3 in combat, 0 on the title and 1 otherwise. The second is 0 in
            // combat, on the title and on defeat, 0.5 during scripts and 1 otherwise.
            Ambience.Tick(state == State.Combat ? 0.3f : state == State.Title ? 0f : 1f,
                state == State.Combat || state == State.Title || state == State.Defeat ? 0f : state == State.Script ? 0.5f : 1f);
            Scenery.Quiet = state != State.Explore;
            // The hall tick takes precedence over the arena tick when both flags are set.
            if (arenaOn && !hallOn) ArenaTick();
            else if (hallOn) HallTick();
            DynamicWalls();
            CouncilDoorTick();
            // While any panel, script, transfer prompt or film is up, the block is pushed 0.25 s
            // ahead every frame, so it lasts a quarter second after the last of them closes.
            if (state != State.Explore || ScriptRunning || scriptFinishing || beatOpen || pendingTransfer != null
                || sheetOpen || placesOpen || chartOpen || journalOpen || encounterPending || filmOn)
                uiBlockedUntil = Time.unscaledTime + 0.25f;   // outlives a turn glide with a key held
            CellTick();
            AmbushOmenTick();
            CrackTick();
            FilmTick();
            BeatsGuard();
            if (paused) return;   // the world behind the menu holds still
            HelpInput();
            QuickKeys();
            switch (state) {
                case State.Title: TitlePan();
                    // While the save slots are open, the title keys are left to them.
                    if (slotsOpen) break;
                    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space)) {
                        // A fresh run starts with a fresh diary: nothing played before is read again.
                        beatsSeen.Clear(); beatOpenFlag = false;
                        state = State.Explore; FastTestStart();
                    } else if (Input.GetKeyDown(KeyCode.L) && HasSaves) OpenSlots(false);
                    break;
                // Explore frames follow a fixed priority. Film, pit, credits and roster screens
                // take the whole frame, and each later break hands the frame to an open dialogue
                // or beat before any movement is read.
                case State.Explore: if (filmOn) break;
                    if (pitOn) { PitTick(); break; }
                    if (creditsOpen) { CreditsInput(); break; }
                    if (rosterHub || rosterMode != RosterMode.None) break;
                    FinalTick();
                    FirstRunTick();
                    if (FirstRunInput()) break;
                    BeatsTick();
                    if (beatOpen) { BeatInput(); break; }
                    QuestsTick();
                    BoonTick();
                    AssistTick();
                    ClanhallTick();
                    LanskDragonTick();
                    if (QuestInput()) break;
                    Glide();
                    InteractTick();
                    // C or Tab toggles the sheet and P toggles the places panel; each press flips
                    // the panel's state.
                    if (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.Tab)) sheetOpen = !sheetOpen;
                    if (Input.GetKeyDown(KeyCode.P)) placesOpen = !placesOpen;
                    ChartInput();
                    JournalInput();
                    // A pending transfer waits for Return or Y to accept it or N to drop it.
                    // Walking input is read only when no transfer is pending, the glide has
                    // settled and no panel or encounter is waiting.
                    if (pendingTransfer != null) {
                        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Y)) AcceptTransfer();
                        else if (Input.GetKeyDown(KeyCode.N)) pendingTransfer = null;
                    } else if (!Moving() && !sheetOpen && !chartOpen && !journalOpen && !encounterPending) ReadExploreInput();
                    break;
                case State.Defeat:
                    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space)) {
                        // Under permadeath with no hero alive the run ends; in every other case
                        // Return or Space respawns the party.
                        if (Permadeath && !AnyHeroLives()) EndRun();
                        else Respawn();
                    }
                    break;
                // Script state keeps gliding the camera toward its targets while ScriptTick runs.
                case State.Script: Glide(); ScriptTick(); break;
            }
        }

        /// <summary>
        /// Swings yaw up to 42 degrees each side of targetYaw over about 57 seconds, with a
        /// vertical bob of 0.04 units, and writes the camera directly each frame.
        /// </summary>
        private void TitlePan() {
            float h = Time.time;
            float s = Mathf.Sin(h * 0.11f);
            yaw = targetYaw + s * 42f;
            cam.transform.position = targetPos + new Vector3(0, Mathf.Sin(h * 0.4f) * 0.04f, 0);
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
        }

        // What the march sounds like underfoot: the ground between the walls.
        private string SurfaceAt(int cx, int cy) {
            // Bits 4 to 6 of Byte1 choose the ground. A byte of 0x35 gives (0x35 >> 4) & 7 = 3,
            // which sounds as dirt in the wilds of any map but 70 and as grass on map 70.
            int a = (map.Byte1(cx, cy) >> 4) & 7;
            switch (DungeonBuilder.LookFor(map.id)) {
                case DungeonBuilder.Look.Bridge: return "step_wood";
                case DungeonBuilder.Look.Wilds:
                    if (map.id == 70) return a == 2 ? "step_dirt" : a == 0 ? "step_water" : "step_grass";
                    return a == 3 || a == 4 ? "step_dirt" : "step_grass";
                case DungeonBuilder.Look.Ruins: return a == 0 || a == 7 ? "step_stone" : "step_grass";
                default: return "step_stone";
            }
        }
        private void Footstep() {
            stepGroup = SurfaceAt(gx, gy);
            // The sound plays a moment later, as the camera glide arrives.
            CancelInvoke("PlayStep");
            Invoke("PlayStep", 0.09f);
        }
        private void PlayStep() {
            Sfx.Play(stepGroup, 0.55f, 1f);
            // Water steps add a quieter splash with a random pitch between 0.9 and 1.2.
            if (stepGroup == "step_water") Sfx.Play("splash", 0.3f, Random.Range(0.9f, 1.2f));
        }
        private bool Moving() {
            // The camera counts as settled once it is within 0.02 units of targetPos (0.0004
            // squared) and within half a degree of targetYaw.
            return (cam.transform.position - targetPos).sqrMagnitude > 0.0004f
                || Mathf.Abs(Mathf.DeltaAngle(yaw, targetYaw)) > 0.5f;
        }
        private void Glide() {
            // Moves 9 units and turns 520 degrees per second of scaled time, so unlike the fade it
            // slows with the time scale.
            cam.transform.position = Vector3.MoveTowards(cam.transform.position, targetPos, 9f * Time.deltaTime);
            yaw = Mathf.MoveTowardsAngle(yaw, targetYaw, 520f * Time.deltaTime);
            // Combat keeps the combat pitch while gliding; otherwise the view stays level.
            cam.transform.rotation = Quaternion.Euler(state == State.Combat ? combatPitch : 0, yaw, 0);
        }

        /// <summary>
        /// Covers every key ReadExploreInput uses to walk, strafe or turn, but not the page keys.
        /// </summary>
        private static bool AnyMoveKeyHeld() {
            return Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)
                || Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)
                || Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)
                || Input.GetKey(KeyCode.Q) || Input.GetKey(KeyCode.E)
                || Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A);
        }
        /// <summary>
        /// Sets the guard while any panel, script, dialogue, beat, ritual or film holds the party,
        /// and clears it only once every move key is released. A key still held when a panel closes
        /// therefore does not walk.
        /// </summary>
        private void MoveKeyGuardTick() {
            if (state != State.Explore || ScriptRunning || scriptFinishing || questDlg != null
                || pendingTransfer != null || sheetOpen || placesOpen || chartOpen || journalOpen
                || beatOpenFlag || ritualBusy || filmOn) {
                moveKeyGuard = true;
            } else if (moveKeyGuard && !AnyMoveKeyHeld()) moveKeyGuard = false;
        }

        private void ReadExploreInput() {
            // Moves use GetKey, so a held key repeats the step each time the glide settles and
            // this runs again, while the page keys use GetKeyDown and fire once per press. A turn
            // changes dir by a quarter and targetYaw by 90 degrees, with no wrap on the degrees,
            // and redraws the minimap for the arrow. Facing 0, Q strafes toward (0+3)&3 = 3 and S
            // backs toward 2.
            if (moveKeyGuard || ritualBusy) return;
            // While the party is being pulled along, no key moves it.
            if (queenPulling) return;
            // In these halls any move key walks out.
            if (hallOn && (hallKind == 4 || hallKind == 5) && AnyMoveKeyHeld()) { LeaveArena(); moveKeyGuard = true; return; }
            // Up/W and Down/S walk, Q and E strafe, Left/A and Right/D turn in place.
            if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) Step(dir);
            else if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) Step((dir + 2) & 3);
            else if (Input.GetKey(KeyCode.Q)) Step((dir + 3) & 3);
            else if (Input.GetKey(KeyCode.E)) Step((dir + 1) & 3);
            else if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) { dir = (dir + 3) & 3; targetYaw -= 90f; RebuildMinimap(); }
            else if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) { dir = (dir + 1) & 3; targetYaw += 90f; RebuildMinimap(); }
            // The page keys step through the maps.
            else if (Input.GetKeyDown(KeyCode.PageDown)) LoadMap(mapIndex + 1, -1, -1);
            else if (Input.GetKeyDown(KeyCode.PageUp)) LoadMap(mapIndex - 1, -1, -1);
        }

        /// <summary>
        /// The hive check and the hall exit come before any border logic. The border cases then run
        /// before Blocked, so an exit can be taken where Blocked would refuse the side.
        /// </summary>
        private void Step(int d) {
            if (queenPulling) return;
            if (map != null && map.id == 102 && QueenHiveShut(gx + Dx[d], gy + Dy[d])) return;
            // Any direction walks out of these halls.
            if (hallOn && (hallKind == 4 || hallKind == 5) && !ScriptRunning && state == State.Explore) {
                LeaveArena(); return;
            }
            int nx = gx + Dx[d], ny = gy + Dy[d];
            bool wrapEdge = false;
            if ((nx < 0 || ny < 0 || nx >= map.width || ny >= map.height) && map.Wraps) wrapEdge = true;   // walking off the edge wraps
            if (!wrapEdge && (nx < 0 || ny < 0 || nx >= map.width || ny >= map.height)) {
                // A wall on the border side itself, north or west, keeps the party in; this check
                // never refuses south or east. With scripts on, the step script handles the exit.
                // Otherwise the map's edge link starts a transfer, and with no link the step falls
                // through to Blocked.
                bool northOrWest = d == 0 ? map.NorthWall(gx, gy) != 0 : d == 3 && map.WestWall(gx, gy) != 0;
                if (ScriptsOn) {
                    if (!northOrWest) { RunStepScript(nx, ny, d); return; }
                } else {
                    Transfer link = FindEdge(map.id);
                    if (link != null && !northOrWest) { BeginTransfer(link, d); return; }
                }
            }
            if (Blocked(gx, gy, d)) {
                // The wall message is not repeated when it is already the last log line, so a held
                // key does not flood the log.
                if (log.Count == 0 || log[log.Count - 1] != "A wall blocks the way.") Say("A wall blocks the way.");
                return;
            }
            if (secretDoors && Edge(gx, gy, d) == 3) Say("The wall gives way: a hidden door swings aside.");
            // The gate message shows on a crossing in either direction between cells (3, 6) and
            // (4, 6) while MainGateOpen holds.
            if (MainGateOpen && (gx == 4 && gy == 6 && d == 3 || gx == 3 && gy == 6 && d == 1))
                Say("You pass under the arch of Byzanople's main gate. It stands open at last.");
            gx += Dx[d]; gy += Dy[d]; steps++; stepsSinceFight++;
            // The light and cloak counters drop by one per step and stop at 0.
            if (lightSteps > 0) lightSteps--;
            if (cloakSteps > 0) cloakSteps--;
            if (wrapEdge) {
                // On a wrap the cell index comes back into range, and the camera jumps to one cell
                // behind the new cell so the glide still shows a single step. Stepping east off
                // column 15 of 16 lands on column 0 with the camera one cell west of it.
                gx = (gx + map.width) % map.width; gy = (gy + map.height) % map.height;
                cam.transform.position = EyePos(gx, gy) - (DungeonBuilder.CellCenter(Dx[d], Dy[d]) - DungeonBuilder.CellCenter(0, 0));
            }
            foreach (Hero h in party) if (h.bandageWait > 0) h.bandageWait--;
            OmenTick();
            // targetPos is set after the wrap so it points at the wrapped cell.
            targetPos = EyePos(gx, gy);
            Reveal();
            lastStepDir = d;
            Footstep();
            // OnArrive runs last, after the counters, reveal and sound, since it may start a fight
            // or load another map.
            OnArrive();
        }

        private void RollRandomEncounter() {
            // Town maps never roll. Indoors a fight can come only after 16 steps since the last
            // one, then at 3.5 percent per step; on map 70 it takes 12 steps and then 4 percent.
            if (townMap) return;
            bool outdoors = map.id == 70;
            int minSteps = outdoors ? 12 : 16;
            float chance = outdoors ? 0.04f : 0.035f;
            if (stepsSinceFight >= minSteps && UnityEngine.Random.value < chance) QueueCombat(null, null);
        }

        private void OnArrive() {
            // While FinaleLock holds, arriving on a cell does nothing.
            if (FinaleLock) { return; }
            if (ScriptsOn) {
                // A script may change maps itself, and rolls must never run on a map the step did not leave.
                int at = map.id;
                RunStepScript(gx, gy, lastStepDir);
                // The roll is skipped when the script left explore state, changed maps or is still
                // running.
                if (state != State.Explore || map.id != at || ScriptRunning) return;
                RollRandomEncounter();
                return;
            }
            // Without scripts, Byte2 of the cell is an event code. A code that matches a cell
            // transfer starts that transfer in the current facing; otherwise the code picks a text
            // line.
            int code = map.Byte2(gx, gy);
            int cell = gy * map.width + gx;
            Transfer edge = code != 0 ? FindCell(map.id, code) : null;
            if (edge != null) { BeginTransfer(edge, dir); return; }
            // seenEvents lets each cell fire once per visit. The line index mixes the code and the
            // position: code 2 at (5, 3) with 10 strings gives (14 + 15 + 3) % 10 = 2.
            if (code != 0 && map.strings != null && map.strings.Length > 0 && seenEvents.Add(cell)) {
                string text = map.strings[(code * 7 + gx * 3 + gy) % map.strings.Length];
                // Text that names a monster starts a fight with it. Other text is shown on one
                // line and has a 40 percent chance of a scavenge.
                MonsterType foe = Bestiary.ForText(text);
                if (foe != null) { QueueCombat(text, foe); return; }
                Say(text.Replace("\n", " "));
                if (UnityEngine.Random.value < 0.4f) Scavenge();
                return;
            }
            // Cells with no code, with no strings, or with an event already seen fall through to
            // the random roll.
            RollRandomEncounter();
        }
    }
}
