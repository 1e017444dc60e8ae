/*
 * Drives the shared game through text commands and reads the replies with regular-expression
 * helpers: island object counts, starfall star counts, creature distances and spawned health. Each
 * test changes settings through a Set(...).And(...) chain scoped by a using statement, then calls
 * NewIsland to leave any match and host a new one on island 42 from the menu. Starfall, raids and
 * night spawns are forced with the debug chat command, so most tests turn DebugToolsEnabled on
 * first. The joiner test starts a second client and compares the island hash it reports with the
 * host's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Systems.Save;
using Xunit;

namespace MuckAscendant.Tests
{
    // J17-J23: world generation, starfall, Voidium, progression scaling, beacon shrines, raids and night walkers.
    [Collection("Game")]
    public class WorldTests
    {
        /// <summary>
        /// Shared across the collection, so the match and settings left by one test carry into the
        /// next.
        /// </summary>
        readonly GameFixture game;

        public WorldTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void J17_MultipliersScaleShrinesAndChestsAndTheHostsValuesGoToTheLobby()
        {
            string plain, boosted;
            // All three multipliers at 1 give the baseline counts the boosted island is compared
            // against.
            using (Set(ModConfig.BossShrineMultiplier, 1f).And(ModConfig.BattleShrineMultiplier, 1f).And(ModConfig.LootChestMultiplier, 1f))
            {
                plain = NewIsland();
            }
            using (Set(ModConfig.BossShrineMultiplier, 4f).And(ModConfig.BattleShrineMultiplier, 2f).And(ModConfig.LootChestMultiplier, 2.5f))
            {
                boosted = NewIsland();
                // The host's three multipliers are written in the order boss, battle, chest and
                // joined with ';', so 4, 2 and 2.5 give "4;2;2.5".
                Assert.Equal("4;2;2.5", SaveLobby.Get("ma.worldgen"));
            }

            // Count adds the three boss shrine kinds together. With a multiplier of 4 the total
            // must more than double, and the island text is the failure message.
            Assert.True(Count(boosted, "Gronk Shrine", "Chief Shrine", "Big Chunk Shrine") > 2 * Count(plain, "Gronk Shrine", "Chief Shrine", "Big Chunk Shrine"), boosted);
            Assert.True(Count(boosted, "Battle Shrine") > Count(plain, "Battle Shrine"), boosted);
            Assert.True(Count(boosted, "Loot Chest") > 2 * Count(plain, "Loot Chest"), boosted);
            // Guardian shrines and plain resources keep their numbers.
            Assert.Equal(Count(plain, "Guardian Shrine"), Count(boosted, "Guardian Shrine"));
            // Trees and rocks are summed together, so only their combined total has to stay the
            // same.
            Assert.Equal(Count(plain, "Tree", "Rock"), Count(boosted, "Tree", "Rock"));
        }

        [Fact]
        public void J17_J18_AJoinerBuildsTheHostsIslandWithItsStandingCrystals()
        {
            // Multipliers other than 1 mean the joiner's island only matches if it takes the
            // host's values instead of its own.
            using (Set(ModConfig.DebugToolsEnabled, true).And(ModConfig.BossShrineMultiplier, 2f).And(ModConfig.BattleShrineMultiplier, 5f).And(ModConfig.LootChestMultiplier, 1.5f))
            {
                NewIsland();
                // Forcing day 7 triggers starfall, and Fallen reads how many stars the chat line
                // announces.
                int fallen = Fallen(game.Run("chat /ascendant_debug day 7"));
                LetCrystalsLand(fallen);
                string host = game.Run("world");
                // Checking fallen > 0 stops the test from passing on zero crystals equalling zero
                // nodes.
                Assert.True(fallen > 0 && Count(host, "Astral Crystal Node") == fallen, host);
                using (var joiner = new Joiner(Path.Combine(game.Root, "world-joiner"), game.Port, "Joiner"))
                {
                    Assert.True(joiner.WaitFor(0, "Joining 127.0.0.1", 90f) != null, string.Join("\n", joiner.Since(0)));
                    // The condition never holds, so this only lets real time pass before the
                    // joiner is asked about its world.
                    GameFixture.RealTime(() => false, 2f);
                    string seen = joiner.Run("world", "island hash").First(l => l.Contains("island hash"));
                    // The first line of the host's world summary holds ", island hash"; only the
                    // text after that separator is compared on both sides.
                    Assert.Equal(host.Split('\n')[0].Split(", island hash ")[1].Trim(), seen.Split(", island hash ")[1].Trim());
                }
            }
        }

        [Fact]
        public void J18_StarfallDropsCrystalsThatAreMinedForAstralCrystal()
        {
            using (Set(ModConfig.DebugToolsEnabled, true).And(ModConfig.AstralNodeHp, 100))
            {
                NewIsland();
                int fallen = Fallen(game.Run("chat /ascendant_debug day 7"));
                // With default settings a starfall on day 7 drops between one and four crystals.
                Assert.InRange(fallen, 1, 4);
                Assert.Contains("STARFALL", game.Run("screen"));
                // Crystals fall for a few seconds, so LetCrystalsLand polls until all of them
                // stand as nodes.
                Assert.Equal(fallen, LetCrystalsLand(fallen));

                game.Run("give Starbreaker Pickaxe");
                game.Run("slot 1");
                // Hits at most five times and stops as soon as one node is gone.
                for (int i = 0; i < 5 && Count(game.Run("world"), "Astral Crystal Node") == fallen; i++) game.Run("hit Astral Crystal");
                Assert.Equal(fallen - 1, Count(game.Run("world"), "Astral Crystal Node"));
                // Each "use item" picks up drops. "\b" keeps "x45" from passing as "x4".
                for (int i = 0; i < 3; i++) game.Run("use item");
                Assert.Matches(@"Astral Crystal x[4-8]\b", game.Run("inv"));
            }
        }

        [Fact]
        public void J18_NoStarfallBeforeStartDayAndNeverAboveTheCap()
        {
            // A cap of 2 against 6 per day makes the cap, not the daily number, decide how many
            // stand.
            using (Set(ModConfig.DebugToolsEnabled, true).And(ModConfig.AstralMaxNodes, 2).And(ModConfig.AstralNodesPerDay, 6))
            {
                NewIsland();
                // Day 6 is before the start day, so there is no announcement and Fallen returns 0.
                Assert.Equal(0, Fallen(game.Run("chat /ascendant_debug day 6")));
                int standing = Fallen(game.Run("chat /ascendant_debug day 7"));
                Assert.InRange(standing, 1, 2);
                LetCrystalsLand(standing);
                int more = Fallen(game.Run("chat /ascendant_debug day 8"));
                // Day 8 may add only up to the cap; with 2 already standing, more must be 0.
                Assert.InRange(more, 0, 2 - standing);
                Assert.Equal(standing + more, LetCrystalsLand(standing + more));
            }
        }

        [Fact]
        public void J19_OrdinaryEnemiesDropVoidiumOnceCrystalsFall()
        {
            // A chance of 1 removes randomness, so whether a shard drops depends only on whether
            // crystals have fallen.
            using (Set(ModConfig.DebugToolsEnabled, true).And(ModConfig.VoidiumDropChance, 1f))
            {
                NewIsland();
                game.Run("give Astral Cleaver");
                game.Run("slot 1");
                // This kill happens before day 7, so no shard may drop yet.
                Assert.DoesNotContain("Voidium Shard", KillAndLoot("Cow"));
                game.Run("chat /ascendant_debug day 7");
                Assert.Contains("Voidium Shard", KillAndLoot("Goblin"));
            }
        }

        [Fact]
        public void J20_EnemyHealthDamageAndLootGrowWithDaysAndGearUpToTheCap()
        {
            // Scaling starts off so base health can be measured. From start day 6 to day 16 is 10
            // days at 0.05, which gives the x1.5 checked below.
            using (Set(ModConfig.DebugToolsEnabled, true).And(ModConfig.ScalingEnabled, false).And(ModConfig.ScalingStartDay, 6)
                .And(ModConfig.HpPerDay, 0.05f).And(ModConfig.DamagePerDay, 0.05f).And(ModConfig.LootPerDay, 0.05f)
                .And(ModConfig.HpPerGearTier, 0.2f).And(ModConfig.MaxHpScale, 1.7f))
            {
                NewIsland();
                game.Run("chat /ascendant_debug day 16");
                game.Run("chat /ascendant_debug info");
                // The cow is measured as a creature that must not scale; the assertion below
                // expects it unchanged.
                int plain = SpawnedHp("Goblin"), cow = SpawnedHp("Cow");
                float plainDamage = GameManager.instance.MobDamageMultiplier();

                ModConfig.ScalingEnabled.Value = true;
                Assert.Contains("mod scaling: health x1.5  damage x1.5  loot x1.5", game.Run("chat /ascendant_debug info"));
                // ±1 allows for rounding, since health is a whole number.
                Assert.InRange(SpawnedHp("Goblin"), plain * 1.5f - 1, plain * 1.5f + 1);
                Assert.Equal(cow, SpawnedHp("Cow"));
                // Compared to three decimal places.
                Assert.Equal(plainDamage * 1.5f, GameManager.instance.MobDamageMultiplier(), 3);

                // Gear raises the tier above the free two: health would pass 1.7, the cap.
                foreach (string piece in new[] { "Astral Helmet", "Astral Chestplate", "Astral Pants", "Astral Boots" })
                {
                    game.Run("give " + piece);
                    game.Run("equip " + piece);
                }
                game.Run("give Astral Cleaver");
                game.Run("slot 1");
                Assert.Contains("health x1.7  damage x", game.Run("chat /ascendant_debug info"));
                Assert.InRange(SpawnedHp("Goblin"), plain * 1.7f - 1, plain * 1.7f + 1);
            }
        }

        [Fact]
        public void J21_OneBeaconShrinePerMiniBossSummonsItOnce()
        {
            // A using declaration keeps this setting until the method returns.
            using var shrines = Set(ModConfig.ArchetypeShrines, true);
            NewIsland();
            // Lets five pass after hosting before the shrines are counted.
            game.Run("wait 5");
            string world = game.Run("world");
            var miniBosses = Archetypes.All.Where(d => d.IsMiniBoss).ToList();
            foreach (var def in miniBosses) Assert.Equal(1, Count(world, def.Name + " Shrine"));

            var boss = miniBosses[0];
            // The command is "use" plus the first word of the boss's name.
            string word = boss.Name.Split(' ')[0];
            Assert.Contains("summoned", game.Run("use " + word));
            game.Run("wait 2");
            Assert.Contains(boss.Name + " #", string.Join("\n", game.Run("mobs 40")));
            // Summoning removes the shrine, so a second "use" must answer with a reply starting
            // "No ".
            Assert.Equal(0, Count(game.Run("world"), boss.Name + " Shrine"));
            Assert.StartsWith("No ", game.Run("use " + word));
        }

        [Fact]
        public void J22_OnRaidDaysAMiniBossHuntsAPlayer()
        {
            // Raids start on day 3 every 2 days: day 4 has none and day 5 has one, and day 7 would
            // too if raids were still on.
            using (Set(ModConfig.DebugToolsEnabled, true).And(ModConfig.RaidStartDay, 3).And(ModConfig.RaidIntervalDays, 2).And(ModConfig.ArchetypeRaids, true))
            {
                NewIsland();
                Assert.DoesNotContain("RAID!", game.Run("chat /ascendant_debug day 4"));
                string raid = game.Run("chat /ascendant_debug day 5");
                // Captures the hunter's name from between the colour tags of the raid line.
                Match hunter = Regex.Match(raid, "RAID! <color=#\\w+>(.+?)</color> <color=red>is hunting you! \\(Day 5\\)");
                Assert.True(hunter.Success, raid);
                // Both sides are upper-cased so the screen text is compared without regard to
                // case.
                Assert.Contains("RAID: " + hunter.Groups[1].Value.ToUpperInvariant(), game.Run("screen").ToUpperInvariant());
                // It comes for the player.
                string before = game.Run("mobs 60");
                game.Run("wait 2");
                string after = game.Run("mobs 60");
                // Two waits apart, the hunter must be closer than before.
                Assert.True(Distance(after, hunter.Groups[1].Value) < Distance(before, hunter.Groups[1].Value), before + "\n" + after);

                ModConfig.ArchetypeRaids.Value = false;
                Assert.DoesNotContain("RAID!", game.Run("chat /ascendant_debug day 7"));
            }
        }

        [Fact]
        public void J23_AMiniBossMayWalkTheNight()
        {
            // A chance of 1 makes every night from start day 2 onward spawn a walker.
            using (Set(ModConfig.DebugToolsEnabled, true).And(ModConfig.NightSpawnChance, 1f).And(ModConfig.NightSpawnStartDay, 2))
            {
                NewIsland();
                game.Run("key F8");
                game.Run("click Day +1");
                // This night comes a day before the one below; only the later one may bring the
                // walker line.
                string early = game.Run("click Night");
                game.Run("click Day +1");
                string night = game.Run("click Night");
                game.Run("key F8");
                Assert.DoesNotContain("walks the night", early);
                Match walker = Regex.Match(night, "<color=#\\w+>(.+?)</color> <color=orange>walks the night...");
                Assert.True(walker.Success, night);
                // The walker named in the message must be among creatures within 250.
                Assert.Contains(walker.Groups[1].Value + " #", game.Run("mobs 250"));
            }
        }

        // ---- helpers ----

        /// <summary>Leaves any match and hosts a new one on the known island; returns what the island holds.</summary>
        string NewIsland()
        {
            // Leaving first means hosting always starts from the menu, whatever the previous test
            // left running.
            game.InMenu();
            game.Run("host 42");
            Assert.True(Session.InGame, "the match did not start");
            return game.Run("world");
        }

        /// <summary>How many stars the chat line of a day's starfall announces (0 without one).</summary>
        static int Fallen(string said)
        {
            // Matches both "1 star has fallen." and "3 stars have fallen."; with no such line the
            // result is 0.
            Match m = Regex.Match(said, @"(\d+) stars? ha(?:s|ve) fallen\. Follow the beams of light!");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        /// <summary>How far the creature of that name is, from the nearby creatures' list.</summary>
        static float Distance(string mobs, string name)
        {
            // The lazy ".*?" lets the capture take the first full number followed by " m".
            // Invariant culture reads "12.5" the same on every system.
            Match m = Regex.Match(mobs, Regex.Escape(name) + @" #\d+ .*?([\d.]+) m");
            Assert.True(m.Success, "no " + name + " in:\n" + mobs);
            return float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Lets falling crystals land (a few seconds); how many stand then.</summary>
        int LetCrystalsLand(int expected)
        {
            int standing = 0;
            // Polls at most ten times and stops once the expected number stand; the assignment
            // inside the condition keeps the last count.
            for (int i = 0; i < 10 && (standing = Count(game.Run("world"), "Astral Crystal Node")) < expected; i++) game.Run("wait 1");
            return standing;
        }

        /// <summary>The full health of a creature spawned in front of the player.</summary>
        int SpawnedHp(string creature)
        {
            // From "hp current/max", only the maximum is captured.
            Match m = Regex.Match(game.Run("spawn " + creature), @"hp \d+/(\d+)");
            Assert.True(m.Success, "no " + creature + " spawned");
            return int.Parse(m.Groups[1].Value);
        }

        /// <summary>Spawns a creature, kills it with the held weapon and picks up what it left; the inventory after.</summary>
        string KillAndLoot(string creature)
        {
            game.Run("spawn " + creature);
            // Attacks up to 30 times and stops once the creature is gone from the list.
            for (int i = 0; i < 30 && game.Run("mobs 20").Contains(creature + " #"); i++) game.Run("attack");
            Assert.DoesNotContain(creature + " #", game.Run("mobs 20"));
            // The body is empty because the call in the condition does the work: it picks up items
            // until the reply starts "No " or eight tries pass.
            for (int i = 0; i < 8 && !game.Run("use item").StartsWith("No "); i++) { }
            return game.Run("inv");
        }

        /// <summary>How many objects of these names the island summary lists.</summary>
        static int Count(string world, params string[] names)
        {
            return names.Sum(name =>
            {
                // Multiline makes "^" match each line start. Entries are indented two spaces, and
                // a missing name counts 0.
                Match m = Regex.Match(world, "^  " + Regex.Escape(name) + ": (\\d+)", RegexOptions.Multiline);
                return m.Success ? int.Parse(m.Groups[1].Value) : 0;
            });
        }

        /// <summary>
        /// Starts a Settings chain for the current game; further entries are added with And.
        /// </summary>
        Settings Set<T>(ConfigEntry<T> entry, T value) => new Settings(game).And(entry, value);
    }
}
