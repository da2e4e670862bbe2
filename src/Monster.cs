namespace DragonWars
{
    /// <summary>One foe in a fight: its kind, its hit points and what spells have done to it.</summary>
    public class Monster
    {
        public readonly MonsterType type;
        /// <summary>Hit points left; a fresh foe has its kind's full count.</summary>
        public int hp;
        /// <summary>What spells have added to (or taken from) its attack and defence values.</summary>
        public int avMod, dvMod;
        /// <summary>Disarmed foes only scrape for 1-2.</summary>
        public bool disarmed;
        /// <summary>Turns it still has to sit out, held by a spell.</summary>
        public int skip;

        public Monster(MonsterType t)
        {
            type = t;
            hp = t.hp;
        }

        public bool Alive
        {
            get { return hp > 0; }
        }

        /// <summary>A blow lands: foes wear no armour, so all of it counts. Returns what it took.</summary>
        public int TakeHit(int damage)
        {
            int net = damage > 0 ? damage : 0;
            hp -= net;
            return net;
        }
    }
}
