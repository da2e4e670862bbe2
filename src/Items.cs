using UnityEngine;

namespace DragonWars
{
    /// <summary>The items the game makes itself: bare fists, Dragonstones, and what the party
    /// scavenges. Everything else comes from the script machine's item records.</summary>
    public static class Items
    {
        /// <summary>What a hero with no weapon in hand fights with. Shared, never carried.</summary>
        public static readonly Item Fists = new Item
        {
            name = "Fists", isWeapon = true, dmin = 1, dmax = 3, strReq = 10, skill = Skill.Fistfighting,
        };

        /// <summary>A new Dragonstone: it restores a character's Power in full, once.</summary>
        public static Item Dragonstone()
        {
            return new Item { name = "Dragonstone" };
        }

        // What the streets and the wilds leave lying about. The weapon names carry the words
        // Game.WeaponSkillFor reads, so the skills agree with the script machine's items.
        static readonly Item[] Weapons =
        {
            Weapon("Club", 1, 5, 8, 0, Skill.Maces),
            Weapon("Dagger", 1, 4, 6, 1, Skill.Swords),
            Weapon("Short Sword", 2, 6, 10, 0, Skill.Swords),
            Weapon("Hand Axe", 2, 7, 11, 0, Skill.Axes),
            Weapon("Spear", 2, 7, 11, 0, Skill.Thrown),
            Weapon("Sling", 1, 5, 7, 1, Skill.Thrown),
            Weapon("Short Bow", 2, 6, 9, 0, Skill.Bows),
            Weapon("Mace", 3, 8, 12, 0, Skill.Maces),
            Weapon("Broadsword", 3, 9, 13, 0, Skill.Swords),
            Weapon("Flail", 3, 10, 14, 0, Skill.Flails),
            Weapon("Crossbow", 3, 9, 10, 1, Skill.Crossbows),
            Weapon("Greatsword", 4, 13, 16, 0, Skill.TwoHanders),
        };

        // One piece for each armour slot at least, so every slot can be filled.
        static readonly Item[] Armour =
        {
            Piece("Leather Armor", 2),
            Piece("Leather Jerkin", 1),
            Piece("Chain Mail", 4),
            Piece("Small Shield", 1),
            Piece("Large Shield", 2),
            Piece("Leather Helm", 1),
            Piece("Iron Helm", 2),
            Piece("Wool Cloak", 1),
        };

        /// <summary>
        /// Something found: a weapon, a piece of armour or a healing potion, or, with the chance
        /// magicChance, a magic thing: an Elixir, a Fire Bomb, or a Lantern with three uses.
        /// </summary>
        public static Item RandomFind(float magicChance)
        {
            if (Random.value < magicChance)
            {
                switch (Random.Range(0, 3))
                {
                    case 0: return new Item { name = "Elixir" };
                    case 1: return new Item { name = "Fire Bomb" };
                    default: return new Item { name = "Lantern", charges = 3, maxCharges = 3 };
                }
            }
            float roll = Random.value;
            if (roll < 0.4f) return Copy(Weapons[Random.Range(0, Weapons.Length)]);
            if (roll < 0.75f) return Copy(Armour[Random.Range(0, Armour.Length)]);
            return new Item { name = "Healing Potion" };
        }

        static Item Weapon(string name, int dmin, int dmax, int strReq, int avBonus, Skill skill)
        {
            return new Item { name = name, isWeapon = true, dmin = dmin, dmax = dmax, strReq = strReq, avBonus = avBonus, skill = skill };
        }

        static Item Piece(string name, int ac)
        {
            return new Item { name = name, isArmor = true, ac = ac };
        }

        // Every find is its own object: heroes hold items by reference.
        static Item Copy(Item it)
        {
            return new Item
            {
                name = it.name, isWeapon = it.isWeapon, isArmor = it.isArmor, ac = it.ac, dmin = it.dmin, dmax = it.dmax,
                avBonus = it.avBonus, strReq = it.strReq, skill = it.skill, charges = it.charges, maxCharges = it.maxCharges,
                scroll = it.scroll,
            };
        }
    }
}
