namespace DragonWars
{
    /// <summary>
    /// One spell. Spells are shared: every hero who knows a spell holds the same SpellDef from
    /// Spells.All, so spells are compared by reference.
    /// </summary>
    public class SpellDef
    {
        /// <summary>The full name, shown to the player and stored in saves.</summary>
        public string name;
        /// <summary>The name as the item data abbreviates it (Game.SpellIdNames), when it differs.</summary>
        public string shortName;
        /// <summary>The school of magic a caster needs a level in.</summary>
        public Skill school;
        public SpellKind kind;
        /// <summary>The Power a fixed spell costs; a variable spell costs what is invested instead.</summary>
        public int power;
        /// <summary>A variable spell takes 1 or more Power and rolls lo..hi once per point.</summary>
        public bool variable;
        /// <summary>The roll: damage, health back, or for AvOne the health a fortifying cast gives.</summary>
        public int lo, hi;
        /// <summary>What a buff adds, or what a weakening takes away.</summary>
        public int bonus;
        /// <summary>The stat a StatOne or StatAll spell raises.</summary>
        public Stat stat;
        /// <summary>How many turns a stun holds a foe.</summary>
        public int turns;
        /// <summary>A FoeAll spell that harms only the undead.</summary>
        public bool undeadOnly;
        /// <summary>The effect of a field spell: light, light2, cloak, compass, stone, traps,
        /// glamour or charge (Game.CastField).</summary>
        public string special;
        /// <summary>What the spell does, in a phrase starting in lower case.</summary>
        public string note;

        /// <summary>The price as the sheet words it: "3 Power", or "1+ Power" for a variable spell.</summary>
        public string Cost
        {
            get { return variable ? "1+ Power" : power + " Power"; }
        }

        /// <summary>Field spells are cast from the sheet; everything else in a fight.</summary>
        public bool InCombat
        {
            get { return kind != SpellKind.Field; }
        }

        /// <summary>Spells aimed at one foe wait for a target pick.</summary>
        public bool NeedsFoe
        {
            get { return kind == SpellKind.FoeOne || kind == SpellKind.StunOne || kind == SpellKind.DisarmOne; }
        }

        /// <summary>Spells for one ally wait for a card pick.</summary>
        public bool NeedsAlly
        {
            get
            {
                return kind == SpellKind.HealOne || kind == SpellKind.AvOne || kind == SpellKind.DvOne
                    || kind == SpellKind.AcOne || kind == SpellKind.StatOne;
            }
        }
    }
}
