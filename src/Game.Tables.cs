/*
 * Fills the static lookup tables of the partial Game class in one static constructor: quest guide
 * steps and milestones, per-cell and per-item hints, chronicle and story-beat texts, cutscene
 * orders and titles, map names, sea routes, spell-name mappings and the regular expressions that
 * sort and parse game text. Most entries carry a delegate that takes a Game and tests its flags,
 * visited maps or party inventory. Those delegates are only stored here and run later against a
 * live instance. Statements run top to bottom, and FinalRoute is built by BuildFinalRoute after
 * FinalStations is set. Several tables are ordered or keyed in parallel (Guide with Milestones,
 * ReelOrder with FilmTitles and ReelZones, SpellIdNames with spellActionIds), so a change to one
 * means checking the others.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Runs once, before the first access to a static member of Game or the first creation of a
        /// Game instance. An exception thrown anywhere here, such as a duplicate key in a
        /// dictionary initializer or a malformed regex pattern, surfaces as a
        /// TypeInitializationException. Every later use of Game in the same run throws it again, so
        /// one bad edit to any table disables the whole class, not just the feature that reads that
        /// table.
        /// </summary>
        static Game()
        {
            // Direction offsets indexed 0..3 in clockwise order, so adding 1 modulo 4 to an index
            // gives the direction to its right. Grid y grows southward: facing 0 from cell 5,4
            // gives 5,3, and facing 1 gives 6,4. Dir3 further down uses the same order but puts
            // north at +z, so one grid step in y runs opposite to world z.
            Dx = new int[] { 0, 1, 0, -1 }; Dy = new int[] { -1, 0, 1, 0 }; // N, E, S, W

            // Thirteen ordered steps, each with a title, instructions in how, an optional lead
            // delegate and a done predicate evaluated later against the live Game. Many done tests
            // also pass on proof of later progress, for example Seen(FinalBattleMapId) in the
            // sword and gem steps, so a party that skipped ahead still counts earlier steps as
            // met. Both "Freedom Sw" and "Sword of Freedom" are tested wherever the sword matters.
            // The last step tests bit 16 of QuestStage("final"): a stage of 17 gives 17 & 16 = 16,
            // which is done, while 15 gives 0, which is not. Milestones refers to these steps by
            // index.
            Guide = new Game.GuideStep[] {
                new Game.GuideStep { title = "Get out of Purgatory",
                    how = "Talk to everyone in the slums (P lists the places nearby; walk to a name and press Space). Marrow, the hedge-wizard, starts your magic. Every wall has a weak place: someone in the slums knows the way out. Doors marked as passages lead to the roads of Dilmun.",
                    done = delegate(Game g) { return g.Seen(74) || g.Seen(84) || g.Seen(87) || g.Seen(90) || g.Seen(93) || g.Seen(80); } },
                new Game.GuideStep { title = "Learn the roads and the ships",
                    how = "Towns are reached on foot over the overworld (T shows the chart). Islands need a ship: speak to the harbour master at a dock and choose a destination. Smuggler's Cove (map 80) sails to the Necropolis, Freeport, the sunken ruins and Rustic. Two glowing nexuses on the overworld (22,18 and 19,8) lead into the Mystic Woods, where the Mushrooms grow.",
                    done = delegate(Game g) { return g.Seen(84) || g.Seen(87) || g.exploredByMap.Count >= 5; } },
                new Game.GuideStep { title = "Take the Mushrooms to Nergal (Necropolis)",
                    how = "Sail to the Necropolis (map 84). The way to the centre is a secret wall in the NORTH side of cell 7,11. Beat Nergal's court at 5,9, then USE the Mushrooms there and choose a volunteer. Nergal's boon is a Silver Key.",
                    done = delegate(Game g) { return g.Fl(11) || g.Fl(106) || g.PartyHolds("Silver K"); } },
                new Game.GuideStep { title = "Win the Golden Boots (City of the Yellow Mud Toad)",
                    how = "In the Yellow Mud Toad (map 78) the priest at 4,3 wants the mud flow sealed. Stand ON the fissure at 5,4 and cast Create Wall from the sheet (C); the caster turns to face the flow. He then gives you the Golden Boots.",
                    done = delegate(Game g) { return g.PartyHolds("Golden Boots") || g.Fl(106); } },
                new Game.GuideStep { title = "Free Irkalla on the Isle of Woe",
                    how = "On Magan (map 88) stand at 2,14 facing EAST and USE the Golden Boots to hop the water. Give Irkalla (5,14) the Silver Key. She gives you a vial to breathe underwater, and a hint.",
                    done = delegate(Game g) { return g.Fl(106); } },
                new Game.GuideStep { title = "Fetch the Skull of Roba (sunken ruins)",
                    how = "The sunken ruins lie across the water (overworld 38,16), out of reach on foot: sail there from Smuggler's Cove (map 80, enter it from the overworld; the pirates in the dock house want a bribe), speak to the harbour master at the dock and choose the sunken ruins. The skull lies underwater, and you cannot go down without Irkalla's Water Potion: walk to the open well (5,4), open the sheet (C) and click \"Use here\" on the Water Potion (it is in the pack of Gershwin). A clam holds the skull: say NO to the skull, YES to the clam.",
                    done = delegate(Game g) { return g.PartyHolds("Skull") || g.Fl(14) || g.PartyHolds("Freedom Sw") || g.PartyHolds("Sword of Freedom"); } },
                new Game.GuideStep { title = "Open the Dwarf Valley",
                    how = "In the Dwarf Valley (map 85) the statue at 4,3 'has no eyes': USE the Jade Eyes on it and the tunnel at 2,3 opens.",
                    done = delegate(Game g) { return g.Seen(86) || g.Fl(14); } },
                new Game.GuideStep { title = "Wake the dwarves and have the sword forged",
                    how = "In the Clanhall (map 86) the vault walls are stone: cast Soften Stone in the vaults and the event inside wakes the dwarves. The smith at the forge (5,7) takes the Skull. Then return to the Isle of Woe (map 88): the Sword of Freedom lies at 5,13.",
                    done = delegate(Game g) { return g.PartyHolds("Freedom Sw") || g.PartyHolds("Sword of Freedom") || g.Seen(FinalBattleMapId); } },
                new Game.GuideStep { title = "Win the Dragon Gem",
                    how = "The Dragon Queen (map 102) says: use the Dragon Gem and I will answer your call. The Gem comes from the dragon in the vaults under Lansk (map 108, cell 7,7): cast a HEALING spell on it. The stairs down to the vaults (map 90, cell 5,9) are locked until Lansk's official (6,4) is paid: face him, USE the Bureaucracy skill from the sheet (C), and offer 500 gold or more.",
                    done = delegate(Game g) { return g.PartyHolds("Dragon Gem") || g.Fl(137) || g.Seen(FinalBattleMapId); } },
                new Game.GuideStep { title = "Journey to Nisir",
                    lead = delegate(Game g) { return g.PartyHolds("Dragon Gem") && (g.PartyHolds("Freedom Sw") || g.PartyHolds("Sword of Freedom")) ? "You hold the Sword of Freedom and the Dragon Gem: everything needed to take Namtar. Now go to his mountain. " : ""; },
                    how = "Nisir lies on the overworld (map 70). Press T for the chart and click Nisir, or walk to the cell that asks \"Enter Nisir\". By boat you land at the Old Dock, then Pilgrim's Dock, then up the road to the mountain; every hero must wear Pilgrim Garb for the pilgrims' boat.",
                    done = delegate(Game g) { return g.Seen(74) || g.Seen(FinalBattleMapId); } },
                new Game.GuideStep { title = "Prepare for the Mountain of Salvation (Nisir)",
                    how = "Nisir (map 74). The crevice is the dead end at 5,8: walk in from the west and stay FACING the rock at its end. Buy a point of Mountain Lore and of Climb on a hero (C sheet, the + buttons), then click the skill NAMES on that sheet while standing there: Mountain Lore first, then Climb. The chasm at 8,12 needs the Golden Boots. The shrine at 13,4 answers the Sword of Freedom. The front door (11,11) is a trap: fall through 13,12 instead. Air Summon scrolls lie in the ancient ruins (map 75): step on 2,15 and 14,10 to wake the guards that fill the chests.",
                    done = delegate(Game g) { return g.Seen(FinalBattleMapId); } },
                new Game.GuideStep { title = "Cross Namtar's mountain",
                    how = "Map 97. You land in a sealed chamber: walk to its north end (15,9), face NORTH, open the sheet (C) and click Lockpick (it needs a point): the wall there becomes a door. At the abyss edges (24,19 and 27,19) cast Air Summon to be carried across. Reveal Glamour breaks the illusion. At the battle plain (23,26) USE the Dragon Gem: the Queen burns the army. Then Namtar.",
                    done = delegate(Game g) { return g.QuestStage("final") != 0 || g.PartyHolds(RemainsName); } },
                new Game.GuideStep { title = "Carry Namtar's remains to the Pit",
                    how = "Back on Magan (map 88): north 9 from the arrival, east 12 along the row, then south 7 over the bridge to the finger of rock. Rest at the cairn on the way. Passages will not take a Dead Body.",
                    done = delegate(Game g) { return (g.QuestStage("final") & 16) != 0; } }
            };
            // Six general tips with no condition attached, unlike Guide and CellHints, so nothing
            // here depends on game state.
            AssistTips = new string[] {
                "Click a skill name on the character sheet (C) to USE it where you stand: Bureaucracy, Mountain Lore, Climb, Swim. Many puzzles want a skill used on a particular cell and facing.",
                "Attributes work the same way: click Strength, Dexterity, Intelligence or Spirit on the sheet to use it where you stand. A stone slab or a heavy block wants the Strength of your strongest hero.",
                "Field spells solve puzzles too: Create Wall seals a leak, Soften Stone opens a stone wall, Reveal Glamour breaks an illusion, Air Summon carries you across an abyss.",
                "Items work on the spot: USE a key, boots or gem where it belongs (standing on the right cell, facing the right way).",
                "A prisoner is freed with the right key or item at their cell; frozen or sleeping folk wake when the right event is triggered nearby. Try the places list (P) to find them.",
                "Stuck? Walk every wall of a dead-end: secret walls are drawn in a golden tint. Press Space on anything with a glowing ring."
            };

            // Each inner array is a pair: the item name as matched against the party's inventory,
            // then the hint text. Short and full forms of a name appear as separate rows, for
            // example "Freedom Sw" and "Sword of Freedom", which carry the same text, and
            // RemainsName supplies one key through a constant. Every row must keep exactly two
            // elements, with the name at index 0 and the text at index 1.
            ItemHints = new string[][] {
                new string[] { "Silver K", "Nergal's boon. Irkalla, chained on the Isle of Woe (Magan, map 88, cell 5,14), needs it: stand in front of her and Use it. You reach the isle with the Golden Boots, from the west shore at 2,14 facing east." },
                new string[] { "Mushroom", "These grow in the Mystic Woods. Nergal, in the Necropolis (map 84, cell 5,9), wants them: after his court falls, Use them there and choose a volunteer." },
                new string[] { "Golden Boots", "These hop the party over water you cannot wade: Use them on the west shore of the Isle of Woe (map 88, cell 2,14) facing east. They also cross the chasm at Nisir (map 74, cell 8,12)." },
                new string[] { "Jade Eye", "They fit the eyeless dwarf statue in the Dwarf Valley (map 85, cell 4,3): stand before it and Use them. A tunnel opens." },
                new string[] { "Skull", "A smith has been waiting for this: the forge in the Dwarf Clanhall (map 86, cell 5,7). Wake the dwarves first (Soften Stone in the vaults), then give it to him. The blade appears back on the Isle of Woe." },
                new string[] { "Dragon Gem", "The Dragon Brood Queen answers it. On Namtar's mountain (map 97), Use it on the battle plain at cell 23,26 and she burns the army for you." },
                new string[] { "Freedom Sw", "Reforged for one purpose. Use it at the shrine on Nisir (map 74, cell 13,4), and carry it into Namtar's mountain." },
                new string[] { "Sword of Freedom", "Reforged for one purpose. Use it at the shrine on Nisir (map 74, cell 13,4), and carry it into Namtar's mountain." },
                new string[] { "Water Potion", "Irkalla's gift: it lets you breathe underwater, and the skull lies below. Enter the sunken ruins from the overworld (38,16), stand at the open well (5,4), then open the sheet (C) and click \"Use here\" on the potion." },
                new string[] { "Air Summon", "Namtar's mountain (map 97) needs this spell: cast it at the abyss edges (cells 24,19 and 27,19) to be carried across." },
                new string[] { "Dead Body", "The passages under the Necropolis will not take it. Leave it in a chest before you go on, and take it up again later." },
                new string[] { RemainsName, "Carry these to the Pit of Magan. On Magan (map 88) go north 9 from the arrival, east 12, then south 7 over the bridge to the finger of rock." },
                new string[] { "Stone Arms", "The broken arms of a statue. Somewhere a statue is missing them: look for a statue with its arms gone, and Use them there." },
                new string[] { "Beast Horn", "A horn of the beast-god Enkidu's worshippers. It may matter in the Mystic Woods, or to someone who knows the old druids." },
                new string[] { "Dragon Tooth", "A dragon's tooth. Dragons remember who helped them: it may count for something in Dragon Valley (map 102) or with a smith who works dragon bone." },
                new string[] { "Mirror", "A mirror. The Slave Estate (map 107) is full of them: some of its rooms may care what a mirror shows." }
            };
            // Each entry gives a map, an x, a y, the hint text and either null or a condition.
            // Most conditions are the negation of the done test of the matching Guide step (for
            // example !g.Fl(106) against "Free Irkalla"), so the hint drops once that step is met.
            // Map ids given through FinalMapId and FinalBattleMapId move whenever those constants
            // change. The numbers written inside the hint strings do not move with them.
            CellHints = new Game.CellHint[] {
                H(84, 5,9, "Hint: beat Nergal's court, then USE the Mushrooms and pick a volunteer. His boon is the Silver Key.", null),
                H(84, 7,11, "Hint: the wall to the NORTH of this cell is secret. Walk into it.", null),
                H(78, 4,3, "Hint: the priest wants the mud flow sealed. Stand on the fissure (5,4) and cast Create Wall from the sheet (C).", delegate (Game g) { return !g.PartyHolds("Golden Boots") && !g.Fl(106); }),
                H(78, 5,4, "Hint: cast Create Wall here, from the sheet (C), to seal the leak.", delegate (Game g) { return !g.PartyHolds("Golden Boots") && !g.Fl(106); }),
                H(80, 4,4, "Hint: the pirates in the dock house will not let strangers pass. Bribe them to get through to the boats.", delegate (Game g) { return !g.Fl185(1); }),
                H(80, 3,4, "Hint: the pirates will only let you through if you bribe them. Pay them, then go on to Ugly's boat.", delegate (Game g) { return !g.Fl185(1); }),
                H(FinalMapId, 2,14, "Hint: face EAST and USE the Golden Boots to hop across the water.", delegate (Game g) { return !g.Fl(106); }),
                H(FinalMapId, 5,14, "Hint: Irkalla wants the Silver Key. USE it here.", delegate (Game g) { return !g.Fl(106); }),
                H(91, 5,4, "Hint: the skull lies underwater. Open the sheet (C) and click \"Use here\" on the Water Potion: it lets the party breathe below.", delegate (Game g) { return !g.PartyHolds("Skull") && !g.Fl(14) && !g.PartyHolds("Freedom Sw") && !g.PartyHolds("Sword of Freedom"); }),
                H(85, 4,3, "Hint: the statue has no eyes. USE the Jade Eyes on it.", delegate (Game g) { return !g.Seen(86); }),
                H(86, 5,7, "Hint: the smith needs the Skull of Roba. Wake the dwarves first (Soften Stone in the vaults).", delegate (Game g) { return !g.PartyHolds("Freedom Sw"); }),
                H(90, 6,4, "Hint: face the official and USE the Bureaucracy skill from your character sheet (C). He asks for \"lubricating money\": offer 500 gold or more and he unlocks the stairs to the vaults.", delegate (Game g) { return !g.Fl185(1); }),
                H(90, 5,9, "Hint: the official at 6,4 holds the key. Face him, USE Bureaucracy from the sheet (C), and offer 500 gold or more.", delegate (Game g) { return !g.Fl185(1); }),
                H(108, 7,7, "Hint: cast a healing spell on the dragon to win the Dragon Gem.", delegate (Game g) { return !g.PartyHolds("Dragon Gem"); }),
                H(74, 5,8, "Hint: face the rock at the end of this dead end, open the sheet (C), click Mountain Lore, then Climb. A hero needs a point in each: buy it with +.", delegate (Game g) { return true; }),
                H(74, 8,12, "Hint: face EAST and USE the Golden Boots to leap the chasm. Beyond it, go through the door and walk to the glowing middle of the room: the floor gives way.", delegate (Game g) { return true; }),
                H(74, 10,12, "Hint: through the door ahead, walk east to the red glow in the middle of the room (13,12): the floor gives way into Namtar's mountain.", null),
                H(74, 11,12, "Hint: keep walking east to the red glow in the middle of the room (13,12). The floor gives way there.", null),
                H(74, 12,12, "Hint: one more step east: the glowing middle of the room (13,12) is the way down.", null),
                H(74, 13,4, "Hint: USE the Sword of Freedom at the shrine.", null),
                H(75, 15,2, "Hint: the slab can be moved by force. Open the sheet (C) of your strongest hero and click Strength; try again if it slips. Stairs lie beneath it.", delegate (Game g) { return !g.Fl(5); }),
                H(75, 2,15, "Hint: beating the guard here fills the chest at 1,16 (Air Summon scrolls).", null),
                H(75, 14,10, "Hint: beating the guard here fills the chest at 15,9.", null),
                H(FinalBattleMapId, 15,14, "Hint: you are sealed in. Walk north to 15,9, face north, then open the sheet (C) and click Lockpick (it needs a point). The wall becomes a door.", null),
                H(FinalBattleMapId, 15,10, "Hint: one more step north (15,9): face north, then Lockpick from the sheet (C).", null),
                H(FinalBattleMapId, 15,9, "Hint: face NORTH and use Lockpick from the sheet (C): it picks the lock in this wall. It needs a point in Lockpick; buy one with +.", delegate (Game g) { return true; }),
                H(FinalBattleMapId, 24,19, "Hint: cast Air Summon at the abyss edge to be carried across.", null),
                H(FinalBattleMapId, 27,19, "Hint: cast Air Summon at the abyss edge to be carried across.", null),
                H(FinalBattleMapId, 23,26, "Hint: USE the Dragon Gem here to call the Dragon Queen.", null),
            };
            // Namtar's speech as five lines in order; readers index it positionally, so reordering
            // changes what is said first.
            NamtarLines = new string[] {
                "WHO DARES TREAD ON THE ASH OF MY THRONE?",
                "I crawled out of the Pit before your kingdoms had names. I took Dilmun on its knees, and it begged me to take more.",
                "You freed my slaves. You burned my army. You carry my death in your arms like a trophy, and you think that makes you worthy to face me?",
                "I have died before, little heroes. I found it... boring.",
                "Come, then. Come and give me your souls. The Pit is HUNGRY!",
            };
            // Four tints whose channels go above 1. Unity's Color does not clamp its components,
            // so values like 1.8 stay as given and act as over-bright multipliers wherever the
            // tint is applied. The count matches the four RiseCurses below.
            RiseTints = new Color[] { new Color(1.8f, 0.45f, 0.35f), new Color(0.5f, 0.95f, 1.8f), new Color(0.6f, 1.7f, 0.5f), new Color(1.9f, 1.5f, 0.5f) };
            // Four taunts, the same count as RiseTints above, so one index can select from both
            // arrays without running past either end.
            RiseCurses = new string[] {
                "You cannot kill what the Pit has sworn to keep!",
                "Again! Again you bring me to my knees, and AGAIN I rise!",
                "My death is a door, little heroes. I walk through it as I please!",
                "Dilmun's dust will drink your names. RISE, MY CHILDREN!" };
            // Starts empty and is static, so every Game instance shares one cache, and entries
            // added at run time live until the domain unloads. Keys are strings and values float
            // arrays.
            stampCache = new Dictionary<string, float[]>();
            // A dark brown used for ink on the overworld chart.
            ChartInk = new Color(0.2f, 0.11f, 0.05f);
            // Chronicle entries: an id, a sentence of past-tense story text, and a predicate that
            // says whether that event has happened. The ids are strings; IrkallaStageId supplies
            // one through a constant shared with FilmOrder, ReelOrder, FilmTitles and ReelZones.
            // Predicates test visited maps, Stage name and level pairs, flags, party items, joined
            // companions and deaths. For example "lost" is true whenever AnyDead reports a dead
            // party member, and "pit" needs both Seen(FinalMapId) and Stage("final", 1). Several
            // entries can be true at once; the array order is the order they are listed in.
            Chronicle = new Game.Chron[] {
                C("slums", "Woke in the slums of Purgatory with nothing but wits and fists, and went looking for work, friends, something to wear and something to swing.", delegate (Game g) { return g.Seen(71); }),
                C("out", "Found the weak place in Purgatory's wall and got out into the wider world of Dilmun.", delegate (Game g) { return g.Seen(72) || g.Seen(70); }),
                C("marrow", "Met Marrow, the hedge-wizard of the slums, who offered a road into Low Magic.", delegate (Game g) { return g.Stage("low", 1); }),
                C("phoebus", "Reached Phoebus, a city where soldiers watch the taverns and nobody asks who has the Strosstrupen's ear.", delegate (Game g) { return g.Seen(76); }),
                C("temple", "Went down into the lower sanctum of Phoebus' temple and drove out the cultists; Berengaria and Mystalvision woke from their dream.", delegate (Game g) { return g.Stage("sun", 2); }),
                C("sunroad", "Mystalvision taught the road of Sun Magic and sent the party off with two scrolls.", delegate (Game g) { return g.Stage("sun", 3); }),
                C("highroad", "Utnapishtim taught the road of High Magic and gave two scrolls.", delegate (Game g) { return g.Stage("high", 3); }),
                C("lowroad", "Marrow taught the road of Low Magic.", delegate (Game g) { return g.Stage("low", 3); }),
                C("quag", "Came to the bridge to Quag, and was welcomed to the Isle of Luxury at the Official Visitors Information Bureau.", delegate (Game g) { return g.Seen(81); }),
                C("lansk", "Reached Lansk, where officials and soldiers keep a tight hold and a bribe goes a long way.", delegate (Game g) { return g.Seen(90); }),
                C("bridge", "Crossed the bridges of Lansk, past the sleepers in the barracks and the armory by the official's desk.", delegate (Game g) { return g.Seen(77) || g.Seen(73); }),
                C("cove", "Found Smuggler's Cove, a hidden dock house full of pirates and the boats beyond it.", delegate (Game g) { return g.Seen(80); }),
                C("necro", "Sailed to the Necropolis, the City of the Dead, and found the way to its heart through a secret wall.", delegate (Game g) { return g.Seen(84); }),
                C("nergal", "Served Nergal in the Necropolis: the Mushrooms were given, a volunteer was chosen, and the Silver Key was the boon.", delegate (Game g) { return g.Fl(11); }),
                C("woods", "Entered the Mystic Woods and met Hollin, the lonely druid, who asked the party to face the trees that had turned.", delegate (Game g) { return g.Seen(93); }),
                C("druid", "Faced the walking trees. Hollin led the party to the standing stones, and Enkidu himself gave the road of Druid Magic.", delegate (Game g) { return g.Stage("druid", 3); }),
                C("magan", "Went down into Magan, the cavern beneath the world, where heat saps the strength and Namtar's army walks.", delegate (Game g) { return g.Seen(FinalMapId); }),
                C("boots", "Won the Golden Boots from the priest of the Yellow Mud Toad by sealing the leak in the city's foundations.", delegate (Game g) { return g.PartyHolds("Golden Boots"); }),
                C(IrkallaStageId, "Hopped the water on the Golden Boots and freed Irkalla from her chains with the Silver Key. She cursed Namtar and walked free.", delegate (Game g) { return g.Fl(106); }),
                C("potion", "Irkalla's gift: a vial of potion that lets the party breathe the waters of the surface realm.", delegate (Game g) { return g.Stage("irkpotion", 1); }),
                C("sunken", "Drank Irkalla's potion and went down into the sunken ruins in the Eastern Isles.", delegate (Game g) { return g.Seen(92); }),
                C("clam", "Found the giant clam in the sunken grotto and took it, hoping the skull of Roba was inside.", delegate (Game g) { return g.Stage("clamtaken", 1); }),
                C("valley", "Reached the Dwarf Valley, where a statue without eyes guards the way under the mountain.", delegate (Game g) { return g.Seen(85); }),
                C("eyes", "Gave the statue its Jade Eyes. The wall of the tunnel slid open.", delegate (Game g) { return g.Fl(13); }),
                C("clanhall", "Came up out of the tunnel into the Dwarf Clanhall, where the dwarves stand frozen as stone.", delegate (Game g) { return g.Seen(86); }),
                C("dwarves", "Softened the vault walls and woke the dwarves of the Clanhall.", delegate (Game g) { return g.Fl(14); }),
                C("smith", "Gave the Skull of Roba to the dwarven smith. He swore the blade would appear on the Island of Woe.", delegate (Game g) { return g.Fl(15); }),
                C("sword", "Took the Sword of Freedom from its chest on the Island of Woe.", delegate (Game g) { return g.PartyHolds("Freedom Sw") || g.PartyHolds("Sword of Freedom"); }),
                C("freeport", "Landed at Freeport, a lawless harbour of smiths, wizards and thieves.", delegate (Game g) { return g.Seen(87); }),
                C("byzanople", "Came to Byzanople, a city under siege, and watched its wall hold.", delegate (Game g) { return g.Seen(79); }),
                C("siege", "Fought on the ridge above the Kingshomer army and saved the city.", delegate (Game g) { return g.Seen(99); }),
                C("kingshome", "Reached Kingshome, the island camp where the war is run from.", delegate (Game g) { return g.Seen(95) || g.Seen(96); }),
                C("queen", "Entered Dragon Valley and bent the Dragon Brood Queen to the party's side.", delegate (Game g) { return g.Seen(102) && g.QueenBeatenOrGem(); }),
                C("gem", "Won the Dragon Gem by healing the dragon beneath Lansk.", delegate (Game g) { return g.PartyHolds("Dragon Gem") || g.Fl(137); }),
                C("nisir", "Climbed Nisir, the high place of worship, up through the crevice and over the snow.", delegate (Game g) { return g.Seen(74); }),
                C("sworddrawn", "Raised the Sword of Freedom before the faceless god on Nisir. Lightning split the sky, struck the blade, and the whole party was charged with supernatural energy.", delegate (Game g) { return g.Stage("swordraised", 1) || g.Seen(FinalBattleMapId); }),
                C("namtar", "Fell into Namtar's own mountain. Ash on the wind, fire in the river, and an abyss where the road should be.", delegate (Game g) { return g.Seen(FinalBattleMapId); }),
                C("pit", "Carried Namtar's remains back to the Pit of Magan.", delegate (Game g) { return g.Seen(FinalMapId) && g.Stage("final", 1); }),
                C("ulrik", "Ulrik joined the party.", delegate (Game g) { return g.Joined("Ulrik"); }),
                C("halifax", "Halifax joined the party.", delegate (Game g) { return g.Joined("Halifax"); }),
                C("lost", "Lost a companion in the dark; the party goes on a hand short.", delegate (Game g) { return g.AnyDead(); }),
            };
            // No offset: Vector3.zero, so applying it leaves a position unchanged.
            CrouchOffset = Vector3.zero;

            // Three cells with named tuple fields mx, my and facing, where facing is a compass
            // letter as a char ('N' or 'W' here), not an index into Dx, Dy or Dir3.
            CouncilDoors = new (int mx, int my, char facing)[] { (7, 5, 'N'), (9, 5, 'N'), (9, 4, 'W') };

            // Display names indexed by spell id, 0 through 59, sixty slots in all. Slots 41, 48
            // and 51 are null, so code that reads a slot must allow for a missing name. Names are
            // shortened for display ("Rev. Glamour", "Sum. Salam."); spellActionIds at the end
            // maps full lower-case names onto these same slots, and it has no key for 41, 47, 48
            // or 51.
            SpellIdNames = new[] {
                "Mage Fire", "Disarm", "Charm", "Luck", "Lesser Heal", "Mage Light", "Fire Light", "Elvar's Fire", "Poogs Vortex",
                "Ice Chill", "Big Chill", "Dazzle", "Mystic Might", "Rev. Glamour", "Sala's Swift", "Vorn's Guard", "Cowardice", "Healing",
                "Group Heal", "Cloak Arcane", "Sense Traps", "Air Summon", "Earth Summon", "Water Summon", "Fire Summon", "Death Curse",
                "Fire Blast", "Insect Plag.", "Whirl Wind", "Scare", "Brambles", "Greater Heal", "Cure All", "Create Wall", "Soften Stone",
                "InvokeSpirit", "Beast Call", "Wood Spirit", "Sun Stroke", "Exorcism", "Rage of Mit.", null, "Fire Storm", "Inferno",
                "Holy Aim", "Battle Power", "Fire Column", "Mit. Bless", null, "Armor of Lt.", "Sunlight", null, "Major Heal", "Disarm Trap",
                "Guidance", "Radiance", "Sum. Salam.", "Charger", "Zak's Speed", "Kill Ray",
            };
            // Four hero model keys, one per party slot in a film.
            FilmHeroKeys = new[] { "WK_Heavy_Infantry_A_blue", "WK_Light_Infantry_A_green", "WK_Mage_A_purple", "WK_Priest_A_white" };
            // The 28 scene ids in order for films. Every id here also appears in ReelOrder, in the
            // same relative order, and each has an entry in FilmTitles and in ReelZones.
            FilmOrder = new[] { "tavern", "marrowmeet", "lowroad", "escape", "temple", "sunroad", "arrive78", "boots", "shrine", "grove", "druidroad", "arrive77", "arrive90", "lansk", "camp", "voyage", "arrive87", "cave", IrkallaStageId, "sunken", "valley", "eyes", "dwarves", "forge", "sword", "highroad", "nisir", "fall" };
            // The 36 scene ids in order for reels: FilmOrder with eight more inserted (council,
            // tunnel, ridge, court, hive, gemcall, namtar, pit). Those eight have titles in
            // FilmTitles but no entry in ReelZones, so a zone lookup for them has to go through
            // TryGetValue or ContainsKey, since the indexer throws KeyNotFoundException on a
            // missing key.
            ReelOrder = new[] { "tavern", "marrowmeet", "lowroad", "escape", "temple", "sunroad", "arrive78", "boots", "shrine", "grove", "druidroad", "arrive77", "arrive90", "lansk", "council", "tunnel", "camp", "ridge", "voyage", "arrive87", "court", "cave", IrkallaStageId, "sunken", "valley", "eyes", "dwarves", "forge", "sword", "hive", "highroad", "nisir", "fall", "gemcall", "namtar", "pit" };
            // Keys cover every id in ReelOrder, and each value is "title|subtitle" split by one
            // '|'. For example "fall" gives the title "The Fall" and the subtitle "Into Namtar's
            // mountain". The collection initializer calls Add, so a repeated key throws during
            // type initialisation.
            FilmTitles = new Dictionary<string, string> {
                {"council", "Prince Jordan's Council|Byzanople: the war room"}, {"tunnel", "The Tunnel Ambush|Under Byzanople"},
                {"ridge", "The Siege of Byzanople|The crack and the ridge"}, {"court", "Nergal's Court|The Necropolis: the feeding, and the Silver Key"},
                {"hive", "The Dragon Brood Queen|The hive in Dragon Valley"}, {"gemcall", "The Dragon Gem|The Queen answers on the battle plain"},
                {"namtar", "Namtar|The Throne of Ash"}, {"pit", "The Pit|Namtar's remains, and the end"},
                {"tavern", "The Tavern|Purgatory: a room you walk into, recruits named at the bar"},
                {"marrowmeet", "Meeting Marrow|Purgatory: the wizard in the alley"},
                {"lowroad", "The Low Road|Marrow teaches Low Magic"},
                {"escape", "Out of Purgatory|Through the wall, into Dilmun"},
                {"temple", "The Temple of the Sun|Phoebus: the entry, and the statues that wake"},
                {"sunroad", "The Sun Road|Mystalvision teaches Sun Magic"},
                {"boots", "The Golden Boots|City of the Yellow Mud Toad"}, {IrkallaStageId, "Irkalla Freed|The Silver Key on the Isle of Woe"},
                {"shrine", "The Shrine of Enkidu|The Mystic Wood: the lonely druid"}, {"grove", "The Walking Trees|The Mystic Wood"},
                {"druidroad", "The Druid Road|Enkidu at the standing stones"},
                {"arrive78", "Arrival: Mud Toad|The sinking city of the Quag"}, {"arrive77", "Arrival: The Bridges|The road to Lansk"},
                {"arrive90", "Arrival: Lansk|The barracks town"}, {"lansk", "The Dragon of Lansk|Heal it, and win the Dragon Gem"},
                {"camp", "Behind Enemy Lines|The Kingshome camp outside Byzanople"}, {"voyage", "A Voyage|Ships and the ferry"},
                {"arrive87", "Arrival: Freeport|First sight of the harbour"}, {"cave", "The Eerie Cave|The Underworld: the voice in the crystals"},
                {"sunken", "The Sunken Ruins|Irkalla's potion, the drowned street, the giant clam"},
                {"valley", "Arrival: The Dwarf Valley|The stone king"}, {"eyes", "The Jade Eyes|The statue sees again"},
                {"dwarves", "The Dwarves Awake|The Clanhall"}, {"forge", "The Skull at the Forge|The smith reforges the blade"},
                {"sword", "The Sword of Freedom|Back on the Isle of Woe"}, {"highroad", "The High Road|Utnapishtim teaches High Magic"},
                {"nisir", "The Mountain of Nisir|The shrine and the Sword"}, {"fall", "The Fall|Into Namtar's mountain"},
            };
            // Zone names keyed by the 28 FilmOrder ids; seven distinct zones occur (slum, town,
            // wilds, water, deep, dwarf, dungeon). The eight reel-only ids are absent.
            ReelZones = new Dictionary<string, string> {
                {"tavern","slum"},{"marrowmeet","slum"},{"lowroad","slum"},{"escape","slum"},
                {"temple","town"},{"sunroad","town"},
                {"boots","town"},
                {"shrine","wilds"},{"grove","wilds"},{"druidroad","wilds"},{"arrive78","wilds"},{"arrive77","wilds"},
                {"arrive90","town"},{"lansk","town"},{"camp","town"},{"voyage","water"},{"arrive87","town"},
                {"cave","deep"},{IrkallaStageId,"water"},{"sunken","water"},
                {"valley","wilds"},{"eyes","dwarf"},{"dwarves","dwarf"},{"forge","dwarf"},
                {"sword","dungeon"},{"highroad","town"},{"nisir","deep"},{"fall","wilds"},
            };
            // Five names, Cult0 to Cult4.
            TempleCult = new[] { "Cult0", "Cult1", "Cult2", "Cult3", "Cult4" };
            // Each station spans x0..x1 by y0..y1. The hounds and brood stations are single cells
            // (x0 equals x1 and y0 equals y1).
            FinalStations = new[] { new FinalStation { id = "dead", x0 = 7, y0 = 10, x1 = 9, y1 = 12 }, new FinalStation { id = "wardens", x0 = 15, y0 = 6, x1 = 16, y1 = 6 },
                new FinalStation { id = "cairn", x0 = 18, y0 = 6, x1 = 19, y1 = 6 }, new FinalStation { id = "hounds", x0 = 20, y0 = 7, x1 = 20, y1 = 7 }, new FinalStation { id = "brood", x0 = 20, y0 = 10, x1 = 20, y1 = 10 } };
            // Static constructor statements run in order, so BuildFinalRoute sees the tables
            // assigned above this line, FinalStations among them, but not the values assigned
            // below it. Moving this call above FinalStations, or making it depend on a later
            // table, changes what it reads.
            FinalRoute = BuildFinalRoute();
            // Credit lines in display order. Some begin with '#', '~' or '^' as a prefix, and
            // empty strings stand between groups; the code that draws these lines decides what
            // each prefix does. Inserting or removing empty strings changes the spacing.
            CreditLines = new string[] {
                "#DRAGON WARS", "A Re-imagining", "",
                "The Beast has been cast back into the Pit.", "Dilmun is free.", "",
                "", "~In loving memory of and many thanks to", "#Rebecca \"Burger\" Heineman", "~November 17, 2025", "", "", "",
                "Original game: Interplay Productions, 1989", "Re-imagined by a player who never forgot it.",
                "",
                "", "", "Thank you for playing.", "", "",
                "", "~This is an unofficial, non-commercial fan tribute made out of love for the game.",
                "~It is free, it is not for sale and never will be, and its source code is not published.",
                "~It is shared only as an installer, for anyone who wants to relive a great game.",
                "~The maker owns the original floppy edition of Dragon Wars and a digital copy from GOG.",
                "~Dragon Wars and its story, characters, names and original works belong to their rights holders.",
                "~This project is not affiliated with or endorsed by Interplay or any rights holder.",
                "~It also includes licensed third-party art, audio and effects, used under their licences.",
                "~If you hold rights to Dragon Wars and would like this removed, please just ask, and it will be.", "", "", "",
                "^But I really wish you wouldn't...",
            };
            // Three world positions for the gem scene; the first two share x 0 and y 0 and differ
            // only along z (74 against 48).
            GemNamtarAt = new Vector3(0, 0, 74); GemLandAt = new Vector3(0, 0, 48); GemStareCam = new Vector3(1.2f, 1.7f, 18);
            // Entry 5 equals GemStareCam, but Vector3 is a struct, so they are separate copies and
            // editing one leaves the other unchanged.
            GemCams = new Vector3[] { new Vector3(-30, 5, 36), new Vector3(10, 2.2f, 86), new Vector3(4.6f, 1.4f, 79), new Vector3(3.4f, 1.2f, 70), new Vector3(1.7f, 1.5f, 69.6f), new Vector3(1.2f, 1.7f, 18), new Vector3(1.2f, 1.7f, 25) };
            // Ten rows of two strings: the key or keys, then what they do. Each row must stay a
            // pair with the keys first.
            HelpKeys = new string[][] { new[] { "Arrows / WASD", "Walk, turn" }, new[] { "Space / F", "Visit the nearest place (or click it)" }, new[] { "C", "Character sheet: skills, spells, gear" },
                new[] { "P", "Places nearby (click one to walk there)" }, new[] { "J", "Journal: story cards and the manual's paragraphs" }, new[] { "T", "Chart of Dilmun (overworld)" }, new[] { "F6 / F9", "Quick save / quick load" }, new[] { "M / X", "Mute music / mute effects and ambience" }, new[] { "Esc", "Pause menu: save, load, options" }, new[] { "F1", "This page" } };
            // World unit directions in the same N, E, S, W order as Dx and Dy, with north as +z
            // and east as +x. Index 2 is (0, 0, -1) where Dy[2] is +1, which is why grid y and
            // world z run opposite ways.
            Dir3 = new Vector3[] { new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 0, -1), new Vector3(-1, 0, 0) };
            // Four object names, the pieces of Irkalla's chains.
            IrkallaChains = new string[] { "Chain post", "Chain link", "Cuff", "Ankle shackle" };
            // Six map ids with long display names. This is separate from DestNames: 70 reads "The
            // roads and seas of Dilmun" here and "the roads of Dilmun" there, so changing a name
            // in one table leaves the other as it was.
            LandNames = new Dictionary<int, string> {
                { 70, "The roads and seas of Dilmun" }, { 71, "Purgatory" }, { 74, "Nisir" }, { 84, "The Necropolis" }, { 93, "The Mystic Woods" }, { 102, "Dragon Valley" },
            };
            // A GuideStep kept outside the Guide array and used only as the own list of the first
            // milestone. It sets neither done nor lead, so both keep their default null and any
            // code that evaluates a step's done must allow for that.
            MeetSlums = new Game.GuideStep {
                title = "Meet the people of the slums",
                how = "Talk to everyone (P lists the places nearby; walk to a name and press Space). Marrow, the hedge-wizard, starts your magic; the barkeep can find you a companion."
            };
            // Four milestones. The first lists its own steps through own and leaves g0 and g1 at
            // their default of 0. The others name ranges of Guide by index: 0 to 1, 1 to 9 and 9
            // to 13. Guide has 13 steps, so 13 is one past the last index, and each range starts
            // where the previous one ends; read as exclusive bounds, they cover steps 0, 1..8 and
            // 9..12 back to back. Inserting or removing a Guide step means moving these numbers.
            Milestones = new Game.Milestone[] {
                new Game.Milestone { title = "Survive the slums of Purgatory", lore = "You have only your wits and your fists: find work, find friends, find something to wear and something to swing.", own = new Game.GuideStep[] { MeetSlums } },
                new Game.Milestone { title = "Find a way out of Purgatory", lore = "Its gates are watched, but every wall has a weak place, and someone in the slums knows the way.", g0 = 0, g1 = 1 },
                new Game.Milestone { title = "Cross Dilmun", lore = "The City States are none too friendly with one another, and the formal practice of magic is outlawed: sway hearts and minds as you travel. Free Irkalla, forge the Sword of Freedom, win the Dragon Gem.", g0 = 1, g1 = 9 },
                new Game.Milestone { title = "Topple Namtar, the Beast from the Pit", lore = "Vengeance must be yours. Climb Nisir, cross Namtar's own mountain, and carry the Beast's remains to the Pit.", g0 = 9, g1 = 13 }
            };

            // Sun Magic's map is 76, the same map that Chronicle's "phoebus" entry tests and that
            // DestNames names.
            MagicRoads = new Game.MagicRoad[] {
                new Game.MagicRoad { school = Skill.LowMagic, name = "Low Magic", map = 71,
                    lore = "Taught by bush wizards and holy men, and the gate to every other school: no one may learn the rest without it.",
                    rumour = "Someone in the slums still teaches the low arts, though Namtar has outlawed the rest.",
                    found = "In a back alley of Purgatory a mad old gnome keeps a magic shop. Beside it a hedge-wizard named Marrow wants his cellar cleared of vermin before he will teach." },
                new Game.MagicRoad { school = Skill.SunMagic, name = "Sun Magic", map = 76, lore = "Public and legal, the healing and shining school. Its master is Mystalvision, High Priest of the Temple of the Sun.",
                    rumour = "The Temple of the Sun in Phoebus still teaches, but its acolytes whisper that Mystalvision is not himself.",
                    found = "Phoebus, the Temple of the Sun. Mystalvision teaches there, but Namtar's cultists have whispered him mad. The acolyte Berengaria will help anyone who already knows the low arts." },
                new Game.MagicRoad { school = Skill.DruidMagic, name = "Druid Magic", map = 93,
                    lore = "The way of the elements and the beasts, purest and gentlest of the schools. The druid brotherhood is broken, and Enkidu the beast-god is gone from his forest.",
                    rumour = "Druid shrines still stand in the deep woods. Seek the beast-god Enkidu.",
                    found = "In the Mystic Woods a lonely druid named Hollin keeps the shrine. The old trees of the grove have turned; face them, and Enkidu will stand among the standing stones." },
                new Game.MagicRoad { school = Skill.HighMagic, name = "High Magic", map = 101,
                    lore = "The most powerful school and the most hunted. Its master Lanac'toor was destroyed, but rumour says he had a teacher in the Eastern Isles.",
                    rumour = "Lanac'toor's own teacher is said to live somewhere in the Eastern Isles. Ask the old soldiers and sailors.",
                    found = "Utnapishtim the Faraway lives in his hidden house, and he taught Lanac'toor. He will teach anyone who knows the low arts and can break the guardians still keeping Lanac'toor's watch below his house." }
            };
            // Eight flavour lines for the road.
            OmensRoad = new[] {
                "A crow watches you from a milestone, and does not fly when you pass.",
                "Smoke stands on the horizon, far too straight to be a cookfire.",
                "You pass a gibbet. Its tenant wore Namtar's colours, once.",
                "A cart lies on its side in the ditch. Nobody has come for the horse.",
                "The wind carries a sound like a bell, from nowhere that has a bell.",
                "Fresh hoofprints cross the road, and every one of them is iron-shod.",
                "A farmer boards up his windows as you go by, and will not meet your eyes.",
                "Someone has scratched a name on a post, and someone else has scratched it out.",
            };
            // Six flavour lines with a more threatening tone; a separate pool from OmensRoad.
            OmensShadow = new[] {
                "A patrol rides past at a distance, counting heads. Yours, perhaps.",
                "On a wall, in fresh chalk: a likeness of you, and a price.",
                "The birds fall silent as you pass, and take up their song again behind you.",
                "A pedlar offers you news for a coin: they are asking after a party of four.",
                "Far to the north, the sky is the colour of old iron. Under it, something is waking.",
                "You feel watched, the way a thing is watched by something that is in no hurry.",
            };
            // Matches the whitespace between sentences: it must follow '.', '!' or '?', optionally
            // closed by a straight or curly quote, and must precede a capital or an opening quote.
            // Both lookarounds are zero-width, so a split keeps the punctuation with the sentence
            // before it. For example, "He left. \"Wait!\" she said." splits into "He left." and
            // "\"Wait!\" she said.", with no break after "Wait!" because a lower-case "s" follows.
            SentenceEnd = new Regex("(?<=[.!?][\"”]?)\\s+(?=[A-Z\"“])");
            // Ten speakers, the same ten strings as the keys of PitTalk, so PitTalk[name] succeeds
            // for every entry here. Renaming one means renaming it in both tables.
            PitNamed = new[] { "Marrow", "Hollin", "Utnapishtim", "Berengaria", "Mystalvision", "Irkalla", "Nergal", "Prince Jordan", "The Clerk of Lansk", "Captain of the Guard" };
            // Two lines per named speaker. The initializer calls Add, so a repeated name throws
            // during type initialisation.
            PitTalk = new Dictionary<string, string[]> {
                { "Marrow", new[] { "You did it, my dears. Hedge-wizards will sing of this for a hundred years.", "I told every rat in Purgatory you would come back. Nobody believed me." } },
                { "Hollin", new[] { "Listen. The woods are breathing again. Enkidu would have been proud of you.", "The roots remember who lit the fires. They will remember who put them out." } },
                { "Utnapishtim", new[] { "I have waited a very long time for the Pit to go quiet. Thank you.", "The high magic was never the danger. Only the hand that held it." } },
                { "Berengaria", new[] { "The Sun is up again, and not only in the sky.", "The temple bells will ring tonight, whether the bell-ringers are sober or not." } },
                { "Mystalvision", new[] { "Magic was never the enemy. Only the man who feared it, and the god who fed him.", "Teach what you know. That is how a ban on magic ends." } },
                { "Irkalla", new[] { "It is over. The Beast is gone, and so is the grief he fed on.", "Go on. Be loved. You have earned it." } },
                { "Nergal", new[] { "I clung to an old grudge for too long. The dead will rest tonight.", "Your key opened more than a door." } },
                { "Prince Jordan", new[] { "Byzanople will carve your names in stone, as long as there is stone left to carve.", "Ask anything of me. Anything at all." } },
                { "The Clerk of Lansk", new[] { "I have prepared the paperwork. All of it. It says: thank you.", "Form 27-B, 'Salvation of the Realm', approved. Stamp pending." } },
                { "Captain of the Guard", new[] { "Stand easy, heroes. The watch is yours to command, if you want it.", "Not a single soldier left their post. Not one." } },
            };
            // Six unattributed lines for unnamed members of the crowd.
            PitTalkCrowd = new[] { "You saved us! You saved all of us!", "I thought I would die in that slum. Now look at the sky.", "Is it true he sank screaming? Good.", "My children will hear about this day.", "Bless you, every one!", "I never thought I would see the sun again." };
            // Regex fragments rather than plain words: "s?" makes a plural optional, and "\w*" or
            // "\w+" accepts any ending, so "militia\w*" matches "militiamen" and "sorcer\w+"
            // matches both "sorcerer" and "sorceress". Irregular plurals such as "thief" and
            // "thieves" are listed separately.
            PersonWords = new[] { "guards?", "soldiers?", "militia\\w*", "officials?", "officers?", "captain", "sailors?", "pirates?", "wizards?", "mages?",
                "sorcer\\w+", "priests?", "monks?", "pilgrims?", "cultists?", "merchants?", "vendors?", "traders?", "shopkeeper", "barkeep\\w*", "bartender", "innkeeper",
                "slaves?", "beggars?", "thieves", "thief", "urchins?", "child", "children", "boy", "girl", "woman", "women", "lady", "ladies", "man", "men", "gents?",
                "fellow", "stranger", "figure", "hermit", "witch", "hag", "dwarf", "dwarves", "elf", "king", "queen", "princess", "prince", "lord", "noble", "farmer",
                "peasants?", "gypsy", "drunks?", "mercenar\\w+", "barbarian", "warriors?", "knights?", "scholars?", "professor", "students?", "healer", "nun",
                "fairy", "fairies", "spirits?", "ghosts?", "wraiths?", "specters?", "phantoms?", "creature", "villagers?" };
            // Fragments for objects. Some carry their own small groups: "(a|the) well" needs an
            // article so that the adverb "well" alone does not match. "(a|an|the) \w* ?cave" takes
            // an optional single word before "cave", so both "the cave" and "a dark cave" match.
            ObjectWords = new[] { "statue", "image of", "idol", "pond", "pool of", "(a|the) well", "fountain", "altar", "slab", "monolith", "obelisk", "grave", "tomb", "coffin", "sarcophag\\w+", "corpse", "skeleton", "throne", "mirror", "(a|the) pit", "cairn", "totem", "pedestal", "shrine", "(a|an|the) \\w* ?cave" };
            // Joins PersonWords into one case-insensitive alternation between word boundaries. The
            // leading \b stops a match inside another word: in "the woman", "woman" matches but
            // "man" does not match inside it. The trailing \b means "guard" alone does not match
            // "guardian".
            PersonRx = new Regex(@"\b(" + string.Join("|", PersonWords) + @")\b", RegexOptions.IgnoreCase);
            // Same joining as PersonRx but with \b only at the start, so each fragment also
            // matches as a prefix of a longer word: "statue" matches in "statues", and "tomb" in
            // "tombstone". Group 1 is the whole fragment, and the inner alternations add later
            // groups.
            ObjectRx = new Regex(@"\b(" + string.Join("|", ObjectWords) + @")", RegexOptions.IgnoreCase);
            // True when the text has a straight or curly opening double quote or one of the listed
            // speech and bearing verbs as a whole word, case-insensitive. Two-word entries such as
            // "looks up" and "guards? the" need that exact phrase. For example "A guard bars the
            // way" matches on "bars".
            SpeechRx = new Regex(@"[""“]|\b(says?|said|asks?|tells?|greets?|growls?|snarls?|mutters?|whispers?|shouts?|cries|calls?|demands?|offers?|warns?|intones?|speaks?|replies|answers?|announces?|exclaims?|sneers?|laughs?|smiles|winks|bars?|blocks?|stops?|approaches|sits|stands?|lounges?|watch(es)?|eyes|looks up|guards? the|bearing|hugs|waves|beckons|bows|nods|grins|frowns|glares|scowls|bless(es)?|barks?|hails?|begs?|pleads?)\b", RegexOptions.IgnoreCase);
            // Matches "a sign", "the sign" or "this sign", or the whole words bureau, plaque or
            // inscription, case-insensitive.
            SignRx = new Regex(@"\b(a|the|this) sign\b|\bbureau\b|\bplaque\b|\binscription\b", RegexOptions.IgnoreCase);
            // Matches the whole word "falling", or the exact phrase "where did the floor go" in
            // any case.
            HoleRx = new Regex(@"\bfalling\b|where did the floor go", RegexOptions.IgnoreCase);
            // No word boundaries here, so each phrase matches anywhere, including inside longer
            // words: "ambush" is found in "ambushed".
            HiddenRx = new Regex(@"ambush|sleep spell|cosmic force|envelopes you", RegexOptions.IgnoreCase);
            // Keys are map ids, two of them given through FinalMapId and FinalBattleMapId. A
            // duplicate key makes Add throw during type initialisation.
            // LandNames is a separate table: 70 and 71 appear in both with different wording.
            DestNames = new Dictionary<int, string> {
                { 70, "the roads of Dilmun" }, { 71, "Purgatory" }, { 72, "the Slave Camp" }, { 74, "Nisir" }, { 75, "the ancient ruins" }, { 78, "the Yellow Mud Toad" }, { 79, "Byzanople" },
                { 80, "Smuggler's Cove" }, { 84, "the Necropolis" }, { 85, "the Dwarf Valley" }, { 86, "the Dwarf Clanhall" }, { 87, "Freeport" }, { FinalMapId, "Magan" }, { 89, "the slave market" },
                { 90, "Lansk" }, { 91, "the sunken ruins" }, { 93, "the Mystic Woods" }, { 94, "the decaying city" }, { 95, "Kingshome" }, { 96, "Pilgrim's Dock" }, { FinalBattleMapId, "Namtar's mountain" },
                { 98, "the Old Dock" }, { 99, "the Kingshome camp" }, { 102, "Dragon Valley" }, { 76, "the city streets" }, { 103, "the hunchback's cellars" },
                { 104, "the cellars of the Yellow Mud Toad" }, { 108, "the vaults beneath Lansk" }, { 109, "the depths of the ancient ruins" }, { 105, "Jordan's rooms" },
                { 106, "the Byzanople tunnels" }, { 107, "the Slave Estate" },
            };
            // Boundary only at the start, so each entry also matches as a prefix: "trap" in
            // "trapped", "dart" in "darts". The pit entry needs the exclamation mark, so "pit!"
            // matches and a plain "pit" does not.
            TrapRx = new Regex(@"\bpit!|\btrap|\bsnare|\bdart|\bneedle", RegexOptions.IgnoreCase);
            // Seven colours indexed by kind, parallel to KindName: index 0 is white with an empty
            // name, 1 is Door, 2 Shop, 3 Trouble, 4 Someone, 5 Treasure and 6 Sight. Adding a kind
            // means extending both arrays at the same index.
            KindColor = new Color[] { Color.white, new Color(1.0f, 0.55f, 0.15f), new Color(0.3f, 0.9f, 1.0f), new Color(1.0f, 0.25f, 0.25f), new Color(0.95f, 0.9f, 0.4f), new Color(1.0f, 0.8f, 0.2f), new Color(0.75f, 0.6f, 1.0f) };
            // Kind names parallel to KindColor; index 0 is the empty string for a cell with no
            // kind name.
            KindName = new[] { "", "Door", "Shop", "Trouble", "Someone", "Treasure", "Sight" };
            // Four costs, the same count as AttrNames; read by the same index they give Strength
            // 1, Dexterity 2, Intelligence 1 and Spirit 2.
            AttrCost = new int[] { 1, 2, 1, 2 };
            // Enum.GetValues returns an array whose runtime type is Skill[], which makes the cast
            // valid. Its order is sorted by the underlying numeric value, not by declaration
            // order, and any two members that share a value both appear.
            AllSkills = ((Skill[])Enum.GetValues(typeof(Skill)));
            // Attribute names in the same order as AttrCost.
            AttrNames = new[] { "Strength", "Dexterity", "Intelligence", "Spirit" };
            // Twelve names offered for new characters.
            SuggestedNames = new[] { "Brannoc", "Selka", "Ormund", "Tavi", "Hesh", "Marlow", "Ilsa", "Garrow", "Pell", "Nuri", "Dorrin", "Kesh" };
            // Three colours for companions; a fourth companion index would run past the end.
            CompanionColors = new[] { new Color(0.4f, 0.8f, 0.9f), new Color(0.9f, 0.6f, 0.8f), new Color(0.8f, 0.85f, 0.5f) };
            // Captures the digits after "Read paragraph ", case-sensitive: "Read paragraph 12"
            // gives group 1 = "12". Any other capitalisation does not match.
            ParaRef = new Regex("Read paragraph (\\d+)");
            // Parses one whole shop line. Group 1 is the single letter or digit before ')', which
            // must be followed by '-' or whitespace. Group 2 is the item name, taken lazily up to
            // a "--" or "#digits" separator. Then group 3 holds the digits after '$', or group 4
            // holds "Priceless"; only one of the two succeeds. For example "A) Long Sword -- $120"
            // gives A, "Long Sword" and 120, and "B) Torch #2 $5" gives B, "Torch" and 5.
            ShopLine = new Regex(@"^\s*([A-Za-z0-9])\)[-\s]\s*(.+?)\s*(?:--|#\d+)\s*(?:\$(\d+)|(Priceless))\s*$");
            // Captures the amount in the first "has N gold" of the text: "Ilsa has 250 gold" gives
            // "250". It is case-sensitive and has no anchors.
            GoldLine = new Regex(@"has (\d+) gold");
            // Multiline makes ^ match at the start of every line, so each line of the form "name
            // has N gold" gives one match whose group 1 is the name with surrounding spaces
            // trimmed: "  Hesh has 40 gold" gives "Hesh". The lazy name stops at the first " has
            // <digits> gold" on the line.
            WhoHas = new Regex(@"^\s*(.+?)\s+has \d+ gold", RegexOptions.Multiline);
            // City hubs carry the city map and the ship cell inside it (sx, sy). The open-water
            // hubs carry dock only, and the last hub has neither dock nor wood. The two wood hubs
            // land on each other: King's sits at 22,18 and lands at 19,8, while
            // Quag sits at 19,8 and lands at 22,18. Moving either one means
            // updating the other's lx/ly. The ferry text is built from FerryX, so it follows that
            // constant.
            SeaHubs = new Game.SeaHub[] {
                new Game.SeaHub { x = 43, y = 8, dock = true, city = 87, sx = 14, sy = 1, menu = "Freeport", board = "enter Freeport and board the ship in its harbour (cell 14,1)", sail = "set sail for Freeport and leave the city", lx = 43, ly = 7 },
                new Game.SeaHub { x = 24, y = 18, dock = true, city = 80, sx = 1, sy = 6, menu = "Pirate's Cove", board = "enter Smuggler's Cove and board the ship there", sail = "set sail for Pirate's Cove and walk out of the Cove", lx = 24, ly = 18 },
                new Game.SeaHub { x = 39, y = 17, dock = true, menu = "Sunken ruins", board = "board the ship at 39,17", sail = "set sail for the Sunken ruins", lx = 39, ly = 17 },
                new Game.SeaHub { x = 29, y = 3, dock = true, menu = "Rustic", board = "board the ship at 29,3", sail = "set sail for Rustic", lx = 29, ly = 3 },
                new Game.SeaHub { x = 22, y = 18, wood = true, menu = "King", board = "take the Gateway to the Mystic Woods at 22,18 and choose King's Island at the teleport inside (cell 7,10)", lx = 19, ly = 8 },
                new Game.SeaHub { x = 19, y = 8, wood = true, menu = "Quag", board = "take the Gateway to the Mystic Woods at 19,8 and choose Quag at the teleport inside (cell 7,10)", lx = 22, ly = 18 },
                new Game.SeaHub { x = FerryX, y = FerryY, board = "take the ferryman's boat at " + FerryX + "," + FerryY, lx = FerryLandX, ly = FerryLandY },
            };

            // Ten rows of three ints. The third value of every row is in 0..3, the range of the
            // direction tables Dx, Dy and Dir3.
            ClanSpots = new int[][] {
                new[]{8,1,1}, new[]{10,1,3}, new[]{9,3,0}, new[]{8,3,1}, new[]{10,3,3},
                new[]{4,6,0}, new[]{6,6,1}, new[]{4,8,2}, new[]{6,8,3}, new[]{5,5,0} };

            // Story beats, each with an id, an optional map, a title, a text and a when predicate
            // tested later against the live Game. Several beats can be true at once (the "ban"
            // beat on any town map other than 71, the "shadow" beat once six maps are explored).
            // "nergal" fires inside a 5 by 5 square round cell 5,9 on map 84, for example at 7,11,
            // where both differences are 2; "isle" fires inside a 9 by 9 square round 5,14. The
            // milestone beats also carry sting "levelup", and each checks State.Explore before its
            // flag or item test, with a null check on vm where a flag is read.
            Beats = new[] {
                new Game.Beat { id = "purgatory", map = 71, title = "Purgatory",
                    text = "Stripped of everything and turned loose in the slums, you are alive, and that is the most the harbor officials will say for you. No one escapes Purgatory, so the people here have stopped trying. Walk the streets, talk to whoever will talk, and find the way out. (F1 shows the controls.)",
                    when = delegate(Game g) { return g.map.id == 71; } },
                new Game.Beat { id = "dilmun", map = 70, title = "Beyond the Walls",
                    text = "The slum is behind you, and for the first time the sky is yours. Dilmun lies open: city states that cannot agree on the time of day, roads watched by Namtar's patrols, and a sea that will carry a ship to wherever a ship may go. You have no coin, no armour and no name worth knowing. That is how every legend starts.",
                    when = delegate(Game g) { return g.map.id == 70 && g.cameFromMap == 71; } },
                new Game.Beat { id = "byzanople", map = 79, title = "Byzanople Under Siege",
                    text = "Smoke lies over the walls and a tattered banner still hangs from the gate. Kingshome has camped around Byzanople for months, and every few minutes its archers and catapults reach over the wall again. Stay under the eaves, watch the sky, and remember that the people in these streets have nowhere else to go.",
                    when = delegate(Game g) { return g.map.id == 79; } },
                new Game.Beat { id = "byzplan105", map = 105, title = "Jordan's Plan",
                    text = "Prince Jordan will strike the Kingshomer camp tonight, through a secret passage out of the citadel, and he has told you to look around the city until he is ready. Climb back to the streets by any of the three stairways marked \"Stairs up to the streets of Byzanople\" (one is just beside the council door; P lists them all). When you are ready, take the \"Stairs to the Kingshome camp\" in the heart of the city: Jordan will meet you on them.",
                    when = delegate(Game g) { return g.map.id == 105 && g.vm.GetFlag(36, 153) && !g.vm.GetFlag(33, 153) && !g.vm.GetFlag(34, 153); } },
                new Game.Beat { id = "byzplan79", map = 79, title = "Waiting for Nightfall",
                    text = "The garrison is slipping away to the citadel and the defenders watch the walls in silence. Explore, rest, shop and spend what you have: nothing is lost by waiting. The stairs to the Kingshome camp, in the heart of the city, are the way to the attack; the hidden passage to the east leads to the same place.",
                    when = delegate(Game g) { return g.map.id == 79 && g.vm.GetFlag(36, 153) && !g.vm.GetFlag(33, 153) && !g.vm.GetFlag(34, 153); } },
                new Game.Beat { id = "byzcamp99", map = 99, title = "Behind Enemy Lines",
                    text = "Mountain rock, the smell of a thousand cook fires, and Buck Ironhead shouting at his new recruits somewhere ahead. The crack in the rock a few steps from here is where the attack begins. Heal, buy and prepare first: stepping into it begins the battle.",
                    when = delegate(Game g) { return g.map.id == 99 && g.vm.GetFlag(36, 153) && !g.vm.GetFlag(33, 153) && !g.vm.GetFlag(34, 153); } },
                new Game.Beat { id = "ban", title = "The Ban on Magic",
                    text = "The people here lower their voices when they speak of spells. King Drake of Kingshome, a puppet on Namtar's string, forbade the craft, and the Stosstrupen hunted the great sorcerers down one by one. Only Low Magic still hides in plain sight, taught by hedge wizards and holy men. If the old knowledge survives, it survives in out-of-the-way places.",
                    when = delegate(Game g) { return g.map.id != 71 && DungeonBuilder.LookFor(g.map.id) == DungeonBuilder.Look.Town; } },
                new Game.Beat { id = "nisir", map = 74, title = "The Mountain of Nisir",
                    text = "Nisir rises out of the fog like a broken tooth. Climbers who go up it speak of what they saw there in whispers, and the ones who come down are not the ones who went up. Whatever Namtar fears, it may be found where the air grows thin.",
                    when = delegate(Game g) { return g.map.id == 74; } },
                new Game.Beat { id = "woods", map = 93, title = "The Mystic Woods",
                    text = "The trees lean in as if to listen. Druids once kept these glades, and the beast-god Enkidu was worshipped here before Namtar's men burned the shrines. Something old is still awake under the roots.",
                    when = delegate(Game g) { return g.map.id == 93; } },
                new Game.Beat { id = "necropolis", map = 84, title = "The Necropolis",
                    text = "A city of the dead, and no one has told its inhabitants that they ought to be quiet. Namtar's reach goes further than the living, and the grave is no longer a place anyone can count on.",
                    when = delegate(Game g) { return g.map.id == 84; } },
                new Game.Beat { id = "valley", map = 102, title = "Dragon Valley",
                    text = "The ground is warm, and the bones are far too large for any cow. The war has gone on for so long that even the dragons have chosen sides. Choose carefully what you disturb.",
                    when = delegate(Game g) { return g.map.id == 102; } },
                new Game.Beat { id = "underworld", map = FinalMapId, title = "Magan, Beneath the World",
                    text = "Stairs go down, and down, and the cold has a smell. This is the road to the Pit, where Namtar keeps what he has taken from Dilmun. Turning back is still possible. It will not stay possible for long.",
                    when = delegate(Game g) { return g.map.id == FinalMapId; } },
                new Game.Beat { id = "shadow", title = "A Shadow Over Your Road",
                    text = "Word of you has outrun you. Merchants repeat it, soldiers argue about it, and somewhere far below the earth something that does not sleep has heard your name. You are no longer a prisoner who walked out of Purgatory. You are a problem.",
                    when = delegate(Game g) { return g.exploredByMap.Count >= 6; } },
                new Game.Beat { id = "nergal", title = "Nergal's Court",
                    text = "The dead keep court here, and their lord has not forgotten how to be obeyed. Nergal wants a thing from the Mystic Woods, and he will pay for it in the only coin he has: what he knows about the way to the Pit. Bring him the mushrooms, and choose who will take them.",
                    when = delegate(Game g) { return g.map.id == 84 && Mathf.Abs(g.gx - 5) <= 2 && Mathf.Abs(g.gy - 9) <= 2; } },
                new Game.Beat { id = "isle", title = "The Isle of Woe",
                    text = "A strip of black rock in a sea of ash and steam, and someone is chained at the heart of it. Water you cannot wade bars the way. Whoever can hop it will hear her name: Irkalla, once Nergal's, and no friend of his since.",
                    when = delegate(Game g) { return g.map.id == FinalMapId && Mathf.Abs(g.gx - 5) <= 4 && Mathf.Abs(g.gy - 14) <= 4; } },
                new Game.Beat { id = "sunken", map = 92, title = "The Sunken Ruins",
                    text = "Green light, slow water and the weight of a drowned city over your head. A hero who has the breath for it will find old bones here, and one skull in particular that a smith has been waiting for.",
                    when = delegate(Game g) { return g.map.id == 92; } },
                new Game.Beat { id = "dwarfvalley", map = 85, title = "The Dwarf Valley",
                    text = "A valley the war forgot, and the dwarves stopped being forgotten when they stopped moving. Statues crowd the clearing, and one of them has lost its eyes. Someone has them, or knows who does.",
                    when = delegate(Game g) { return g.map.id == 85; } },
                new Game.Beat { id = "clanhall", map = 86, title = "The Clanhall",
                    text = "Cold forges, still anvils and a great hall where the clan stands exactly as it did the day the spell took it. Under the stone are vaults. Where the stone is hardest, something is kept.",
                    when = delegate(Game g) { return g.map.id == 86; } },
                new Game.Beat { id = "ruins75", map = 75, title = "The Ancient Ruins",
                    text = "Stone older than Dilmun's oldest kings, and guarded by things that were not told the kingdoms ended. Their treasure is real. So are they.",
                    when = delegate(Game g) { return g.map.id == 75; } },
                new Game.Beat { id = "mountain", map = FinalBattleMapId, title = "The Mountain of Salvation",
                    text = "Namtar's own mountain, and it is hollow: a cavern of wet violet rock, crystal glow in the dark, and water dripping from a roof you cannot see. Everything you were told to bring is needed here. Nothing past this point is forgiving.",
                    when = delegate(Game g) { return g.map.id == FinalBattleMapId; } },
                new Game.Beat { id = "nergaldeal", milestone = true, sting = "levelup", title = "A Boon from the Dead",
                    text = "Nergal keeps his word, which is more than most of the living can say. The key in your hand opens a chain that has held Irkalla for an age.",
                    when = delegate(Game g) { return g.state == Game.State.Explore && g.vm != null && g.vm.GetFlag(11, 153); } },
                new Game.Beat { id = "irkallafree", milestone = true, sting = "levelup", title = "Irkalla Freed",
                    text = "The chains fall, the steam clears, and the first free breath Irkalla has drawn in an age is a curse on Namtar. She has given you what she can: a breath of the deep, and the knowledge that a blade can be reforged.",
                    when = delegate(Game g) { return g.state == Game.State.Explore && g.vm != null && g.vm.GetFlag(106, 153); } },
                new Game.Beat { id = "dwarvesawake", milestone = true, sting = "levelup", title = "The Dwarves Awake",
                    text = "A shudder runs through the hall, then a cough, then an argument. The clan is back, and the smith is already asking what you have brought him.",
                    when = delegate(Game g) { return g.state == Game.State.Explore && g.vm != null && g.vm.GetFlag(14, 153); } },
                new Game.Beat { id = "queenyield", milestone = true, sting = "levelup", title = "The Brood Queen Yields",
                    text = "The great dragon folds her wings and bows her head. Her brood has fought for its home and lost, and she knows a better enemy waits beyond the valley. The hoard is yours, and one day she may answer if you bring her the Dragon Gem.",
                    when = delegate(Game g) { return g.state == Game.State.Explore && g.QueenBeaten; } },
                new Game.Beat { id = "queenword", milestone = true, sting = "levelup", title = "The Queen's Word",
                    text = "The Dragon Brood Queen has heard your name and weighed it. Use the Dragon Gem when the hour is darkest, and she will answer.",
                    when = delegate(Game g) { return g.state == Game.State.Explore && g.vm != null && g.vm.GetFlag(137, 153); } },
                new Game.Beat { id = "sword", milestone = true, sting = "levelup", title = "The Sword of Freedom",
                    text = "Forged from a skull and the will of a free people, it hums in your hand. Whatever waits in Namtar's mountain, you do not face it unarmed.",
                    when = delegate(Game g) { return g.state == Game.State.Explore && (g.PartyHolds("Freedom Sw") || g.PartyHolds("Sword of Freedom")); } }
            };
            // Matches a pipe-delimited record "|X|)|name|" where X is a capital from A to H, and
            // captures the name between the last two pipes: "|C|)|Garrow|" gives "Garrow". A name
            // containing '|' cannot be captured.
            TavernNameRx = new Regex(@"\|[A-H]\|\)\|([^|]+)\|");
            // Each triple is map, x, y.
            UnreadCells = new[] {
                new[] { 72, 8, 9 }, new[] { 72, 6, 9 }, new[] { 77, 1, 5 }, new[] { 78, 4, 3 }, new[] { 85, 1, 1 }, new[] { 86, 0, 0 },
                new[] { 87, 14, 9 }, new[] { 87, 3, 0 }, new[] { FinalMapId, 9, 19 }, new[] { 92, 7, 0 }, new[] { 93, 13, 1 }, new[] { 93, 2, 0 },
                new[] { 99, 10, 11 }, new[] { 100, 11, 14 }, new[] { 102, 8, 12 }, new[] { 103, 3, 1 }, new[] { 107, 10, 4 }, new[] { 107, 3, 8 }, new[] { 107, 5, 12 },
                new[] { 109, 7, 2 }, new[] { 109, 4, 0 },
            };
            // Each row holds id, map, x, y and label as boxed objects. The ints must be unboxed
            // with (int); a cast straight to long or short throws InvalidCastException. The battle
            // plain is cell 23,26, the same cell as its CellHints entry.
            EpicStops = new object[][] {                        //  id  map cell(-1 = any)
                new object[] { "purgatory", 71, -1, -1, "Purgatory: the opening slum, the first thing a new player sees" },
                new object[] { "dilmun", 70, -1, -1, "Beyond the Walls: first open sky, the wilds" },
                new object[] { "byzanople", 79, -1, -1, "Byzanople under siege" },
                new object[] { "byzcamp", 99, -1, -1, "Behind enemy lines: the Kingshome camp" },
                new object[] { "nisir", 74, -1, -1, "The Mountain of Nisir: approach" },
                new object[] { "nisir_sanctum", 74, 4, 7, "Nisir: the sanctum at the secret door" },
                new object[] { "woods", 93, -1, -1, "The Mystic Woods" },
                new object[] { "woods_nexus", 93, 7, 10, "Mystic Wood teleport nexus" },
                new object[] { "necropolis", 84, -1, -1, "The Necropolis" },
                new object[] { "nergal", 84, 5, 9, "Nergal's court" },
                new object[] { "valley", 102, -1, -1, "Dragon Valley" },
                new object[] { "magan", FinalMapId, -1, -1, "Magan, beneath the world" },
                new object[] { "isle", FinalMapId, 5, 14, "The Isle of Woe" },
                new object[] { "sunken", 92, 3, 3, "The Sunken Ruins" },
                new object[] { "dwarfvalley", 85, 4, 4, "The Dwarf Valley" },
                new object[] { "clanhall", 86, -1, -1, "The Clanhall" },
                new object[] { "ruins75", 75, -1, -1, "The Ancient Ruins" },
                new object[] { "mountain", FinalBattleMapId, -1, -1, "The Mountain of Salvation: the cavern" },
                new object[] { "mountain_portal", FinalBattleMapId, 16, 15, "Mountain of Salvation: the portal door" },
                new object[] { "mountain_lockpick", FinalBattleMapId, 15, 9, "Mountain of Salvation: the Lockpick exit" },
                new object[] { "battleplain", FinalBattleMapId, 23, 26, "The battle plain before Namtar" },
                new object[] { "lansk", 108, 7, 8, "The dragon at Lansk" },
                new object[] { "estate", 107, -1, -1, "The estate" },
                new object[] { "bridge", 77, -1, -1, "The bridge" },
                new object[] { "cove", 80, -1, -1, "The cove" }
            };
            // Twelve placements as named tuples: enemy id, hero model key, x, z and facing.
            // Myrilla and TCaptain sit on x = 0; the other ten come in pairs mirrored across x = 0
            // at the same z (±1.7 at 14.0, ±2.8 at 14.9, ±1.0 at 17.3, ±2.4 at 18.3, ±2.8 at
            // 20.2), and z grows from the front of the formation at 12.9 back to the archers at
            // 20.2.
            TunnelFormation = new (string enemy, string hero, float x, float z, float face)[] {
                ("Myrilla", "Assassin_4", 0, 12.9f, 1.8f),
                ("TCaptain", "WK_Heavy_Infantry_B_blue", 0, 16.4f, 2.0f),
                ("TF0", "WK_Spearman_A_blue", -1.7f, 14.0f, 1.9f),
                ("TF1", "WK_Spearman_B_blue", 1.7f, 14.0f, 1.9f),
                ("TF2", "WK_Spearman_B_blue", -2.8f, 14.9f, 1.9f),
                ("TF3", "WK_Spearman_A_blue", 2.8f, 14.9f, 1.9f),
                ("TB0", "WK_Heavy_Infantry_A_blue", -1.0f, 17.3f, 1.95f),
                ("TB1", "WK_Light_Infantry_A_blue", 1.0f, 17.3f, 1.95f),
                ("TB2", "WK_Light_Infantry_B_blue", -2.4f, 18.3f, 1.95f),
                ("TB3", "WK_Heavy_Infantry_A_blue", 2.4f, 18.3f, 1.95f),
                ("TA0", "WK_Archer_A_blue", -2.8f, 20.2f, 1.8f),
                ("TA1", "WK_Archer_B_blue", 2.8f, 20.2f, 1.8f)
            };
            // Keys are lower-case full spell names, and each value is that spell's slot in
            // SpellIdNames. For example, "reveal glamour" maps to 13, which SpellIdNames shows as
            // "Rev. Glamour", and "heal" maps to 17, shown as "Healing". The
            // dictionary uses the default ordinal, case-sensitive comparer, so only an exact
            // lower-case key finds an entry.
            spellActionIds = new Dictionary<string, int> {
                { "mage fire", 0 }, { "disarm", 1 }, { "charm", 2 }, { "luck", 3 }, { "lesser heal", 4 }, { "mage light", 5 }, { "fire light", 6 }, { "elvar's fire", 7 }, { "poog's vortex", 8 },
                { "ice chill", 9 }, { "big chill", 10 }, { "dazzle", 11 }, { "mystic might", 12 }, { "reveal glamour", 13 }, { "sala's swift", 14 }, { "vorn's guard", 15 }, { "cowardice", 16 }, { "heal", 17 },
                { "group heal", 18 }, { "cloak arcane", 19 }, { "sense traps", 20 }, { "air summon", 21 }, { "earth summon", 22 }, { "water summon", 23 }, { "fire summon", 24 }, { "death curse", 25 },
                { "fire blast", 26 }, { "insect plague", 27 }, { "whirlwind", 28 }, { "scare", 29 }, { "brambles", 30 }, { "greater healing", 31 }, { "cure all", 32 }, { "create wall", 33 }, { "soften stone", 34 },
                { "invoke spirit", 35 }, { "beast call", 36 }, { "wood spirit", 37 }, { "sun stroke", 38 }, { "exorcism", 39 }, { "rage of mithras", 40 }, { "fire storm", 42 }, { "inferno", 43 },
                { "holy aim", 44 }, { "battle power", 45 }, { "fire column", 46 }, { "armor of light", 49 }, { "sun light", 50 }, { "major heal", 52 }, { "disarm trap", 53 }, { "guidance", 54 },
                { "radiance", 55 }, { "summon salamander", 56 }, { "charger", 57 }, { "zak's speed", 58 }, { "kill ray", 59 }
            };
        }
    }
}
