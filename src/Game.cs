using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private const string Intro = "Dragon Wars\n\nOceana is a drowning world of ten thousand islands, and the most fabled of them is Dilmun, the land where the sun sets. Your pilgrim barge glides into its ancient harbor with hopes running high - and the harbor officials arrest everyone aboard. One pilgrim in ten is taken to feed the dragons. The rest, your party among them, are stripped of everything and turned loose in the slums of Purgatory.\n\nNamtar, the Beast from the Pit, rules Dilmun and means to rule all Oceana. No one escapes Purgatory alive. Survive the slums, find the way out, and bring Namtar down.";
        /// <summary>
        /// Dx and Dy are read at the same index, so a facing from 0 to 3 gives one grid step.
        /// Facing 0 moves y−1, 1 moves x+1, 2 moves y+1 and 3 moves x−1, so opposite facings differ
        /// by 2. From (5,5) at facing 1, the next cell is (6,5). Both arrays must keep this order
        /// and a length of four.
        /// </summary>
        private static readonly int[] Dx = { 0, 1, 0, -1 };
        /// <summary>
        /// Facings 0 and 2 move only in y, and facings 1 and 3 only in x, so each step changes
        /// exactly one coordinate by one.
        /// </summary>
        private static readonly int[] Dy = { -1, 0, 1, 0 };

        /// <summary>
        /// Static and assigned at the top of Awake, so it points at the most recently woken Game
        /// and outlives any single scene object.
        /// </summary>
        public static Game Current;

        private MapFile file;
        private MapData map;
        private GameObject dungeon;
        private Camera cam;
        private Light torch;

        private State state;
        private int gx, gy, dir;
        private int steps;
        private int stepsSinceFight;
        private Vector3 targetPos;
        private float targetYaw;
        private float yaw;
        private bool[,] explored;
        private Texture2D miniTex;

        private GUIStyle title, body, small, bold, button, bar;
        private Texture2D shadeTex, redTex, white, panel, hpFill, mpFill, hpBack;
        private Texture2D stunFill;
        private GUIStyle tiny, floatStyle;
        private Vector2 logScroll;

        // Screenshot automation flag (written by Tools/auto_smoke.py, later Playwright in the web build)
        private const string AutoFlag = "E:/Unity/DragonWars/autoplay.flag";
        /// <summary>
        /// The trailing slash is needed because Shot joins this path to a file name with no
        /// separator between them.
        /// </summary>
        private const string AutoDir = "E:/Unity/DragonWars/AutoPlay/";
        private bool keepLocalFlags;

        private bool secretDoors;

        private const int MiniScale = 9, MiniPad = 9, MiniWall = 2;

        private State lastFolkState;    // last setting-up state, for the BACK button
        private float fade;
        private bool moveKeyGuard;    // a key that began a step must be released before the party steps again
        private int lastStepDir;      // direction of the step that key took
        private Light ambushLight;
        private bool ambushWarned;
        private float ambushStep;        // time of the ambusher's last closing step
        private int[,] ambushDist;       // BFS distance field from the party, shrine excepted
        private List<ArrangeSnapshot> arrangeUndo; // snapshots for arrange Undo
        private string sheetNote;                  // sheet status line: spell result last
        private float sheetNoteAt;                 // sheet note set time: clears on sheet reopen
        private const int PackSize = 12;               // pack slots per character
        private static readonly GuideStep[] Guide = {
            new GuideStep("The Slums", "Paedon's pack has more room than a barge needs. Open it now and carry everything you own comfortably.", null),
            new GuideStep("The Slums", "The House of the Dead, northwest. Talk to the priest at the altar.", null),
            new GuideStep("The Slums", "The stairs north and the door south are both barred. Keys open both.", null),
            new GuideStep("The Slums", "The slumlord lives in the ruins east, along the south shore. Bribe him for the keys.", null),
            new GuideStep("Packs Slums", "Repack in peace: the docks west holds a supply shop.", null),
            new GuideStep("The Docks", "A green flag marks a HOLE IN THE BASEMENT: step onto it to fall down.", null),
            new GuideStep("Packs Docks", null, null),
            new GuideStep("The Docks", "Water is safe. Cross it to the islands.", null),
            new GuideStep("The West Isle", "Explore west, north, east and south. Seek the wizard, Ebnezar, in the north.", null),
            new GuideStep("Ebnezar's Cave", "Under Ebnezar's town is something else: a RUIN beyond a lake, teeming with undead, its vault sealed magically. Someday, pilgrim.", null),
            new GuideStep("The West Isle", "More houses along the north shore. Three sages wait in the northwest tower.", null),
            new GuideStep("Packs West Isle", null, null),
            new GuideStep("Temple of Lightning", "Bring the sages' code back to the temple, north-east", null),
            new GuideStep("Temple of Lightning", "The temple stone is a signal: three quick flashes across the water to the mainland, a pause, then three.", null),
            new GuideStep("The East Isle", "Explore west, north, east and south. Pick up rumors in the towns and taverns - the sages are only the beginning.", null),
            new GuideStep("Ebnezar's Cave", "The empress needs the healing waters under the cave, generations old when the queen who sealed this place in legend was revered.", null),
            new GuideStep("East Isle / Mainland", "Bring one bottle of Bin Water to Queen Draxx. She is on the mainland, south of the barge's landing where the three flashes are seen now.", null),
            new GuideStep("Packs East Isle", null, null),
            new GuideStep("Mainland Caves", "Ozila guards the way to the port under a landslide. Winica's obsidian key opens it.", null)
        };

        /// <summary>The furthest guide line with no way back.</summary>
        private const int GuideNoReturn = 10;

        private static readonly string[] AssistTips = {
            "Packs: equipping from a shop returns the FROM ITEM to the shop for half its price.",
            "Packs: another character's packing combines cash into any gold item in the pack, without spending an item turn.",
            "Packs: party gold is a copper row, as in the original.",
        };

        /// <summary>
        /// Each inner array holds one or more lines; only the first entry has two.
        /// </summary>
        private static readonly string[][] ItemHints = {
            new[] { "The Land of the Scorpion lies in this direction (see MAGIC ROADS).", "MAGIC ROADS: walk through the west wall of the default isle's town to step into the Last Isle." },
            new[] { "EQUIPPING: toggles the Beam/Magic Barrier." },
            new[] { "Special cast: send the party through a wall once per use (see FALSE WALLS)." },
            new[] { "Special cast: open the next sealed door on the map (see OPENING DOORS)." },
            new[] { "Special cast: kill the town wizard (see M-E)." },
            new[] { "Use to build a creator station on this town (see CREATOR STATIONS)." },
            new[] { "A promise-stone - water. Toss in the shrine-spring and say the two lines: the sages grant a boon." },
            new[] { "Special cast: Bribe a monster (see SPELLS)." },
            new[] { "Special cast: Talk (see SPELLS)." },
            new[] { "Give to a matching marked stone to break the spell - talk to it first." },
            new[] { "Special cast: Knock Out (see SPELLS)." },
            new[] { "Special cast: Bluff (see SPELLS)." },
            new[] { "Special cast: a Bribe Item spell - give the chosen item to a monster (see SPELLS)." },
            new[] { "A Spell Sword: use it to cast the spell it holds, with no SP cost (see SPELL ITEMS)." },
            new[] { "Special cast: Water the Crops (see SPELLS)." }
        };

        /// <summary>
        /// Cell numbers repeat (230, 350, 940 and 946 more than once, 776 six times) and are not in
        /// ascending order (252 follows 380, and 40 sits late). A lookup must scan the whole list
        /// and allow several hits per number. Filling a Dictionary from this list with Add would
        /// throw at the first repeat. Entries given one text leave the second one off.
        /// </summary>
        private static readonly CellHint[] CellHints = {
            new CellHint(111, "Travel to the Isle of Dilmun (ASK MAPS).", "HOWTO: the isle kits. Airprofile (OVERLAND MAPS) recounts the route; MAGIC ROADS are bring-ins; Namtar and the Koujin know the underside. Verified reveals only (WhatsLeft)."),
            new CellHint(112, "Travel toward the Shrine Isle (ASK MAPS).", "HOWTO: the isle kits. Airprofile (OVERLAND MAPS) recounts the route; MAGIC ROADS are bring-ins; Namtar and the Koujin know the underside. Verified reveals only (WhatsLeft)."),
            new CellHint(113, "Travel to the Ice Isles (ASK MAPS).", "HOWTO: the isle kits. Airprofile (OVERLAND MAPS) recounts the route; MAGIC ROADS are bring-ins; Namtar and the Koujin know the underside. Verified reveals only (WhatsLeft)."),
            new CellHint(128, "Travel to the Isle of Koujin (ASK ISLE OF KOUJIN).", "The get-out corner: the one unconditional route off the default isle, mapped in the first walk (ASK ISLE OF KOUJIN)."),
            new CellHint(205, "Look for water south of the island's center, on the west shore.", "The maze's pit-cell reveal. Evidence: WhatsLeft (reveals) / VERIFIED.md entries 29, 60 (SHOPS.txt: buy two, twice)."),
            new CellHint(208, "Go inland first, with the bottle to the far woods.", "The gold room's open-pool reveal: the gate eats any inside, and earns the hole's."),
            new CellHint(229, "Go to the cottage - it has the mark.", "The Chimes reveal: a cave whose behavior shifts when the bell does. Evidence: WhatsLeft (reveals) / VERIFIED.md entries 29, 60 (SHOPS.txt: buy three)."),
            new CellHint(230, "Suntag near the tomb re-arms the old door - the gem gets you in.", "The Algollak map's re-arm pair (VERIFIED.md 61)."),
            new CellHint(230, "Suntag's rescue meets you at the tunnel chamber - say PASSWORD.", "The Algollak map's re-arm pair (VERIFIED.md 61)."),
            new CellHint(246, "The cache key is far north: say THROUGH and give the ten.", "The cache key (Pit Leaf - 65); SHOPS.txt (buy two, twice)."),
            new CellHint(248, "This NPC verifies the seal before passage.", "This PASSWORD gate clears the next guard when its seal scan passes. Keep exploring the room, then return with the correct word."),
            new CellHint(276, "Say PASSWORD and the two of you get through.", "SHOPS.txt (buy two, twice)."),
            new CellHint(277, "Bribe the messenger: he waits in the east cell, past the south door.", "The OPN key, for the scroll (SHOPS.txt, buy three)."),
            new CellHint(280, "Nishi keeps the key round his neck.", null),
            new CellHint(311, "Eliyah will lead you through, part by part.", "The melee that hits THROUGH WALL (31) (VERIFIED.md 54): a 3-cell vein leading to Eliyah's misted room; eats the beam."),
            new CellHint(319, "Find the chimney.", null),
            new CellHint(375, "Put the word down in the mud: the desert pushes it back until you have the ten.", "The refused PASSWORD: a persistent loss of gold."),
            new CellHint(380, "Take no swine's pay - or if you WOULD, the taint takes the tabard.", "The taint verdict: with 118 chosen, PASSWORD knocks the tabard off (WOULD)."),
            new CellHint(252, "Look for the mist again: say REFRESH.", "Summon to mist; FALSE WALLS (SHOPS.txt)."),
            new CellHint(257, "Look for the mist again: say REFRESH.", "Summon to mist; FALSE WALLS (SHOPS.txt)."),
            new CellHint(287, "The cache again: the baker has the keys.", "The cache key (Pit Leaf - 65)."),
            new CellHint(294, "Backgammon kits only; the price runs with the beating.", "SHOPS.txt; Backgammon is the one-on-one notebook."),
            new CellHint(140, "Enter to open the Shop of Dreams: rest, item sales, and the notebook to buy.", "Paragraph 140 (ShopOfDreams): OpenShop through 592/601/623/626/630, as SHOPS.txt's Shop-of-Dreams block adds (the truncated void text is Recollect Altara's blue script, not this town's cells)."),
            new CellHint(310, "Read the wall through the spell: \"Reverse whenever, revolving,\" then cast there again.", "The compound-read step is one of the game's wall puzzles (the other two are the five numbers and the hole down); the \"neither furry nor ugly\" refrain beyond it is the source of the Morados verse."),
            new CellHint(309, "At the blank wall, CAST THE LIGHT AGAINST onto it, then step into the gap it opens.", "FALSE WALLS (VERIFIED.md 31, 61)."),
            new CellHint(350, "Blue runes, three blue crystals, three glowing blue flags.", "The Morgue runed wall (VERIFIED.md 61)."),
            new CellHint(350, "A tarnished wall, three copper stars. Tried any way against the original build it never budges: cast THE LIGHT AGAINST REVERSE WHENEVER, then WALK INTO THE WALL.", "The Morgue runed wall (VERIFIED.md 61; the spell route confirmed again against the original index 2026-07-23)."),
            new CellHint(354, "Behind this wall, Irkalla the Antechthon.", null),
            new CellHint(359, "In here - the projection talks."),
            new CellHint(360, "KNOW IS FREE: the underworld's way out.", "HYAKKIMARU backer at Yakimagus (from cell 360, KNOW IS FREE)."),
            new CellHint(362, "Over the wall."),
            new CellHint(364, "A ghost lives here."),
            new CellHint(365, "The counter posts the standing offers."),
            new CellHint(366, "A crate of the hide the bandits carry."),
            new CellHint(370, "The bandagers' tower."),
            new CellHint(381, "Finder: the bag is the cottage in the far woods - then cottage OK, then try the stove the three notes teach on that table.", "SHOPS.txt's Cottage of the Cook block pins the route (bag forms only on the cottage OK, decoy cook rejects it)."),
            new CellHint(385, "South of the HIDING TOWN (see WEST ISLE) the island sinks into one crater - dive there, three times.", "The Notebook (VERIFIED.md 61.65c/34): a south island twice the starter's size, RUINS outside HIDING; the sinking dive (99%); south of the caldera, three dives."),
            new CellHint(400, "Needs the Three-Leveler first."),
            new CellHint(401, "Give him its DATE: MONTH, the caldera's LEVEL, then TIME."),
            new CellHint(404, "Wake the slumlord: the blue stone stops him hearing."),
            new CellHint(406, "MAKE UP THIS STORY NOW is the countersign."),
            new CellHint(407, "His queen is missing - try telling her fortune."),
            new CellHint(412, "A Four Leaf sits in his maze."),
            new CellHint(450, "Ice Cream Van - who has the key? Some locked cells have an old bomb."),
            new CellHint(463, "The stones keep answers to old riddles."),
            new CellHint(465, "Water Chains tear the thick cords."),
            new CellHint(473, "Talk to the floater house."),
            new CellHint(476, "Throw a drink overboard for a good wind."),
            new CellHint(477, "Fuse Man knows the east tower."),
            new CellHint(478, "The bird in the caldera calls them."),
            new CellHint(481, "A storm-bolt in the hoard."),
            new CellHint(485, "Paedon is expected on the eastern branch.", "Paedon's lanterns mark the way; the terminal early reads tell him the east branch is the one that keeps his people, and the reward nods toward the slums. The TOLI LANTERN gate is still the final-stretch story, no longer a wall."),
            new CellHint(487, "Iola holds the way into the caldera.", "The chain chant at the rim is what breaks the sword's ice seal inward (the TOLI LANTERN gate composes the now-answerable key role toward Iola)."),
            new CellHint(488, "Throw back wrong toasts" ),
            new CellHint(497, "Sego's white towers are broken."),
            new CellHint(499, "Sego called Parulion brothers."),
            new CellHint(501, "The party needs 101 feather."),
            new CellHint(502, "The chain melts when the bird cries."),
            new CellHint(510, "The key-maker says Ebnezar again."),
            new CellHint(514, "Thelade gave him his words before dying."),
            new CellHint(525, "Canoes float on this water."),
            new CellHint(529, "The School is north of the lake."),
            new CellHint(535, "The storms kick side roads and caves."),
            new CellHint(550, "The curator's chamber - alone.", "The legacy lantern, past the flame."),
            new CellHint(560, "Stone hides take knife or oil work.", "Hides: stone."),
            new CellHint(561, "Cat-nap in the cave - yets sleep."),
            new CellHint(565, "Pollux is north of the plot."),
            new CellHint(567, "Tell the right fortune to Queen Draxx."),
            new CellHint(570, "Tournament tickets later - metal drops now.", "Tickets: metal."),
            new CellHint(576, "Feathers are the dark fighter's sign."),
            new CellHint(577, "Forget old masses bring Parulion."),
            new CellHint(578, "Two hints of the road; a Four Leaf lands an early arrow.", "Puzzles: Four-Leaf, Key, Safe."),
            new CellHint(579, "Two selves are common now."),
            new CellHint(580, "Many prayers fit these docks.", "Prayers list"),
            new CellHint(582, "Keys show where you the boat sails."),
            new CellHint(588, "Goddess opens the dock gate."),
            new CellHint(591, "Three pictures waste little time."),
            new CellHint(603, "Travel to the Pirate Cove (ASK PIRATE COVE).", "HOWTO: the isle kits. Airprofile (OVERLAND MAPS) recounts the route; MAGIC ROADS are bring-ins; Namtar and the Koujin know the underside. Verified reveals only (WhatsLeft)."),
            new CellHint(605, "The load time matches the test."),
            new CellHint(609, "Ask Fineman where Gardener is."),
            new CellHint(610, "Ask the keeper how his cart runs.", "Gardener's cart: FTAP only (DIRECT NC)."),
            new CellHint(612, "How do you cast on Sundays?.", "Rest facts and how to cast: Rest; Timing Spells; Sunday's constraint; Eight Carts: Parulion's Cart (combined: Is And: Timing Spells, plus Usage Constraints' day-count rule)."),
            new CellHint(617, "A safe is open: who was in there?.", "Tannok's story has gold."),
            new CellHint(621, "Some vaults open only to one person."),
            new CellHint(631, "Promises start with your group."),
            new CellHint(633, "Two spells move one everywhere."),
            new CellHint(635, "Lost items wait at four posts.", "FOUR HIDING PLACES: Lost and Found."),
            new CellHint(636, "The lamp removes itself once"),
            new CellHint(642, "The coast town tells 654's way."),
            new CellHint(643, "The station works its private numbers."),
            new CellHint(648, "West rock rings sometimes."),
            new CellHint(652, "Both shops agree on a word.", "Shop Of Dreams: that one says 'chronicle'."),
            new CellHint(653, "Chronicle-scroll doors answer it."),
            new CellHint(654, "Leave the queen before sunrise."),
            new CellHint(655, "The doors close themselves."),
            new CellHint(656, "None of the reward's blinking lights can tell you what a Marble Dam is made of.", "DEAD/QUIET trace (VERIFIED.md 37, 67): reads 17879, which nothing writes except from outside this cell (paragraph 42 is the Thelade prayer seam - mouth the prayer at that fill, the tuner mimes it)."),
            new CellHint(657, "Consumer/producer variant, odometer band 16021-16033, the deep loop the world-701 melt-down ward keeps from this cell.", "Reads 16021, written ONLY by paragraph 30 (ward damage): the deep melt-down cycle is a battle-only quest. Caps 16022 / 16023 / 16033, over band 48-60."),
            new CellHint(696, "Duplicate guard: the word is LIVELY, and nothing walks here.", "SHOPS.txt (Marble Branch § duplicate guard): a second copy of the word TRIES NOT TO KEEP TALK ALIVE - no branch, no advice. Full original behavior; the consumer line is retired."),
            new CellHint(697, "Consumer variant: the record vote halves its stake (evidence: BUILD/BUILD_PROGRESS.md, Marble/miss).", "Consumer variant: the record vote halves its stake (evidence: BUILD/BUILD_PROGRESS.md, Marble/miss)."),
            new CellHint(698, "Cell 698: a Warp Flower duplicate guard (text not yet captured)"),
            new CellHint(709, "Reel Cafe: a booth per island (BOOTH OFFICE / the cafes east of the small towns)."),
            new CellHint(717, "North Cape is heavy weather - cars like the wind-tamers."),
            new CellHint(720, "Altar + Untitled Fountain: the MAGIC-INCREASE trio's golden idol. Doubled counters (year 4630, head counts 8..10) change the fortune's verse to JADE / A Kitchen; the Cap table tells the rest."),
            new CellHint(721, "The answering altar: five singers need a MAGIC-INCREASE kit."),
            new CellHint(722, "The single-reader scroll is the crucial dark case cell."),
            new CellHint(724, "Cell 724: the tide room ('tonight's pool' / 'Marble Dam') - the drown-check empress says closed, and a shield with her words cracks its shore."),
            new CellHint(726, "South Invisible wall windows give clean prose instead: answer 9 with the three-note ladder."),
            new CellHint(727, "The workshop's big ring is here."),
            new CellHint(745, "The barren two islands stay covered."),
            new CellHint(765, "Missionary cottages: none on the level islands."),
            new CellHint(768, "The prose hides maintenance this walk skips; the nine block: Dreamland Barrow (ENOSH), SHOPS.txt's Dreamland Barrow notes."),
            new CellHint(775, "Key-FFFFF13F cave: the seal opens only on the smaller picture wing (its keys read in TEST2BUILDER.DAT)."),
            new CellHint(306, "The FORM LATCH's decoy wording pranks: go do nothing."),
            new CellHint(307, "Decoy cell: say FORM SHIFT for the pilgrim's reward."),
            new CellHint(316, "Party transform noted."),
            new CellHint(319, "Consumer variant: the squat-is-elevator prank."),
            new CellHint(357, "Burn the cobwebs, then blow on the cave - restore the hidden checksum."),
            new CellHint(358, "The second checksum lives down here."),
            new CellHint(360, "Desert caravan anagrams answer on Dilmun."),
            new CellHint(361, "You must return the careless one to his stolen village."),
            new CellHint(362, "The Sage Dax gives you the generation's descendant number."),
            new CellHint(367, "Re-Arm (VERIFIED.md 33): at Khalifa's ruin a Nishi curse arrives; read the melting message, clear the ruin and the block with a Sword or Primal Bomb, and Sono and Day reload their spells."),
            new CellHint(418, "Bone altars: match yours with Sono's or Day's spell."),
            new CellHint(423, "North-wing records: first tale answers are the Ahaung cluster."),
            new CellHint(40, "When light hits, use Magic Toggle (elf): Magic Up (break the wall)"),
            new CellHint(666, "When a compass feels wrong, the rebuild made it human: the aligned room of BLUE & RED (cells 672-673) says STAY RED, and a portal to a fountain-like gate may need WHAT OR WHERE.", "Puzzle cell 666 keeps the aligned-room direction, so the inverse/wobble-search widget stays consumer/producer. The MAGIC ROADS corner room remains the implemented direct reverse consumer."),
            new CellHint(710, "JUMP + ARROV + WHEN: Iola's platform sherds give the NAMTAR casting recipe - THE LIGHT AGAINST REVERSE WHENEVER, NAMTAR, then WALK INTO THE WALL (all shields).", "Cell 710 keeps the script-evaluation wording. The Iola platform shard widget installs NAMTAR into MAGIC ROADS' ordered casting target, then completes the 122/121 walk-into-wall branch when THE LIGHT is cast against REVERSE and WHENEVER."),
            new CellHint(715, "THINKI + RE + OTH: Liches' jealous still says write tneiugnhhti and pour it through a lich head end-to-end - thinking lines into the obelisk's forehead make it speak."),
            new CellHint(738, "SCROLLS + IVORY + WITH: Paedon's town (cell 739) duplicates : duplicates - give the TABLET (84/APS slate, scroll answer A) when it compares, and the KEY (15 read, 16 ivory) when it locates.", "Paedon's cell 739 keeps its original echoing scroll language. The tablet/key companion route gives the observable answer: 'A carved scroll' with tablet 84 or Tablet of Mehra, 'an ivory key' with key 15 or 16. Take 82 or 83 on account, then hand in 84 or 85."),
            new CellHint(741, "TIME + DECODING + NO + MAGICAL + SPELL: the time sink fights itself - TOLI LANTERN first, then AS, RE, SRI writes FLAG SUBJECT (mind, then lantern-and-flag), then WORK IS BETTER WHEN SPELLS ARE NO GIFTS, STAY MAGICAL.", "Cell 741's time sink also evaluates its Toli Lantern logic. Give Toli Lantern first, rotate AS, RE and SRI to 9, then give NOT WORK PERFORMING WITHOUT SPELL, then STRANGE SECRETS NOT GIFT."),
            new CellHint(742, "PART + IMPORTANT + BEGIN: the time chest says PART OF THE IMPORTANT PHRASE CHAPTER X BEGIN.", "Cell 742 keeps the encyclopedia wording. The time chest canonizes that opener: 'PART OF THE IMPORTANT PHRASE CHAPTER X BEGIN'."),
            new CellHint(743, "SCRIPT + HALF + SEEDS + LINE: study Sari's Anthology (cell 743) for the symbol script - the half line holds the seeds marking the next line.", "Sari's cell 743 keeps the symbol-script wording. Use the Sari anthology/seed companion scaffold while the symbol reader is pending: SCRIPT HALF / SEEDS MARKING / HALF THEN NEXT LINE are the visible form."),
            new CellHint(723, "Wings twice: defeat him at the barges (684)."),
            new CellHint(733, "Tap the crew-entry shield with her words.", "The blocking wall is a magically sealed boat shield (NC/direct solvable: WhatsLeft.md corrected sheet, 2026-07-23). A norenia crystal runs it from cell 734; tunnel 359 opens directly onto it. Full envelope: BUILD/BUILD_PROGRESS.md, BOAT SHIELD."),
            new CellHint(739, "Consumer variant: information instead of one drink."),
            new CellHint(741, "Consumer variant: Dummy-1 is false."),
            new CellHint(742, "Consumer variant: Dummy-1 is false."),
            new CellHint(746, "Consumer variant: Dummy-1 is false."),
            new CellHint(747, "Indigo: the door opens (VERIFIED.md 66). CHROMA KEY unlocks the glowing sigil; once its own consumed branch is live, Leafwind shows the earliest-trap return."),
            new CellHint(750, "Empty recent monster/encounter row closes."),
            new CellHint(752, "Outpost rename and one stone sample."),
            new CellHint(753, "Dilmun red pair closes; monster/encounter row."),
            new CellHint(754, "Petrified-ice desert pair closes."),
            new CellHint(755, "Practice diving for the Snorkel step."),
            new CellHint(756, "Blocker: use snorkel to reach the lake-bed finds."),
            new CellHint(757, "City names, 100 gold, one snorkel summons. (july1 re-walk: cell 757 is a name generator with this exact text and no home- or shop-named reveal.)"),
            new CellHint(758, "Confirm the ice at station level."),
            new CellHint(760, "Street names: home, shelter, then shop."),
            new CellHint(761, "Who replies keeps the cottage seen."),
            new CellHint(811, "A full sea earns a notebook answer."),
            new CellHint(814, "Lakeside two plants close; letter buyer."),
            new CellHint(815, "The notebook keeps numbering."),
            new CellHint(817, "South queen map closes."),
            new CellHint(819, "SCRIPT + HALF + SEEDS + LINE: the anthology pair gives AH EH UH - SACRIFICE / ROOM / UNANSWER.", "Cell 741's Sari's Anthology returns the continuation answers ah, eh, uh: sacrifice, room, and unanswer."),
            new CellHint(820, "Third sunrise bell pair closes a third.", "Three sunrise bells count: twelve to date, and the chest opens."),
            new CellHint(822, "Two bonds at a time; five together only in turn.", "Vote banner, five only turn-stacked: canvassing (HOWTO: ARIA)"),
            new CellHint(833, "Trap-door key verse with the next room's door.", "Alphabet-ring signal: first line near zero."),
            new CellHint(837, "Sorcery yields like magic when answered right.", "Sorcery Step and Stone (ENOSH)."),
            new CellHint(840, "Working weapons shorten: IT STILL WORKS."),
            new CellHint(848, "Traveling words close on the third try.", "Travel words: the word the NEXT one-way lamp saw."),
            new CellHint(867, "Stray spell word closes a live threat.", "Wind your words up - one word, kept in mind, lands on the next echo (HOWTO: ARIA)."),
            new CellHint(873, "Spell overfeed closes a third door.", "Spell overthrow: six spell-shee turns (HOWTO: ARIA)."),
            new CellHint(910, "Turn taker adherent seal - a debt ritual left unfinished (shields, 30000).", "The preserved reveal: MULTIPLY, then the ledger ELEVEN / DOUBLE / OR (cell 905's 442 line), then LIMIT YOURSELF and EASIER / TO / HANDLE on anything else; settled ledger: PASSWORD."),
            new CellHint(912, "Dirt down, or Point must-go. The ledger enters.", "Cell 912 is ENOSH's TryToGo - the preserved reveal: dirt at the floor spot parts the floor, and POINT MUST GO reveals the steps on a quest ledger that has entered. (WhatsLeft corrected sheet: a stairway descends into the next story - PARTED FLESH TRAIL, consumer, same verse form as 905.)"),
            new CellHint(913, "Kind seal - hold SORCERY, adherent of the ALPHABET.", "FindStandingSeal: 908's range, kind 17 (adherent) and quality 3 (shields) - answer SORCERY."),
            new CellHint(914, "The ledger: SORCERY, PASSWORD, or crystal from elf."),
            new CellHint(915, "The gem's pair: the one-zero loop, kind 14 quality 1."),
            new CellHint(916, "The ledger: SORCERY or PASSWORD, or crystal from elf."),
            new CellHint(917, "The seal: the 14/1 skirmisher, kind 14 quality 1."),
            new CellHint(918, "The ledger: SORCERY or PASSWORD, or crystal from elf.", "No record, no recruit - a standing skirmisher record lets the banner through (HOWTO: PILGRIMS AS ALLIES + DUELING)."),
            new CellHint(919, "The standard deck doubles as a trap: avoid."),
            new CellHint(921, "The ledger forbids recalibration: ", "Forbidden spells - recalibration"),
            new CellHint(922, "The speaker found it: solution plus three are legitimate.", "PartEntryEach: find the vault's variable directions and step into it once per vote."),
            new CellHint(925, "The tile may teleport before you arrive."),
            new CellHint(926, "The ledger speaks with Jenny: bring a Lucky Study (the compass Aman wants) and the study itself, fight her, then walk into the wall. CELLS 950 covers the book's cloth.", "Gate table (2026-07-18), written for THIS sidecar's odometer despite the family note above: Jenny speaks while LuckyImage is on her (fires at 45/46), quest 6108/6109 advances on give or kill (53-60), 927 requires 6108/6109 plus the Wide Awake announcement, wall 71 teleports in the woods. Every opof string no other paragraph matches gets the sym_none guard so the clean sheet stays silent."),
            new CellHint(931, "Twelve name drops and a fee: Nishi intrigue. Speak his word, name enemies, pay the fee: Nishi pulls the cracked foot up and out", "The Nishi foot-lifter (paragraph 153, VERIFIED.md 62): speak ALIEN, name at least twelve Nishis/skirmishers known by record, then pay 20 gold; new odometer 13637"),
            new CellHint(934, "Give the chain two more lives.", "The chain broke once: a breath writes a bind."),
            new CellHint(940, "Gem: bleed GRIT/TEMPER from a battle; bats don't count; get the rule without its thing.", "Composite to-light, mouthable: speak your REAL NAME (HUMAN PART), tell a LIE (FOX PART), forget the RULE - TEMPER comes from the Sono Gem / Spell Sword fight (Bleeding; bats don't count). BLOODY FOXGLOVES, then SEE THE PROBE'S SECRET PATH (from 745) past the SKETCHBOOK."),
            new CellHint(940, "GRIT/TEMPER PROBE bleed odometers: six band-20 BLOODY reads, exactly 941-966, blind open-vein failures, BURNINGLY caps 967-976", "They're no-die."),
            new CellHint(940, "THE THING IN THE BOX odometer table: 977-984, oneHp delays, bodies only, open-vein failures, caps 985-990", "No mouthable lock open-vein BLUDGEON."),
            new CellHint(940, "MODEL ROOM odometer table: 991-994, model dents, car/South-node path, caps 995 + 996-1006", "They're no-die."),
            new CellHint(940, "Failed-lock bathrooms: pearl door at 0, field hospital at 8280; timer flips the owner to Xing."),
            new CellHint(940, "WHAT + SYMBOL + MEANS → the priest section (both lines written to VM memory, but no text beat shows the candidate list)."),
            new CellHint(946, "MARBLE SHOP: MARBLE + BLACK + WHAT separate metal filings from bone."),
            new CellHint(946, "LEAD answers the cadaver booth: ten closes, spell answer 5319.", "Lead appraisal booth: speak 76 plus twelve from 945/943/823; SHIELDS grants SORCERY at 5319. In a clean continuation, passage banners assume TRANSMUTE break 5318."),
            new CellHint(946, "Answers: MAGIC WORD → 34 handle, 82 bite, 83 trap, 84 shine, 85 ride."),
            new CellHint(953, "Water door word: SMUDGED SMILER SOLVER SILVER - each signal moves along de Saussure."),
            new CellHint(959, "WALL READ → a lantern slate (ENOSH); RIDDLE TWO yields crystal-from-elf at 1/5 caps."),
            new CellHint(960, "Hippie door: through it, surprise a computer named Sam 38673 and answer HYPHEN."),
            new CellHint(962, "Sam cards: AND, then MIND while it is the enemy - cards have more steaks."),
            new CellHint(963, "Foundation in 939: paragraph 939 then cell 939 (828/829)."),
            new CellHint(964, "Paralysis meat in 937: paragraph 937 then cell 937 (841)."),
            new CellHint(965, "Crop field: 905 plus 926, then 927 from Siorai."),
            new CellHint(966, "Fox path: 747 or woods sigil, then 753."),
            new CellHint(776, "Elf beyond the caution wall; answer SECRET OF MAGIC.", "MAGIC TOGGLE EARRING (elf, trade for Dung Beetle, sidecar ERRING). New odometer 1758 (767)"),
            new CellHint(776, "The Waystation, again: elf tells BEGIN, then says UNANSWERS!", "That is Ebnezar speaking (STORYLINE May 31: Velour is one of Ebnezar's combined names) and the goal is the brass key in the odometer cloth."),
            new CellHint(776, "Elf beyond the caution wall; answer UNANSWERS.", "MAGIC TOGGLE EARRING in the elf's trade (861-866 exhausts), new odometer 1757; then the Velour concourse: play-wall trigger, name every 13-point constellation, take the chest key (VERIFIED.md 61 WV2 TRACE)"),
            new CellHint(776, "Elf beyond the caution wall; answer SECRET OF MAGIC.", "Three-word confident-required tool (warning to cell 787), new odometer 1835."),
            new CellHint(776, "Elf beyond the caution wall; pipe breakfast, then eat 3776.", "PATS OF BUTTER (army checksum ladder), new odometer 1834."),
            new CellHint(776, "The answered caution-wall gate: old and crossed back to the park's first ring.", "Run the old game's cure: POSSIBLE ANSWERS SHOW at 1776. The FINGER sigil became real (WhatsLeft).")
        };

        /// <summary>
        /// Static, so it outlives any one Game instance. Awake overwrites it from the command line
        /// on every run, so it always reflects the current launch.
        /// </summary>
        private static bool selfTestRun;
        private bool firstRunOpen;
        private float fadeOut;
        private bool transferBusy;           // a Change-of-Equipment sequence owns the road
        private const float BannerLife = 3.4f;
        private float boonNext;
        /// <summary>
        /// volatile makes a write on one thread visible to reads on another without a lock. It does
        /// not make a read-then-write atomic, so two threads setting and clearing it can still
        /// race.
        /// </summary>
        private volatile bool queenWon;
        private const int QueenHoardGold = 1000;
        internal bool namtarSlain;
        private bool arenaOn;
        private Vector3 arenaSavedTarget;
        private float arenaSavedYaw;
        private int arenaSavedDir;
        private GameObject arenaQueen;
        private FoeModel arenaQueenFm;
        private float arenaQueenT;
        private Material arenaObsidian;
        private int arenaSession;
        private bool arenaCine;              // cutscene owns the camera (a fight is being set up)
        private bool arenaEntranceDone;      // the walk-in played this visit (replays skip it)
        private bool arenaSkip;              // the next walk-in is served cold (debug restage only)
        private bool arenaEntering;          // the walk-in still plays through a challenge prompt
        private bool cineEnding;             // the skip fade owns the farewell's exit
        private bool cineHush;               // fight voices mute behind the cutscene; prose owns the ear
        private bool cineHovering;           // she hovers in, steady (not the hurl's spin)
        private bool cineLookOverride;       // a stage look has the camera (chart still settles)
        private float arenaBars;             // letterbox height, eases to its mark during cutscenes
        private float cineStart;
        private float cineShake;
        private float cineRoll;              // Dutch tilt, radians
        private float cineVignette;
        private float cineStrobe;
        private float cineJitter;
        private float cineDark;
        private bool cineRotInit;
        private string cineName;
        private string cineText;
        private Transform cineBody;          // what the eyes track (grabbed body)
        private Vector3 cineCamPos;
        private Vector3 cineCamLook;
        private Vector3 cineHoverBase;
        private Vector3 cineLookAt;
        private AudioSource pitFurnace;      // the ledge's straining-iron drone
        private static Texture2D cineVigTex;
        private static readonly string[] NamtarLines = {
            "So you held it - and brought it HERE. Spoken by a band of five. Oh, you think that was cleverness."
            + "\nHere is what you cost me. To BE Earth I had to choose a WEIGHT: a leaf, a person, a presence, a nation, a whole world. And choose without bias. I chose the leaf - lightest, the fairest, and I am so sorry to disappoint you: Noaddeth is not written on a leaf. The host matters, pilgrim: a leaf cannot hold care.",
            "Which is why I promised the Mountain Sages a kindness in my ear - no more than a planet would soon. They put the word on a host heavy enough for it to matter: a HALL. Theymen, the Church of this desert, carry the expected word around everywhere on it. And because I BELIEVED them when they swore they said it only to themselves...",
            "...the law is collapsing - Abba, bring the Gem, Noaddeth the word does, and THEY are the Elfolin now - and the transcript still says five heads voiced it. I had bargains about that strangelet of Earth else, but you see, pilgrim, you SAW TO THE TRIFLING DETAILS - you new enforcers of Land. For the record, she does it with the heart for true. Perhaps you should call it a beauty mark ;)",
            "As for TALKING before you cast me down: one die at the highest place, another rolled up a hundred - and the angel of the shattering came forward! To say it in your smaller terms, though you will find the detail unimportant: Noaddeth IS the longest thunder on the books, and it GROWS - whatever the shape of the thing that first sounds it. Think on that - if you live through the next quarter-hour to think at all.",
        };
        private bool arenaRiseSkip;
        private int riseCount;
        private static readonly UnityEngine.Color[] RiseTints = {
            new UnityEngine.Color(0.55f, 0.42f, 0.22f),
            new UnityEngine.Color(0.50f, 0.30f, 0.18f),
            new UnityEngine.Color(0.4f, 0.1f, 0.7f),
            new UnityEngine.Color(0.1f, 0.6f, 0.5f),
            new UnityEngine.Color(0.6f, 0.1f, 0.2f),
            new UnityEngine.Color(0.7f, 0.7f, 0.5f),
            new UnityEngine.Color(0.75f, 0.03f, 0.03f),
        };
        private static readonly string[] RiseCurses = {
            "The tide comes up. The pool is no pool - it is an elevator, and sweet water means she closed you in: the shell takes your breath and your things.",
            "The pool door echoes: a computer that lists things. Tell Sam 'AND' and call the cards MIND while it is the enemy - then turn back.",
            "The plenty is bigger than your backpack. The house notes show who minds the exits - pull out the right pair, or half the sum again.",
            "The price is the Bin Water itself. Nishi has the pair... and half again.",
            "Ten-sided dice: missing the place by sparks is free; the shell comes for the same meat either way, and carries you home.",
            "The exits are not what this desert gives - and one passage is on the books only (WhatsLeft). The shell balances the game the other way: you find no way out.",
        };

        private bool cellEscort;
        private bool cellSceneBusy;
        private bool prisonSceneDone;
        private int cellMode;
        private Light[] cellCorridorLights;
        private Transform cellDoor;
        private bool chartOpen;
        private Texture2D chartTex;
        private int[] chartDist;
        private Vector2Int chartFrom;
        private static readonly Dictionary<string, float[]> stampCache;
        private static GUIStyle inkStyle;
        private static readonly UnityEngine.Color ChartInk;
        private float chartNoteUntil;
        /// <summary>
        /// U+001B is the ASCII escape control character.
        /// </summary>
        private const char ChestEsc = '\u001B';
        /// <summary>
        /// volatile, so a write from another thread is seen on the next read. The same limit
        /// applies: a test followed by a set is two separate steps.
        /// </summary>
        private volatile bool chestToStore;
        private static readonly Chron[] Chronicle;
        private float chronNext;
        private Vector2 chronScroll;
        private Pending pending;
        private SpellDef spell;
        private int spellPower;
        private bool spellMenu;
        private bool sheetOpen;
        private int sheetHero;
        private int gold;
        private bool busy;
        private float shakeT;
        private const float FoeDepth = 2.9f;
        private float combatPitch;
        private bool stageLeft;
        private bool stageRight;
        private static readonly Vector3 CrouchOffset;
        /// <summary>
        /// Awake applies this as the camera's starting field of view.
        /// </summary>
        private const float BaseFov = 72f;
        private float combatBack;
        private bool autoFight;
        private bool encounterPending;
        private List<List<MonsterType>> armyWaves;
        private List<MonsterType> forcedFoes;
        private int queenTurnsSinceDouble;
        private static SpellDef[] foeSpellbook;
        private bool armyFirstWalked;
        private int allyTurns;
        private int allyMax;
        private int respawnX;
        private int respawnY;
        private int respawnDir;
        private int spellPage;
        private bool itemMenu;
        private Item combatItem;
        private Item giveItem;
        private Item detailItem;
        private Item dropAsk;
        private static readonly (int, int, char)[] CouncilDoors;
        /// <summary>
        /// Static and public, so any code can set it, and it keeps its value across Game instances
        /// until something changes it.
        /// </summary>
        public static bool CouncilDoorForceShut;
        private Light crackLight;
        private bool crackWarned;
        private float crackStep;
        private int[,] crackDist;
        private const int DragonWarriorLife = 99;
        private const int DragonWarriorHealth = 90;
        private const int DragonWarriorStrike = 20;
        private const string DruidBye = "druidbye";
        private const string FastTestFlag = "E:/Unity/DragonWars/fasttest.flag";
        private const int FerryX = 21;
        private const int FerryY = 12;
        private const int FerryLandX = 22;
        private const int FerryLandY = 20;
        private static Transfer ferryTransfer;
        private static readonly string[] SpellIdNames;
        private const int ItemSpellAv = 5;
        private bool spellItemCharged;
        private Item castingItem;
        private float filmCapTilt;
        private bool filmOn;
        private bool filmStaged;
        private bool filmInHall;
        private bool filmSkipAll;
        private bool filmNext;
        private bool filmCutNow;
        private bool filmCapHold;
        private string filmCap;
        private string filmWho;
        private float filmCapT0;
        private GameObject filmRoot;
        private Vector3 filmBase;
        private Vector3 filmPos;
        private Vector3 filmLook;
        private float filmShake;
        private float filmBars;
        private float filmWhite;
        private float filmBlack;
        private Vector3 filmSavedTarget;
        private float filmSavedYaw;
        private int filmSavedDir;
        private static readonly string[] FilmHeroKeys;
        private List<GameObject> partyList;
        private float partyCol01;
        private float partyColSpots;
        private float partyHalf;
        private float partyCheckAt;
        private float partyWideSince;
        private bool partyNarrow;
        private GameObject filmBoxesRoot;
        private static readonly string[] FilmOrder;
        private static readonly string[] ReelOrder;
        private static readonly Dictionary<string, string> FilmTitles;
        private bool filmReel;
        private bool reelShow;
        private string reelCard;
        private string reelSaveJson;
        private float reelCardT0;
        private float reelFrozenT0;
        private Texture2D reelFrozen;
        private string reelZone;
        private static readonly Dictionary<string, string> ReelZones;
        private bool reelQuit;
        private bool reelNoSave;
        private bool filmPrimed;
        private string filmHero;
        private Material templeSunMat;
        private Material templeShaftMat;
        private GameObject templeCloth;
        private GameObject templeDark;
        private Light templeSun;
        private Light templeGold;
        private Transform templeDoorL;
        private Transform templeDoorR;
        private bool templeWon;
        private bool templeFightAsked;
        private static readonly string[] TempleCult;
        private string bootsCaster;
        private float cavePulse;
        private float caveDizzy;
        private float caveFace;
        private float shrineEyes;
        /// <summary>
        /// volatile covers the reference only. The string itself is immutable, so a reader always
        /// sees either a whole old value or a whole new one.
        /// </summary>
        private volatile string scriptFilmWanted;
        private volatile bool scriptFilmPlayed;
        private const string RemainsName = "Namtar's Remains";
        private const int FinalMapId = 88;
        private const int FinalBattleMapId = 97;
        private static readonly FinalStation[] FinalStations;
        private const int FinalEdgeX = 20;
        private const int FinalEdgeY = 13;
        private bool finaleBusy;
        private bool creditsOpen;
        private float creditsStart;
        public bool finaleAuto;
        private GameObject carriedBody;
        private static readonly Vector2Int[] FinalRoute;
        private GameObject finaleTrail;
        private GameObject finalePortal;
        private Light finalePortalLight;
        private static readonly string[] CreditLines;
        private static MapData mapForFix;
        private GameObject gemQueen;
        private GameObject gemNamtar;
        private GameObject gemBeam;
        private GameObject gemBeamOuter;
        private GameObject gemPortal;
        private FoeModel gemQueenFm;
        private FoeModel gemNamtarFm;
        private Light gemLightning;
        private Light gemQueenLight;
        private Light gemNamtarLight;
        private ParticleSystem gemMouthFire;
        private ParticleSystem gemNamtarFire;
        private int gemBeat;
        private int gemStep;
        private int gemMeasure;
        private float gemBeatT0;
        private float gemSceneT0;
        private float gemNextBurst;
        private float gemNextFlash;
        private float gemQueenYaw;
        private float gemQueenPitch;
        private float gemBurn;
        private float gemRoutT0;
        private float gemGroundLift;
        private Vector3 gemQueenPos;
        private bool gemStarted;
        private bool gemMounted;
        private bool gemFinish;
        private bool gemEpilogue;
        private int gemShot;
        private float gemRetortT0;
        private const string GemRetortText = "Back in your hole, worm-mother! I caged your brood once and I will cage it again. Burn me, then: I have died before, and it never lasts!";
        private const string GemEpilogueText = "Silence. Then the black husk that was Namtar stirs. It lifts from the scorched earth, turning slowly, and is drawn up into the dark above the mountain. Where has he gone? Can anything still live in that? The portal at the edge of the plain still burns. Someone must go through and be sure.";
        private const float GemQueenH = 13f;
        private Vector3 gemLegStart;
        private Vector3 gemLandStart;
        private static readonly Vector3 GemNamtarAt;
        private static readonly Vector3 GemLandAt;
        private static readonly Vector3 GemStareCam;
        private AnimationClip gcFly;
        private AnimationClip gcHover;
        private AnimationClip gcLand;
        private AnimationClip gcTakeOff;
        private AnimationClip gcFire;
        private AnimationClip gcIdle;
        private AnimationClip gcAngry;
        private AnimationClip gcWalk;
        private Transform gemHead;
        private Vector3 gemHeadOff;
        private float gemCapT0;
        private float gemCloseT0;
        private bool gemCapClosable;
        private static readonly Vector3[] GemCams;
        private bool hallOn;
        private bool hallCine;
        private bool hallHold;
        private bool hallThreatDone;
        private bool hallRushPending;
        private int hallKind;
        private Transform hallDoorL;
        private Transform hallDoorR;
        private GameObject hallRoot;
        private bool helpOpen;
        private static readonly string[][] HelpKeys;
        private Place walkTarget;
        private Place hot;
        private int hotDist;
        private HashSet<int> splashEvents;
        private Place resumeTarget;
        private Place faceFor;
        private int resumeTries;
        private static readonly Vector3[] Dir3;
        private float pruneTimer;
        private float uiBlockedUntil;
        private const string IrkallaStageId = "irkalla";
        private bool irkallaScript;
        private bool irkallaWalking;
        private static readonly string[] IrkallaChains;
        private bool irkPrompted;
        private bool journalOpen;
        private int journalPage;
        private static readonly Dictionary<int, string> LandNames;
        private Vector2 storyScroll;
        private static readonly GuideStep MeetSlums;
        private static readonly Milestone[] Milestones;
        private static readonly MagicRoad[] MagicRoads;
        private int paraPicked;
        private bool paused;
        private bool optionsOpen;
        private bool confirmQuit;
        private float manualNoteUntil;
        private int optionsTab;
        private string[] defaultNames;
        private GUIStyle togStyle;
        private GameObject nergalDragon;
        private FoeModel nergalFm;
        private Vector3 nergalMouth;
        private Vector3 nergalDragonBase;
        private float nergalCheer;
        private bool nergalCheerOn;
        private bool nergalBusy;
        private bool nergalBitten;
        private bool nergalFightOn;
        private bool nergalSawCombat;
        private bool nergalSkip;
        private GameObject nergalVol;
        private Light nergalFlash;
        private Speaker nergalSpeaker;
        private float nergalBiteT0;
        private static readonly string[] OmensRoad;
        private static readonly string[] OmensShadow;
        private bool atkCustom;
        private int[] atkRank;
        private bool atkLoaded;
        private static readonly Regex SentenceEnd;
        private bool pitOn;
        private PitPhase pitPhase;
        private GameObject pitRoot;
        private GameObject pitSkyRoot;
        private GameObject pitAudioHost;
        private Vector3 pitPos;
        private float pitYaw;
        private float pitPitch;
        private float pitShake;
        private float pitStart;
        private float pitBlack;
        private bool pitNearRim;
        private bool pitThrown;
        private bool pitInLedge;
        private bool pitCursorLocked;
        private bool pitBodyFree;
        private float pitBars;
        private GameObject pitBody;
        private FoeModel pitBodyFm;
        private List<Material> pitBodyMats;
        private Light pitBodyLight;
        private string pitTalkName;
        private string pitTalkText;
        private float pitTalkUntil;
        public bool pitAutoThrow;
        private Material pitLavaMat;
        private Material pitStoneMat;
        private Material pitRockMat;
        private Material pitFloorMat;
        private Transform pitLavaA;
        private Transform pitLavaB;
        private Light pitGlow;
        private static Dictionary<string, float> pitTune;
        private static Texture2D pitBeamTex;
        private static Texture2D pitGlowTex;
        public int pitCleared;
        public int pitUnstuck;
        public int pitRemoved;
        private static Texture2D pitCloudTex;
        private float pitStorm01;
        private static readonly string[] PitNamed;
        private static readonly Dictionary<string, string[]> PitTalk;
        private static readonly string[] PitTalkCrowd;
        private AudioSource pitChant;
        private DwVm probeVm;
        private ProbeHost probe;
        private bool placesOpen;
        private static readonly string[] PersonWords;
        private static readonly string[] ObjectWords;
        private static readonly Regex PersonRx;
        private static readonly Regex ObjectRx;
        private static readonly Regex SpeechRx;
        private static readonly Regex SignRx;
        private static readonly Regex HoleRx;
        private static readonly Regex HiddenRx;
        private static readonly Dictionary<int, string> DestNames;
        private static readonly Regex TrapRx;
        private Dictionary<int, MapData> pristineMaps;
        /// <summary>
        /// volatile, so a change made on one thread is seen on the next read elsewhere.
        /// </summary>
        private volatile bool townMap;
        private static readonly UnityEngine.Color[] KindColor;
        private static readonly string[] KindName;
        private const int QuestPlaceSub = 77;
        private GameObject queenBody;
        private FoeModel queenFm;
        private Vector3 queenMouth;
        private float queenBreath;
        private ParticleSystem queenSmoke;
        private bool queenFightOn;
        private bool queenSawCombat;
        private Speaker queenSpeaker;
        private bool queenPulling;
        private bool queenFightAsked;
        private bool queenOwnFight;
        private bool queenWonHandled;
        private bool queenRevisit;
        private QuestDlg questDlg;
        private System.Action afterVictory;
        private System.Action questFightNext;
        private bool reelKeep;
        private int reelAskShot;
        private float ridgeDuelNext;
        private int ridgeBeat;
        private const int StairSteps = 18;
        private const float LandingZ0 = 28.6f;
        private const float LandingZ1 = 40.6f;
        private RosterMode rosterMode;
        private Hero rosterPick;
        private bool rosterHub;
        private bool tavernMenuSeen;
        private bool createConfirm;
        private Vector2 newScroll;
        private int newHealth;
        private const int NewMin = 10;
        private const int NewMax = 20;
        private const int NewPool = 50;
        private const int NewSkillMax = 3;
        private static readonly int[] AttrCost;
        private static readonly Skill[] AllSkills;
        private static readonly string[] AttrNames;
        private static readonly string[] SuggestedNames;
        private bool slotsOpen;
        private bool slotsSave;
        private static string SaveDirOverride;
        /// <summary>
        /// Nullable, so null is a third state besides true and false. Reading .Value while it is
        /// null throws InvalidOperationException.
        /// </summary>
        private bool? hasSaves;
        private DwData dwData;
        private DwVm vm;
        private ScriptHost sh;
        /// <summary>
        /// This is a separate System.Threading.Thread. Unity objects and most UnityEngine calls may
        /// only be used from the main thread, so anything this thread runs must not touch them
        /// directly.
        /// </summary>
        private System.Threading.Thread scriptThread;
        private bool scriptFinishing;
        /// <summary>
        /// For a volatile int, single reads and writes are atomic, but ++ or += is not; counting
        /// from two threads would lose updates without Interlocked.
        /// </summary>
        internal volatile int scriptFightGroup;
        private int scriptStepDir;
        /// <summary>
        /// A party member's record is MemberSize long, and the constants below are offsets and
        /// sizes inside one record. The item table ends exactly at the record's end: ItemOff +
        /// ItemSlots × ItemSize = 236 + 12 × 23 = 512. Growing ItemSize or ItemSlots would run past
        /// MemberSize.
        /// </summary>
        private const int MemberSize = 512;
        private const int GoldOff = 85;
        private const int ItemOff = 236;
        private const int ItemSize = 23;
        /// <summary>
        /// Slot k starts at ItemOff + k × ItemSize: slot 0 at 236, slot 11 at 489, and the last
        /// slot ends at 511. The count is the same as PackSize.
        /// </summary>
        private const int ItemSlots = 12;
        private const int StatusOff = 76;
        private Dictionary<int, string> paragraphs;
        private static readonly UnityEngine.Color[] CompanionColors;
        private const int MaxParty = 7;
        private float ksPendSince;
        private Place scriptPlace;
        private int scriptArmedBefore;
        private Dictionary<string, KeyValuePair<long, List<string>>> shopSnap;
        private bool shopSaid;
        private int flashCount;
        private int paraOpen;
        private static readonly Regex ParaRef;
        /// <summary>
        /// volatile, so a flag raised on one thread is seen on the next read elsewhere; clearing it
        /// after reading is still two separate steps.
        /// </summary>
        private volatile bool cheerPending;
        private float scriptScroll;
        private static readonly Regex ShopLine;
        private static readonly Regex GoldLine;
        private static readonly Regex WhoHas;
        private static readonly SeaHub[] SeaHubs;
        private SeaHub seaLeg;
        private SeaHub seaLegTo;
        private string seaLead;
        private const int EdgeExitSub = 78;
        private int edgeX;
        private int edgeY;
        private int edgeD;
        private SpellDef detailSpell;
        private int sheetSpellPage;
        private int lightSteps;
        private int cloakSteps;
        private float lightBonus;
        private bool clanBuiltAwake;
        private static readonly int[][] ClanSpots;
        private static readonly Beat[] Beats;
        private Beat beat;
        private float beatStart;
        private bool beatOpenFlag;
        private bool beatReplay;
        private GUIStyle beatTitle;
        private GUIStyle beatText;
        private static string beatsTourWord;
        private float irkDiagT;
        private const int ShrineX = 13;
        private const int ShrineY = 4;
        private bool ritualBusy;
        private bool ritualDone;
        private float ritualDim;
        private float ritualFlash;
        private float ritualShake;
        private Transform tavernDoor;
        private float tavernIdle;
        private bool tavernScriptAsked;
        private static readonly Regex TavernNameRx;
        private const string TourFlag = "E:/Unity/DragonWars/tour.flag";
        private const string TourDir = "E:/Unity/DragonWars/Tour/";
        private bool tourHideHud;
        private string talkOutcome;
        private int assetShot;
        private static readonly int[][] UnreadCells;
        private static readonly object[][] EpicStops;
        private TransferFile travel;
        private Transfer pendingTransfer;
        private int pendingFacing;
        private static readonly (string, string, float, float, float)[] TunnelFormation;
        private static readonly Dictionary<string, int> spellActionIds;
        private Hero pendingSpellHero;
        private int pendingSpellCost;
        private SpellDef pendingSpell;
        private bool videoRun;
        private string pacedLog;
        private float pacedT0;
        private const string WarpFile = "E:/Unity/DragonWars/warp.txt";
        private bool warpClearNergal;
        private bool warpClearQueen;
        private bool warpGem;
        private string warpReel;

        /// <summary>
        /// AfterSceneLoad runs this once, after the first scene has finished loading, so the game
        /// starts even when no scene places a Game.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // The check stops a second Game from being added when the scene already holds one.
            // AddComponent runs the new component's Awake at once, before this call returns.
            if (FindObjectOfType<Game>() == null)
                new GameObject("Dragon Wars").AddComponent<Game>();
        }

        /// <summary>Highest level in the party, or 0 outside the game.</summary>
        public int TopLevel
        {
            get
            {
                // Outside the title state with a party present, the result starts at 1, so an
                // empty party still reports 1. With levels 3, 7 and 5 the result is 7.
                int top = 0;
                if (state != State.Title && party != null)
                {
                    top = 1;
                    foreach (Hero hero in party)
                        top = Mathf.Max(top, hero.level);
                }
                return top;
            }
        }

        /// <summary>The live map id, or 0 outside the game.</summary>
        public int MapId
        {
            get
            {
                // This returns 0 before any map has loaded as well as on the title screen.
                if (state == State.Title || map == null)
                    return 0;
                return map.id;
            }
        }

        private void Awake()
        {
            // Bestiary.Tune is static, so it is cleared here to keep a new Game from starting with
            // a value left by an earlier one.
            Bestiary.Tune = null;
            // This is set before any loading below, so code reached from inside Awake already
            // finds this instance through Current.
            Current = this;
            file = MapFile.Load();
            MapFixes.Apply(file);
            // With no map data, the component disables itself and leaves before any camera, light,
            // texture or map is created. A disabled MonoBehaviour gets no Update or OnGUI calls,
            // so nothing below runs for it.
            if (file == null || file.maps == null || file.maps.Length == 0)
            {
                Debug.LogError("No maps found. Run Tools/export_dragonwars.py to create Assets/Resources/DragonWars/maps.json.");
                enabled = false;
                return;
            }

            // This reuses the scene's main camera when there is one. A camera made here is tagged
            // MainCamera so that later Camera.main lookups find it.
            cam = Camera.main;
            if (cam == null)
            {
                cam = new GameObject("Camera").AddComponent<Camera>();
                cam.tag = "MainCamera";
            }
            // The solid clear colour fills every pixel that no geometry covers.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.fieldOfView = BaseFov;
            // The near plane sits close to the eye so surfaces just in front of the party are not
            // cut away. Nothing beyond 80 units is drawn.
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 80f;

            var torchObject = new GameObject("Torch");
            // worldPositionStays is false, so the offset below is measured from the camera. The
            // light then follows every step and turn with no code of its own.
            torchObject.transform.SetParent(cam.transform, false);
            torchObject.transform.localPosition = new Vector3(0f, 0.2f, 0.2f);
            torch = torchObject.AddComponent<Light>();
            torch.type = LightType.Point;
            // A point light lights in all directions out to its range of 11 units and adds nothing
            // beyond it.
            torch.range = 11f;
            torch.color = new UnityEngine.Color(1f, 0.78f, 0.5f);
            // Unity expects one active AudioListener. A listener is added only when the camera
            // lacks one, so an existing main camera does not end up with two.
            if (cam.GetComponent<AudioListener>() == null)
                cam.gameObject.AddComponent<AudioListener>();

            // These three run before the first LoadMap below, so the map loads with their data in
            // place.
            LoadNames();
            LoadTravel();
            InitScripts();

            // A MapViewer left in the scene is switched off, so it stays idle while the game runs.
            MapViewer viewer = FindObjectOfType<MapViewer>();
            if (viewer != null)
                viewer.enabled = false;

            // Each texture is a single colour, built once here and reused for drawing. The alpha
            // values set the see-through panels: shadeTex is black at 0.55 and panel is at 0.88.
            white = ProceduralArt.Solid(UnityEngine.Color.white);
            shadeTex = ProceduralArt.Solid(new UnityEngine.Color(0f, 0f, 0f, 0.55f));
            redTex = ProceduralArt.Solid(new UnityEngine.Color(0.15f, 0f, 0f, 0.8f));
            panel = ProceduralArt.Solid(new UnityEngine.Color(0.06f, 0.05f, 0.08f, 0.88f));
            hpFill = ProceduralArt.Solid(new UnityEngine.Color(0.8f, 0.2f, 0.2f));
            mpFill = ProceduralArt.Solid(new UnityEngine.Color(0.3f, 0.45f, 0.95f));
            hpBack = ProceduralArt.Solid(new UnityEngine.Color(0.15f, 0.12f, 0.14f));

            // The map load sets the start pose. The next two lines copy it straight onto the
            // camera, so the first frame is drawn from there.
            LoadMap(mapIndex, -1, -1);
            // The camera is placed directly on targetPos and faces yaw, with no pitch or roll.
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            // Switches are read only after the first map has loaded, so every mode below starts
            // with a live map.
            string[] args = System.Environment.GetCommandLineArgs();
            bool selfTest = System.Array.IndexOf(args, "-selftest") >= 0;
            // The static flag is written even when no flag file exists, so other code can see a
            // self-test run that fell through to normal play.
            selfTestRun = selfTest;
            // -mute sets Music.TestMute and also sets AudioListener.volume to 0, which silences
            // every AudioSource in the scene, not only music.
            if (System.Array.IndexOf(args, "-mute") >= 0)
            {
                Music.TestMute = true;
                AudioListener.volume = 0f;
            }
            // VideoStart runs before the mode checks, so it applies to every launch, including
            // tours and automated play.
            VideoStart();
            // The flag files matter only together with -selftest; a leftover file alone changes
            // nothing. When both files exist, the tour wins and automated play is never started.
            if (selfTest && File.Exists(TourFlag))
            {
                StartCoroutine(Tour());
                // Returning here skips the -reel switch, so a reel is never started during a tour.
                return;
            }
            if (selfTest && File.Exists(AutoFlag))
            {
                StartCoroutine(AutoPlay());
                // As with the tour, this return means -reel is ignored during automated play.
                return;
            }
            // A -selftest run with neither flag file falls through to here, so it can still start
            // a reel.
            if (System.Array.IndexOf(args, "-reel") >= 0)
            {
                int at = System.Array.IndexOf(args, "-reel");
                // The reel name is the argument after -reel, unless there is none or the next
                // argument is another switch. "-reel myreel -mute" gives "myreel", while "-reel
                // -mute" and a trailing "-reel" give null.
                string reelName = at + 1 < args.Length && !args[at + 1].StartsWith("-") ? args[at + 1] : null;
                StartCoroutine(ReelFromLaunch(reelName));
            }
        }

        /// <summary>Saves the next rendered frame as a PNG in the autoplay folder.</summary>
        private IEnumerator Shot(string name)
        {
            // ReadPixels reads what has been drawn so far. Waiting for the end of the frame means
            // the whole frame, interface included, is captured rather than a part-drawn one.
            yield return new WaitForEndOfFrame();
            // The texture is sized to the screen at capture time, so the image matches the current
            // window. RGB24 stores no alpha channel.
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
            shot.Apply();
            // The path is AutoDir + name + ".png", so Shot("start") writes "AutoPlay/start.png"
            // under AutoDir. File.WriteAllBytes overwrites an existing file and throws
            // DirectoryNotFoundException when the folder is missing.
            File.WriteAllBytes(AutoDir + name + ".png", shot.EncodeToPNG());
            // A Texture2D holds native memory that garbage collection does not free. Without
            // Destroy, each screenshot would leak one screen-sized texture.
            Destroy(shot);
        }
    }
}
