using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
