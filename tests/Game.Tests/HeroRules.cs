/*
 * Checks the game's numeric rules directly on Hero, Item, Monster, Rules and Spells objects,
 * without starting a run. The rules covered are attack and defence, hit chance, damage and armour,
 * experience, skill costs, armour slots, casting and scroll names. Each test builds a hero through
 * Make, puts armour on through Wear, sets fields such as skills, weapon, power or stun by hand,
 * and asserts the exact values the classes return.
 */
using UnityEngine;
using Xunit;
using Hero = DragonWars.Game.Hero;

namespace DragonWars.Tests
{
    /// <summary>The rules a fight and the sheet rest on, as the game's classes keep them.</summary>
    public class HeroRules
    {
        /// <summary>
        /// Fixes the name and colour, so heroes differ only in the four attribute values passed in.
        /// </summary>
        static Hero Make(int str, int dex, int intel, int spr)
        {
            return Hero.Make("Test", Color.white, str, dex, intel, spr);
        }

        /// <summary>
        /// The piece goes into the pack before Wear because PruneWorn drops worn pieces the pack no
        /// longer holds, as the cloak shows in the slot test. The piece is returned so tests can
        /// compare slots against it.
        /// </summary>
        static Item Wear(Hero h, string name, int ac)
        {
            var it = new Item { name = name, isArmor = true, ac = ac };
            h.items.Add(it);
            h.Wear(it);
            return it;
        }

        [Fact]
        public void ToHitIsAttackAgainstDefenceAndABlowIsWeaponStrengthAndSkillLessArmour()
        {
            var h = Make(19, 16, 10, 10);
            h.skills[Skill.Swords] = 3;
            // The blade's minimum and maximum damage are both 6, so RollDamage gives the same
            // number on every call and can be asserted exactly.
            h.weapon = new Item { name = "Even Blade", isWeapon = true, dmin = 6, dmax = 6, avBonus = 1, strReq = 10, skill = Skill.Swords };
            // Level 1, 3 for Dexterity 16, 3 for the skill, 1 for the blade.
            Assert.Equal(8, h.WeaponAv);
            Wear(h, "Chain Mail", 4);
            // 3 for Dexterity, none for level 1, 2 for armour class 4; 2 more while defending.
            Assert.Equal(5, h.Dv);
            h.defending = true;
            Assert.Equal(7, h.Dv);
            // Even at 50%, 5% a point either way, within 5% and 95%.
            Assert.Equal(0.5f, Rules.HitChance(7, 7), 4);
            // 6 against 2 gives 0.5 + 4 × 0.05 = 0.7; 2 against 6 goes the same distance below, to
            // 0.3.
            Assert.Equal(0.7f, Rules.HitChance(6, 2), 4);
            Assert.Equal(0.3f, Rules.HitChance(2, 6), 4);
            // 9 against 0 reaches 0.95 exactly, while 40 against 0 would come to 2.5 and is held
            // at 0.95; the two asserts after it hold the floor in the same way.
            Assert.Equal(0.95f, Rules.HitChance(9, 0), 4);
            Assert.Equal(0.95f, Rules.HitChance(40, 0), 4);
            Assert.Equal(0.05f, Rules.HitChance(0, 9), 4);
            Assert.Equal(0.05f, Rules.HitChance(0, 40), 4);

            // 6, 3 for Strength 9 over the need, 1 for the skill's level 3; a mighty blow half again.
            Assert.Equal(10, h.RollDamage(false));
            Assert.Equal(15, h.RollDamage(true));
            // buffStr counts as Strength: 19 + 3 is 12 over the need of 10, which earns 4 where 9
            // over earned 3.
            h.buffStr = 3;
            Assert.Equal(11, h.RollDamage(false));

            // Armour class takes its share, but 1 always gets through; stun goes half as fast again.
            var target = Make(20, 10, 10, 10);
            Assert.Equal(40, target.maxHealth);
            Wear(target, "Chain Mail", 3);
            // 10 less armour class 3 is 7, taken from the 40 maximum to leave 33; a blow of 2
            // would come to -1 and is raised to 1.
            Assert.Equal(7, target.TakeHit(10));
            Assert.Equal(33, target.health);
            Assert.Equal(30, target.stun);
            Assert.Equal(1, target.TakeHit(2));
            // A blow far beyond the health left kills the target and clears its stun; after that
            // TakeHit returns 0, and Heal leaves health at 0.
            target.TakeHit(100);
            Assert.False(target.Alive);
            Assert.Equal(0, target.stun);
            Assert.Equal(0, target.TakeHit(5));
            target.Heal(10);
            Assert.Equal(0, target.health);

            // Foes wear no armour.
            var foe = new Monster(new MonsterType("Rat", 5, 1, 1, Color.gray, 2, 1f, MonsterType.Beast));
            Assert.Equal(7, foe.TakeHit(7));
            Assert.False(foe.Alive);
        }

        [Fact]
        public void ExperienceBuysLevelsAtRisingThresholdsAndKeepsWhatIsLeft()
        {
            var h = Make(12, 10, 10, 12);
            Assert.Equal(34, h.maxHealth);
            Assert.Equal(50, h.XpToNext);
            // 49 stays short of the 50 and returns false; the next single point reaches it,
            // returns true and spends all 50, leaving xp at 0.
            Assert.False(h.GainXp(49));
            Assert.True(h.GainXp(1));
            Assert.Equal(2, h.level);
            Assert.Equal(0, h.xp);
            // Each level brings 2 character points and 4 maximum health, and health rises with the
            // maximum.
            Assert.Equal(2, h.charPoints);
            Assert.Equal(38, h.maxHealth);
            Assert.Equal(38, h.health);
            Assert.Equal(150, h.XpToNext);

            // Two levels at once, from a hurt hero: the maxima grow and so does what is left.
            h.health = 10;
            // 457 pays 150 for level 3 and 300 for level 4, which keeps 7. With two levels the
            // points reach 6 and the maximum 46, and health climbs by the same 8, from 10 to 18.
            Assert.True(h.GainXp(150 + 300 + 7));
            Assert.Equal(4, h.level);
            Assert.Equal(7, h.xp);
            Assert.Equal(6, h.charPoints);
            Assert.Equal(46, h.maxHealth);
            Assert.Equal(18, h.health);
            Assert.False(h.GainXp(-5));
            Assert.Equal(7, h.xp);
        }

        [Fact]
        public void SkillsCostMoreForTheFirstLevelAndMagicMostOfAll()
        {
            Assert.Equal(4, Rules.SkillCost(Skill.LowMagic, 0));
            Assert.Equal(3, Rules.SkillCost(Skill.DruidMagic, 4));
            Assert.Equal(3, Rules.SkillCost(Skill.TwoHanders, 0));
            Assert.Equal(2, Rules.SkillCost(Skill.Swords, 1));
            Assert.Equal(2, Rules.SkillCost(Skill.Climb, 0));
            Assert.Equal(1, Rules.SkillCost(Skill.Bandage, 2));
        }

        [Fact]
        public void ArmourGoesToTheSlotItsNameNamesOnePieceASlot()
        {
            // Wear picks the slot from words in the name: body armour 0, shield 1, helm 2, cloak
            // 3. Ac sums the pieces worn: 4 + 1 + 2 + 1 = 8.
            var h = Make(10, 10, 10, 10);
            var mail = Wear(h, "Chain Mail", 4);
            var shield = Wear(h, "Small Shield", 1);
            var helm = Wear(h, "Iron Helm", 2);
            var cloak = Wear(h, "Wool Cloak", 1);
            Assert.Same(mail, h.WornIn(0));
            Assert.Same(shield, h.WornIn(1));
            Assert.Same(helm, h.WornIn(2));
            Assert.Same(cloak, h.WornIn(3));
            Assert.Equal(8, h.Ac);

            // A second body armour takes the first one's place; the first stays in the pack.
            var leather = Wear(h, "Leather Armor", 2);
            Assert.Same(leather, h.WornIn(0));
            Assert.False(h.IsWorn(mail));
            Assert.Contains(mail, h.items);
            Assert.Equal(6, h.Ac);

            // An item that is not armour takes no slot even with Helm in its name, so the helm
            // stays where it is.
            h.Wear(new Item { name = "Iron Helm Axe", isWeapon = true });
            Assert.Same(helm, h.WornIn(2));
            h.TakeOff(helm);
            Assert.Null(h.WornIn(2));
            h.items.Remove(cloak);
            // The cloak is no longer in the pack, so PruneWorn empties its slot; leather and
            // shield remain, 2 + 1 = 3.
            h.PruneWorn();
            Assert.Null(h.WornIn(3));
            Assert.Equal(3, h.Ac);
            Assert.Equal(2, h.WornCount);
        }

        [Fact]
        public void ASpellTakesUpToTwicePowerASchoolLevelAndNeedsTheSchoolLowMagicAndTheCost()
        {
            var h = Make(11, 12, 18, 15);
            Assert.Equal(0, h.maxPower);
            var fire = Spells.ByName("Mage Fire");
            Assert.False(h.CanCast(fire));
            h.skills[Skill.LowMagic] = 1;
            // maxPower stays 0 until Recompute(false) runs after the skill is set; then both it
            // and power are 30.
            h.Recompute(false);
            Assert.Equal(30, h.maxPower);
            Assert.Equal(30, h.power);
            Assert.True(h.CanCast(fire));
            // Mage Fire takes up to twice the Low Magic level, 2 at level 1. At level 20 twice
            // would be 40, and the 30 Power held stops it at 30.
            Assert.Equal(2, h.MaxInvest(fire));
            h.skills[Skill.LowMagic] = 20;
            Assert.Equal(30, h.MaxInvest(fire));
            h.power = 0;
            Assert.False(h.CanCast(fire));

            var luck = Spells.ByName("Luck");
            Assert.Equal("2 Power", luck.Cost);
            Assert.Equal("1+ Power", fire.Cost);
            h.power = 1;
            Assert.False(h.CanCast(luck));
            h.power = 2;
            Assert.True(h.CanCast(luck));
            Assert.False(h.CanCast(Spells.ByName("Mage Light")));

            var chill = Spells.ByName("Ice Chill");
            // Ice Chill needs High Magic and Low Magic together: it fails with Low Magic alone,
            // passes with both, and fails again once Low Magic is removed.
            Assert.False(h.CanCast(chill));
            h.skills[Skill.HighMagic] = 1;
            Assert.True(h.CanCast(chill));
            h.skills.Remove(Skill.LowMagic);
            Assert.False(h.CanCast(chill));
            h.skills[Skill.LowMagic] = 1;
            h.stun = 0;
            Assert.False(h.CanCast(chill));
        }

        [Fact]
        public void AScrollNamesItsSpellTheWayTheItemDataWritesIt()
        {
            // ForScroll maps names as the item data shortens them: apostrophes and spaces dropped,
            // "Scroll" before or after, abbreviated words. A bare fragment such as "Fire", or an
            // empty name, gives null.
            Assert.Equal("Reveal Glamour", Spells.ForScroll("Rev. Glamour").name);
            Assert.Equal("Poog's Vortex", Spells.ForScroll("Poogs Vortex").name);
            Assert.Equal("Invoke Spirit", Spells.ForScroll("InvokeSpirit").name);
            Assert.Equal("Mage Light", Spells.ForScroll("Scroll of Mage Light").name);
            Assert.Equal("Ice Chill", Spells.ForScroll("Ice Chill Scroll").name);
            Assert.Equal("Summon Salamander", Spells.ForScroll("Sum. Salam.").name);
            Assert.Equal("Zak's Speed", Spells.ForScroll("Zak Sp").name);
            Assert.Null(Spells.ForScroll("Fire"));
            Assert.Null(Spells.ForScroll(""));
        }
    }
}
