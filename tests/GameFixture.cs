using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Configuration;
using MuckAscendant.Core;
using MuckAscendant.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MuckAscendant.Tests
{
    /// <summary>
    /// The plugin is static, so one game with the plugin loaded the way host/ loads it serves every test. Tests
    /// drive it with the start's own commands.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public GameFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "muckascendant-tests-" + Guid.NewGuid().ToString("N"));
            Port = FreePort();
            Shell = new Shell(Root, Port, "Player");
            Shell.Start();
        }

        public string Root { get; }
        public int Port { get; }
        public Shell Shell { get; }

        public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "MuckAscendant.cfg");

        public string Run(string command) => Shell.Execute(command);

        public int LogMark
        {
            get { lock (Shell.Log) return Shell.Log.Count; }
        }

        public List<string> LogSince(int mark)
        {
            lock (Shell.Log) return Shell.Log.Skip(mark).ToList();
        }

        /// <summary>A hosted match on a known island, started if none runs.</summary>
        public void InMatch(int seed = 42)
        {
            if (!Session.InGame)
            {
                InMenu();
                Run("host " + seed);
            }
            Assert.True(Session.InGame, "the match did not start");
        }

        public void InMenu()
        {
            if (GameManager.instance != null) Run("leave");
            Assert.Null(GameManager.instance);
        }

        public void Dispose()
        {
            Run("quit");
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the start program as its own process (a fresh game root), feeding it commands.</summary>
        public static string RunHost(string root, string args, params string[] commands)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "MuckAscendant.Host.dll");
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" --root \"" + root + "\" " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            foreach (string command in commands) process.StandardInput.WriteLine(command);
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(120000), "the start program did not end");
            return output.Result + errors.Result;
        }

        /// <summary>Steps this instance's frames in real time (as while another instance is connected) until done; false after the seconds.</summary>
        public static bool RealTime(Func<bool> done, float seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds >= seconds) return false;
                UnityEngine.StandIn.Step(Shell.Frame);
                Thread.Sleep((int)(Shell.Frame * 1000));
            }
            return true;
        }
    }

    /// <summary>
    /// A second instance: the start program as its own process joining the fixture's match on 127.0.0.1 with its own
    /// game root and player name. Its output is collected as it comes; waiting on it steps the host in real time.
    /// </summary>
    public sealed class Joiner : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public Joiner(string root, int port, string name)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "MuckAscendant.Host.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --root \"" + root + "\" --port " + port + " --join --name " + name)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            DataReceivedEventHandler collect = (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public bool Running => !process.HasExited;

        public int Mark
        {
            get { lock (lines) return lines.Count; }
        }

        public List<string> Since(int mark)
        {
            lock (lines) return lines.Skip(mark).ToList();
        }

        /// <summary>Steps the host in real time until a joiner line from mark on contains text; that line, or null after the seconds.</summary>
        public string WaitFor(int mark, string text, float seconds = 20f)
        {
            string found = null;
            GameFixture.RealTime(() => (found = Since(mark).FirstOrDefault(l => l.Contains(text))) != null || !Running, seconds);
            return found;
        }

        /// <summary>Types a command into the joiner and waits for a line of its answer (if one is expected); all it printed since.</summary>
        public List<string> Run(string command, string expect, float seconds = 20f)
        {
            int mark = Mark;
            process.StandardInput.WriteLine(command);
            Assert.True(expect == null || WaitFor(mark, expect, seconds) != null, "the joiner did not answer '" + command + "' with '" + expect + "':\n" + string.Join("\n", Since(mark)));
            return Since(mark);
        }

        /// <summary>Types a view command (screen, mobs, inv) again each second until it shows a line with expect; what it printed.</summary>
        public List<string> Poll(string command, string expect, float seconds = 10f)
        {
            int mark = Mark;
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds && Running)
            {
                int at = Mark;
                process.StandardInput.WriteLine(command);
                if (WaitFor(at, expect, 1f) != null) return Since(at);
            }
            Assert.Fail("the joiner's '" + command + "' never showed '" + expect + "':\n" + string.Join("\n", Since(mark)));
            return null;
        }

        /// <summary>Quits the joiner (killed if it hangs) and lets the host see it leave.</summary>
        public void Dispose()
        {
            try
            {
                process.StandardInput.WriteLine("quit");
                process.WaitForExit(5000);
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
            GameFixture.RealTime(() => !Shell.Networked, 5f);
        }
    }

    /// <summary>Settings changed for one test, put back on Dispose after leaving the test's match (its bosses and mobs).</summary>
    sealed class Settings : IDisposable
    {
        readonly GameFixture game;
        readonly List<Action> undo = new List<Action>();

        public Settings(GameFixture game)
        {
            this.game = game;
        }

        public Settings And<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            undo.Add(() => entry.Value = old);
            entry.Value = value;
            return this;
        }

        public void Dispose()
        {
            game.InMenu();
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
