/*
 * Drives the game through scripted key presses and frame waits, then reads the screen text to
 * check that a fight can be won, fled and lost, and that a spell works both from the character
 * sheet and inside a fight. Each test owns its own Play, disposed by using at the end. The dog
 * fight is reached by walking the Slums route, the losing fight by paging to map 93. Play.Until
 * loops pick the next input from what the screen currently shows, so the tests need not know the
 * turn order in advance.
 */
using System.IO;
using Xunit;

namespace DragonWars.Tests
{
    /// <summary>
    /// Fights: the starving dogs of the slums' alley (Slums), the trees of the grove next to the
    /// start of map 93, and spells in and out of a fight.
    /// </summary>
    public class FightJobs
    {
        // Walks to the dogs' alley, the last step into the fight.
        static void ToTheDogs(Play play)
        {
            // Every step but the last goes through Walk; the last key is sent alone with a
            // 30-frame wait, so the fight it opens is on screen before callers read it.
            play.Walk(Slums.ToTheDogs.Substring(0, Slums.ToTheDogs.Length - 1));
            play.Do("key " + Slums.ToTheDogs[^1] + "\nwait 30");
        }

        [Fact]
        public void AFightWonGivesExperienceAndGoldAndIsSaved()
        {
            using var play = new Play();
            play.Begin();
            ToTheDogs(play);
            var s = play.Screen();
            play.Sees(s, "A pack of starving dogs bursts out of an alley, snarling.");
            play.Sees(s, "Starving Dog");
            play.Sees(s, "[Attack]");
            // One blow, at the first dog when there are several, then the quick fight.
            play.Do("key A\nwait 5\nkey Alpha1\nwait 30");
            // Q is pressed whenever [Quick] is offered, otherwise the loop only waits, until
            // "Victory! " appears.
            s = play.Until(x => Play.Has(x, "Victory! "), x => Play.Has(x, "[Quick]") ? "key Q\nwait 30" : "wait 30", 60, "victory");
            play.Sees(s, "experience each");
            play.Lacks(s, "[Attack]");
            // A won fight leaves the party where it began, at Slums.AtTheDogs.
            Assert.Equal(Slums.AtTheDogs, Play.Where(s));
            Assert.True(File.Exists(Path.Combine(play.SaveDir, "autosave.json")), "no autosave after the victory");
        }

        [Fact]
        public void AFightFledEndsWithoutVictory()
        {
            using var play = new Play();
            play.Begin();
            ToTheDogs(play);
            // F is pressed each time [Flee] is offered, since getting away can take more than one
            // try.
            var s = play.Until(x => Play.Has(x, "You slip away into the dark."), x => Play.Has(x, "[Flee]") ? "key F\nwait 20" : "wait 20", 80, "an escape");
            play.Lacks(s, "Victory");
            play.Lacks(s, "[Attack]");
            Assert.Equal(Slums.AtTheDogs, Play.Where(s));
        }

        [Fact]
        public void AFightLostDragsThePartyBackToTheStartMended()
        {
            using var play = new Play();
            play.Begin();
            // Two settled PageDown presses move from the start map to map 93, whose grove fight is
            // entered by the W key.
            play.Do("key PageDown\nwait 10");
            play.Settle();
            play.Do("key PageDown\nwait 10");
            play.Sees(play.Settle(), "Map 93");
            play.Do("key W\nwait 30");
            play.Sees(play.Screen(), "Walking Tree");
            // Only Defend is ever chosen, so the party never strikes back and in the end falls.
            var s = play.Until(x => Play.Has(x, "The party has fallen"), x => Play.Has(x, "[Defend]") ? "key D\nwait 5" : "wait 20", 400, "defeat");
            play.Sees(s, "Press Enter to be dragged back to the start (half your gold is gone)");
            play.Do("key Return\nwait 10");
            s = play.Screen();
            play.Sees(s, "Map 71");
            play.Sees(s, "Battered and robbed of hope, you crawl back to where it began.");
            // Defeat returns the party to Slums.Start on map 71 with health and stun at their
            // maximums.
            Assert.Equal(Slums.Start, Play.Where(s));
            play.Sees(s, "Health 40/40");
            play.Sees(s, "Stun 34/34");
        }

        [Fact]
        public void ASpellCastFromTheSheetAndOneInAFight()
        {
            using var play = Play.WithParty();
            Assert.Equal("Facing E   cell 10,8   steps 5", Play.Where(play.Screen()));
            play.Do("key C\nwait 2\nclick Corwin\nwait 2\nclick Lesser Heal\nwait 2\nclick Cast (1)\nwait 2");
            var s = play.Screen();
            play.Sees(s, "Corwin casts Lesser Heal on Sable: +");
            // Lesser Heal costs one power point: 30 to 29 here, then 29 to 28 after the cast in
            // the fight.
            play.Sees(s, "Power 29/30");

            // In the alley fight Corwin mends Bram; everyone else braces.
            play.Do("key C\nwait 2\nkey W\nwait 30");
            // On Corwin's turn S opens spells and Alpha1 twice picks the first spell and the first
            // target; any other turn showing [Defend] defends.
            s = play.Until(x => Play.Has(x, "Corwin casts Lesser Heal on Bram: +"),
                x => Play.Has(x, "Corwin's turn") && Play.Has(x, "[Spell]") ? "key S\nwait 2\nkey Alpha1\nwait 2\nkey Alpha1\nwait 20"
                    : Play.Has(x, "[Defend]") ? "key D\nwait 10" : "wait 10", 60, "the spell in the fight");
            play.Sees(s, "Power 28/30");
        }
    }
}
