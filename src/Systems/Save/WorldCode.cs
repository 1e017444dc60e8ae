using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using MuckAscendant.Core;

namespace MuckAscendant.Systems.Save
{
    // Every match has a short code of three letters and three digits ("CAG881"), stored in the save.
    //
    // Sources:
    //   host    takes the code of the loaded save, or generates a fresh one, and shares it as a chat
    //           line ("World Code: CAG881");
    //   friend  reads that line from its host;
    //   anyone  may type one by hand.
    // Only chat from the host (or, on a friend, from the mod itself) is read; besides the exact line,
    // a bare code as the whole message is accepted as well.
    public static class WorldCode
    {
        public const int Length = 6;
        public const string LinePrefix = "World Code: ";
        private const int HostClientId = 0;

        /// <summary>
        /// Only uppercase matches; Clean uppercases typed input first.
        /// </summary>
        private static readonly Regex Exact = new Regex("^[A-Z]{3}[0-9]{3}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookahead rejects a longer token such as "CAG8812" rather than taking its first six
        /// characters. Text before "World Code:" is allowed.
        /// </summary>
        private static readonly Regex Announced = new Regex(
            "World Code:\\s*([A-Z]{3}[0-9]{3})(?![A-Za-z0-9])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Rich-text tags are stripped before matching, so a code wrapped in tags is still found.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.CultureInvariant);
        private static readonly Random random = new Random(Guid.NewGuid().GetHashCode());

        // The code this side is playing on; null before any world is running.
        public static string Active { get; private set; }

        // Fires once per change with the new code (which may be null when the session ends).
        public static event Action<string> Changed;

        public static void Init()
        {
            Session.Ended += delegate { Set(null, null); };
            ModNet.PeerReady += OnPeerReady;
        }

        // ---- codes ---------------------------------------------------------

        public static bool IsValid(string code)
        {
            return code != null && Exact.IsMatch(code);
        }

        // Player input: the first six letters and digits, uppercased.
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder builder = new StringBuilder(Length);
            string upper = text.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (builder.Length >= Length) break;
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) builder.Append(c);
            }
            return builder.ToString();
        }

        // A fresh code no local save uses; after a thousand attempts a taken one is accepted.
        public static string Generate()
        {
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            Log.Guard("Collect world codes", delegate
            {
                foreach (SaveSlotInfo slot in SaveStore.List())
                    if (IsValid(slot.WorldCode)) taken.Add(slot.WorldCode);
                foreach (string known in ClientSaves.Codes()) taken.Add(known);
            });

            char[] code = new char[Length];
            for (int attempt = 0; ; attempt++)
            {
                // There are 26³ × 10³ = 17,576,000 possible codes.
                for (int i = 0; i < 3; i++) code[i] = (char)('A' + random.Next(26));
                for (int i = 3; i < Length; i++) code[i] = (char)('0' + random.Next(10));
                string candidate = new string(code);
                // attempt > 1000 ends the loop, so Generate always returns.
                if (!taken.Contains(candidate) || attempt > 1000) return candidate;
            }
        }

        private static void Set(string code, string source)
        {
            // Setting the same code again fires nothing.
            if (code == Active) return;
            Active = code;
            if (code != null) Log.Info("World code " + code + " (" + source + ").");
            if (Changed == null) return;
            // Each handler is called on its own, so one that throws does not stop the rest from
            // running.
            foreach (Delegate d in Changed.GetInvocationList())
            {
                Action<string> handler = (Action<string>)d;
                Log.Guard("World code -> " + handler.Method.DeclaringType?.Name, delegate { handler(code); });
            }
        }

        // The host's code for the match that just started: the one its save carries, or a fresh one
        // otherwise.
        public static void BeginMatch(bool host, JsonObject loadedSave)
        {
            // Active is cleared without firing Changed, so Set below still notifies when the save
            // carries the previous match's code. A friend stays null until chat supplies a code.
            Active = null;
            if (!host) return;

            string loaded = loadedSave != null ? loadedSave.Str("worldCode", null) : null;
            if (IsValid(loaded)) { Set(loaded, "loaded save"); return; }

            Set(Generate(), loadedSave != null ? "new code for an older save" : "new world");
        }

        public static string Line(string code)
        {
            return LinePrefix + code;
        }

        // ---- sharing a host's code with its friends -------------------------

        private static void OnPeerReady(int client, int protocol)
        {
            // Only the newly ready peer gets the line.
            if (!Session.IsHost || !IsValid(Active)) return;
            ModNet.SendChatLine(client, Line(Active));
        }

        // Sends the host's code to every modded peer and to itself.
        public static void AnnounceToAll()
        {
            if (!Session.IsHost || !IsValid(Active) || Server.clients == null) return;
            List<int> peers = new List<int>();
            foreach (KeyValuePair<int, Client> pair in Server.clients)
                if (pair.Value != null && pair.Value.player != null && ModNet.PeerProtocol(pair.Key) > 0) peers.Add(pair.Key);
            int localId = LocalClient.instance != null ? LocalClient.instance.myId : -1;
            // The host's own id is added so the line also reaches its own chat.
            if (!peers.Contains(localId)) peers.Add(localId);
            foreach (int client in peers) ModNet.SendChatLine(client, Line(Active));
        }

        public static string ApplyManual(string text)
        {
            string code = Clean(text);
            // Input is cleaned first, so "cag-881" is accepted as "CAG881".
            if (!IsValid(code)) return "A world code is 3 letters and 3 digits, for example CAG881.";
            if (!Session.InGame) return "Join a match first.";
            if (code == Active) return "World code " + code + " is already active.";

            Set(code, "entered by hand");
            // A friend only changes its own code; only a host announces it.
            if (Session.IsHost) AnnounceToAll();
            return "World code " + code + " applied.";
        }

        // ---- reading a host's code from chat --------------------------------

        [HarmonyPatch(typeof(ChatBox), "AppendMessage")]
        private static class AppendMessagePatch
        {
            private static void Postfix(int fromUser, string message)
            {
                // The exception is caught here so it does not reach the game's chat code.
                try { Detect(fromUser, message); }
                catch (Exception e) { Log.PatchFailed("ChatBox.AppendMessage", e); }
            }
        }

        private static void Detect(int fromUser, string message)
        {
            if (string.IsNullOrEmpty(message)) return;

            // A host trusts only itself: a friend's "World Code: XXX" must not restamp its save. A
            // friend trusts only its host and the lines without a sender.
            bool isHost = Session.IsHost;
            if (isHost ? fromUser != HostClientId : (fromUser != -1 && fromUser != HostClientId)) return;

            // Trimming lets a bare code with surrounding spaces match Exact.
            string plain = Tags.Replace(message, "").Trim();
            string found = null;
            Match match = Announced.Match(plain);
            if (match.Success) found = match.Groups[1].Value;
            else if (Exact.IsMatch(plain)) found = plain;
            // A line carrying the active code stops here, so a host's own announcement read back
            // from chat does not trigger another one.
            if (found == null || found == Active) return;

            Set(found, "chat");
            // A host that picks up a new code from its own chat shares it with everyone.
            if (isHost && Session.InGame) AnnounceToAll();
        }
    }
}
