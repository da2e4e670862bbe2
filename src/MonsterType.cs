using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// A kind of foe: its numbers in a fight, and how it looks. Every Monster of the kind shares
    /// it. Attack and defence values are on the heroes' scale (Rules.HitChance).
    /// </summary>
    public class MonsterType
    {
        // The body shapes a foe is drawn in: its blank model, its figure in a fight and its portrait.
        // 1 and 3 are the shapes the game's speakers are given (ordinary people, robed speakers).
        /// <summary>On four legs: wolves, dogs, bears, spiders, hounds.</summary>
        public const int Beast = 0;
        /// <summary>Standing on two legs: people, the dead, trolls, golems.</summary>
        public const int Figure = 1;
        /// <summary>Many small bodies in a cloud: vermin.</summary>
        public const int Swarm = 2;
        /// <summary>A robed, hooded figure: cultists, sorcerers, wraiths, speakers in robes.</summary>
        public const int Robed = 3;
        /// <summary>A winged body: the dragons.</summary>
        public const int Winged = 4;
        /// <summary>A trunk and a crown: the walking trees.</summary>
        public const int Tree = 5;

        public string name;
        /// <summary>Hit points a fresh foe of this kind has; 200 or more calls for the big fight music.</summary>
        public int hp;
        /// <summary>Attack value, against a hero's DV.</summary>
        public int av;
        /// <summary>Defence value, against a hero's AV.</summary>
        public int dv;
        /// <summary>A blow's damage, dmin to dmax, before the hero's armour takes its share.</summary>
        public int dmin, dmax;
        /// <summary>Experience the kind is worth; a third of it, at most, comes as gold.</summary>
        public int xp;
        /// <summary>Spell level of a foe that casts (each variable spell rolls once per level); 0 casts nothing.</summary>
        public int casterLevel;
        public Color color;
        /// <summary>Height against a man's: 1 is man-sized.</summary>
        public float size;
        /// <summary>The body shape: Beast, Figure, Swarm, Robed, Winged or Tree.</summary>
        public int shape;

        /// <summary>
        /// A kind with its numbers. The damage defaults to what the attack value suggests, for
        /// kinds that only need a look (hp 1, xp 0); the Bestiary sets its own.
        /// </summary>
        public MonsterType(string name, int hp, int av, int dv, Color color, int xp, float size, int shape)
        {
            this.name = name;
            this.hp = hp;
            this.av = av;
            this.dv = dv;
            this.color = color;
            this.xp = xp;
            this.size = size;
            this.shape = shape;
            dmin = 1 + av / 4;
            dmax = 3 + av;
        }
    }
}
