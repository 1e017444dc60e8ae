/*
 * Drives the game from typed text commands, as a player would, and reports back what the player
 * would see. Start loads the plugin and boots to the main menu. After that, each Execute call
 * splits a line into a verb and its arguments and runs it through Run, which calls GameStandIn or
 * StandIn and then lets time pass through Pass. Execute then adds any chat lines not yet shown.
 * Pass and RealTimeUntil decide how game time advances: as fast as frames can be stepped, or paced
 * to the wall clock while another instance is connected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Host
{
    /// <summary>
    /// The loader's and the player's part: loads the plugin as the loader does, boots the game stand-in to its main
    /// menu, and turns typed commands into a player's input. Execute returns what the player sees of it; log lines
    /// go to the console (and LogOutput.log) as they are written and are kept in Log.
    /// </summary>
    public sealed class Shell
    {
        /// <summary>
        /// Length of one stepped frame in seconds, giving 30 frames per second; when paced, each
        /// frame also sleeps (int)(Frame * 1000) = 33 ms.
        /// </summary>
        public const float Frame = 1f / 30f;

        /// <summary>
        /// The lines printed by the help command, one per verb that Run handles.
        /// </summary>
        static readonly string[] Help =
        {
            "host [seed]            host a match from the main menu (Play, Start Game)",
            "join [port]            join the match hosted on 127.0.0.1 (default: --port)",
            "leave                  leave the match for the main menu",
            "quit                   quit the game",
            "wait <seconds>         let time pass (a day passes on its own)",
            "key <KeyCode>          press a key for one frame (F8, Escape, Alpha1, Mouse1 ...)",
            "pause                  open the pause menu (Escape)",
            "rightclick             press the right mouse button",
            "click <label>          click the button showing that label (IMGUI window or menu)",
            "type <text>            type into the focused text field",
            "chat <line>            send a chat line or /command",
            "use <kind>             use the nearest chest, shrine, wheel, part, station, item, powerup ...",
            "attack                 attack the nearest mob (a held bow aims at it, a flyer too, within its range)",
            "hit <name>             swing the held tool at the nearest tree, rock or ore of that name",
            "slot <1-7>             select a hotbar slot",
            "craft <station> <item> craft at a station (Workbench, Anvil, Fletching Table, Furnace, hand ...)",
            "recipes <station>      list what a station offers",
            "build <item>           place a buildable item in front of the player",
            "put <kind> <item> <n>  put items into the nearest container (furnace, cauldron, chest)",
            "take <kind>            take everything from the nearest container",
            "container <kind>       show the nearest container's cells",
            "equip <item>           wear a carried armour piece",
            "give <item> [n]        put items into the inventory (stand-in convenience)",
            "powerup <name>         pick up a powerup (stand-in convenience)",
            "spawn <creature>       a creature (Cow, Goblin ...) in front of the player (host; stand-in convenience)",
            "screen                 the texts on screen",
            "inv                    the inventory, the armour cells with their backgrounds",
            "mobs [radius]          nearby mobs with hp (and size, when scaled)",
            "status                 day, health, cursor and pause, position, other players",
            "objects [text]         the live scene objects whose name holds the text (effects, hazards ...), counted",
            "world                  what the island holds: objects by name, the island hash, the ship",
            "log [n]                the last n log lines",
        };

        /// <summary>
        /// Made absolute once in the constructor, so the directory and paths set in Start do not
        /// depend on the working directory at that time.
        /// </summary>
        readonly string root;
        /// <summary>
        /// Used as the port given to GameStandIn before boot, and as the join command's default
        /// target.
        /// </summary>
        readonly int port;
        readonly string playerName;
        /// <summary>
        /// How many chat lines Execute has already returned; only lines past this count are
        /// appended to later output.
        /// </summary>
        int chatSeen;

        /// <summary>
        /// Only stores its settings; nothing is created or booted until Start.
        /// </summary>
        public Shell(string root, int port, string playerName)
        {
            this.root = Path.GetFullPath(root);
            this.port = port;
            this.playerName = playerName;
        }

        /// <summary>Every log line written since Start.</summary>
        public List<string> Log { get; } = new List<string>();

        /// <summary>
        /// Set only by the first quit command; it lets that command run the shutdown just once.
        /// </summary>
        public bool Quit { get; private set; }

        /// <summary>True while another instance is connected: time must then pass in real time on both.</summary>
        public static bool Networked => GameNetwork.ConnectedToHost || Server.clients.Values.Any(c => c.Connected && !c.local);

        /// <summary>What the loader and the game do at start: the plugin first, then the main menu.</summary>
        public void Start()
        {
            // The directory must exist before Paths and the persistent data path point into it.
            Directory.CreateDirectory(root);
            Paths.SetGameRoot(root);
            StandIn.SetPersistentDataPath(Path.Combine(root, "PersistentData"));
            // The handler takes the same lock as the log command, so a line added while the log is
            // being read cannot corrupt the list.
            BepInEx.Logging.Logger.LineWritten += line => { lock (Log) Log.Add(line); };
            // The paths above are set before the plugin loads and the port before boot, so
            // anything read during loading or boot already points under root.
            Chainloader.Load(typeof(AscendantPlugin));
            GameStandIn.Port = port;
            GameStandIn.Boot(playerName);
            // Half a second of frames lets the main menu come up before the first command.
            Pass(0.5f);
        }

        /// <summary>One real-time frame while no command comes.</summary>
        public void Idle()
        {
            // A single step with no sleep; any pacing between calls is left to the caller.
            StandIn.Step(Frame);
        }

        public string Execute(string line)
        {
            // Collects every line the command produces; the lines are joined with the platform
            // newline at the end.
            var output = new List<string>();
            string text = (line ?? "").Trim();
            int space = text.IndexOf(' ');
            // Only the verb is lowercased; the rest keeps its case for labels, item names and
            // text. For example, "  Craft  Workbench Wood Axe " gives verb "craft" and rest
            // "Workbench Wood Axe".
            string verb = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : text.Substring(space + 1).Trim();
            try
            {
                // A missing argument, such as "wait" with no number, reads words[0] from an empty
                // array and throws IndexOutOfRangeException. That error, and bad numbers or key
                // names, are caught below and turned into one output line. Any other exception
                // reaches the caller.
                Run(verb, rest, output);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                output.Add("Could not do '" + text + "': " + e.Message);
            }
            // Chat is collected after every command, even an empty line, so pressing Enter alone
            // still shows new chat.
            var chat = GameStandIn.ChatView(chatSeen);
            if (GameStandIn.ChatCount < chatSeen) chatSeen = 0;
            chatSeen = GameStandIn.ChatCount;
            output.AddRange(chat.Select(c => "[chat] " + c));
            return string.Join(Environment.NewLine, output);
        }

        void Run(string verb, string rest, List<string> output)
        {
            // Runs of spaces are dropped and an empty rest gives no words, so words.Length tells
            // how many arguments were typed.
            string[] words = rest.Length == 0 ? new string[0] : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "":
                    break;
                case "help":
                    output.AddRange(Help);
                    break;
                case "host":
                    // With no seed the value -1 is passed. The reply reports only whether hosting
                    // began; the game may still be loading.
                    output.Add(GameStandIn.HostMatch(words.Length > 0 ? int.Parse(words[0], CultureInfo.InvariantCulture) : -1)
                        ? "Hosting a match." : "Not in the main menu.");
                    // Steps frames for up to 30 seconds of game time until the session is in game;
                    // a timeout is not reported.
                    StandIn.RunUntil(() => Session.InGame, 30f, Frame);
                    Pass(0.5f);
                    break;
                case "join":
                    int to = words.Length > 0 ? int.Parse(words[0], CultureInfo.InvariantCulture) : port;
                    if (!GameStandIn.JoinMatch(to))
                    {
                        output.Add("Could not join 127.0.0.1:" + to + ".");
                        break;
                    }
                    output.Add("Joining 127.0.0.1:" + to + " ...");
                    // Always paced to the wall clock, whether or not Networked is already true,
                    // and gives up after 60 real seconds.
                    RealTimeUntil(() => Session.InGame, 60f);
                    Pass(0.5f);
                    break;
                case "leave":
                    GameStandIn.Leave();
                    Pass(0.5f);
                    break;
                case "quit":
                    if (!Quit)
                    {
                        Quit = true;
                        StandIn.Quit();
                        GameNetwork.Shutdown();
                    }
                    break;
                case "wait":
                    // Parsed with the invariant culture, so "wait 2.5" means two and a half
                    // seconds on any system locale.
                    Pass(float.Parse(words[0], CultureInfo.InvariantCulture));
                    break;
                case "key":
                    // Key names match without regard to case, so "key f8" works. An unknown name
                    // throws ArgumentException, which Execute reports.
                    StandIn.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), words[0], true));
                    Pass(0.2f);
                    break;
                case "pause":
                    StandIn.PressKey(KeyCode.Escape);
                    Pass(0.2f);
                    break;
                case "rightclick":
                    StandIn.PressMouse(1);
                    Pass(0.2f);
                    break;
                case "click":
                    output.Add(Click(rest) ? "Clicked '" + rest + "'." : "No button '" + rest + "' on screen.");
                    break;
                case "type":
                    StandIn.Type(rest);
                    Pass(0.2f);
                    break;
                case "chat":
                    GameStandIn.Chat(rest);
                    Pass(0.2f);
                    break;
                case "use":
                    output.Add(GameStandIn.UseNearest(rest));
                    Pass(0.3f);
                    break;
                case "attack":
                    output.Add(GameStandIn.AttackNearestMob());
                    Pass(0.3f);
                    break;
                case "hit":
                    output.Add(GameStandIn.HitNearestResource(rest));
                    Pass(0.3f);
                    break;
                case "slot":
                    // Converts the player's 1-based slot number to a 0-based index: "slot 1"
                    // selects index 0.
                    GameStandIn.SelectHotbar(int.Parse(words[0], CultureInfo.InvariantCulture) - 1);
                    Pass(0.2f);
                    break;
                case "craft":
                    // The first word is the station and the remaining words form the item; for
                    // example, "Workbench Wood Axe" gives station "Workbench" and item "Wood Axe".
                    output.Add(GameStandIn.CraftAt(words[0], string.Join(" ", words.Skip(1))));
                    Pass(0.2f);
                    break;
                case "recipes":
                    output.AddRange(GameStandIn.RecipesAt(rest));
                    break;
                case "build":
                    output.Add(GameStandIn.Build(rest));
                    Pass(0.2f);
                    break;
                case "put":
                    // First word is the container kind, last word is the count, and the words
                    // between are the item. For example, "furnace Iron Ore 3" gives kind
                    // "furnace", item "Iron Ore" and count 3.
                    output.Add(GameStandIn.PutInto(words[0], string.Join(" ", words.Skip(1).Take(words.Length - 2)), int.Parse(words[words.Length - 1], CultureInfo.InvariantCulture)));
                    Pass(0.2f);
                    break;
                case "take":
                    output.Add(GameStandIn.TakeFrom(rest));
                    Pass(0.2f);
                    break;
                case "container":
                    output.Add(GameStandIn.ContainerView(rest));
                    break;
                case "equip":
                    output.Add(GameStandIn.Equip(rest));
                    Pass(0.2f);
                    break;
                case "give":
                    // The last word counts as an amount only when it is an integer and some other
                    // word comes before it. So "Wood 5" gives 5 Wood, "Wood" gives 1, and "5"
                    // alone is taken as an item named "5".
                    bool counted = words.Length > 1 && int.TryParse(words[words.Length - 1], out int amount);
                    output.Add(GameStandIn.GiveItem(string.Join(" ", counted ? words.Take(words.Length - 1) : words), counted ? int.Parse(words[words.Length - 1]) : 1));
                    Pass(0.2f);
                    break;
                case "powerup":
                    output.Add(GameStandIn.GivePowerup(rest));
                    Pass(0.2f);
                    break;
                case "spawn":
                    output.Add(GameStandIn.SpawnCreature(rest));
                    Pass(0.2f);
                    break;
                case "screen":
                    output.AddRange(Screen());
                    break;
                case "inv":
                    output.AddRange(GameStandIn.InventoryView());
                    break;
                case "mobs":
                    // Without an argument, the view uses a radius of 60.
                    output.AddRange(GameStandIn.MobsView(words.Length > 0 ? float.Parse(words[0], CultureInfo.InvariantCulture) : 60f));
                    break;
                case "status":
                    output.AddRange(GameStandIn.StatusView());
                    break;
                case "objects":
                    // With an empty rest, IndexOf("") is 0 for every name, so all active objects
                    // are listed.
                    var names = UnityEngine.Object.FindObjectsOfType<GameObject>().Select(o => o.name)
                        .Where(n => n.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    output.Add(names.Count + " active object(s)" + (rest.Length > 0 ? " named like '" + rest + "'" : "") + ":");
                    // Identical names collapse into one line with their count, sorted by name,
                    // such as "  Tree x12".
                    output.AddRange(names.GroupBy(n => n).OrderBy(g => g.Key).Select(g => "  " + g.Key + " x" + g.Count()));
                    break;
                case "world":
                    output.Add(WorldStandIn.GenerationSummary());
                    break;
                case "log":
                    // Shows the last 20 lines by default; asking for more lines than exist shows
                    // the whole log.
                    int n = words.Length > 0 ? int.Parse(words[0], CultureInfo.InvariantCulture) : 20;
                    lock (Log) output.AddRange(Log.Skip(Math.Max(0, Log.Count - n)));
                    break;
                default:
                    output.Add("Unknown command '" + verb + "'. Type help.");
                    break;
            }
        }

        /// <summary>Every text a player sees: the menus' and HUD's texts and what the IMGUI windows drew last frame.</summary>
        public static List<string> Screen()
        {
            // Output order is UI texts, then menu buttons in brackets, then last frame's IMGUI
            // texts, where a text also drawn as a button is bracketed too.
            var texts = new List<string>(StandIn.FindUiTexts());
            texts.AddRange(StandIn.FindButtons().Select(b => "[" + b.Key + "]"));
            texts.AddRange(StandIn.DrawnTexts.Where(t => !string.IsNullOrEmpty(t)).Select(t => StandIn.DrawnButtons.Contains(t) ? "[" + t + "]" : t));
            return texts;
        }

        /// <summary>An IMGUI button drawn last frame first, else a menu button.</summary>
        static bool Click(string label)
        {
            // Label matching is a case-insensitive substring test against the drawn buttons. If
            // none matches, or StandIn.Click fails, the menu buttons are tried instead.
            if (StandIn.DrawnButtons.Any(b => b.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0) && StandIn.Click(label))
            {
                Pass(0.2f);
                return true;
            }
            bool clicked = StandIn.ClickButton(label);
            // Time passes even when nothing was clicked, so each click command takes the same
            // time.
            Pass(0.2f);
            return clicked;
        }

        /// <summary>Lets time pass: simulated as fast as it goes alone, in real time while another instance is connected.</summary>
        public static void Pass(float seconds)
        {
            // Networked is checked on every call, so pacing switches as soon as another instance
            // connects or leaves. With a condition that is never true, the loop runs the full
            // span: 0.5 s is roughly 15 paced frames.
            if (Networked) RealTimeUntil(() => false, seconds);
            else StandIn.Run(seconds, Frame);
        }

        /// <summary>
        /// Steps and sleeps frame by frame until done returns true, returning true; it returns
        /// false when the wall-clock limit passes or the game has quit. The condition is tested
        /// before any step, so one that already holds costs no frame. The Stopwatch measures real
        /// time, so slow steps shorten the number of frames rather than stretching the wait.
        /// </summary>
        static bool RealTimeUntil(Func<bool> done, float seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds >= seconds || StandIn.IsQuit) return false;
                StandIn.Step(Frame);
                Thread.Sleep((int)(Frame * 1000));
            }
            return true;
        }
    }
}
