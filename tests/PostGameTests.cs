/*
 * Plays the post-game flow through GameFixture commands and checks voyage phases, ascension
 * counters, water and ship positions, and dropped items. That flow is: repairing the ship with
 * debug chat commands, the wheel's choice window, the fight with Bob at sea, ascending, and the
 * powerup choice offered by chests. The constructor records five ModConfig values, then changes
 * three of them (tools on, short return and decision delays) so the waits in the tests stay short.
 * Dispose, which xUnit calls after each test, leaves the match and writes all five back, including
 * the two that some tests change for themselves. AtWheel and KillBobAtSea take a test from a
 * hosted match to the decision windows. Dropped lists the loose powerup items, so a test can
 * compare drops before and after an action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MuckAscendant.Core;
using MuckAscendant.Systems.PostGame;
using MuckAscendant.UI;
using Xunit;
using Vector3 = UnityEngine.Vector3;

namespace MuckAscendant.Tests
{
    // J28 voyage, J29 endless ascendant mode and the host side of J30 (perk choice on chests). Each test plays a
    // fresh match with the test tools on and leaves it at the end, so no ascension carries into other tests.
    [Collection("Game")]
    public class PostGameTests : IDisposable
    {
        readonly GameFixture game;
        /// <summary>
        /// Field initialisers run before the constructor body, so these hold the values from before
        /// this test changed them.
        /// </summary>
        readonly bool tools = ModConfig.DebugToolsEnabled.Value;
        readonly bool perks = ModConfig.PerkChoiceOnChests.Value;
        readonly int maxAscension = ModConfig.MaxAscension.Value;
        readonly float returnSeconds = ModConfig.ReturnSeconds.Value, decisionDelay = ModConfig.DecisionDelaySeconds.Value;

        public PostGameTests(GameFixture game)
        {
            this.game = game;
            ModConfig.DebugToolsEnabled.Value = true;
            // With a 3 s return and a 1 s decision delay, the waits of ReturnSeconds + 2 and
            // DecisionDelaySeconds + 1 come to 5 s and 2 s.
            ModConfig.ReturnSeconds.Value = 3f;
            ModConfig.DecisionDelaySeconds.Value = 1f;
        }

        public void Dispose()
        {
            // The match is left first, so the settings are restored only after nothing is still
            // running under the test values.
            game.InMenu();
            ModConfig.DebugToolsEnabled.Value = tools;
            ModConfig.PerkChoiceOnChests.Value = perks;
            ModConfig.MaxAscension.Value = maxAscension;
            ModConfig.ReturnSeconds.Value = returnSeconds;
            ModConfig.DecisionDelaySeconds.Value = decisionDelay;
        }

        [Fact]
        public void J28_TheWheelOffersSailOrAscendAndAfterBobFallsReturningToMuckBringsTheShipBack()
        {
            Fresh();
            string screen = AtWheel();
            Assert.Contains("The Ship Is Ready", screen);
            Assert.Contains("Set Sail", screen);
            Assert.Contains("Stay and Ascend", screen);
            // The shore water level and the ship's position are taken before sailing, so the
            // return can be checked against them.
            float shoreWater = World.Instance.water.position.y;
            Vector3 shore = Boat.Instance.transform.position;

            // Choose [1] is the first option listed, Set Sail.
            game.Run("click Choose [1]");
            Assert.Equal(VoyagePhase.AtSea, EndlessMode.Phase);
            screen = KillBobAtSea();
            // The sea must have risen more than 5 units above the shore level while at sea.
            Assert.True(World.Instance.water.position.y > shoreWater + 5f, "the sea did not rise");
            Assert.Contains("Return to Muck", screen);
            Assert.Contains("Sail Home", screen);
            // Killing Bob on the first voyage reports Ascension I.
            Assert.Contains("at Ascension I.", screen);

            // In the decision window, Choose [1] is Return to Muck.
            game.Run("click Choose [1]");
            Assert.Equal(VoyagePhase.Returning, EndlessMode.Phase);
            // The return takes ReturnSeconds; the 2 extra seconds let the phase settle to Ashore.
            game.Run("wait " + (ModConfig.ReturnSeconds.Value + 2));
            Assert.Equal(VoyagePhase.Ashore, EndlessMode.Phase);
            // The water must be back at the shore level to 2 decimal places, and the ship within
            // half a unit of where it started.
            Assert.Equal(shoreWater, World.Instance.water.position.y, 2);
            Assert.True(Vector3.Distance(shore, Boat.Instance.transform.position) < 0.5f, "the ship is not back at the shore");
            Assert.Equal(Boat.BoatStatus.Start, Boat.Instance.status);
            Assert.True(Voyage.WheelReady);
            Assert.True(EndlessMode.Active);
            Assert.Equal(1, EndlessMode.Ascension);
            Assert.Equal(1, EndlessMode.Voyages);
            Assert.Contains("MUCK ENDURES", game.Run("screen"));
        }

        [Fact]
        public void J28_AfterStayingTheWheelOffersOnlySailAndSailingHomeEndsTheRunInVictory()
        {
            Fresh();
            AtWheel();
            // Choose [2] is Stay and Ascend, which raises the ascension to 1 without sailing.
            game.Run("click Choose [2]");
            Assert.True(EndlessMode.Active);
            Assert.Equal(1, EndlessMode.Ascension);

            // Escape leaves the wheel without a choice; the second visit no longer offers staying.
            string screen = AtWheel();
            Assert.Contains("Ascension I - the sea calls again.", screen);
            Assert.DoesNotContain("Stay and Ascend", screen);
            // Pausing must close the wheel window without making a choice, leaving the phase at
            // Ashore.
            game.Run("pause");
            Assert.False(ChoiceWindow.Instance.IsOpen);
            Assert.Equal(VoyagePhase.Ashore, EndlessMode.Phase);
            game.Run("click Resume");

            AtWheel();
            // With staying no longer offered, Choose [1] is Set Sail.
            game.Run("click Choose [1]");
            screen = KillBobAtSea();
            Assert.Contains("at Ascension II.", screen);
            // In the decision window, Choose [2] is Sail Home, which ends the run in victory.
            string chat = game.Run("click Choose [2]");
            Assert.Contains("GAME OVER<color=white> - You escaped the island!", chat);
            Assert.Equal(GameManager.GameState.GAME_OVER, GameManager.state);
            Assert.Equal(1, EndlessMode.Ascension);
            Assert.Equal(0, EndlessMode.Voyages);
            Assert.Equal(1, EndlessMode.BobSlain);
        }

        [Fact]
        public void J28_SailingNeedsEveryPlayerAboardAndJ29TheJoinerSeesTheAscension()
        {
            // Disposing the pair at the end of the test ends the joiner's session as well.
            using var pair = new NetTests.Pair();
            var joiner = pair.Ensure(game);
            // RealTime polls a condition for up to the given seconds of real time. Passed a
            // condition that never holds, as below, it is a plain wait.
            game.Run("chat /ascendant_debug ship");
            Assert.True(GameFixture.RealTime(() => Voyage.WheelReady, 10f), "the wheel did not rise");
            game.Run("chat /ascendant_debug ship deck");
            game.Run("use wheel");
            GameFixture.RealTime(() => false, 0.5f);
            string screen = game.Run("screen");
            // Only the host is on deck, so the window counts 1 of 2 players aboard and offers no
            // clickable sail option.
            Assert.Contains("Every player must be aboard (1/2)", screen);
            Assert.DoesNotContain("[Choose [1]]", screen);

            // Staying still works without every player aboard, and the joiner's screen must show
            // the new ascension within 10 s.
            game.Run("click Choose [2]");
            Assert.Equal(1, EndlessMode.Ascension);
            Assert.Contains("ASCENSION I", joiner.Run("screen", "ASCENSION I", 10f));
            game.Run("chat /ascendant_debug ascend");
            Assert.NotNull(joiner.WaitFor(0, "Ascension 2.", 10f));
        }

        [Fact]
        public void J29_AscensionsScaleEnemiesAndNightSpawnsShowOnTheHudAndStopAtTheMaximum()
        {
            Fresh();
            // The baseline hit points of a goblin spawned at ascension 0.
            int plain = SpawnedGoblinHp();
            Assert.Equal(0f, EndlessMode.NightSpawnBonus);
            game.Run("chat /ascendant_debug ascend");
            game.Run("chat /ascendant_debug ascend");
            Assert.Equal(2, EndlessMode.Ascension);
            Assert.Contains("ASCENSION II", game.Run("screen"));
            // For example, with a baseline of 100 and AscensionHealth at 0.25, the expected value
            // is 100 × (1 + 0.5) = 150, and 149 to 151 is accepted to allow for rounding.
            int scaled = (int)(plain * (1f + 2 * ModConfig.AscensionHealth.Value));
            Assert.InRange(SpawnedGoblinHp(), scaled - 1, scaled + 1);
            // The night spawn bonus grows by AscensionNightSpawn per level and is compared to 3
            // decimal places.
            Assert.Equal(2 * ModConfig.AscensionNightSpawn.Value, EndlessMode.NightSpawnBonus, 3);

            // At the maximum the level stays, though the ascension is still announced.
            ModConfig.MaxAscension.Value = 2;
            // With the maximum lowered to the current level 2, a third ascend is still announced
            // but stays at II. Dispose writes the old maximum back.
            Assert.Contains("Ascension II<color=white> - Test command.", game.Run("chat /ascendant_debug ascend"));
            Assert.Equal(2, EndlessMode.Ascension);
        }

        [Fact]
        public void J29_TheAscensionIsSavedWithTheWorldAndRestoredWhenItIsLoaded()
        {
            // The host started from this folder reads this config file, so the test tools are
            // already on there. The in-process ModConfig value does not apply to that run.
            string root = Path.Combine(game.Root, "endless-save");
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "MuckAscendant.cfg"), "[9 - Developer Tools]\nEnabled = true\n");
            // The first goblin is spawned before any ascension and the second after the save is
            // loaded at ascension 3, which gives a before and an after for the scaling check.
            string output = GameFixture.RunHost(root, "--port " + GameFixture.FreePort(), "host 42", "spawn Goblin", "chat /ascendant_debug ascend",
                "chat /ascendant_debug ascend", "chat /ascendant_debug ascend", "chat /ascendant_debug save", "wait 1", "leave",
                "click Continue", "screen", "click Load", "click Start Game", "wait 2", "screen", "spawn Goblin", "quit");
            // The Continue screen lists the save with its mode and ascension.
            Assert.Contains("Survival, Ascension III", output);
            Assert.Contains("Endless Ascendant Mode restored at ascension 3.", output);
            Assert.Contains("ASCENSION III", output.Substring(output.LastIndexOf("Clicked 'Start Game'.", StringComparison.Ordinal)));
            // Every "Spawned Goblin #n hp X/" line is read in order: hp[0] comes from before the
            // ascensions, hp[1] from after the restore.
            var hp = System.Text.RegularExpressions.Regex.Matches(output, @"Spawned Goblin #\d+ hp (\d+)/").Select(m => int.Parse(m.Groups[1].Value)).ToList();
            // Three ascensions scale the baseline by 1 + 3 × AscensionHealth, within 1 either way
            // for rounding.
            int scaled = (int)(hp[0] * (1f + 3 * ModConfig.AscensionHealth.Value));
            Assert.InRange(hp[1], scaled - 1, scaled + 1);
        }

        [Fact]
        public void J30_OpeningAChestOffersThreePowerupsAndTheCardPickedByKeyDropsThere()
        {
            Fresh();
            // Powerups already lying in the world are noted, so only new drops are compared.
            var before = Dropped();
            game.Run("use chest");
            Assert.True(PerkChoiceUI.Instance.IsOpen);
            // The window must offer three distinct cards, and nothing may drop until one is
            // picked.
            Assert.Equal(ChestChoices.Title, PerkChoiceUI.Instance.Heading);
            var cards = PerkChoiceUI.Instance.Choices.Select(p => p.name).ToList();
            Assert.Equal(3, cards.Distinct().Count());
            Assert.Empty(Dropped().Except(before));

            // A key pressed as the window opens is not taken; one pressed a moment later is.
            game.Run("key Alpha1");
            Assert.True(PerkChoiceUI.Instance.IsOpen);
            game.Run("key Alpha3");
            Assert.False(PerkChoiceUI.Instance.IsOpen);
            // Only the third card is dropped, and the player can then pick it up.
            Assert.Equal(new[] { cards[2] }, Dropped().Except(before).Select(i => i.powerup.name));
            Assert.Contains("Picking up " + cards[2], game.Run("use powerup"));
        }

        [Fact]
        public void J30_WithChoicesOffTheChestDropsItsOwnPowerupAtOnce()
        {
            Fresh();
            ModConfig.PerkChoiceOnChests.Value = false;
            var before = Dropped();
            game.Run("use chest");
            // With the choice off, no window opens and the chest drops exactly one powerup at
            // once.
            Assert.False(PerkChoiceUI.Instance.IsOpen);
            Assert.Single(Dropped().Except(before));
        }

        [Fact]
        public void J30_AJoinersUnansweredChoiceIsSettledAtTheChestAfterTheTimeoutAndALateAnswerIsIgnored()
        {
            using var pair = new NetTests.Pair();
            var joiner = pair.Ensure(game);
            var before = Dropped();
            // The last line of the joiner's "use chest" output that contains "Used " ends with the
            // chest position, in the form " at (x, y, z).".
            string used = joiner.Run("use chest", "Used ").Last(l => l.Contains("Used "));
            // The host must hold one open offer for the joiner, and the joiner's screen must show
            // the card buttons before the timeout is forced.
            Assert.True(GameFixture.RealTime(() => ChestChoices.OpenOffers == 1, 10f), "the host sent no offer");
            joiner.Run("screen", "[Select [3]]");
            int mark = game.LogMark;

            // Tick is called with a time HostWaitSeconds past now, which settles the offer without
            // waiting in real time.
            ChestChoices.Tick(UnityEngine.Time.unscaledTime + ChestChoices.HostWaitSeconds);
            Assert.Equal(0, ChestChoices.OpenOffers);
            Assert.Contains(game.LogSince(mark), l => l.Contains("got no answer; a random card was dropped at the chest."));
            var drop = Assert.Single(Dropped().Except(before));
            // For example, "... at (12.5, 3, -4.25)." becomes "12.5, 3, -4.25", and each part is
            // parsed with the invariant culture.
            string at = used.Substring(used.LastIndexOf(" at (", StringComparison.Ordinal) + 5).TrimEnd(')', '.');
            var chest = at.Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The settled card must lie within 3 units of the chest.
            Assert.True(Vector3.Distance(new Vector3(chest[0], chest[1], chest[2]), drop.transform.position) < 3f, "the card was not dropped at the chest");

            // The joiner's pick, coming after that, finds the choice settled and drops nothing more.
            joiner.Run("click Select [1]", "Clicked 'Select [1]'.");
            // The 1.5 s gives the late pick time to reach the host before the drops are counted
            // again.
            GameFixture.RealTime(() => false, 1.5f);
            Assert.Single(Dropped().Except(before));
        }

        void Fresh()
        {
            // Leaving first makes "host 42" start a new match, with no ascension carried over from
            // an earlier test.
            game.InMenu();
            game.Run("host 42");
            Assert.True(Session.InGame);
        }

        /// <summary>The ship repaired and the player at its wheel; the wheel's window once it takes choices.</summary>
        string AtWheel()
        {
            // The ship is repaired only if the wheel is not ready yet, so a second visit in the
            // same test reuses the repaired ship.
            if (!Voyage.WheelReady)
            {
                game.Run("chat /ascendant_debug ship");
                game.Run("wait 2");
            }
            // On deck first: the ship counts its crew every frame, and the walk to the wheel is a single step here.
            game.Run("chat /ascendant_debug ship deck");
            game.Run("use wheel");
            // The short wait lets the wheel's window open before it is checked.
            game.Run("wait 0.3");
            Assert.True(ChoiceWindow.Instance.IsOpen, "the wheel opened no window");
            return game.Run("screen");
        }

        /// <summary>Waits for Bob at sea, shoots him down with a bow as a player does and waits for the host's decision window.</summary>
        string KillBobAtSea()
        {
            // Bob is polled for up to 20 seconds, one second at a time.
            for (int i = 0; i < 20 && Dragon.Instance == null; i++) game.Run("wait 1");
            game.Run("give Wood Bow");
            game.Run("slot 1");
            // A short fight: what is tested is that the bow reaches and aims at him high above the deck.
            Dragon.Instance.transform.root.GetComponent<Mob>().hitable.hp = 40;
            string fight = "";
            // Up to 40 attacks are made while he lives, and their output is gathered so the
            // asserts can check the whole fight.
            for (int i = 0; i < 40 && Dragon.Instance != null; i++) fight += game.Run("attack") + "\n";
            Assert.Contains("flies out of the bow's range", fight); // he comes from afar: no walking off the deck after him
            Assert.Contains("Attacking Bob", fight);
            Assert.Contains("Bob has fallen!", fight);
            // The phase turns to Deciding at once, but the window only appears after
            // DecisionDelaySeconds.
            Assert.Equal(VoyagePhase.Deciding, EndlessMode.Phase);
            game.Run("wait " + (ModConfig.DecisionDelaySeconds.Value + 1));
            Assert.True(ChoiceWindow.Instance.IsOpen, "no decision window");
            return game.Run("screen");
        }

        int SpawnedGoblinHp()
        {
            string line = game.Run("spawn Goblin");
            // The maximum hit points follow the last slash, so a line like "Spawned Goblin #3 hp
            // 120/120." gives 120.
            int slash = line.LastIndexOf('/');
            return int.Parse(line.Substring(slash + 1).TrimEnd('.'));
        }

        /// <summary>
        /// Null entries in the item list are skipped. Only items that have not been picked up and
        /// carry a powerup are kept.
        /// </summary>
        static List<Item> Dropped() => ItemManager.Instance.list.Values
            .Select(o => o != null ? o.GetComponent<Item>() : null)
            .Where(i => i != null && !i.pickedUp && i.powerup != null).ToList();
    }
}
