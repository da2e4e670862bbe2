/*
 * Spells builds every spell once, as static fields made mostly by the builders at the bottom, and
 * gathers them into All. ByName and ForScroll both walk All from the front, so a spell left out of
 * All can be found by neither. Static initialisers run in the order they are written, so All must
 * stay below every spell field, or it would be filled with nulls. The order of All follows the
 * item data's ids, not the order of declaration: Heal and Group Heal sit among High Magic there,
 * and Zak's Speed and Kill Ray come last.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DragonWars
{
    /// <summary>
    /// The spell book: every spell the item data's spell ids (Game.SpellIdNames) and the map
    /// triggers (Game.spellActionIds) name, by school. The teachers' scrolls fix some schools:
    /// Marrow gives Low Magic's Mage Light and Lesser Heal, Mystalvision the Sun's Heal and Sun
    /// Stroke, Utnapishtim High Magic's Ice Chill and Elvar's Fire, Enkidu the Druids' Beast Call
    /// and Greater Healing.
    /// </summary>
    public static class Spells
    {
        // ---- Low Magic ----
        public static readonly SpellDef MageFire = OneFoe("Mage Fire", Skill.LowMagic, 1, 4, "a bolt of fire at one foe, 1-4 damage a point");
        /// <summary>
        /// DisarmOne makes NeedsFoe true, so the cast waits for a foe to be picked; it costs a
        /// fixed 3 Power and has no roll.
        /// </summary>
        static readonly SpellDef Disarm = new SpellDef { name = "Disarm", school = Skill.LowMagic, kind = SpellKind.DisarmOne, power = 3, note = "knocks the weapon out of one foe's hands" };
        /// <summary>
        /// Charm has no lo..hi roll; its whole effect is turns.
        /// </summary>
        static readonly SpellDef Charm = new SpellDef { name = "Charm", school = Skill.LowMagic, kind = SpellKind.StunOne, power = 3, turns = 2, note = "holds one foe spellbound for 2 turns" };
        /// <summary>
        /// Luck sets no stat, so stat keeps the enum's first value, Av; for AvAll only bonus
        /// carries the effect.
        /// </summary>
        static readonly SpellDef Luck = new SpellDef { name = "Luck", school = Skill.LowMagic, kind = SpellKind.AvAll, power = 2, bonus = 1, note = "+1 AV for the whole party in this fight" };
        /// <summary>
        /// Mend makes the spell variable: investing 3 Power rolls 2-4 three times, so it heals 6 to
        /// 12.
        /// </summary>
        public static readonly SpellDef LesserHeal = Mend("Lesser Heal", null, Skill.LowMagic, SpellKind.HealOne, 2, 4, "mends one hero, 2-4 health a point");
        /// <summary>
        /// A Field spell has InCombat false, so it is cast from the sheet, and its special is what
        /// Game.CastField receives.
        /// </summary>
        static readonly SpellDef MageLight = FieldSpell("Mage Light", null, Skill.LowMagic, 1, "light", "a soft light that follows the party for a while");
        /// <summary>
        /// Fire Light and Sun Light share the special "light2" at different costs, 3 and 2 Power.
        /// </summary>
        static readonly SpellDef FireLight = FieldSpell("Fire Light", null, Skill.LowMagic, 3, "light2", "a brilliant light that lasts a long while");

        // ---- High Magic ----
        public static readonly SpellDef ElvarsFire = AllFoes("Elvar's Fire", null, Skill.HighMagic, 1, 5, "fire over every foe, 1-5 damage a point");
        /// <summary>
        /// "Poog's Vortex" and "Poogs Vortex" both squash to "poogsvortex", so ForScroll matches
        /// either spelling on the first pass.
        /// </summary>
        static readonly SpellDef PoogsVortex = AllFoes("Poog's Vortex", "Poogs Vortex", Skill.HighMagic, 2, 6, "a whirling vortex that tears at every foe, 2-6 a point");
        /// <summary>
        /// OneFoe takes no short name, so only the full name or a word-by-word abbreviation of it
        /// can find this spell.
        /// </summary>
        public static readonly SpellDef IceChill = OneFoe("Ice Chill", Skill.HighMagic, 2, 6, "freezing cold at one foe, 2-6 damage a point");
        static readonly SpellDef BigChill = AllFoes("Big Chill", null, Skill.HighMagic, 2, 7, "a killing frost over every foe, 2-7 a point");
        /// <summary>
        /// Dazzle is a fixed 4 Power cast that holds every foe for 1 turn.
        /// </summary>
        static readonly SpellDef Dazzle = new SpellDef { name = "Dazzle", school = Skill.HighMagic, kind = SpellKind.StunAll, power = 4, turns = 1, note = "dazzles every foe, each may lose a turn" };
        /// <summary>
        /// Buff sets the stat and bonus but no roll, and leaves variable false, so this costs a
        /// flat 3 Power.
        /// </summary>
        static readonly SpellDef MysticMight = Buff("Mystic Might", Skill.HighMagic, SpellKind.StatOne, 3, Stat.Str, 4, "+4 Strength for one ally in this fight");
        static readonly SpellDef RevealGlamour = FieldSpell("Reveal Glamour", "Rev. Glamour", Skill.HighMagic, 2, "glamour", "lifts illusions and shows the hidden doors nearby");
        static readonly SpellDef SalasSwift = Buff("Sala's Swift", Skill.HighMagic, SpellKind.StatOne, 3, Stat.Dex, 4, "+4 Dexterity for one ally in this fight");
        static readonly SpellDef VornsGuard = Buff("Vorn's Guard", Skill.HighMagic, SpellKind.DvOne, 3, Stat.Dv, 3, "+3 DV for one ally in this fight");
        /// <summary>
        /// For WeakenAll the bonus is taken away: each foe loses 2 AV and 2 DV.
        /// </summary>
        static readonly SpellDef Cowardice = new SpellDef { name = "Cowardice", school = Skill.HighMagic, kind = SpellKind.WeakenAll, power = 4, bonus = 2, note = "-2 AV and DV for every foe" };
        static readonly SpellDef CloakArcane = FieldSpell("Cloak Arcane", null, Skill.HighMagic, 3, "cloak", "blurs the party's outlines, +2 AC in the fights ahead for a while");
        static readonly SpellDef SenseTraps = FieldSpell("Sense Traps", null, Skill.HighMagic, 2, "traps", "rings the traps nearby in red");
        /// <summary>
        /// Summon spells cost a fixed Power and carry no roll, bonus or special.
        /// </summary>
        static readonly SpellDef AirSummon = Summon("Air Summon", null, Skill.HighMagic, 6, "calls an air elemental to fight beside the party");
        static readonly SpellDef EarthSummon = Summon("Earth Summon", null, Skill.HighMagic, 8, "calls an earth elemental to fight beside the party");
        static readonly SpellDef WaterSummon = Summon("Water Summon", null, Skill.HighMagic, 7, "calls a water elemental to fight beside the party");
        static readonly SpellDef FireSummon = Summon("Fire Summon", null, Skill.HighMagic, 9, "calls a fire elemental to fight beside the party");
        static readonly SpellDef DeathCurse = OneFoe("Death Curse", Skill.HighMagic, 3, 8, "a curse that withers one foe, 3-8 damage a point");
        static readonly SpellDef FireBlast = AllFoes("Fire Blast", null, Skill.HighMagic, 2, 5, "a blast of flame over every foe, 2-5 a point");
        /// <summary>
        /// Declared here, but second to last in All, so its id comes near the end.
        /// </summary>
        static readonly SpellDef ZaksSpeed = Buff("Zak's Speed", Skill.HighMagic, SpellKind.StatAll, 5, Stat.Dex, 3, "+3 Dexterity for the whole party in this fight");
        static readonly SpellDef KillRay = OneFoe("Kill Ray", Skill.HighMagic, 5, 12, "a ray that burns through one foe, 5-12 damage a point");

        // ---- Druid Magic ----
        static readonly SpellDef InsectPlague = AllFoes("Insect Plague", "Insect Plag.", Skill.DruidMagic, 1, 4, "a cloud of stinging insects over every foe, 1-4 a point");
        /// <summary>
        /// "Whirl Wind" squashes to "whirlwind", the same as the full name.
        /// </summary>
        static readonly SpellDef Whirlwind = AllFoes("Whirlwind", "Whirl Wind", Skill.DruidMagic, 1, 5, "a whirlwind that batters every foe, 1-5 a point");
        static readonly SpellDef Scare = new SpellDef { name = "Scare", school = Skill.DruidMagic, kind = SpellKind.StunAll, power = 5, turns = 2, note = "frightens every foe, each may freeze for 2 turns" };
        static readonly SpellDef Brambles = new SpellDef { name = "Brambles", school = Skill.DruidMagic, kind = SpellKind.StunOne, power = 3, turns = 3, note = "thorns bind one foe for 3 turns" };
        /// <summary>
        /// "Greater Heal" squashes to "greaterheal", not "greaterhealing", so this short name is
        /// what lets the first pass of ForScroll find it.
        /// </summary>
        public static readonly SpellDef GreaterHealing = Mend("Greater Healing", "Greater Heal", Skill.DruidMagic, SpellKind.HealOne, 4, 8, "mends one hero, 4-8 health a point");
        static readonly SpellDef CureAll = Mend("Cure All", null, Skill.DruidMagic, SpellKind.HealAll, 3, 6, "mends the whole party, 3-6 health a point each");
        /// <summary>
        /// Create Wall and Soften Stone share the special "stone" and differ in cost, 3 and 4
        /// Power.
        /// </summary>
        static readonly SpellDef CreateWall = FieldSpell("Create Wall", null, Skill.DruidMagic, 3, "stone", "raises a wall of stone where one is needed");
        static readonly SpellDef SoftenStone = FieldSpell("Soften Stone", null, Skill.DruidMagic, 4, "stone", "turns the soft stone ahead to dust");
        static readonly SpellDef InvokeSpirit = Summon("Invoke Spirit", "InvokeSpirit", Skill.DruidMagic, 6, "calls a friendly spirit to fight beside the party");
        static readonly SpellDef BeastCall = Summon("Beast Call", null, Skill.DruidMagic, 5, "calls a wild beast to fight beside the party");
        static readonly SpellDef WoodSpirit = Summon("Wood Spirit", null, Skill.DruidMagic, 7, "calls a wood spirit to fight beside the party");

        // ---- Sun Magic ----
        static readonly SpellDef Heal = Mend("Heal", "Healing", Skill.SunMagic, SpellKind.HealOne, 3, 6, "mends one hero, 3-6 health a point");
        /// <summary>
        /// HealAll, so every living hero rolls 2-4 per point invested.
        /// </summary>
        static readonly SpellDef GroupHeal = Mend("Group Heal", null, Skill.SunMagic, SpellKind.HealAll, 2, 4, "mends the whole party, 2-4 health a point each");
        static readonly SpellDef SunStroke = OneFoe("Sun Stroke", Skill.SunMagic, 2, 7, "the sun's heat on one foe, 2-7 damage a point");
        /// <summary>
        /// Built by hand to set undeadOnly; it is variable, so its power field stays 0 and Cost
        /// reads "1+ Power".
        /// </summary>
        static readonly SpellDef Exorcism = new SpellDef { name = "Exorcism", school = Skill.SunMagic, kind = SpellKind.FoeAll, variable = true, lo = 4, hi = 10, undeadOnly = true, note = "burns every undead foe, 4-10 damage a point" };
        static readonly SpellDef RageOfMithras = AllFoes("Rage of Mithras", "Rage of Mit.", Skill.SunMagic, 3, 7, "the god's anger over every foe, 3-7 a point");
        static readonly SpellDef FireStorm = AllFoes("Fire Storm", null, Skill.SunMagic, 3, 8, "a storm of fire over every foe, 3-8 a point");
        static readonly SpellDef Inferno = AllFoes("Inferno", null, Skill.SunMagic, 4, 10, "an inferno over every foe, 4-10 a point");
        /// <summary>
        /// Holy Aim is AvOne with no roll, so it gives only the +4 AV.
        /// </summary>
        static readonly SpellDef HolyAim = Buff("Holy Aim", Skill.SunMagic, SpellKind.AvOne, 2, Stat.Av, 4, "+4 AV for one ally in this fight");
        /// <summary>
        /// Not variable, so it costs a flat 4 Power; for AvOne its lo..hi of 2-5 is the health one
        /// cast gives, on top of the +3 AV.
        /// </summary>
        static readonly SpellDef BattlePower = new SpellDef { name = "Battle Power", school = Skill.SunMagic, kind = SpellKind.AvOne, power = 4, bonus = 3, lo = 2, hi = 5, note = "+3 AV and 2-5 health for one ally" };
        static readonly SpellDef FireColumn = OneFoe("Fire Column", Skill.SunMagic, 4, 10, "a column of fire on one foe, 4-10 damage a point");
        /// <summary>
        /// "Mit. Bless" squashes to "mitbless"; it also abbreviates the full name word by word,
        /// since "mit" starts "mithras".
        /// </summary>
        static readonly SpellDef MithrasBless = new SpellDef { name = "Mithras' Bless", shortName = "Mit. Bless", school = Skill.SunMagic, kind = SpellKind.AvAll, power = 4, bonus = 2, note = "+2 AV for the whole party in this fight" };
        /// <summary>
        /// "Armor of Lt." can only match through this short name: "lt" does not start "light", so
        /// the abbreviation pass would fail.
        /// </summary>
        static readonly SpellDef ArmorOfLight = new SpellDef { name = "Armor of Light", shortName = "Armor of Lt.", school = Skill.SunMagic, kind = SpellKind.AcOne, power = 3, bonus = 4, note = "+4 AC for one ally in this fight" };
        public static readonly SpellDef SunLight = FieldSpell("Sun Light", "Sunlight", Skill.SunMagic, 2, "light2", "a brilliant light that lasts a long while");
        static readonly SpellDef MajorHeal = Mend("Major Heal", null, Skill.SunMagic, SpellKind.HealOne, 6, 10, "mends one hero, 6-10 health a point");
        static readonly SpellDef DisarmTrap = FieldSpell("Disarm Trap", null, Skill.SunMagic, 3, "traps", "springs the trap underfoot or just ahead, harmlessly");
        static readonly SpellDef Guidance = FieldSpell("Guidance", null, Skill.SunMagic, 1, "compass", "tells which way the party faces and where it stands");
        static readonly SpellDef Radiance = AllFoes("Radiance", null, Skill.SunMagic, 2, 5, "a blinding light that sears every foe, 2-5 a point");
        /// <summary>
        /// "Sum. Salam." squashes to "sumsalam", and it also abbreviates "Summon Salamander" word
        /// by word.
        /// </summary>
        static readonly SpellDef SummonSalamander = Summon("Summon Salamander", "Sum. Salam.", Skill.SunMagic, 8, "calls a salamander to fight beside the party");
        static readonly SpellDef Charger = FieldSpell("Charger", null, Skill.SunMagic, 5, "charge", "fills the most run-down magic item with charges again");

        /// <summary>Every spell, in the order of the item data's spell ids.</summary>
        public static readonly SpellDef[] All =
        {
            MageFire, Disarm, Charm, Luck, LesserHeal, MageLight, FireLight, ElvarsFire, PoogsVortex,
            IceChill, BigChill, Dazzle, MysticMight, RevealGlamour, SalasSwift, VornsGuard, Cowardice, Heal,
            GroupHeal, CloakArcane, SenseTraps, AirSummon, EarthSummon, WaterSummon, FireSummon, DeathCurse,
            FireBlast, InsectPlague, Whirlwind, Scare, Brambles, GreaterHealing, CureAll, CreateWall, SoftenStone,
            InvokeSpirit, BeastCall, WoodSpirit, SunStroke, Exorcism, RageOfMithras, FireStorm, Inferno,
            HolyAim, BattlePower, FireColumn, MithrasBless, ArmorOfLight, SunLight, MajorHeal, DisarmTrap,
            Guidance, Radiance, SummonSalamander, Charger, ZaksSpeed, KillRay,
        };

        /// <summary>The spell with this full name (as saves store it), or null.</summary>
        public static SpellDef ByName(string name)
        {
            // A null name returns at once, before any comparison.
            if (name == null) return null;
            // Only full names are compared here, ignoring case; short names are for ForScroll.
            foreach (SpellDef sp in All)
                if (string.Equals(sp.name, name, StringComparison.OrdinalIgnoreCase)) return sp;
            return null;
        }

        /// <summary>
        /// The spell a scroll or an item's spell id names, or null. The name may be written as the
        /// item data writes it: abbreviated ("Rev. Glamour", "Insect Plag."), run together
        /// ("InvokeSpirit"), or as "Scroll of ..." / "... Scroll".
        /// </summary>
        public static SpellDef ForScroll(string scroll)
        {
            // Null or empty text names no spell.
            if (string.IsNullOrEmpty(scroll)) return null;
            string s = scroll.Trim();
            // "Scroll of " is 10 characters long and " Scroll" is 7; both are cut when present, so
            // "Scroll of Ice Chill Scroll" becomes "Ice Chill".
            if (s.StartsWith("Scroll of ", StringComparison.OrdinalIgnoreCase)) s = s.Substring(10);
            if (s.EndsWith(" Scroll", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 7);
            string squashed = Squash(s);
            // Text of punctuation alone squashes to nothing and names no spell.
            if (squashed.Length == 0) return null;
            // The whole list is tried on exact squashed names and short names first, so an exact
            // match anywhere beats an abbreviation that an earlier spell would accept.
            foreach (SpellDef sp in All)
                if (Squash(sp.name) == squashed || (sp.shortName != null && Squash(sp.shortName) == squashed)) return sp;
            // An abbreviation: word by word, each written word starts the spell's word.
            foreach (SpellDef sp in All)
                if (Abbreviates(s, sp.name)) return sp;
            // Reached when neither an exact squashed name nor an abbreviation matched.
            return null;
        }

        /// <summary>Letters and digits only, in lower case: "Poog's Vortex" and "Poogs Vortex" meet.</summary>
        static string Squash(string s)
        {
            // Spaces, apostrophes and dots are all dropped, and letters are lowered with the
            // invariant culture, so the result does not depend on the machine's locale.
            var sb = new StringBuilder();
            foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        static bool Abbreviates(string written, string full)
        {
            // Words are split on single spaces only; empty entries from doubled spaces are
            // dropped.
            string[] a = written.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] b = full.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The word counts must agree, so "Insect Plag." abbreviates "Insect Plague" but
            // "Insect" alone matches nothing.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                string w = Squash(a[i]);
                // Each written word is squashed before the prefix test, so "Plag." becomes "plag"
                // and starts "plague"; a word that squashes to nothing fails the whole match.
                if (w.Length == 0 || !Squash(b[i]).StartsWith(w, StringComparison.Ordinal)) return false;
            }
            // Every word pair passed, so the text counts as this spell's abbreviation.
            return true;
        }

        // ---- builders for the table above ----

        static SpellDef OneFoe(string name, Skill school, int lo, int hi, string note)
        {
            // A foe-one spell is always variable, so its power stays 0 and it costs what is
            // invested.
            return new SpellDef { name = name, school = school, kind = SpellKind.FoeOne, variable = true, lo = lo, hi = hi, note = note };
        }

        static SpellDef AllFoes(string name, string shortName, Skill school, int lo, int hi, string note)
        {
            // The same as OneFoe, but for every living foe and with a short name.
            return new SpellDef { name = name, shortName = shortName, school = school, kind = SpellKind.FoeAll, variable = true, lo = lo, hi = hi, note = note };
        }

        static SpellDef Mend(string name, string shortName, Skill school, SpellKind kind, int lo, int hi, string note)
        {
            // The kind is passed in, so one builder serves both HealOne and HealAll spells.
            return new SpellDef { name = name, shortName = shortName, school = school, kind = kind, variable = true, lo = lo, hi = hi, note = note };
        }

        static SpellDef Buff(string name, Skill school, SpellKind kind, int power, Stat stat, int bonus, string note)
        {
            // No roll and not variable: the power passed in is the whole cost.
            return new SpellDef { name = name, school = school, kind = kind, power = power, stat = stat, bonus = bonus, note = note };
        }

        static SpellDef Summon(string name, string shortName, Skill school, int power, string note)
        {
            // A summon has a fixed power and no effect fields beyond its kind.
            return new SpellDef { name = name, shortName = shortName, school = school, kind = SpellKind.Summon, power = power, note = note };
        }

        static SpellDef FieldSpell(string name, string shortName, Skill school, int power, string special, string note)
        {
            // The special string is the only thing that tells field spells apart when they are
            // cast.
            return new SpellDef { name = name, shortName = shortName, school = school, kind = SpellKind.Field, power = power, special = special, note = note };
        }
    }
}
