using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Every kind of foe, and the groups they come in: random encounters on the surface (maps up
    /// to 74) and below it, the foes a map's text names, the dragons of Dragon Valley, the armies,
    /// the stations on the road to the Pit, and Namtar.
    /// </summary>
    public static class Bestiary
    {
        // ---- the named foes the story needs ----
        public static readonly MonsterType Namtar = Kind("Namtar", 600, 16, 12, 12, 30, 5000, new Color(0.35f, 0.12f, 0.4f), 2f, MonsterType.Robed, 6);
        public static readonly MonsterType BroodQueen = Kind("Dragon Brood Queen", 500, 16, 10, 12, 28, 3000, new Color(0.75f, 0.2f, 0.15f), 2.4f, MonsterType.Winged, 4);
        // 90 health and blows up to 20, like the Dragon Warrior the Dragon's Eye calls.
        public static readonly MonsterType DragonWarrior = Kind("Dragon Warrior", 90, 12, 8, 6, 20, 250, new Color(0.85f, 0.3f, 0.2f), 1.3f, MonsterType.Figure, 0);
        public static readonly MonsterType GreatDragon = Kind("Great Dragon", 320, 15, 9, 10, 24, 1500, new Color(0.55f, 0.35f, 0.15f), 2f, MonsterType.Winged, 3);
        static readonly MonsterType YoungDragon = Kind("Young Dragon", 120, 11, 7, 6, 16, 400, new Color(0.4f, 0.6f, 0.25f), 1.5f, MonsterType.Winged, 0);

        /// <summary>
        /// Random encounters on the surface, weakest first: the deeper into a map's steps, the
        /// further down the table a foe may come from. [1] is the loon of the slums, [2] the robed
        /// cultists the Temple of the Sun is troubled by.
        /// </summary>
        public static readonly MonsterType[] Surface =
        {
            Kind("Drunk", 8, 1, 0, 1, 3, 12, new Color(0.6f, 0.5f, 0.4f), 1f, MonsterType.Figure, 0),
            Kind("Loon", 10, 2, 1, 1, 4, 16, new Color(0.7f, 0.65f, 0.5f), 1f, MonsterType.Figure, 0),
            Kind("Cultist", 14, 3, 2, 2, 5, 24, new Color(0.45f, 0.25f, 0.55f), 1f, MonsterType.Robed, 1),
            Kind("Cutpurse", 12, 4, 3, 1, 6, 24, new Color(0.35f, 0.35f, 0.3f), 0.95f, MonsterType.Figure, 0),
            Kind("Wolf", 18, 4, 3, 2, 6, 32, new Color(0.5f, 0.5f, 0.55f), 0.8f, MonsterType.Beast, 0),
            Kind("Bandit", 22, 5, 3, 2, 8, 40, new Color(0.55f, 0.4f, 0.3f), 1f, MonsterType.Figure, 0),
            Kind("Namtar's Guard", 28, 6, 4, 3, 9, 56, new Color(0.4f, 0.4f, 0.5f), 1.05f, MonsterType.Figure, 0),
            Kind("Cave Bear", 36, 6, 3, 3, 10, 68, new Color(0.35f, 0.25f, 0.15f), 1.3f, MonsterType.Beast, 0),
            Kind("Ogre", 50, 7, 3, 4, 12, 100, new Color(0.45f, 0.55f, 0.35f), 1.6f, MonsterType.Figure, 0),
        };

        /// <summary>
        /// Random encounters below the surface, weakest first. [1] is the pale guardians that
        /// still keep Lanac'toor's watch under Utnapishtim's house.
        /// </summary>
        public static readonly MonsterType[] Underworld =
        {
            Kind("Ghoul", 24, 5, 3, 2, 7, 50, new Color(0.5f, 0.55f, 0.45f), 1f, MonsterType.Figure, 0),
            Kind("Skeleton Guard", 34, 7, 5, 3, 9, 72, new Color(0.85f, 0.85f, 0.75f), 1f, MonsterType.Figure, 0),
            Kind("Giant Spider", 40, 8, 5, 3, 10, 88, new Color(0.25f, 0.2f, 0.2f), 1.1f, MonsterType.Beast, 0),
            Kind("Wraith", 44, 8, 7, 4, 10, 112, new Color(0.6f, 0.65f, 0.8f), 1.05f, MonsterType.Robed, 2),
            Kind("Troll", 70, 9, 5, 5, 14, 150, new Color(0.35f, 0.45f, 0.3f), 1.5f, MonsterType.Figure, 0),
            Kind("Sorcerer", 50, 8, 7, 3, 9, 180, new Color(0.3f, 0.2f, 0.5f), 1f, MonsterType.Robed, 3),
            Kind("Stone Golem", 110, 10, 6, 6, 16, 240, new Color(0.55f, 0.55f, 0.5f), 1.6f, MonsterType.Figure, 0),
            Kind("Demon", 130, 12, 8, 7, 18, 340, new Color(0.7f, 0.15f, 0.1f), 1.5f, MonsterType.Figure, 2),
        };

        // Foes that come only where a text names them.
        static readonly MonsterType StarvingDog = Kind("Starving Dog", 12, 4, 3, 1, 5, 20, new Color(0.55f, 0.45f, 0.35f), 0.7f, MonsterType.Beast, 0);
        static readonly MonsterType VerminSwarm = Kind("Vermin Swarm", 10, 3, 4, 1, 4, 18, new Color(0.4f, 0.35f, 0.3f), 0.6f, MonsterType.Swarm, 0);
        static readonly MonsterType WalkingTree = Kind("Walking Tree", 40, 6, 2, 3, 9, 80, new Color(0.35f, 0.45f, 0.2f), 1.7f, MonsterType.Tree, 0);

        // The road to the Pit and Namtar's own.
        static readonly MonsterType Revenant = Kind("Revenant", 60, 11, 7, 5, 14, 240, new Color(0.6f, 0.7f, 0.6f), 1.05f, MonsterType.Figure, 0);
        static readonly MonsterType PitWarden = Kind("Pit Warden", 90, 12, 9, 6, 18, 360, new Color(0.4f, 0.3f, 0.3f), 1.4f, MonsterType.Figure, 2);
        static readonly MonsterType PitHound = Kind("Pit Hound", 55, 12, 8, 5, 15, 220, new Color(0.45f, 0.2f, 0.15f), 0.9f, MonsterType.Beast, 0);
        static readonly MonsterType Spawn = Kind("Spawn of Namtar", 70, 12, 8, 6, 16, 280, new Color(0.4f, 0.15f, 0.45f), 1.2f, MonsterType.Figure, 1);

        // The armies: Namtar's, and Kingshome's camped around Byzanople.
        static readonly MonsterType ArmySoldier = Kind("Namtar's Soldier", 40, 9, 6, 4, 11, 120, new Color(0.35f, 0.3f, 0.35f), 1.05f, MonsterType.Figure, 0);
        static readonly MonsterType ArmyArcher = Kind("Namtar's Archer", 30, 10, 5, 3, 10, 110, new Color(0.35f, 0.35f, 0.3f), 1f, MonsterType.Figure, 0);
        static readonly MonsterType ArmyCaptain = Kind("Namtar's Captain", 70, 11, 8, 5, 14, 240, new Color(0.5f, 0.2f, 0.2f), 1.15f, MonsterType.Figure, 1);
        static readonly MonsterType KingshomeRecruit = Kind("Kingshome Recruit", 24, 6, 4, 2, 8, 50, new Color(0.3f, 0.4f, 0.65f), 1f, MonsterType.Figure, 0);
        static readonly MonsterType KingshomeSoldier = Kind("Kingshome Soldier", 34, 8, 5, 3, 10, 80, new Color(0.3f, 0.4f, 0.7f), 1.05f, MonsterType.Figure, 0);
        static readonly MonsterType KingshomeArcher = Kind("Kingshome Archer", 26, 9, 4, 3, 9, 76, new Color(0.35f, 0.45f, 0.6f), 1f, MonsterType.Figure, 0);
        static readonly MonsterType KingshomeCaptain = Kind("Kingshome Captain", 60, 10, 7, 4, 13, 180, new Color(0.25f, 0.35f, 0.75f), 1.15f, MonsterType.Figure, 0);

        /// <summary>The words in a text that name each foe, as whole words in any case.</summary>
        static readonly (string[] words, MonsterType type)[] Named =
        {
            (new[] { "drunk", "drunks", "drunkard", "drunkards" }, Surface[0]),
            (new[] { "loon", "loons" }, Surface[1]),
            (new[] { "cultist", "cultists" }, Surface[2]),
            (new[] { "cutpurse", "cutpurses" }, Surface[3]),
            (new[] { "wolf", "wolves" }, Surface[4]),
            (new[] { "bandit", "bandits" }, Surface[5]),
            (new[] { "ogre", "ogres" }, Surface[8]),
            (new[] { "dog", "dogs" }, StarvingDog),
            (new[] { "vermin", "rats" }, VerminSwarm),
            (new[] { "trees", "walking tree" }, WalkingTree),
            (new[] { "ghoul", "ghouls" }, Underworld[0]),
            (new[] { "skeleton", "skeletons" }, Underworld[1]),
            (new[] { "spider", "spiders" }, Underworld[2]),
            (new[] { "wraith", "wraiths" }, Underworld[3]),
            (new[] { "troll", "trolls" }, Underworld[4]),
            (new[] { "golem", "golems" }, Underworld[6]),
            (new[] { "demon", "demons" }, Underworld[7]),
        };

        /// <summary>Namtar's strength in the fight to come: how often he has risen (0 before the first).</summary>
        public static int NamtarEvil;
        /// <summary>The colour Namtar has risen in.</summary>
        public static Color NamtarTint = Color.white;
        /// <summary>A change a run may make to the foes the set pieces below hand out (null:
        /// as they are written). A new Game clears it.</summary>
        public static Func<MonsterType, MonsterType> Tune;

        /// <summary>The first foe a text names, or null when it names none: a pack of dogs in an
        /// alley, a vermin swarm, the trees of the grove.</summary>
        public static MonsterType ForText(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (var n in Named)
                foreach (string w in n.words)
                    if (Regex.IsMatch(text, @"\b" + Regex.Escape(w) + @"\b", RegexOptions.IgnoreCase)) return n.type;
            return null;
        }

        /// <summary>The dragons a map's random encounters come from instead of the tables, or null.</summary>
        public static MonsterType[] DragonPool(int mapId)
        {
            // Dragon Valley, the brood's home.
            if (mapId == 102) return new[] { YoungDragon, YoungDragon, DragonWarrior, GreatDragon };
            return null;
        }

        /// <summary>
        /// The foes of a script's fight on a map, or null when the map and group call for the
        /// usual encounter: the Brood Queen with her two guards in Dragon Valley (group 4), Namtar
        /// on his mountain (map 97, groups 6 to 9).
        /// </summary>
        public static List<MonsterType> DragonFight(int mapId, int group)
        {
            if (mapId == 102 && group == 4) return Tuned(new List<MonsterType> { BroodQueen, DragonWarrior, DragonWarrior });
            if (mapId == 97 && group >= 6 && group <= 9) return new List<MonsterType>(NamtarFight(group));
            return null;
        }

        /// <summary>
        /// Namtar and what he raises with him, for fight groups 6 to 9. Each time he has risen he
        /// comes back harder (NamtarEvil) and in the colour he rose in (NamtarTint).
        /// </summary>
        public static MonsterType[] NamtarFight(int group)
        {
            MonsterType boss = Namtar;
            if (NamtarEvil > 0)
            {
                boss = Copy(Namtar, 1f + 0.25f * NamtarEvil);
                boss.color = NamtarTint;
            }
            MonsterType minion = group == 6 ? Spawn : group == 7 ? PitHound : group == 8 ? Revenant : PitWarden;
            return Tuned(new List<MonsterType> { boss, minion, minion }).ToArray();
        }

        /// <summary>
        /// The foes at a station on the road to the Pit, by its index in Game.FinalStations: the
        /// risen dead, the wardens at their gate, the hounds at the bridge, and Namtar's brood.
        /// </summary>
        public static List<MonsterType> FinalWave(int i)
        {
            switch (i)
            {
                case 0: return Tuned(new List<MonsterType> { Revenant, Revenant, Revenant });
                case 1: return Tuned(new List<MonsterType> { PitWarden, PitWarden });
                case 3: return Tuned(new List<MonsterType> { PitHound, PitHound, PitHound });
                default: return Tuned(new List<MonsterType> { Spawn, Spawn, Spawn });
            }
        }

        /// <summary>
        /// Namtar's army in ranks that storm out one after another, the captains last. scale makes
        /// every soldier that much harder (1.6 on his mountain).
        /// </summary>
        public static List<List<MonsterType>> ArmyWaves(float scale)
        {
            MonsterType soldier = Copy(ArmySoldier, scale), archer = Copy(ArmyArcher, scale), captain = Copy(ArmyCaptain, scale);
            return new List<List<MonsterType>>
            {
                Tuned(new List<MonsterType> { soldier, soldier, soldier }),
                Tuned(new List<MonsterType> { archer, soldier, archer }),
                Tuned(new List<MonsterType> { soldier, archer, soldier }),
                Tuned(new List<MonsterType> { captain, captain }),
            };
        }

        /// <summary>Kingshome's army at Byzanople, recruits first and the captains last.</summary>
        public static List<List<MonsterType>> KingshomeWaves()
        {
            return new List<List<MonsterType>>
            {
                Tuned(new List<MonsterType> { KingshomeRecruit, KingshomeRecruit, KingshomeRecruit }),
                Tuned(new List<MonsterType> { KingshomeSoldier, KingshomeArcher, KingshomeSoldier }),
                Tuned(new List<MonsterType> { KingshomeCaptain, KingshomeCaptain }),
            };
        }

        static List<MonsterType> Tuned(List<MonsterType> list)
        {
            if (Tune == null) return list;
            for (int i = 0; i < list.Count; i++) list[i] = Tune(list[i]) ?? list[i];
            return list;
        }

        /// <summary>A harder copy of a kind: hit points, damage and experience times scale, and a
        /// point of attack and defence for every half of it beyond one.</summary>
        static MonsterType Copy(MonsterType t, float scale)
        {
            int plus = Mathf.RoundToInt((scale - 1f) * 2f);
            return new MonsterType(t.name, Mathf.RoundToInt(t.hp * scale), t.av + plus, t.dv + plus, t.color,
                Mathf.RoundToInt(t.xp * scale), t.size, t.shape)
            {
                dmin = Mathf.RoundToInt(t.dmin * scale),
                dmax = Mathf.RoundToInt(t.dmax * scale),
                casterLevel = t.casterLevel,
            };
        }

        static MonsterType Kind(string name, int hp, int av, int dv, int dmin, int dmax, int xp, Color color, float size, int shape, int casterLevel)
        {
            return new MonsterType(name, hp, av, dv, color, xp, size, shape) { dmin = dmin, dmax = dmax, casterLevel = casterLevel };
        }
    }
}
