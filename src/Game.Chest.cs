/*
 * Draws the parchment chart overlay, runs the chest menus, and keeps the chronicle of story
 * moments for the Game class. DrawChart scales the map into a framed rectangle and marks each
 * explored or guided place. It uses a cached distance grid from the party's cell to fade
 * unreachable places, and a left click either walks to the place or shows a short note. Chest
 * visits run through ChestSession, which loops over ChestAsk menus and hands off to ChestPut or
 * ChestTake. Those move raw item records between the party memory block and chestStash, keyed by
 * map id and cell, and queue notices that ChestNoticeTick later shows. ChronicleTick stores each
 * moment's order number in questStage under a "j:" key, and DrawChroniclePage lists them in that
 * order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Draws an ink cross with a small centre square tinted by the place's kind. The kind is
        /// clamped, so any out-of-range value uses the first or last KindColor. Multiplying by 0.85
        /// darkens RGB and keeps alpha. Unreachable places get a translucent brown cross and a flat
        /// grey-brown centre instead.
        /// </summary>
        void ChartMark(Vector2 c, int kind, bool reach)
        {
            var col = reach ? ChartInk : new Color(0.20f, 0.11f, 0.05f, 0.4f);
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - 5f, c.y - 1f, 10f, 3f), white);
            GUI.DrawTexture(new Rect(c.x - 1f, c.y - 5f, 3f, 10f), white);
            GUI.color = reach ? KindColor[Mathf.Clamp(kind, 0, KindColor.Length - 1)] * new Color(0.85f, 0.85f, 0.85f, 1) : new Color(0.55f, 0.50f, 0.40f);
            GUI.DrawTexture(new Rect(c.x - 3f, c.y - 3f, 6f, 6f), white);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The compass on the chart: the compass picture if there is one, otherwise drawn in ink.
        /// </summary>
        void ChartCompass(Vector2 c, float r)
        {
            // The texture is looked up on every call; when found, it is drawn as a 3.2r square
            // tinted with ChartInk, and the drawn fallback is skipped.
            var tex = Resources.Load<Texture2D>("DragonWars/chart/compass");
            if (tex != null)
            {
                GUI.color = ChartInk;
                GUI.DrawTexture(new Rect(c.x - r * 1.6f, c.y - r * 1.6f, r * 3.2f, r * 3.2f), tex);
                GUI.color = Color.white;
                return;
            }
            GUI.color = ChartInk;
            GUI.DrawTexture(new Rect(c.x - 1f, c.y - r, 3f, r * 2), white);
            GUI.DrawTexture(new Rect(c.x - r, c.y - 1f, r * 2, 3f), white);
            // The matrix is saved so the shorter diagonal arms can be drawn rotated 45 degrees
            // about the centre. Restoring it afterwards keeps later GUI drawing unrotated.
            var old = GUI.matrix;
            GUIUtility.RotateAroundPivot(45f, c);
            GUI.DrawTexture(new Rect(c.x - 1f, c.y - r * 0.6f, 2f, r * 1.2f), white);
            GUI.DrawTexture(new Rect(c.x - r * 0.6f, c.y - 1f, r * 1.2f, 2f), white);
            GUI.matrix = old;
            GUI.color = new Color(0.70f, 0.15f, 0.10f);
            // A red square just above the top of the vertical arm marks north, with the "N" label
            // above that. inkStyle must already exist here, which DrawChart ensures before
            // calling.
            GUI.DrawTexture(new Rect(c.x - 4f, c.y - r - 7f, 8f, 8f), white);
            GUI.color = Color.white;
            GUI.Label(new Rect(c.x - 10f, c.y - r - 26f, 20f, 18f), "N", inkStyle);
        }

        /// <summary>A place's own name, the way the chart labels it: the leading verb and a
        /// trailing " ahead" are cut off.</summary>
        static string ChartName(string l)
        {
            if (string.IsNullOrEmpty(l)) return "";
            // Example: "Enter the Tower ahead." loses the trailing '.', then the "Enter " prefix,
            // then everything from " ahead", giving "The Tower" after capitalising. Prefix
            // matching is case-sensitive, while " ahead" is matched ignoring case.
            l = l.Trim().TrimEnd(',', '.', ':', '?', '!');
            foreach (var p in new[] { "Enter ", "Approach ", "Leave ", "Go to " })
                if (l.StartsWith(p)) l = l.Substring(p.Length);
            int ah = l.IndexOf(" ahead", System.StringComparison.OrdinalIgnoreCase);
            // Only a match after position 0 cuts the name, so a label that is nothing but "ahead"
            // text is left alone.
            if (ah > 0) l = l.Substring(0, ah);
            l = l.Trim().TrimEnd(',', '.');
            return l.Length == 0 ? "" : char.ToUpperInvariant(l[0]) + l.Substring(1);
        }

        /// <summary>
        /// chartDist is a row-major grid (y * width + x) filled by Distances; int.MaxValue marks a
        /// cell with no path from chartFrom. It must be computed before this is called.
        /// </summary>
        bool ChartReachable(Place p) => chartDist[p.y * map.width + p.x] != int.MaxValue;

        void DrawChart()
        {
            if (!chartOpen || !ChartAvailable) return;
            // The chart texture is built once and reused on later frames.
            if (chartTex == null) BuildChart();
            GUI.color = new Color(0, 0, 0, 0.8f);
            GUI.DrawTexture(new Rect(0, 0, 1280, 720), white);
            GUI.color = Color.white;

            // The scale fits the whole map into 1100x540 while keeping cells square. Example: a
            // 64x32 map gives min(17.19, 16.88) = 16.88 px per cell, a 1080 px wide rect, and a
            // left edge at (1280 - 1080) / 2 = 100.
            float s = Mathf.Min(1100f / map.width, 540f / map.height);
            var r = new Rect((1280 - map.width * s) / 2f, 70f, map.width * s, map.height * s);
            // inkStyle is created here on first draw, before ChartCompass runs, because its drawn
            // fallback labels north with it.
            if (inkStyle == null)
            {
                inkStyle = new GUIStyle(small) { fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter };
                inkStyle.normal.textColor = ChartInk;
            }
            var nameStyle = new GUIStyle(small) { fontStyle = FontStyle.Bold };
            nameStyle.normal.textColor = ChartInk;
            var bright = new GUIStyle(nameStyle);
            bright.normal.textColor = new Color(0.93f, 0.86f, 0.68f);
            // Two nested frames, 12 px dark and 6 px lighter, sit behind the chart image.
            GUI.color = new Color(0.28f, 0.17f, 0.09f);
            GUI.DrawTexture(new Rect(r.x - 12, r.y - 12, r.width + 24, r.height + 24), white);
            GUI.color = new Color(0.55f, 0.38f, 0.18f);
            GUI.DrawTexture(new Rect(r.x - 6, r.y - 6, r.width + 12, r.height + 12), white);
            GUI.color = Color.white;
            GUI.DrawTexture(r, chartTex);
            GUI.Label(new Rect(r.x, 20, r.width, 32), "The Chart of Dilmun - click a named place to set out for it; pale ones lie across the water   (T / Esc: close)", small);

            ChartCompass(new Vector2(r.xMax - 52f, r.yMax - 62f), 30f);
            // Distances are recomputed only when the party's cell differs from the one they were
            // last computed from, so a still party reuses the grid.
            if (chartDist == null || chartFrom.x != gx || chartFrom.y != gy)
            {
                Distances(gx, gy, -1, -1, out chartDist, out _);
                chartFrom = new Vector2Int(gx, gy);
            }
            // Places whose labels reduce to the same chart name are drawn once; the first in
            // places order wins.
            var drawn = new HashSet<string>();
            Place hover = null; bool hoverReach = false;
            foreach (var pl in places)
            {
                bool guide = Assisted && PlaceOnGuide(pl);
                // A place shows once explored, or in assisted mode while it is on the guide, even
                // if unexplored.
                if (!explored[pl.x, pl.y] && !guide) continue;
                if (string.IsNullOrEmpty(pl.label) || pl.label == "passage" || pl.label == "Passage") continue;
                string name = ChartName(pl.label);
                if (name.Length == 0 || !drawn.Add(name)) continue;
                // Cell centre: ((x + 0.5) * s, (y + 0.5) * s) offset by the chart's corner.
                var pc = new Vector2(r.x + (pl.x + 0.5f) * s, r.y + (pl.y + 0.5f) * s);
                var marker = new Rect(pc.x - 5, pc.y - 5, 10, 10);
                var lab = new Rect(pc.x + 8, pc.y - 11, 170, 22);
                // The hover area runs from 4 px left of the marker to the label's right edge, at
                // label height.
                bool over = new Rect(marker.x - 4, lab.y, lab.xMax - marker.x + 4, lab.height).Contains(Event.current.mousePosition);
                bool reach = chartDist[pl.y * map.width + pl.x] != int.MaxValue;
                ChartMark(pc, pl.kind, reach);
                if (guide)
                {
                    // a place on the guide is the next step: drawn green, pulsing, and named as such
                    float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
                    GUI.color = new Color(0.2f, 0.9f, 0.3f, 0.35f + 0.30f * pulse);
                    GUI.DrawTexture(new Rect(pc.x - 11, pc.y - 11, 22, 22), white);
                    GUI.color = new Color(0.1f, 0.75f, 0.2f);
                    GUI.DrawTexture(new Rect(pc.x - 5, pc.y - 5, 10, 10), white);
                    var gs = new GUIStyle(nameStyle);
                    gs.normal.textColor = new Color(0.05f, 0.5f, 0.12f);
                    GUI.color = Color.white;
                    ChartLabel(new Rect(lab.x + 6, lab.y, 230, lab.height), "★ " + name + " (next step)", gs, bright);
                }
                else
                {
                    // Names of unreachable places are faded to 45% alpha, rising to 70% under the
                    // mouse.
                    GUI.color = reach ? Color.white : new Color(1, 1, 1, over ? 0.7f : 0.45f);
                    ChartLabel(lab, name, nameStyle, bright);
                }
                if (over && reach)
                {
                    // the pen underlines the name under the mouse on a reachable place -
                    // at the rendered width, so it never runs past the lettering
                    GUI.color = new Color(0.65f, 0.10f, 0.05f);
                    GUI.DrawTexture(new Rect(lab.x + 2, lab.y + 19, Mathf.Min(lab.width, name.Length * 7.2f), 2), white);
                }
                GUI.color = Color.white;
                // When hover areas overlap, the last place in list order becomes the hovered one.
                if (over) { hover = pl; hoverReach = reach; }
            }
            // The party marker is drawn after all places, so it sits on top of any place at the
            // same cell.
            var me = new Vector2(r.x + (gx + 0.5f) * s, r.y + (gy + 0.5f) * s);
            GUI.color = ChartInk;
            GUI.DrawTexture(new Rect(me.x - 8, me.y - 8, 16, 16), white);
            GUI.color = new Color(0.8f, 0.15f, 0.08f);
            GUI.DrawTexture(new Rect(me.x - 6, me.y - 6, 12, 12), white);
            GUI.color = Color.white;
            ChartLabel(new Rect(me.x + 10, me.y - 11, 120, 22), "Your party", nameStyle, bright);

            // Only a left-button press acts. A reachable place closes the chart and walks there;
            // an unreachable one sets a 3.5 second note. The event is consumed so later GUI code
            // in this frame does not also react to the click.
            if (hover != null && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                if (hoverReach) { chartOpen = false; WalkTo(hover, false); }
                else
                {
                    chartNote = "You cannot get to " + ChartName(hover.label) + " from here - it lies across the water.";
                    chartNoteUntil = Time.unscaledTime + 3.5f;
                    Sfx.Play("whoosh", 0.3f, 0.6f);
                }
                Event.current.Use();
            }
            // The note shows while unscaled time is before its deadline; chartNote must be
            // non-null for the length test.
            if (chartNote.Length > 0 && Time.unscaledTime < chartNoteUntil)
            {
                var nr = new Rect(r.x + 40, r.yMax - 52, r.width - 80, 34);
                GUI.color = new Color(0.16f, 0.09f, 0.05f, 0.92f);
                GUI.DrawTexture(nr, white);
                GUI.color = Color.white;
                var ns = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
                ns.normal.textColor = new Color(1.0f, 0.9f, 0.6f);
                GUI.Label(nr, chartNote, ns);
            }
        }

        void ChestNotice(string log, string popup)
        {
            // Each notice is a pair: index 0 for the log line, index 1 for the floating popup. It
            // is shown later by ChestNoticeTick, not when queued.
            chestNotices.Enqueue(new[] { log, popup });
        }

        void ChestNoticeTick()
        {
            // Drains every queued notice in one tick. Each one logs, floats a still popup at the
            // top centre, plays a sound and records chestNoticedAt.
            while (chestNotices.TryDequeue(out var n))
            {
                Say(n[0]);
                floaters.Add(new Floater { text = n[1], pos = new Vector2(640, 64),
                    color = new Color(1f, 0.9f, 0.5f), still = true, age = -1.2f });
                Sfx.Play("found", 0.6f, 1f);
                chestNoticedAt = Time.unscaledTime;
            }
        }

        // Chest contents are saved as their raw item records, written out in hex.
        static string Hex(byte[] b) { var sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
        /// <summary>
        /// Reads pairs of hex digits; an odd trailing character is ignored, and a non-hex pair
        /// makes Convert.ToByte throw, which ChestsFromSave catches.
        /// </summary>
        static byte[] Unhex(string s) { var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = System.Convert.ToByte(s.Substring(i * 2, 2), 16); return b; }
        /// <summary>
        /// Only chests with at least one stack are written; recs and qty are parallel arrays with
        /// one entry per stack.
        /// </summary>
        SaveChest[] ChestsToSave()
        {
            var outl = new List<SaveChest>();
            lock (chestStash)
                foreach (var kv in chestStash)
                    if (kv.Value.Count > 0)
                    {
                        var sc = new SaveChest { key = kv.Key, recs = new string[kv.Value.Count], qty = new int[kv.Value.Count] };
                        for (int i = 0; i < kv.Value.Count; i++)
                        {
                            sc.recs[i] = Hex(kv.Value[i].rec);
                            sc.qty[i] = kv.Value[i].qty;
                        }
                        outl.Add(sc);
                    }
            return outl.ToArray();
        }
        /// <summary>
        /// The stash is cleared first, so loading replaces rather than merges, and a null array
        /// leaves it empty.
        /// </summary>
        void ChestsFromSave(SaveChest[] chests)
        {
            lock (chestStash)
            {
                chestStash.Clear();
                if (chests == null) return;
                foreach (var sc in chests)
                {
                    if (sc == null || sc.key == null || sc.recs == null || sc.qty == null) continue;
                    var list = new List<StashItem>();
                    // The two arrays are read up to the shorter length. Entries with bad hex, a
                    // record not ItemSize long, or a quantity of zero or less are dropped, and a
                    // chest with no valid entries is not added.
                    for (int i = 0; i < sc.recs.Length && i < sc.qty.Length; i++)
                        try
                        {
                            var rec = Unhex(sc.recs[i]);
                            if (rec.Length == ItemSize && sc.qty[i] > 0) list.Add(new StashItem { rec = rec, qty = sc.qty[i] });
                        }
                        catch (Exception) { }
                    if (list.Count > 0) chestStash[sc.key] = list;
                }
            }
        }

/// <summary>Is this hero wearing or wielding something with this name?</summary>
static bool WearsName(Hero h, string name)
{
    // Matching is by name, so any item sharing the weapon's or a worn item's name counts as worn.
    if (h == null) return false;
    if (h.weapon != null && h.weapon.name == name) return true;
    for (int i = 0; i < 4; i++)
    {
        var it = h.WornIn(i);
        if (it != null && it.name == name) return true;
    }
    return false;
}

/// <summary>
/// The inventory slots you may STOW in the chest. An item you are using (wielded or worn)
/// stays with you, and of several copies of the same item only one counts as in use - the
/// rest may be stowed.
/// </summary>
System.Collections.Generic.List<int> StowableSlots(DwVm v, int i, out int carried)
{
    // Walks the member's item slots in party memory. A slot is empty when its byte 11 is zero, and
    // carried counts the non-empty ones.
    var outl = new System.Collections.Generic.List<int>();
    var m = v.PartyMem;
    int o = i * MemberSize;
    carried = 0;
    var firstOf = new System.Collections.Generic.Dictionary<string, int>();
    // With no hero for this index, WearsName is false, so every filled slot is stowable.
    var hero = i < party.Length ? party[i] : null;
    for (int s = 0; s < ItemSlots; s++)
    {
        int b = o + ItemOff + s * ItemSize;
        if (m[b + 11] == 0) continue;
        carried++;
        string name = RecordName(m, b);
        // The earliest slot holding a given name is treated as the in-use copy. Example: two
        // "Short Sword" copies with one wielded; the first slot is kept back and the second is
        // listed.
        bool first = !firstOf.ContainsKey(name);
        if (first) firstOf[name] = s;
        bool wearing = WearsName(hero, name);               // wielded, or worn on the body
        if (wearing && first) continue;       // the copy in use
        outl.Add(s);
    }
    return outl;
}

/// <summary>One letter from a dialog box with a dialog border.</summary>
char ChestAsk(ScriptHost host, string text, string keys)
{
    // One key entry is added per allowed letter, each with the letter as both low and high bound.
    var spec = new DwMenuSpec { Flags = 0x8000 };          // dialog border
    foreach (var c in keys) spec.Entries.Add(new DwMenuEntry { Kind = DwMenuKind.Key, Lo = c, Hi = c });
    while (true)
    {
        host.ClearText();
        host.Print(text);
        int row = host.Menu(spec);
        if (row == 155) return '\x1b';          // escape
        if (row == 141) return '\r';
        // Any other result is masked to 7 bits and uppercased (0xC1 gives 'A'). A letter outside
        // keys asks the same question again.
        char c = char.ToUpperInvariant((char)(row & 0x7F));
        if (keys.IndexOf(c) >= 0) return c;
    }
}

/// <summary>
/// The chest in STORE mode.  Who puts it in (only what is not in use may go), then what -
/// all questions come as menu dialogs.
/// </summary>
string ChestPut(ScriptHost host, DwVm v, string key)
{
    var m = v.PartyMem;
    // Register 31, clamped to 1..7, sets how many members are offered.
    int carriers = UnityEngine.Mathf.Clamp((int)v.R[31], 1, 7);
    var who = new System.Text.StringBuilder("Who puts something in?\n\n");
    string keys = ""; char c;
    for (int i = 0; i < carriers; i++)
    {
        // Members with nothing stowable get no key, so the digits offered can skip numbers.
        if (StowableSlots(v, i, out var _).Count == 0) continue;
        c = (char)('1' + i);
        keys += c;
        who.Append(c).Append(") ").Append(MemberName(m, i * MemberSize)).Append("   (").Append(StowableSlots(v, i, out var _).Count).Append(" can go in)\n");
    }
    if (keys.Length == 0) return "Nobody is carrying anything that can go in.";
    // A lone candidate is chosen without asking.
    char him = keys.Length == 1 ? keys[0] : ChestAsk(host, who.ToString(), keys);
    if (him == '\x1b' || him == '\r') return "";
    int member = him - '1';
    var slots = StowableSlots(v, member, out var _);
    var asks = new System.Text.StringBuilder(MemberName(m, member * MemberSize) + " puts in what?\n\n");
    string skeys = "";
    for (int s = 0; s < ItemSlots; s++)
    {
        int b = member * MemberSize + ItemOff + s * ItemSize;
        if (m[b + 11] == 0) continue;
        string name = RecordName(m, b);
        if (slots.Contains(s))
        {
            // Letters follow the slot index, not the listed position, so kept-back slots leave
            // gaps in the lettering.
            c = (char)('A' + s);
            skeys += c;
            asks.Append(c).Append(") ").Append(name).Append('\n');
        }
        else asks.Append("   - ").Append(name).Append("  (equipped)\n");
    }
    char which = ChestAsk(host, asks.ToString(), skeys);
    if (which == '\x1b' || which == '\r') return "";
    int want = which - 'A';
    // Lift it out of the party block and close up the gap behind it.
    int start = member * MemberSize + ItemOff;
    var rec = new byte[ItemSize];
    Array.Copy(m, start + want * ItemSize, rec, 0, ItemSize);
    // Records after the chosen one move down one place, and record position 11 is zeroed. Example:
    // want = 3 moves 4..11 to 3..10 and clears 11, so filled slots stay packed at the front.
    for (int q = want; q < 11; q++)
        Array.Copy(m, start + (q + 1) * ItemSize, m, start + q * ItemSize, ItemSize);
    Array.Clear(m, start + 11 * ItemSize, ItemSize);
    lock (chestStash)
    {
        if (!chestStash.TryGetValue(key, out var list)) chestStash[key] = list = new List<StashItem>();
        // Stacking compares whole records via their hex, so items that differ in any byte stay
        // separate entries.
        var match = list.Find(it => Hex(it.rec) == Hex(rec));
        if (match != null) match.qty++; else list.Add(new StashItem { rec = rec, qty = 1 });
    }
    // The put is announced in the log and as a floating notice.
    string said = MemberName(m, member * MemberSize) + " puts the " + RecordName(rec, 0) + " in the chest.";
    ChestNotice(said, "Put in the chest: " + RecordName(rec, 0));
    return said;
}

/// <summary>Takes one item back out of the chest and hands it to a party member with a free
/// slot.</summary>
string ChestTake(ScriptHost host, DwVm v, string key)
{
    var m = v.PartyMem;
    int carriers = UnityEngine.Mathf.Clamp((int)v.R[31], 1, 7);
    System.Collections.Generic.List<StashItem> list;
    // A chest with no stash entry returns an empty string, so the session shows no line for it.
    lock (chestStash) if (!chestStash.TryGetValue(key, out list)) return "";
    var asks = new System.Text.StringBuilder("Take which one back?\n\n");
    string keys = "";
    lock (chestStash)
        for (int i = 0; i < list.Count && i < 26; i++)
        {
            var c = (char)('A' + i);
            keys += c;
            asks.Append(c).Append(") ").Append(RecordName(list[i].rec, 0));
            if (list[i].qty > 1) asks.Append("   x").Append(list[i].qty);
            asks.Append('\n');
        }
    if (keys.Length == 0) return "";
    char itemKey = ChestAsk(host, asks.ToString(), keys);
    if (itemKey == '\x1b' || itemKey == '\r') return "";
    int entry = itemKey - 'A';
    var name = new System.Text.StringBuilder("Who takes it?\n\n");
    string carriersKeys = "";
    for (int i = 0; i < carriers; i++)
    {
        // a carrier can accept it only if there is a free slot
        int free = 0;
        // Free slots are counted per member; members with full packs are listed without a key.
        for (int s = 0; s < ItemSlots; s++)
            if (m[i * MemberSize + ItemOff + s * ItemSize + 11] == 0) free++;
        var ch = (char)('1' + i);
        if (free > 0) { carriersKeys += ch; name.Append(ch).Append(") ").Append(MemberName(m, i * MemberSize)).Append("   (").Append(free).Append(" free)\n"); }
        else name.Append("   - ").Append(MemberName(m, i * MemberSize)).Append("  (pack is full)\n");
    }
    if (carriersKeys.Length == 0) return "Everyone is carrying too much.";
    char who = carriersKeys.Length == 1 ? carriersKeys[0] : ChestAsk(host, name.ToString(), carriersKeys);
    if (who == '\x1b' || who == '\r') return "";
    int member = who - '1';
    byte[] rec;
    lock (chestStash)
    {
        // The chosen index is checked again under the lock before removal, and an entry that is
        // gone returns an empty string.
        if (entry >= list.Count) return "";
        // The record is cloned, so the bytes copied into party memory stay separate from the
        // stack's array. A stack is removed when its quantity reaches zero.
        rec = (byte[])list[entry].rec.Clone();
        if (--list[entry].qty <= 0) list.RemoveAt(entry);
    }
    // Drop it in the first free slot.
    var mm = v.PartyMem;
    int o = member * MemberSize + ItemOff;
    // The record goes into the first slot whose byte 11 is zero; the taker was only offered if
    // such a slot existed when the list was built.
    for (int s = 0; s < ItemSlots; s++)
    {
        int b = o + s * ItemSize;
        if (mm[b + 11] == 0) { Array.Copy(rec, 0, mm, b, ItemSize); break; }
    }
    // Name it OUT LOUD, like the put: the taker, the piece, and that it left the chest.
    string took = MemberName(mm, member * MemberSize) + " takes the " + RecordName(rec, 0) + " from the chest.";
    ChestNotice(took, "Taken from the chest: " + RecordName(rec, 0));
    return took;
}

/// <summary>Whether the event's script holds item lists and every one of them is empty.</summary>
public static bool ChestListEmpty(DragonWars.Vm.DwVm v, DragonWars.Vm.DwData data,
                                  int resource, int ev)
{
    // Missing memory or an out-of-range event offset returns false, so such a chest is not treated
    // as empty.
    var raw = v.Mem(resource);
    if (raw == null) return false;
    int e = v.SlotOffset(resource, ev + 1);
    if (e < 0 || e >= raw.Length) return false;
    bool any = false, only = true;
    // Scans at most 400 bytes from the start of the event's slot (ev + 1) for the byte pattern 88,
    // 11, act, 0 with act 0x0C or 0x0F. The bound q + 8 < Length keeps the first parameter byte
    // readable.
    for (int q = e; q + 8 < raw.Length && q < e + 400; q++)
    {
        if (raw[q] != 88 || raw[q + 1] != 11) continue;
        if (raw[q + 3] != 0) continue;
        int act = raw[q + 2];
        if (act != 0x0C && act != 0x0F) continue;
        // The list starts 8 bytes past the pattern. For act 0x0C an encoded text comes first, and
        // its decoded length is skipped.
        int par = q + 4 + 4;
        if (act == 0x0C)
        {
            data.DecodeText(raw, par, out int len);
            par += len;
        }
        if (par >= raw.Length) continue;
        any = true;
        // A list counts as empty when its first byte is 0xFF. The result is true only if at least
        // one list was found and all of them are empty.
        if (raw[par] != 0xFF) only = false;
    }
    return any && only;
}

/// <summary>
/// One visit to a chest: open it, put an item in, take one back, or leave it.  A chest whose
/// item lists are all empty counts as spent and cannot be opened.
/// </summary>
internal void ChestSession(int x, int y, bool spent, int ev)
{
    var host = scriptHost;
    var v = vm;
    // One stash per map and cell: map 3, cell (5, 7) gives the key "3:5:7".
    string key = map.id + ":" + x + ":" + y;
    string seen = "";
    host.Plain = true;
    // A chest whose script lists are all empty is treated as spent from here on, and chestToStore
    // is set.
    if (!spent && ChestListEmpty(v, dwData, map.id, ev))
    {
        spent = true;
        chestToStore = true;
    }
    while (true)
    {
        int stored = 0;
        // stored is the total quantity across all stacks, not the number of stacks.
        lock (chestStash) if (chestStash.TryGetValue(key, out var _list)) foreach (var _it in _list) stored += _it.qty;
        bool canPut = false;
        {
            int carriers = UnityEngine.Mathf.Clamp((int)v.R[31], 1, 7);
            for (int i = 0; i < carriers && !canPut; i++) canPut = StowableSlots(v, i, out _).Count > 0;
        }
        bool canTake = stored > 0;
        // With nothing to put, nothing to take and no previous result to show, the menu is
        // skipped. A spent chest prints a line; otherwise the cell's own script runs at once.
        if (!canPut && !canTake && seen.Length == 0)
        {
            host.ClearText();
            if (spent) host.Print("An empty chest.\n");
            else { host.Plain = false; v.StepOnCell(); }
            return;
        }
        var opts = new System.Text.StringBuilder();
        // The result of the last put or take is shown above the menu. After one, the menu shows
        // again even if nothing more can be done.
        if (seen.Length > 0) opts.Append(seen).Append("\n\n");
        opts.Append(stored > 0 ? "A chest with things stored in it:" : spent ? "An empty chest:"
            : "A chest:").Append("\n\n");
        string keys = "";
        if (!spent) { opts.Append("A) Open it\n"); keys += "A"; }
        if (canPut) { opts.Append("B) Put an item in\n"); keys += "B"; }
        if (canTake) { opts.Append("C) Take one back (").Append(stored).Append(" stored)\n"); keys += "C"; }
        opts.Append("D) Leave it\n"); keys += "D";
        char choice = ChestAsk(host, opts.ToString(), keys);
        // Return picks the default: leave for a spent chest, open otherwise.
        if (choice == '\r') choice = spent ? 'D' : 'A';
        if (choice == 'A')
        {
            // Open it: hand the cell back to its own script.
            host.ClearText(); host.Plain = false; lock (host.Text) host.Seen.Length = 0; v.StepOnCell();
            return;
        }
        if (choice == 'D' || choice == '\x1b') { host.ClearText(); return; }
        // A cancelled put or take returns "", which shows no result line on the next loop.
        if (choice == 'B') { seen = ChestPut(host, v, key); continue; }
        seen = ChestTake(host, v, key);
    }
}
        /// <summary>
        /// Builds a chronicle entry from its id, its text and the condition checked each tick.
        /// </summary>
        static Chron C(string id, string text, System.Func<Game, bool> when) => new Chron { id = id, text = text, when = when };

        bool Joined(string name) { foreach (var h in party) if (h.name == name) return true; return false; }
        bool Stage(string id, int atLeast) => QuestStage(id) >= atLeast;
        bool QueenBeatenOrGem() => PartyHolds("Dragon Gem") || QueenBeaten;
        /// <summary>
        /// Summoned heroes are ignored when looking for the dead.
        /// </summary>
        bool AnyDead() { foreach (var h in party) if (!h.Alive && !h.summoned) return true; return false; }

        /// <summary>Any chronicle moment whose condition now holds gets the next number, so the
        /// page lists them in the order they happened.</summary>
        void ChronicleTick()
        {
            // Checks run at most every 2 seconds of unscaled time, and only while exploring with a
            // VM and a map.
            if (Time.unscaledTime < chronNext || vm == null || map == null || state != State.Explore) return;
            chronNext = Time.unscaledTime + 2f;
            int max = 0;
            // max starts at the number of recorded "j:" keys. Example: with 3 recorded and two
            // conditions true in one tick, they get 4 and 5 in Chronicle order.
            foreach (var kv in questStage) if (kv.Key.StartsWith("j:")) max++;
            foreach (var ch in Chronicle)
            {
                if (QuestStage("j:" + ch.id) != 0) continue;
                bool hit = false;
                // A condition that throws counts as not yet happened and is tried again on a later
                // tick.
                try { hit = ch.when(this); } catch (Exception) { }
                if (hit) questStage["j:" + ch.id] = ++max;
            }
        }

        void DrawChroniclePage(Rect r)
        {
            var t = new GUIStyle(small) { wordWrap = true, fontSize = 15 };
            var h = new GUIStyle(small) { fontSize = 13 };
            var have = new List<KeyValuePair<int, Chron>>();
            foreach (var ch in Chronicle) { int n = QuestStage("j:" + ch.id); if (n > 0) have.Add(new KeyValuePair<int, Chron>(n, ch)); }
            // Moments are ordered by their recorded number. The page shows the list position (ei +
            // 1), so the displayed numbering has no gaps.
            have.Sort((a, b) => a.Key.CompareTo(b.Key));
            GUI.Label(new Rect(r.x + 24, r.y + 52, r.width - 48, 22), have.Count > 0 ? "The story so far: " + have.Count + " moments" : "Nothing yet worth writing down.", h);
            var hr = new Rect(r.x + 16, r.y + 80, r.width - 32, r.height - 100);
            float total = 8;
            // The content height is 8 plus each entry's wrapped text height plus 12; the content
            // rect is at least the view height.
            foreach (var e in have) total += t.CalcHeight(new GUIContent(e.Value.text), hr.width - 90) + 12;
            chronScroll = GUI.BeginScrollView(hr, chronScroll, new Rect(0, 0, hr.width - 20, Mathf.Max(total, hr.height)));
            float yy = 6;
            for (int ei = 0; ei < have.Count; ei++)
            {
                var e = have[ei]; float th = t.CalcHeight(new GUIContent(e.Value.text), hr.width - 90);
                GUI.color = new Color(0.95f, 0.8f, 0.45f);
                GUI.Label(new Rect(6, yy, 50, 22), (ei + 1) + ".", small);
                GUI.color = Color.white;
                GUI.Label(new Rect(56, yy, hr.width - 90, th), e.Value.text, t);
                yy += th + 12;
            }
            GUI.EndScrollView();
            // The wheel scrolls by hand at 24 px per delta unit while the mouse is over the list,
            // and the event is then consumed.
            if (Event.current.type == EventType.ScrollWheel && hr.Contains(Event.current.mousePosition)) { chronScroll.y += Event.current.delta.y * 24; Event.current.Use(); }
        }

        /// <summary>
        /// order maps the acting position to an index in party.
        /// </summary>
        Hero Acting => party[order[actor]];
    }
}
