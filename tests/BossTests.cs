using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MuckAscendant.Tests
{
    // J13 and J24-J27: elites, mini-boss abilities and hazards, Ender Bob, the Void Sovereign and its sigil.
    [Collection("Game")]
    public class BossTests
    {
        readonly GameFixture game;
        readonly ITestOutputHelper output;

        public BossTests(GameFixture game, ITestOutputHelper output)
        {
            this.game = game;
            this.output = output;
        }

        [Fact]
        public void Explore()
        {
            bool old = ModConfig.DebugToolsEnabled.Value;
            ModConfig.DebugToolsEnabled.Value = true;
            try
            {
                game.InMenu();
                game.Run("host 42");
                output.WriteLine(game.Run("status"));
                output.WriteLine(game.Run("chat /ascendant_debug boss frost"));
                game.Run("wait 0.5");
                var elite = EliteMob.Living.First();
                output.WriteLine("hp " + elite.Hitable.hp + " scale " + elite.transform.localScale + " dmg " + string.Join(",", elite.GetComponentsInChildren<HitboxDamage>().Select(h => h.baseDamage)) + " mult " + elite.Mob.multiplier);
                for (int i = 0; i < 20; i++)
                {
                    game.Run("wait 0.5");
                    output.WriteLine("t " + Time.time + " hp " + PlayerStatus.Instance.hp + " hazards " + Hazards.ActiveCount + " slowed " + MuckAscendant.Systems.StatusEffects.Slowed + " v " + PlayerMovement.Instance.GetRb().velocity + " d " + Vector3.Distance(elite.transform.position, PlayerMovement.Instance.transform.position));
                    string scr = Screen();
                    foreach (var w in new[] { "FROZEN", "SLOWED", "BURNING" }) if (scr.Contains(w)) output.WriteLine(w);
                }
                output.WriteLine(game.Run("attack"));
                output.WriteLine(game.Run("mobs"));
                output.WriteLine(Screen());
                output.WriteLine(game.Run("chat /ascendant_debug kill"));
                output.WriteLine(game.Run("key F8"));
                output.WriteLine(game.Run("click Kill enemies"));
                output.WriteLine(game.Run("key F8"));
                game.Run("wait 1");
                output.WriteLine(string.Join("\n", ItemManager.Instance.list.Values.Select(g => g.GetComponent<Item>()).Where(i => i != null).Select(i => i.GetName() + " " + i.transform.position)));
                output.WriteLine(game.Run("log 30"));
                game.InMenu();
            }
            finally
            {
                ModConfig.DebugToolsEnabled.Value = old;
            }
        }

        string Screen() => game.Run("screen");
    }
}
