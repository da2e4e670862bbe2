using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// One member of the party: a hero, a companion, or a summoned ally. Attributes and level
        /// give health, stun, power and the fighting values; skills, spells and gear are kept here
        /// too. Saves copy the fields one by one (SaveHero), and the script machine's party record
        /// mirrors them (WriteMember and ReadMember).
        /// </summary>
        public class Hero
        {
            public string name;
            public Color color = Color.white;
            public int str, dex, intel, spr;
            /// <summary>Health points bought on the sheet or gained with levels, on top of what
            /// Strength and Spirit give.</summary>
            public int healthBonus;
            public int health, maxHealth;
            /// <summary>Stun: blows wear it down faster than health, and a hero with none left is out
            /// of the fight until it ends.</summary>
            public int stun, maxStun;
            /// <summary>Power for spells. It never comes back by itself; a Dragonstone restores it.</summary>
            public int power, maxPower;
            public int level = 1;
            /// <summary>Experience toward the next level; it starts again from what is left over.</summary>
            public int xp;
            /// <summary>Points to spend on attributes and skills.</summary>
            public int charPoints;
            /// <summary>Steps until this hero can bandage again.</summary>
            public int bandageWait;
            /// <summary>How long a summoned ally lasts; renewing the spell sets it again.</summary>
            public int life;
            public bool companion, summoned, permaDead;
            /// <summary>Bracing for blows this round: +2 DV.</summary>
            public bool defending;
            /// <summary>What spells have added for the rest of the fight.</summary>
            public int buffAv, buffDv, buffAc, buffStr, buffDex;
            public readonly Dictionary<Skill, int> skills = new Dictionary<Skill, int>();
            public readonly List<SpellDef> spells = new List<SpellDef>();
            /// <summary>The pack: everything carried, worn and wielded things included.</summary>
            public readonly List<Item> items = new List<Item>();
            /// <summary>The weapon in hand, or null for bare fists.</summary>
            public Item weapon;
            /// <summary>Worn armour, one piece a slot (Item.ArmorSlot 0 to 3).</summary>
            public Item armor, shield, helm, cloak;

            /// <summary>
            /// A new level-1 hero with the given attributes, no skills and no gear, health, stun
            /// and power full.
            /// </summary>
            public static Hero Make(string name, Color color, int str, int dex, int intel, int spr)
            {
                var h = new Hero { name = name, color = color, str = str, dex = dex, intel = intel, spr = spr };
                h.Recompute(true);
                return h;
            }

            /// <summary>
            /// The four a new game starts with, as they walk out of the harbour: stripped of
            /// everything, with their fists and what they know. A fighter, a quick one, one with a
            /// head for learning and one with the spirit for healing; magic is learned later. The
            /// options can rename them (Game.LoadNames).
            /// </summary>
            public static Hero[] StartingParty()
            {
                Hero bram = Make("Bram", new Color(0.5f, 0.7f, 1f), 18, 13, 10, 12);
                bram.skills[Skill.Fistfighting] = 2;
                bram.skills[Skill.Swords] = 1;
                bram.skills[Skill.Maces] = 1;
                bram.skills[Skill.Climb] = 1;
                Hero mira = Make("Mira", new Color(0.55f, 0.9f, 0.5f), 13, 18, 12, 11);
                mira.skills[Skill.Fistfighting] = 1;
                mira.skills[Skill.Swords] = 1;
                mira.skills[Skill.Lockpick] = 1;
                mira.skills[Skill.Hiding] = 1;
                mira.skills[Skill.Pickpocket] = 1;
                Hero corwin = Make("Corwin", new Color(0.8f, 0.6f, 1f), 11, 12, 18, 15);
                corwin.skills[Skill.Fistfighting] = 1;
                corwin.skills[Skill.ArcaneLore] = 2;
                corwin.skills[Skill.TownLore] = 1;
                Hero sable = Make("Sable", new Color(0.95f, 0.93f, 0.85f), 12, 12, 14, 18);
                sable.skills[Skill.Fistfighting] = 1;
                sable.skills[Skill.Bandage] = 2;
                sable.skills[Skill.Maces] = 1;
                sable.skills[Skill.Bureaucracy] = 1;
                return new[] { bram, mira, corwin, sable };
            }

            // ---- state ----

            public bool Alive
            {
                get { return health > 0; }
            }

            /// <summary>Alive and still standing: only these act, and only these are attacked.</summary>
            public bool Conscious
            {
                get { return Alive && stun > 0; }
            }

            // Attributes with the fight's spells on top.
            int Str { get { return str + buffStr; } }
            int Dex { get { return dex + buffDex; } }

            // ---- skills and magic ----

            public int SkillLv(Skill s)
            {
                int v;
                return skills.TryGetValue(s, out v) ? v : 0;
            }

            /// <summary>Low Magic is the door to every school: without it no spell is cast or learned.</summary>
            public bool KnowsMagic
            {
                get { return SkillLv(Skill.LowMagic) > 0; }
            }

            /// <summary>Whether the spell can be cast in this fight: a standing hero with the
            /// school and the Power for at least its smallest cast.</summary>
            public bool CanCast(SpellDef sp)
            {
                return sp != null && sp.InCombat && Conscious && KnowsMagic && SkillLv(sp.school) > 0
                    && power >= (sp.variable ? 1 : sp.power);
            }

            /// <summary>The most Power a variable spell can take: twice the skill in its school, and
            /// no more than the hero has.</summary>
            public int MaxInvest(SpellDef sp)
            {
                return Mathf.Min(power, 2 * SkillLv(sp.school));
            }

            /// <summary>Attack value of a spell: two a level of its school, a point for every 2
            /// Intelligence above 10, and a point for every 2 levels.</summary>
            public int SpellAv(Skill school)
            {
                return 2 * SkillLv(school) + Mathf.Max(0, intel - 10) / 2 + level / 2;
            }

            // ---- fighting values ----

            /// <summary>The weapon in hand, or bare fists.</summary>
            public Item Weapon
            {
                get { return weapon != null ? weapon : Items.Fists; }
            }

            /// <summary>Attack value before the weapon: the level, and a point for every 2
            /// Dexterity above 10.</summary>
            public int BaseAv
            {
                get { return level + Mathf.Max(0, Dex - 10) / 2; }
            }

            /// <summary>Attack value with the weapon in hand: its skill's level and its own bonus on
            /// top of BaseAv, and the fight's spells.</summary>
            public int WeaponAv
            {
                get { return BaseAv + SkillLv(Weapon.skill) + Weapon.avBonus + buffAv; }
            }

            /// <summary>What the worn armour adds up to.</summary>
            public int ArmorValue
            {
                get
                {
                    int v = 0;
                    for (int s = 0; s < 4; s++) { Item it = WornIn(s); if (it != null) v += it.ac; }
                    return v;
                }
            }

            /// <summary>Armour class: the worn armour and the fight's spells. Every point takes a
            /// point off each blow.</summary>
            public int Ac
            {
                get { return ArmorValue + buffAc; }
            }

            /// <summary>Defence value: a point for every 2 Dexterity above 10, every 2 levels and
            /// every 2 points of armour class, the fight's spells, and 2 more while defending.</summary>
            public int Dv
            {
                get { return Mathf.Max(0, Dex - 10) / 2 + level / 2 + Ac / 2 + buffDv + (defending ? 2 : 0); }
            }

            /// <summary>
            /// A blow's damage: the weapon's roll, a point for every 3 Strength above what it
            /// needs, and a point for every 2 levels of its skill. A mighty blow does half as much
            /// again.
            /// </summary>
            public int RollDamage(bool mighty)
            {
                Item w = Weapon;
                int d = Random.Range(w.dmin, w.dmax + 1) + Mathf.Max(0, Str - w.strReq) / 3 + SkillLv(w.skill) / 2;
                if (mighty) d += d / 2;
                return Mathf.Max(1, d);
            }

            /// <summary>
            /// A blow lands. Armour class takes its share off (at least 1 gets through); health loses
            /// what is left and stun half as much again, so a hero is usually knocked out before
            /// being killed. Returns the damage taken.
            /// </summary>
            public int TakeHit(int damage)
            {
                if (!Alive) return 0;
                int net = Mathf.Max(1, damage - Ac);
                health = Mathf.Max(0, health - net);
                stun = Mathf.Max(0, stun - (net + net / 2));
                if (health == 0) stun = 0;
                return net;
            }

            /// <summary>Health and stun come back by the amount, up to their maxima. The dead are
            /// past healing.</summary>
            public void Heal(int amount)
            {
                if (!Alive || amount <= 0) return;
                health = Mathf.Min(maxHealth, health + amount);
                stun = Mathf.Min(maxStun, stun + amount);
            }

            /// <summary>After a fight, won, fled or lost: the spells wear off and the living get
            /// their wind back.</summary>
            public void EndCombat()
            {
                buffAv = buffDv = buffAc = buffStr = buffDex = 0;
                defending = false;
                if (Alive) stun = maxStun;
            }

            // ---- levels ----

            /// <summary>Experience the next level needs, 25 × level × (level + 1): 50 to reach level 2,
            /// 150 more for level 3.</summary>
            public int XpToNext
            {
                get { return 25 * level * (level + 1); }
            }

            /// <summary>Adds experience; true when it brought a new level.</summary>
            public bool GainXp(int amount)
            {
                if (amount > 0) xp += amount;
                return CheckLevel();
            }

            /// <summary>
            /// Takes every level the experience reaches. Each one gives 2 points to spend and 4 more
            /// health; what is left over counts toward the next. True when a level was taken.
            /// </summary>
            public bool CheckLevel()
            {
                bool up = false;
                while (xp >= XpToNext)
                {
                    xp -= XpToNext;
                    level++;
                    charPoints += 2;
                    healthBonus += 4;
                    up = true;
                }
                if (up) Recompute(false);
                return up;
            }

            /// <summary>
            /// The maxima from the attributes: health is Strength + Spirit + 10 + the bonus, stun
            /// the same, Power twice Spirit for those who know magic. Current values are kept,
            /// cut down to the new maxima.
            /// </summary>
            public void UpdateMaxima()
            {
                maxHealth = Mathf.Max(1, str + spr + 10 + healthBonus);
                maxStun = maxHealth;
                maxPower = KnowsMagic ? 2 * spr : 0;
                health = Mathf.Min(health, maxHealth);
                stun = Mathf.Min(stun, maxStun);
                power = Mathf.Min(power, maxPower);
            }

            /// <summary>
            /// The maxima again, after the attributes, skills or level changed. full fills health,
            /// stun and power; otherwise a living hero gains whatever the maxima grew by.
            /// </summary>
            public void Recompute(bool full)
            {
                int oldHealth = maxHealth, oldStun = maxStun, oldPower = maxPower;
                UpdateMaxima();
                if (full)
                {
                    health = maxHealth;
                    stun = maxStun;
                    power = maxPower;
                }
                else if (Alive)
                {
                    health = Mathf.Min(maxHealth, health + Mathf.Max(0, maxHealth - oldHealth));
                    stun = Mathf.Min(maxStun, stun + Mathf.Max(0, maxStun - oldStun));
                    power = Mathf.Min(maxPower, power + Mathf.Max(0, maxPower - oldPower));
                }
            }

            // ---- gear ----

            /// <summary>A pack holds twelve things.</summary>
            public int ItemCapacity
            {
                get { return PackSize; }
            }

            /// <summary>Puts a piece of armour on, in place of whatever its slot held (which stays in the pack).</summary>
            public void Wear(Item it)
            {
                if (it == null || !it.isArmor) return;
                switch (it.ArmorSlot)
                {
                    case 1: shield = it; break;
                    case 2: helm = it; break;
                    case 3: cloak = it; break;
                    default: armor = it; break;
                }
            }

            /// <summary>Takes a piece of armour off, if it is worn; it stays in the pack.</summary>
            public void TakeOff(Item it)
            {
                if (it == null) return;
                if (armor == it) armor = null;
                if (shield == it) shield = null;
                if (helm == it) helm = null;
                if (cloak == it) cloak = null;
            }

            public bool IsWorn(Item it)
            {
                return it != null && (armor == it || shield == it || helm == it || cloak == it);
            }

            /// <summary>The piece worn in a slot (0 body, 1 shield, 2 helm, 3 cloak), or null.</summary>
            public Item WornIn(int slot)
            {
                switch (slot)
                {
                    case 0: return armor;
                    case 1: return shield;
                    case 2: return helm;
                    case 3: return cloak;
                    default: return null;
                }
            }

            public int WornCount
            {
                get
                {
                    int n = 0;
                    for (int s = 0; s < 4; s++) if (WornIn(s) != null) n++;
                    return n;
                }
            }

            /// <summary>The worn pieces by name, or "nothing".</summary>
            public string WornText
            {
                get
                {
                    var names = new List<string>();
                    for (int s = 0; s < 4; s++) { Item it = WornIn(s); if (it != null) names.Add(it.Title); }
                    return names.Count > 0 ? string.Join(", ", names) : "nothing";
                }
            }

            /// <summary>Takes off whatever is worn but no longer carried.</summary>
            public void PruneWorn()
            {
                if (armor != null && !items.Contains(armor)) armor = null;
                if (shield != null && !items.Contains(shield)) shield = null;
                if (helm != null && !items.Contains(helm)) helm = null;
                if (cloak != null && !items.Contains(cloak)) cloak = null;
            }
        }
    }
}
