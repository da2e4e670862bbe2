using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
        static bool IsBomb(Item it) => it != null && it.Title != null && it.Title.EndsWith("Bomb");
        // Only the items that can be used in battle: potions, elixirs, bombs, Dragon Eyes,
        // dragonstones and magic items with a spell and charges left. Weapons and armour do not appear.
        bool CombatUsable(Item it) {
            if (it == null || it.isWeapon || it.isArmor) return false;
            string title = it.Title ?? "";
            return it.IsDragonstone || title.StartsWith("Healing Pot") || title == "Elixir"
                || IsBomb(it) || IsDragonEye(it) || (!it.Empty && ItemSpell(it) != null);
        }
        void DrawCombat() {
            int alive = 0;
            foreach (var m in foes) if (m.Alive) alive++;
            var style = new GUIStyle(bold) { alignment = TextAnchor.MiddleCenter };

            // Name plates, stacked so two monsters standing close together do not cover each
            // other's. Walking monsters get no plate and are left out of the numbering, which
            // runs left to right across the screen.
            plateSpots.Clear();
            var still = new List<Monster>();
            foreach (var m in foes) {
                if (!m.Alive) continue;
                var foeActor = ActorOf(m);
                if (foeActor != null && foeActor.Walking) continue;
                still.Add(m);
            }
            // Numbering follows screen order left to right, not list order, so key 1 is always the
            // leftmost monster that is standing still. It is built from the same skip rules as the
            // plates below, so the badge numbers match the plates shown.
            still.Sort((a, b) => FoeGui(a, 0f).x.CompareTo(FoeGui(b, 0f).x));
            for (int i = 0; i < foes.Count; i++) {
                var m = foes[i];
                if (!m.Alive) continue;
                var foeActor = ActorOf(m);
                if (foeActor != null && foeActor.Walking) continue;   // a walking monster is ineligible until it arrives
                var top = FoeGui(m, -0.725f * m.type.size);
                // The plate sits 52 px above the head point, but never above y = 6, so it stays on
                // screen.
                var p = new Vector2(top.x, Mathf.Max(6f, top.y - 52f));
                int stack = 0;
                while (stack < 4 && plateSpots.Exists(q => Mathf.Abs(q.x - p.x) < 185f && Mathf.Abs(q.y - (p.y - stack * 40)) < 38f)) stack++;
                // The plate is raised unless that would put it at or above y = 6, in which case it
                // drops by the same amount. Example: p.y 50 with stack 1 gives 10, and with stack
                // 2 gives 130.
                p.y = p.y - stack * 40 > 6f ? p.y - stack * 40 : p.y + stack * 40;
                plateSpots.Add(p);
                // The name carries its own shadow, so on a busy monster it does not vanish
                // against the sprite.
                var nameShadow = new GUIStyle(style);
                nameShadow.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
                foreach (var o in new Vector2[] { new Vector2(-1.5f, 0f), new Vector2(1.5f, 0f), new Vector2(0f, -1.5f), new Vector2(0f, 1.5f) })
                    GUI.Label(new Rect(p.x - 100 + o.x, p.y + o.y, 200, 24), m.type.name, nameShadow);
                GUI.Label(new Rect(p.x - 100, p.y, 200, 24), m.type.name, style);
                // The bar's full value is a third above the type's base health, using integer
                // division. For base hp 30 the full value is 40, so a fresh monster fills three
                // quarters of the bar.
                Meter(new Rect(p.x - 70, p.y + 26, 140, 10), m.hp, m.type.hp + m.type.hp / 3, hpFill);
                // Target boxes appear only while a monster is being chosen as a target and no
                // action is playing out.
                if (!autoFight && (pending == Pending.Attack || pending == Pending.Mighty || pending == Pending.SpellFoe) && !busy) {
                    // The whole space each monster stands in is the click target, so there is no
                    // dead space to miss. It shows the chance to hit.
                    var feet = FoeGui(m, 0f); var head = FoeGui(m, -0.725f * m.type.size); var bot = FoeGui(m, 0.725f * m.type.size);
                    float hh = bot.y - head.y;
                    // The box is as tall as head to foot and 0.8 as wide, centred on the feet. A
                    // 100 px tall monster gets an 80 × 100 box.
                    var box = new Rect(feet.x - hh * 0.40f, head.y, hh * 0.80f, hh);
                    bool hover = box.Contains(Event.current.mousePosition);
                    GUI.color = new Color(1f, 0.9f, 0.4f, hover ? 0.35f : 0.12f);
                    GUI.DrawTexture(box, white);
                    GUI.color = Color.white;
                    var pct = new GUIStyle(style); pct.normal.textColor = hover ? Color.white : new Color(1f, 0.9f, 0.45f);
                    pct.wordWrap = false; pct.clipping = TextClipping.Overflow; pct.fontSize = 15;
                    int hit = HitPercent(m);
                    string pctText = hit + "% to hit" + (hover ? " - click" : "");
                    var pctRect = new Rect(feet.x - 80, (head.y + bot.y) * 0.5f - 13, 160, 26);
                    GUI.color = new Color(0f, 0f, 0f, 0.7f);
                    GUI.DrawTexture(pctRect, white);
                    GUI.color = Color.white;
                    pct.normal.textColor = hover ? Color.white : new Color(1f, 0.9f, 0.45f);
                    GUI.Label(pctRect, pctText, pct);
                    int targetNo = still.IndexOf(m) + 1;
                    // Only the first nine still monsters get a number key. Any others can only be
                    // clicked.
                    if (targetNo >= 1 && targetNo <= 9) {
                        var key = new Rect(feet.x - 15, bot.y - 30, 30, 26);
                        GUI.color = new Color(0f, 0f, 0f, 0.75f);
                        GUI.DrawTexture(key, white);
                        GUI.color = Color.white;
                        var keyStyle = new GUIStyle(style) { fontSize = 18 };
                        keyStyle.normal.textColor = new Color(1f, 0.9f, 0.4f);
                        GUI.Label(key, targetNo.ToString(), keyStyle);
                        // Alpha1 to Alpha9 and Keypad1 to Keypad9 are consecutive KeyCode values,
                        // so the offset picks the right key. Returning at once stops the rest of
                        // this frame drawing a stale target state.
                        if (HotKey(KeyCode.Alpha1 + (targetNo - 1)) || HotKey(KeyCode.Keypad1 + (targetNo - 1))) { Resolve(m); return; }
                    }
                    if (GUI.Button(box, GUIContent.none, GUIStyle.none)) { Resolve(m); return; }
                }
            }

            DrawTurnOrder();

            if (autoFight) {
                Box(new Rect(340, 520, 600, 40));
                GUI.Label(new Rect(340, 526, 600, 30), "Quick Battle Mode Activated - Press Space to Interrupt", style);
                return;
            }
            if (busy) {
                Box(new Rect(440, 520, 400, 40));
                GUI.Label(new Rect(460, 526, 360, 30), "...", bold);
                return;
            }

            // Guards the index into order before Acting is read.
            if (actor < 0 || actor >= order.Length) return;
            var h = Acting;
            var panel = new Rect(290, 466, 610, 120);
            if (pending != Pending.None) {
                panel = new Rect(300, 530, 600, 50);
                Box(panel);
                bool pickHero = pending == Pending.SpellAlly || pending == Pending.ItemAlly;
                if (pickHero) {
                    // Only the first four party slots have number keys. Fallen heroes are skipped,
                    // so their key does nothing.
                    for (int i = 0; i < party.Length && i < 4; i++) {
                        if (!party[i].Alive) continue;
                        if (HotKey(KeyCode.Alpha1 + i) || HotKey(KeyCode.Keypad1 + i)) { ResolveAlly(party[i]); return; }
                    }
                }
                string prompt = pickHero ? "click an ally's card, or press 1-4" : "click a monster, or press its number";
                GUI.Label(new Rect(panel.x + 14, panel.y + 12, panel.width - 160, 26), h.name + ": " + prompt, bold);
                if (GUI.Button(new Rect(panel.xMax - 130, panel.y + 6, 116, 38), "Cancel", button)) pending = Pending.None;
            } else {
                Box(panel);
                GUI.Label(new Rect(panel.x + 14, panel.y + 6, panel.width - 28, 26), h.name + "'s turn", bold);
                if (spellMenu) { DrawSpellMenu(h, panel); return; }
                if (itemMenu) { DrawItemMenu(h, panel); return; }
                float cx = panel.x + 14;
                bool canCast = h.spells.Exists(sp => h.CanCast(sp));
                bool canItem = h.items.Exists(CombatUsable);
                // Clears any item chosen earlier, so a plain attack is not resolved as an item
                // cast.
                if (GUI.Button(new Rect(cx, panel.y + 40, 80, 44), "Attack", button) || HotKey(KeyCode.A)) { castingItem = null; BeginAction(Pending.Attack, alive); return; }
                if (GUI.Button(new Rect(cx + 86, panel.y + 40, 80, 44), "Mighty", button) || HotKey(KeyCode.M)) { castingItem = null; BeginAction(Pending.Mighty, alive); return; }
                // Each gated button turns GUI.enabled back on after itself, or every later control
                // would stay disabled.
                GUI.enabled = canCast;
                // GUI.enabled stops only the click, not the hotkey, so the key repeats the canCast
                // test. Investment starts at 1 or more.
                if (GUI.Button(new Rect(cx + 172, panel.y + 40, 80, 44), "Spell", button) || (canCast && HotKey(KeyCode.S))) { spellMenu = true; invest = Mathf.Max(1, invest); return; }
                GUI.enabled = true;
                if (GUI.Button(new Rect(cx + 258, panel.y + 40, 80, 44), "Defend", button) || HotKey(KeyCode.D)) {
                    h.defending = true;
                    Say(h.name + " braces (+2 DV).");
                    Sfx.Play("armorhit", 0.7f, 0.8f);
                    Vfx.Spawn("Prefabs/Combat/Shield/ShieldSoftBlue", HeroFxPos(order[actor]), cam, 0.6f, 4f);
                    EndHeroTurn();
                    return;
                }
                if (GUI.Button(new Rect(cx + 344, panel.y + 40, 80, 44), "Flee", button) || HotKey(KeyCode.F)) { Flee(); return; }
                if (GUI.Button(new Rect(cx + 430, panel.y + 40, 80, 44), "Quick", button) || HotKey(KeyCode.Q)) { autoFight = true; Say("Quick fight: everyone attacks until it's over or someone is badly hurt (Space stops)."); return; }
                GUI.enabled = canItem;
                // Opening the item menu closes the spell menu, so both never draw at once.
                if (GUI.Button(new Rect(cx + 516, panel.y + 40, 80, 44), "Item", button) || (canItem && HotKey(KeyCode.I))) { itemMenu = true; spellMenu = false; return; }
                GUI.enabled = true;
                var keyStyle = new GUIStyle(small) { fontSize = 12, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow, wordWrap = false, alignment = TextAnchor.UpperLeft };
                keyStyle.padding = new RectOffset(0, 0, 0, 0);
                keyStyle.margin = new RectOffset(0, 0, 0, 0);
                keyStyle.normal.textColor = new Color(1f, 0.85f, 0.4f, 0.95f);
                // One letter on each of the seven buttons. The buttons themselves say
                // Attack, Mighty, Spell and so on; the letters name the keys they can be pressed with.
                const string shortcutKeys = "AMSDFQI";
                for (int ki = 0; ki < shortcutKeys.Length; ki++) {
                    GUI.Label(new Rect(cx + ki * 86 + 6, panel.y + 44, 20, 20), shortcutKeys[ki].ToString(), keyStyle);
                }
                GUI.Label(new Rect(panel.x + 14, panel.y + 90, panel.width - 28, 24), "Weapon: " + h.Weapon.Title + "  (AV " + h.WeaponAv + ", " + h.Weapon.dmin + "-" + h.Weapon.dmax + ")   Mighty: -2 AV, +50% damage   Quick: auto-attack", small);
            }
        }
        static bool HotKey(KeyCode k) {
            var e = Event.current;
            // Presses with Alt or Ctrl held are ignored. Use() consumes the event, so one key
            // press triggers at most one action: later HotKey checks in the same pass no longer
            // see a KeyDown.
            if (e != null && e.type == EventType.KeyDown && e.keyCode == k && !e.alt && !e.control) { e.Use(); return true; }
            return false;
        }
        void DrawItemMenu(Hero h, Rect panel) {
            var stock = h.items.FindAll(CombatUsable);
            // The list grows upward from the panel: 40 px for each item plus a 44 px header.
            var box = new Rect(panel.x, panel.y - 10 - stock.Count * 40 - 44, panel.width, stock.Count * 40 + 44);
            Box(box);
            GUI.Label(new Rect(box.x + 14, box.y + 8, 300, 26), "Use which item?   (press its number)", small);
            if (GUI.Button(new Rect(box.xMax - 94, box.y + 6, 80, 28), "Back", button)) itemMenu = false;
            for (int i = 0; i < stock.Count; i++) {
                var it = stock[i];
                var spell = ItemSpell(it);
                string what = it.IsDragonstone ? "restores an ally's Power"
                    : IsBomb(it) ? "burns every monster"
                    : it.Title == "Elixir" ? "fully restores an ally"
                    : IsDragonEye(it) ? "calls a Dragon Warrior for the battle  (" + it.charges + "/" + it.maxCharges + ")"
                    : spell != null ? "casts " + spell.name + "  (" + it.charges + "/" + it.maxCharges + ")" : "heals an ally";
                // Indented past the key badge, so the number is not read as part of the item's name.
                if (GUI.Button(new Rect(box.x + 14, box.y + 40 + i * 40, box.width - 28, 36), "      " + it.Title + "   " + what, button)
                    || (i < 9 && HotKey(KeyCode.Alpha1 + i))) { PickItem(it); return; }
                KeyBadge(new Rect(box.x + 22, box.y + 40 + i * 40 + 6, 22, 22), (i + 1).ToString());
            }
        }
        void KeyBadge(Rect r, string key) {
            var style = new GUIStyle(small) { fontSize = 15, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow, wordWrap = false, alignment = TextAnchor.MiddleCenter };
            style.normal.textColor = new Color(1f, 0.85f, 0.4f, 0.98f);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(r, white);
            GUI.color = Color.white;
            GUI.Label(r, key, style);
        }
        void PickItem(Item it) {
            var h = Acting;
            itemMenu = false;
            combatItem = it; castingItem = null; spellItemCharged = false;
            // The turn ends only if the Dragon Eye was actually used. Otherwise the hero may still
            // act.
            if (IsDragonEye(it)) { combatItem = null; if (UseDragonEye(h, it)) EndHeroTurn(); return; }
            var spell = ItemSpell(it);
            // Items that carry a spell go to spell targeting. Potions, the Elixir, bombs and
            // dragonstones are kept out and handled below.
            if (spell != null && !IsBomb(it) && !it.IsDragonstone) {
                if (!(it.Title ?? "").StartsWith("Healing Pot") && it.Title != "Elixir") { PickItemSpell(it, spell); return; }
            }
            // A bomb needs no target and ends the turn straight away. Everything else that reaches
            // the end waits for an ally to be picked.
            if (IsBomb(it)) { UseCombatItem(h, it, null); EndHeroTurn(); return; }
            pending = Pending.ItemAlly;
        }
        void UseCombatItem(Hero h, Item it, Hero ally) {
            // Does nothing if the item is no longer carried, so nothing is spent twice.
            if (it == null || !h.items.Contains(it)) return;
            string t = it.Title;
            if (IsBomb(it)) {
                Say(h.name + " hurls the " + t + "!");
                Sfx.Play("fireball", 0.9f, 1f);
                // Works on a copy of the list, so changes to foes during the damage step do not
                // disturb the loop. The integer Random.Range excludes its upper bound, so each
                // monster takes 14 to 28.
                foreach (var m in foes.ToArray()) {
                    if (!m.Alive) continue;
                    int d = UnityEngine.Random.Range(14, 29);
                    m.hp -= d;
                    Vfx.Spawn("Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical", FoePos(m), cam, 1f, 4f);
                    FoeHurt(m, d);
                }
            } else if (it.IsDragonstone) {
                // Every branch but the bomb needs a non-null ally.
                ally.power = ally.maxPower;
                Say(h.name + " holds a Dragonstone to " + ally.name + ": Power restored.");
                Sfx.Play("buff", 0.8f, 1f);
                Vfx.Spawn("Prefabs/Combat/Shield/ShieldSoftBlue", HeroFxPos(System.Array.IndexOf(party, ally)), cam, 0.8f, 4f);
            } else if (t == "Elixir") {
                ally.health = ally.maxHealth; ally.stun = ally.maxStun;
                Say(ally.name + " drinks the Elixir and is fully restored.");
                Sfx.Play("heal", 0.8f, 1f);
            } else {
                // Heals 12 to 24, because the upper bound is excluded.
                ally.Heal(UnityEngine.Random.Range(12, 25));
                Say(ally.name + " drinks the potion and feels better.");
                Sfx.Play("heal", 0.8f, 1f);
            }
            // Every item is used up. If it was the weapon in hand, the hero is left with none.
            h.items.Remove(it);
            if (h.weapon == it) h.weapon = null;
        }

        // The spells usable in combat, shown as a column of buttons, one spell per line.
        void DrawSpellMenu(Hero h, Rect panel) {
            var learned = h.spells.FindAll(sp => sp.InCombat);
            // When there are more than seven spells they run over several pages rather than all
            // the way up the screen; with seven or under there is one page.
            int pages = Mathf.Max(1, (learned.Count + 7 - 1) / 7);
            // Clamped every frame, because the page kept from before may no longer exist once the
            // list is shorter.
            spellPage = Mathf.Clamp(spellPage, 0, pages - 1);
            // Example: 15 spells on the last page gives first = 14 and count = 1.
            int first = spellPage * 7, count = Mathf.Min(7, learned.Count - first);
            // With several pages the box keeps seven rows, so it does not jump in size on a short
            // last page.
            int cols = pages > 1 ? Mathf.Min(7, learned.Count) : count;
            var box = new Rect(panel.x, panel.y - 10 - cols * 40 - 44, panel.width, cols * 40 + 44);
            Box(box);
            // The investment controls show only if this page has a variable spell whose school the
            // hero has learned.
            bool hasVariable = learned.GetRange(first, count).Exists(sp => sp.variable && h.SkillLv(sp.school) > 0);
            if (hasVariable) {
                GUI.Label(new Rect(box.x + 14, box.y + 8, 200, 26), "Power to invest:", small);
                if (GUI.Button(new Rect(box.x + 150, box.y + 6, 30, 28), "-", button)) invest = Mathf.Max(1, invest - 1);
                GUI.Label(new Rect(box.x + 188, box.y + 8, 30, 26), invest.ToString(), bold);
                if (GUI.Button(new Rect(box.x + 214, box.y + 6, 30, 28), "+", button)) invest = Mathf.Min(h.power, invest + 1);
            }
            if (pages > 1) {
                if (GUI.Button(new Rect(box.xMax - 270, box.y + 6, 50, 28), "<", button)) spellPage = Mathf.Max(0, spellPage - 1);
                GUI.Label(new Rect(box.xMax - 216, box.y + 8, 70, 26), (spellPage + 1) + "/" + pages, small);
                if (GUI.Button(new Rect(box.xMax - 176, box.y + 6, 50, 28), ">", button)) spellPage = Mathf.Min(pages - 1, spellPage + 1);
            }
            if (GUI.Button(new Rect(box.xMax - 94, box.y + 6, 80, 28), "Back", button)) spellMenu = false;
            if (pages > 1) {
                if (HotKey(KeyCode.PageDown)) spellPage = Mathf.Min(pages - 1, spellPage + 1);
                else if (HotKey(KeyCode.PageUp)) spellPage = Mathf.Max(0, spellPage - 1);
            }
            if (hasVariable) {
                if (HotKey(KeyCode.Equals) || HotKey(KeyCode.KeypadPlus)) invest = Mathf.Min(h.power, invest + 1);
                else if (HotKey(KeyCode.Minus) || HotKey(KeyCode.KeypadMinus)) invest = Mathf.Max(1, invest - 1);
            }

            for (int i = 0; i < count; i++) {
                var sp = learned[first + i];
                // A variable spell shows the investment clamped between 1 and the hero's maximum.
                // With an investment of 5 and a maximum of 3, it shows 3.
                int cost = sp.variable ? Mathf.Clamp(invest, 1, Mathf.Max(1, h.MaxInvest(sp))) : sp.power;
                bool can = h.CanCast(sp);
                GUI.enabled = can;
                // Number keys count from the top of the current page and work only for castable
                // spells.
                bool key = can && (HotKey(KeyCode.Alpha1 + i) || HotKey(KeyCode.Keypad1 + i));
                if (GUI.Button(new Rect(box.x + 14, box.y + 40 + i * 40, box.width - 28, 36), sp.name + "  (" + cost + " pow)   " + sp.note, button) || key) { PickSpell(sp); return; }
                GUI.enabled = true;
                KeyBadge(new Rect(box.x + 22, box.y + 40 + i * 40 + 6, 22, 22), (i + 1).ToString());
            }
            // Resets GUI.enabled in case the last row left it off.
            GUI.enabled = true;
            if (pages > 1) GUI.Label(new Rect(box.x + 252, box.y + 8, 86, 26), "PgUp/PgDn", small);
        }
        void DrawFloaters() {
            if (floaters.Count == 0) return;
            if (floatStyle == null) floatStyle = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            // A black pass behind, then the coloured text over the top, since a single Label
            // has no outline.
            foreach (var f in floaters) {
                // Width sized to the text so a long name is not clipped mid-letter.
                float w = Mathf.Max(160f, floatStyle.CalcSize(new GUIContent(f.text)).x + 24f);
                // A moving number rises 55 px per second of age. A still one stays put.
                var r = new Rect(f.pos.x - w * 0.5f, f.pos.y - 18 - (f.still ? 0f : f.age * 55f), w, 36);
                // Fades over the last second of its life, with 1.3 s used when no life is set.
                // With life 1.3 and age 0.8, alpha is 0.5.
                float a = Mathf.Clamp01((f.life > 0f ? f.life : 1.3f) - f.age);
                floatStyle.normal.textColor = new Color(0, 0, 0, a);
                GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), f.text, floatStyle);
                floatStyle.normal.textColor = new Color(f.color.r, f.color.g, f.color.b, a);
                GUI.Label(r, f.text, floatStyle);
            }
        }
        void DrawDefeat() {
            // Far wider than the screen, so the red fill covers any aspect ratio.
            GUI.DrawTexture(new Rect(-2000, 0, 5300, 720), redTex);
            var style = new GUIStyle(title) { fontSize = 40 };
            GUI.Label(new Rect(140, 250, 1000, 80), "The party has fallen", style);
            var s = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(140, 340, 1000, 40), Permadeath && !AnyHeroLives() ? "Every hero is dead. Press Enter to return to the title screen." : Permadeath ? "Press Enter to be dragged back to the start (half your gold is gone). The fallen stay dead." : "Press Enter to be dragged back to the start (half your gold is gone)", s);
        }
        bool BuyAttribute(Hero h, int i) {
            // Indices are strength, dexterity, intelligence, spirit and health, and the costs line
            // up with them by position.
            int[] costs = { 1, 2, 1, 2, 2 };
            if (i < 0 || i > 4 || h.charPoints < costs[i]) return false;
            if (i == 0) h.str++; else if (i == 1) h.dex++; else if (i == 2) h.intel++; else if (i == 3) h.spr++; else h.healthBonus++;
            h.charPoints -= costs[i]; h.Recompute(false);
            return true;
        }
        bool BuySkill(Hero h, Skill s) {
            int lv = h.SkillLv(s);
            int cost = Rules.SkillCost(s, lv);
            bool mageOnly = s == Skill.HighMagic || s == Skill.SunMagic || s == Skill.DruidMagic;
            // Merchant cannot be bought here. Levels stop at 20. High, Sun and Druid Magic need at
            // least one level of Low Magic first. The cost is taken at the current level.
            if (s == Skill.Merchant || h.charPoints < cost || lv >= 20 || (mageOnly && h.SkillLv(Skill.LowMagic) <= 0)) return false;
            h.skills[s] = lv + 1;
            h.charPoints -= cost;
            h.Recompute(false);
            return true;
        }
        string DescribeItem(Hero h, Item it) {
            var sb = new StringBuilder();
            bool held = it == h.weapon || h.IsWorn(it);
            if (it.isWeapon) {
                sb.Append("A weapon. Damage " + it.dmin + "-" + it.dmax + ", fought with the " + Rules.SkillName(it.skill) + " skill" + (it.avBonus != 0 ? ", attack value " + (it.avBonus > 0 ? "+" : "") + it.avBonus : "") + ".\n");
                // Integer division by 3. Strength 17 against a requirement of 11 gives +2, and
                // equal values give +0.
                sb.Append("Strength above " + it.strReq + " adds bonus damage (" + h.name + " has " + h.str + (h.str >= it.strReq ? ", a bonus of +" + ((h.str - it.strReq) / 3) : ", so no bonus") + ").\n");
                var cur = h.Weapon;
                if (!held && cur != null) sb.Append("The " + cur.Title + " in hand does " + cur.dmin + "-" + cur.dmax + ".\n");
                sb.Append(held ? "In hand now. Unequip goes back to bare fists." : "Equip puts it in hand.");
            } else if (it.isArmor) {
                int slot = it.ArmorSlot;
                Item cur = h.WornIn(slot);
                sb.Append("A " + Item.SlotNames[slot] + ". Adds " + it.ac + " to armour class, so blows land less often and do less harm.\n");
                sb.Append("Armour of different kinds stacks: a shield, a helm and a cloak go on over body armour.\n");
                if (cur != null && cur != it) sb.Append("The " + cur.Title + " in that place gives AC " + cur.ac + ".\n");
                sb.Append(held ? "Worn now." : "Equip wears it" + (cur != null ? " in place of the " + cur.Title : "") + ".");
            } else if (it.IsScroll) {
                var sp = Spells.ForScroll(it.scroll);
                sb.Append("A spell scroll. Reading it teaches the spell for good, and the scroll crumbles.\n");
                if (sp != null) sb.Append(sp.name + ": " + sp.note + ", costs " + sp.Cost + ". Needs " + (sp.school == Skill.LowMagic ? "Low Magic" : Rules.SkillName(sp.school) + " and Low Magic") + (h.spells.Contains(sp) ? ". " + h.name + " already knows it." : h.SkillLv(sp.school) > 0 ? ". " + h.name + " has the skill." : ". " + h.name + " does not have the skill yet."));
                else sb.Append("Its magic is not understood yet; that spell is not in this version.");
            } else if (it.IsDragonstone) {
                sb.Append("A Dragonstone. Using it restores a character's Power in full; Power never comes back by itself. It is used up.");
            } else if (it.Chargeable) {
                // The checks run in order: a sheet use, then the Dragon Eye, then a stored spell,
                // then no use at all.
                sb.Append("A magic item with " + it.charges + " of " + it.maxCharges + " charges left." + (MagicUseLabel(it) != null ? " Use it from the sheet." : IsDragonEye(it) ? " In a fight, choose Item (I): a Dragon Warrior answers and fights beside the party for the whole battle. One charge a use." : (ItemSpell(it) != null ? " In a fight, choose Item (I) to cast " + ItemSpell(it).name + " from it: no Power or skill needed, one charge a use." : " Its power is not used in this version.")) + " The Charger spell fills it again.");
            } else {
                sb.Append("A curio or plot item with no stats. It may matter in the right place: stand there and choose Use here to try it.");
            }
            if (Assisted) {
                string hint = ItemHint(it);
                if (hint != null) sb.Append("\n\n" + hint);
                else if (!it.isWeapon && !it.isArmor && !it.IsScroll && !it.IsDragonstone && !it.Chargeable) sb.Append("\n\nAssisted: no single place is known for this one. Try Use here at anything that looks locked, sealed, broken or empty, and show it to people whose place fits what it is.");
            }
            return sb.ToString();
        }
    }
}
