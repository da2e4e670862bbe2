/*
 * Draws the dialogue panel for a running VM script and sends the player's reply back to it.
 * DrawScript reads the script text and the kind of answer pending from scriptHost. It picks a
 * portrait through WhoIsSpeaking and turns menu lines into clickable choices, adding prices, stat
 * comparisons (ShopStats, ShopGold) and equipped marks (IsEquipped). It then sets KeyAnswer,
 * YesAnswer or LineAnswer and calls Release. Portraits are cached in speakers, and scriptScroll
 * and typedLine carry over between passes. NoteCellChange queues tile edits under a lock, and
 * ApplyCellChanges drains that queue, patches the map and rebuilds the dungeon.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Who is talking right now?  Read the script's own words.
        Speaker WhoIsSpeaking()
        {
            // Plain scripts get no portrait. After that only the lowercased text seen so far
            // decides, so every phrase test below is written in lowercase.
            if (scriptHost.Plain) { return null; }
            string said = scriptHost.SeenSoFar().ToLowerInvariant();
            if (said.Contains("great cry of joy goes up")) { return null; }     // dragon-slay screen
            // Loot and item choosers read as menus, not as a person talking. Because "which
            // item..." contains "which item", the smith branch below only catches that phrase when
            // the three dots don't follow it.
            if (said.Contains("who will get loot") || said.Contains("which item...")) { return null; }
            // One line per role: the speaker's look AND their drawing both come from it so the
            // portrait and the figure underneath always match.
            string id = null; Color col = Color.white; int kind = 1; float size = 1f; string role = null;
            // The tests run in order and the first hit wins. A text naming both "black market" and
            // "merchant" gives the Black Marketeer, and "guard" outranks "armor". Branches that
            // don't set kind or size keep 1 and 1f. A text with no keyword leaves id null.
            if      (said.Contains("black market")) { id="fence";   role="Black Marketeer"; col=new Color(0.30f,0.30f,0.36f); kind=3; size=0.95f; }
            else if (said.Contains("barkeep") || said.Contains("bartender") || said.Contains("bar life")) { id="barkeep";  role="Barkeep";  col=new Color(0.78f,0.50f,0.30f); size=1.05f; }
            else if (said.Contains("wizard") || said.Contains("scroll") || said.Contains("mage ")) { id="wizard";   role="Wizard";        col=new Color(0.55f,0.35f,0.88f); kind=3; }
            else if (said.Contains("healer") || said.Contains("tend your wounds") || said.Contains("good health")) { id="healer";   role="Healer";  col=new Color(0.92f,0.92f,0.96f); kind=3; }
            else if (said.Contains("arena") || said.Contains("guard")) { id="guard";    role="Guard";       col=new Color(0.50f,0.56f,0.72f); size=1.10f; }
            else if (said.Contains("hand axe") || said.Contains("broadsword") || said.Contains("armor") || said.Contains("which item"))
                { id="smith";    role="Merchant";    col=new Color(0.72f,0.32f,0.26f); size=1.10f; }
            else if (said.Contains("slave market") || said.Contains("trader") || said.Contains("merchant"))
                { id="trader";   role="Trader";      col=new Color(0.62f,0.55f,0.32f); }

            // No role keyword means no portrait, so the panel drops its portrait column.
            if (id == null) { return null; }
            // One drawing per ROLE, shared everywhere the role appears, but a figure standing in the
            // scenery wins: the key is the role plus that figure's model name.
            Speaker s; string figureModel = null;
            // Only the first Folk under the place's root is used, and inactive ones count too.
            if (scriptPlace != null && scriptPlace.root != null) {
                Scenery.Folk f = scriptPlace.root.GetComponentInChildren<Scenery.Folk>(true);
                if (f != null) {
                    // The third space-separated token is taken as the model name; in the example
                    // name it is "SK_NPC_Base_000". Names with fewer than three tokens, or with
                    // another prefix, leave figureModel null, and the shared role drawing is used
                    // instead.
                    string[] parts = f.gameObject.name.Split(' ');                          // "Folk NPC_Guard SK_NPC_Base_000 Broadsword"
                    if (parts.Length >= 3 && (parts[2].StartsWith("NPC_") || parts[2].StartsWith("SK_NPC")
                                           || parts[2].StartsWith("WK_") || parts[2].StartsWith("BRB_"))) { figureModel = parts[2]; }
                }
            }
            if (figureModel != null) {
                // The key joins role and model, so one model used as both guard and trader gets
                // two entries, and each pairing is built only once.
                string key = id + ":" + figureModel;
                if (!speakers.TryGetValue(key, out s)) {
                    // The procedural portrait is made first, so a null result or an exception from
                    // Scenery.Portrait still leaves art to draw.
                    s = new Speaker { name = role, look = Look(role, col, kind, size) };
                    s.art = ProceduralArt.MonsterPortrait(s.look);
                    try {
                        Texture2D e = Scenery.Portrait(Scenery.Role.Merchant, "", 0, figureModel);
                        if (e != null) { s.art = e; }
                    } catch (Exception ex) { Debug.LogWarning("[Portrait] " + ex.Message); }
                    // The entry is stored even when the scenery portrait failed, so that failure
                    // is not retried on later passes.
                    speakers[key] = s;
                }
                return s;
            }
            // Without a figure in the scene, one entry per role id is shared by every script that
            // names the role.
            if (!speakers.TryGetValue(id, out s)) {
                MonsterType look = Look(role, col, kind, size);
                s = new Speaker { name = role, look = look, art = ProceduralArt.MonsterPortrait(look) };
                try {
                    // Role ids map to a Scenery.Role number (guard 2, wizard and healer 3, fence
                    // 4, others 1), a job string for healer, barkeep and wizard, and a pool (smith
                    // 2, trader 5, others 3). For example, the trader asks for role 1, no job,
                    // pool 5.
                    int           wantKind = id=="guard" ? 2 : (id=="wizard" || id=="healer" ? 3 : (id=="fence" ? 4 : 1));
                    string        wantJob  = id=="healer" ? "healer" : (id=="barkeep" ? "barkeep" : (id=="wizard" ? "wizard" : ""));
                    int           wantPool = id=="smith" ? 2 : (id=="trader" ? 5 : 3);
                    Texture2D p = Scenery.Portrait((Scenery.Role)wantKind, wantJob, wantPool, null);
                    if (p != null) { s.art = p; }
                } catch (Exception ex) { Debug.LogWarning("[Portrait] " + ex.Message); }
                // As with the figure key, the entry is cached even when only the procedural art
                // exists.
                speakers[id] = s;
            }
            return s;
        }

        // ---- the crowd cheer at the end ---------------------------------------
        // The clip gets a 5 second cap and fades out over its last second.
        internal void PlayCheer() { cheerPending = true; }

        /// <summary>
        /// This acts only after PlayCheer has raised the flag. The flag is cleared before the clip
        /// loads, so a missing clip or muted sound drops the cheer instead of retrying it every
        /// call.
        /// </summary>
        void CheerTick() {
            if (!cheerPending) { return; }
            cheerPending = false;
            AudioClip clip = Resources.Load<AudioClip>("DragonWars/finale/CROWD_Cheer_On_01_mono_loop");
            if (clip == null || Sfx.Muted) { return; }
            GameObject go = new GameObject("Cheer");
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // A spatialBlend of 0 plays the clip as flat 2D sound, whatever the camera's position.
            src.spatialBlend = 0f;
            // Example: Volume 0.9 and Master 1 give 0.72. Any product above 1 is clamped to 1.
            src.volume = Mathf.Clamp01(0.8f * Sfx.Volume * Sfx.Master);
            src.Play();
            // The fade length is the clip length capped at 5 seconds. A 12 second clip is cut at
            // 5, and a 3 second clip gets 3.
            StartCoroutine(FadeCheer(src, Mathf.Min(clip.length, 5f)));
        }

        /// <summary>
        /// Unscaled time keeps the fade moving even when Time.timeScale is 0. The loop ends early
        /// if the source is destroyed elsewhere.
        /// </summary>
        System.Collections.IEnumerator FadeCheer(AudioSource s, float secs) {
            float v = s.volume;
            float t = 0f;
            while (s != null && t < secs) {
                t += Time.unscaledDeltaTime;
                // Volume falls linearly to zero over the final second. With secs 5, at t 4.5 it is
                // half the starting level. A cap under one second starts fading at once.
                if (t > secs - 1f) { s.volume = v * Mathf.Clamp01(secs - t); }
                yield return null;
            }
            // The temporary GameObject made in CheerTick is removed here, so each cheer cleans up
            // after itself.
            if (s != null) { Destroy(s.gameObject); }
        }

        /// <summary>
        /// Returns true when the item is the hero's weapon or sits in one of worn slots 0 to 3. A
        /// null item is never equipped.
        /// </summary>
        static bool IsEquipped(Hero h, Item it) {
            if (it == null) { return false; }
            if (h.Weapon == it) { return true; }
            for (int i = 0; i < 4; i++) { if (h.WornIn(i) == it) { return true; } }
            return false;
        }

        /// <summary>
        /// Reads the gold figure printed in the shop text from GoldLine's first group. When the
        /// text shows none, the party's gold field is used instead.
        /// </summary>
        int ShopGold(string text) {
            Match gm = GoldLine.Match(text);
            return gm.Success ? int.Parse(gm.Groups[1].Value) : gold;
        }

        // ---- SHOP inventory: what the item does, and better-or-worse than the hero's ----
        // vs what the hero has now: "+4" better, "-8" worse (blank if nothing sensible to compare to)
        void ShopStats(string ware, string text, out string stats, out Color col) {
            // The defaults are no stats and a neutral grey, which is what every early return
            // leaves behind.
            stats = ""; col = new Color(0.78f, 0.80f, 0.85f);
            // Dragon Stones get a fixed line and no comparison.
            if (ware.StartsWith("Dragon Stone", StringComparison.OrdinalIgnoreCase)) { stats = "restores a character's Power"; return; }
            byte[] raw;
            if (!itemTemplates.TryGetValue(ware, out raw)) {
                // fall back to a spelling match
                string w = ware.Replace(" ", "").ToLowerInvariant();
                // The second try ignores spaces and case, so "Hand Axe" finds a template keyed
                // "handaxe" or "Hand axe". The first match in dictionary order wins.
                foreach (KeyValuePair<string, byte[]> k in itemTemplates) { if (k.Key.Replace(" ", "").ToLowerInvariant() == w) { raw = k.Value; break; } }
                if (raw == null) { return; }
            }
            // The template is decoded from offset 0. A record that doesn't decode gives no stats
            // at all.
            Item wareItem = ItemFromRecord(raw, 0);
            if (wareItem == null) { return; }
            stats = wareItem.Blurb;
            // whose pack is it going into?
            Match wm = WhoHas.Match(text);
            // The buyer is the first party member whose trimmed, non-blank name appears in
            // WhoHas's first group, compared case-sensitively. Without a match, only the blurb is
            // shown.
            Hero who = wm.Success ? Array.Find(party, (Hero p) => p.name.Trim().Length > 0 && wm.Groups[1].Value.IndexOf(p.name.Trim(), StringComparison.Ordinal) >= 0) : null;
            if (who == null) { return; }
            if (wareItem.isWeapon) {
                // This compares average damage. A 4-10 ware (7) against a 2-6 weapon (4) gives +3,
                // shown as "+3 vs" the current weapon's title. A 2.5 difference shows as "+2.5".
                float d = (wareItem.dmin + wareItem.dmax) * 0.5f - (who.Weapon.dmin + who.Weapon.dmax) * 0.5f;
                stats += "   " + (d >= 0 ? "+" : "") + d.ToString("0.#") + " vs " + who.Weapon.Title;
                // Differences within 0.05 keep the neutral colour. If the hero's strength is below
                // the ware's requirement, the worse colour is then forced whatever the damage
                // says.
                col = d > 0.05f ? new Color(0.55f, 0.9f, 0.55f) : (d < -0.05f ? new Color(0.95f, 0.6f, 0.5f) : col);
                if (who.str < wareItem.strReq) { stats += "  (too heavy)"; col = new Color(0.95f, 0.6f, 0.5f); }
            } else if (wareItem.isArmor) {
                Item cur = who.WornIn(wareItem.ArmorSlot);
                // Armor is compared by AC against the item in the same slot, or against 0 if that
                // slot is empty. A 3 AC piece against a worn 5 gives "-2". An equal piece shows
                // "+0" in the neutral colour.
                int da = wareItem.ac - (cur != null ? cur.ac : 0);
                stats += "   " + (da >= 0 ? "+" : "") + da.ToString() + " vs " + (cur != null ? cur.Title : "no " + Item.SlotNames[wareItem.ArmorSlot]);
                col = da > 0 ? new Color(0.55f, 0.9f, 0.55f) : (da < 0 ? new Color(0.95f, 0.6f, 0.5f) : col);
            }
        }

        void DrawScript()
        {
            // The gem and Nergal handling run first and can take over the whole pass. ScriptKeys
            // then runs before anything is drawn.
            GemWatch();
            if (GemCaption()) { return; }      // someone left a keepsake: it stands on its own
            if (hallOn && hallKind==4 && NergalScriptGate()) { return; }
            ScriptKeys();
            // Links are rebuilt on every pass, so only paragraph references drawn in this pass
            // stay clickable.
            paraLinks.Clear();
            // A bracketed gold amount of seven or more digits is removed, leaving just "Gold".
            string text = Regex.Replace(scriptHost.Snapshot(), @"Gold [(][0-9]{7,}[)]", "Gold");
            // In the Hall of Lords the hall decides who speaks.
            Speaker speaker = hallOn ? HallSpeaker(text) : (IrkallaSpeaking() ?? WhoIsSpeaking());
            // Short yes/no prompts without a speaker or title read larger.
            bool big = speaker == null && scriptHost.Pending == 2 && scriptHost.Title.Length == 0 && text.Trim().Length < 120 && text.Trim().IndexOf('\n') < 0;
            float panelW = big ? 700f : 1060f;
            float textX = speaker != null ? 230f : 24f;
            // Example: with a speaker in the full panel, w = 1060 - 230 - 24 = 806. The big
            // no-speaker layout gives 700 - 24 - 24 = 652.
            float w = panelW - textX - 24f;                 // width free for text next to the portrait
            GUIStyle sized = new GUIStyle(body) { fontSize = 20, wordWrap = true, alignment = big ? TextAnchor.UpperCenter : TextAnchor.UpperLeft };
            // Height is the wrapped text plus 150, plus 40 for a title, then clamped. The minimum
            // is 300 with a portrait, 170 for big prompts and 220 otherwise; the maximum is 300 in
            // the hall and 500 elsewhere. Example: text 380 high with a speaker gives 530, which
            // is cut to 500, and the scroll box below takes the overflow.
            float h = Mathf.Clamp(sized.CalcHeight(new GUIContent(text), w) + 150f + (scriptHost.Title.Length > 0 ? 40 : 0), speaker != null ? 300f : (big ? 170f : 220f), hallOn ? 300f : 500f);
            // ABOVE the action bar, never over it.
            Rect panel = new Rect(640f - panelW * 0.5f, 552f - h, panelW, h);
            // The panel's top edge is stored in scriptTop after each layout.
            scriptTop = panel.y;
            Box(panel); Box(panel);
            if (speaker != null) {
                // A portrait at the left of the box, 190 wide and at most 236 high.
                Rect pf = new Rect(panel.x + 20f, panel.y + 18f, 190f, Mathf.Min(h - 90f, 236f));
                GUI.color = new Color(0.45f, 0.30f, 0.12f, 1f);                          // the gilt frame a portrait always had
                GUI.DrawTexture(new Rect(pf.x - 4f, pf.y - 4f, pf.width + 8f, pf.height + 8f), white);
                GUI.color = new Color(0.20f, 0.12f, 0.10f, 1f);                          // also what lets white robes read on white stone
                GUI.DrawTexture(pf, white);
                GUI.color = new Color(0.55f, 0.32f, 0.12f, 0.55f);                       // a warm ground under the feet
                GUI.DrawTexture(new Rect(pf.x, pf.y + pf.height * 0.55f, pf.width, pf.height * 0.45f), white);
                GUI.color = Color.white;
                // ScaleAndCrop fills the frame while keeping the art's aspect ratio and crops the
                // overflow. With alpha blending on, the dark fill and warm ground show only where
                // the texture is transparent.
                GUI.DrawTexture(pf, speaker.art, ScaleMode.ScaleAndCrop, true);
                GUIStyle nameS = new GUIStyle(bold) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(pf.x - 4f, pf.yMax + 8f, pf.width + 8f, 28f), speaker.name, nameS);
            }
            float y = panel.y + 14;
            // A title takes 40 pixels and pushes the text box down.
            if (scriptHost.Title.Length > 0) { GUI.Label(new Rect(panel.x + textX, y, w, 34), scriptHost.Title, bold); y += 40; }
            // Choice letters are clickable.
            int pend = scriptHost.Pending;
            HashSet<char> letters = new HashSet<char>();
            bool scroll = false;
            // Letters come only from menu prompts (Pending 3) that have a spec. These are the only
            // letters a bare ware line may claim further down.
            if (pend == 3 && scriptHost.MenuSpec != null) {
                // Party entries are answered with the hero's number rather than a letter.
                foreach (DwMenuEntry e in scriptHost.MenuSpec.Entries) {
                    // A Party entry only switches the footer hint to asking for a hero's number. A
                    // Key entry adds one capital letter, and a Range entry adds every letter from
                    // Lo to Hi, so a range A to D allows A, B, C and D.
                    if (e.Kind == DwMenuKind.Party) { scroll = true; }
                    else if (e.Kind == DwMenuKind.Key && e.Lo >= 'A' && e.Lo <= 90) { letters.Add((char)e.Lo); }
                    else if (e.Kind == DwMenuKind.Range && e.Lo >= 'A' && e.Hi <= 90)
                    { for (int c = e.Lo; c <= e.Hi; c++) { letters.Add((char)c); } }
                }
            }
            bool anyClickable = false;
            HashSet<char> usedLetter = new HashSet<char>();
            string[] lines = text.Split('\n');

            // The shop's FIRST prompt is followed by the ware list on the next lines, so those are the
            // items, not a second question. Find where the question block ends (a line ending "..." or
            // ":" or "?" is still a prompt) and never treat anything above it as a menu choice.
            int prompt = 0;
            // A line ending in "...", ":" or "?" counts as a question.
            Func<string, bool> promptish = (string x) => x.EndsWith("...") || x.EndsWith(":") || x.EndsWith("?");
            // prompt ends up one past the last question that still has a letter-initial,
            // non-question line somewhere after it. For "Welcome, traveller" / "What will you
            // buy?" / "Shield", prompt is 2, so the greeting can't become a button even though it
            // starts with a letter.
            for (int i = 0; i < lines.Length; i++) {
                if (!promptish(lines[i].Trim())) { continue; }
                for (int j = i + 1; j < lines.Length; j++) {
                    string nx = lines[j].Trim();
                    if (nx.Length > 0 && char.IsLetter(nx[0]) && !promptish(nx)) { prompt = i + 1; break; }
                }
            }

            // the long-text box scrolls when the text is longer than the panel
            float boxH = Mathf.Max(80f, panel.yMax - 70f - y);
            float total = 0f;
            // Blank lines are measured as a space so they keep a line's height. The drawing loop
            // measures them the same way, so this total matches what is drawn.
            for (int i = 0; i < lines.Length; i++) { total += sized.CalcHeight(new GUIContent(lines[i].Length == 0 ? " " : lines[i]), w); }
            bool longText = total > boxH;
            Rect box = new Rect(panel.x + textX, y, w, boxH);
            if (longText && Event.current.type == EventType.ScrollWheel && box.Contains(Event.current.mousePosition)) {
                // Each wheel step moves 20 pixels, clamped to the range 0 to total - boxH. Use()
                // stops the same event from reaching other controls.
                scriptScroll = Mathf.Clamp(scriptScroll + Event.current.delta.y * 20f, 0f, total - boxH);
                Event.current.Use();
            }
            // The offset is re-clamped every pass because the text can shrink between passes. A
            // text that fits always starts at the top.
            if (!longText) { scriptScroll = 0f; } else { scriptScroll = Mathf.Clamp(scriptScroll, 0f, total - boxH); }
            // the hero a "sell/examine" menu belongs to
            Hero seller = null;
            // In sell and examine menus the text names the owner, so each item letter maps
            // straight to that hero's pack.
            if (text.Contains("Sell which item") || text.Contains("Examine which item")) {
                Match wm = WhoHas.Match(text);
                if (wm.Success) {
                    seller = Array.Find(party, (Hero pp) => pp.name.Trim().Length > 0 && wm.Groups[1].Value.IndexOf(pp.name.Trim(), StringComparison.Ordinal) >= 0);
                }
            }
            // Otherwise find the heroes whose pack matches the listed items letter for letter, so the
            // items they wear can be marked.
            List<Hero> equipSets = null;
            if (seller == null && pend == 3) {
                // Matches lines such as "A) Long Sword." or "[x] B)- Helm". It captures the
                // capital letter and the name without its trailing dot.
                System.Text.RegularExpressions.Regex pick = new System.Text.RegularExpressions.Regex(@"^\s*\[?[A-Za-z]?\]?\s*([A-Z])\)-?\s*(.+?)\.?\s*$");
                List<KeyValuePair<int, string>> fromMenu = new List<KeyValuePair<int, string>>();
                foreach (string ln in lines) {
                    System.Text.RegularExpressions.Match pk = pick.Match(ln);
                    // Letter A maps to pack index 0, B to 1, and so on.
                    if (pk.Success) { fromMenu.Add(new KeyValuePair<int, string>(pk.Groups[1].Value[0] - 'A', pk.Groups[2].Value.Trim())); }
                }
                // At least two listed items must line up, which stops a single common item from
                // matching every hero.
                if (fromMenu.Count >= 2) {
                    foreach (Hero hm in party) {
                        bool ok = true;
                        foreach (KeyValuePair<int, string> g in fromMenu) {
                            // A hero qualifies only if every listed index exists in their pack and
                            // the titles agree, ignoring case and trailing dots. For example, "A)
                            // Dagger" and "B) Leather Armor" need items[0] titled Dagger and
                            // items[1] titled Leather Armor.
                            if (g.Key < 0 || g.Key >= hm.items.Count || !string.Equals(hm.items[g.Key].Title.TrimEnd('.'), g.Value.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)) { ok = false; break; }
                        }
                        if (ok) { if (equipSets == null) { equipSets = new List<Hero>(); } equipSets.Add(hm); }
                    }
                }
            }
            // Lines are placed starting at minus the scroll offset, inside a group clipped to the
            // box, so lines scrolled past fall outside the visible area.
            float sy = -scriptScroll;
            GUI.BeginGroup(box);
            for (int i = 0; i < lines.Length; i++) {
                string ln = lines[i];
                GUIContent gc = new GUIContent(ln.Length == 0 ? " " : ln);
                float lineH = sized.CalcHeight(gc, w);
                Rect lr = new Rect(0, sy, w, lineH);
                char letter = '\0';
                string lineText = ln;
                // the loot chooser: show how much room each hero's pack has
                if (pend == 3 && text.Contains("Who will get loot")) {
                    Match ownGo = System.Text.RegularExpressions.Regex.Match(ln, @"^\s*(\d)\)\s*\S");
                    // Digit 1 maps to hero index 0. vm.R[31], clamped to 1..7, limits which
                    // numbers get a count.
                    int ownI = ownGo.Success ? ownGo.Groups[1].Value[0] - '1' : -1;
                    if (ownI >= 0 && ownI < Mathf.Clamp((int)vm.R[31], 1, 7)) {
                        int free = 0;
                        // This reads the party block directly: a slot counts as free when the byte
                        // at offset 11 of its record is zero. For hero index 1, slot 2 is at
                        // MemberSize + ItemOff + 2*ItemSize + 11.
                        for (int s = 0; s < ItemSlots; s++) { if (vm.PartyMem[ownI * MemberSize + ItemOff + s * ItemSize + 11] == 0) { free++; } }
                        lineText = ln.TrimEnd() + (free > 0 ? "   (" + free + " free)" : "   (pack is full)");
                    }
                }
                if (pend == 3) {
                    // A letter or digit just before ")" makes the line a choice. The group after
                    // ")" captures any spacing, so a missing space can be put back.
                    Match lm = Regex.Match(ln, @"^\s*([A-Za-z0-9])\)(\s*)\S");
                    if (lm.Success) {
                        // Lowercase keys are turned into capitals, so "a)" answers as A.
                        letter = char.ToUpperInvariant(lm.Groups[1].Value[0]);
                        // "A)the thief's lantern" - the game prints the bracket, not a gap, after the letter
                        if (lm.Groups[2].Length == 0 && char.IsLetter(ln[lm.Groups[2].Index])) { lineText = ln.Insert(lm.Groups[2].Index, " "); }
                    } else {
                        // the shop and armory print their wares as bare lines ("Shield"), with the
                        // chooser key held elsewhere: pairing those lines gives each item a button.
                        string t = ln.Trim();
                        // A bare line qualifies only below the question block. It must start with
                        // a letter, be under 40 characters, and not end in "..." or ":".
                        if (i >= prompt && t.Length > 0 && char.IsLetter(t[0]) && t.Length < 40 && !t.EndsWith("...") && !t.EndsWith(":")) {
                            bool keyLine = t.EndsWith("?");
                            if (keyLine && t.EndsWith("??")) { keyLine = false; }   // "Help me?" is a prompt, "Help me??" is an answer
                            if (!keyLine) {
                            char letter0 = char.ToUpperInvariant(t[0]);
                            string label = t;
                            // A trailing "??" or " or" is cut from the label, so "Shield or" shows
                            // as "[S]  Shield".
                            if (label.EndsWith("??")) { label = label.Substring(0, label.Length - 2); }
                            if (label.EndsWith(" or")) { label = label.Substring(0, label.Length - 3); }
                            // The letter must be one the menu spec accepts, and only the first
                            // line with a given initial gets it. With "Shield" then "Sword", only
                            // Shield becomes [S].
                            if (letters.Contains(letter0) && usedLetter.Add(letter0)) {
                                letter = letter0;
                                lineText = "[" + letter0 + "]  " + label + (SeaMenuPick(label) ? "     ★ next step" : "");
                            }
                            }
                        }
                    }
                }
                if (letter != 0) {
                    anyClickable = true;
                    // The hover tint is drawn before the invisible button, so the label drawn
                    // afterwards sits on top of it.
                    if (lr.Contains(Event.current.mousePosition)) {
                        GUI.color = new Color(1f, 0.9f, 0.4f, 0.22f);
                        GUI.DrawTexture(lr, white);
                        GUI.color = Color.white;
                    }
                    if (GUI.Button(lr, GUIContent.none, GUIStyle.none)) {
                        // Bit 128 is set on the letter code, so A (65) is sent as 193. Release
                        // then lets the waiting script continue.
                        scriptHost.KeyAnswer = 128 | letter;
                        scriptHost.Release();
                    }
                }
                Match pmm = ParaRef.Match(ln);
                // Shop layout is tried only on lines that already have a choice letter.
                Match sm = letter != 0 ? ShopLine.Match(ln) : null;
                if (sm != null && sm.Success) {
                    // trade-era shop line: name, blurb, cost right-aligned; greyed if gold is short
                    bool priceless = sm.Groups[4].Success;
                    // Group 4 marks a priceless ware. Its cost is 0, and it never counts as
                    // affordable.
                    int cost = priceless ? 0 : int.Parse(sm.Groups[3].Value);
                    // A ware is affordable when its cost is at most the gold shown in the text, or
                    // the party's gold when no figure is shown.
                    bool afford = !priceless && cost <= ShopGold(text);
                    GUIStyle costS = new GUIStyle(sized) { alignment = TextAnchor.UpperRight, wordWrap = false };
                    costS.normal.textColor = afford ? new Color(1f, 0.86f, 0.35f) : new Color(0.55f, 0.50f, 0.45f);
                    GUIStyle nameS = new GUIStyle(sized) { wordWrap = false };
                    if (!afford) { nameS.normal.textColor = new Color(0.55f, 0.55f, 0.58f); }
                    // Columns: the letter at 0, the name at 52 (200 wide), stats from 256 up to
                    // 160 short of the right edge, and the cost in the last 150.
                    GUI.Label(new Rect(lr.x, lr.y, 44, lineH), "[" + sm.Groups[1].Value + "]", nameS);
                    GUI.Label(new Rect(lr.x + 52, lr.y, 200, lineH), sm.Groups[2].Value.Trim(), nameS);
                    string stats; Color statsCol;
                    ShopStats(sm.Groups[2].Value.Trim(), text, out stats, out statsCol);
                    if (seller != null) {
                        // The shop letter indexes the seller's pack, A being index 0.
                        int wi = char.ToUpperInvariant(sm.Groups[1].Value[0]) - 'A';
                        if (wi >= 0 && wi < seller.items.Count && IsEquipped(seller, seller.items[wi])) {
                            int semi = stats.IndexOf("   ", StringComparison.Ordinal);
                            // Stats are cut at the first triple space, the separator ShopStats
                            // puts before its comparison. What came before it follows EQUIPPED:
                            // "blurb   +3 vs Club" becomes "EQUIPPED   blurb". With no separator,
                            // the blurb is dropped too, leaving just EQUIPPED.
                            stats = "EQUIPPED" + (semi > 0 ? "   " + stats.Substring(0, semi) : "");
                            statsCol = new Color(0.55f, 0.95f, 0.6f);
                        }
                    }
                    if (stats.Length > 0) {
                        GUIStyle ssm = new GUIStyle(small) { wordWrap = false, fontSize = 13, clipping = TextClipping.Overflow };
                        // On rows the party can't afford, the stats are greyed as well, whatever
                        // colour ShopStats chose.
                        ssm.normal.textColor = afford ? statsCol : new Color(0.50f, 0.50f, 0.52f);
                        GUI.Label(new Rect(lr.x + 256, lr.y + 4, w - 256 - 160, lineH), stats, ssm);
                    }
                    GUI.Label(new Rect(lr.xMax - 150, lr.y, 150, lineH), priceless ? "priceless" : cost + " gold", costS);
                    GUI.color = new Color(1f, 1f, 1f, 0.07f);
                    GUI.DrawTexture(new Rect(lr.x, lr.yMax - 1, lr.width, 1), white);
                    GUI.color = Color.white;
                }
                else if (pmm.Success && ParagraphText(int.Parse(pmm.Groups[1].Value)) != null) {
                    // Only references whose paragraph text exists become links.
                    int pn = int.Parse(pmm.Groups[1].Value);
                    // register in screen coordinates for the click, draw inside the scrolled group
                    Rect adjusted = new Rect(box.x + lr.x, box.y + lr.y, w, lineH);
                    paraLinks.Add(new ParaLink { rect = adjusted, n = pn });
                    bool phov = adjusted.Contains(Event.current.mousePosition);
                    if (phov) {
                        GUI.color = new Color(1f, 0.9f, 0.4f, 0.18f);
                        GUI.DrawTexture(lr, white);
                        GUI.color = Color.white;
                    }
                    GUIStyle plnk = new GUIStyle(sized);
                    plnk.normal.textColor = phov ? new Color(1f, 0.95f, 0.6f) : new Color(1f, 0.82f, 0.35f);
                    // The click hint is added only to the drawn label; the line's text itself is
                    // unchanged.
                    GUI.Label(lr, ln.TrimEnd() + "   (click to read it here)", plnk);
                }
                else {
                    // item menus: mark the letters of items the matching heroes have ON
                    if (equipSets != null && letter != 0) {
                        // This uses the same letter-to-pack-index mapping as the menu match above.
                        int wi = letter - 'A';
                        int fit = 0;
                        foreach (Hero qp in equipSets) {
                            if (wi >= 0 && wi < qp.items.Count && IsEquipped(qp, qp.items[wi])) { fit++; }
                        }
                        // If every matched hero wears the item, the line shows "(EQUIPPED)". If
                        // only some do, for example one of three, it shows "(equipped?)".
                        if (fit > 0) { lineText = lineText.TrimEnd() + (fit == equipSets.Count ? "   (EQUIPPED)" : "   (equipped?)"); }
                    }
                    // "@$" is removed before a lone "@", so both forms vanish from the shown line.
                    if (lineText.IndexOf('@') >= 0) { lineText = lineText.Replace("@$", "").Replace("@", ""); }
                    // The original GUIContent is reused when nothing was added to or removed from
                    // the line.
                    GUI.Label(lr, lineText == ln ? gc : new GUIContent(lineText), sized);
                }
                // Heights add up with the same per-line measure used for the scroll total, so the
                // last line ends at total - scriptScroll.
                sy += lineH;
            }
            GUI.EndGroup();
            GUIStyle tipS = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            tipS.normal.textColor = new Color(0.9f, 0.8f, 0.5f);
            Rect bar = new Rect(panel.x + textX, panel.yMax - 66, w, 52);
            // The footer depends on what the script waits for: 1 means any key, 3 a menu choice, 2
            // yes or no, and 4 a typed line. While scriptFinishing is set, the any-key hint shows
            // whatever is pending.
            if (scriptFinishing || pend == 1) {
                GUI.Label(bar, longText ? "(mouse wheel scrolls the text; press any key or click when done)" : "(press any key or click)", tipS);
            } else if (pend == 3) {
                GUI.Label(bar, anyClickable ? (longText ? "(click an option, or press the key shown; mouse wheel scrolls the list)" : "(click an option, or press the key shown)") : (scroll ? "(press the hero's number)" : "(press a key)"), tipS);
            } else if (pend == 2) {
                // an explicit YES/NO, drawn from the VM slot rather than guessed from the words
                float bw = 250f, gap = 40f, bx = bar.x + (w - (2 * bw + gap)) * 0.5f;
                // The buttons are centred in the bar. With w at 652, two 250-wide buttons and a 40
                // gap leave 112, so the first button starts 56 in.
                if (GUI.Button(new Rect(bx, bar.y, bw, 48), "Yes  (Y)", button)) { scriptHost.YesAnswer = true; scriptHost.Release(); }
                if (GUI.Button(new Rect(bx + bw + gap, bar.y, bw, 48), "No  (N)", button)) { scriptHost.YesAnswer = false; scriptHost.Release(); }
            } else if (pend == 4) {
                GUI.SetNextControlName("scriptline");
                // MaxLine limits the typed length, but never below 1 character.
                typedLine = GUI.TextField(new Rect(bar.x + 60, bar.y + 4, 400, 40), typedLine, Mathf.Max(1, scriptHost.MaxLine), button);
                // Focus is forced on every pass, so typing goes to the field without a click.
                GUI.FocusControl("scriptline");
                // A KeyDown of Return, or of key code 271, submits the line just like the OK
                // button.
                bool entered = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || (int)Event.current.keyCode == 271);
                if (GUI.Button(new Rect(bar.x + 480, bar.y, 180, 48), "OK", button) || entered) {
                    scriptHost.LineAnswer = typedLine;
                    // The field is cleared after sending, so the next line prompt starts empty.
                    typedLine = "";
                    scriptHost.Release();
                }
            }
            // The paragraph overlay is drawn last, so it covers the script panel.
            if (paraOpen > 0) { DrawParagraph(); }
        }

        private void DrawParagraph()
        {
            // A missing paragraph shows an empty body instead of failing.
            string para = ParagraphText(paraOpen) ?? "";
            // The shade rectangle reaches far past the panel on every side, dimming the whole
            // view.
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
            GUIStyle pS = new GUIStyle(body) { fontSize = 19, wordWrap = true };
            float pw = 860f;
            // Height is the wrapped text plus 120, capped at 660, and the box is centred on (640,
            // 360).
            float ph = Mathf.Min(pS.CalcHeight(new GUIContent(para), pw - 60f) + 120f, 660f);
            Rect pb = new Rect(640f - pw * 0.5f, 360f - ph * 0.5f, pw, ph);
            Box(pb); Box(pb);
            GUI.Label(new Rect(pb.x + 30, pb.y + 14, pw - 60, 34), "Manual, paragraph " + paraOpen, bold);
            GUI.Label(new Rect(pb.x + 30, pb.y + 56, pw - 60, ph - 100), para, pS);
            GUIStyle pk = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            pk.normal.textColor = new Color(0.9f, 0.8f, 0.5f);
            GUI.Label(new Rect(pb.x, pb.yMax - 36, pw, 28), "(press any key or click to close)", pk);
        }

    // ---------------- .ADV world edits ----------------
    // Scripts write tile changes from the VM thread; here the dungeon model is patched and the
    // live scene rebuilt so the result shows at once.
    public void NoteCellChange(int mapNo, int x, int y, byte b0, byte b1, byte b2) {
        // This is called from the VM thread. The lock guards the list against ApplyCellChanges
        // draining it at the same moment.
        lock (cellChanges) { cellChanges.Add(new CellChange { map = mapNo, x = x, y = y, b0 = b0, b1 = b1, b2 = b2 }); }
    }
    /// <summary>
    /// Returns true only when a change hit the map currently shown, which is also the only case
    /// where the scene is rebuilt.
    /// </summary>
    bool ApplyCellChanges() {
        CellChange[] batch;
        lock (cellChanges) {
            if (cellChanges.Count == 0) { return false; }
            // The batch is copied and cleared under the lock, so patching and rebuilding run
            // without holding it. Changes queued in the meantime wait for the next call.
            batch = cellChanges.ToArray();
            cellChanges.Clear();
        }
        bool rebuild = false;
        foreach (CellChange c in batch) {
            // Script map numbers are offset by 70 from map ids, so script map 3 patches the map
            // with id 73. Changes for unknown maps, or with x outside the width, are dropped.
            MapData md = Array.Find(file.maps, (MapData mm) => mm.id == 70 + c.map);
            if (md == null || c.x < 0 || c.x >= md.width) { continue; }
            int row = md.height - 1 - c.y;          // (x, 1..h) is bottom-up; cells are stored top-down
            // Example with height 16: y 0 lands on stored row 15 and y 15 on row 0, while y 16
            // gives -1 and is skipped.
            if (row < 0 || row >= md.height) { continue; }
            // Cells are three bytes each, stored row by row. Cell x 5 in row 2 of a 20-wide map
            // starts at (2*20+5)*3 = 135.
            int i = (row * md.width + c.x) * 3;
            md.cells[i] = c.b0; md.cells[i + 1] = c.b1; md.cells[i + 2] = c.b2;
            if (md == map) { rebuild = true; }
        }
        // One rebuild covers the whole batch, however many cells changed.
        if (rebuild) { RebuildDungeon(); }
        return rebuild;
    }
    void RebuildDungeon() {
        // Destroy takes effect at the end of the frame, so the old scene object lingers until then
        // while the new one is built.
        if (dungeon != null) { Destroy(dungeon); }
        bool indoor = DungeonBuilder.Indoor(map.id);
        GateSetMap();
        // EdgeExits is set before Build runs, and map 71 never gets edge exits even when FindEdge
        // finds one.
        DungeonBuilder.EdgeExits = FindEdge(map.id) != null && map.id != 71;
        dungeon = DungeonBuilder.Build(map, indoor);
        // Map 70 gets no splash water.
        if (map.id != 70) { AddSplashWater(); }
        // Spent places, markers, trap marks and the minimap are all redone after the new dungeon
        // object exists.
        PruneSpentPlaces();
        BuildMarkers();
        ShowTrapMarks();
        RebuildMinimap();
    }
    }
}
