/*
 * Builds travel help for the sea map (id 70) and the scenery for map 93. Map grids are first
 * copied out of VM memory into the loaded map file, and the file is then patched. SeaRoute
 * searches outward from the player by repeatedly flood-filling walkable cells and crossing at
 * hubs, caching each plan per start cell and goal. SeaStep and SeaMenuPick then use the stored
 * first leg (seaLeg and seaLegTo) to point at the next cell or menu option. ShrineBuild creates
 * the shrine from a fixed-seed random stream and starts ShrineImage, which hides overlapping
 * scenery and dresses the statue over later frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        void SyncMapsFromVm()
        {
            if (vm == null)
                return;
            // Slot n in the VM's map table is paired with the file map whose id is 70 + n, so
            // slots 0 to 39 cover ids 70 to 109; a slot with no info or no matching map is
            // skipped.
            for (int n = 0; n < 40; n++)
            {
                DwMapInfo info = vm.Data.GetMap(n);
                MapData target = Array.Find(file.maps, mm => mm.id == 70 + n);
                if (info != null && target != null)
                {
                    byte[] mem = vm.Mem(info.Resource);
                    if (mem != null)
                    {
                        // Three bytes are copied per cell: a 12 by 10 map takes 360 bytes from
                        // GridOffset. The copy stops early at the end of the resource buffer,
                        // leaving any remaining cells as they were.
                        for (int i = 0; i < target.width * target.height * 3 && info.GridOffset + i < mem.Length; i++)
                            target.cells[i] = mem[info.GridOffset + i];
                    }
                }
            }
            // Runs after every slot has been copied, so the patches are applied over the freshly
            // loaded grids.
            MapFixes.Apply(file);
        }

        string SeaRouteHint(Place target)
        {
            SeaPlan plan = SeaRoute(target);
            if (plan == null)
                return null;
            return plan.hint;
        }

        /// <summary>
        /// Returns null when the goal can be reached on foot from the player's cell. It also
        /// returns null when no chain of hubs reaches the goal within 12 flood fills. Otherwise it
        /// returns a plan whose leg is the first hub to use.
        /// </summary>
        SeaPlan SeaRoute(Place target)
        {
            if (map == null || map.id != 70 || target == null)
                return null;
            int w = map.width;
            int goal = target.y * w + target.x;
            // The cache holds results for one player cell only. Any move clears it, because every
            // plan depends on where the player starts.
            if (seaPlansAt != gy * w + gx)
            {
                seaPlans.Clear();
                seaPlansAt = gy * w + gx;
            }
            SeaPlan cached;
            if (seaPlans.TryGetValue(goal, out cached))
                return cached;
            // Stores null before searching, so a search that fails or needs no sea route is
            // remembered. A repeat call for the same goal then returns null without searching
            // again.
            seaPlans[goal] = null;

            List<int[]> reached = new List<int[]>();
            Queue<KeyValuePair<int, SeaPlan>> queue = new Queue<KeyValuePair<int, SeaPlan>>();
            queue.Enqueue(new KeyValuePair<int, SeaPlan>(gy * w + gx, new SeaPlan { hint = "" }));
            // This is a breadth-first search over landing cells. Because it is FIFO, plans with
            // fewer crossings are tried first. The limit counts distance maps computed, not queue
            // entries, which bounds the cost at 12 Distances calls.
            while (queue.Count > 0 && reached.Count < 12)
            {
                KeyValuePair<int, SeaPlan> entry = queue.Dequeue();
                int start = entry.Key;
                // A start cell already reachable from an earlier fill lies in a region that was
                // already explored, so searching it again would add nothing. This also stops the
                // search from cycling between hubs.
                if (reached.Exists(s => s[start] != int.MaxValue))
                    continue;
                int[] dist, dirs;
                Distances(start % w, start / w, -1, -1, out dist, out dirs);
                reached.Add(dist);
                // In these distance maps, int.MaxValue marks an unreachable cell.
                if (dist[goal] != int.MaxValue)
                {
                    // An empty hint means the goal lies in the player's own region, so no crossing
                    // is needed.
                    if (entry.Value.hint.Length == 0)
                        return null;
                    string text = entry.Value.hint + ", then walk to " + target.label + " at " + target.x + "," + target.y + ".";
                    // Capitalises only the first letter of the joined text, because the first step
                    // fragment starts in lower case.
                    entry.Value.hint = char.ToUpperInvariant(text[0]) + text.Substring(1);
                    seaPlans[goal] = entry.Value;
                    return entry.Value;
                }
                foreach (SeaHub hub in SeaHubs)
                {
                    if (dist[hub.y * w + hub.x] == int.MaxValue)
                        continue;
                    // Later steps are chained with "; then ". For example "board A" followed by a
                    // second hop becomes "board A; then board B".
                    string prefix = entry.Value.hint.Length > 0 ? entry.Value.hint + "; then " : "";
                    // The first hub used stays as the plan's leg through every later hop, so the
                    // caller always acts on the first crossing.
                    SeaHub leg = entry.Value.leg ?? hub;
                    if (!hub.dock)
                    {
                        // A hub that is not a dock leads to a single landing cell (lx, ly), and it
                        // keeps the legTo from the previous step.
                        queue.Enqueue(new KeyValuePair<int, SeaPlan>(hub.ly * w + hub.lx,
                            new SeaPlan { hint = prefix + hub.board, leg = leg, legTo = entry.Value.legTo }));
                    }
                    else
                    {
                        // A dock can sail to every other dock. legTo is set only when this dock is
                        // the first leg; after that, the earlier value is carried forward.
                        foreach (SeaHub to in SeaHubs)
                        {
                            if (to.dock && to != hub)
                                queue.Enqueue(new KeyValuePair<int, SeaPlan>(to.ly * w + to.lx,
                                    new SeaPlan { hint = prefix + hub.board + ", " + to.sail, leg = leg, legTo = entry.Value.leg != null ? entry.Value.legTo : to }));
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// On the sea map, this picks the first place that leads to tm and plans a route to it. On
        /// other maps, it continues a leg stored earlier. It returns true with the cell to head
        /// for, and sets seaLead to the instruction text.
        /// </summary>
        bool SeaStep(int tm, out int sx, out int sy)
        {
            sx = -1;
            sy = -1;
            if (map.id == 70)
            {
                Place dest = null;
                foreach (Place p in places)
                {
                    if (PlaceLeadsTo(p, tm))
                    {
                        dest = p;
                        break;
                    }
                }
                // When no place leads to tm, dest stays null and the stored leg is cleared, the
                // same as when no route is found.
                SeaPlan plan = dest != null ? SeaRoute(dest) : null;
                if (plan == null)
                {
                    seaLeg = null;
                    seaLegTo = null;
                    return false;
                }
                seaLeg = plan.leg;
                seaLegTo = plan.legTo;
                sx = seaLeg.x;
                sy = seaLeg.y;
                seaLead = "It lies over the water. " + plan.hint + " Click the green row for the first leg.";
                return true;
            }
            // Off the sea map, the leg stored on map 70 is what decides the next step.
            if (seaLeg == null)
                return false;
            // The ship cell (sx, sy) is offered only inside the city map that belongs to the dock,
            // and only when a destination dock is known.
            if (seaLeg.dock && seaLegTo != null && seaLeg.city == map.id)
            {
                sx = seaLeg.sx;
                sy = seaLeg.sy;
                seaLead = "Board the ship (the green row) and set sail for " + seaLegTo.menu + ".";
                return true;
            }
            // A wood hub is continued only on map 93, through the teleport at the fixed cell 7,10.
            // A menu value of "King" chooses the King's Island wording; any other value chooses
            // "Quag".
            if (seaLeg.wood && map.id == 93)
            {
                sx = 7;
                sy = 10;
                seaLead = "Step into the teleport (the green row) and choose " + (seaLeg.menu == "King" ? "King's Island" : "Quag") + ".";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a menu option should be auto-picked in assisted mode. It matches the
        /// stored leg's menu text as a case-insensitive substring.
        /// </summary>
        bool SeaMenuPick(string option)
        {
            if (!Assisted || seaLeg == null || map == null || option == null)
                return false;
            if (seaLeg.dock)
            {
                // For a dock, the destination name is matched both on the sea map and in the
                // dock's own city map.
                if (seaLegTo != null && (map.id == 70 || map.id == seaLeg.city))
                    return option.IndexOf(seaLegTo.menu, StringComparison.OrdinalIgnoreCase) >= 0;
                return false;
            }
            return seaLeg.wood && map.id == 93 && option.IndexOf(seaLeg.menu, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Finds the reachable cell nearest to the player that has an open side facing off the map.
        /// The result is cached in edgeAt, edgeX, edgeY and edgeD, and is recomputed only when the
        /// map or the player's cell changes.
        /// </summary>
        bool EdgeExitCell(out int ex, out int ey, out int ed)
        {
            // Packs the map id and player cell in base 64. For example, map 70 at gx 3, gy 5 gives
            // (4480 + 5) * 64 + 3 = 287043. The key is unique only while gx and gy stay below 64.
            int key = (map.id * 64 + gy) * 64 + gx;
            if (key != edgeAt)
            {
                edgeAt = key;
                // Reset so that a map with no usable edge reports false through edgeD < 0.
                edgeD = -1;
                int[] dist, dirs;
                Distances(gx, gy, -1, -1, out dist, out dirs);
                int best = int.MaxValue;
                for (int y = 0; y < map.height; y++)
                    for (int x = 0; x < map.width; x++)
                    {
                        int dv = dist[y * map.width + x];
                        // best starts at int.MaxValue, so unreachable cells are skipped. The
                        // strict comparison keeps the first cell in row-major order when two cells
                        // are the same distance away.
                        if (dv >= best) continue;
                        for (int d = 0; d < 4; d++)
                        {
                            int nx = x + Dx[d], ny = y + Dy[d];
                            // Only directions that step outside the grid count. A neighbour inside
                            // the map is not an exit.
                            if (nx >= 0 && ny >= 0 && nx < map.width && ny < map.height) continue;
                            // Direction 0 is checked against the cell's north wall and direction 3
                            // against its west wall. Directions 1 and 2 are not checked for walls
                            // here.
                            if (d == 0 && map.NorthWall(x, y) != 0) continue;
                            if (d == 3 && map.WestWall(x, y) != 0) continue;
                            best = dv; edgeX = x; edgeY = y; edgeD = d;
                            break;
                        }
                    }
            }
            ex = edgeX; ey = edgeY; ed = edgeD;
            return edgeD >= 0;
        }

        /// <summary>
        /// Walks the player to the edge cell and then one step further in the exit direction. The
        /// place is used only for its label.
        /// </summary>
        void WalkOffEdge(Place p)
        {
            int ex, ey, ed;
            if (!EdgeExitCell(out ex, out ey, out ed))
            {
                Say("There is no way to the edge of this map from here.");
                return;
            }
            List<int> path = FindPath(gx, gy, ex, ey);
            if (path == null)
            {
                Say("There is no way to the edge of this map from here.");
                return;
            }
            sheetOpen = false;
            walkDirs.Clear();
            walkDirs.AddRange(path);
            // The final direction moves off the grid, past the end of the path that FindPath
            // returns.
            walkDirs.Add(ed);
            // A synthetic target at the edge cell that carries EdgeExitSub, so the walk can be
            // recognised as an edge exit.
            walkTarget = new Place { x = ex, y = ey, kind = 1, sub = EdgeExitSub, label = p.label };
            Say("You head for the way out.");
        }

        /// <summary>
        /// Creates a primitive with no collider, parented using local coordinates. A rotation is
        /// applied only when one is given.
        /// </summary>
        static GameObject ShrinePrim(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Material m, Quaternion? rot = null)
        {
            GameObject go = GameObject.CreatePrimitive(t);
            Collider col = go.GetComponent<Collider>();
            // Removing the collider keeps these decorations from affecting collisions or raycasts.
            if (col != null)
                Destroy(col);
            // Passing false keeps pos, scale and rot as values relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            if (rot.HasValue)
                go.transform.localRotation = rot.Value;
            // Assigns the shared material, so every part built from one material uses the same
            // instance.
            go.GetComponent<Renderer>().sharedMaterial = m;
            return go;
        }

        /// <summary>
        /// Builds the skull under an empty parent that carries its position, yaw and uniform size,
        /// so every part below is laid out in unit space and scaled by size.
        /// </summary>
        static Transform ShrineSkull(Transform parent, Vector3 pos, float yaw, float size, Material bone, Material amber)
        {
            Transform skull = new GameObject("Beast skull").transform;
            skull.SetParent(parent, false);
            skull.localPosition = pos;
            skull.localRotation = Quaternion.Euler(0f, yaw, 0f);
            skull.localScale = Vector3.one * size;
            ShrinePrim(PrimitiveType.Sphere, skull, Vector3.zero, new Vector3(0.75f, 0.95f, 0.5f), bone);
            ShrinePrim(PrimitiveType.Sphere, skull, new Vector3(0f, -0.42f, 0.22f), new Vector3(0.42f, 0.55f, 0.6f), bone);
            // The two sides mirror each other by sign. Each side gets one eye, one tilted upright
            // cylinder and three tines that step outward and upward by 0.2 and 0.3 per tine.
            foreach (float side in new[] { -1f, 1f })
            {
                ShrinePrim(PrimitiveType.Sphere, skull, new Vector3(side * 0.17f, 0.08f, 0.24f), Vector3.one * 0.12f, amber);
                ShrinePrim(PrimitiveType.Cylinder, skull, new Vector3(side * 0.5f, 0.75f, 0f), new Vector3(0.07f, 0.55f, 0.07f), bone, Quaternion.Euler(0f, 0f, -side * 32f));
                for (int tine = 0; tine < 3; tine++)
                    ShrinePrim(PrimitiveType.Cylinder, skull, new Vector3(side * (0.36f + tine * 0.2f), 0.62f + tine * 0.3f, 0.02f),
                        new Vector3(0.045f, 0.24f, 0.045f), bone, Quaternion.Euler(0f, 0f, side * (18f + tine * 6f)));
            }
            return skull;
        }

        /// <summary>
        /// Connects consecutive points with cylinders. A list with fewer than two points creates
        /// nothing.
        /// </summary>
        static void ShrineRoot(Transform parent, List<Vector3> pts, float thick, Material bark)
        {
            for (int i = 1; i < pts.Count; i++)
            {
                // along runs from 1/(n-1) to 1, so thickness tapers from nearly 1.2 * thick down
                // to 0.7 * thick at the last segment.
                float along = (float)i / (pts.Count - 1);
                float thk = thick * (1.2f - 0.5f * along);
                Vector3 d = pts[i] - pts[i - 1];
                // A Unity cylinder is 2 units tall, so a y scale of 0.56 * length makes each piece
                // 1.12 times its segment. Neighbouring pieces therefore overlap at the joints.
                // FromToRotation turns the cylinder's axis along the segment.
                ShrinePrim(PrimitiveType.Cylinder, parent, (pts[i] + pts[i - 1]) * 0.5f,
                    new Vector3(thk, d.magnitude * 0.56f, thk), bark, Quaternion.FromToRotation(Vector3.up, d.normalized));
            }
        }

        void ShrineBuild()
        {
            // Builds only on map 93, and only once per dungeon. An existing child named "Enkidu
            // shrine" stops a second build.
            if (map == null || map.id != 93 || dungeon == null || dungeon.transform.Find("Enkidu shrine") != null)
                return;
            Transform root = new GameObject("Enkidu shrine").transform;
            root.SetParent(dungeon.transform, false);
            // The fixed seed gives the same layout on every build. Every R01 and rng.Next call,
            // including those in iterations that are skipped, moves the stream forward, so adding
            // or reordering calls changes everything placed after them.
            System.Random rng = new System.Random(93);
            Material rock = FilmRock(new Color(0.46f, 0.45f, 0.42f), 13, 2f);
            Material rockDark = FilmRock(new Color(0.36f, 0.36f, 0.35f), 15, 2f);
            Material soil = FilmRock(new Color(0.36f, 0.27f, 0.18f), 8, 3f);
            Material moss = FilmMat(new Color(0.24f, 0.42f, 0.18f), 0.1f, 0f);
            Material bark = FilmRock(new Color(0.33f, 0.22f, 0.13f), 21, 2f);
            Material leaves = FilmMat(new Color(0.2f, 0.42f, 0.17f), 0.1f, 0f);
            Material leavesLight = FilmMat(new Color(0.3f, 0.52f, 0.2f), 0.1f, 0f);
            Material bone = FilmMat(new Color(0.82f, 0.78f, 0.66f), 0.1f, 0f);
            Material amber = FilmGlow(new Color(1f, 0.72f, 0.2f), 2.2f);
            Material stone = FilmRock(new Color(0.55f, 0.56f, 0.52f), 17, 1.5f);
            Material water = FilmMat(new Color(0.2f, 0.5f, 0.6f), 0.95f, 0f);
            Material clay = FilmMat(new Color(0.55f, 0.33f, 0.2f), 0.1f, 0f);

            // The quad is turned 90 degrees about X so it lies flat. It is centred at (4, -2), the
            // middle of the boulder ring.
            ShrinePrim(PrimitiveType.Quad, root, new Vector3(4f, 0.03f, -2f), new Vector3(6f, 6f, 1f), soil, Quaternion.Euler(90f, 0f, 0f));

            List<Vector3> tops = new List<Vector3>();
            float R01() { return (float)rng.NextDouble(); }
            // Places a boulder pushed 0.42 outward from the wall line and records its top for the
            // roots added later. It then caps the boulder with a moss or rock sphere.
            void Boulder(Vector3 at, Vector3 outward)
            {
                float height = 2.7f + R01() * 0.9f;
                float width = 1.5f + R01() * 0.5f;
                Vector3 centre = at + outward * 0.42f;
                // The side facing the wall gets the random width, and the other horizontal axis is
                // fixed at 1.35.
                ShrinePrim(PrimitiveType.Sphere, root, new Vector3(centre.x, height * 0.4f, centre.z),
                    new Vector3(Mathf.Abs(outward.x) > 0.5f ? 1.35f : width, height, Mathf.Abs(outward.x) > 0.5f ? width : 1.35f),
                    R01() < 0.3f ? rockDark : rock, Quaternion.Euler(R01() * 8f - 4f, R01() * 20f, R01() * 8f - 4f));
                Vector3 top = new Vector3(centre.x - outward.x * 0.2f, height * 0.86f, centre.z - outward.z * 0.2f);
                tops.Add(top);
                ShrinePrim(PrimitiveType.Sphere, root, top + Vector3.up * 0.15f,
                    new Vector3(1.1f + R01() * 0.5f, 0.8f + R01() * 0.5f, 1.1f + R01() * 0.5f),
                    R01() < 0.4f ? moss : rock, Quaternion.Euler(R01() * 30f, R01() * 360f, R01() * 30f));
            }

            // x takes the values 0.8, 1.62, 2.44, 3.26, 4.08, 4.9, 5.72 and 6.54. On the south row
            // (z = -5), 3.26, 4.08 and 4.9 fall within 1.55 of the centre, which leaves a gap for
            // the gate.
            for (float x = 0.8f; x <= 7.2f; x += 0.82f)
            {
                Boulder(new Vector3(x, 0f, 1f), Vector3.forward);
                if (Mathf.Abs(x - 4f) > 1.55f)
                    Boulder(new Vector3(x, 0f, -5f), Vector3.back);
            }
            // The side walls run over z from -4.6 to 0.32 in the same 0.82 steps.
            for (float z = -4.6f; z <= 0.6f; z += 0.82f)
            {
                Boulder(new Vector3(1f, 0f, z), Vector3.left);
                Boulder(new Vector3(7f, 0f, z), Vector3.right);
            }

            // Gate pillars
            foreach (float side in new[] { -1f, 1f })
            {
                ShrinePrim(PrimitiveType.Cube, root, new Vector3(4f + side * 1.28f, 1.7f, -5.3f), new Vector3(0.8f, 3.4f, 0.85f), stone, Quaternion.Euler(0f, side * 8f, -side * 4f));
                ShrinePrim(PrimitiveType.Sphere, root, new Vector3(4f + side * 1.3f, 3.45f, -5.3f), new Vector3(1f, 0.5f, 1f), moss);
                ShrineSkull(root, new Vector3(4f + side * 1.28f, 2.35f, -5.78f), 180f, 0.62f, bone, amber);
            }

            // Root arch over the gate
            for (int strand = 0; strand < 3; strand++)
            {
                List<Vector3> pts = new List<Vector3>();
                // The 13 points follow a parabola-like curve. At the ends, |z| = 2.5 gives a
                // height of 0.1; at the middle, z = 0 gives 0.1 + 3.75, plus 0.14 for each strand.
                // Small sine and cosine terms offset each strand.
                for (int s = 0; s <= 12; s++)
                {
                    float t = s / 12f;
                    float z = Mathf.Lerp(-2.5f, 2.5f, t);
                    float arch = 1f - Mathf.Pow(Mathf.Abs(z) / 2.5f, 2.2f);
                    pts.Add(new Vector3(4f + z + Mathf.Sin(t * 9f + strand * 2.1f) * 0.08f,
                        0.1f + arch * (3.75f + strand * 0.14f),
                        -5.32f + Mathf.Cos(t * 9f + strand * 2.1f) * 0.16f));
                }
                ShrineRoot(root, pts, 0.2f - strand * 0.03f, bark);
            }
            ShrineSkull(root, new Vector3(4f, 3.95f, -5.6f), 180f, 0.8f, bone, amber);

            Light gateLight = new GameObject("Shrine gate light").AddComponent<Light>();
            gateLight.transform.SetParent(root, false);
            gateLight.transform.localPosition = new Vector3(4f, 2.6f, -6.4f);
            gateLight.type = LightType.Point;
            gateLight.color = new Color(1f, 0.72f, 0.35f);
            gateLight.range = 5f;
            gateLight.intensity = 0.9f;

            // Roots spilling down the boulder ring
            for (int i = 0; i < tops.Count; i += 3)
            {
                Vector3 top = tops[i];
                Vector3 outward = new Vector3(top.x - 4f, 0f, top.z + 2f);
                outward = Mathf.Abs(outward.x) > Mathf.Abs(outward.z)
                    ? new Vector3(Mathf.Sign(outward.x), 0f, 0f)
                    : new Vector3(0f, 0f, Mathf.Sign(outward.z));
                // Skips south-facing tops within 2.4 of the gate's centre line, so the gate stays
                // clear.
                if (outward.z < -0.5f && Mathf.Abs(top.x - 4f) < 2.4f)
                    continue;
                Vector3 across = new Vector3(-outward.z, 0f, outward.x);
                float phase = R01() * 6f;
                List<Vector3> pts = new List<Vector3>();
                for (int s = 0; s <= 6; s++)
                {
                    float t = s / 6f;
                    // Blends from 0.55 above the top down to -0.15 at ground level. The blend
                    // t*t*0.4 + t*0.6 falls slowly at first and faster near the end.
                    float y = Mathf.Lerp(top.y + 0.55f, -0.15f, t * t * 0.4f + t * 0.6f);
                    // The outward push rises to 0.85 and then grows by 2.4 per unit of t after
                    // 0.7, so the root fans out where it meets the ground. The across term adds a
                    // sideways wiggle with a random phase.
                    pts.Add(new Vector3(top.x, 0f, top.z)
                        + outward * (0.35f + 0.5f * Mathf.Sin(t * Mathf.PI * 0.5f) + (t > 0.7f ? (t - 0.7f) * 2.4f : 0f))
                        + across * Mathf.Sin(t * 4f + phase) * 0.22f
                        + Vector3.up * y);
                }
                ShrineRoot(root, pts, 0.16f + R01() * 0.12f, bark);
            }

            // Corner trees
            foreach (Vector3 foot in new[] { new Vector3(0.75f, 0f, -5.25f), new Vector3(7.25f, 0f, -5.25f), new Vector3(0.75f, 0f, 1.25f), new Vector3(7.25f, 0f, 1.25f) })
            {
                float height = 12f + R01() * 3f;
                // The cylinder is 2 units tall, so a y scale of height * 0.5 makes the trunk
                // exactly height tall. Centring it at height/2 puts its base on the ground.
                ShrinePrim(PrimitiveType.Cylinder, root, foot + Vector3.up * height * 0.5f, new Vector3(1.15f, height * 0.5f, 1.15f), bark);
                for (int c = 0; c < 3; c++)
                    ShrinePrim(PrimitiveType.Sphere, root,
                        new Vector3(Mathf.Lerp(foot.x, 4f, 0.15f + R01() * 0.3f), height * (0.8f + R01() * 0.25f), Mathf.Lerp(foot.z, -2f, 0.15f + R01() * 0.3f)),
                        new Vector3(5.5f + R01() * 2.5f, 3.2f + R01() * 1.5f, 5.5f + R01() * 2.5f),
                        c % 2 == 0 ? leaves : leavesLight);
            }

            // The wall skulls face inward: 90 degrees on the west wall, -90 on the east, and 180
            // on the north wall.
            ShrineSkull(root, new Vector3(1.28f, 2.2f, -2f), 90f, 0.66f, bone, amber);
            ShrineSkull(root, new Vector3(6.72f, 2.2f, -2f), -90f, 0.66f, bone, amber);
            ShrineSkull(root, new Vector3(2.1f, 2.5f, 0.75f), 180f, 0.6f, bone, amber);
            ShrineSkull(root, new Vector3(5.9f, 2.5f, 0.75f), 180f, 0.6f, bone, amber);

            // Pool
            Vector3 pool = new Vector3(1.75f, 0f, -4.25f);
            ShrinePrim(PrimitiveType.Cylinder, root, pool + Vector3.up * 0.05f, new Vector3(1f, 0.01f, 1f), water);
            for (int s = 0; s < 9; s++)
            {
                // Nine stones spaced 40 degrees apart, on a radius of 0.56 around the pool. Every
                // third stone is mossy.
                float ang = s / 9f * Mathf.PI * 2f;
                ShrinePrim(PrimitiveType.Sphere, root, pool + new Vector3(Mathf.Sin(ang) * 0.56f, 0.08f, Mathf.Cos(ang) * 0.56f),
                    new Vector3(0.3f + R01() * 0.12f, 0.2f, 0.26f + R01() * 0.12f), s % 3 == 0 ? moss : rock);
            }

            // Flowers and tufts along the walls
            Color[] flowerColors = { new Color(0.95f, 0.9f, 0.4f), new Color(0.9f, 0.5f, 0.7f), new Color(0.95f, 0.95f, 0.95f), new Color(0.5f, 0.6f, 0.95f) };
            Material[] flowerMats = new Material[flowerColors.Length];
            for (int c = 0; c < flowerColors.Length; c++)
                flowerMats[c] = FilmMat(flowerColors[c], 0.3f, 0f);
            // Makes 46 attempts. Those that land on the south wall within 1.3 of the gate are
            // skipped, so fewer than 46 items may appear.
            for (int i = 0; i < 46; i++)
            {
                float along = R01() * 5.4f + 0.3f;
                float inset = 0.3f + R01() * 0.35f;
                // Wall 0 is the north side (z = 1), wall 1 the west (x = 1), wall 2 the east (x =
                // 7) and wall 3 the south (z = -5). inset moves each position toward the inside of
                // the square.
                int wall = rng.Next(4);
                Vector3 pos;
                switch (wall)
                {
                    case 0:
                        pos = new Vector3(1f + along, 0f, 1f - inset);
                        break;
                    case 1:
                        pos = new Vector3(1f + inset, 0f, -5f + along);
                        break;
                    case 2:
                        pos = new Vector3(7f - inset, 0f, -5f + along);
                        break;
                    default:
                        pos = new Vector3(1f + along, 0f, -5f + inset);
                        break;
                }
                if (wall == 3 && Mathf.Abs(pos.x - 4f) < 1.3f)
                    continue;
                // Every third index becomes a low tuft; the rest become a stem with a flower head,
                // with colours cycled by i % 4.
                if (i % 3 == 0)
                {
                    ShrinePrim(PrimitiveType.Sphere, root, pos + Vector3.up * 0.08f,
                        new Vector3(0.7f + R01() * 0.5f, 0.28f, 0.5f + R01() * 0.4f), i % 2 == 0 ? moss : leavesLight);
                }
                else
                {
                    ShrinePrim(PrimitiveType.Cylinder, root, pos + Vector3.up * 0.1f, new Vector3(0.02f, 0.12f, 0.02f), leavesLight);
                    ShrinePrim(PrimitiveType.Sphere, root, pos + Vector3.up * 0.26f, Vector3.one * (0.08f + R01() * 0.05f), flowerMats[i % flowerMats.Length]);
                }
            }

            // Offering altars with candles
            Material[] offerMats =
            {
                FilmMat(new Color(0.8f, 0.2f, 0.15f), 0.5f, 0f),
                FilmMat(new Color(0.9f, 0.7f, 0.2f), 0.5f, 0f),
                FilmMat(new Color(0.5f, 0.15f, 0.4f), 0.5f, 0f)
            };
            foreach (float side in new[] { -1f, 1f })
            {
                // Two altars, mirrored at 0.85 on either side of the gate axis, near the north
                // wall. The dish and offerings are shifted toward the centre line, and the candle
                // sits on the outer side.
                Vector3 altar = new Vector3(4f + side * 0.85f, 0f, 0.5f);
                ShrinePrim(PrimitiveType.Cube, root, altar + Vector3.up * 0.2f, new Vector3(0.55f, 0.4f, 0.5f), stone, Quaternion.Euler(0f, side * 12f, 0f));
                ShrinePrim(PrimitiveType.Cylinder, root, altar + new Vector3(-side * 0.08f, 0.43f, 0f), new Vector3(0.3f, 0.03f, 0.3f), clay);
                for (int j = 0; j < 4; j++)
                    ShrinePrim(PrimitiveType.Sphere, root, altar + new Vector3(-side * 0.08f + (R01() - 0.5f) * 0.16f, 0.5f, (R01() - 0.5f) * 0.16f),
                        Vector3.one * 0.1f, offerMats[j % offerMats.Length]);
                ShrinePrim(PrimitiveType.Cylinder, root, altar + new Vector3(side * 0.17f, 0.5f, 0.1f), new Vector3(0.05f, 0.1f, 0.05f), bone);
                // Puts the flame effect just above the candle cylinder's top, with a point light
                // set a little above it.
                PitEmitter(root, altar + new Vector3(side * 0.17f, 0.64f, 0.1f), 0.01f, 18f, new Vector2(0.04f, 0.08f), new Vector2(0.25f, 0.45f), 0.3f,
                    PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.6f, 0.15f), new Color(0.6f, 0.15f, 0.03f), 0.9f), -0.01f, false);
                Light candle = new GameObject("Shrine candle light").AddComponent<Light>();
                candle.transform.SetParent(root, false);
                candle.transform.localPosition = altar + new Vector3(side * 0.17f, 0.9f, -0.2f);
                candle.type = LightType.Point;
                candle.color = new Color(1f, 0.75f, 0.4f);
                candle.range = 3.5f;
                candle.intensity = 1f;
            }

            // The hiding and statue work waits for later frames, so it is run as a coroutine.
            StartCoroutine(ShrineImage());
        }

        /// <summary>
        /// Two frames after the build, hides Props and Treeline objects that stand inside the
        /// shrine square. It then tries for up to 40 frames to enlarge and dress the statue once.
        /// </summary>
        IEnumerator ShrineImage()
        {
            yield return null;
            yield return null;
            if (dungeon != null && map != null && map.id == 93)
            {
                Transform shrine = dungeon.transform.Find("Enkidu shrine");
                int hidden = 0;
                // Only direct children of objects named "Props" or "Treeline" are considered.
                // Passing true includes inactive objects in the search.
                foreach (string group in new[] { "Props", "Treeline" })
                {
                    foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
                    {
                        if (t == null || t.parent == null || t.parent.name != group)
                            continue;
                        if (shrine != null && t.IsChildOf(shrine))
                            continue;
                        Vector3 pos = t.position;
                        // The test uses world positions. The square spans x from 0.4 to 7.6 and z
                        // from -5.6 to 1.6.
                        if (pos.x < 0.4f || pos.x > 7.6f || pos.z < -5.6f || pos.z > 1.6f)
                            continue;
                        // Rocks among the props are kept; every other prop in the square is
                        // hidden.
                        if (group == "Props" && t.name.ToLowerInvariant().Contains("rock"))
                            continue;
                        t.gameObject.SetActive(false);
                        hidden++;
                    }
                }
                Debug.Log("[Shrine] trees taken out of the square: " + hidden);
            }

            // Each try waits one frame. The loop stops if the map changes, if the dungeon is gone,
            // or if the statue has no StoneStatue component.
            for (int tries = 0; tries < 40; tries++)
            {
                yield return null;
                if (map == null || map.id != 93 || dungeon == null)
                    yield break;
                // The statue place is the kind-6 place at cell 2,0. Its root may not exist yet, in
                // which case the loop tries again on the next frame.
                Place statuePlace = places.Find(q => q.x == 2 && q.y == 0 && q.kind == 6);
                if (statuePlace == null || statuePlace.root == null)
                    continue;
                // The "Antlered" child marks a statue that is already dressed, so the scaling and
                // dressing are never applied twice.
                if (statuePlace.root.transform.Find("Antlered") != null)
                    yield break;
                StoneStatue statue = statuePlace.root.GetComponentInChildren<StoneStatue>(true);
                if (statue == null)
                    yield break;
                Transform st = statue.transform;
                new GameObject("Antlered").transform.SetParent(statuePlace.root.transform, false);
                // The world position is saved before the scale is increased by 1.28 and restored
                // afterwards.
                Vector3 keep = st.position;
                st.localScale = st.localScale * 1.28f;
                st.position = keep;
                Scenery.EnkiduDress(st.gameObject);
                Material dressMat = FilmRock(new Color(0.5f, 0.51f, 0.48f), 17, 1.5f);
                // Every renderer under "Enkidu dress" gets one shared stone material, so the added
                // parts match the statue.
                Transform dress = st.Find("Enkidu dress");
                if (dress != null)
                {
                    foreach (Renderer r in dress.GetComponentsInChildren<Renderer>(true))
                        r.sharedMaterial = dressMat;
                }
                yield break;
            }
        }
    }
}
