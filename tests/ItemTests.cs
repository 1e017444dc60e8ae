/*
 * Drives the game through the fixture's text commands and checks the custom items, their recipes
 * and smelting, the Phasium and Astral set bonuses, the three charms, the generated icons and the
 * armour slot backgrounds. A test either reuses the shared match through game.InMatch or starts
 * its own with Fresh, which raises the fresh flag so that Dispose goes back to the menu
 * afterwards. Wear, Slot, Spawn and Screen wrap common command sequences and lookups. Same
 * compares colours within 0.01 per channel and needs the first colour fully opaque. Tests that
 * change a ModConfig value put it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MuckAscendant.Core;
using MuckAscendant.Host;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MuckAscendant.Tests
{
    // J6-J10 and J39: item registration, crafting and smelting, the Phasium and Astral sets, the charms and the armour
    // slot fix; issues 7 and 8: the post-game items and charms in play, and the icons of every custom item.
    [Collection("Game")]
    public class ItemTests : IDisposable
    {
        readonly GameFixture game;
        /// <summary>
        /// Set only by Fresh and read by Dispose; xUnit builds a new instance for every test, so it
        /// starts false each time.
        /// </summary>
        bool fresh;

        public ItemTests(GameFixture game)
        {
            this.game = game;
        }

        /// <summary>A match of a test's own is left, so its powerups, armour and deaths stay out of other tests.</summary>
        public void Dispose()
        {
            if (fresh)
            {
                // Tests that only called InMatch leave the shared match running for the next test.
                game.InMenu();
            }
        }

        [Fact]
        public void J6_EveryCustomItemIsRegisteredWithAnIdAndKeyAndTheCharmsWithPowerupIds()
        {
            game.InMatch();
            var items = ItemManager.Instance.allItems;
            // An item not counted by ItemRegistry.IsCustom is counted as vanilla, so the two
            // counts add up to the whole dictionary.
            int custom = items.Values.Count(ItemRegistry.IsCustom);
            // Mark 0 searches the whole log, so the summary line may come from any earlier start
            // of the match.
            Assert.Contains("Items: " + (items.Count - custom) + " vanilla + " + custom + " custom.", string.Join("\n", game.LogSince(0)));

            var expected = LegendaryTools.All.Select(t => t.Item).Concat(BossGems.All.Select(g => g.Item))
                .Concat(new[] { PhasiumSet.Bar }).Concat(PhasiumSet.Pieces.Select(p => p.Item)).Concat(AstralContent.Armor.Select(p => p.Item))
                .Concat(new[] { AstralContent.AstralCrystal, AstralContent.VoidiumShard, AstralContent.AstralAlloy, AstralContent.Cleaver,
                    AstralContent.VoidHeart, AstralContent.VoidSigil, EnderContent.EnderScale, EnderContent.AbyssalHorn, EnderContent.Wyrmfang })
                .ToList();
            foreach (InventoryItem item in expected)
            {
                // Assert.Same on the entry under each item's id shows that no custom id collides
                // with another item.
                Assert.Same(item, items[item.id]);
                Assert.Equal("ascendant:" + ItemRegistry.Slug(item.name), ItemRegistry.KeyOf(item));
            }
            // Keyed returning exactly the custom count means every custom item has a key, and
            // nothing else has one.
            Assert.Equal(custom, ItemRegistry.Keyed().Count());
            // A worked case of the key rule above: "Abyssal Horn" gives the slug abyssal_horn.
            Assert.Equal("ascendant:abyssal_horn", ItemRegistry.KeyOf(EnderContent.AbyssalHorn));

            var charms = CharmRegistry.Choices();
            // Choices keeps this order; the Void Heart test depends on it when it picks the second
            // button.
            Assert.Equal(new[] { "Phoenix Ember", "Starlight Prism", "Void Siphon" }, charms.Select(c => c.name));
            foreach (Powerup charm in charms)
            {
                Assert.Same(charm, ItemManager.Instance.allPowerups[charm.id]);
            }
            Assert.Equal(3, charms.Select(c => c.id).Distinct().Count());
            // Powerup 0 is not a charm, so IsCharm tells charms apart from other powerups rather
            // than accepting every powerup.
            Assert.False(CharmRegistry.IsCharm(ItemManager.Instance.allPowerups[0]));
        }

        [Fact]
        public void J7_PluginRecipesShowUnlockedInTheAnvilTabsAndCraftThere()
        {
            Fresh();
            string anvil = game.Run("recipes Anvil");
            foreach (string name in new[] { "Phasium Bar", "Astral Alloy", "Astral Helmet", "Soulrender Katana", "Astral Cleaver", "Abyssal Horn" })
            {
                Assert.Contains(name, anvil);
            }
            // Only the plugin's recipes are known without their materials.
            Assert.DoesNotContain("Obamium Helmet", anvil);
            Assert.DoesNotContain("Wyrmfang", anvil);

            // One Obamium bar and one Chunkium bar are enough for one Phasium Bar; the second
            // craft fails because the first one used them up.
            game.Run("give Obamium bar 1");
            game.Run("give Chunkium bar 1");
            Assert.Equal("Crafted Phasium Bar.", game.Run("craft Anvil Phasium Bar"));
            Assert.Contains("Phasium Bar", game.Run("inv"));
            Assert.StartsWith("Cannot craft: missing materials", game.Run("craft Anvil Phasium Bar"));
        }

        [Fact]
        public void J7_WithoutImmediateUnlockARecipeWaitsForItsFirstMaterial()
        {
            // The finally block sets the switch back to true, the value the other recipe tests
            // expect.
            ModConfig.UnlockRecipesImmediately.Value = false;
            try
            {
                Fresh();
                Assert.DoesNotContain("Phasium Bar", game.Run("recipes Anvil"));
                // Having one of the recipe's materials is enough for the Phasium Bar to appear.
                game.Run("give Obamium bar 1");
                Assert.Contains("Phasium Bar", game.Run("recipes Anvil"));
            }
            finally
            {
                ModConfig.UnlockRecipesImmediately.Value = true;
            }
        }

        [Fact]
        public void J7_TheFurnaceSmeltsAstralCrystalAndVoidiumShardIntoBars()
        {
            Fresh();
            foreach (string gift in new[] { "Furnace 1", "Coal 5", "Astral Crystal 1", "Voidium Shard 1" })
            {
                game.Run("give " + gift);
            }
            game.Run("build Furnace");
            game.Run("put furnace Coal 5");
            game.Run("put furnace Astral Crystal 1");
            // The waits give each smelt time to finish before take; the shard gets the longer
            // wait.
            game.Run("wait 11");
            Assert.Equal("Took Astral Bar x1.", game.Run("take furnace"));
            game.Run("put furnace Voidium Shard 1");
            game.Run("wait 15");
            Assert.Equal("Took Voidium Bar x1.", game.Run("take furnace"));
        }

        [Fact]
        public void J8_TheFullPhasiumSetRaisesArmourOnTheServerAndSpeedLocally()
        {
            Fresh();
            Wear("Phasium Helmet", "Phasium Chestplate", "Phasium Pants", "Obamium Boots");
            var status = PlayerStatus.Instance;
            // The host is also a client, so the server-side Player for the local id shows the
            // armour the server computes.
            Player server = Server.clients[LocalClient.instance.myId].player;
            // Obamium armour is 9 + 14 + 12 + 7; one piece short of the set nothing is added.
            Assert.Equal(42f, status.Armor);
            Assert.Equal(42, server.totalArmor);
            Assert.Equal(1f, status.currentSpeedArmorMultiplier);

            Wear("Phasium Boots");
            // The game's own set bonus (tier 4 x 2) first, then +20%.
            Assert.Equal(60f, status.Armor);
            Assert.Equal(50, server.totalArmor);
            Assert.Equal(1.2f, status.currentSpeedArmorMultiplier, 3);
            Assert.Contains("armor 60", game.Run("status"));
        }

        [Fact]
        public void J9_TheAstralSetShieldsAndBlastsOnAHitAndSurgesOnACrit()
        {
            Fresh();
            Wear("Astral Helmet", "Astral Chestplate", "Astral Pants");
            // Three pieces of four leave the set inactive.
            Assert.False(SetBonuses.AstralActive);
            Wear("Astral Boots");
            Assert.Contains("ASTRAL SET COMPLETE", Screen());
            // Every hit a crit, with a weapon that hits hard.
            for (int i = 0; i < 5; i++)
            {
                game.Run("powerup Crown of Fortune");
            }
            game.Run("give Astral Cleaver");
            // Slot is 1-based, which matches the slot command.
            game.Run("slot " + Slot("Astral Cleaver"));

            // A goblin's blow sets off the Aegis: the shield soaks it and the nova strikes the goblin.
            HitableMob goblin = Spawn("Goblin", 2f);
            // The Aegis cooldown starting is the sign that the goblin's blow landed; RunUntil
            // gives it up to 10 seconds.
            Assert.True(StandIn.RunUntil(() => !Cooldowns.Aegis.Ready, 10f), "the goblin never struck");
            game.Run("wait 0.1");
            Assert.Contains("ABSORBED", Screen());
            // Health still at 99 or more means the shield took nearly all of the blow.
            Assert.True(PlayerStatus.Instance.hp >= 99f);
            // The shield is partly spent: above zero but below its configured size.
            Assert.True(SetBonuses.Shield > 0 && SetBonuses.Shield < ModConfig.AegisShield.Value);
            // The goblin lost health, so the nova reached it.
            Assert.True(goblin.hp < goblin.maxHp);

            // A crit heals a share of its damage and speeds the player up.
            PlayerStatus.Instance.hp = 50f;
            Spawn("Cow", 2f);
            game.Run("attack");
            Assert.Contains("SURGE +", Screen());
            // Health above 52 after one hit from 50 shows the crit healed the player.
            Assert.True(PlayerStatus.Instance.hp > 52f);
            Assert.True(StatusEffects.Surging);
            // The speed multiplier becomes 1 plus the configured surge, checked to three decimals.
            Assert.Equal(1f + ModConfig.SurgeSpeed.Value, PowerupInventory.Instance.GetSpeedMultiplier(), 3);
        }

        [Fact]
        public void J10_PhoenixEmberRevivesOnAKillingBlowOncePerCooldown()
        {
            Fresh();
            game.Run("powerup Phoenix Ember");
            game.Run("chat /kill");
            Assert.Contains("REBORN!", Screen());
            Assert.False(PlayerStatus.Instance.IsPlayerDead());
            // After the revive, health sits between 35 and 36.
            Assert.InRange(PlayerStatus.Instance.hp, 35f, 36f);
            Assert.False(Cooldowns.Phoenix.Ready);

            // A second killing blow while the Phoenix cooldown runs is not revived.
            game.Run("chat /kill");
            Assert.True(PlayerStatus.Instance.IsPlayerDead());
        }

        [Fact]
        public void J10_StarlightPrismEchoesACritOntoTheNearestOtherEnemy()
        {
            Fresh();
            for (int i = 0; i < 5; i++)
            {
                game.Run("powerup Crown of Fortune");
            }
            game.Run("give Astral Cleaver");
            // The near guardian is 3 units ahead and the far one 12, so the near one takes the
            // swing and the far one can only be reached by an echo.
            HitableMob near = Spawn("Guardian", 3f), far = Spawn("Guardian", 12f);
            game.Run("attack");
            Assert.True(near.hp < near.maxHp);
            // Without the prism, the crit leaves the far guardian untouched.
            Assert.Equal(far.maxHp, far.hp);

            game.Run("powerup Starlight Prism");
            int before = near.hp;
            game.Run("attack");
            // The crit is measured as the near guardian's health loss; health is an int.
            int crit = before - near.hp;
            // The echo of one prism beside a neighbour: 40% of the crit.
            Assert.InRange(far.maxHp - far.hp, crit * 0.4f - 1f, crit * 0.4f + 1f);
        }

        [Fact]
        public void J10_VoidSiphonHealsAndTrimsCooldownsOnAKill()
        {
            Fresh();
            game.Run("give Astral Cleaver");
            // Right-clicking uses the Cleaver's ability to start its cooldown, and the wait lets
            // it run before the siphon is added.
            game.Run("rightclick");
            game.Run("wait 1");
            game.Run("powerup Void Siphon");
            PlayerStatus.Instance.hp = 50f;
            // The remaining cooldown and the time are read together, so the time that passes
            // during the kill can be taken off.
            float left = Cooldowns.Cleaver.Remaining, at = Time.time;
            Spawn("Cow", 3f);
            game.Run("attack");
            // No mob within 10 units means the cow died, which is what sets off the siphon.
            Assert.Empty(WorldStandIn.MobsNear(PlayerMovement.Instance.transform.position, 10f));
            // One siphon: 5% of the health back and a second off the cooldowns.
            Assert.InRange(PlayerStatus.Instance.hp, 55f, 56f);
            // Worked example: 4.0 s left at the snapshot and 0.2 s passed gives 4.0 - 0.2 - 1 =
            // 2.8 s expected, within 0.05 either way.
            float expected = left - (Time.time - at) - 1f;
            Assert.InRange(Cooldowns.Cleaver.Remaining, expected - 0.05f, expected + 0.05f);
        }

        [Fact]
        public void Issue7_TestToolsDropTheEnderItemsAndCharmsAndTheHornWaitsForEndlessMode()
        {
            Fresh();
            bool enabled = ModConfig.DebugToolsEnabled.Value;
            // The debug tools are switched on only for these panel clicks, and the finally block
            // puts back the value they had before.
            ModConfig.DebugToolsEnabled.Value = true;
            try
            {
                game.Run("key F8");
                Assert.Equal("Clicked 'Ender items'.", game.Run("click Ender items"));
                Assert.Equal("Clicked 'Charms'.", game.Run("click Charms"));
                game.Run("key F8");
            }
            finally
            {
                ModConfig.DebugToolsEnabled.Value = enabled;
            }
            // The loop body is empty on purpose: each check runs "use item", which picks up a
            // drop, until none is left or ten tries are used.
            for (int i = 0; i < 10 && !game.Run("use item").StartsWith("No dropped item"); i++)
            {
            }
            string inventory = game.Run("inv");
            foreach (string got in new[] { "Wyrmfang", "Abyssal Horn x2", "Ender's Scale x20", "Phoenix Ember x1", "Starlight Prism x1", "Void Siphon x1" })
            {
                Assert.Contains(got, inventory);
            }

            game.Run("slot " + Slot("Abyssal Horn"));
            game.Run("rightclick");
            // Outside endless mode the horn refuses to work and is not used up, so there are still
            // two.
            Assert.Contains("ENDLESS MODE ONLY", Screen());
            Assert.Contains("Abyssal Horn x2", game.Run("inv"));
        }

        [Fact]
        public void Issue7_PickingACharmFromAVoidHeartGivesThatCharm()
        {
            Fresh();
            game.Run("give Void Heart");
            game.Run("slot " + Slot("Void Heart"));
            game.Run("rightclick");
            Assert.Contains("Choose a legendary charm", Screen());
            // The half-second wait lets the picker accept clicks.
            game.Run("wait 0.5");
            // The second button is Starlight Prism because Choices lists the charms in a fixed
            // order.
            game.Run("click Select [2]");
            // The chosen charm drops as a powerup, and this command picks it up.
            game.Run("use powerup");
            string inventory = game.Run("inv");
            Assert.Contains("Powerups: Starlight Prism x1", inventory);
            // Opening the Void Heart used it up.
            Assert.DoesNotContain("Void Heart", inventory);
            Assert.Equal(1, CharmRegistry.Owned(CharmRegistry.StarlightPrism));
        }

        [Fact]
        public void Issue8_EveryCustomItemAndCharmHasAnIconOfItsOwn()
        {
            game.InMatch();
            // The textures behind vanilla item sprites, so a custom icon that reuses one can be
            // caught.
            var vanilla = new HashSet<Texture2D>(ItemManager.Instance.allItems.Values.Where(i => !ItemRegistry.IsCustom(i) && i.sprite != null).Select(i => i.sprite.texture));
            var icons = ItemRegistry.Keyed().Select(k => k.Value.sprite).Concat(CharmRegistry.Choices().Select(c => c.sprite)).ToList();
            // One sprite for every keyed item plus one for each of the three charms.
            Assert.Equal(ItemRegistry.Keyed().Count() + 3, icons.Count);
            foreach (Sprite icon in icons)
            {
                Assert.NotNull(icon);
                Assert.DoesNotContain(icon.texture, vanilla);
                // Pixels of the picture itself, not only the outline around it.
                int drawn = icon.texture.GetPixels().Count(p => p.a > 0.99f && !Same(p, FallbackModels.Outline));
                // More than a twentieth of the area must be drawn; on a 128 x 128 icon that means
                // over 819 pixels.
                Assert.True(drawn > icon.texture.width * icon.texture.height / 20, icon.name + " shows only " + drawn + " pixels");
            }
        }

        [Fact]
        public void Issue8_TheRasteriserDrawsTheNearestFaceFitsTheModelAndOutlinesIt()
        {
            // A near blue square drawn before a far, wider red one; the eye looks along +z.
            var model = new MeshBuilder();
            // AddColor returns the colour's index for the faces; the red colour is given a glow of
            // 1.
            int blue = model.AddColor(Color.blue), red = model.AddColor(Color.red, 1f);
            model.Quad(new Vector3(-0.5f, -0.5f, -1f), new Vector3(0.5f, -0.5f, -1f), new Vector3(0.5f, 0.5f, -1f), new Vector3(-0.5f, 0.5f, -1f), blue);
            model.Quad(new Vector3(-2f, -1f, 0f), new Vector3(2f, -1f, 0f), new Vector3(2f, 1f, 0f), new Vector3(-2f, 1f, 0f), red);
            Color outline = new Color(0.1f, 0.9f, 0.2f);
            Texture2D texture = IconFactory.Render("test", model, Quaternion.identity, 0f, outline).texture;
            Assert.Equal(128, texture.width);

            // The blue square, at z -1, is nearer along +z than the red one at z 0, so it covers
            // the centre.
            Assert.True(Same(texture.GetPixel(64, 64), Color.blue));
            // A glow of 1 lifts a colour by half, which red cannot go beyond.
            Assert.True(Same(texture.GetPixel(10, 64), Color.red));
            // 4 wide by 2 high: fitted to 122 pixels across, centred, so 61 high.
            Color[] pixels = texture.GetPixels();
            // Pixel indices run row by row, so i % 128 is the column and i / 128 the row.
            var covered = Enumerable.Range(0, pixels.Length).Where(i => Same(pixels[i], Color.red) || Same(pixels[i], Color.blue)).ToList();
            // Columns 3 to 124 are 122 pixels wide, which leaves column 2 on each side for the
            // outline.
            Assert.Equal(3, covered.Min(i => i % 128));
            Assert.Equal(124, covered.Max(i => i % 128));
            Assert.InRange(covered.Max(i => i / 128) - covered.Min(i => i / 128) + 1, 60, 62);
            // The first and last rows adding up to about 127 put the shape in the middle
            // vertically.
            Assert.InRange(covered.Min(i => i / 128) + covered.Max(i => i / 128), 126, 128);
            // A one-pixel ring of the outline colour, clear beyond it.
            Assert.True(Same(texture.GetPixel(2, 64), outline));
            // The pixel just above the top covered row is the outline.
            Assert.True(Same(texture.GetPixel(64, covered.Max(i => i / 128) + 1), outline));
            // Column 1 is clear, so the outline is a single pixel wide.
            Assert.Equal(0f, texture.GetPixel(1, 64).a);
            Assert.Equal(0f, texture.GetPixel(64, 120).a);
        }

        [Fact]
        public void Issue8_AWeaponIconRunsFromGripBottomLeftToTipTopRight()
        {
            // A rod along +z: grip red, tip blue.
            var model = new MeshBuilder();
            int grip = model.AddColor(Color.red), tip = model.AddColor(Color.blue);
            // The grip box is centred at z -1 and the tip box at z +1, each 2 long along z, so
            // together they form one rod.
            model.Box(new Vector3(0f, 0f, -1f), new Vector3(0.1f, 0.1f, 2f), grip);
            model.Box(new Vector3(0f, 0f, 1f), new Vector3(0.1f, 0.1f, 2f), tip);
            // The same pixels are expected under three different rotations, so RenderWeapon sets
            // the rod's direction itself.
            foreach (Quaternion view in new[] { IconFactory.WeaponView, Quaternion.Euler(0f, -90f, 0f), Quaternion.Euler(-90f, 0f, 0f) })
            {
                Texture2D texture = IconFactory.RenderWeapon("rod", model, view, FallbackModels.Outline).texture;
                // Unity's GetPixel counts from the bottom-left, so (20, 20) is near the
                // bottom-left corner and (107, 107) near the top-right.
                Assert.True(Same(texture.GetPixel(20, 20), Color.red));
                Assert.True(Same(texture.GetPixel(107, 107), Color.blue));
                // The top-left corner stays clear, so the rod runs along the diagonal rather than
                // filling the square.
                Assert.Equal(0f, texture.GetPixel(20, 107).a);
            }
        }

        [Fact]
        public void J39_AFilledArmourSlotShowsAPlainBackgroundAndAnEmptiedOneItsSilhouette()
        {
            Fresh();
            Assert.Contains("helmet: - (background HelmetSlot)", game.Run("inv"));
            Wear("Phasium Helmet");
            Assert.Contains("helmet: Phasium Helmet (background InventorySlot)", game.Run("inv"));
            // armorCells[0] is the helmet cell; emptying it directly must bring back the
            // silhouette.
            InventoryUI.Instance.armorCells[0].RemoveItem();
            Assert.Contains("helmet: - (background HelmetSlot)", game.Run("inv"));
        }

        /// <summary>A new match of the test's own (left again in Dispose).</summary>
        void Fresh()
        {
            // Set first so that Dispose leaves the match even when the host fails to start.
            fresh = true;
            game.InMenu();
            game.Run("host 42");
            Assert.True(Session.InGame, "the match did not start");
        }

        void Wear(params string[] names)
        {
            foreach (string name in names)
            {
                game.Run("give " + name);
                // Equip must answer with this exact text, or the test stops at the piece that
                // failed.
                Assert.Equal("Wearing " + name + ".", game.Run("equip " + name));
            }
        }

        string Screen() => string.Join("\n", Shell.Screen());

        /// <summary>The hotbar slot (1-based) holding an item.</summary>
        static int Slot(string name)
        {
            var cells = InventoryUI.Instance.hotkeyCells;
            // FindIndex gives -1 when no cell holds the item, so Slot returns 0 then.
            return Array.FindIndex(cells, c => c.currentItem != null && c.currentItem.name == name) + 1;
        }

        /// <summary>A creature of a vanilla kind straight ahead of the player, at a distance.</summary>
        static HitableMob Spawn(string kind, float distance)
        {
            Transform me = PlayerMovement.Instance.transform;
            // The spawn point lies along the player's facing direction, so an attack straight
            // ahead reaches it.
            int id = WorldStandIn.SpawnMob(kind, me.position + me.forward * distance);
            // A negative id means the spawn failed.
            Assert.True(id >= 0, "no " + kind + " spawned");
            return (HitableMob)MobManager.Instance.mobs[id].hitable;
        }

        static bool Same(Color a, Color b)
        {
            // Only the first colour's alpha is checked; the second colour's alpha is ignored.
            return Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f && a.a > 0.99f;
        }
    }
}
