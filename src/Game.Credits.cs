/*
 * Handles the end-game screen and two map-specific patches. DrawFinale draws a fading white flash
 * and a scrolling credits list, timed from the finaleFlashAt, creditsOpen and creditsStart fields
 * that are set elsewhere. For map 72, FixMapCells runs SplitTent72 on both VMs and then on the
 * loaded cells, so event byte 20 moves from tile (7,9) to (8,8), and RelabelMovedChest retitles
 * the Place found there. For map 79, GateSetMap and GateBuild both read MainGateOpen, so the cell
 * marker and the 3D gate agree, and GateBuild ends by building the doorway in GateWayOut.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        void DrawFinale()
        {
            // A value of zero or less means no flash has been triggered.
            if (finaleFlashAt > 0f)
            {
                float age = Time.unscaledTime - finaleFlashAt;
                if (age < 3.2f)
                {
                    // Alpha rises linearly over 0.35 s, then falls over 2.6 s. At age 1.65, for
                    // example, a = 1 - 1.3/2.6 = 0.5, and it reaches 0 at 2.95, before the 3.2 s
                    // cutoff.
                    float a = age < 0.35f ? age / 0.35f : Mathf.Clamp01(1f - (age - 0.35f) / 2.6f);
                    GUI.color = new Color(1f, 0.97f, 0.9f, a);
                    // The rectangle reaches far past the 1280-wide layout on both sides, so the
                    // overlay still covers the screen when the GUI area is offset or scaled.
                    GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
                    GUI.color = Color.white;
                }
            }

            // The flash above is drawn even when the credits are closed.
            if (!creditsOpen) return;
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(-3000, -10, 7300, 740), white);
            GUI.color = Color.white;
            float t = Time.unscaledTime - creditsStart;
            // Text fades in over the first two seconds after the credits open.
            float fade = Mathf.Clamp01(t / 2f);
            GUIStyle biggest = new GUIStyle(title) { fontSize = 54, alignment = TextAnchor.MiddleCenter };
            GUIStyle bigHdr = new GUIStyle(title) { fontSize = 34, alignment = TextAnchor.MiddleCenter };
            GUIStyle hdr = new GUIStyle(body) { fontSize = 22, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            GUIStyle dim = new GUIStyle(hdr) { fontSize = 18 };
            GUIStyle final = new GUIStyle(title) { fontSize = 30, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic };
            // Lines start at y 700 and hold still for one second, then scroll up at 38 px per
            // second. At t = 11, the first line sits at 700 - 10*38 = 320.
            float ty = 700 - Mathf.Max(0f, t - 1f) * 38f;
            float end = 0;
            foreach (string raw in CreditLines)
            {
                string s = raw;
                GUIStyle lineStyle = hdr;
                float h = 34;
                Color c = new Color(0.93f, 0.9f, 0.82f);
                // Prefix codes: '#' marks a gold heading, in the smaller 34 px style when longer
                // than 12 characters. '~' marks dim grey text, and '^' marks the italic closing
                // line. The prefix is stripped before drawing.
                if (s.StartsWith("#")) { s = s.Substring(1); lineStyle = s.Length > 12 ? bigHdr : biggest; h = 64; c = new Color(0.95f, 0.8f, 0.45f); }
                else if (s.StartsWith("~")) { s = s.Substring(1); lineStyle = dim; c = new Color(0.7f, 0.7f, 0.72f); }
                else if (s.StartsWith("^")) { s = s.Substring(1); lineStyle = final; h = 52; c = new Color(0.95f, 0.8f, 0.45f); }
                GUI.color = new Color(c.r, c.g, c.b, fade);
                // Only lines inside the visible band are drawn, but ty and end still advance for
                // every line.
                if (ty > -70 && ty < 740)
                    GUI.Label(new Rect(140, ty, 1000, h + 6), s, lineStyle);
                ty += h;
                end = ty;
            }
            GUI.color = Color.white;
            // end is the y just below the last line. Once it rises above 120 the list has scrolled
            // nearly off, and the prompt blinks, shown for 0.9 s of every 1.4 s.
            if (end < 120 && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.9f)
                GUI.Label(new Rect(140, 650, 1000, 30), "press any key", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
        }

        /// <summary>
        /// Appends a 24-byte copy of slot 21's event code to map 72's VM memory and repoints the
        /// slot at it. It then moves tile (7,9)'s value 20 to (8,8), leaving 21 behind. The method
        /// returns without changes unless the offset, length and four signature bytes all match, so
        /// a block that was already patched or is different is left alone.
        /// </summary>
        static void SplitTent72(DwVm v, MapData mp)
        {
            // The static field is set before the null checks, so it always names the latest map
            // passed in.
            mapForFix = mp;
            if (v == null || v.Data == null) return;

            byte[] m = v.Mem(72);
            DwMapInfo info = v.Data.GetMap(2);
            if (m == null || info == null) return;
            if (v.SlotOffset(72, 21) != 2470 || m.Length < 2496) return;
            if (m[2470] != 88 || m[2471] != 11 || m[2493] != 88 || m[2494] != 9) return;

            // The new block is the old one plus 24 bytes: a 23-byte copy of 2470..2492, then one
            // byte holding 90.
            byte[] n = new byte[m.Length + 24];
            Array.Copy(m, n, m.Length);
            // The copy starts at the old end of memory (m.Length), and that is the address the
            // event table entry is pointed at below.
            Array.Copy(m, 2470, n, m.Length, 23);
            n[m.Length + 23] = (byte)90;

            // Offset 42 is 21 two-byte entries in, matching the slot 21 checked above. The old
            // length is stored low byte first.
            int evt = info.EventTableOffset + 42;
            n[evt] = (byte)(m.Length & 0xff);
            n[evt + 1] = (byte)(m.Length >> 8);

            GridMatch chk = new GridMatch();
            chk.W = info.Width;
            chk.H = info.Height;
            chk.g = info.GridOffset;
            int[] cells = mapForFix.cells;
            chk.same = true; chk.flip = true;
            // The grid holds 3 bytes per cell. The loop tests whether the VM grid matches the map
            // cells in the same row order or flipped top to bottom, and it stops once both fail.
            // With W = 16, b = 50 gives y = 1 and i = 2, so the flipped index is g + (H-2)*48 + 2.
            for (int b = 0; b < chk.W * chk.H * 3 && (chk.same | chk.flip); b++)
            {
                int y = b / (chk.W * 3), i = b % (chk.W * 3);
                if (n[chk.g + b] != cells[b]) chk.same = false;
                if (n[chk.g + (chk.H - 1 - y) * chk.W * 3 + i] != cells[b]) chk.flip = false;
            }
            // The swap is done only if a layout matched and both tiles still hold their old
            // values, so repeated calls do nothing.
            if ((chk.same | chk.flip) && n[BlueAt(7, 9, chk.flip, chk.same, chk.W, chk.H, chk.g)] == 20 && n[BlueAt(8, 8, chk.flip, chk.same, chk.W, chk.H, chk.g)] == 0)
            {
                n[BlueAt(7, 9, chk.flip, chk.same, chk.W, chk.H, chk.g)] = 21;
                n[BlueAt(8, 8, chk.flip, chk.same, chk.W, chk.H, chk.g)] = 20;
            }

            // The enlarged array replaces slot 72's memory, and n[evt] is the only table change.
            v.ReplaceMem(72, n);
        }

        void RelabelMovedChest()
        {
            // Runs after the move, so the Place for event 20 at (8,8) gets a generic treasure
            // entry with no sub-kind or text.
            if (map == null || map.id != 72) return;
            foreach (Place p in places)
                if (p.ev == 20 && p.x == 8 && p.y == 8)
                { p.kind = 5; p.sub = 0; p.label = "Treasure"; p.said = ""; }
        }

        void FixMapCells()
        {
            if (map == null || map.id != 72) return;
            // Both the main VM and the probe VM get the same patch, so their event data stays in
            // step.
            SplitTent72(vm, map);
            SplitTent72(probeVm, map);
            // The loaded cells get the same move, with the value in the third byte of each 3-byte
            // cell. For width 16, tile (7,9) is index (9*16+7)*3+2 = 455.
            if (map.Byte2(7, 9) == 20 && map.Byte2(8, 8) == 0)
            {
                map.cells[(9 * map.width + 7) * 3 + 2] = 21;
                map.cells[(8 * map.width + 8) * 3 + 2] = 20;
            }
        }

        bool MainGateOpen
        {
            // False outside map 79 or without a VM, so the gate builds and marks as shut there.
            get { return map != null && map.id == 79 && vm != null && vm.GetFlag(34, 0x99); }
        }

        void GateSetMap()
        {
            if (map == null || map.id != 79 || map.cells == null) return;
            // Tile (4,6) follows the gate: marked 2 while open, 3 while shut.
            int o = (6 * map.width + 4) * 3;
            if (o >= map.cells.Length) return;
            // Only the low nibble changes and the high nibble is kept. For example, 0x53 becomes
            // 0x52 while the gate is open.
            map.cells[o] = (byte)((map.cells[o] & 0xF0) | (MainGateOpen ? 0x02 : 0x03));
        }

        // The main gate of map 79, built open or shut according to the gate flag.
        void GateBuild()
        {
            if (map == null || map.id != 79 || dungeon == null) return;
            // A gate already under the dungeon stops a second build, so this can be called
            // repeatedly.
            if (dungeon.transform.Find("Main gate") != null) return;
            Transform g = new GameObject("Main gate").transform;
            g.SetParent(dungeon.transform, false);
            Vector3 a = DungeonBuilder.CellCenter(3, 6), b = DungeonBuilder.CellCenter(4, 6);
            // The gate sits midway between cells (3,6) and (4,6), at their shared z.
            g.position = new Vector3((a.x + b.x) * 0.5f, 0, a.z);

            Material stone = FilmStone(new Color(0.52f, 0.50f, 0.47f), 6, 2f, 5f);
            Material darkStone = FilmStone(new Color(0.36f, 0.35f, 0.34f), 9, 1f, 3f);
            Material oakM = new Material(Shader.Find("Standard"))
            { mainTexture = ProceduralArt.Planks(new Color(0.25f, 0.17f, 0.10f), 7) };
            oakM.mainTextureScale = new Vector2(1f, 2f);
            oakM.SetFloat("_Glossiness", 0.12f);
            Material steelM = FilmMat(new Color(0.50f, 0.52f, 0.56f), 0.5f, 0.25f);
            Material voidM = FilmMat(new Color(0.03f, 0.03f, 0.03f), 0.1f, 0f);
            Material redM = FilmMat(new Color(0.55f, 0.12f, 0.10f), 0.1f, 0f);
            Material brassM = FilmMat(new Color(0.8f, 0.62f, 0.2f), 0.5f, 0.6f);

            // Read once, so every piece below uses the same state even if the flag changes during
            // the build.
            bool gateOpen = MainGateOpen;
            // Shut: one solid block. Open: a lintel over two side piers.
            if (!gateOpen)
            {
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 2.8f, 0), new Vector3(0.5f, 5.6f, 2f), stone);
            }
            else
            {
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(0f, 4.65f, 0), new Vector3(0.5f, 1.9f, 2f), stone);
                foreach (float s in new float[] { -1f, 1f })
                    ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 1.85f, s * 0.9f), new Vector3(0.5f, 3.7f, 0.2f), stone);
            }
            // The three merlons, the dark band and the side frames are built for both states.
            for (int i = -1; i <= 1; i++)
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 5.85f, i * 0.72f), new Vector3(0.6f, 0.5f, 0.4f), stone);
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 5.48f, 0), new Vector3(0.66f, 0.14f, 2f), darkStone);
            foreach (float s in new float[] { -1f, 1f })
            {
                float px = s * 0.25f;
                foreach (float z in new float[] { -1f, 1f })
                    ShrinePrim(PrimitiveType.Cube, g, new Vector3(px + s * 0.05f, 1.95f, z * 0.87f), new Vector3(0.14f, 3.9f, 0.26f), darkStone);
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(px + s * 0.05f, 4.12f, 0), new Vector3(0.14f, 0.46f, 2f), darkStone);
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(px + s * 0.09f, 4.12f, 0), new Vector3(0.12f, 0.6f, 0.3f), stone);
                if (gateOpen)
                {
                    // When open, both door leaves stand on the positive-x side at z = ±0.78, each
                    // with three steel bands.
                    if (s > 0) foreach (float z in new float[] { -1f, 1f })
                    {
                        ShrinePrim(PrimitiveType.Cube, g, new Vector3(0.65f, 1.85f, z * 0.78f), new Vector3(0.72f, 3.7f, 0.06f), oakM);
                        foreach (float y in new float[] { 0.55f, 1.85f, 3.15f })
                            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0.65f, y, z * 0.74f), new Vector3(0.72f, 0.15f, 0.03f), steelM);
                    }
                }
                else
                {
                    foreach (float z in new float[] { -1f, 1f })
                    {
                        ShrinePrim(PrimitiveType.Cube, g, new Vector3(px + s * 0.03f, 1.85f, z * 0.37f), new Vector3(0.06f, 3.7f, 0.72f), oakM);
                        foreach (float y in new float[] { 0.55f, 1.85f, 3.15f })
                        {
                            ShrinePrim(PrimitiveType.Cube, g, new Vector3(px + s * 0.07f, y, z * 0.37f), new Vector3(0.03f, 0.15f, 0.72f), steelM);
                            for (int k = 0; k < 4; k++)
                                ShrinePrim(PrimitiveType.Sphere, g, new Vector3(px + s * 0.09f, y, z * (0.1f + k * 0.18f)), Vector3.one * 0.07f, steelM);
                        }
                        // The rotation turns the flat cylinder into a ring-shaped pull standing
                        // upright on the door face.
                        ShrinePrim(PrimitiveType.Cylinder, g, new Vector3(px + s * 0.10f, 1.25f, z * 0.2f), new Vector3(0.2f, 0.015f, 0.2f), steelM, Quaternion.Euler(0, 0, 90));
                    }
                    ShrinePrim(PrimitiveType.Cube, g, new Vector3(px + s * 0.065f, 1.85f, 0), new Vector3(0.02f, 3.7f, 0.03f), voidM);
                }
            }
            if (!gateOpen)
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(0.41f, 1.5f, 0f), new Vector3(0.16f, 0.22f, 1.62f), oakM);
            else
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(0.45f, 0.12f, 0f), new Vector3(1.5f, 0.2f, 0.16f), oakM,
                    Quaternion.Euler(0f, 18f, 0f)).transform.localPosition += new Vector3(0.9f, 0, 0.55f);
            foreach (float s in new float[] { -1f, 1f })
            {
                if (!gateOpen)
                    ShrinePrim(PrimitiveType.Cube, g, new Vector3(0.39f, 1.5f, s * 0.6f), new Vector3(0.24f, 0.34f, 0.1f), steelM);
                Vector3 latch = new Vector3(0.47f, 2.5f, s * 0.93f);
                ShrinePrim(PrimitiveType.Cylinder, g, latch - new Vector3(0.06f, 0.16f, 0), new Vector3(0.05f, 0.2f, 0.05f), oakM, Quaternion.Euler(0, 0, -24));
                // Each side gets a latch-height flame emitter and a warm point light offset from
                // it. The light is placed at -s*0.2 in z, so the two lights sit toward the centre.
                PitEmitter(g, latch + Vector3.up * 0.08f, 0.03f, 26, new Vector2(0.1f, 0.2f), new Vector2(0.3f, 0.55f), 0.5f,
                    PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.55f, 0.12f), new Color(0.5f, 0.1f, 0.02f), 0.9f), -0.02f);
                Light lp = new GameObject("Gate torch light").AddComponent<Light>();
                lp.transform.SetParent(g, false);
                lp.transform.localPosition = latch + new Vector3(0.3f, 0.2f, -s * 0.2f);
                lp.type = LightType.Point;
                lp.color = new Color(1f, 0.7f, 0.38f);
                lp.range = 6f;
                lp.intensity = 1.5f;
            }

            ShrinePrim(PrimitiveType.Cube, g, new Vector3(-0.35f, 4.85f, 0), new Vector3(0.03f, 0.05f, 1f), brassM);
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(-0.35f, 4.35f, -0.2f), new Vector3(0.02f, 1f, 0.5f), redM, Quaternion.Euler(3, 0, 0));
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(-0.35f, 4.55f, 0.28f), new Vector3(0.02f, 0.6f, 0.36f), redM, Quaternion.Euler(-6, 0, 0));

            // The doorway reuses the gate's stone, oak and steel materials, so both pieces match.
            GateWayOut(stone, darkStone, oakM, steelM);
        }

        // A doorway at cell (6,15) showing sky, grass and a path beyond, with open doors and a lantern.
        void GateWayOut(Material stone, Material dark, Material oak, Material steel)
        {
            Transform g = new GameObject("City way out").transform;
            g.SetParent(dungeon.transform, false);
            Vector3 c = DungeonBuilder.CellCenter(6, 15);
            // The doorway is placed one unit toward negative z from the centre of cell (6,15).
            g.position = new Vector3(c.x, 0, c.z - 1f);
            Material sky = PitSprite(Texture2D.whiteTexture, new Color(0.47f, 0.66f, 0.9f), 3000);
            Material open = PitSprite(Texture2D.whiteTexture, new Color(0.78f, 0.86f, 0.9f), 3001);
            Material grass = PitSprite(Texture2D.whiteTexture, new Color(0.36f, 0.56f, 0.27f), 3001);
            Material path = PitSprite(Texture2D.whiteTexture, new Color(0.7f, 0.6f, 0.42f), 3002);
            Material lanternM = FilmGlow(new Color(1f, 0.80f, 0.40f), 2f);

            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 1.75f, 0.07f), new Vector3(2f, 3.5f, 0.14f), stone);
            foreach (float s in new float[] { -1f, 1f })
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(s * 0.73f, 1.3f, 0.17f), new Vector3(0.26f, 2.6f, 0.12f), dark);
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 2.77f, 0.17f), new Vector3(1.72f, 0.34f, 0.12f), dark);
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 2.8f, 0.20f), new Vector3(0.28f, 0.46f, 0.10f), stone);
            // The sky, grass, horizon and path panels sit at slightly increasing z in front of the
            // dark back wall, so they layer without overlapping.
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 1.3f, 0.15f), new Vector3(1.2f, 2.6f, 0.02f), sky);
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 0.45f, 0.16f), new Vector3(1.2f, 0.9f, 0.02f), grass);
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 1.05f, 0.16f), new Vector3(1.2f, 0.34f, 0.02f), open);
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 0.45f, 0.17f), new Vector3(0.34f, 0.9f, 0.02f), path);
            foreach (float s in new float[] { -1f, 1f })
            {
                // The two door leaves are yawed 14 degrees in opposite directions, so they open
                // outward from the centre, and their steel bands share the same rotation.
                ShrinePrim(PrimitiveType.Cube, g, new Vector3(s * 0.62f, 1.3f, 0.49f), new Vector3(0.06f, 2.6f, 0.58f), oak, Quaternion.Euler(0, -s * 14, 0));
                foreach (float y in new float[] { 0.5f, 1.3f, 2.1f })
                    ShrinePrim(PrimitiveType.Cube, g, new Vector3(s * 0.58f, y, 0.49f), new Vector3(0.03f, 0.12f, 0.58f), steel, Quaternion.Euler(0, -s * 14, 0));
            }
            // Rod and lantern above the doorway.
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 3.22f, 0.30f), new Vector3(0.04f, 0.04f, 0.34f), steel);
            ShrinePrim(PrimitiveType.Cube, g, new Vector3(0, 3.06f, 0.44f), new Vector3(0.16f, 0.24f, 0.16f), lanternM);
            Light gp = new GameObject("Way out light").AddComponent<Light>();
            gp.transform.SetParent(g, false);
            // The light hangs below the lantern and in front of it, so it brightens the doorway
            // face.
            gp.transform.localPosition = new Vector3(0f, 2.2f, 0.9f);
            gp.type = LightType.Point; gp.color = new Color(1f, 0.92f, 0.75f);
            gp.range = 6f; gp.intensity = 1.4f;
        }
    }
}
