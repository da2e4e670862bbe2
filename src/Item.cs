using System;

namespace DragonWars
{
    /// <summary>
    /// One thing a hero carries. Saves store items whole (SaveHero.items), so everything an item
    /// is lives in public fields; the rest is worked out from them.
    /// </summary>
    [Serializable]
    public class Item
    {
        public string name;
        public bool isWeapon;
        public bool isArmor;
        /// <summary>What a piece of armour adds to armour class.</summary>
        public int ac;
        /// <summary>A weapon's damage roll, dmin to dmax.</summary>
        public int dmin, dmax;
        /// <summary>What a weapon adds to its wielder's attack value.</summary>
        public int avBonus;
        /// <summary>The strength a weapon needs; every 3 points above it add 1 damage.</summary>
        public int strReq;
        /// <summary>The skill a weapon is fought with.</summary>
        public Skill skill = Skill.Fistfighting;
        /// <summary>A magic item's charges left, and how many it holds when full.</summary>
        public int charges, maxCharges;
        /// <summary>The spell a scroll teaches, as the scroll names it; empty or null for anything else.</summary>
        public string scroll;

        /// <summary>What each armour slot is called, by ArmorSlot: the body, the shield arm, the head, the shoulders.</summary>
        public static readonly string[] SlotNames = { "body armour", "shield", "helm", "cloak" };

        /// <summary>The name as the player reads it.</summary>
        public string Title
        {
            get { return string.IsNullOrEmpty(name) ? "Unknown item" : name.Trim(); }
        }

        /// <summary>The armour slot the name points to (an index into SlotNames): shields, helms
        /// and cloaks have their own; everything else is worn on the body.</summary>
        public int ArmorSlot
        {
            get
            {
                string n = name ?? "";
                if (n.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
                if (n.IndexOf("Helm", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
                if (n.IndexOf("Cloak", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
                return 0;
            }
        }

        public bool IsScroll
        {
            get { return !string.IsNullOrEmpty(scroll); }
        }

        /// <summary>The stone that refills a hero's Power; shops write it "Dragon Stone".</summary>
        public bool IsDragonstone
        {
            get
            {
                string n = (name ?? "").Replace(" ", "");
                return n.IndexOf("Dragonstone", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>A magic item that holds charges.</summary>
        public bool Chargeable
        {
            get { return maxCharges > 0; }
        }

        /// <summary>A magic item with no charge left. Things that hold no charges are never empty.</summary>
        public bool Empty
        {
            get { return Chargeable && charges <= 0; }
        }

        /// <summary>The item's numbers in a short line, as a shop lists them.</summary>
        public string Blurb
        {
            get
            {
                if (isWeapon)
                    return "damage " + dmin + "-" + dmax + (avBonus != 0 ? ", AV " + (avBonus > 0 ? "+" : "") + avBonus : "")
                        + ", needs STR " + strReq + ", " + Rules.SkillName(skill);
                if (isArmor) return "AC +" + ac + ", " + SlotNames[ArmorSlot];
                if (IsScroll)
                {
                    SpellDef sp = Spells.ForScroll(scroll);
                    return sp != null ? "scroll: " + sp.name : "scroll";
                }
                if (IsDragonstone) return "restores a character's Power";
                if (Chargeable) return charges + "/" + maxCharges + " charges";
                return "";
            }
        }
    }
}
