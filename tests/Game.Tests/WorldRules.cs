using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace DragonWars.Tests
{
    /// <summary>
    /// The rules of maps, travel and save files, which live in the game's own code: run through
    /// the start, on a small world of the tests' own (a town, id 95, where the game starts; a
    /// wrapping wild, id 73; ruins, id 94) or with the tests' saved game.
    /// </summary>
    public class WorldRules
    {
        const string Maps = "Assets/Resources/DragonWars/maps.json", Travel = "Assets/Resources/DragonWars/travel.json";

        // Each cell is written NW or NWe: its north and west sides (0 open, 1 wall, 2 door,
        // 3 secret door) and an event code. The party starts at (2,2) facing north: a secret door
        // to the south, a door to the east, then a wall; a gap in the north border at (2,0).
        const string Room = @"
            11 10 00 10 11
            01 003 00 005 03
            01 10 00 02 01
            01 00 30 00 01
            01 00 00 00 00";
        const string Wrapping = @"
            00 00 00
            01 00 00
            00 00 00";

        static (string, string) World()
        {
            var maps = new JsonArray(Map(73, Wrapping, true), Map(95, Room, false), Map(94, Room, false));
            return (Maps, new JsonObject { ["maps"] = maps }.ToJsonString());
        }

        static JsonObject Map(int id, string rows, bool wraps)
        {
            var grid = rows.Trim().Split('\n').Select(r => r.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)).ToArray();
            var cells = new JsonArray();
            foreach (string c in grid.SelectMany(r => r))
            {
                cells.Add((c[0] - '0') << 4 | (c[1] - '0'));
                cells.Add(0);
                cells.Add(c.Length > 2 ? c[2] - '0' : 0);
            }
            return new JsonObject { ["id"] = id, ["width"] = grid[0].Length, ["height"] = grid.Length, ["wraps"] = wraps, ["cells"] = cells };
        }

        [Fact]
        public void WallsHoldOnEverySideDoorsPassSecretDoorsOpenOnlyInRuinsAndAWrappingMapWraps()
        {
            using var play = new Play("", null, World());
            var s = play.Begin();
            play.Sees(s, "Map 95");
            Assert.Equal("Facing N   cell 2,2   steps 0", Play.Where(s));
            // South: the next row's north side, a secret door, shut in a town. East through the door,
            // then the next column's west wall; north to the cell's own north wall.
            play.Do("key S\nwait 12\nkey E\nwait 12\nkey E\nwait 12\nkey W\nwait 12\nkey W\nwait 12\nkey W\nwait 12");
            s = play.Screen();
            Assert.Equal("Facing N   cell 3,0   steps 3", Play.Where(s));
            play.Sees(s, "A wall blocks the way.");

            play.Do("key PageDown");
            play.Sees(play.Settle(), "Map 94");
            play.Do("key S\nwait 12");
            s = play.Screen();
            Assert.Equal("Facing N   cell 2,3   steps 1", Play.Where(s));
            play.Sees(s, "The wall gives way: a hidden door swings aside.");

            // On the wrapping map: east into the wall across the seam, then off the north edge to
            // the bottom row, and off the east edge to the first column.
            play.Do("key PageDown");
            play.Sees(play.Settle(), "Map 73");
            play.Do("key E\nwait 12\nkey E\nwait 12\nkey W\nwait 12\nkey W\nwait 12");
            Assert.Equal("Facing N   cell 2,2   steps 3", Play.Where(play.Screen()));
            play.Do("key E\nwait 12");
            Assert.Equal("Facing N   cell 0,2   steps 4", Play.Where(play.Screen()));
        }

        [Fact]
        public void TravelTakesTheEdgesDoorLandsByFacingAndRefusesAMissingMap()
        {
            string travel = @"{ ""transfers"": [
                {""from"": 95, ""ev"": -1, ""to"": 73, ""kind"": ""teleport"", ""prompt"": ""Drift away"", ""r0"": [0,0,0,0], ""r1"": [0,0,0,0]},
                {""from"": 95, ""ev"": -1, ""to"": 94, ""kind"": ""door"", ""prompt"": ""Take the north door"", ""r0"": [1,1,1,1], ""r1"": [3,3,3,3]},
                {""from"": 95, ""ev"": 3, ""to"": 98, ""kind"": ""teleport"", ""prompt"": ""Nowhere"", ""r0"": [0,0,0,0], ""r1"": [0,0,0,0]},
                {""from"": 95, ""ev"": 5, ""to"": 73, ""kind"": ""teleport"", ""prompt"": ""Fall through"", ""r0"": [0,1,0,0], ""r1"": [0,2,0,0]} ] }";
            using (var play = new Play("", null, World(), (Travel, travel)))
            {
                play.Begin();
                play.Do("key W\nwait 12\nkey Q\nwait 20");
                var s = play.Screen();
                play.Sees(s, "The way is blocked.");
                Assert.Equal("Facing N   cell 1,1   steps 2", Play.Where(s));
                play.Do("key E\nwait 12\nkey W\nwait 12\nkey W\nwait 12");
                play.Sees(play.Screen(), "Take the north door?");
                play.Do("key Return\nwait 20");
                s = play.Settle();
                play.Sees(s, "Map 94");
                Assert.Equal("Facing N   cell 3,3   steps 0", Play.Where(s));
            }
            using (var play = new Play("", null, World(), (Travel, travel)))
            {
                // Facing east onto the event: a teleport goes at once, to the place for that
                // facing, its row counted from the bottom.
                play.Begin();
                play.Do("key W\nwait 12\nkey D\nwait 12\nkey W\nwait 30");
                var s = play.Settle();
                play.Lacks(s, "Fall through");
                play.Sees(s, "Map 73");
                Assert.Equal("Facing E   cell 2,1   steps 0", Play.Where(s));
            }
        }

        [Fact]
        public void AMapWithoutAnEdgeExitKeepsThePartyOnItAtItsBorder()
        {
            // North across the overworld (id 70, no way off its edges) from (10,15), up to its
            // border in row 0 and on against it.
            using var play = new Play();
            play.Begin();
            play.Do("key PageUp");
            var s = play.Settle();
            play.Sees(s, "Map 70");
            Assert.Equal("Facing N   cell 10,15   steps 0", Play.Where(s));
            s = play.Walk(new string('W', 40));
            Assert.Equal("Facing N   cell 10,0   steps 15", Play.Where(s));
            play.Sees(s, "A wall blocks the way.");
            if (play.Errors.Contains("Exception"))
                throw play.Fail("The game threw at the border", s);
        }

        [Fact]
        public void ASaveLoadsBackWholeAndOneWithAnUnknownMapOrNoHeroesIsRefused()
        {
            string party = Play.Data("party.json");
            var nowhere = JsonNode.Parse(party);
            nowhere["map"] = 98;
            var nobody = JsonNode.Parse(party);
            nobody.AsObject().Remove("heroes");
            using var play = new Play("", null, ("~/save1.json", party), ("~/save2.json", nowhere.ToJsonString()), ("~/save3.json", nobody.ToJsonString()));
            play.Do("key L\nwait 2\nclick Slot 2\nwait 2");
            var s = play.Screen();
            play.Sees(s, "That save can't be read.");
            play.Lacks(s, "Facing ");
            play.Do("click Slot 3\nwait 2");
            s = play.Screen();
            play.Sees(s, "That save can't be read.");
            play.Lacks(s, "Facing ");
            play.Do("click Slot 1\nwait 2\nkey F6\nwait 2");
            play.Sees(play.Screen(), "Quick saved.");
            Assert.Equal(0, play.Finish());

            // Everything the loaded save held is in the next one, but its time and what the
            // visit itself explored.
            var before = JsonNode.Parse(party).AsObject();
            before.Remove("stamp");
            before.Remove("explored");
            Holds(JsonNode.Parse(File.ReadAllText(Path.Combine(play.SaveDir, "quicksave.json"))), before, "save");
        }

        // Every value in the expected node is in the actual one at the same place.
        static void Holds(JsonNode actual, JsonNode expected, string where)
        {
            if (expected is JsonObject o)
            {
                foreach (var p in o)
                    Holds(actual?[p.Key], p.Value, where + "." + p.Key);
            }
            else if (expected is JsonArray a)
            {
                Assert.True(actual is JsonArray b && b.Count == a.Count, where + ": " + actual?.ToJsonString() + " for " + a.ToJsonString());
                for (int i = 0; i < a.Count; i++)
                    Holds(actual[i], a[i], where + "[" + i + "]");
            }
            else
            {
                Assert.True(JsonNode.DeepEquals(actual, expected), where + ": " + actual?.ToJsonString() + " for " + expected.ToJsonString());
            }
        }
    }
}
