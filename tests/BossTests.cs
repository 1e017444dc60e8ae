/*
 * Tests elite mini-bosses, their telegraphed hazards, Ender Bob's phases and the Void Sovereign
 * raid boss inside a hosted match. The tests act through text commands, debug chat commands and
 * the buttons of the F8 test panel. Each test opens with Fresh, which returns to the menu, gathers
 * config changes in a Settings object and hosts a match; the using block disposes that object when
 * the test ends. Health and damage are checked against a plain spawned Chief or the archetype's
 * prefab. Phase changes are polled with WaitFor in quarter seconds, and loot is found by comparing
 * the ground before and after a kill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using MuckAscendant.Systems.PostGame;
using UnityEngine;
using Xunit;

namespace MuckAscendant.Tests
{
    // J13 and J24-J27: elites, mini-boss abilities and hazards, Ender Bob, the Void Sovereign and its sigil.
    [Collection("Game")]
    public class BossTests
    {
        readonly GameFixture game;

        public BossTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void J24_MiniBossesAreScaledResistSteelAndDropGemLootAndCharm()
        {
            // The Frost Warden archetype supplies the Health, Scale and CharmChance factors that
            // the expected values are built from.
            var frost = Archetypes.Get(ArchetypeKind.FrostWarden);
            using (Fresh())
            {
                Panel("God mode: off");
                // The plain Chief gives the base health, damage and scale the elite is measured
                // against; it is killed right away, so the elite is the only one left for Single.
                Mob plain = Spawned(game.Run("spawn Chief"));
                int plainHp = plain.hitable.maxHp, plainDamage = plain.GetComponent<HitboxDamage>().baseDamage;
                float plainScale = plain.transform.localScale.x;
                Panel("Kill enemies");

                Assert.Contains("Frost Warden spawned.", Debug("boss frost"));
                var elite = EliteMob.Living.Single();
                // Day 0 with one player: the mini-boss health curve gives 3.75.
                Assert.Equal(Mathf.RoundToInt(plainHp * frost.Health * 3.75f * ModConfig.MiniBossHpMultiplier.Value), elite.Hitable.maxHp);
                // Compared to two decimal places, since the scale is a product of floats.
                Assert.Equal(plainScale * ModConfig.MiniBossScale.Value * frost.Scale, elite.transform.localScale.x, 2);
                // The mobs listing must show the warden with its id and a size of 1 point
                // something.
                Assert.Matches(@"Frost Warden #\d+ .* size 1\.\d", game.Run("mobs"));
                Assert.Equal(Mathf.RoundToInt(plainDamage * ModConfig.MiniBossDamageMultiplier.Value), elite.GetComponent<HitboxDamage>().baseDamage);
                Assert.Contains("FROST WARDEN", Screen());

                // A physical hit loses half; one swing without a critical is enough to tell.
                game.Run("give Mithril Sword");
                game.Run("slot 1");
                float sword = GameStandIn.FindItem("Mithril Sword").attackDamage;
                bool resisted = false;
                for (int i = 0; i < 5 && !resisted; i++)
                {
                    int before = elite.Hitable.hp;
                    game.Run("attack");
                    // A resisted hit takes half the sword's damage, and 0.61 leaves room for
                    // rounding. A critical hit would exceed the limit, which is why up to five
                    // swings are tried.
                    resisted = before - elite.Hitable.hp <= sword * 0.61f;
                }
                Assert.True(resisted, "every swing did full damage");
                Assert.Contains("RESIST", Screen());

                // The Scepter's void bolt is magic: not resisted.
                game.Run("give Voidstorm Scepter");
                game.Run("slot 2");
                int unhurt = elite.Hitable.hp;
                game.Run("key Mouse0");
                game.Run("wait 0.3");
                // Magic damage must land almost in full: at least 89% of the Scepter's damage
                // times the ability multiplier, with the rest left for rounding.
                Assert.True(unhurt - elite.Hitable.hp >= 0.89f * AstralContent.Scepter.attackDamage * ModConfig.AbilityDamageMultiplier.Value, "the bolt was resisted");

                float chance = frost.CharmChance;
                // Forcing the charm chance to 1 makes the charm drop certain; the archetype object
                // is shared, so the old chance is put back in the finally block.
                frost.CharmChance = 1f;
                try
                {
                    var before = Ground();
                    string said = Panel("Kill enemies");
                    // The expected gem is the second entry of BossGems.All.
                    Assert.Contains("Frost Warden</color> <color=orange>has fallen and dropped " + BossGems.All[1].Item.name + " and <color=#ffd24a>Starlight Prism</color>!", said);
                    // Each ground entry carries its object id, so Except keeps only items that
                    // appeared with the kill, even when an identical item was already lying there.
                    var dropped = Ground().Except(before).ToList();
                    foreach (string loot in new[] { BossGems.All[1].Item.name, "Voidium Shard", "Mithril bar", "Coin", "Starlight Prism" })
                        Assert.Contains(dropped, d => d.StartsWith(loot));
                }
                finally
                {
                    frost.CharmChance = chance;
                }
            }
        }

        [Fact]
        public void J25_MiniBossAttacksAreTelegraphedAndFreezeKnockBackOrBurnThePlayer()
        {
            // Each boss is paired with a check that its hit landed: frost slows the player and
            // shows FROZEN, colossus knocks the player to a speed above 2, and inferno shows
            // BURNING.
            var effects = new (string Boss, Func<string, bool> Felt)[]
            {
                ("frost", screen => StatusEffects.Slowed && screen.Contains("FROZEN")),
                ("colossus", screen => PlayerMovement.Instance.GetRb().velocity.magnitude > 2f),
                ("inferno", screen => screen.Contains("BURNING")),
            };
            // Quick and gentle, so the player lives through all three.
            using (Fresh().And(ModConfig.MiniBossAbilityCooldown, 0.25f).And(ModConfig.MiniBossDamageMultiplier, 0.3f))
            {
                foreach (var effect in effects)
                {
                    // Healing between bosses makes the later health check reflect only the current
                    // boss.
                    Panel("Heal + cooldowns");
                    Debug("boss " + effect.Boss);
                    bool warned = false, felt = false;
                    // Up to 80 quarter-second waits, about 20 s. The hazard count is sampled
                    // before each wait, so a warning must be active at some sample point before
                    // the effect is seen.
                    for (int i = 0; i < 80 && !felt; i++)
                    {
                        warned |= Hazards.ActiveCount > 0;
                        game.Run("wait 0.25");
                        felt = effect.Felt(Screen());
                    }
                    Assert.True(felt, "the " + effect.Boss + " boss never reached the player");
                    Assert.True(warned, "the " + effect.Boss + " boss struck with nothing announced before");
                    Assert.True(PlayerStatus.Instance.hp < PlayerStatus.Instance.maxHp);
                    Panel("Kill enemies");
                }
            }
        }

        [Fact]
        public void J26_EnderBobComesAtDuskAfterTheOmenFightsInPhasesAndItsDeathAscendsTheRun()
        {
            using (Fresh())
            {
                // The second omen on the same day is refused with the reason shown.
                Assert.Contains("Ender Bob comes at the next nightfall.", Debug("omen"));
                Assert.Contains("No omen: The omen has already been seen today.", Debug("omen"));
                int ascension = EndlessMode.Ascension;
                Panel("God mode: off");
                // Nightfall starts the summoning at once; combat must follow within 12 seconds.
                Panel("Night");
                Assert.Equal(EnderBobState.Summoning, EnderBob.State);
                Assert.True(WaitFor(() => EnderBob.State == EnderBobState.Combat, 12f));
                EliteMob bob = EnderBob.Current;
                Assert.Contains("PHASE 1", Screen());

                // Each press takes a quarter of the maximum health. Two bring Bob to half, which
                // starts the shift; the third press is absorbed, so health stays at maxHp / 2
                // (integer division).
                Panel("Boss -25%");
                Panel("Boss -25%");
                Assert.Equal(EnderBobState.Shift, EnderBob.State);
                Assert.Contains("IMMUNE - THE TIDE TURNS", Screen());
                Panel("Boss -25%");
                Assert.Equal(bob.Hitable.maxHp / 2, bob.Hitable.hp);
                Assert.True(WaitFor(() => EnderBob.State == EnderBobState.Abyss, 5f));
                Assert.Contains("PHASE 2 - THE ABYSS", Screen());

                // A hit once the abyss phase is running moves Bob on to the enraged phase.
                Panel("Boss -25%");
                Assert.True(WaitFor(() => EnderBob.State == EnderBobState.Enraged, 5f));
                Assert.Contains("PHASE 3 - ENRAGED", Screen());
                Assert.Equal(ModConfig.EnderBobEnrageSpeed.Value, bob.Mob.animator.speed, 2);
                Assert.True(WaitFor(() => Voidlings() > 0, 5f), "no minions in the enraged phase");

                var before = Ground();
                // The kill must end the fight, raise the ascension by one and drop the listed
                // loot.
                Assert.Contains("Ender Bob has been slain!", Panel("Kill boss"));
                Assert.Equal(EnderBobState.Fallen, EnderBob.State);
                Assert.Equal(ascension + 1, EndlessMode.Ascension);
                var dropped = Ground().Except(before).ToList();
                foreach (string loot in new[] { "Ender's Scale", "Wyrmfang", "Void Heart", "Astral Crystal", "Voidium Shard" })
                    Assert.Contains(dropped, d => d.StartsWith(loot));
            }
        }

        [Fact]
        public void J27_TheVoidSovereignWakesTurnsImmuneEnragesWithVoidlingsAndFallsWithItsLoot()
        {
            // The prefab gives the base health and damage, before the boss's own factors and the
            // config multipliers set below.
            var sovereign = Archetypes.Get(ArchetypeKind.VoidSovereign).Mob.mobPrefab;
            using (Fresh().And(ModConfig.RaidBossMaxMinions, 2).And(ModConfig.RaidBossEnrageSpeed, 2f)
                .And(ModConfig.RaidBossHpMultiplier, 0.5f).And(ModConfig.RaidBossDamageMultiplier, 2f))
            {
                Panel("God mode: off");
                Panel("Void Sovereign");
                Assert.Contains("The Void Sovereign, Devourer of Stars, has awakened!", game.Run("screen"));
                Assert.Equal(RaidState.Intro, RaidBoss.State);
                Assert.Contains("AWAKENING", Screen());
                EliteMob boss = RaidBoss.Current;
                // Example: prefab health 1000 with Health 2 and the 0.5 multiplier set above gives
                // 1000; the damage is doubled by the multiplier of 2.
                Assert.Equal(Mathf.RoundToInt(sovereign.GetComponent<HitableMob>().maxHp * boss.Def.Health * 0.5f), boss.Hitable.maxHp);
                Assert.Equal(sovereign.GetComponent<HitboxDamage>().baseDamage * 2, boss.GetComponent<HitboxDamage>().baseDamage);
                // The boss is immune during the intro, so an attack leaves its health full.
                game.Run("attack");
                Assert.Equal(boss.Hitable.maxHp, boss.Hitable.hp);
                Assert.Contains("IMMUNE", Screen());

                Assert.True(WaitFor(() => RaidBoss.State == RaidState.PhaseOne, 5f));
                Assert.Contains("PHASE 1", Screen());
                Panel("Boss -25%");
                Panel("Boss -25%");
                Assert.Equal(RaidState.Transition, RaidBoss.State);
                Assert.Contains("IMMUNE - GET AWAY!", Screen());
                game.Run("attack");
                // Two quarter hits leave half health, and an attack during the transition changes
                // nothing.
                Assert.Equal(boss.Hitable.maxHp / 2, boss.Hitable.hp);

                Assert.True(WaitFor(() => RaidBoss.State == RaidState.Enraged, 6f));
                Assert.Contains("ENRAGED", Screen());
                // The enraged speed of 2 comes from RaidBossEnrageSpeed set above.
                Assert.Equal(2f, boss.Mob.animator.speed, 2);
                Assert.True(WaitFor(() => Voidlings() > 0, 4f), "no Voidlings in the enraged phase");
                // RaidBossMaxMinions was set to 2, so the Voidling count must stay between 1 and
                // 2.
                Assert.InRange(Voidlings(), 1, 2);

                var before = Ground();
                Assert.Contains("The Void Sovereign has been slain!", Panel("Kill boss"));
                Assert.Equal(RaidState.Fallen, RaidBoss.State);
                Assert.Null(RaidBoss.Current);
                var dropped = Ground().Except(before).ToList();
                foreach (string loot in new[] { "Eclipse Blade", "Astral Crystal", "Voidium Shard", "Coin" })
                    Assert.Contains(dropped, d => d.StartsWith(loot));
                // Exactly one Void Heart must drop.
                Assert.Single(dropped, d => d.StartsWith("Void Heart"));
            }
        }

        [Fact]
        public void J13_AVoidSigilSummonsTheSovereignAndASecondOneIsKeptWhileItIsAwake()
        {
            using (Fresh())
            {
                game.Run("give Void Sigil 2");
                game.Run("slot 1");
                Assert.Contains("The Void Sovereign, Devourer of Stars, has awakened!", game.Run("rightclick"));
                Assert.NotNull(RaidBoss.Current);
                // Appending a newline to the reply lets the last line match too, and the newline
                // required after the name means nothing may follow the name on that line.
                Assert.Contains("hotbar 1: Void Sigil" + Environment.NewLine, game.Run("inv") + Environment.NewLine);

                game.Run("rightclick");
                // While the Sovereign is awake, the second sigil is refused and stays in slot 1.
                Assert.Contains("ALREADY AWAKE", Screen());
                Assert.Contains("hotbar 1: Void Sigil" + Environment.NewLine, game.Run("inv") + Environment.NewLine);
            }
        }

        [Fact]
        public void J27_TheSovereignComesOnItsOwnOnlyOnTheNightsItIsDue()
        {
            using (Fresh().And(ModConfig.RaidBossNaturalSpawn, false))
            {
                // With natural spawn off, even a night that could be due brings nothing.
                Assert.False(NightOf(12), "it came with NaturalSpawn off");
                ModConfig.RaidBossNaturalSpawn.Value = true;
                // The asserts expect day 13 to fall between due nights and day 22 to be one of
                // them.
                Assert.False(NightOf(13), "it came on a night between FirstDay and the interval");
                Assert.True(NightOf(22), "it did not come FirstDay + IntervalDays");
                Assert.Contains("The Void Sovereign, Devourer of Stars, has awakened!", Screen());
            }
        }

        [Fact]
        public void J24_MiniBossHealthStepsDownOnDays10And15()
        {
            var frost = Archetypes.Get(ArchetypeKind.FrostWarden);
            // With archetype raids off, no other elite should appear beside the debug spawn that
            // the Single below picks out.
            using (Fresh().And(ModConfig.ArchetypeRaids, false))
            {
                // The health curve is 2.75 from day 10 and 2 from day 15, against 3.75 on day 0.
                foreach (var (day, curve) in new[] { (10, 2.75f), (15, 2f) })
                {
                    Debug("day " + day);
                    // The progression scaling, on every spawn alike, follows the day within a second.
                    game.Run("wait 1.2");
                    // A new plain Chief is spawned each day, after the scaling has caught up, to
                    // serve as that day's base.
                    Mob plain = Spawned(game.Run("spawn Chief"));
                    Debug("boss frost");
                    var elite = EliteMob.Living.Single(e => e.Hitable.hp > 0);
                    Assert.Equal(Mathf.RoundToInt(plain.hitable.maxHp * frost.Health * curve * ModConfig.MiniBossHpMultiplier.Value), elite.Hitable.maxHp);
                    // Clears the Chief and the warden before the next day, so only one living
                    // elite exists at a time.
                    Panel("Kill enemies");
                }
            }
        }

        [Fact]
        public void J26_InEndlessModeTheOmenComesOnItsOwnAfterTheFirstDelayAndBobAtThatDusk()
        {
            // With a first delay of 2 days, day 1 passes without an omen and day 2 brings it; Bob
            // then comes at that night.
            using (Fresh().And(ModConfig.EnderBobFirstDelayDays, 2))
            {
                Debug("ascend");
                Assert.DoesNotContain("The tide is wrong today.", Debug("day 1"));
                Assert.Contains("Ender Bob will come for the ship at nightfall...", Debug("day 2"));
                Assert.Contains("AN OMEN", Screen());
                Assert.Equal(EnderBobState.None, EnderBob.State);
                Assert.Contains("Ender Bob is coming for the ship!", Panel("Night"));
                Assert.Equal(EnderBobState.Summoning, EnderBob.State);
            }
        }

        /// <summary>Sets the day, then the night, and tells whether the Sovereign came.</summary>
        bool NightOf(int day)
        {
            Debug("day " + day);
            Panel("Night");
            game.Run("wait 1");
            // Waits one second after nightfall before checking whether the raid boss is active.
            return RaidBoss.Active;
        }

        Settings Fresh()
        {
            game.InMenu();
            var settings = new Settings(game).And(ModConfig.DebugToolsEnabled, true);
            game.Run("host 42");
            return settings;
        }

        string Debug(string command) => game.Run("chat /ascendant_debug " + command);

        string Screen() => game.Run("screen");

        /// <summary>Clicks a test panel button, opening the panel for it and closing it after.</summary>
        string Panel(string button)
        {
            // F8 toggles the panel, so the same key opens it before the click and closes it after.
            game.Run("key F8");
            string said = game.Run("click " + button);
            game.Run("key F8");
            return said;
        }

        bool WaitFor(Func<bool> done, float seconds)
        {
            // The condition is checked before each wait, so a condition that already holds returns
            // at once. Otherwise the loop gives up once the waited time reaches the limit: for 5
            // seconds, after at most 20 waits.
            for (float waited = 0f; !done(); waited += 0.25f)
            {
                if (waited >= seconds) return false;
                game.Run("wait 0.25");
            }
            // A frame or two more, so the screen shows it too.
            game.Run("wait 0.1");
            return true;
        }

        /// <summary>
        /// Counts only living elites of the Voidling kind.
        /// </summary>
        static int Voidlings() => EliteMob.Living.Count(e => e.Def.Kind == ArchetypeKind.Voidling);

        /// <summary>
        /// Takes the number between the first '#' and the next space in the spawn reply as the mob
        /// id; a reply without '#' throws.
        /// </summary>
        static Mob Spawned(string said) => MobManager.Instance.mobs[int.Parse(said.Split('#')[1].Split(' ')[0])];

        /// <summary>What lies on the ground, by object.</summary>
        static List<string> Ground() => ItemManager.Instance.list.Values.Select(g => g.GetComponent<Item>())
            .Where(i => i != null).Select(i => i.GetName() + " #" + i.objectID).ToList();
    }
}
