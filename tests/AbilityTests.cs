/*
 * Drives a running game through the shared fixture's text commands to check the legendary weapons'
 * abilities, the charm choice that the Void Heart opens, the Abyssal Horn's summon and the
 * on-screen cooldown tiles. Most tests start a new match with Fresh and act through commands such
 * as give, slot, rightclick and wait. They then read the result from static game state such as
 * Cooldowns, EnderBob and ModConfig, or from the text that "screen" and "inv" return. Every test
 * ends in a finally block that puts back any changed config and returns to the menu, because all
 * tests in the "Game" collection share the fixture and the static config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using UnityEngine;
using Xunit;

namespace MuckAscendant.Tests
{
    // J11, J12, J14 and J15: the legendaries' abilities, the Void Heart, the Abyssal Horn and the cooldown tiles.
    [Collection("Game")]
    public class AbilityTests
    {
        /// <summary>
        /// One game instance is shared by every test in the collection, so each test must leave it
        /// as it found it.
        /// </summary>
        readonly GameFixture game;

        public AbilityTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void J11_AbilitiesStrikeMobsAndStartCooldownsScaledByConfig()
        {
            // The loop below relies on the gives filling hotbar slots 1 to 4 in this array's
            // order, so weapons[slot - 1] is the weapon in that slot; the Omni-Tool then lands in
            // slot 5.
            var weapons = new (string Name, Cooldown Cooldown, float Base)[]
            {
                ("Astral Cleaver", Cooldowns.Cleaver, ModConfig.CleaverCooldown.Value),
                ("Voidstorm Scepter", Cooldowns.Scepter, ModConfig.ScepterCooldown.Value),
                ("Eclipse Blade", Cooldowns.Eclipse, ModConfig.EclipseCooldown.Value),
                ("Wyrmfang", Cooldowns.Wyrmfang, ModConfig.WyrmfangCooldown.Value),
            };
            Fresh();
            try
            {
                // Halving the multiplier is what lets the range check below tell a scaled cooldown
                // from an unscaled one.
                ModConfig.AbilityCooldownMultiplier.Value = 0.5f;
                foreach (var weapon in weapons) game.Run("give " + weapon.Name);
                game.Run("give Astral Omni-Tool");
                for (int slot = 1; slot <= weapons.Length; slot++)
                {
                    var weapon = weapons[slot - 1];
                    game.Run("slot " + slot);
                    // One cow stands 8 units straight ahead and a second stands 5 units to its
                    // right; only the Scepter's chain is expected to reach the second. The asserts
                    // treat 60 as a cow's untouched health.
                    int first = Mob("Cow", 8f), second = Mob("Cow", 8f, 5f);
                    game.Run("rightclick");
                    game.Run("wait 0.3");
                    Assert.True(Hp(first) < 60, weapon.Name + " missed the cow ahead");
                    if (weapon.Cooldown == Cooldowns.Scepter) Assert.True(Hp(second) < 60, "the lightning did not chain");
                    // Worked example: a base of 10 s halves to 5 s, so after the 0.3 s wait
                    // Remaining must lie between 4 and 4.8; the slack covers the time the click
                    // and the wait took.
                    Assert.InRange(weapon.Cooldown.Remaining, weapon.Base * 0.5f - 1f, weapon.Base * 0.5f - 0.2f);
                }

                // The Scepter's left click sends a bolt that hits a mob far out of melee reach.
                game.Run("slot 2");
                // At 14 units the goblin is out of melee reach, so any damage must come from the
                // bolt; the assert treats 120 as its full health.
                int far = Mob("Goblin", 14f);
                game.Run("key Mouse0");
                game.Run("wait 0.2");
                Assert.True(Hp(far) < 120, "no void bolt hit the goblin");

                // The Omni-Tool (an axe) harms rocks, which the game leaves to pickaxes.
                game.Run("slot 5");
                Vector3 at = PlayerMovement.Instance.transform.position;
                // The nearest living rock is chosen before the hit so its health can be compared
                // afterwards; the name match is case-insensitive. First throws if the world holds
                // no such rock.
                HitableResource rock = UnityEngine.Object.FindObjectsOfType<HitableResource>()
                    .Where(r => r.hp > 0 && (r.entityName + " " + r.gameObject.name).ToLowerInvariant().Contains("rock"))
                    .OrderBy(r => (r.transform.position - at).sqrMagnitude).First();
                game.Run("hit Rock");
                game.Run("wait 0.3");
                // A null rock counts as harmed, because a hit that destroys the object also
                // satisfies Unity's null comparison.
                Assert.True(rock == null || rock.hp < rock.maxHp, "the Omni-Tool did not harm the rock");
            }
            finally
            {
                ModConfig.AbilityCooldownMultiplier.Value = 1f;
                game.InMenu();
            }
        }

        [Fact]
        public void J11_AClickWhileCoolingDownOrWithAWindowOpenDoesNothing()
        {
            Fresh();
            try
            {
                game.Run("give Astral Cleaver");
                game.Run("rightclick");
                game.Run("wait 1");
                // The cooldown is read one second after the first use; if the second, refused
                // click had restarted it, Remaining would be back near full and not below this
                // value.
                float left = Cooldowns.Cleaver.Remaining;
                int cow = Mob("Cow", 6f);
                game.Run("rightclick");
                game.Run("wait 0.5");
                Assert.Equal(60, Hp(cow));
                Assert.True(Cooldowns.Cleaver.Remaining < left, "the refused click restarted the cooldown");

                // With every cooldown ready, the open F8 panel is the only thing left to block the
                // click; F8 toggles the panel, so it is pressed again afterwards to close it.
                Cooldowns.ResetAll();
                game.Run("key F8");
                game.Run("rightclick");
                game.Run("wait 0.5");
                Assert.True(Cooldowns.Cleaver.Ready, "an ability fired through the open panel");
                Assert.Equal(60, Hp(cow));
                game.Run("key F8");
            }
            finally
            {
                game.InMenu();
            }
        }

        [Fact]
        public void J12_VoidHeartOpensTheCharmChoiceAndTheHostDropsTheChosenCharm()
        {
            Fresh();
            try
            {
                game.Run("give Void Heart 2");
                game.Run("rightclick");
                string window = game.Run("screen");
                Assert.Contains("Choose a legendary charm", window);
                // Every choice CharmRegistry offers must appear in the window, not just the one
                // picked.
                foreach (var charm in CharmRegistry.Choices()) Assert.Contains(charm.name, window);

                game.Run("wait 0.5");
                // The second choice is picked, and the asserts expect it to be Starlight Prism.
                game.Run("key Alpha2");
                Assert.DoesNotContain("Choose a legendary charm", game.Run("screen"));
                // The charm is not put into the inventory directly; it appears on the ground, and
                // "use powerup" picks it up.
                Assert.Contains("Picking up Starlight Prism", game.Run("use powerup"));
                string inventory = game.Run("inv");
                Assert.Contains("Starlight Prism x1", inventory);
                // Only one of the two hearts is used up: one is still held, but the stack no
                // longer reads x2.
                Assert.Contains("Void Heart", inventory);
                Assert.DoesNotContain("Void Heart x2", inventory);
            }
            finally
            {
                game.InMenu();
            }
        }

        [Fact]
        public void J12_TheHostRefusesACharmRequestNamingAnotherPowerup()
        {
            game.InMatch();
            // A real powerup that is not a charm is named, so the request is well formed and can
            // only be refused for its content.
            var other = ItemManager.Instance.allPowerups.Values.First(p => !CharmRegistry.IsCharm(p));
            // The drop count and the rejection counter are taken before the request; a refusal
            // must raise the counter by exactly one and spawn nothing.
            int drops = ItemManager.Instance.list.Count, rejected = ModNet.Rejected;
            ModNet.Request(NetOp.RequestCharm, w => w.Write(other.id));
            game.Run("wait 0.2");
            Assert.Equal(rejected + 1, ModNet.Rejected);
            Assert.Equal(drops, ItemManager.Instance.list.Count);
        }

        [Fact]
        public void J14_AbyssalHornIsKeptOutsideEndlessModeAndSummonsEnderBobInIt()
        {
            Fresh();
            try
            {
                game.Run("give Abyssal Horn");
                game.Run("rightclick");
                Assert.Contains("ENDLESS MODE ONLY", game.Run("screen"));
                Assert.Contains("Abyssal Horn", game.Run("inv"));
                Assert.Equal(EnderBobState.None, EnderBob.State);

                // Once the ascend debug command has been run, the same click summons Ender Bob and
                // uses up the horn.
                Debug("ascend");
                Assert.Contains("Ender Bob is coming for the ship!", game.Run("rightclick"));
                Assert.Contains("THE ABYSS STIRS", game.Run("screen"));
                Assert.Equal(EnderBobState.Summoning, EnderBob.State);
                Assert.DoesNotContain("Abyssal Horn", game.Run("inv"));
            }
            finally
            {
                // Debug switched the debug tools on, so they are switched off here for the tests
                // that follow.
                ModConfig.DebugToolsEnabled.Value = false;
                game.InMenu();
            }
        }

        [Fact]
        public void J14_AHornTheHostCannotAnswerIsDroppedBackWithTheReason()
        {
            Fresh();
            try
            {
                game.Run("give Abyssal Horn");
                // Ascending and then setting the ship to sail create a state the host refuses to
                // summon in; the screen then gives the reason, and the horn lies on the ground for
                // "use item" to pick up.
                Debug("ascend");
                Debug("ship");
                Debug("sail");
                game.Run("rightclick");
                string screen = game.Run("screen");
                Assert.Contains("NO ANSWER", screen);
                Assert.Contains("The ship is at sea", screen);
                Assert.Null(EnderBob.Current);
                Assert.Contains("Picking up Abyssal Horn", game.Run("use item"));
                Assert.Contains("Abyssal Horn", game.Run("inv"));
            }
            finally
            {
                ModConfig.DebugToolsEnabled.Value = false;
                game.InMenu();
            }
        }

        [Fact]
        public void J15_CooldownTilesShowTheHeldAbilityAegisAndPhoenixWithTheSecondsLeft()
        {
            Fresh();
            try
            {
                // No Energy Wave tile may show before the Cleaver is held.
                Assert.DoesNotContain("Energy Wave", game.Run("screen"));
                game.Run("give Astral Cleaver");
                // Equipping every Astral armor piece is expected to bring the Astral Aegis tile,
                // and the Phoenix Ember powerup brings its own.
                foreach (var piece in AstralContent.Armor)
                {
                    game.Run("give " + piece.Name);
                    game.Run("equip " + piece.Name);
                }
                game.Run("powerup Phoenix Ember");
                game.Run("rightclick");
                game.Run("wait 1");
                var screen = Shown();
                // A tile takes three screen lines: the seconds left, then the ability name, then
                // the key. With 3.2 s left, "4" sits above "Energy Wave" and "RMB" below it.
                // Requiring tile > 0 guarantees that the line above exists.
                int tile = screen.IndexOf("Energy Wave");
                Assert.True(tile > 0, string.Join("\n", screen));
                Assert.Equal(Mathf.CeilToInt(Cooldowns.Cleaver.Remaining).ToString(), screen[tile - 1]);
                Assert.Equal("RMB", screen[tile + 1]);
                Assert.Contains("Astral Aegis", screen);
                Assert.Contains("Phoenix Ember", screen);
            }
            finally
            {
                game.InMenu();
            }
        }

        /// <summary>A new match, so the hotbar starts empty and nothing of earlier tests is around.</summary>
        void Fresh()
        {
            // Going to the menu first forces a new match even when one is already running.
            game.InMenu();
            game.InMatch();
        }

        /// <summary>
        /// Splits the screen text into single lines, so a tile's neighbouring lines can be looked
        /// up by index.
        /// </summary>
        List<string> Shown() => game.Run("screen").Split(Environment.NewLine).ToList();

        void Debug(string command)
        {
            // The chat debug command is only sent after the tools are switched on; callers switch
            // them off in their finally blocks.
            ModConfig.DebugToolsEnabled.Value = true;
            game.Run("chat /ascendant_debug " + command);
        }

        /// <summary>Spawns a creature ahead of the player (and to the right) and turns the player to face the spot ahead.</summary>
        static int Mob(string type, float ahead, float right = 0f)
        {
            Vector3 me = PlayerMovement.Instance.transform.position;
            // The player is turned toward the point straight ahead even when the mob is offset to
            // the right, so an offset mob stands to the side of the aim.
            int id = WorldStandIn.SpawnMob(type, me + Vector3.forward * ahead + Vector3.right * right);
            GameStandIn.Face(me + Vector3.forward * ahead);
            return id;
        }

        /// <summary>
        /// Gives 0 for a mob that is gone from the manager or destroyed, so a killed mob passes the
        /// "&lt; 60" checks as hit.
        /// </summary>
        static int Hp(int id) => MobManager.Instance.mobs.TryGetValue(id, out Mob mob) && mob != null ? mob.hitable.hp : 0;
    }
}
