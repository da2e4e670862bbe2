/*
 * Drives real runs of the game through Play, feeding keys and clicks and reading back each screen.
 * Positions are checked by comparing the HUD's facing line with the constants in Slums, so a
 * change to the start map only needs those constants updated. Each test starts from Begin, and
 * Settle is called wherever films or story cards can come before the map shows again.
 */
using Xunit;

namespace DragonWars.Tests
{
    /// <summary>The jobs of the map: walking, events, doors and edges, the chart, a quest giver.</summary>
    public class MapJobs
    {
        [Fact]
        public void AStepATurnAndAWallThatStopsAStep()
        {
            using var play = new Play();
            Assert.Equal(Slums.Start, Play.Where(play.Begin()));
            // A turns the party to face the wall on the west; W then prints the blocking message
            // and leaves the cell and step count unchanged. D turns back north, and the next W
            // moves one cell.
            play.Do("key A\nwait 15\nkey W\nwait 15");
            var s = play.Screen();
            Assert.Equal(Slums.TurnedWest, Play.Where(s));
            play.Sees(s, "A wall blocks the way.");
            play.Do("key D\nwait 15\nkey W\nwait 15");
            Assert.Equal(Slums.OneStepNorth, Play.Where(play.Screen()));
        }

        [Fact]
        public void AnEventCellPutsItsTextInTheLogOncePerVisit()
        {
            using var play = new Play();
            play.Begin();
            var s = play.Walk(Slums.ToTheRubbish);
            Assert.Equal(Slums.AtTheRubbish, Play.Where(s));
            play.Sees(s, Slums.Rubbish);
            // S steps off the heap and W steps back on, adding two steps. The event text must
            // appear on exactly one line of the screen, not once for each time the cell was
            // entered.
            s = play.Walk("SW");
            Assert.Equal(Slums.AtTheRubbish.Replace("steps 11", "steps 13"), Play.Where(s));
            Assert.Single(s, l => l == Slums.Rubbish);
        }

        [Fact]
        public void AMapEdgeAndADoorAskFirstAndTakeTheAnswer()
        {
            using var play = new Play();
            play.Begin();
            Assert.Equal(Slums.AtTheNorthGate, Play.Where(play.Walk(Slums.ToTheNorthGate)));
            play.Do("key W\nwait 12");
            play.Sees(play.Screen(), Slums.NorthGate);
            // Yes accepts the question. Settle then gets past any film or card until the
            // overworld's HUD shows.
            play.Do("click Yes\nwait 20");
            var s = play.Settle();
            play.Sees(s, "Map 70");
            Assert.Equal(Slums.OnTheRoad, Play.Where(s));

            // The gate back is a door: refused, the party stays; asked again, it goes through.
            play.Do("key S\nwait 15");
            play.Sees(play.Screen(), Slums.TheGate);
            play.Do("key N\nwait 5");
            s = play.Screen();
            play.Lacks(s, Slums.TheGate);
            play.Sees(s, "Map 70");
            Assert.Equal(Slums.BeforeTheGate, Play.Where(s));
            // Forward and back again brings the gate question up a second time, and this time
            // Return accepts it.
            play.Do("key W\nwait 15\nkey S\nwait 15\nkey Return\nwait 20");
            s = play.Screen();
            play.Sees(s, "Map 71");
            Assert.Equal(Slums.InByTheGate, Play.Where(s));
        }

        [Fact]
        public void TheChartOpensWithTOnTheOverworldOnly()
        {
            using var play = new Play();
            play.Begin();
            play.Do("key T\nwait 3");
            play.Lacks(play.Screen(), "The Chart of Dilmun");
            // T does nothing on the start map; PageUp takes the run to map 70, where the same key
            // opens the chart and then closes it.
            play.Do("key PageUp\nwait 10");
            play.Sees(play.Settle(), "Map 70");
            play.Do("key T\nwait 3");
            var s = play.Screen();
            play.Sees(s, "The Chart of Dilmun - click a named place to set out for it");
            play.Sees(s, "Your party");
            play.Do("key T\nwait 3");
            play.Lacks(play.Screen(), "The Chart of Dilmun");
        }

        [Fact]
        public void MarrowAsksForHisCellarClearedThenTeachesTheLowArts()
        {
            using var play = new Play();
            play.Begin();
            play.Walk(Slums.ToMarrow);
            var s = play.Settle();
            play.Sees(s, "Marrow, hedge-wizard");
            play.Sees(s, "[2   Not now]");
            // Esc closes the dialog and pauses nothing.
            play.Do("key Escape\nwait 3");
            s = play.Screen();
            play.Lacks(s, "Marrow, hedge-wizard");
            play.Lacks(s, "Paused");

            // A step back and one in again, and he asks again.
            play.Sees(play.Walk("SW"), "[1   Go down to the cellar and clear them out]");
            play.Do("key Alpha1\nwait 40");
            // Option 1 starts the cellar fight. Each round presses Q while the quick-fight button
            // is shown and otherwise just waits, for up to 40 rounds.
            s = play.Until(x => Play.Has(x, "The cellar falls quiet."), x => Play.Has(x, "[Quick]") ? "key Q\nwait 30" : "wait 30", 40, "the cellar won");
            play.Sees(s, "Vermin Swarm");

            play.Sees(play.Walk("SW"), "[1   Learn from Marrow]");
            play.Do("key Alpha1\nwait 10");
            s = play.Settle();
            play.Sees(s, "Marrow teaches Bram, Mira, Corwin, Sable the low arts, and gives you two scrolls.");
            // C opens the sheet, which now lists the skill and the spell it brings.
            play.Do("key C\nwait 3");
            s = play.Screen();
            play.Sees(s, "Low Magic  1");
            play.Sees(s, "[Mage Light]");
        }
    }
}
