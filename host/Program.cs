using System;
using System.Collections.Concurrent;
using System.Threading;

namespace MuckAscendant.Host
{
    // dotnet run --project host -- [--root DIR] [--port N] [--join] [--name NAME]
    // Reads one command a line from standard input (see `help`) while the game runs in real time.
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = "run/host";
            int port = 27015;
            bool join = false;
            string name = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--root": root = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--join": join = true; break;
                    case "--name": name = args[++i]; break;
                    default:
                        Console.Error.WriteLine("Unknown argument " + args[i] + ". Usage: [--root DIR] [--port N] [--join] [--name NAME]");
                        return 2;
                }
            }
            var shell = new Shell(root, port, name ?? (join ? "Joiner" : "Player"));
            shell.Start();
            Console.WriteLine(shell.Execute(join ? "join" : "screen"));

            // Lines are read on their own thread so the game keeps running while nobody types.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (!shell.Quit)
            {
                if (lines.TryTake(out string command, (int)(Shell.Frame * 1000)))
                {
                    string output = shell.Execute(command);
                    if (output.Length > 0) Console.WriteLine(output);
                }
                else if (lines.IsCompleted)
                {
                    break;
                }
                else
                {
                    shell.Idle();
                }
            }
            shell.Execute("quit");
            return 0;
        }
    }
}
