/*
 * Checks world saving and loading end to end through GameFixture commands, the Shell screen and
 * the log, and checks the Json reader and writer and SaveKeys directly. The tests share one
 * fixture in the "Game" collection and run one after another. Each therefore starts by clearing
 * SaveStore.Folder or leaving the match, and config changes go through Set, whose returned
 * IDisposable writes the old value back. SaveFromPause takes the slot id from the log line "World
 * saved to <slot> (day". LoadFirst goes through Continue, Load and a start button, then polls the
 * screen for a banner. SaveStore.Read returns the parsed document, or null with a problem text, so
 * the tests can look at exactly what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.Host;
using MuckAscendant.Items;
using MuckAscendant.Systems.Save;
using Xunit;
using Vector3 = UnityEngine.Vector3;

namespace MuckAscendant.Tests
{
    // J31-J35, J37, J38 and issue 4: world saves from the pause menu, auto-saves, the Continue screen, resuming,
    // clients in a resumed world, the personal progress file, the round-trip check; the Json reader/writer and SaveKeys.
    [Collection("Game")]
    public class SaveTests
    {
        readonly GameFixture game;

        public SaveTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void J31_SaveGameInThePauseMenuWritesTheWorldFileAndARefusalShowsAsABanner()
        {
            FreshMatch();
            // The world file is expected under PersistentData/MuckAscendant/Saves, named after the
            // slot id the log reports.
            string slot = SaveFromPause("Save Game");
            Assert.True(File.Exists(Path.Combine(game.Root, "PersistentData", "MuckAscendant", "Saves", slot + ".json")));
            JsonObject doc = SaveStore.Read(slot, out string problem);
            // If the read fails, its problem text becomes the failure message.
            Assert.True(doc != null, problem);
            // The first player record is the host, named "Player".
            Assert.Equal("Player", ((JsonObject)doc.Arr("players").Items[0]).Str("name", null));
            Assert.Contains("WORLD SAVED", Shell.Screen());
            game.Run("click Resume");

            // A new match while every slot is used: the click after the menu opened is refused with a banner.
            game.InMenu();
            game.Run("host 42");
            game.Run("pause");
            // The limit drops to 1 only after the menu opened, and one save already exists, so the
            // click must be refused. The old limit comes back when the block ends.
            using (Set(() => ModConfig.MaxSaveSlots.Value, v => ModConfig.MaxSaveSlots.Value = v, 1))
            {
                game.Run("click Save Game");
                var screen = Shell.Screen();
                Assert.Contains("CANNOT SAVE", screen);
                Assert.Contains("All 1 save slots are used; delete one under Continue", screen);
                // The refused click must not have added a file.
                Assert.Single(SaveStore.List());
            }
            game.InMenu();
        }

        [Fact]
        public void J32_EachNewDayIsAutoSavedOnlyOnceTheMatchHasASlot()
        {
            FreshMatch();
            using (Tools())
            {
                int mark = game.LogMark;
                // No slot has been saved yet, so a new day must not write anything.
                game.Run("chat /ascendant_debug day 1");
                game.Run("wait 4");
                Assert.DoesNotContain(game.LogSince(mark), l => l.Contains("World saved"));

                // Once the match has a slot, a new day is saved to that slot, and its meta records
                // the new day.
                string slot = SaveFromPause("Save Game");
                game.Run("click Resume");
                mark = game.LogMark;
                game.Run("chat /ascendant_debug day 2");
                game.Run("wait 4");
                Assert.Contains(game.LogSince(mark), l => l.Contains("World saved to " + slot + " (day 2, world code " + WorldCode.Active + ", auto-save)."));
                Assert.Equal(2, SaveStore.Read(slot, out _).Obj("meta").Int("day", 0));
            }
            game.InMenu();
        }

        [Fact]
        public void J33_ContinueOffersUseBackupForADamagedSaveLoadAndDelete()
        {
            FreshMatch();
            string slot = SaveFromPause("Save Game");
            // Saving a second time to the same slot leaves a .bak of the previous file, which the
            // next asserts rely on.
            game.Run("click Save Game");
            game.Run("click Resume");
            game.InMenu();
            string main = Path.Combine(SaveStore.Folder, slot + ".json");
            Assert.True(File.Exists(main + ".bak"));
            // Cutting the main file to an unfinished document damages it while the backup stays
            // intact.
            File.WriteAllText(main, "{ \"format\": ");

            game.Run("click Continue");
            var screen = Shell.Screen();
            Assert.Contains("The save file is damaged; its backup is intact.", screen);
            // A damaged save offers Use Backup instead of Load.
            Assert.DoesNotContain("[Load]", screen);
            game.Run("click Use Backup");
            screen = Shell.Screen();
            Assert.Contains("The backup was restored.", screen);
            Assert.Contains("Player's Island   -   Day 0", screen);

            // Load opens the lobby named after the save; leaving it drops the choice, so the next match is new.
            int mark = game.LogMark;
            game.Run("click Load");
            // The lobby named after the save needs a moment to open.
            game.Run("wait 1.2");
            Assert.Contains("Loaded Save: Player's Island", Shell.Screen());
            // Leaving the lobby drops the pending load. The log must say it was cancelled and must
            // never say the save was resumed.
            game.Run("click Leave Lobby");
            game.Run("host 42");
            Assert.Contains(game.LogSince(mark), l => l.Contains("Loading a save was cancelled."));
            Assert.DoesNotContain(game.LogSince(mark), l => l.Contains("Resuming save"));
            game.InMenu();

            game.Run("click Continue");
            // The first Delete asks for confirmation, and the second removes both the save and its
            // backup.
            game.Run("click Delete");
            Assert.Contains("Delete this save and its backup for good?", Shell.Screen());
            game.Run("click Delete");
            Assert.Contains("No saved worlds yet. Host a match and use Save Game in the pause menu.", Shell.Screen());
            Assert.False(File.Exists(main) || File.Exists(main + ".bak"));
            game.Run("click Close");
        }

        [Fact]
        public void J34_ALoadedSaveComesBackWithItsIslandClockBuildsChestsMobsAndInventory()
        {
            // Seed 7 gives a different island from the default 42.
            FreshMatch(7);
            using (Tools())
            {
                game.Run("chat /ascendant_debug day 3");
                game.Run("give Chest");
                game.Run("build Chest");
                game.Run("give Wood 7");
                game.Run("put chest Wood 7");
                game.Run("give Furnace");
                game.Run("build Furnace");
                game.Run("give Obamium Ore 2");
                game.Run("give Coal 2");
                game.Run("put furnace Obamium Ore 2");
                game.Run("put furnace Coal 2");
                game.Run("give Mithril Axe");
                // The oak count from "world" is compared after each hit, and hitting stops as soon
                // as it changes, after at most 30 hits. This fells exactly one tree, and the
                // save's "removed" list must record it.
                string oaks = Oaks();
                for (int i = 0; i < 30 && Oaks() == oaks; i++) game.Run("hit Oak Tree");
                game.Run("spawn Cow");
                game.Run("powerup Dumbbell");
                game.Run("wait 2");
            }
            // The island hash and the inventory are taken before saving. Lines starting with
            // "Held" are left out of the inventory.
            uint island = WorldStandIn.IslandHash();
            string inventory = string.Join("\n", game.Run("inv").Split('\n').Where(l => !l.StartsWith("Held")));

            string slot = SaveFromPause("Save & Quit to Menu");
            // Save & Quit must also end the match.
            Assert.Null(GameManager.instance);
            JsonObject world = SaveStore.Read(slot, out _).Obj("world");
            Assert.Single(world.Arr("removed").Items);
            // The smelting progress is read from the one chest entry that has "progress". It is
            // used as a floor, because the furnace keeps smelting after it is restored.
            float smelted = ((JsonObject)world.Arr("chests").Items.Single(c => ((JsonObject)c).Has("progress"))).Float("progress", 0f);

            LoadFirst("Start Game");
            Assert.Equal(3, Session.Day);
            Assert.Equal(island, WorldStandIn.IslandHash());
            Assert.Contains("Chest: [0] Wood x7", game.Run("container chest"));
            Assert.Contains("Cow #", game.Run("mobs"));
            Assert.Contains(inventory.Trim(), game.Run("inv"));
            // The furnace resumes its saved smelting progress (it keeps smelting while the restore finishes).
            Assert.True(FurnaceTime() >= smelted, "the furnace lost its progress: " + FurnaceTime() + " < " + smelted);
            game.InMenu();
        }

        [Fact]
        public void J34_AnIslandThatGeneratesDifferentlyIsRefusedAndItsSlotLocked()
        {
            FreshMatch();
            string slot = SaveFromPause("Save & Quit to Menu");
            string file = Path.Combine(SaveStore.Folder, slot + ".json");
            JsonObject doc = SaveStore.Read(slot, out _);
            // Adding 1 to the saved generation hash makes the save disagree with the island the
            // seed generates.
            doc.Obj("worldGen").Set("hash", doc.Obj("worldGen").Int("hash", 0) + 1);
            File.WriteAllText(file, Json.Write(doc, true));

            int mark = game.LogMark;
            LoadFirst("Start Game", "SAVE NOT RESTORED");
            Assert.Contains(game.LogSince(mark), l => l.Contains("The saved world does not match the generated one"));
            using (Tools())
            {
                Assert.Contains("Cannot save: This save does not match the generated world.", game.Run("chat /ascendant_debug save"));
            }
            // The refused save must keep its file byte for byte, because the match is barred from
            // saving over it.
            Assert.Equal(Json.Write(doc, true), File.ReadAllText(file));
            game.InMenu();
        }

        [Fact]
        public void J35_AJoinerHandsOverItsStateAndGetsItsSavedPlayerBackInTheResumedWorld()
        {
            FreshMatch();
            string slot;
            // The joiner runs from its own folder and connects to the host's port under the name
            // "Joiner".
            using (var first = new Joiner(Path.Combine(game.Root, "save-joiner-1"), game.Port, "Joiner"))
            {
                Assert.True(first.WaitFor(0, "Joining 127.0.0.1", 90f) != null, string.Join("\n", first.Since(0)));
                // A seat with a player and a non-zero peer protocol means the joiner's Hello has
                // arrived.
                Assert.True(GameFixture.RealTime(() => Seat() > 0 && ModNet.PeerProtocol(Seat()) > 0, 30f), "no Hello from the joiner");
                first.Run("give Wood 9", "Got Wood x9");
                // A joiner's pause menu shows that only the host can save and has no Save & Quit.
                first.Run("pause", null);
                var paused = first.Run("screen", "Only Host Can Save");
                Assert.DoesNotContain(paused, l => l.Contains("Save & Quit"));
                first.Run("click Resume", "Clicked");
                // The host's save asks the joiner for its state; leaving hands it over once more.
                slot = SaveFromPause("Save Game");
                // The saved record must already hold the wood given to the joiner before the save.
                string saved = JoinerRecord(slot);
                Assert.Contains("\"muck:wood\"", saved);
                game.Run("click Resume");
                // The rock is given after the save, so it can only reach the file through the
                // snapshot handed over when the joiner leaves.
                first.Run("give Rock 4", "Got Rock x4");
                first.Run("leave", null);
                Assert.True(GameFixture.RealTime(() => !Shell.Networked, 15f), "the joiner did not leave");
                // Save & Quit must reuse the slot this match already has.
                Assert.Equal(slot, SaveFromPause("Save & Quit to Menu"));
                // The snapshot handed over on leaving keeps the stats, owed choices and last-seen time of the save before.
                string left = JoinerRecord(slot);
                Assert.Contains("\"muck:rock\"", left);
                foreach (string key in new[] { "stats", "owed", "lastSeenUtc" })
                    Assert.Equal(Field(saved, key), Field(left, key));
            }

            // The same player on a machine without its own progress file joins the lobby of the loaded save.
            game.Run("click Continue");
            game.Run("click Load");
            using (var second = new Joiner(Path.Combine(game.Root, "save-joiner-2"), game.Port, "Joiner"))
            {
                // The host waits for a connected client that is not the local one before starting.
                Assert.True(GameFixture.RealTime(() => Server.clients.Values.Any(c => !c.local && c.Connected), 90f), "the joiner did not reach the lobby");
                game.Run("click Start Game");
                Assert.True(GameFixture.RealTime(() => Seat() > 0 && ModNet.PeerProtocol(Seat()) > 0, 30f), "no Hello from the joiner");

                // The host waits here, mid-restore: the joiner is told to wait.
                int mark = second.Mark;
                second.Run("screen", null);
                // The joiner's log is polled for up to 5 seconds, 50 times 100 ms, for the waiting
                // overlay.
                for (int i = 0; i < 50 && !second.Since(mark).Any(l => l.StartsWith("Restoring saved world")); i++) System.Threading.Thread.Sleep(100);
                Assert.Contains(second.Since(mark), l => l.StartsWith("Restoring saved world"));

                mark = second.Mark;
                // Up to 10 screen dumps, each followed by a wait of up to 1.5 s, give the restore
                // time to finish on the joiner.
                for (int i = 0; i < 10 && second.WaitFor(mark, "WORLD RESTORED", 1.5f) == null; i++) second.Run("screen", null);
                Assert.NotNull(second.WaitFor(mark, "WORLD RESTORED", 1f));
                // Both the wood and the rock must come back, from a machine with no progress file
                // of its own.
                var inv = second.Run("inv", "Rock x4");
                Assert.Contains(inv, l => l.Contains("Wood x9"));
            }
            game.InMenu();
        }

        [Fact]
        public void J34_StacksOfContentThisBuildLacksAreQuarantinedAndKeptInTheNextSave()
        {
            FreshMatch();
            game.Run("give Chest");
            game.Run("build Chest");
            game.Run("give Wood 7");
            game.Run("put chest Wood 7");
            string slot = SaveFromPause("Save & Quit to Menu");
            JsonObject doc = SaveStore.Read(slot, out _);
            JsonObject chest = (JsonObject)doc.Obj("world").Arr("chests").Items.Single(c => ((JsonObject)c).Bool("build", false));
            // A cell for an item key this build does not know is added to the saved build chest.
            chest.Arr("cells").Add(new JsonObject().Set("key", "ascendant:lost_blade").Set("id", 1).Set("amount", 1).Set("c", 1));
            File.WriteAllText(Path.Combine(SaveStore.Folder, slot + ".json"), Json.Write(doc, true));

            int mark = game.LogMark;
            LoadFirst("Start Game");
            // The unknown entry is counted in the log, and the chest shows only the known wood.
            Assert.Contains(game.LogSince(mark), l => l.Contains("Restore: 1 saved entries refer to content this version does not know; they are kept in the file."));
            Assert.Equal("Chest: [0] Wood x7", game.Run("container chest").Trim());
            // Saving again keeps the same slot, and the unknown entry must be carried forward in
            // the "quarantine" list.
            Assert.Equal(slot, SaveFromPause("Save Game"));
            game.InMenu();
            JsonArray kept = SaveStore.Read(slot, out _).Obj("world").Arr("quarantine");
            Assert.Equal("ascendant:lost_blade", ((JsonObject)kept.Items.Single()).Str("key", null));
        }

        [Fact]
        public void J33_J34_ASaveFromANewerBuildIsListedWithoutLoadAndSlotIdsCannotNameOtherFiles()
        {
            game.InMenu();
            // Clearing the folder leaves the future save as the only slot listed.
            if (Directory.Exists(SaveStore.Folder)) Directory.Delete(SaveStore.Folder, true);
            Directory.CreateDirectory(SaveStore.Folder);
            // Schema 2 marks a save from a newer build. The second file lies outside the Saves
            // folder.
            File.WriteAllText(Path.Combine(SaveStore.Folder, "future.json"), "{\"format\": \"MuckAscendant.Save\", \"schema\": 2, \"meta\": {\"name\": \"Future Island\", \"day\": 9}}");
            File.WriteAllText(Path.Combine(game.Root, "PersistentData", "MuckAscendant", "outside.json"), "{\"format\": \"MuckAscendant.Save\", \"schema\": 1}");

            Assert.Null(SaveStore.Read("future", out string problem));
            Assert.Equal("This save was made with a newer Muck Ascendant", problem);
            // A slot id that climbs out of the folder is refused by both Read and Delete.
            Assert.Null(SaveStore.Read("../outside", out problem));
            Assert.Equal("Invalid save slot", problem);
            Assert.False(SaveStore.Delete("../outside"));

            game.Run("click Continue");
            var screen = Shell.Screen();
            game.Run("click Close");
            Assert.Contains("Future Island   -   Day 9", screen);
            Assert.Contains("Made with a newer Muck Ascendant. Update the mod to load it.", screen);
            // The newer save is listed with its name and day, but without a Load button.
            Assert.DoesNotContain("[Load]", screen);
        }

        [Fact]
        public void J37_TheProgressFileIsWrittenOnSaveAndLeaveAndRestoredUnderItsCode()
        {
            FreshMatch();
            string code = WorldCode.Active;
            // Progress is kept per world code, as ClientSaves/<code>.json under the BepInEx config
            // folder.
            string file = Path.Combine(game.Root, "BepInEx", "config", "MuckAscendant", "ClientSaves", code + ".json");
            // The 3.5 s wait comes before the first save from the panel.
            game.Run("wait 3.5");
            game.Run("give Wood 5");
            game.Run("key F8");
            game.Run("click Save Now");
            Assert.Contains(Shell.Screen(), t => t.StartsWith("Progress for " + code + " saved at "));
            game.Run("key F8");
            Assert.Contains("\"key\": \"muck:wood\"", File.ReadAllText(file));

            game.Run("give Rock 3");
            int mark = game.LogMark;
            // Leaving the match writes the file again, now with the rock.
            game.InMenu();
            Assert.Contains(game.LogSince(mark), l => l.Contains("Local progress for world code " + code + " saved (leaving the match)."));
            Assert.Contains("\"key\": \"muck:rock\"", File.ReadAllText(file));

            // A new match that takes the code (as a player confirming a preserved world) gets the progress back.
            game.Run("host 42");
            game.Run("key F8");
            // The code is typed into the panel and applied in a new match, which restores the
            // progress saved under it.
            game.Run("type " + code);
            game.Run("click Apply Code");
            game.Run("key F8");
            game.Run("wait 3.5");
            string inv = game.Run("inv");
            Assert.Contains("Wood x5", inv);
            Assert.Contains("Rock x3", inv);
            // The two item stacks are the wood and the rock.
            Assert.Contains(game.LogSince(mark), l => l.Contains("Local progress for world code " + code + " restored (2 item stacks, 0 powerups)."));
            game.InMenu();
        }

        [Fact]
        public void J38_TheTestToolsSaveRoundTripReportsAMatch()
        {
            game.InMatch();
            using (Tools())
            {
                game.Run("key F8");
                // The click's output holds the round-trip result.
                string result = game.Run("click Save round-trip");
                game.Run("key F8");
                Assert.Contains("Round-trip OK: ", result);
            }
        }

        // ---- rules the jobs rest on ----

        [Theory]
        [InlineData(null, "no document")]
        [InlineData("[1]", "the document is not an object")]
        [InlineData("{} {}", "unexpected text after the document")]
        [InlineData("{\"a\":1", "unexpected end of the document")]
        [InlineData("{1:2}", "a key was expected")]
        [InlineData("{\"a\" 1}", "':' was expected")]
        [InlineData("{\"a\":[1 2]}", "',' or ']' was expected")]
        [InlineData("{\"a\":nul}", "unknown word")]
        [InlineData("{\"a\":\"x\u0001\"}", "control character in a string")]
        [InlineData("{\"a\":\"\\x\"}", "bad escape")]
        [InlineData("{\"a\":\"\\u12g4\"}", "bad \\u escape")]
        [InlineData("{\"a\":1.}", "a digit was expected after '.'")]
        [InlineData("{\"a\":1e999}", "number out of range")]
        [InlineData("{\"a\":+1}", "unexpected character '+'")]
        public void Issue4_TheReaderRefusesMalformedDocuments(string text, string reason)
        {
            // Each case pairs an input with a fragment of the error message; the null input is
            // refused as well.
            Assert.Contains(reason, Assert.Throws<JsonException>(() => Json.ParseObject(text)).Message);
        }

        [Fact]
        public void Issue4_TheReaderRefusesOverDeepNestingAndTheWriterIsAsciiExactAndDeterministic()
        {
            // The object counts as one level, so 64 arrays inside it make 65 and are refused,
            // while 63 make 64 and parse.
            Assert.Contains("nested deeper than 64", Assert.Throws<JsonException>(() => Json.ParseObject("{\"a\":" + new string('[', 64) + new string(']', 64) + "}")).Message);
            Json.ParseObject("{\"a\":" + new string('[', 63) + new string(']', 63) + "}");

            var doc = new JsonObject().Set("z", "Snowy \u00e9\u2603 \"q\"\n").Set("a", 0.1).Set("big", 123456789.123456789).Set("int", 42.0)
                .Set("tiny", 1e-7).Set("nan", double.NaN).Set("list", new JsonArray().Add(new JsonValue(true)).Add(JsonValue.Null));
            string text = Json.Write(doc, false);
            Assert.Equal("{\"z\":\"Snowy \\u00e9\\u2603 \\\"q\\\"\\n\",\"a\":0.1,\"big\":123456789.12345679,\"int\":42,\"tiny\":1E-07,\"nan\":null,\"list\":[true,null]}", text);
            JsonObject back = Json.ParseObject(text);
            Assert.Equal("Snowy \u00e9\u2603 \"q\"\n", back.Str("z", null));
            Assert.Equal(123456789.123456789, back.Num("big", 0));
            // The pretty form must be unchanged after a parse and rewrite.
            Assert.Equal(Json.Write(doc, true), Json.Write(Json.ParseObject(Json.Write(doc, true)), true));
        }

        [Fact]
        public void Issue4_SaveKeysNameContentStablyAndTheKeyDecidesOverTheId()
        {
            game.InMatch();
            InventoryItem wood = GameStandIn.FindItem("Wood"), iron = GameStandIn.FindItem("Iron bar");
            InventoryItem custom = ItemRegistry.Keyed().First().Value;
            // The keys are "muck:" for the game's content and "ascendant:" for the mod's content.
            // An id with no item behind it has no key.
            Assert.Equal("muck:wood", SaveKeys.ItemKey(wood.id));
            Assert.StartsWith("ascendant:", SaveKeys.ItemKey(custom.id));
            Assert.Null(SaveKeys.ItemKey(987654));
            // The key decides over the id: "muck:wood" with the iron bar's id resolves to wood. An
            // unknown key gives null even with a valid id. Only a null key falls back to the id.
            Assert.Same(wood, SaveKeys.ResolveItem("muck:wood", iron.id));
            Assert.Same(custom, SaveKeys.ResolveItem(SaveKeys.ItemKey(custom.id), -1));
            Assert.Same(iron, SaveKeys.ResolveItem(null, iron.id));
            Assert.Null(SaveKeys.ResolveItem("ascendant:lost_blade", wood.id));
            Assert.Null(SaveKeys.ResolveItem(null, -1));

            // A written and re-read stack is a new object with the same name, id and amount. A
            // stack of zero is neither written nor read.
            InventoryItem stack = SaveKeys.ReadStack(SaveKeys.WriteStack(Stack(wood, 3)));
            Assert.NotSame(wood, stack);
            Assert.Equal(("Wood", wood.id, 3), (stack.name, stack.id, stack.amount));
            Assert.Null(SaveKeys.WriteStack(Stack(wood, 0)));
            Assert.Null(SaveKeys.ReadStack(new JsonObject().Set("key", "muck:wood").Set("amount", 0)));

            int charm = ItemManager.Instance.allPowerups.First(p => CharmRegistry.IsCharm(p.Value)).Key;
            int dumbbell = ItemManager.Instance.allPowerups.First(p => p.Value.name == "Dumbbell").Key;
            Assert.StartsWith("ascendant:", SaveKeys.PowerupKey(charm));
            Assert.Equal("muck:dumbbell", SaveKeys.PowerupKey(dumbbell));
            // Powerups follow the same rule: the key wins, an unknown key gives -1, and a null key
            // falls back to the id.
            Assert.Equal(charm, SaveKeys.ResolvePowerup(SaveKeys.PowerupKey(charm), dumbbell));
            Assert.Equal(-1, SaveKeys.ResolvePowerup("muck:lost_charm", dumbbell));
            Assert.Equal(dumbbell, SaveKeys.ResolvePowerup(null, dumbbell));

            // Mobs are keyed by their index in allMobs: an unknown key gives -1, and index -1 has
            // no key.
            int cow = Array.FindIndex(MobSpawner.Instance.allMobs, m => m != null && m.name == "Cow");
            Assert.Equal("muck:cow", SaveKeys.MobKey(cow));
            Assert.Equal(cow, SaveKeys.ResolveMob("muck:cow", 0));
            Assert.Equal(-1, SaveKeys.ResolveMob("muck:lost_beast", cow));
            Assert.Null(SaveKeys.MobKey(-1));

            // Vectors are written to 4 decimals (1.23456 becomes 1.2346). Two components, a value
            // too large for a float, or a null are refused.
            Assert.True(SaveKeys.ReadVector(SaveKeys.Vector(new Vector3(1.23456f, -2f, 3f)), out Vector3 v) && v == new Vector3(1.2346f, -2f, 3f));
            Assert.False(SaveKeys.ReadVector(new JsonArray().Add(1).Add(2), out _));
            Assert.False(SaveKeys.ReadVector(new JsonArray().Add(1).Add(1e300).Add(3), out _));
            Assert.False(SaveKeys.ReadVector(new JsonArray().Add(1).Add(JsonValue.Null).Add(3), out _));
        }

        // ---- helpers ----

        /// <summary>A new hosted match with no save on disk.</summary>
        void FreshMatch(int seed = 42)
        {
            game.InMenu();
            // Deleting the whole Saves folder makes the match's first save take a fresh slot.
            if (Directory.Exists(SaveStore.Folder)) Directory.Delete(SaveStore.Folder, true);
            game.Run("host " + seed);
            Assert.True(Session.InGame);
        }

        /// <summary>Opens the pause menu and clicks a save button; the slot the log names.</summary>
        string SaveFromPause(string button)
        {
            int mark = game.LogMark;
            game.Run("pause");
            Assert.Contains("Clicked", game.Run("click " + button));
            // The first log line since the mark that names a slot gives the slot id. If there is
            // none, the test fails and prints the whole log since the mark.
            Match saved = game.LogSince(mark).Select(l => Regex.Match(l, @"World saved to (\S+) \(day")).FirstOrDefault(m => m.Success);
            Assert.True(saved != null, "no save:\n" + string.Join("\n", game.LogSince(mark)));
            return saved.Groups[1].Value;
        }

        /// <summary>Continue, Load on the newest save, Start Game in its lobby; waits for the restore's banner.</summary>
        void LoadFirst(string start, string banner = "WORLD RESTORED")
        {
            game.InMenu();
            game.Run("click Continue");
            Assert.Contains("Clicked", game.Run("click Load"));
            game.Run("click " + start);
            // The banner is awaited for up to 40 waits of half a second each.
            for (int i = 0; i < 40 && !Shell.Screen().Contains(banner); i++) game.Run("wait 0.5");
            Assert.Contains(banner, Shell.Screen());
        }

        /// <summary>
        /// The first client other than key 0 that has a player; it is 0 when there is none.
        /// </summary>
        static int Seat() => Server.clients.FirstOrDefault(c => c.Key != 0 && c.Value.player != null).Key;

        /// <summary>The joiner's record in a save, as written.</summary>
        static string JoinerRecord(string slot)
        {
            var players = SaveStore.Read(slot, out _).Arr("players").Items.Cast<JsonObject>();
            // Single fails the test if the save holds no record, or more than one, named "Joiner".
            return Json.Write(players.Single(p => p.Str("name", null) == "Joiner"), false);
        }

        /// <summary>
        /// A missing key is written as null, so records with and without it still compare.
        /// </summary>
        static string Field(string record, string key) => Json.Write(Json.ParseObject(record).Get(key) ?? JsonValue.Null, false);

        /// <summary>
        /// Gives the "Oak Tree: N" text from the world summary, or an empty string.
        /// </summary>
        string Oaks() => Regex.Match(game.Run("world"), @"Oak Tree: \d+").Value;

        static float FurnaceTime()
        {
            var furnace = UnityEngine.Object.FindObjectOfType<FurnaceSync>();
            // The furnace's progress is a non-public field, so it is read through Harmony's
            // Traverse.
            return Traverse.Create(furnace).Field<float>("currentProcessTime").Value;
        }

        static InventoryItem Stack(InventoryItem template, int amount)
        {
            // The stack is an instantiated copy, so changing its amount leaves the game's own item
            // untouched.
            InventoryItem item = UnityEngine.Object.Instantiate(template);
            item.amount = amount;
            return item;
        }

        static IDisposable Tools() => Set(() => ModConfig.DebugToolsEnabled.Value, v => ModConfig.DebugToolsEnabled.Value = v, true);

        /// <summary>
        /// The current value is read before the new one is set, and the returned object writes it
        /// back on Dispose, so a using block undoes the change even when an assert fails.
        /// </summary>
        static IDisposable Set<T>(Func<T> get, Action<T> set, T value)
        {
            T old = get();
            set(value);
            return new Undo(() => set(old));
        }

        sealed class Undo : IDisposable
        {
            readonly Action action;

            public Undo(Action action)
            {
                this.action = action;
            }

            public void Dispose() => action();
        }
    }
}
