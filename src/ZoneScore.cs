using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The music of a region of Dilmun: each map belongs to a zone (the slums, the towns, the wilds, the water,
    /// the dwarves, the dungeons, the deep places), and a zone's score is the track "zone_&lt;zone&gt;", whose clip
    /// is Resources/Music/zone_&lt;zone&gt;. A score is looked for when it is first requested; until it is found
    /// the game plays its generic theme, so a zone whose score does not ship never becomes ready.
    /// </summary>
    public static class ZoneScore
    {
        // The maps by the region they stand in; a map not named here has no zone and plays the generic theme.
        private static readonly Dictionary<int, string> Zones = new Dictionary<int, string>
        {
            { 70, "wilds" },   // the roads and seas of Dilmun
            { 71, "slum" },    // Purgatory
            { 72, "slum" },    // the Slave Camp
            { 74, "deep" },    // Nisir
            { 75, "dungeon" }, // the ancient ruins
            { 76, "town" },    // the city streets
            { 77, "wilds" },
            { 78, "wilds" },
            { 79, "town" },    // Byzanople
            { 80, "water" },   // Smuggler's Cove
            { 84, "dungeon" }, // the Necropolis
            { 85, "dwarf" },   // the Dwarf Valley
            { 86, "dwarf" },   // the Dwarf Clanhall
            { 87, "town" },    // Freeport
            { 88, "deep" },    // Magan
            { 89, "slum" },    // the slave market
            { 90, "town" },    // Lansk
            { 91, "water" },   // the sunken ruins
            { 93, "wilds" },   // the Mystic Woods
            { 94, "town" },    // the decaying city
            { 95, "town" },    // Kingshome
            { 96, "water" },   // Pilgrim's Dock
            { 97, "deep" },    // Namtar's mountain
            { 98, "water" },   // the Old Dock
            { 99, "town" },    // the Kingshome camp
            { 102, "wilds" },  // Dragon Valley
            { 103, "dungeon" },// the hunchback's cellars
            { 104, "dungeon" },// the cellars of the Yellow Mud Toad
            { 105, "town" },   // Jordan's rooms
            { 106, "dungeon" },// the Byzanople tunnels
            { 107, "slum" },   // the Slave Estate
            { 108, "dungeon" },// the vaults beneath Lansk
            { 109, "deep" },   // the depths of the ancient ruins
        };

        // Each zone asked for so far, with its score or null when none was found.
        private static readonly Dictionary<string, AudioClip> scores = new Dictionary<string, AudioClip>();

        /// <summary>The zone a map stands in, or null for a map of no zone.</summary>
        public static string ZoneFor(int mapId)
        {
            string zone;
            return Zones.TryGetValue(mapId, out zone) ? zone : null;
        }

        /// <summary>Looks for the zone's score the first time it is asked for; later requests cost nothing.</summary>
        public static void Request(string zone)
        {
            if (zone == null || scores.ContainsKey(zone)) return;
            scores[zone] = Resources.Load<AudioClip>("Music/zone_" + zone);
        }

        /// <summary>True once the zone's score has been found.</summary>
        public static bool Ready(string zone)
        {
            AudioClip score;
            return zone != null && scores.TryGetValue(zone, out score) && score != null;
        }
    }
}
