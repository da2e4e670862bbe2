/*
 * Tests the party sheet, saving and loading, and the reel switch by running the game through Play
 * and reading its screens. The sheet test starts from the saved party that WithParty loads. The
 * save test hands its HOME to a second run, so that run finds the autosave the first one wrote.
 * The reel test starts with a save already placed in the save folder and checks that the run ends
 * by itself without writing any new save file.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DragonWars.Tests
{
    /// <summary>The party's jobs: the sheet, saving and loading, the reel.</summary>
    public class PartyJobs
    {
        [Fact]
        public void TheSheetEquipsArrangesGivesDropsAndLearns()
        {
            using var play = Play.WithParty();
            play.Do("key C\nwait 2\nclick Equip\nwait 2");
            var s = play.Screen();
            play.Sees(s, "Items (2/12)");
            play.Sees(s, "Weapon: Short Sword");
            play.Sees(s, "[Short Sword *]");

            // The sword does most for Mira; Bram, in front, puts the helm on.
            play.Do("click Auto-assign Gear\nwait 2");
            s = play.Screen();
            // Auto-assign moves the sword off Bram and puts the helm on him; Undo has to bring
            // back the exact earlier state, sword held and nothing worn.
            play.Sees(s, "Gear sorted: 1 weapon and 1 armour piece put on");
            play.Sees(s, "Weapon: Fists");
            play.Sees(s, "Worn: Leather Helm");
            play.Do("click Undo\nwait 2");
            s = play.Screen();
            play.Sees(s, "Gear put back the way it was.");
            play.Sees(s, "Items (2/12)");
            play.Sees(s, "Weapon: Short Sword");
            play.Sees(s, "Worn: nothing");

            // Give: the recipients below the pack; Mira's button is the first, and Sable's pack is full.
            play.Do("click Give\nwait 2");
            s = play.Screen();
            play.Sees(s, "Give Short Sword to:");
            play.Sees(s, "[Sable (full)]");
            // The recipient buttons are clicked by screen position, not by label.
            play.Do("clickat 883 203\nwait 2");
            s = play.Screen();
            play.Sees(s, "Bram gives Short Sword to Mira.");
            play.Sees(s, "Items (1/12)");
            play.Sees(s, "Weapon: Fists");

            play.Do("click Leather Helm\nwait 2\nclick Drop\nwait 2");
            play.Sees(play.Screen(), "[Really drop?]");
            // Drop only asks for confirmation; the item leaves the pack only after "Really drop?"
            // is clicked.
            play.Do("click Really drop?\nwait 2");
            s = play.Screen();
            play.Sees(s, "Bram drops the Leather Helm.");
            play.Sees(s, "Items (0/12)");

            play.Do("click Corwin\nwait 2\nclick Learn\nwait 2");
            s = play.Screen();
            play.Sees(s, "Corwin learns Mage Fire (1+ Power)");
            play.Sees(s, "[Mage Fire]");
            // Corwin's pack is empty after learning, so the Mage Fire scroll is used up by Learn.
            play.Sees(s, "Items (0/12)");
        }

        [Fact]
        public void ASlotQuickSaveAndTheAutosaveAfterTravelLoadBack()
        {
            using var first = new Play();
            first.Begin();
            // Slot 1 is saved one step north. W, F6 and W then quick-save two steps north and move
            // to three, so F9 must bring the party back to two.
            first.Do("key W\nwait 12\nkey Escape\nwait 2\nclick Save game\nwait 2\nclick Slot 1\nwait 2");
            first.Sees(first.Screen(), "Saved to slot 1.");
            first.Do("click Close\nwait 2\nkey Escape\nwait 2\nkey W\nwait 12\nkey F6\nwait 2\nkey W\nwait 12\nkey F9\nwait 2");
            var s = first.Screen();
            first.Sees(s, "Quick saved.");
            first.Sees(s, "Quick loaded.");
            Assert.Equal(Slums.TwoStepsNorth, Play.Where(s));
            // Loading slot 1 goes back to one step north and leaves the game unpaused.
            first.Do("key Escape\nwait 2\nclick Load game\nwait 2\nclick Slot 1\nwait 2");
            s = first.Screen();
            first.Sees(s, "Game loaded.");
            first.Lacks(s, "Paused");
            Assert.Equal(Slums.OneStepNorth, Play.Where(s));

            // North through the gate: arriving on the overworld saves the game.
            first.Walk(Slums.ToTheNorthGate.Substring(1));
            first.Do("key W\nwait 12\nkey Return\nwait 20");
            first.Sees(first.Settle(), "Map 70");
            Assert.Equal(0, first.Finish());

            // Passing the first run's HOME gives the second run the same saves. The second run
            // does not own that HOME, so it leaves it in place on disposal.
            using var second = new Play("", first.Home);
            s = second.Screen();
            second.Sees(s, "Load game  (L)");
            second.Do("key L\nwait 2");
            s = second.Screen();
            second.Sees(s, "Autosave\nMap 70");
            second.Do("click Autosave\nwait 3");
            s = second.Settle();
            second.Sees(s, "Map 70");
            Assert.Equal(Slums.OnTheRoad, Play.Where(s));
        }

        [Fact]
        public void TheReelPlaysAFilmFromASaveThenQuitsWithoutSaving()
        {
            // The save file is written into the save folder before the run starts, and the reel
            // switch plays the named film from it.
            using var play = new Play("-reel marrowmeet", null, ("~/save1.json", Play.Data("party.json")));
            play.Until(s => Play.Has(s, "Scene 1 of 1"), s => "wait 10", 30, "the scene's card");
            play.Until(s => Play.Has(s, "MARROW"), s => "wait 30", 60, "Marrow's film");
            // Six long waits give the film time to run out; Ended then checks that the process
            // exited by itself.
            play.Do(string.Concat(Enumerable.Repeat("wait 3000\n", 6)));
            Assert.True(play.Ended(60), "the reel did not end the run");
            Assert.Equal(0, play.Finish());
            // Only the save placed at start and the preferences file may be in the save folder, so
            // the reel wrote no save of its own.
            Assert.DoesNotContain(Directory.GetFiles(play.SaveDir).Select(Path.GetFileName), f => f != "save1.json" && f != "PlayerPrefs.json");
        }
    }
}
