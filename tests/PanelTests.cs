/*
 * Drives the running game through the shared GameFixture's text commands (key presses, clicks,
 * screen and status dumps, chat lines) and checks the mod's windows, the restore overlay and the
 * debug chat command against what those commands print and against game state. All tests join the
 * "Game" xUnit collection, so they run one after another on one fixture. Each test therefore first
 * puts the game in a known place with InMenu or InMatch, and puts it back in a finally block.
 * ModConfig.DebugToolsEnabled is global state: the Debug helper switches it on before every chat
 * command, and every test that can change it resets it to false.
 */
using System;
using System.IO;
using MuckAscendant.Core;
using MuckAscendant.Systems.Save;
using UnityEngine;
using Xunit;

namespace MuckAscendant.Tests
{
    // J40-J43: the modal lock, the restore overlay, the test panel and the /ascendant_debug chat command.
    [Collection("Game")]
    public class PanelTests
    {
        readonly GameFixture game;

        /// <summary>
        /// xUnit hands every test the collection's single GameFixture, so anything one test leaves
        /// behind is what the next one starts from.
        /// </summary>
        public PanelTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void J40_ModWindowsFreeTheCursorBlockInputAndPauseOnlySinglePlayer()
        {
            // F8 toggles the mod panel, and the status line reports the cursor state and the time
            // scale while the panel is open.
            game.InMatch();
            game.Run("key F8");
            Assert.Contains("[Apply Code]", game.Run("screen"));
            Assert.Contains("Cursor free and visible, time scale 1", game.Run("status"));
            // Tab opens the game's own inventory, so it is pressed while the panel is open to show
            // that the key does not reach the game behind the window.
            game.Run("key Tab");
            Assert.False(OtherInput.Instance.IsAnyMenuOpen(), "the inventory opened behind the panel");
            game.Run("key F8");
            Assert.Contains("Cursor locked and hidden, time scale 1", game.Run("status"));
            // Once the panel is closed, Tab opens the inventory again. The second Tab closes it,
            // so the match goes on with no menu open.
            game.Run("key Tab");
            Assert.True(OtherInput.Instance.IsAnyMenuOpen(), "the inventory key does nothing here");
            game.Run("key Tab");

            // The port is saved and set to 0 before hosting; with it the opened window is expected
            // to pause the game rather than keep time scale 1.
            game.InMenu();
            int port = GameStandIn.Port;
            GameStandIn.Port = 0;
            try
            {
                game.Run("host 42");
                // The Void Heart is given and used with a right click to open a mod window in this
                // match.
                game.Run("give Void Heart");
                game.Run("rightclick");
                Assert.Contains("Cursor free and visible, game paused", game.Run("status"));
                // The half-second wait comes before Alpha1 picks an option and closes the window,
                // which must lock the cursor again and resume time.
                game.Run("wait 0.5");
                game.Run("key Alpha1");
                Assert.Contains("Cursor locked and hidden, time scale 1", game.Run("status"));
            }
            finally
            {
                // The match is left before the port is restored, so later tests host on the
                // fixture's own port.
                game.InMenu();
                GameStandIn.Port = port;
            }
        }

        [Fact]
        public void J41_RestoreOverlayCoversTheScreenWhileASaveIsRestoredAndRefusesOtherWindows()
        {
            // RunHost runs a host in its own folder on a free port with this script: save from the
            // pause menu, leave, load the save through Continue, dump the screen at once, press F8
            // while the restore runs, then dump the screen again after 3 seconds. The whole log
            // comes back as text.
            string output = GameFixture.RunHost(Path.Combine(game.Root, "j41"), "--port " + GameFixture.FreePort(),
                "host 42", "pause", "click Save Game", "leave", "click Continue", "click Load", "click Start Game", "screen", "key F8",
                "wait 3", "screen", "quit");
            // Only the text after the Start Game click is checked, so the screens from before the
            // save cannot satisfy the asserts.
            string resumed = output.Substring(output.IndexOf("Clicked 'Start Game'.", StringComparison.Ordinal));
            // Index 0 is the click line itself, so a value above 0 means the overlay text was
            // found after it.
            int overlay = resumed.IndexOf("Restoring saved world", StringComparison.Ordinal);
            Assert.True(overlay > 0, output);
            Assert.True(resumed.IndexOf("WORLD RESTORED", StringComparison.Ordinal) > overlay, output);
            // After the WORLD RESTORED banner the overlay text must no longer appear.
            Assert.DoesNotContain("Restoring saved world", resumed.Substring(resumed.IndexOf("WORLD RESTORED", StringComparison.Ordinal)));
            // The F8 pressed during the restore must never have opened the panel.
            Assert.DoesNotContain("[Apply Code]", resumed);
        }

        [Fact]
        public void J42_TestPanelShowsTheWorldCodeAndSavesForEveryoneAndTheToolsForTheHostWhenEnabled()
        {
            // Leaving first and then entering a match gives a fresh match at day 0 with the
            // current world code.
            game.InMenu();
            game.InMatch();
            try
            {
                game.Run("wait 3");
                game.Run("key F8");
                string panel = game.Run("screen");
                // With the test tools off, the panel shows the world code and the save button, but
                // no test-panel heading and no day buttons.
                Assert.Contains(WorldCode.Active, panel);
                Assert.DoesNotContain("test panel", panel);
                Assert.DoesNotContain("[Day 7]", panel);
                game.Run("click Save Now");
                Assert.Contains("Progress for " + WorldCode.Active + " saved at", game.Run("screen"));
                game.Run("key F8");
                Assert.DoesNotContain("[Apply Code]", game.Run("screen"));

                // The setting is switched on mid-match and takes effect the next time the panel
                // opens, with no restart.
                ModConfig.DebugToolsEnabled.Value = true;
                game.Run("key F8");
                panel = game.Run("screen");
                Assert.Contains("Muck Ascendant 4.1.1 - test panel", panel);
                Assert.Contains("Raid boss: None", panel);
                // The Day 7 button sets Session.Day at once. The HUD text only shows the new day
                // after a short wait.
                game.Run("click Day 7");
                Assert.Equal(7, Session.Day);
                game.Run("wait 0.5");
                Assert.Contains("Day 7   time", game.Run("screen"));
                game.Run("key F8");
            }
            finally
            {
                ModConfig.DebugToolsEnabled.Value = false;
                game.InMenu();
            }
        }

        [Fact]
        public void J43_ChatCommandRunsItsSubCommands()
        {
            game.InMenu();
            game.InMatch();
            try
            {
                // A fresh match reports day 0.
                Assert.Contains("Day 0   time", Debug("info"));
                // The sub-commands run in a fixed order. "ship status" can report 4 of 4 parts
                // only after "ship" has repaired them, and "deck" and "sail" need the repaired
                // ship.
                Debug("day 4");
                Assert.Equal(4, Session.Day);
                Assert.Contains("Frost Warden spawned.", Debug("boss frost"));
                Assert.Contains("Astral set and legendaries dropped.", Debug("gear"));
                Assert.Contains("Ascension 1.", Debug("ascend"));
                Assert.Contains("ship part(s) repaired", Debug("ship"));
                Assert.Contains("parts 4 / 4", Debug("ship status"));
                Assert.Contains("On deck.", Debug("ship deck"));
                // "kill" only looks for Void Sovereign, Ender Bob or Bob. The Frost Warden spawned
                // earlier does not count, so the command reports that none is alive.
                Assert.Contains("No Void Sovereign, Ender Bob or Bob is alive.", Debug("kill"));
                Assert.Contains("Ender Bob comes at the next nightfall.", Debug("omen"));
                Assert.Contains("Saving the match...", Debug("save"));
                Assert.Contains("The ship sets sail.", Debug("sail"));
            }
            finally
            {
                ModConfig.DebugToolsEnabled.Value = false;
                game.InMenu();
            }
        }

        [Fact]
        public void J43_DisabledToolsAndUnknownArgumentsAnswerWithDirections()
        {
            game.InMatch();
            try
            {
                // The chat line is sent directly rather than through Debug, because Debug would
                // switch the tools back on.
                ModConfig.DebugToolsEnabled.Value = false;
                string off = game.Run("chat /ascendant_debug day 9");
                Assert.Contains("Test tools are off. Set Enabled = true under [9 - Developer Tools]", off);
                Assert.NotEqual(9, Session.Day);
                // An argument that is not a number, or an unknown boss name, gets the usage or
                // boss list in reply instead of running.
                Assert.Contains("/ascendant_debug [boss <name> | gear | day <n> | ascend | info]", Debug("day soon"));
                Assert.Contains("Bosses: inferno, frost, shadow, colossus, sovereign, voidling, ender", Debug("boss nobody"));
            }
            finally
            {
                ModConfig.DebugToolsEnabled.Value = false;
            }
        }

        string Debug(string command)
        {
            // Switching the tools on here means any test that calls Debug must reset
            // DebugToolsEnabled itself, as each one does in its finally block.
            ModConfig.DebugToolsEnabled.Value = true;
            return game.Run("chat /ascendant_debug " + command);
        }
    }
}
