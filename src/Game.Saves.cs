/*
 * Saves and loads the game as JSON slot files, and copies heroes into and out of the script VM's
 * party memory. Capture gathers the party, position, explored grids, story beats, per-map local
 * flags, quests, chests and, when no script is running, a VM snapshot into a SaveData. WriteSave
 * writes that object with backups, and LoadSlot hands a slot's SaveData to ApplySave, which
 * rebuilds party and world, restores the VM and reloads the map. DrawSlots is the slot menu,
 * sharing slotsSave, slotNote and confirmSlot with OpenSlots. InitScripts builds the VM and
 * indexes item byte records by name; ItemFromRecord, RecordFromItem, WriteMember and ReadMember
 * convert between those bytes and Item or Hero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DragonWars.Vm;
using UColor = UnityEngine.Color;
using Rng = UnityEngine.Random;

namespace DragonWars {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Clears any pending overwrite confirmation and old note, and rereads the slot files so the
    /// menu opens on current data.
    /// </summary>
    void OpenSlots(bool save) { slotsOpen = true; slotsSave = save; slotNote = ""; confirmSlot = -1; RefreshSlots(); }

    SaveData Capture() {
        var s = new SaveData { version = 2 };
        s.stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        s.build = Application.version;
        s.map = map.id; s.gx = gx; s.gy = gy; s.dir = dir; s.steps = steps; s.gold = gold;
        // Heroes are stored in party order minus summoned ones, so ApplySave may see a shorter
        // hero array than the party it is loading into.
        var hs = Array.FindAll(party, p => !p.summoned);  // the shaman's apparition is not passed on
        s.heroes = new SaveHero[hs.Length];
        for (int i = 0; i < hs.Length; i++) {
            var h = hs[i];
            // Equipment is stored as positions in the item array; a piece not in the list gives
            // IndexOf -1, which ApplySave turns back into null.
            var sh = new SaveHero { name = h.name, str = h.str, dex = h.dex, intel = h.intel,
                spr = h.spr, health = h.health, stun = h.stun, power = h.power, level = h.level, xp = h.xp,
                charPoints = h.charPoints, bandageWait = h.bandageWait,
                items = h.items.ToArray(), healthBonus = h.healthBonus, companion = h.companion, permaDead = h.permaDead,
                weaponIndex = h.items.IndexOf(h.weapon), armorIndex = h.items.IndexOf(h.armor),
                shieldIndex = h.items.IndexOf(h.shield), helmIndex = h.items.IndexOf(h.helm),
                cloakIndex = h.items.IndexOf(h.cloak) };
            var ids = new List<int>(); var levels = new List<int>();
            // Skills go out as two parallel arrays, ids and levels, in the dictionary's
            // enumeration order.
            foreach (var k in h.skills) { ids.Add((int)k.Key); levels.Add(k.Value); }
            sh.skillIds = ids.ToArray(); sh.skillLevels = levels.ToArray();
            // Spells are saved by name and resolved again with Spells.ByName on load; names it
            // cannot find are dropped there.
            sh.spells = h.spells.ConvertAll(sp => sp.name).ToArray();
            s.heroes[i] = sh;
        }
        // The VM snapshot is taken only when no script thread is alive; otherwise s.vm stays null
        // and ApplySave skips the VM restore.
        if (vm != null && !ScriptRunning) s.vm = Convert.ToBase64String(vm.SaveState());
        // The live grid for the current map is written back into the table first, so the packed
        // set includes this map's latest exploring.
        exploredByMap[map.id] = explored;
        var exs = new List<SaveExplored>();
        foreach (var e in exploredByMap) exs.Add(new SaveExplored { map = e.Key, bits = PackBits(e.Value) });
        s.explored = exs.ToArray();
        s.beats = new List<string>(beatsSeen).ToArray();
        s.paras = ParasToSave();
        // The local flag bits are not in vm.R: every map owns its own.  Store
        // the one for the map we are on.
        if (vm != null && map != null) mapLocalFlags[map.id] = LocalFlagsNow();
        {
            var lf = new List<int>();
            // Each entry packs map id and flag value into one int: map 12 with flags 5 gives
            // 12*65536+5 = 786437, split again on load by /65536 and %65536. The value has to stay
            // below 65536 to survive the round trip.
            foreach (var m in mapLocalFlags) lf.Add(m.Key * 65536 + m.Value);
            s.localFlags2 = lf.ToArray();
            var qs = new List<string>();
            // Quest stages become "name=stage" strings, parsed back by splitting on '=' in
            // ApplySave.
            foreach (var q in questStage) qs.Add(q.Key + "=" + q.Value);
            s.quests = qs.ToArray();
            s.chests = ChestsToSave();
            return s;
        }
    }

    /// The old skill ids, to translate saves made before version 2.
    static int OldSkillId(int old) {
        // Position in this array is the skill number used by saves before version 2; the entry is
        // the current Skill value.
        var map = new[] { Skill.Bandage, Skill.Lockpick, Skill.Climb, Skill.Hiding, Skill.Tracker,
            Skill.Swim, Skill.Bureaucracy, Skill.Pickpocket, Skill.CaveLore, Skill.ForestLore,
            Skill.MountainLore, Skill.TownLore, Skill.ArcaneLore, Skill.Fistfighting, Skill.Swords,
            Skill.Maces, Skill.Bows, Skill.LowMagic, Skill.HighMagic, Skill.SunMagic, Skill.DruidMagic };
        // Out-of-range old ids give -1, which the 32..58 check in ApplySave then discards.
        return old < 0 || old >= map.Length ? -1 : (int)map[old];
    }

    /// <summary>
    /// Packs a grid row by row, one bit per cell, lowest bit first. For a 3 by 2 grid, six bits fit
    /// in one byte and cell (2,1) is index 1*3+2 = 5, bit 5 of byte 0.
    /// </summary>
    static string PackBits(bool[,] a) {
        var w = a.GetLength(0); var h = a.GetLength(1);
        // Rounds up to whole bytes: 10 cells need (10+7)/8 = 2 bytes.
        var b = new byte[(w * h + 7) / 8];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (a[x, y]) { int i = y * w + x; b[i >> 3] |= (byte)(1 << (i & 7)); }
        return Convert.ToBase64String(b);
    }

    /// <summary>
    /// Reverses PackBits for a map of the given size. Bits past the end of the data stay false, and
    /// bad Base64 is caught, leaving the whole grid false.
    /// </summary>
    static bool[,] UnpackBits(string b64, int w, int h) {
        var a = new bool[w, h];
        try {
            var b = Convert.FromBase64String(b64);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    int i = y * w + x;
                    if (i >> 3 < b.Length && (b[i >> 3] & 1 << (i & 7)) != 0) a[x, y] = true;
                }
        } catch (Exception) { }
        return a;
    }

    bool ApplySave(SaveData s) {
        // WarpFromFile may replace the save object before anything else reads it, so every later
        // step works on its result.
        s = WarpFromFile(s);
        int mi = Array.FindIndex(file.maps, m => m.id == s.map);
        // Nothing has been changed yet when this check fails, so a bad save leaves the running
        // game as it was.
        if (mi < 0 || s.heroes == null) { slotNote = "That save can't be read."; return false; }
        ChestsFromSave(s.chests);
        DismissSummons();
        if (s.heroes.Length != party.Length) {
            var ps = new Hero[s.heroes.Length];
            // The party array is resized to the saved hero count; kept heroes are reused and new
            // ones get a companion colour, e.g. index 5 takes CompanionColors[1 % length].
            for (int i = 0; i < ps.Length; i++) ps[i] = i < party.Length ? party[i] : new Hero { color = CompanionColors[Mathf.Max(0, i - 4) % CompanionColors.Length] };
            party = ps;
        }
        // Each field is overwritten in place on the existing Hero objects; the bound on both
        // arrays guards the loop.
        for (int i = 0; i < party.Length && i < s.heroes.Length; i++) {
            var h = party[i]; var sh = s.heroes[i];
            h.name = sh.name; h.str = sh.str; h.dex = sh.dex; h.intel = sh.intel; h.spr = sh.spr;
            h.level = sh.level; h.xp = sh.xp; h.charPoints = sh.charPoints; h.bandageWait = sh.bandageWait;
            h.healthBonus = sh.healthBonus; h.companion = sh.companion; h.permaDead = sh.permaDead;
            h.skills.Clear();
            for (int j = 0; sh.skillIds != null && j < sh.skillIds.Length; j++) {
                int id = sh.skillIds[j];
                // Saves before version 2 hold old skill numbers, translated here before the range
                // check.
                if (s.version < 2) id = OldSkillId(id);
                // Only ids 32 through 58 are kept, the same range WriteMember and ReadMember use
                // as byte offsets into a party member's block. skillLevels is indexed in step with
                // skillIds.
                if (id >= 32 && id <= 58) h.skills[(Skill)id] = sh.skillLevels[j];
            }
            h.spells.Clear();
            foreach (var n in sh.spells ?? new string[0]) { var sp = Spells.ByName(n); if (sp != null) h.spells.Add(sp); }
            h.items.Clear();
            if (sh.items != null) h.items.AddRange(sh.items);
            // An index outside the restored item list, including the -1 Capture writes for an
            // empty slot, leaves that slot empty.
            h.weapon = sh.weaponIndex >= 0 && sh.weaponIndex < h.items.Count ? h.items[sh.weaponIndex] : null;
            h.armor = sh.armorIndex >= 0 && sh.armorIndex < h.items.Count ? h.items[sh.armorIndex] : null;
            h.shield = sh.shieldIndex >= 0 && sh.shieldIndex < h.items.Count ? h.items[sh.shieldIndex] : null;
            h.helm = sh.helmIndex >= 0 && sh.helmIndex < h.items.Count ? h.items[sh.helmIndex] : null;
            h.cloak = sh.cloakIndex >= 0 && sh.cloakIndex < h.items.Count ? h.items[sh.cloakIndex] : null;
            // Health, stun and power are assigned after Recompute(true), so the saved values are
            // the ones left in place whatever that call sets.
            h.Recompute(true);
            h.health = sh.health; h.stun = sh.stun; h.power = sh.power;
            h.buffStr = h.buffDex = h.buffAc = h.buffDv = h.buffAv = 0; h.defending = false;
        }
        gold = s.gold;
        // Any running script is stopped before its VM state is replaced; a failed restore is only
        // logged and the load goes on without it.
        AbortScript();
        if (vm != null && !string.IsNullOrEmpty(s.vm))
            try { vm.LoadState(Convert.FromBase64String(s.vm)); SyncMapsFromVm(); WarpAfterVm(); } catch (Exception e) { Debug.LogWarning("Could not restore script state: " + e.Message); }
        exploredByMap.Clear();
        foreach (var e in s.explored ?? new SaveExplored[0]) {
            var m = Array.Find(file.maps, mm => mm.id == e.map);
            if (m != null) exploredByMap[e.map] = UnpackBits(e.bits, m.width, m.height);
        }
        beatsSeen.Clear();
        beatOpenFlag = false;
        // A null beat list marks an older save; MigrateBeats is run for it later, after quests are
        // restored.
        foreach (var b in s.beats ?? new string[0]) { string key = b;  beatsSeen.Add(key); }
        filmPrimed = false;
        ParasFromSave(s.paras);
        {
            mapLocalFlags.Clear();
            if (s.localFlags2 != null)
                foreach (var v in s.localFlags2) mapLocalFlags[v / 65536] = v % 65536;
            if (s.localFlags2 == null && vm != null) {
                // A save without the per-map table kept its flags in register 158;
                // carry those two bits over to map 75.
                int carried = 0;
                // Bit 64 of register 158 becomes local flag 8 and bit 32 becomes local flag 4.
                if ((vm.R[158] & 64) != 0) carried |= 8;
                if ((vm.R[158] & 32) != 0) carried |= 4;
                if (carried != 0) mapLocalFlags[75] = carried;
            }
            if (vm != null) {
                int mid = file.maps[mi].id;
                // Leave the map we are on its bits, then move onto its own.  The bits
                // carried over from an old save for map 75 are not overwritten.
                if (s.localFlags2 != null || mid != 75 || !mapLocalFlags.ContainsKey(75))
                    mapLocalFlags[mid] = LocalFlagsNow();
                // The destination map's own flags, or 0 if it has none yet, are loaded into the
                // VM; keepLocalFlags is then set for code outside this file to read.
                int v; SetLocalFlags(mapLocalFlags.TryGetValue(mid, out v) ? v : 0);
                keepLocalFlags = true;
            }
        }
        questStage.Clear();
        foreach (var q in s.quests ?? new string[0]) {
            var p = q.Split('='); int st;
            // Entries that do not split into exactly two parts or whose stage is not an integer
            // are skipped.
            if (p.Length == 2 && int.TryParse(p[1], out st)) questStage[p[0]] = st;
        }
        if (s.beats == null) MigrateBeats();
        // Combat, actors, menus, pending actions and floating text from the old session are
        // cleared before the map loads, so nothing from it carries into the restored game.
        foes.Clear(); ClearActors(); busy = false; pending = Pending.None; spellMenu = false; sheetOpen = false;
        pendingTransfer = null; encounterPending = false; floaters.Clear();
        // Saved coordinates are clamped to the map's bounds, so a position outside the map still
        // loads on its edge.
        LoadMap(mi, Mathf.Clamp(s.gx, 0, file.maps[mi].width - 1), Mathf.Clamp(s.gy, 0, file.maps[mi].height - 1));
        // Direction is reduced to 0..3 even when negative: -1 gives ((-1%4)+4)%4 = 3, a yaw of 270
        // degrees. Setting both yaw and targetYaw, and the camera directly, places the view at
        // once.
        dir = ((s.dir % 4) + 4) % 4; targetYaw = yaw = dir * 90f; cam.transform.rotation = Quaternion.Euler(0, yaw, 0); cam.transform.position = targetPos;
        steps = s.steps;
        Reveal();
        state = State.Explore; SetPaused(false); slotsOpen = false;
        Say("Game loaded.");
        return true;
    }

    bool WriteSave(int slot) {
        // The tour run refuses to save, and Autosave returns early for it too.
        if (reelNoSave) { Say("The tour does not save. Start the game normally to play on."); return false; }
        try {
            System.IO.Directory.CreateDirectory(SaveDir);
            string p = SavePath(slot);
            if (System.IO.File.Exists(p))
                try {
                    // Slot 0 keeps two backups, the other slots one.
                    if (slot == 0) {
                        // bak1 is copied to bak2 before the live file is copied over bak1; in the
                        // other order the older backup would be lost.
                        if (System.IO.File.Exists(p + ".bak1")) System.IO.File.Copy(p + ".bak1", p + ".bak2", true);
                        System.IO.File.Copy(p, p + ".bak1", true);
                    } else System.IO.File.Copy(p, p + ".bak", true);
                } catch (Exception) { }
            // The whole state is written in one call from Capture's result.
            System.IO.File.WriteAllText(p, JsonUtility.ToJson(Capture()));
            // hasSaves is reset to null after every successful write.
            hasSaves = null;
            return true;
        } catch (Exception e) { Debug.LogWarning("Save failed: " + e.Message); return false; }
    }

    void Autosave() {
        if (reelNoSave) return;
        // Not while a script is running.
        if (state == State.Explore && file != null && !ScriptRunning) WriteSave(0);
    }

    // Slot 0 is the most recent autosave.
    bool LoadSlot(int slot) {
        // Slot files are reread first, so a slot that changed on disk is seen as it is now.
        RefreshSlots();
        var s = slotInfo[slot]; if (s == null) { slotNote = "That slot is empty."; return false; }
        return ApplySave(s);
    }

    string SlotLabel(int slot) {
        var s = slotInfo[slot];
        string name = slot == 0 ? "Autosave" : "Slot " + slot;
        if (s == null) return name + "\nempty";
        // The label shows the highest level among the saved heroes, 0 when the save has none.
        int top = 0; if (s.heroes != null) foreach (var h in s.heroes) top = Mathf.Max(top, h.level);
        return name + "\nMap " + s.map + "   top level " + top + "   " + s.gold + " gold   " + s.stamp;
    }

    void DrawSlots() {
        GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
        var r = new Rect(380, 70, 520, 560);
        Box(r); Box(r);
        GUI.Label(new Rect(r.x, r.y + 14, r.width, 50), slotsSave ? "Save game" : "Load game", new GUIStyle(title) { fontSize = 36 });
        // Saving is offered only while exploring; in load mode buttons are enabled per slot by
        // whether it holds a save.
        bool canSave = slotsSave && state == State.Explore;
        // Save mode lists slots 1 to 3, leaving slot 0 to Autosave; load mode lists 0 to 3. row
        // keeps the first shown slot at the top in both.
        for (int slot = slotsSave ? 1 : 0; slot < 4; slot++) {
            int row = slotsSave ? slot - 1 : slot;
            GUI.enabled = slotsSave ? canSave : slotInfo[slot] != null;
            if (GUI.Button(new Rect(r.x + 40, r.y + 80 + row * 88, r.width - 80, 76), SlotLabel(slot), button)) {
                // The first click on an occupied slot only arms confirmSlot; a second click on
                // that same slot falls through to the write below.
                if (slotsSave && slotInfo[slot] != null && confirmSlot != slot) {
                    confirmSlot = slot;
                    slotNote = "WARNING: Slot " + slot + " already holds a game. NOT SAVED YET. Click it again to overwrite.";
                } else if (slotsSave) {
                    confirmSlot = -1;
                    slotNote = WriteSave(slot) ? "Saved to slot " + slot + "." : "Could not save.";
                    RefreshSlots();
                } else LoadSlot(slot);
            }
            GUI.enabled = true;
        }
        var noteStyle = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
        // A set note always wins; otherwise save mode explains why its buttons are disabled.
        string note = slotNote.Length > 0 ? slotNote : slotsSave && !canSave ? "You can save when you are exploring, not in a fight." : "";
        if (slotsSave && confirmSlot >= 1) {
            // The red frame uses the same row formula as save mode, confirmSlot minus 1, because
            // confirmation exists only there.
            var hl = new Rect(r.x + 40, r.y + 80 + (confirmSlot - 1) * 88, r.width - 80, 76);
            // Alpha pulses between 0.3 and 1.0 on unscaled time, so it still moves while the game
            // is paused.
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 6f);
            GUI.color = new UColor(1f, 0.15f, 0.12f, pulse);
            GUI.DrawTexture(new Rect(hl.x - 3, hl.y - 3, hl.width + 6, 4), white);
            GUI.DrawTexture(new Rect(hl.x - 3, hl.yMax - 1, hl.width + 6, 4), white);
            GUI.DrawTexture(new Rect(hl.x - 3, hl.y - 3, 4, hl.height + 6), white);
            GUI.DrawTexture(new Rect(hl.xMax - 1, hl.y - 3, 4, hl.height + 6), white);
            GUI.color = UColor.white;
            var warn = new GUIStyle(bold) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 18 };
            warn.normal.textColor = new UColor(1f, 0.3f, 0.25f);
            GUI.Label(new Rect(r.x + 20, r.y + 80 + 264 - 4, r.width - 40, 64), note, warn);
        } else {
            // A note starting with "Saved" is drawn green, the text WriteSave success puts into
            // slotNote.
            if (slotNote.StartsWith("Saved")) noteStyle.normal.textColor = new UColor(0.55f, 0.9f, 0.5f);
            GUI.Label(new Rect(r.x, r.y + 80 + 352, r.width, 28), note, noteStyle);
        }
        // Closing also drops any armed overwrite and the note, so reopening starts clean.
        if (GUI.Button(new Rect(r.x + 160, r.yMax - 70, r.width - 320, 48), "Close", button)) { slotsOpen = false; confirmSlot = -1; slotNote = ""; }
    }

    // ----- the paragraph files the original game shipped as text -----
    internal string ParagraphText(int n) {
        // The paragraph table is built once; if loading fails the empty dictionary stays and no
        // later call retries.
        if (paragraphs == null) {
            paragraphs = new Dictionary<int, string>();
            try {
                var ta = Resources.Load<TextAsset>("DragonWars/paragraphs");
                if (ta != null)
                    foreach (var r in JsonUtility.FromJson<ParaFile>(ta.text).paragraphs)
                        paragraphs[r.n] = FormatParagraph(r.text);
            } catch (Exception e) { Debug.LogWarning("Paragraphs unavailable: " + e.Message); }
        }
        // Missing and empty paragraphs both return null, so callers need only check for null.
        return paragraphs.TryGetValue(n, out var s) && s.Length > 0 ? s : null;
    }

    // ----- compiled scripts -----
    void InitScripts() {
        // Called here only to load the paragraph table before the scripts.
        ParagraphText(0);
        try {
            var ta = Resources.Load<TextAsset>("DragonWars/scripts");
            if (ta == null) return;        // no scripts in this build
            dwData = DwData.Load(ta.bytes);
            scriptHost = new ScriptHost(this);
            vm = new DwVm(dwData, scriptHost);
            BuildItemTemplates();
            Debug.Log("Scripts: loaded, " + itemTemplates.Count + " item templates");
            // With -selftest on the command line, the item templates marked as scrolls (byte 6
            // equal to 0x83, as ItemFromRecord reads) are logged sorted by name.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0) {
                var names = new List<string>();
                foreach (var kv in itemTemplates) if (kv.Value[6] == 0x83) names.Add(kv.Key);
                names.Sort();
                Debug.Log("[Scrolls] " + names.Count + ": " + string.Join(" | ", names));
            }
        } catch (Exception e) {
            Debug.LogWarning("Scripts unavailable: " + e.Message);
            // Any failure leaves vm null, so ScriptsOn is false and the rest of the game runs
            // without scripts.
            vm = null;
        }
    }

    bool ScriptsOn { get { return vm != null; } }
    bool ScriptRunning { get { return scriptThread != null && scriptThread.IsAlive; } }

    // ----- items -----
    static string RecordName(byte[] rec, int off) {
        var sb = new System.Text.StringBuilder();
        // Names start at byte 11 of a record. The high bit of each byte is masked off, and reading
        // stops at a zero byte or a non-printable character, e.g. 0xC1 becomes 'A'.
        for (int i = 11; i < ItemSize && off + i < rec.Length; i++) {
            int c = rec[off + i] & 0x7F;
            if (rec[off + i] == 0 || c < 32 || c > 126) break;
            sb.Append((char)c);
        }
        return sb.ToString();
    }

    void BuildItemTemplates() {
        // Item records are gathered from the pointer tables of forty data blocks.
        for (int p = 0; p < 40; p++) {
            // Scans memory blocks 30 to 69; blocks that are missing or shorter than 10 bytes are
            // passed over.
            var m = vm.Mem(30 + p);
            if (m == null || m.Length < 10) continue;
            // Bytes 6 and 7 hold the little-endian offset of a table of two-byte record pointers.
            int pool = m[6] | m[7] << 8;
            if (pool < 8 || pool >= m.Length) continue;
            for (int i = 0; i < 80 && pool + i * 2 + 1 < m.Length; i++) {
                int ptr = m[pool + i * 2] | m[pool + i * 2 + 1] << 8;
                // The first pointer that falls before the table or too near the block's end ends
                // that block's list.
                if (ptr < pool + 2 || ptr + 12 >= m.Length) break;
                var rec = new byte[ItemSize];
                for (int k = 0; k < ItemSize && ptr + k < m.Length; k++) rec[k] = m[ptr + k];
                string nm = RecordName(rec, 0);
                // Names shorter than three characters are skipped, and the first record seen for a
                // name is kept.
                if (nm.Length >= 3 && !itemTemplates.ContainsKey(nm)) itemTemplates[nm] = rec;
            }
        }
    }

    static Skill WeaponSkillFor(string n) {
        // Order matters: "Crossbow" contains "Bow" and must be tested first, and "Throwing Axe"
        // maps to Thrown because that test comes before Axes.
        if (Has(n, "Crossbow")) return Skill.Crossbows;
        if (Has(n, "Bow")) return Skill.Bows;
        if (Has(n, "Javelin", "Sling", "Dart", "Spear", "Throwing", "Knife of")) return Skill.Thrown;
        if (Has(n, "Greatsword", "Two-hand", "Halberd", "Pike", "Claymore")) return Skill.TwoHanders;
        if (Has(n, "Axe", "Pick", "Hatchet")) return Skill.Axes;
        if (Has(n, "Flail")) return Skill.Flails;
        if (Has(n, "Mace", "Club", "Hammer", "Staff", "Cudgel", "Stick", "Maul")) return Skill.Maces;
        return Skill.Swords;
    }

    static bool Has(string s, params string[] words) { foreach (var w in words) if (s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true; return false; }

    Item ItemFromRecord(byte[] rec, int off) {
        string n = RecordName(rec, off);
        if (n.Length == 0) return null;
        // Byte 2 keeps only its low six bits as min; byte 1 decides below whether the item can be
        // a weapon.
        int worn = rec[off + 1]; int min = rec[off + 2] & 63; int max = rec[off + 3];
        int used = rec[off + 6]; int charges = rec[off + 7];
        var it = new Item { name = n };
        if (used == 0x83) { it.scroll = n; return it; }                  // scrolls
        // Charges count only when byte 6 is neither 0x80 nor 0x00.
        if (used != 0x80 && used != 0x00 && charges > 0) it.charges = it.maxCharges = charges;
        // Armor is tested by name before ammunition and weapons, and its ac is the low four bits
        // of byte 3, at least 1: 0x23 gives 3.
        if (Has(n, "Armor", "Arm.", "Brigandine", "Mail", "Plate", "Shield", "Helm", "Cloak", "Robe", "Jerkin", "Hauberk"))
            { it.isArmor = true; it.ac = Mathf.Max(1, max & 15); return it; }
        // Arrows and bolts are ammunition, not weapons.
        if (Has(n, "Arrow", "Bolt")) return it;
        if (min > 0)
            switch (worn) {
                case 0x01: case 0x03: case 0x41:
                    // Weapon stats derive from min alone: min 12 gives dmax 12, dmin 3 and a
                    // strength need of 12.
                    it.isWeapon = true; it.dmax = Mathf.Max(2, min); it.dmin = Mathf.Max(1, min / 4);
                    it.strReq = 8 + min / 3; it.skill = WeaponSkillFor(n); return it;
            }
        return it;
    }

    byte[] RecordFromItem(Item it) {
        var rec = new byte[ItemSize];
        // A known name reuses its full template record; otherwise only the name is written, high
        // bit set, into bytes 11 to 21, the form RecordName reads back.
        if (it.name != null && itemTemplates.TryGetValue(it.name, out var t)) System.Array.Copy(t, rec, ItemSize);
        else {
            string n = it.name ?? "?";
            for (int i = 0; i < n.Length && 11 + i < 22; i++) rec[11 + i] = (byte)(n[i] | 0x80);
        }
        return rec;
    }

    /// <summary>
    /// Little-endian helpers: PutU16 of 300 stores 0x2C then 0x01.
    /// </summary>
    static void PutU16(byte[] m, int o, int v) { m[o] = (byte)v; m[o + 1] = (byte)(v >> 8); }
    static int GetU16(byte[] m, int o) { return m[o] | m[o + 1] << 8; }
    static void PutU32(byte[] m, int o, long v) { for (int i = 0; i < 4; i++) m[o + i] = (byte)(v >> (8 * i)); }
    static long GetU32(byte[] m, int o) { long v = 0; for (int i = 0; i < 4; i++) v |= (long)m[o + i] << (8 * i); return v; }

    void WriteMember(int i, Hero h) {
        var m = vm.PartyMem; int b = i * MemberSize;
        vm.R[10 + i] = (byte)(i * 2);
        for (int k = 0; k < 16; k++) m[b + k] = 0;
        // The name goes in with the high bit set on each character, at most 14 of them, the limit
        // MemberName reads.
        for (int k = 0; k < h.name.Length && k < 14; k++) m[b + k] = (byte)(h.name[k] | 0x80);
        var stats = new[] { (byte)h.str, (byte)h.dex, (byte)h.intel, (byte)h.spr };
        // Each stat is stored in two adjacent bytes; ReadMember takes the second copy at offsets
        // 13, 15, 17 and 19.
        for (int k = 0; k < 4; k++) { m[b + 12 + k * 2] = stats[k]; m[b + 13 + k * 2] = stats[k]; }
        PutU16(m, b + 20, h.health); PutU16(m, b + 22, h.maxHealth);
        PutU16(m, b + 24, h.stun); PutU16(m, b + 26, h.maxStun);
        PutU16(m, b + 28, h.power); PutU16(m, b + 30, h.maxPower);
        for (int k = 32; k <= 58; k++) m[b + k] = 0;
        // Skill bytes are cleared first so skills the hero no longer has read as 0; levels above
        // 255 are capped.
        foreach (var kv in h.skills) m[b + (int)kv.Key] = (byte)Mathf.Min(255, kv.Value);
        m[b + 59] = (byte)Mathf.Min(255, h.charPoints);
        // Only bits 0x80 and 0x01 are changed: dead sets 0x80, alive with stun 0 sets 0x01, and
        // alive with stun above 0 sets neither.
        m[b + StatusOff] = (byte)((m[b + StatusOff] & ~0x81) | (h.Alive ? (h.stun > 0 ? 0 : 0x01) : 0x80));
        PutU16(m, b + 79, h.level);
        PutU32(m, b + 81, h.xp);
        // All the gold is put on the first member; the others get 0.
        PutU32(m, b + GoldOff, i == 0 ? gold : 0);
        m[b + 89] = (byte)h.BaseAv;
        m[b + 90] = (byte)h.BaseAv;
        m[b + 91] = (byte)h.Ac;
        for (int k = 0; k < ItemSlots; k++) {
            int off = b + ItemOff + k * ItemSize;
            var rec = k < h.items.Count ? RecordFromItem(h.items[k]) : new byte[ItemSize];
            bool mine = k < h.items.Count && IsEquipped(h, h.items[k]);
            // Equipped items are marked by the high bit of the record's first byte; unused item
            // slots are written as zero records.
            if (mine) rec[0] |= 0x80;
            System.Array.Copy(rec, 0, m, off, ItemSize);
        }
    }

    static string MemberName(byte[] m, int b) {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < 14; i++) { int c = m[b + i] & 0x7F; if (m[b + i] == 0 || c < 32) break; sb.Append((char)c); }
        return sb.ToString().Trim();
    }

    bool ReadMember(int i, Hero h, bool fresh) {
        var m = vm.PartyMem; int b = i * MemberSize;
        // Stats are read from the second copy of each pair, and a zero leaves the hero's current
        // value.
        int stats = m[b + 13]; int dex = m[b + 15]; int intel = m[b + 17]; int spr = m[b + 19];
        if (stats > 0) h.str = stats; if (dex > 0) h.dex = dex; if (intel > 0) h.intel = intel; if (spr > 0) h.spr = spr;
        h.skills.Clear();
        for (int k = 32; k <= 58; k++) if (m[b + k] > 0) h.skills[(Skill)k] = m[b + k];
        h.charPoints = m[b + 59]; h.level = Mathf.Max(1, GetU16(m, b + 79)); h.xp = (int)Mathf.Min(2147483647f, (float)GetU32(m, b + 81));
        // For a fresh hero the health bonus is whatever max health exceeds str+spr+10: max 40 with
        // str 12 and spr 10 gives 8.
        if (fresh) h.healthBonus = GetU16(m, b + 22) - (h.str + h.spr + 10);
        h.UpdateMaxima();
        // Clamping below runs after UpdateMaxima so stored values cannot exceed the new maxima.
        if (fresh) { h.health = h.maxHealth; h.stun = h.maxStun; h.power = h.maxPower; }
        h.health = Mathf.Clamp(GetU16(m, b + 20), 0, h.maxHealth);
        h.stun = Mathf.Clamp(GetU16(m, b + 24), 0, h.maxStun);
        h.power = Mathf.Clamp(GetU16(m, b + 28), 0, h.maxPower);
        // The status byte overrides the numbers: 0x80 zeroes health, and 0x01 zeroes stun.
        if ((m[b + StatusOff] & 0x80) != 0) h.health = 0;
        else if ((m[b + StatusOff] & 0x01) != 0 && h.stun > 0) h.stun = 0;
        var before = new List<Item>(h.items);
        var after = new List<Item>();
        for (int k = 0; k < ItemSlots; k++) {
            int off = b + ItemOff + k * ItemSize;
            // A zero first name byte marks an empty item slot.
            if (m[off + 11] == 0) continue;
            string n = RecordName(m, off);
            var old = before.Find(x => x.name == n);
            // Items are matched by name to the Hero's existing objects, so references to worn
            // items survive; each match is removed from before, so two items of one name map to
            // two distinct objects.
            if (old != null) { before.Remove(old); after.Add(old); }
            else {
                var it = ItemFromRecord(m, off);
                // Items new to the hero are announced with a sound only outside the fresh case.
                if (it != null) { after.Add(it); if (!fresh) { Say(h.name + " gets " + it.name + "."); Sfx.Play("found", 0.6f, 1.0f); } }
            }
        }
        h.items.Clear(); h.items.AddRange(after);
        if (fresh) {
            foreach (var it in after) {
                if (it.isWeapon && WeaponScore(it, h) > WeaponScore(h.Weapon, h)) h.weapon = it;
                else if (it.isArmor && (h.WornIn(it.ArmorSlot) == null || it.ac > h.WornIn(it.ArmorSlot).ac)) h.Wear(it);
            }
        } else {
            foreach (var it in after) {
                if (carriedBefore.Contains(it)) continue;
                // Outside the fresh case a weapon must score over 0.01 above the current one to
                // replace it, and items in carriedBefore are skipped.
                if (it.isWeapon && WeaponScore(it, h) > WeaponScore(h.Weapon, h) + 0.01f) h.weapon = it;
                else if (it.isArmor && (h.WornIn(it.ArmorSlot) == null || it.ac > h.WornIn(it.ArmorSlot).ac)) h.Wear(it);
            }
        }
        // A weapon no longer in the item list is unequipped before pruning other worn pieces; the
        // result is whatever CheckLevel returns.
        if (h.weapon != null && !h.items.Contains(h.weapon)) h.weapon = null;
        h.PruneWorn();
        return h.CheckLevel();
    }
}
}
