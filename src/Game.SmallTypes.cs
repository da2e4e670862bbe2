/*
 * Gathers the small helpers and nested types that the partial Game class uses. It has item sort
 * ranks, flat bridge quads that are kept for fading, a byte-offset helper for packed RGB buffers,
 * plain-text diagnostic loggers, and many plain data holders. Several small MonoBehaviours drive
 * per-frame effects on their own objects: bobbing, aura flicker, chain sag, facing the camera,
 * spinning and screen shake. HealHost and ProbeHost extend DwNullHost. They answer the VM's yes/no
 * and menu prompts with fixed choices and set flags for the library calls a cell's script reaches,
 * so a cell can be classified without playing it out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Sort order for a carried item: weapons, armour, scrolls, dragonstones, the rest.
        internal static int SortRank(Item it)
        {
            // The tests run in order and the first match wins, so an item flagged as both weapon
            // and armour ranks 0.
            if (it.isWeapon) return 0;
            if (it.isArmor) return 1;
            if (it.IsScroll) return 2;
            if (it.IsDragonstone) return 3;
            return 4;
        }

        // One flat quad of a bridge over the pit, kept with its material and base alpha for fading.
        static void AddBridge(Vector3 at, float w, Color col, Texture2D tex, int q, float yaw, float len,
            List<GameObject> bridges, List<Material> bridgeMats, List<float> bridgeA)
        {
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad primitive comes with a collider. Destroying it leaves a purely visual
            // bridge that nothing can hit or raycast against.
            Destroy(quad.GetComponent<Collider>());
            quad.transform.position = at;
            // A 90° pitch lays the quad flat in the ground plane, and yaw then turns its length
            // toward the bridge's heading.
            quad.transform.rotation = Quaternion.Euler(90f, yaw, 0f);
            // After the pitch, local Y lies along the yawed forward direction, so len runs along
            // the bridge and w across it.
            quad.transform.localScale = new Vector3(w, len, 1f);
            Material mat = PitSprite(tex, col, q);
            quad.GetComponent<Renderer>().sharedMaterial = mat;
            // The three lists stay index-aligned: entry i in bridges, bridgeMats and bridgeA all
            // belong to the same quad. bridgeA keeps the starting alpha so a fade can scale from
            // it.
            bridges.Add(quad);
            bridgeMats.Add(mat);
            bridgeA.Add(col.a);
        }

        // Byte offset of the third channel of pixel (x, y) in a packed RGB buffer.
        static int BlueAt(int x, int y, bool flip, bool same, int width, int height, int start)
        {
            // The row is mirrored only when flip is set and same is not. For example, with height
            // 4, y 0 maps to row 3.
            int row = flip && !same ? height - 1 - y : y;
            // This assumes tightly packed 3-byte pixels with no row padding. For example, width
            // 10, x 2, row 3 and start 54 give 54 + 32*3 + 2 = 152.
            return start + (row * width + x) * 3 + 2;
        }

        void SeaGuideLog(string logPath, string t)
        {
            // Each call opens, appends to and closes the file, creating it if it does not exist,
            // so lines land in call order.
            File.AppendAllText(logPath, "seaguide " + t + Environment.NewLine);
        }

        void SeaGuideDump(string logPath, string tag)
        {
            int m, tx, ty;
            // m, tx and ty are logged exactly as GuideTarget leaves them, even when it returns
            // false.
            bool has = GuideTarget(out m, out tx, out ty);
            SeaGuideLog(logPath, tag + ": map " + map.id + " at " + gx + "," + gy + " assisted " + Assisted +
                " target " + has + " " + m + " " + tx + "," + ty +
                " leg " + (seaLeg != null ? seaLeg.menu : "-") + " to " + (seaLegTo != null ? seaLegTo.menu : "-"));
            SeaGuideLog(logPath, tag + " lead: " + GuideLead(true));
            // Writes one extra line for every place that PlaceOnGuide accepts, after the summary
            // and lead lines.
            foreach (Place h in places)
                if (PlaceOnGuide(h))
                    SeaGuideLog(logPath, tag + " green row: " + h.x + "," + h.y + " '" + h.label + "'");
        }

        static void AppendLog(string logPath, string s)
        {
            // Same append pattern as SeaGuideLog but without the prefix, and static, so it needs
            // no Game instance.
            File.AppendAllText(logPath, s + Environment.NewLine);
        }

        string FeedbugLine(string tag)
        {
            // Builds a single-line state snapshot. Without a scriptHost, pending shows as -9 and
            // the text is empty. Newlines in the host's snapshot become '|' so each record stays
            // on one log line.
            return "feedbug " + tag + ": state " + state + " arena " + arenaOn + " hall " + hallOn + "/" + hallKind +
                " hold " + hallHold + " cine " + hallCine + " at " + gx + "," + gy + " dir " + dir +
                " cam " + cam.transform.position.ToString("0.0") + " target " + targetPos.ToString("0.0") +
                " eye " + EyePos(gx, gy).ToString("0.0") + " dungeon " + (dungeon != null && dungeon.activeSelf) +
                " f10 " + vm.GetFlag(10, 153) + " f11 " + vm.GetFlag(11, 153) +
                " pending " + (scriptHost != null ? scriptHost.Pending : -9) +
                " text [" + (scriptHost != null ? scriptHost.Snapshot().Replace('\n', '|') : "") + "]";
        }

        internal static Item MakeItem(string n, bool armor, int ac, bool scroll)
        {
            // The scroll field holds the item's own name when scroll is true and an empty string
            // otherwise. isWeapon keeps its default, so SortRank never puts these items first.
            return new Item { name = n, isArmor = armor, ac = ac, scroll = scroll ? n : "" };
        }

        /// <summary>
        /// Holds a hero's carried item list together with the five equipped slots.
        /// </summary>
        class ArrangeSnapshot
        {
            public Hero hero;
            public List<Item> items;
            public Item weapon, armor, shield, helm, cloak;
        }

        /// <summary>
        /// done and lead take the Game as an argument, so one step definition can be checked
        /// against live state whenever the caller asks.
        /// </summary>
        class GuideStep
        {
            public string title;
            public string how;
            public Func<Game, bool> done;
            public Func<Game, string> lead;
        }

        /// <summary>
        /// A hint tied to one cell of one map; its when predicate is evaluated against the Game.
        /// </summary>
        class CellHint
        {
            public int map, x, y;
            public string text;
            public Func<Game, bool> when;
        }

        /// <summary>
        /// Pairs a raw item record with a count.
        /// </summary>
        sealed class StashItem
        {
            public byte[] rec;
            public int qty;
        }

        sealed class Chron
        {
            public string id;
            public string text;
            public Func<Game, bool> when;
        }

        /// <summary>
        /// Holds a pair of left and right transforms, a position and an open amount.
        /// </summary>
        sealed class CouncilLeaf
        {
            public Transform left, right;
            public Vector3 pos;
            public float open;
        }

        public class FerryBob : MonoBehaviour
        {
            public float baseY;

            void Update()
            {
                Vector3 p = transform.localPosition;
                // Bobs ±0.03 around baseY with a period of about 4.8 s (2π/1.3). It uses
                // Time.time, so it stops when timeScale is zero.
                p.y = baseY + Mathf.Sin(Time.time * 1.3f) * 0.03f;
                transform.localPosition = p;
                // Pitch (±1.5°) and roll (±2°) run at different rates from the bob, so the three
                // motions drift in and out of step.
                transform.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 0.9f) * 1.5f, 0f, Mathf.Sin(Time.time * 1.1f) * 2f);
            }
        }

        sealed class FilmSwordAura : MonoBehaviour
        {
            public Camera cam;
            public Transform halo;
            public Transform motes;
            public Material mat;
            public Color c;
            public ParticleSystem ps;
            public float rate;
            public float power = 1f;
            public float len = 1f;

            void LateUpdate()
            {
                // The halo is required; without it nothing is moved, tinted or emitted.
                if (halo == null) return;
                Vector3 up = transform.up;
                // The tip sits 0.6 × len along the transform's up axis, and both halo and motes
                // are pinned there every frame.
                Vector3 tip = transform.position + up * (0.6f * len);
                halo.position = tip;
                if (motes != null) motes.position = tip;
                if (cam != null)
                {
                    // Projecting onto the plane normal to the blade keeps the halo turned toward
                    // the camera while its up stays along the blade.
                    Vector3 look = Vector3.ProjectOnPlane(tip - cam.transform.position, up);
                    // When the camera lies on the blade's axis the projection is near zero, so the
                    // last rotation is kept rather than passing a zero direction to LookRotation.
                    if (look.sqrMagnitude > 0.0001f)
                        halo.rotation = Quaternion.LookRotation(look, up);
                }
                // Unscaled time keeps the flicker running while the game is paused by timeScale.
                float t = Time.unscaledTime;
                // At power 1 the alpha swings between 0.44 and 0.92, from two sines at 5.3 and
                // 13.1 rad/s. Power 0 or below makes it invisible.
                if (mat != null)
                    mat.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(power) * (0.68f + 0.16f * Mathf.Sin(t * 5.3f) + 0.08f * Mathf.Sin(t * 13.1f)));
                if (ps != null)
                {
                    ParticleSystem.EmissionModule em = ps.emission;
                    // Emission uses the same clamped power, so for example rate 40 at power 0.5
                    // gives 20 particles per second.
                    em.rateOverTime = rate * Mathf.Clamp01(power);
                }
            }

            void OnDisable()
            {
                // The halo and motes are separate objects that only this LateUpdate positions, so
                // they are hidden rather than left behind.
                if (halo != null) halo.gameObject.SetActive(false);
                if (motes != null) motes.gameObject.SetActive(false);
            }
        }

        sealed class FilmChain : MonoBehaviour
        {
            public Transform end;
            public readonly List<Transform> links = new List<Transform>();
            public float pitch = 0.27f;

            void LateUpdate()
            {
                if (end == null) return;
                Vector3 from = transform.position;
                Vector3 span = end.position - from;
                float dist = span.magnitude;
                // Under 0.01 apart there is no usable direction, and dividing by dist below would
                // blow up.
                if (dist < 0.01f) return;
                // Uses only enough links to span the gap at the given pitch. For example, dist 1.0
                // and pitch 0.27 give ceil(3.7) = 4 links, capped at the list size.
                int shown = Mathf.Min(links.Count, Mathf.CeilToInt(dist / pitch));
                Quaternion rot = Quaternion.LookRotation(span / dist, Vector3.up);
                // The maximum droop is 3% of the span, capped at 0.35.
                float sag = Mathf.Min(0.35f, dist * 0.03f);
                for (int i = 0; i < links.Count; i++)
                {
                    Transform link = links[i];
                    if (link == null) continue;
                    bool on = i < shown;
                    // Activity is toggled only when it changes, to avoid a SetActive call per link
                    // per frame.
                    if (link.gameObject.activeSelf != on) link.gameObject.SetActive(on);
                    if (!on) continue;
                    float k = (i + 0.5f) / shown;
                    // Links sit at their slot centres, with drop = sag·4k(1−k), which peaks at sag
                    // when k is 0.5. With 4 links over dist 1, k runs .125, .375, .625, .875, and
                    // the second link drops 0.03·4·.375·.625 ≈ 0.028.
                    link.position = from + span * k + Vector3.down * (sag * 4f * k * (1f - k));
                    link.rotation = rot;
                }
            }
        }

        sealed class FilmFaceCam : MonoBehaviour
        {
            public Camera cam;

            void LateUpdate()
            {
                // Forward points from the camera through the object, so the object's facing
                // follows the camera's view line from any angle.
                if (cam != null)
                    transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
            }
        }

        /// <summary>
        /// This is not a MonoBehaviour, so pieces move only when the owner calls Step. Add keeps
        /// the transform and velocity lists index-aligned.
        /// </summary>
        sealed class FilmDebris
        {
            public float floor;
            public readonly List<Transform> t = new List<Transform>();
            public readonly List<Vector3> v = new List<Vector3>();

            public void Add(Transform x, Vector3 vel)
            {
                t.Add(x);
                v.Add(vel);
            }

            public void Step(float dt)
            {
                for (int i = 0; i < t.Count; i++)
                {
                    if (t[i] == null) continue;
                    Vector3 p = t[i].localPosition;
                    // A piece at or below the floor that is not moving upward is at rest and is
                    // skipped, so landed debris costs nothing.
                    if (p.y <= floor && v[i].y <= 0f) continue;
                    // Gravity is 14 units/s², applied before the move in a simple Euler step.
                    v[i] += Vector3.down * 14f * dt;
                    p += v[i] * dt;
                    // The tumble rate follows the velocity, so pieces stop spinning once they land
                    // with zero velocity.
                    t[i].Rotate(v[i].z * 90f * dt, 0f, v[i].x * 90f * dt);
                    // There is no bounce: a piece that crosses the floor is snapped onto it and
                    // its velocity cleared. For example, y 0.05 with vy −3 and dt 0.02 lands at
                    // the floor.
                    if (p.y < floor)
                    {
                        p.y = floor;
                        v[i] = Vector3.zero;
                    }
                    t[i].localPosition = p;
                }
            }
        }

        class FinalStation
        {
            public string id;
            /// <summary>
            /// Holds two corner coordinates for the station's area.
            /// </summary>
            public int x0, y0, x1, y1;
        }

        class GemSoldier
        {
            public Transform t;
            public Vector3 vel;
            public bool flying, running, down;
            public int settle;
            public float spin, delay;
            public FoeModel fm;
        }

        // Runs a cell's script blind and records what it reached for.
        sealed class HealHost : DwNullHost
        {
            /// <summary>
            /// Mode 2 declines everything: YesNo returns false and Menu returns 155. Mode 0 picks
            /// the first key, Mode 1 the second or the only one, and any other value the last.
            /// </summary>
            public int Mode;
            public bool Healer, Shop, Tavern, Fight, Door;
            /// <summary>
            /// Text stops growing once it reaches 500 characters, though the piece that crosses the
            /// limit is kept whole.
            /// </summary>
            public readonly StringBuilder Text = new StringBuilder();
            public readonly StringBuilder Changes = new StringBuilder();

            public override void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2)
            {
                // Records each cell write as three hex bytes. For example, b0 1, b1 0xA0 and b2 0
                // become "01a000".
                Changes.Append(" [cell " + x + "," + y + " -> " + b0.ToString("x2") + b1.ToString("x2") + b2.ToString("x2") + "]");
            }

            public override void Print(string t)
            {
                if (Text.Length < 500 && t != null) Text.Append(t);
            }

            public override bool YesNo()
            {
                return Mode != 2;
            }

            public override int Menu(DwMenuSpec spec)
            {
                if (Mode == 2) return 155;
                var keys = new List<int>();
                foreach (DwMenuEntry e in spec.Entries)
                {
                    // Key and Range entries contribute 128 | Lo, so Lo 65 gives 193. Party entries
                    // contribute 177, and other kinds add nothing.
                    if (e.Kind == DwMenuKind.Key || e.Kind == DwMenuKind.Range)
                        keys.Add(128 | e.Lo);
                    else if (e.Kind == DwMenuKind.Party)
                        keys.Add(177);
                }
                if (keys.Count == 0) return 155;
                // With 3 keys, Mode 1 picks index 1 and Mode 3 picks index 2. With a single key,
                // Mode 1 falls back to index 0.
                return keys[Mode == 0 ? 0 : Mode == 1 ? Math.Min(1, keys.Count - 1) : keys.Count - 1];
            }

            public override bool OnFarCall(DwVm v, DwFarCall c)
            {
                // The listed kinds return true after setting their flag, and loot calls return
                // true with no flag. Everything else returns false.
                switch (c.Kind)
                {
                    case DwLib.Fight: Fight = true; return true;
                    case DwLib.Door:
                    case DwLib.Ship:
                    case DwLib.Stairs: Door = true; return true;
                    case DwLib.Shop: Shop = true; return true;
                    case DwLib.Healer: Healer = true; return true;
                    case DwLib.Tavern: Tavern = true; return true;
                    case DwLib.LootList:
                    case DwLib.LootOther: return true;
                    default: return false;
                }
            }
        }

        sealed class Milestone
        {
            public string title;       // the one-line lore this step opens with
            public string lore;        // the page's text
            public int g0, g1;         // guide range
            public GuideStep[] own;    // this picture's own steps
        }

        sealed class MagicRoad
        {
            public Skill school;
            public string name, lore, rumour, found;
            public int map;
        }

        class NergalBat
        {
            public Transform t, wl, wr;
            public float phase, speed, rad, h, zc, xc;
        }

        class NergalFolk
        {
            public Transform t;
            public FoeModel fm;
            public float phase, speed, amp, nextCheer;
            public Vector3 basePos;
            public bool court;
        }

        class PitSpin : MonoBehaviour
        {
            public float dps;

            void Update()
            {
                transform.Rotate(0f, dps * Time.unscaledDeltaTime, 0f, Space.World);
            }
        }

        // Runs a cell's script without acting on it, to learn what the cell is.
        sealed class ProbeHost : DwNullHost
        {
            public bool Shop, Healer, Tavern, Loot, Fight, Door, Asked, Ship, RunStairs, Volunteers;
            public int VolStage;
            /// <summary>
            /// When set, loot calls return false and are neither flagged nor described.
            /// </summary>
            public bool Live;
            public readonly StringBuilder First = new StringBuilder();
            public string LootInfo = "";
            public string DoorInfo = "";
            public readonly StringBuilder Vol = new StringBuilder();

            public override void Print(string text)
            {
                // Vol gathers text only after the first volunteer menu has been answered, with
                // each piece followed by '|', and stops adding once it is 4000 characters or
                // longer.
                if (Volunteers && text != null && Vol.Length < 4000)
                    Vol.Append(VolStage > 0 ? text : "").Append(VolStage > 0 ? "|" : "");
                // First keeps the opening text, stopping once it reaches 240 characters.
                if (First.Length < 240 && text != null)
                    First.Append(text);
            }

            public override bool YesNo()
            {
                // In stairs mode, questions are answered yes without marking Asked.
                if (RunStairs) return true;
                Asked = true;
                return false;
            }

            public override int Menu(DwMenuSpec spec)
            {
                // Stairs mode leaves menus to the base host.
                if (RunStairs) return base.Menu(spec);
                Asked = true;
                if (Volunteers && VolStage == 0)
                {
                    VolStage = 1;
                    // The first volunteer menu answers 193 (128 | 65) when the spec accepts 65,
                    // otherwise 225. Later menus bump VolStage and return 155.
                    return spec.Matches(65) ? 193 : 225;
                }
                if (Volunteers) VolStage++;
                return 155;
            }

            public override bool OnFarCall(DwVm v, DwFarCall c)
            {
                switch (c.Kind)
                {
                    case DwLib.Fight:
                        Fight = true;
                        return true;
                    case DwLib.Ship:
                        Ship = true;
                        Door = true;
                        return true;
                    case DwLib.Door:
                    case DwLib.Stairs:
                        {
                            // In stairs mode, Stairs calls are passed through with false, while
                            // Door calls are still recorded.
                            if (RunStairs && c.Kind == DwLib.Stairs) return false;
                            Door = true;
                            byte[] mem = v.Mem(c.CallerResource);
                            // DoorInfo begins with the kind and resource:offset, then lists up to
                            // 16 parameter bytes in hex, stopping early at the buffer's end and
                            // adding none when mem is null.
                            var sb = new StringBuilder(c.Kind + " " + c.Resource + ":" + c.Offset + " |");
                            for (int i = 0; mem != null && i < 16 && c.ParamStart + i < mem.Length; i++)
                                sb.Append(' ').Append(mem[c.ParamStart + i].ToString("x2"));
                            if (c.Kind == DwLib.Door && mem != null)
                            {
                                int used;
                                // For Door only, text is decoded from 13 bytes into the
                                // parameters, and the consumed length is ignored.
                                sb.Append(" | ").Append(v.Data.DecodeText(mem, c.ParamStart + 13, out used));
                            }
                            DoorInfo = sb.ToString();
                            return true;
                        }
                    case DwLib.Shop:
                        Shop = true;
                        return true;
                    case DwLib.Healer:
                        Healer = true;
                        return true;
                    case DwLib.Tavern:
                        Tavern = true;
                        // In volunteer mode the Tavern call returns false instead of true, after
                        // still being flagged.
                        return !Volunteers;
                    case DwLib.LootList:
                    case DwLib.LootOther:
                        {
                            if (Live) return false;
                            Loot = true;
                            byte[] mem = v.Mem(c.CallerResource);
                            var sb = new StringBuilder(c.Kind + " " + c.Resource + ":" + c.Offset + " inline");
                            // Loot calls dump up to 28 parameter bytes, with the same bounds
                            // checks as the door dump.
                            for (int i = 0; mem != null && i < 28 && c.ParamStart + i < mem.Length; i++)
                                sb.Append(' ').Append(mem[c.ParamStart + i].ToString("x2"));
                            LootInfo = sb.ToString();
                            return true;
                        }
                    default:
                        return false;
                }
            }
        }

        // A Place is a walkable square that means something: where a store
        // stands, a great sign, a shrine, a bridge, a rail.
        public class Place
        {
            public int x, y;
            public int ev;             // DATA2 trigger code
            public int kind;           // 1 great sign, 2 shrine, 3 loose stone
            public int sub;            // which sign/text in the table
            public bool trap;          // a trap square
            public bool hole;
            public int dest;
            public string label;
            public string said;
            public Vector3 anchor;
            public GameObject marker;
            public GameObject root;        // everything placed for this one square
            public string info = "";       // what was read off the map, in full
        }

        class QueenHatch
        {
            public Transform t;
            public FoeModel fm;
            public Vector3 centre;
            public float phase, rad, speed;
        }

        class QuestDlg
        {
            public string title;
            public string text;
            public string[] labels;
            public Action[] acts;
        }

        [Serializable]
        class ParaRow
        {
            /// <summary>
            /// Public fields on a [Serializable] class let Unity's serializer fill each row.
            /// </summary>
            public int n;
            public string text;
        }

        [Serializable]
        class ParaFile
        {
            public ParaRow[] paragraphs;
        }

        sealed class Speaker
        {
            public string name;       // nameplate
            public MonsterType look;  // drawn monster portrait
            public Texture2D art;     // separate art, when given
        }

        class SeaHub
        {
            public int x, y;
            public int lx, ly;
            public string board, sail, menu;
            public bool dock, wood;
            public int city;
            public int sx, sy;
        }

        class SeaPlan
        {
            public string hint;
            public SeaHub leg;
            public SeaHub legTo;
        }

        class Beat
        {
            public string id;
            public string title;
            public string text;
            public Func<Game, bool> when;
            public int map;
            public bool milestone;
            /// <summary>
            /// Each beat defaults to the "whoosh" sting unless it sets its own.
            /// </summary>
            public string sting = "whoosh";
        }

        // ---- ritual shake: a whole-screen shiver sold with the crash under each pass ----
        sealed class RitualShaker : MonoBehaviour { public Game g;
            /// <summary>
            /// Acts only above a shake of 0.0005. The random offset, within a sphere of radius
            /// ritualShake, is added to whatever position the transform has this frame.
            /// </summary>
            void LateUpdate() { if (g != null && g.ritualShake > 0.0005f) { transform.position += UnityEngine.Random.insideUnitSphere * g.ritualShake;
                // Tilt scales with the shake: ±25·shake degrees on x and y and ±40·shake on z, so
                // a shake of 0.02 gives up to ±0.5° and ±0.8°.
                transform.rotation *= Quaternion.Euler(UnityEngine.Random.Range(-1f, 1f) * g.ritualShake * 25f, UnityEngine.Random.Range(-1f, 1f) * g.ritualShake * 25f, UnityEngine.Random.Range(-1f, 1f) * g.ritualShake * 40f); } } }

        sealed class TavernSeat
        {
            public Transform t;
            public string name;
        }
    }
}
