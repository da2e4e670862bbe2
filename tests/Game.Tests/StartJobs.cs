/*
 * Checks the game from outside, the way a player would. Each test starts a Play, feeds it a script
 * of newline-separated key, click, type and wait steps through Do, and asserts on phrases that
 * must or must not appear in the screen text. Where picks the party's position line out of that
 * text, which is compared with positions in Slums. Two tests end a first run with Finish,
 * expecting 0, then start a second Play on the first one's Home to show that a choice or a name
 * carries over. The self-test instead polls a log file the run writes.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DragonWars.Tests
{
    /// <summary>The jobs around play: the title, the first-run choice, cards, help, journal, menus, switches.</summary>
    public class StartJobs
    {
        [Fact]
        public void TheTitleScreenBeginsANewGameOnTheStartMap()
        {
            using var play = new Play();
            var s = play.Screen();
            play.Sees(s, "Oceana is a drowning world of ten thousand islands");
            play.Sees(s, "[Begin  (Enter)]");
            play.Lacks(s, "Load game");
            // No "Facing " position line yet, so no map is in play while the title is up.
            play.Lacks(s, "Facing ");
            play.Do("click Begin\nwait 3\nkey Alpha2\nwait 3");
            s = play.Settle();
            play.Sees(s, "Map 71");
            play.Sees(s, "The stink of Purgatory, and eyes watching from every doorway.");
            Assert.Equal(Slums.Start, Play.Where(s));
            play.Lacks(s, "[Begin");
        }

        [Fact]
        public void TheFirstRunChoiceHoldsTheGameUntilMadeAndIsKept()
        {
            using var first = new Play();
            // W is sent while the choice is still open, and Where staying at Slums.Start shows the
            // move is held until the choice is made.
            first.Do("key Return\nwait 3\nkey W\nwait 12");
            var s = first.Screen();
            first.Sees(s, "How do you want to play?");
            first.Sees(s, "[Assisted  (1 or Enter)]");
            Assert.Equal(Slums.Start, Play.Where(s));
            first.Do("click Classic\nwait 3");
            s = first.Settle();
            first.Sees(s, "Classic mode: no hints. You can turn Assisted mode on in Options.");
            first.Lacks(s, "Next: ");
            Assert.Equal(0, first.Finish());

            // The second run shares first.Home, so the choice saved by the first run applies. The
            // prompt must be absent both before and after Settle.
            using var second = new Play("", first.Home);
            second.Do("key Return\nwait 3");
            second.Lacks(second.Screen(), "How do you want to play?");
            s = second.Settle();
            second.Lacks(s, "Next: ");
            second.Lacks(s, "Classic mode");
        }

        [Fact]
        public void AStoryCardTypesItsTextThenAKeyClosesIt()
        {
            using var play = new Play();
            play.Do("key Return\nwait 3\nkey Alpha2\nwait 20\nkey Return\nwait 2");
            var s = play.Screen();
            play.Sees(s, "Purgatory");
            // Only the card's title is shown so far: its sentence is still being typed, and no
            // position line shows while the card is open.
            play.Lacks(s, "No one escapes Purgatory");
            play.Lacks(s, "Facing ");
            // Past the first 1.5 s a key shows the whole text; the next one closes the card.
            play.Do("wait 40\nkey Return\nwait 2");
            s = play.Screen();
            play.Sees(s, "No one escapes Purgatory, so the people here have stopped trying.");
            play.Do("key Return\nwait 2");
            s = play.Screen();
            // After the closing key the party is back at the start, and the map's own text is on
            // screen.
            Assert.Equal(Slums.Start, Play.Where(s));
            play.Sees(s, "Purgatory.");
        }

        [Fact]
        public void HelpOpensAndClosesWithF1OrEsc()
        {
            using var play = new Play();
            play.Begin();
            play.Do("key F1\nwait 2");
            var s = play.Screen();
            play.Sees(s, "Controls");
            play.Sees(s, "Quick save / quick load");
            play.Do("key F1\nwait 2");
            play.Lacks(play.Screen(), "Quick save / quick load");
            // Esc after reopening help closes it without also opening the pause menu, which Esc
            // alone opens in the pause-menu test.
            play.Do("key F1\nwait 2\nkey Escape\nwait 2");
            s = play.Screen();
            play.Lacks(s, "Quick save / quick load");
            play.Lacks(s, "Paused");
        }

        [Fact]
        public void TheJournalKeepsTheStoryAndTheFourRoads()
        {
            using var play = new Play();
            play.Begin();
            // W is sent with the journal open, and Where staying at Slums.Start shows the journal
            // holds movement.
            play.Do("key J\nwait 2\nkey W\nwait 12");
            var s = play.Screen();
            play.Sees(s, "Journal  (J)");
            play.Sees(s, "Survive the slums of Purgatory");
            play.Sees(s, "[Purgatory]");
            Assert.Equal(Slums.Start, Play.Where(s));
            play.Do("click Four Roads\nwait 2");
            play.Sees(play.Screen(), "Low Magic   (a teacher is known)");
            play.Do("key J\nwait 2");
            play.Lacks(play.Screen(), "Journal  (J)");
        }

        [Fact]
        public void AssistedModeShowsTheNextStepAndTheGuide()
        {
            using var play = new Play();
            var s = play.Begin(assisted: true);
            play.Sees(s, "Assisted mode on: J > Guide shows your next step.");
            play.Sees(s, "Next: Get out of Purgatory   (J > Guide)");
            play.Do("key J\nwait 2\nclick Guide\nwait 2");
            s = play.Screen();
            play.Sees(s, "Assisted mode is on (turn it off in Options for the original, unguided game).");
            play.Sees(s, "General tips");
        }

        [Fact]
        public void ThePauseMenuKeepsARenamedHeroAndTheOptionsAndQuitsWhenConfirmed()
        {
            using var first = new Play();
            first.Begin();
            first.Do("key Escape\nwait 2");
            var s = first.Screen();
            first.Sees(s, "Paused");
            first.Sees(s, "[Resume]");
            // M and X typed into a name are letters, not the mute keys.
            first.Do("click Options\nwait 2\ntype Brannoc\nwait 2\nkey M\nwait 2\nkey X\nwait 2");
            // Clicking Lightning flashes flips that option, and the second run must find its box
            // empty, "[ ]".
            first.Do("click Game\nwait 2\nclick Lightning flashes\nwait 2\nclick Back\nwait 2\nclick Quit game\nwait 2");
            s = first.Screen();
            first.Sees(s, "Are you sure you want to quit?");
            first.Do("click No, Go Back\nwait 2");
            s = first.Screen();
            first.Lacks(s, "Are you sure you want to quit?");
            // "Brannocmx" is the typed name with the M and X keys appended as letters. The prefs
            // file holding no "Muted" shows neither key toggled a mute.
            first.Sees(s, "Brannocmx");
            Assert.DoesNotContain("Muted", File.ReadAllText(Path.Combine(first.SaveDir, "PlayerPrefs.json")));
            first.Do("click Quit game\nwait 2\nclick Yes, Quit\nwait 2");
            // Ended is given 30 to see the run close after Yes, Quit, and the message is shown if
            // it doesn't.
            Assert.True(first.Ended(30), "the game did not quit");
            Assert.Equal(0, first.Finish());

            using var second = new Play("", first.Home);
            s = second.Begin();
            second.Sees(s, "Brannocmx");
            // The name Bram must not be shown once the rename has been kept.
            second.Lacks(s, "Bram");
            second.Do("key Escape\nwait 2\nclick Options\nwait 2\nclick Game\nwait 2");
            second.Sees(second.Screen(), "[ ]\nLightning flashes in storms");
        }

        [Fact]
        public void MuteSilencesTheRunWithoutTouchingTheMutesTheUserKeeps()
        {
            // "-mute" silences this run alone, so the Audio boxes stay unchecked and
            // PlayerPrefs.json gets no Muted entry.
            using var play = new Play("-mute");
            play.Begin();
            string prefs = Path.Combine(play.SaveDir, "PlayerPrefs.json");
            play.Do("key W\nwait 12\nkey Escape\nwait 2\nclick Options\nwait 2\nclick Audio\nwait 2");
            var s = play.Screen();
            // The W step before Escape moves the party one square, to Slums.OneStepNorth, so play
            // goes on while muted.
            Assert.Equal(Slums.OneStepNorth, Play.Where(s));
            play.Sees(s, "[ ]\nMute music (M)");
            play.Sees(s, "[ ]\nMute effects + ambience (X)");
            Assert.DoesNotContain("Muted", File.ReadAllText(prefs));
            // The user's own mute, M, is kept.
            play.Do("click Back\nwait 2\nkey Escape\nwait 2\nkey M\nwait 2\nkey Escape\nwait 2\nclick Options\nwait 2\nclick Audio\nwait 2");
            play.Sees(play.Screen(), "[x]\nMute music (M)");
            // The user's mute is written as "musicMuted": 1, and Errors must not mention an
            // Exception.
            Assert.Contains("\"musicMuted\": 1", File.ReadAllText(prefs));
            Assert.DoesNotContain("Exception", play.Errors);
        }

        [Fact]
        public void TheSelfTestRunsToItsEndWithoutAFault()
        {
            string dir = "E:/Unity/DragonWars/";
            // The flag file, given as a file for the run, sets off the self-test. The log and the
            // title screenshot are looked for under the same dir joined to play.Dir.
            using var play = new Play("-selftest -mute", null, (dir + "autoplay.flag", ""));
            string log = Path.Combine(play.Dir, dir, "AutoPlay", "log.txt");
            // Polls up to 60 rounds, each a wait 300 step plus a Screen read, stopping once the
            // log exists and contains "autoplay done".
            for (int i = 0; i < 60 && !(File.Exists(log) && File.ReadAllText(log).Contains("autoplay done")); i++)
            {
                play.Do("wait 300");
                play.Screen();
            }
            string text = File.Exists(log) ? File.ReadAllText(log) : "(no log)";
            // The failure message quotes at most the first 40 log lines and leaves out the
            // "watch:" lines.
            string told = string.Join("\n", text.Split('\n').Where(l => !l.StartsWith("watch:")).Take(40));
            Assert.True(text.Contains("autoplay done") && !text.Contains("Exception"), "The self-test did not run clean:\n" + told);
            // Through the gate into the slums and out again, a save and its load alike, a quick fight over.
            Assert.Contains("entered: map 71", text);
            Assert.Contains("left: map 70", text);
            Assert.Contains("quick fight: state Explore", text);
            Assert.Contains("save True load True", text);
            var lines = text.Split('\n');
            // The text after "before:" on the first such line must equal the text after "after:"
            // on the first such line. First throws if either line is missing, which fails the
            // test.
            string before = lines.First(l => l.Contains("before:")).Split("before:")[1].Trim();
            Assert.Equal(before, lines.First(l => l.Contains("after:")).Split("after:")[1].Trim());
            Assert.True(File.Exists(Path.Combine(play.Dir, dir, "AutoPlay", "01_title.png")));
        }
    }
}
