/*
 * Runs each start-up check against the game shared by the "Game" collection, so these tests run
 * one after another and share its state. J1 and the legacy test start a separate host in their own
 * folder with a free port, then read its console output. The J2 clamp test edits the shared
 * settings file, reloads it and puts it back in a finally block. J3 enters a match and reads the
 * whole log, and J5 counts Session events across a host and a leave.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.Items;
using Xunit;

namespace MuckAscendant.Tests
{
    // J1, J2, J3 and J5: the start, the settings file, the model bundle and the session.
    [Collection("Game")]
    public class StartTests
    {
        /// <summary>
        /// Shared by every test class in the collection and injected by xUnit, so a match or a
        /// setting left behind by one test is what the next one sees.
        /// </summary>
        readonly GameFixture game;

        public StartTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void J1_TheStartLoadsThePluginPatchesEverythingAndShowsTheMenu()
        {
            // Counts every type in the plugin assembly that carries a HarmonyPatch attribute,
            // inherited ones included, so the expected figure follows the code instead of a fixed
            // number.
            int patchClasses = typeof(AscendantPlugin).Assembly.GetTypes()
                .Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0);
            // A fresh "j1" root and a free port keep this host apart from the fixture's running
            // game.
            string output = GameFixture.RunHost(Path.Combine(game.Root, "j1"), "--port " + GameFixture.FreePort(), "quit");

            Assert.Contains("Harmony: " + patchClasses + " patch classes applied, 0 failed.", output);
            Assert.Contains("Muck Ascendant 4.1.1 ready. Settings: BepInEx/config/MuckAscendant.cfg", output);
            Assert.Contains("[Continue]", output);
        }

        [Fact]
        public void J2_SettingsFileIsWrittenWithEverySectionAndEditsAreReadClamped()
        {
            // The untouched text is kept so the finally block can restore it exactly.
            string text = File.ReadAllText(game.ConfigFile);
            foreach (string section in new[] { "1 - General", "2 - World Generation", "3 - Astral Ore", "4 - Mini-Bosses", "5 - Raid Boss",
                "6 - Progression Scaling", "7 - Legendary Gear", "8 - Audio and Visuals", "9 - Developer Tools", "10 - Saves", "11 - Post-Game", "12 - Ender Bob" })
            {
                Assert.Contains("[" + section + "]", text);
            }
            // BossShrineMultiplier is set to 99 below and expected back as 20, the top of this
            // declared range.
            Assert.Contains("# Acceptable value range: From 1 to 20", text);

            try
            {
                // The inner replace runs first; each pattern's ".*" stops at the line end, so only
                // the value after "=" changes.
                File.WriteAllText(game.ConfigFile, Regex.Replace(Regex.Replace(text,
                    @"BossShrineMultiplier = .*", "BossShrineMultiplier = 99"),
                    @"BattleShrineMultiplier = .*", "BattleShrineMultiplier = 2.5"));
                // Values are only read from disk on Reload, so without this the assertions would
                // still see the old numbers.
                ModConfig.Reload();
                Assert.Equal(20f, ModConfig.BossShrineMultiplier.Value);
                Assert.Equal(2.5f, ModConfig.BattleShrineMultiplier.Value);
            }
            finally
            {
                // Restoring and reloading in finally keeps later tests on the original settings
                // even when an assertion above fails.
                File.WriteAllText(game.ConfigFile, text);
                ModConfig.Reload();
            }
            // 3 is the value the restored file holds, which shows the second Reload took effect.
            Assert.Equal(3f, ModConfig.BossShrineMultiplier.Value);
        }

        [Fact]
        public void J2_LegacySettingsAreCarriedOverOnceAndNeverOverwriteTheNewFile()
        {
            string root = Path.Combine(game.Root, "legacy");
            string config = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(config);
            // The legacy file must exist before the first run so that run finds it to carry over.
            File.WriteAllText(Path.Combine(config, "MuckIlkMod.cfg"), "[2 - World Generation]\nBossShrineMultiplier = 7\n");

            string first = GameFixture.RunHost(root, "--port " + GameFixture.FreePort(), "quit");
            Assert.Contains("Settings carried over from MuckIlkMod.cfg to MuckAscendant.cfg.", first);
            Assert.Contains("BossShrineMultiplier = 7", File.ReadAllText(Path.Combine(config, "MuckAscendant.cfg")));

            // The legacy value changes to 5, but the new file must keep 7 and the run must print
            // no carry-over line.
            File.WriteAllText(Path.Combine(config, "MuckIlkMod.cfg"), "[2 - World Generation]\nBossShrineMultiplier = 5\n");
            string second = GameFixture.RunHost(root, "--port " + GameFixture.FreePort(), "quit");
            Assert.DoesNotContain("carried over", second);
            Assert.Contains("BossShrineMultiplier = 7", File.ReadAllText(Path.Combine(config, "MuckAscendant.cfg")));
        }

        [Fact]
        public void J3_WithoutTheBundleAnErrorIsLoggedAndTheToolsGetTheirBuiltInModels()
        {
            // LogSince(0) returns the log from its start, so lines written while the match loaded
            // are included.
            game.InMatch();
            string log = string.Join("\n", game.LogSince(0));
            Assert.Contains("Embedded resource 'ascendantbundle' is missing from the DLL; using built-in models.", log);
            Assert.Equal(0, BundleLoader.LoadedPrefabCount);
            foreach (var tool in LegendaryTools.All)
            {
                Assert.Contains("'" + tool.Name + "' uses its built-in fallback model.", log);
                Assert.NotNull(tool.Item);
                // The item's mesh has the same vertex count as a mesh built from the fallback
                // model, which ties the item to that model.
                Assert.Equal(tool.FallbackModel().ToMesh("check").vertices.Length, tool.Item.mesh.vertices.Length);
            }
        }

        [Fact]
        public void J5_ARunStartsWhenTheMatchLoadsAndEndsOnLeavingToTheMenu()
        {
            // Starting from the menu makes "host 42" raise Starting exactly once.
            game.InMenu();
            int started = 0, ended = 0;
            // Kept in variables so the same delegates can be removed in the finally block.
            Action onStart = () => started++, onEnd = () => ended++;
            Session.Starting += onStart;
            Session.Ended += onEnd;
            try
            {
                game.Run("host 42");
                Assert.Equal(1, started);
                Assert.True(Session.InGame);
                game.Run("leave");
                Assert.Equal(1, ended);
                Assert.False(Session.InGame);
            }
            finally
            {
                // The events are static, so leaving the handlers attached would keep counting in
                // later tests.
                Session.Starting -= onStart;
                Session.Ended -= onEnd;
            }
        }
    }
}
