/*
 * Handles spells cast from the character sheet outside a fight, the stone dwarves of one hall,
 * removal of a dragon object, the story-beat cards shown while exploring, and the visuals and
 * sound of the shrine sword ritual. CastField checks consciousness, skill and Power, offers the
 * spell to a map trigger, then dispatches by spell kind and then by the special string, deducting
 * Power only once an effect applies. BeatsTick opens the first unseen beat whose condition holds,
 * BeatInput and BeatShown drive the typing and closing, DrawBeat paints the card, and BeatsGuard
 * resets a beat cut off by a state change. The tick and build methods share fields such as map,
 * party, beatOpenFlag, beatsSeen and clanBuiltAwake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // Spells that can be cast from the character sheet, outside a fight.
        static bool FieldCastable(SpellDef sp)
        {
            // A spell qualifies by its kind alone; Summon and every other kind must be cast in a
            // fight, which is also what DescribeSpell tells the player.
            return sp.kind == SpellKind.HealOne || sp.kind == SpellKind.HealAll || sp.kind == SpellKind.Field;
        }

        /// <summary>
        /// Any skill not named below falls through to the Druid Magic label, including a skill that
        /// is not a school of magic.
        /// </summary>
        static string SchoolName(Skill s)
        {
            switch (s)
            {
                case Skill.LowMagic: return "Low Magic";
                case Skill.SunMagic: return "Sun Magic";
                case Skill.HighMagic: return "High Magic";
                default: return "Druid Magic";
            }
        }

        string DescribeSpell(Hero h, SpellDef sp)
        {
            StringBuilder text = new StringBuilder();
            // For a variable-cost spell the text quotes the hero's current MaxInvest cap; a fixed
            // spell shows sp.power.
            string cost = sp.variable
                ? "1 or more Power (more power, more effect, up to twice " + h.name + "'s skill: " + h.MaxInvest(sp) + " now)"
                : sp.power + " Power";
            text.Append(SchoolName(sp.school) + ". Costs " + cost + ".\n");
            // The note must be non-empty, because index 0 is read directly; the first letter is
            // raised to upper case and a full stop is added.
            text.Append(char.ToUpperInvariant(sp.note[0]) + sp.note.Substring(1) + ".\n");
            if (sp.kind == SpellKind.Summon)
                text.Append("Cast it in a fight: the summoned ally joins the party and fights until it falls or the battle is won (stronger with more skill).");
            else if (FieldCastable(sp))
                text.Append("Use the Cast button here; healing spells go to whoever is most hurt.");
            else
                text.Append("Cast it in a fight with the Spell button.");
            // This is the same skill test CastField applies, so the warning appears exactly when a
            // sheet cast would be refused for lack of skill.
            if (!h.KnowsMagic || h.SkillLv(sp.school) == 0)
                text.Append("\n" + h.name + " lacks the skill to cast it.");
            return text.ToString();
        }

        // Clears the wall on side d of cell (cx, cy). Each cell keeps its north
        // wall in bits 0x30 and its west wall in bits 0x03, so south and east
        // walls live on the neighbouring cell.
        void OpenEdge(int cx, int cy, int d)
        {
            // Example: clearing the south wall of (3, 4) with d == 2 moves to (3, 5) and clears
            // that cell's north bits.
            int x = cx, y = cy;
            // d follows the order north 0, east 1, south 2, west 3, the same order as the compass
            // names in CastField.
            bool northSouth = d == 0 || d == 2;
            if (d == 2) y++;
            else if (d == 1) x++;
            // Each cell takes three entries in map.cells, laid out row by row, and the wall bits
            // are cleared in the first of them.
            int i = (y * map.width + x) * 3;
            // Only the chosen pair of bits is cleared, so the cell's other wall is kept.
            map.cells[i] = northSouth ? map.cells[i] & ~0x30 : map.cells[i] & ~0x03;
        }

        void CastField(Hero h, SpellDef sp, bool skipMapTrigger = false)
        {
            // A variable spell cast from the sheet always uses the minimum of 1 Power, and
            // RollSpell receives this same cost, so a field cast never invests more.
            int cost = sp.variable ? 1 : sp.power;
            // The checks run in this order so that the message names the first reason the cast
            // cannot go ahead; none of them spends Power.
            if (!h.Conscious) { SheetSay(h.name + " is in no state to cast."); return; }
            if (!h.KnowsMagic || h.SkillLv(sp.school) == 0) { SheetSay(h.name + " lacks the skill for " + sp.name + "."); return; }
            if (h.power < cost)
            {
                SheetSay(h.name + " has too little Power for " + sp.name + " (" + cost + " needed, " + h.power + " left).");
                return;
            }
            // A map trigger gets the first claim on the spell, and when it takes it nothing below
            // runs; skipMapTrigger lets a caller bypass that step.
            if (!skipMapTrigger && TrySpellTrigger(h, sp, cost)) return;

            // Most hurt living hero, by share of health left.
            Hero worst = null;
            // Compares whole-number percentages, so a tie keeps the earlier hero: at 30/60 and
            // 15/30 both give 50, and the first in party order wins. worst stays null when no
            // living hero is hurt.
            foreach (Hero p in party)
                if (p.Alive && p.health < p.maxHealth
                    && (worst == null || p.health * 100 / p.maxHealth < worst.health * 100 / worst.maxHealth))
                    worst = p;

            switch (sp.kind)
            {
                case SpellKind.HealOne:
                {
                    // Nothing is spent when no one needs healing.
                    if (worst == null) { SheetSay("No one is hurt."); return; }
                    int healed = RollSpell(sp, cost);
                    worst.Heal(healed);
                    h.power -= cost;
                    SheetSay(h.name + " casts " + sp.name + " on " + worst.name + ": +" + healed + " health.");
                    Sfx.Play("heal", 0.8f, 1f);
                    return;
                }
                case SpellKind.HealAll:
                    if (worst == null) { SheetSay("No one is hurt."); return; }
                    // Needs at least one hurt hero to go ahead, then rolls a separate amount for
                    // every living member, unhurt ones included, while charging the cost only
                    // once.
                    foreach (Hero p in party) if (p.Alive) p.Heal(RollSpell(sp, cost));
                    h.power -= cost;
                    SheetSay(h.name + " casts " + sp.name + ": the party is mended.");
                    Sfx.Play("heal", 0.8f, 1f);
                    return;
            }

            // Kinds other than the two heals reach here, and the effect is chosen by the special
            // string; every branch that cannot act returns before it touches h.power.
            switch (sp.special)
            {
                case "light":
                    // Recasting overwrites rather than stacks; the stronger version sets a bonus
                    // of 9 for 800 steps in place of 5 for 400.
                    lightBonus = 5f; lightSteps = 400;
                    h.power -= cost;
                    SheetSay("A soft light follows the party for a while.");
                    Sfx.Play("buff", 0.7f, 1f);
                    return;
                case "light2":
                    lightBonus = 9f; lightSteps = 800;
                    h.power -= cost;
                    SheetSay("A brilliant light surrounds the party and lasts a long while.");
                    Sfx.Play("buff", 0.7f, 1f);
                    return;
                case "cloak":
                    // Recasting resets the count to 400 instead of adding to it.
                    cloakSteps = 400;
                    h.power -= cost;
                    SheetSay("The party's outlines blur: +2 AC in the fights ahead, for a while.");
                    Sfx.Play("buff", 0.7f, 1f);
                    return;
                case "compass":
                    h.power -= cost;
                    // dir indexes the four names, so it must lie between 0 and 3; gx and gy are
                    // reported as they stand.
                    SheetSay("You face " + new[] { "north", "east", "south", "west" }[dir] + ", at column " + gx + ", row " + gy + " of this land.");
                    Sfx.Play("buff", 0.5f, 1f);
                    return;
                case "stone":
                {
                    // At one fixed cell of one map the wall is reported as already built, and
                    // everywhere else Create Wall does nothing and costs nothing, so only the
                    // other stone spells go on past these lines.
                    if (sp.name == "Create Wall" && map != null && map.id == 78 && gx == 5 && gy == 4)
                    {
                        SheetSay("The fissure is already walled up: no more mud comes through. Tell the priest. No Power was spent.");
                        return;
                    }
                    if (sp.name == "Create Wall") { SheetSay("There is nothing here that needs a wall, so no Power was spent."); return; }
                    // Only an edge of value 3 on the side the party faces can be removed; any
                    // other edge, or no map, leaves Power untouched.
                    if (map == null || Edge(gx, gy, dir) != 3) { SheetSay("There is no soft stone ahead to remove, so no Power was spent."); return; }
                    OpenEdge(gx, gy, dir);
                    h.power -= cost;
                    SheetSay("The stone ahead crumbles away.");
                    Sfx.Play("buff", 0.7f, 1f);
                    // OpenEdge changes only the cell data, so the sheet is closed and the map is
                    // reloaded at the same cell to rebuild the level from that data. dir is saved
                    // across LoadMap and restored afterwards, and yaw and targetYaw are both set
                    // to match it so the view does not turn.
                    sheetOpen = false;
                    int keepDir = dir;
                    LoadMap(mapIndex, gx, gy);   // rebuild the level with the wall gone
                    dir = keepDir;
                    targetYaw = yaw = dir * 90f;
                    return;
                }
                case "traps":
                {
                    // Without a map the spell ends silently and spends nothing.
                    if (map == null) return;
                    if (sp.name == "Disarm Trap")
                    {
                        // Power is spent only when DisarmTrapHere returns true.
                        if (!DisarmTrapHere()) { SheetSay("There is no trap underfoot or just ahead, so no Power was spent."); return; }
                        h.power -= cost;
                        Sfx.Play("buff", 0.7f, 1f);
                        SheetSay(h.name + " springs the trap safely: it will never harm the party.");
                        return;
                    }
                    // Sensing is charged whenever the map has any traps at all, even when
                    // SenseTraps(6) then reports no new ones.
                    if (trapCells.Count == 0) { SheetSay("You sense no traps on this map, so no Power was spent."); return; }
                    h.power -= cost;
                    Sfx.Play("buff", 0.7f, 1f);
                    int sensed = SenseTraps(6);
                    SheetSay(sensed > 0 ? "You sense " + sensed + " trap" + (sensed > 1 ? "s" : "") + " nearby: they are ringed in red." : "No new traps within reach.");
                    return;
                }
                case "glamour":
                {
                    // RevealSecrets runs before the guard; a negative result or secretDoors being
                    // false means no charge, while a result of 0 still costs Power and reports
                    // that nothing hidden is near.
                    int found = RevealSecrets(4);
                    if (!secretDoors || found < 0) { SheetSay("There are no illusions to dispel here, so no Power was spent."); return; }
                    h.power -= cost;
                    Sfx.Play("buff", 0.7f, 1f);
                    SheetSay(found > 0 ? "The glamour lifts: " + found + " hidden door" + (found > 1 ? "s" : "") + " now show on your map." : "The glamour lifts, and there is nothing hidden near.");
                    // Redraws the minimap so that newly found doors show on it.
                    RebuildMinimap();
                    return;
                }
                case "charge":
                    // When RechargeOne returns true, this method adds no message and deducts
                    // nothing itself.
                    if (RechargeOne(h, cost)) return;
                    SheetSay("None of your items are run down, so no Power was spent.");
                    return;
                default:
                    SheetSay(sp.name + " has nothing to act on in this version, so no Power was spent.");
                    return;
            }
        }

        // Clanhall (map 86): stone dwarves stand in the corners of the listed
        // cells, and stir once flag 14 is set.
        void ClanhallBuild()
        {
            // The list and the awake marker are cleared first, so on any map other than 86 the
            // list stays empty and ClanhallTick returns at once.
            clanDwarves.Clear();
            clanBuiltAwake = false;
            if (map == null || map.id != 86 || dungeon == null || vm == null) return;
            // The awake state is taken at build time; ClanhallTick compares it with clanBuiltAwake
            // to wake statues that were built asleep once flag 14 turns on later.
            bool awake = Fl(14);
            clanBuiltAwake = awake;
            int n = 0;
            foreach (int[] spot in ClanSpots)
            {
                // Spots outside the map, and cells with no open sides, are skipped.
                if (spot[0] >= map.width || spot[1] >= map.height || OpenCount(spot[0], spot[1]) == 0) continue;
                Vector3 centre = DungeonBuilder.CellCenter(spot[0], spot[1]);
                float ox = 0f, oz = 0f;
                bool corner = false;
                // Tries the four corners, starting from the one given in spot[2]: bit 0 of q picks
                // east over west and bit 1 picks south over north, and a corner qualifies only
                // when both of its walls read 0. Example: spot[2] = 1 tries q = 1, the north-east
                // corner, first, then q = 2, the south-west corner.
                for (int k = 0; k < 4 && !corner; k++)
                {
                    int q = (spot[2] + k) & 3;
                    bool east = (q & 1) != 0, south = (q & 2) != 0;
                    if (Edge(spot[0], spot[1], east ? 1 : 3) == 0 && Edge(spot[0], spot[1], south ? 2 : 0) == 0)
                    {
                        ox = east ? 0.62f : -0.62f;
                        oz = south ? -0.62f : 0.62f;
                        corner = true;
                    }
                }
                // With no corner whose two walls are open, this spot gets no dwarf and n does not
                // advance.
                if (!corner) continue;

                Transform holder = new GameObject("Clan dwarf").transform;
                holder.SetParent(dungeon.transform, false);
                holder.position = centre + new Vector3(ox, 0f, oz);
                // The dwarf faces back toward the cell centre, turned by -25, 0 or +25 degrees as
                // n cycles through its remainders by 3.
                float facing = Mathf.Atan2(-ox, -oz) * Mathf.Rad2Deg + (n % 3 - 1) * 25f;
                string tint = n % 3 == 0 ? "tan" : n % 3 == 1 ? "brown" : "red";
                // The first five dwarves take their models from the first list and later ones from
                // the second, with n % 5 choosing the entry, so from the sixth dwarf onward the
                // second list repeats.
                string[] kinds = n < 5
                    ? new[] { "DWF_Heavy_Infantry_A", "DWF_Spearman_A", "DWF_Heavy_Infantry_B", "DWF_Light_Infantry_A", "DWF_Priest_A" }
                    : new[] { "DWF_Worker_A", "DWF_Worker_B", "DWF_Light_Infantry_B", "DWF_Archer_A", "DWF_Worker_A" };
                string model = kinds[n % 5] + "_" + tint;
                // The chosen model comes first, followed by two alternatives in the same tint.
                string[] models = { model, "DWF_Heavy_Infantry_A_" + tint, "BRB_Heavy_Infantry_A_" + tint };
                // The unit scale is used only when the chosen dwarf model is found in FoeModels;
                // otherwise the statue is built wider and shorter. The last argument is true while
                // flag 14 is unset.
                bool dwarfModel = model.StartsWith("DWF_") && FoeModels.Get() != null && FoeModels.Get().Find(model) != null;
                StoneStatue statue = StoneStatue.Make(holder, Vector3.zero, facing, models,
                    dwarfModel ? Vector3.one : new Vector3(1.25f, 0.84f, 1.25f), !awake);
                // When no statue can be made, its empty holder is destroyed and no n value is used
                // up.
                if (statue == null) { Destroy(holder.gameObject); continue; }
                ClanRoam roam = statue.gameObject.AddComponent<ClanRoam>();
                roam.Init(map, spot[0], spot[1], statue.Model, new Vector3(ox, 0f, oz), 2666 + n);
                // Roaming is enabled here only if the hall was already awake when it was built.
                roam.enabled = awake;
                statue.roam = roam;
                clanDwarves.Add(statue);
                n++;
            }
        }

        void LanskDragonTick()
        {
            if (vm == null || map == null) return;
            // Until the quest stage is set, the condition is checked only on every 20th frame;
            // after that the dragon object is removed whenever the party is on map 108 and the
            // object still exists.
            if (QuestStage("lanskhealed") == 0)
            {
                if (Time.frameCount % 20 != 0) return;
                // Either condition sets the stage to 1, which nothing here undoes, so later calls
                // skip straight to the removal.
                if ((map.id == 108 && Fl185(1)) || (PartyHolds("Dragon Gem") && !Fl(137))) questStage["lanskhealed"] = 1;
                else return;
            }
            if (map.id == 108 && Scenery.LanskDragonObj != null)
            {
                Destroy(Scenery.LanskDragonObj);
                Scenery.LanskDragonObj = null;
            }
        }

        void ClanhallTick()
        {
            // Runs once for each wake: clanBuiltAwake becomes true before anything else happens,
            // so later ticks return at the first test.
            if (clanDwarves.Count == 0 || clanBuiltAwake || map == null || map.id != 86 || vm == null || !Fl(14)) return;
            clanBuiltAwake = true;
            AudioClip crack = Resources.Load<AudioClip>("DragonWars/finale/DESTRUCTION_Rocks_01_mono");
            // The sound plays at the camera, not at the dwarves, with its volume scaled by the
            // same settings as other sounds and clamped to 1.
            if (crack != null && cam != null && !Sfx.Muted)
                AudioSource.PlayClipAtPoint(crack, cam.transform.position, Mathf.Clamp01(0.8f * Sfx.Volume * Sfx.Master));
            for (int i = 0; i < clanDwarves.Count; i++)
                if (clanDwarves[i] != null) clanDwarves[i].Awaken(i * 0.25f);
            Say("The stone cracks. The dwarves of the clan stir and wake.");
        }

        // Story beats: a letterboxed card with a title and typed-out text.
        bool beatOpen { get { return beatOpenFlag; } }

        // A beat cut off by leaving Explore goes back to unseen, so it shows again.
        void BeatsGuard()
        {
            // Nothing happens while a beat is open in Explore; the first call after the state
            // changes closes the card.
            if (!beatOpenFlag || state == State.Explore) return;
            beatOpenFlag = false;
            // A replayed beat keeps its seen mark.
            if (!beatReplay && beat != null) beatsSeen.Remove(beat.id);
        }

        // In a self-test tour, beats only show when the tour asks for them.
        bool BeatsHeldBackForTour()
        {
            // Outside a -selftest run, beats are never held back.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") < 0) return false;
            // The tour file is read once and cached, and a missing or unreadable file caches an
            // empty string, which holds nothing back.
            if (beatsTourWord == null)
            {
                try { beatsTourWord = System.IO.File.Exists(TourFlag) ? System.IO.File.ReadAllText(TourFlag) : ""; }
                catch (Exception) { beatsTourWord = ""; }
            }
            // Beats are held back only when the word is non-empty and contains none of the listed
            // tour names; any one of them lets beats show.
            return beatsTourWord.Length > 0
                && !beatsTourWord.Contains("story") && !beatsTourWord.Contains("beatshow")
                && !beatsTourWord.Contains("epicreview") && !beatsTourWord.Contains("nergalcourt")
                && !beatsTourWord.Contains("queenlair") && !beatsTourWord.Contains("dragonsheet")
                && !beatsTourWord.Contains("gemcall") && !beatsTourWord.Contains("film");
        }

        void BeatsTick()
        {
            // A log line only: while the final map's flag (106, 153) is set and the irkallafree
            // beat is still unseen, every gating condition is logged at most once every 3 seconds,
            // showing what keeps that beat from opening.
            if (map != null && map.id == FinalMapId && vm != null && vm.GetFlag(106, 153)
                && !beatsSeen.Contains("irkallafree") && Time.unscaledTime - irkDiagT > 3f)
            {
                irkDiagT = Time.unscaledTime;
                Debug.Log("[Story] irkallafree due: state " + state + " beatOpen " + beatOpenFlag + " moving " + Moving()
                    + " tourHide " + tourHideHud + " filmOn " + filmOn + " arena " + arenaOn + " pit " + pitOn
                    + " script " + ScriptRunning + " finishing " + scriptFinishing + " questDlg " + (questDlg != null));
            }
            // A beat opens only in Explore, with no card already open, a map loaded, the HUD not
            // hidden for a tour, the party standing still and no tour holding it back.
            if (beatOpenFlag || state != State.Explore || map == null || tourHideHud || Moving() || BeatsHeldBackForTour()) return;
            // Beats is scanned in order and at most one beat opens per call, so the first one that
            // is due wins and the rest wait for later frames.
            foreach (Beat b in Beats)
            {
                if (beatsSeen.Contains(b.id) || !b.when(this)) continue;
                // A beat played as a film is marked seen, and no card is shown for it.
                if (FilmForBeat(b)) { beatsSeen.Add(b.id); return; }
                beatsSeen.Add(b.id);
                beat = b;
                // beatStart drives the fade, the letterbox slide and the typing in DrawBeat and
                // BeatShown.
                beatStart = Time.unscaledTime;
                beatOpenFlag = true;
                beatReplay = false;
                Say(b.title + ".");
                Debug.Log("[Story] beat " + b.id + " opened");
                Sfx.Play(b.sting, 0.8f, b.milestone ? 1f : 0.55f);
                return;
            }
        }

        // First key finishes the typing, the next one closes the card.
        void BeatInput()
        {
            // Keys and clicks within the first 1.5 seconds of the card are ignored.
            if (Time.unscaledTime - beatStart < 1.5f || (!Input.anyKeyDown && !Input.GetMouseButtonDown(0))) return;
            // Moving beatStart 1000 seconds back makes BeatShown clamp to the full length, so the
            // first press completes the text and the next press closes the card.
            if (BeatShown() < beat.text.Length) { beatStart = Time.unscaledTime - 1000f; return; }
            beatOpenFlag = false;
        }

        int BeatShown()
        {
            if (beat == null) return 0;
            // Typing starts 0.8 seconds after the card opens and runs at 55 characters a second.
            // Example: 2 seconds in, (2 - 0.8) * 55 = 66 characters. Before 0.8 seconds the result
            // is negative, which DrawBeat clamps to 0.
            return Mathf.Min(beat.text.Length, (int)((Time.unscaledTime - beatStart - 0.8f) * 55f));
        }

        void DrawBeat()
        {
            // Music is lowered to 0.3 while a card shows and set back to 1 otherwise, which is why
            // this line comes before the early return.
            Music.Duck = beatOpenFlag && beat != null && state == State.Explore ? 0.3f : 1f;
            if (!beatOpenFlag || beat == null || state != State.Explore) return;
            // The styles are built on the first draw, copied from the shared title and body
            // styles.
            if (beatTitle == null)
            {
                beatTitle = new GUIStyle(title) { fontSize = 34 };
                beatText = new GUIStyle(body) { fontSize = 19, wordWrap = true, alignment = TextAnchor.UpperCenter };
                beatText.normal.textColor = new Color(0.93f, 0.9f, 0.82f);
            }
            // The dimming, the gold edges and the card all fade in over 0.7 seconds, and the rects
            // are laid out on a 1280 by 720 area.
            float fade = Mathf.Clamp01((Time.unscaledTime - beatStart) / 0.7f);
            GUI.color = new Color(0f, 0f, 0f, 0.12f * fade);
            GUI.DrawTexture(new Rect(0f, 0f, 1280f, 720f), white);

            // Letterbox bars slide in, edged in gold.
            float bar = 92f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - beatStart) / 0.9f));
            GUI.color = Color.black;
            // The black bars are fully opaque, use their own eased 0.9-second slide, and extend
            // well past the 1280-wide area on both sides; each reaches bar units into the screen.
            GUI.DrawTexture(new Rect(-2000f, -10f, 5300f, bar + 10f), white);
            GUI.DrawTexture(new Rect(-2000f, 720f - bar, 5300f, bar + 10f), white);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, 0.8f * fade);
            GUI.DrawTexture(new Rect(0f, bar, 1280f, 1.5f), white);
            GUI.DrawTexture(new Rect(0f, 720f - bar - 1.5f, 1280f, 1.5f), white);

            // The card.
            GUI.color = new Color(0.07f, 0.05f, 0.04f, 0.86f * fade);
            GUI.DrawTexture(new Rect(0f, 372f, 1280f, 256f), white);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, fade);
            GUI.DrawTexture(new Rect(0f, 372f, 1280f, 2f), white);
            GUI.DrawTexture(new Rect(0f, 626f, 1280f, 2f), white);
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.Label(new Rect(140f, 380f, 1000f, 50f), beat.title, beatTitle);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, fade);
            GUI.DrawTexture(new Rect(540f, 436f, 200f, 2f), white);
            GUI.color = new Color(1f, 1f, 1f, fade);
            // The clamp at 0 covers the first 0.8 seconds, when BeatShown is negative and
            // Substring would reject the length.
            GUI.Label(new Rect(210f, 446f, 860f, 150f), beat.text.Substring(0, BeatShown() < 0 ? 0 : BeatShown()), beatText);
            // Once all the text is shown, the prompt blinks: it is visible for 0.9 of every 1.4
            // seconds.
            if (BeatShown() >= beat.text.Length && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.9f)
            {
                GUI.color = new Color(0.7f, 0.7f, 0.72f, fade);
                GUI.Label(new Rect(140f, 598f, 1000f, 26f), "press any key", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
            }
            GUI.color = Color.white;
        }

        // Marks beats as seen for places an older save already explored.
        void MigrateBeats()
        {
            foreach (Beat b in Beats)
            {
                // A beat tied to a map counts as seen once that map has been explored, 'shadow'
                // needs at least six explored maps and 'ban' needs a visited town; any other beat
                // with map 0 stays unseen.
                bool seen = b.map != 0 ? exploredByMap.ContainsKey(b.map)
                    : b.id == "shadow" ? exploredByMap.Count >= 6
                    : b.id == "ban" && TownVisited();
                if (seen) beatsSeen.Add(b.id);
            }
        }

        bool TownVisited()
        {
            foreach (int id in exploredByMap.Keys)
                if (id != 70 && id != 71 && DungeonBuilder.LookFor(id) == DungeonBuilder.Look.Town) return true;
            return false;
        }

        List<Beat> BeatsLearned()
        {
            List<Beat> learned = new List<Beat>();
            // The result keeps the order of Beats, not the order in which the beats were seen.
            foreach (Beat b in Beats) if (beatsSeen.Contains(b.id)) learned.Add(b);
            return learned;
        }

        void ReplayBeat(Beat b)
        {
            // Opens the card the way BeatsTick does, without the message or sound, and sets
            // beatReplay so that BeatsGuard leaves the seen mark alone; it also closes the
            // journal.
            beat = b;
            beatStart = Time.unscaledTime;
            beatOpenFlag = true;
            beatReplay = true;
            journalOpen = false;
        }

        // The sword raised at the shrine (map 74, 13,4) starts the ritual.
        bool ShrineSwordUse(int heroIndex, int slot)
        {
            // A set ritualDone absorbs one call: it is cleared and the use is declined.
            if (ritualDone) { ritualDone = false; return false; }
            // Accepted only at the shrine cell of map 74 with no ritual running, and only for a
            // hero index and item slot within range.
            if (ritualBusy || map == null || map.id != 74 || gx != ShrineX || gy != ShrineY
                || heroIndex < 0 || heroIndex >= party.Length || slot < 0 || slot >= party[heroIndex].items.Count) return false;
            string name = party[heroIndex].items[slot].name;
            // Matches on the start of the name, so names beginning with either prefix qualify, and
            // a null name is declined.
            if (name == null || (!name.StartsWith("Freedom") && !name.StartsWith("Sword of Fr"))) return false;
            sheetOpen = false;
            // The film version takes the place of the plain ritual when films are allowed; either
            // coroutine runs on this component.
            StartCoroutine(FilmsAllowed() ? FilmNisirRitual(heroIndex, slot) : SwordRitual(heroIndex, slot));
            return true;
        }

        static AudioSource RitualSound(string clip, float vol, float pitch)
        {
            AudioClip sound = Resources.Load<AudioClip>("DragonWars/finale/" + clip);
            // Returns null when the clip is missing or sound is muted, so callers must check the
            // result before using the source.
            if (sound == null || Sfx.Muted) return null;
            GameObject go = new GameObject("Ritual " + clip);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = sound;
            src.volume = Mathf.Clamp01(vol * Sfx.Volume * Sfx.Master);
            src.pitch = pitch;
            // A spatialBlend of 0 plays the clip flat, without regard to where the object sits.
            src.spatialBlend = 0f;
            src.Play();
            // The object is destroyed after the clip's length divided by the pitch, plus half a
            // second, with the pitch clamped to at least 0.2. Example: a 4-second clip at pitch 2
            // lasts 2.5 seconds.
            Destroy(go, sound.length / Mathf.Max(0.2f, pitch) + 0.5f);
            return src;
        }

        // Jagged line from top to bottom, widest in the middle, exact at the end.
        List<Vector3> BoltPath(Vector3 top, Vector3 bot, float jag)
        {
            List<Vector3> path = new List<Vector3>();
            int count = 18;
            for (int i = 0; i < count; i++)
            {
                // Needs a count of at least 2, or this divides by zero.
                float t = i / (count - 1f);
                Vector3 p = Vector3.Lerp(top, bot, t);
                // sin(t * pi) is also 0 at t = 0, so the first point lands exactly on top; the
                // vertical jitter is cut to 0.3 of the horizontal.
                float j = Mathf.Sin(t * Mathf.PI) * jag * (i == count - 1 ? 0f : 1f);
                path.Add(p + new Vector3(UnityEngine.Random.Range(-j, j), UnityEngine.Random.Range(-j, j) * 0.3f, UnityEngine.Random.Range(-j, j)));
            }
            return path;
        }

        IEnumerator FlashBolt(Vector3 top, Vector3 bot, float width, float jag, float life, float peak, bool forks)
        {
            Color boltColor = new Color(0.82f, 0.9f, 1f, 1f);
            List<Vector3> path = BoltPath(top, bot, jag);
            List<GameObject> objs = new List<GameObject>();
            // A thin core and a faint halo 4.5 times wider are drawn along the same path.
            objs.Add(PitBoltLine(path, width, boltColor, 3210).gameObject);
            objs.Add(PitBoltLine(path, width * 4.5f, new Color(boltColor.r, boltColor.g, boltColor.b, 0.22f), 3200).gameObject);
            if (forks)
            {
                for (int k = 0; k < 4; k++)
                {
                    // Integer Random.Range leaves out the upper bound, so with 18 points the forks
                    // branch from indices 3 through 12, away from both ends.
                    int at = UnityEngine.Random.Range(3, path.Count - 5);
                    List<Vector3> fork = new List<Vector3>();
                    Vector3 p = path[at];
                    // Each fork heads downward, since y is between -0.3 and -1 before the vector
                    // is normalised.
                    Vector3 heading = new Vector3(UnityEngine.Random.Range(-1f, 1f), -UnityEngine.Random.Range(0.3f, 1f), UnityEngine.Random.Range(-1f, 1f)).normalized;
                    for (int i = 0; i < 6; i++)
                    {
                        fork.Add(p);
                        // Each fork has six points, each step moving 1.5 to 4 units along the
                        // heading plus a random sideways shift.
                        p += heading * UnityEngine.Random.Range(1.5f, 4f) + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                    }
                    objs.Add(PitBoltLine(fork, width * 0.45f, boltColor, 3210).gameObject);
                }
            }
            Light fl = new GameObject("Bolt light").AddComponent<Light>();
            fl.transform.position = bot + Vector3.up * 2f;
            fl.type = LightType.Point;
            fl.range = 40f;
            fl.color = boltColor;
            objs.Add(fl.gameObject);
            // Uses unscaled time, so the bolt runs its full course even when the time scale is
            // slowed or stopped.
            for (float t = 0f; t < life; t += Time.unscaledDeltaTime)
            {
                // Intensity fades linearly from peak to 0 over life and flickers: for 30 percent
                // of each 1/30-second cycle it drops to 0.35 of that value.
                fl.intensity = peak * (1f - t / life) * (Mathf.Repeat(t * 30f, 1f) > 0.3f ? 1f : 0.35f);
                yield return null;
            }
            // Every piece, the light included, is destroyed together at the end, and null checks
            // skip any that are already gone.
            foreach (GameObject o in objs) if (o != null) Destroy(o);
        }

        IEnumerator ShockRing(Vector3 centre, float maxR, float dur)
        {
            GameObject go = new GameObject("Shock ring");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = 48;
            lr.numCapVertices = 2;
            lr.material = PitSprite(Texture2D.whiteTexture, new Color(1f, 0.97f, 0.85f, 0.9f), 3220);
            float t = 0f;
            while (t < dur)
            {
                float k = t / dur;
                // The radius eases out as 1 - (1 - k)^2, so at k = 0.5 the ring has covered 75
                // percent of the way from 0.4 to maxR.
                float r = Mathf.Lerp(0.4f, maxR, 1f - (1f - k) * (1f - k));
                // The ring thins and its alpha fades linearly as it grows.
                lr.widthMultiplier = Mathf.Lerp(0.5f, 0.05f, k);
                lr.material.color = new Color(1f, 0.97f, 0.85f, 0.9f * (1f - k));
                for (int i = 0; i < 48; i++)
                {
                    float a = i / 48f * Mathf.PI * 2f;
                    lr.SetPosition(i, centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                }
                // The yield comes before t advances, so the first frame draws the ring at radius
                // 0.4.
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            Destroy(go);
        }

        static GameObject MakeRitualSword(Transform parent)
        {
            Transform root = new GameObject("Raised sword").transform;
            // Local helper that builds one primitive, with its collider removed, under root.
            Transform Part(PrimitiveType t, Vector3 pos, Vector3 sc, Material m, string n)
            {
                GameObject piece = GameObject.CreatePrimitive(t);
                Destroy(piece.GetComponent<Collider>());
                piece.name = n;
                piece.transform.SetParent(root, false);
                piece.transform.localPosition = pos;
                piece.transform.localScale = sc;
                piece.GetComponent<Renderer>().sharedMaterial = m;
                return piece.transform;
            }
            root.SetParent(parent, false);
            // The steel uses LitUnique and is the only material whose emission is turned on and
            // tinted here.
            Material steel = Scenery.LitUnique(new Color(0.82f, 0.86f, 0.95f), 0.9f);
            steel.EnableKeyword("_EMISSION");
            steel.SetColor("_EmissionColor", new Color(0.4f, 0.55f, 1f) * 0.8f);
            Material gold = Scenery.Lit(new Color(0.85f, 0.65f, 0.2f), 0.7f);
            Material leather = Scenery.Lit(new Color(0.25f, 0.15f, 0.1f), 0.1f);
            // The crossguard sits at the origin, with the blade and tip rising above it and the
            // grip and pommel hanging below, so the root marks the hilt.
            Part(PrimitiveType.Cube, new Vector3(0f, 0.62f, 0f), new Vector3(0.09f, 1.25f, 0.018f), steel, "Blade");
            Part(PrimitiveType.Cube, new Vector3(0f, 1.28f, 0f), new Vector3(0.05f, 0.1f, 0.018f), steel, "Tip");
            Part(PrimitiveType.Cube, new Vector3(0f, 0f, 0f), new Vector3(0.5f, 0.06f, 0.07f), gold, "Crossguard");
            Part(PrimitiveType.Cylinder, new Vector3(0f, -0.2f, 0f), new Vector3(0.06f, 0.18f, 0.06f), leather, "Grip");
            Part(PrimitiveType.Sphere, new Vector3(0f, -0.42f, 0f), new Vector3(0.1f, 0.1f, 0.1f), gold, "Pommel");
            // A weak blue point light parented to the sword, placed slightly in front of the
            // middle of the blade.
            Light glow = new GameObject("Sword light").AddComponent<Light>();
            glow.transform.SetParent(root, false);
            glow.transform.localPosition = new Vector3(0f, 0.7f, 0.2f);
            glow.type = LightType.Point;
            glow.range = 7f;
            glow.intensity = 0.6f;
            glow.color = new Color(0.6f, 0.75f, 1f);
            return root.gameObject;
        }
    }
}
