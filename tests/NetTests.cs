/*
 * Runs a second copy of the game as a Joiner that connects to the match this process hosts, and
 * checks the version handshake, the dropping of bad or flooding messages, relayed ability effects,
 * chest offers, world codes, banners, elite mobs and the raid boss bar. The Pair fixture shares
 * one joiner across the class: Ensure reuses it while it runs and the session is networked, and
 * otherwise hosts a fresh match and starts a new joiner. Host commands go through game.Run; joiner
 * commands go through Run, Poll and WaitFor, and their logs are read from marks. ToHost and
 * ToClient build packets in memory and hand them straight to the registered handlers, so malformed
 * input can be fed in without a socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Host;
using MuckAscendant.Systems;
using MuckAscendant.Systems.Save;
using MuckAscendant.UI;
using Xunit;
using Vector3 = UnityEngine.Vector3;

namespace MuckAscendant.Tests
{
    // J4, J16, the client half of J30, J36 and issue 9: a second instance of the start program joins the hosted match.
    [Collection("Game")]
    public class NetTests : IClassFixture<NetTests.Pair>
    {
        /// <summary>One joiner serves the class (starting one costs seconds); a test restarts it when it is gone.</summary>
        public sealed class Pair : IDisposable
        {
            /// <summary>
            /// Kept so that Dispose can send the host back to the menu.
            /// </summary>
            GameFixture game;
            /// <summary>
            /// Counts the joiners started, so each one gets its own folder: joiner1, joiner2 and so
            /// on.
            /// </summary>
            int started;

            public Joiner Joiner { get; private set; }
            /// <summary>The host's log mark from before its match started.</summary>
            public int HostMark { get; private set; }
            /// <summary>The host's world code when the joiner started.</summary>
            public string StartCode { get; private set; }
            /// <summary>The joiner's seat on the host.</summary>
            public int Seat => Server.clients.First(c => c.Key != 0 && c.Value.player != null).Key;

            public Joiner Ensure(GameFixture fixture)
            {
                game = fixture;
                // A joiner that stopped, or a session that is no longer networked, is replaced.
                if (Joiner != null && Joiner.Running && Shell.Networked) return Joiner;
                Joiner?.Dispose();
                // A fresh match, so its first night (goblins) stays far off.
                game.InMenu();
                // Marked before hosting, so tests can search the whole match's log from its start.
                HostMark = game.LogMark;
                game.Run("host 42");
                StartCode = WorldCode.Active;
                Joiner = new Joiner(Path.Combine(game.Root, "joiner" + ++started), game.Port, "Joiner");
                Assert.True(Joiner.WaitFor(0, "Joining 127.0.0.1:" + game.Port, 90f) != null, "the joiner did not join:\n" + string.Join("\n", Joiner.Since(0)));
                // A seat other than 0 with a player and a positive peer protocol means the
                // joiner's Hello has been handled; up to 30 seconds of real time are allowed.
                Assert.True(GameFixture.RealTime(() => Server.clients.Any(c => c.Key != 0 && c.Value.player != null && ModNet.PeerProtocol(c.Key) > 0), 30f),
                    "the host never got the joiner's Hello");
                return Joiner;
            }

            public void Dispose()
            {
                Joiner?.Dispose();
                // game is null if Ensure never ran.
                game?.InMenu();
            }
        }

        readonly GameFixture game;
        readonly Pair pair;

        public NetTests(GameFixture game, Pair pair)
        {
            this.game = game;
            this.pair = pair;
        }

        [Fact]
        public void J4_TheJoinersHelloIsLoggedOnceAndAnotherVersionIsWarnedAbout()
        {
            pair.Ensure(game);
            // A condition that is always false makes RealTime a plain one-second wait, so late log
            // lines arrive.
            GameFixture.RealTime(() => false, 1f);
            var log = game.LogSince(pair.HostMark);
            Assert.Single(log, l => l.Contains("Joiner joined with Muck Ascendant 4.1.1 (protocol 4)."));
            Assert.DoesNotContain(log, l => l.Contains("joined with") && !l.Contains("Joiner joined"));
            Assert.DoesNotContain(log, l => l.Contains("Everyone should use the same version"));
            Assert.Equal(ModNet.Protocol, ModNet.PeerProtocol(pair.Seat));

            int mark = game.LogMark;
            // A Hello with an older protocol and version replaces the recorded protocol and logs
            // the warning.
            ToHost(pair.Seat, NetOp.Hello, p => { p.Write(3); p.Write("4.0.9"); });
            Assert.Equal(3, ModNet.PeerProtocol(pair.Seat));
            Assert.Contains(game.LogSince(mark), l => l.Contains("Joiner uses Muck Ascendant 4.0.9, the host 4.1.1. Everyone should use the same version."));
            // The current Hello is sent back so later tests see the joiner at the current protocol
            // again.
            ToHost(pair.Seat, NetOp.Hello, p => { p.Write(ModNet.Protocol); p.Write("4.1.1"); });
            Assert.Equal(ModNet.Protocol, ModNet.PeerProtocol(pair.Seat));
        }

        [Fact]
        public void J4_BrokenUnknownAndFloodingMessagesAreDroppedAndCounted()
        {
            pair.Ensure(game);
            // Counters and the log mark are read first, so the checks below compare differences
            // only.
            int seat = pair.Seat, rejected = ModNet.Rejected, failed = ModNet.Failed, mark = game.LogMark;

            // A full effects budget (60/s, burst 120): of 130 effects in one frame 120 are relayed and shown, 10 dropped.
            GameFixture.RealTime(() => false, 2.5f);
            int shown = Projectiles();
            for (int i = 0; i < 130; i++) ToHost(seat, NetOp.PlayerFx, p => { p.Write((int)PlayerFxKind.Wave); p.Write(Vector3.zero); p.Write(Vector3.forward); });
            // Each relayed effect leaves one AbilityProjectile, so the count shows how many got
            // through.
            Assert.Equal(120, Projectiles() - shown);
            Assert.Equal(rejected + 10, ModNet.Rejected);
            // The wait refills the budget before the next part.
            GameFixture.RealTime(() => false, 1.5f);

            // Host side: no op, an unknown op, a Hello out of range, an effect at NaN. Client side: an unknown op and a
            // banner whose detail is longer than allowed.
            shown = Projectiles();
            // With no op, only a short is written, so no op int precedes it.
            ToHost(seat, null, p => p.Write((short)1));
            ToHost(seat, (NetOp)63, p => p.Write(1));
            ToHost(seat, NetOp.Hello, p => { p.Write(5000); p.Write("4.1.1"); });
            ToHost(seat, NetOp.PlayerFx, p => { p.Write((int)PlayerFxKind.Wave); p.Write(new Vector3(float.NaN, 0f, 0f)); p.Write(Vector3.forward); });
            ToClient((NetOp)63, p => p.Write(1));
            ToClient(NetOp.Banner, p => { p.Write("FORGED"); p.Write(new string('x', 161)); p.Write(Vector3.one); p.Write(5f); });
            // None of these produced a projectile, including the effect at NaN.
            Assert.Equal(shown, Projectiles());
            GameFixture.RealTime(() => false, 0.3f);

            // Sixteen in all: the 10 effects over budget plus the six messages above.
            Assert.Equal(rejected + 16, ModNet.Rejected);
            // Failed stays the same, so these were counted as rejected, not as failures.
            Assert.Equal(failed, ModNet.Failed);
            // The out-of-range Hello left the stored protocol as it was.
            Assert.Equal(ModNet.Protocol, ModNet.PeerProtocol(seat));
            Assert.DoesNotContain(game.LogSince(mark), l => l.Contains("joined with"));
            Assert.DoesNotContain(Shell.Screen(), t => t.Contains("FORGED"));
        }

        [Fact]
        public void J16_TheJoinersAbilityEffectIsShownOnTheHost()
        {
            var joiner = pair.Ensure(game);
            joiner.Run("give Astral Cleaver", "Got Astral Cleaver");
            joiner.Run("slot 1", null);
            // Poll repeats inv until the Cleaver is shown as held, so the right-click uses it.
            joiner.Poll("inv", "Held (slot 1): Astral Cleaver");
            Assert.StartsWith("0 active object(s)", game.Run("objects Projectile Wave"));
            joiner.Run("rightclick", null);
            // Up to 15 seconds of real time for the wave to appear on the host.
            Assert.True(GameFixture.RealTime(() => game.Run("objects Projectile Wave").Contains("  Projectile Wave x1"), 15f),
                "the joiner's Astral Cleaver wave was not shown on the host");
        }

        [Fact]
        public void J30_AChestTheJoinerOpensOffersItThreeCardsAndItsPickDropsOnTheHost()
        {
            var joiner = pair.Ensure(game);
            var dropped = DroppedPowerups();
            joiner.Run("use chest", "Used ");
            // The offer count rising to 1 shows the host sent this chest's cards.
            Assert.True(GameFixture.RealTime(() => ChestChoices.OpenOffers == 1, 10f), "the host sent no offer");
            var screen = joiner.Poll("screen", "[Select [3]]");
            Assert.Contains(ChestChoices.Title, screen);
            // The line just after the first button is the name the test expects to be dropped when
            // the second button is chosen.
            string second = screen[screen.IndexOf("[Select [1]]") + 1];

            // The window ignores clicks in its first moments: like a player, the joiner clicks again while it stays open.
            int mark = joiner.Mark;
            for (int i = 0; i < 5 && ChestChoices.OpenOffers > 0; i++)
            {
                joiner.Run("click Select [2]", "'Select [2]'");
                GameFixture.RealTime(() => ChestChoices.OpenOffers == 0, 3f);
            }
            Assert.True(ChestChoices.OpenOffers == 0, "the joiner's pick did not reach the host:\n" + string.Join("\n", joiner.Since(mark)));
            // Entries are "hash name": Except leaves only the new drop, and the substring removes
            // the hash part, leaving the name.
            Assert.Equal(new[] { second }, DroppedPowerups().Except(dropped).Select(n => n.Substring(n.IndexOf(' ') + 1)));
        }

        [Fact]
        public void J36_TheJoinerPicksUpTheHostsCodeAndOneAppliedByHandOnThePanel()
        {
            var joiner = pair.Ensure(game);
            Assert.True(WorldCode.IsValid(pair.StartCode));
            Assert.Contains(game.LogSince(pair.HostMark), l => l.Contains("World code " + pair.StartCode + " (new world)."));
            // The joiner reads the code from the host's chat.
            Assert.NotNull(joiner.WaitFor(0, "World code " + pair.StartCode + " (chat).", 5f));

            string code = NewCode();
            int mark = joiner.Mark;
            game.Run("key F8");
            // Typed in lower case, yet the confirmation and WorldCode.Active show the code as
            // generated.
            game.Run("type " + code.ToLowerInvariant());
            game.Run("click Apply Code");
            Assert.Contains("World code " + code + " applied.", Shell.Screen());
            game.Run("key F8");
            Assert.Equal(code, WorldCode.Active);
            Assert.NotNull(joiner.WaitFor(mark, "World code " + code + " (chat).", 10f));
        }

        [Fact]
        public void J36_OnlyTheHostsChatSetsTheCodeAndABareCodeCounts()
        {
            var joiner = pair.Ensure(game);
            string before = WorldCode.Active, forged = NewCode();
            int mark = joiner.Mark;
            joiner.Run("chat World Code: " + forged, "Joiner: World Code: " + forged);
            GameFixture.RealTime(() => false, 1f);
            // A code in the joiner's chat leaves the host's code unchanged.
            Assert.Equal(before, WorldCode.Active);
            Assert.DoesNotContain(joiner.Since(mark), l => l.Contains("World code " + forged));

            string bare = NewCode();
            // A chat line made only of the code is enough to set it.
            game.Run("chat " + bare);
            Assert.Equal(bare, WorldCode.Active);
            Assert.NotNull(joiner.WaitFor(mark, "World code " + bare + " (chat).", 10f));
        }

        [Fact]
        public void Issue9_TheJoinerSeesTheHostsBannersAndEliteMobs()
        {
            var joiner = pair.Ensure(game);
            var def = Archetypes.Get(ArchetypeKind.InfernoLord);
            bool tools = ModConfig.DebugToolsEnabled.Value;
            ModConfig.DebugToolsEnabled.Value = true;
            try
            {
                game.Run("chat /ascendant_debug boss inferno");
                var screen = joiner.Poll("screen", def.Warning);
                Assert.Contains(def.Name.ToUpperInvariant(), screen);

                // Exactly one living elite belongs to this archetype, so its mob id can be looked
                // up.
                var elite = EliteMob.Living.Single(e => e.Def == def);
                int id = MobManager.Instance.mobs.First(m => m.Value == elite.Mob).Key;
                // The joiner must list the elite by name and id with full health.
                string line = def.Name + " #" + id + "  hp " + elite.Hitable.maxHp + "/" + elite.Hitable.maxHp;
                joiner.Poll("mobs 1000", line);
            }
            finally
            {
                // The cleanup opens the panel, kills the enemies and closes the panel again, even
                // after a failed check.
                game.Run("key F8");
                game.Run("click Kill enemies");
                game.Run("key F8");
                ModConfig.DebugToolsEnabled.Value = tools;
            }
        }

        [Fact]
        public void Issue6_TheJoinersBossBarFollowsTheSovereignUntilItFalls()
        {
            var joiner = pair.Ensure(game);
            // Bar labels from before the enrage; none may be left once it enrages.
            string[] calm = { "AWAKENING", "PHASE 1", "IMMUNE - GET AWAY!" };
            bool tools = ModConfig.DebugToolsEnabled.Value;
            ModConfig.DebugToolsEnabled.Value = true;
            try
            {
                Panel("God mode: off");
                Panel("Void Sovereign");
                // Contains on a list compares whole lines, so "VOID SOVEREIGN" must be a line of
                // its own.
                JoinerScreen(joiner, s => s.Contains("VOID SOVEREIGN") && (s.Contains("AWAKENING") || s.Contains("PHASE 1")));

                Assert.True(GameFixture.RealTime(() => RaidBoss.State == RaidState.PhaseOne, 8f), "the host's Sovereign never reached phase 1");
                Panel("Boss -25%");
                // The second cut is what sends the host's boss into its enraged state.
                Panel("Boss -25%");
                Assert.True(GameFixture.RealTime(() => RaidBoss.State == RaidState.Enraged, 10f), "the host's Sovereign never enraged");
                // The "Enraged" banner says ENRAGED too: the bar shows no earlier phase any more.
                JoinerScreen(joiner, s => s.Contains("ENRAGED") && !s.Intersect(calm).Any());

                Assert.Contains("slain", Panel("Kill boss"));
                // The bar's own "VOID SOVEREIGN" line is gone, while the banner's longer line
                // stays.
                JoinerScreen(joiner, s => s.Contains("VOID SOVEREIGN SLAIN") && !s.Contains("VOID SOVEREIGN") && !s.Contains("ENRAGED"));
            }
            finally
            {
                // Clicks Kill boss each time it checks, until the boss is gone or 10 seconds pass.
                GameFixture.RealTime(() => RaidBoss.Current == null || Panel("Kill boss").Contains("slain"), 10f);
                Panel("God mode: ON");
                ModConfig.DebugToolsEnabled.Value = tools;
            }
        }

        /// <summary>Clicks a test panel button on the host, opening the panel for it and closing it after.</summary>
        string Panel(string button)
        {
            game.Run("key F8");
            string said = game.Run("click " + button);
            game.Run("key F8");
            return said;
        }

        /// <summary>The joiner's screen lines, read again every half second until they pass the check.</summary>
        static List<string> JoinerScreen(Joiner joiner, Func<List<string>, bool> ok, float seconds = 10f)
        {
            List<string> screen = null;
            // A stopwatch keeps the time limit in real time, whatever the game clock does.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The loop also stops once the joiner has exited.
            while (clock.Elapsed.TotalSeconds < seconds && joiner.Running)
            {
                int at = joiner.Mark;
                joiner.Run("screen", null);
                // Commands run in order, so the screen is all printed once this answer comes.
                joiner.Run("done", "Unknown command 'done'");
                // The lines since the mark hold the screen output and the answer to "done".
                screen = joiner.Since(at);
                if (ok(screen)) return screen;
                GameFixture.RealTime(() => false, 0.5f);
            }
            // Assert.Fail throws, so the return after it only satisfies the compiler.
            Assert.Fail("the joiner's screen never showed it:\n" + string.Join("\n", screen ?? new List<string>()));
            return null;
        }

        // ---- the host's receive paths, fed real packets as the network would hand them over ----

        static void ToHost(int seat, NetOp? op, Action<Packet> write) => Deliver(ModNet.ToServerPacket, op, write, p => Server.PacketHandlers[ModNet.ToServerPacket](seat, p));

        /// <summary>
        /// Hands the packet to the local client's handler for the plugin's client packet id.
        /// </summary>
        static void ToClient(NetOp op, Action<Packet> write) => Deliver(ModNet.ToClientPacket, op, write, p => LocalClient.packetHandlers[ModNet.ToClientPacket](p));

        static void Deliver(int id, NetOp? op, Action<Packet> write, Action<Packet> handle)
        {
            byte[] bytes;
            // The packet starts with its id, then the op when there is one, then the payload
            // written by the caller.
            using (var packet = new Packet(id))
            {
                if (op != null) packet.Write((int)op);
                write(packet);
                bytes = packet.CloneBytes();
            }
            using (var received = new Packet(bytes))
            {
                // Skips the leading id, as the network layer would, before the handler reads the
                // op.
                received.ReadInt();
                handle(received);
            }
        }

        /// <summary>
        /// Counts every AbilityProjectile in the scene.
        /// </summary>
        static int Projectiles() => UnityEngine.Object.FindObjectsOfType<AbilityProjectile>().Length;

        /// <summary>"id name" of every powerup lying on the host's ground.</summary>
        static List<string> DroppedPowerups() => ItemManager.Instance.list
            .Select(p => p.Value != null ? p.Value.GetComponent<Item>() : null)
            .Where(i => i != null && !i.pickedUp && i.powerup != null)
            .Select(i => i.GetHashCode() + " " + i.powerup.name).ToList();

        static string NewCode()
        {
            string code;
            // Draws new codes until one differs from the active code, so applying it is a real
            // change.
            do code = WorldCode.Generate(); while (code == WorldCode.Active);
            return code;
        }
    }
}
