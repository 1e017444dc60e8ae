using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using MuckAscendant.Core;
using MuckAscendant.Systems;
using MuckAscendant.Systems.PostGame;
using MuckAscendant.UI;
using MuckAscendant.WorldGen;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// Host-authoritative save and resume.
    ///
    /// The host writes one file per save slot. One file holds the whole session - the
    /// settings, every player, the world and the monsters.
    ///
    /// Other players send their state to the host periodically, when a save is asked for
    /// and when they leave.
    ///
    /// Resuming: once the world has generated, the host restores the clock, removed and
    /// damaged objects, buildings, storage and the ship, then the players, and the
    /// monsters last.
    /// </summary>
    public sealed class SaveSession : MonoBehaviour
    {
        const int RestoreDone = 1;
        const int RestoreFailed = 2;
        /// <summary>
        /// The longest RestoreWorld waits for connected players before it spawns the monsters.
        /// </summary>
        const float WaitForPlayersSeconds = 12f;
        const float ClientRestoreTimeout = 25f;
        /// <summary>
        /// The delay after a new day before the auto-save is tried.
        /// </summary>
        const float AutoSaveDelay = 3f;

        static JsonObject loaded;
        static JsonObject lastDocument;
        static bool slotLocked;
        static Phase phase;
        static float graceUntil;
        static bool saving;
        static int requestId;
        static bool resumedMatch;
        static bool hostSupportsSaves;
        static bool localReady;
        static bool clientRestoring;
        static float clientRestoreDeadline = -1f;
        float nextPush;

        public static SaveSession Instance { get; private set; }

        // Resume.
        public static string PendingSlot { get; private set; }
        public static JsonObject PendingDoc { get; private set; }
        /// <summary>
        /// Reads 0 when nothing is pending or the save has no meta.
        /// </summary>
        public static int PendingDay { get { return PendingDoc == null || PendingDoc.Obj("meta") == null ? 0 : PendingDoc.Obj("meta").Int("day", 0); } }

        // The slot this match is saving to: the one it resumed, or a new one once it first saves.
        public static string ActiveSlot { get; private set; }
        public static bool Restoring
        {
            // On the host this is true from resume until the phase reaches Done. Clients rely on
            // the flag set from the lobby and RestoreState.
            get { return Session.IsHost ? loaded != null && phase != Phase.Done : clientRestoring; }
        }
        /// <summary>
        /// The grace after a restore counts as protected too, so damage stays blocked until
        /// graceUntil.
        /// </summary>
        public static bool Protected { get { return Restoring || UnityEngine.Time.unscaledTime < graceUntil; } }
        public static bool IsSaving { get { return saving; } }

        enum Phase { None, World, Players, Living, Done }

        // What the host must restore once the match is up, in the order the game expects.
        sealed class RosterEntry
        {
            public JsonObject Record;       // the saved state for this player
            public Player Player;           // who currently holds this name
            public int Client = -1;         // the client id they connected as
            public bool Fresh;              // a new arrival: start them from scratch
            public bool Restored;           // their saved state has been applied
        }
        static readonly List<RosterEntry> roster = new List<RosterEntry>();

        // Clients we heard from before the roster was built.
        static readonly List<int> queuedPeers = new List<int>();

        // The protocol each peer announced, for replies that are not to everyone.
        static readonly Dictionary<int, int> peerProtocols = new Dictionary<int, int>();

        // Chest choices a restored player was still owed, offered once they are back.
        static readonly List<OwedChoice> owed = new List<OwedChoice>();

        /// <summary>
        /// One offer owed to a restored player, tied to the client and player object it was queued
        /// for.
        /// </summary>
        sealed class OwedChoice
        {
            public int Client;
            public Player Player;
            public int Count;
            public Vector3 Position;
        }

        // Snapshot collection for an in-progress save.
        static readonly HashSet<int> awaiting = new HashSet<int>();
        static float autoSaveAt = -1f;

        // --- Session -----------------------------------------------------------------

        public static void Init()
        {
            Session.Starting += OnStarting;
            Session.Ended += OnEnded;
            ModNet.PeerReady += OnPeerReady;
            ModNet.OnClient(NetOp.SnapshotRequest, ReceiveSnapshotRequest);
            ModNet.OnClient(NetOp.RestoreState, ReceiveRestoreState);
            SaveTransfer.ReceivedByHost += ReceivedByHost;
            SaveTransfer.ReceivedByPlayer += ReceivedByPlayer;
        }

        void Awake() { Instance = this; }

        // --- Resuming ----------------------------------------------------------------

        /// <summary>Read a save so the host can resume it. Nothing loads until somebody connects.</summary>
        public static bool SelectForLoad(string id, out string problem)
        {
            JsonObject doc = SaveStore.Read(id, out problem);
            if (doc == null) return false;

            PendingSlot = id;
            PendingDoc = doc;
            Log.Info("Save " + id + " selected (day " + PendingDay + ").");
            return true;
        }

        public static void CancelPending()
        {
            if (PendingDoc == null) return;
            PendingSlot = null;
            PendingDoc = null;
            Log.Info("Loading a save was cancelled.");
        }

        static void OnStarting()
        {
            ResetMatch();

            if (LocalClient.serverOwner)
            {
                if (PendingDoc != null)
                {
                    // Keeping the resumed file as lastDocument lets the first save layer over it
                    // instead of dropping what this build does not rebuild.
                    loaded = lastDocument = PendingDoc;
                    ActiveSlot = PendingSlot;
                    LoadRoster(loaded);
                    Log.Info("Resuming save " + ActiveSlot + ".");
                }
                PendingSlot = null;
                PendingDoc = null;
                hostSupportsSaves = true;
                WorldCode.BeginMatch(true, loaded);
            }
            else
            {
                PendingSlot = null;
                PendingDoc = null;
                resumedMatch = !string.IsNullOrEmpty(SaveLobby.Get("ma.save"));

                int protocol;
                // A missing or unparsable protocol counts as no save support; 3 is the lowest that
                // takes restores.
                hostSupportsSaves = int.TryParse(SaveLobby.Get("ma.protocol"), NumberStyles.Integer, CultureInfo.InvariantCulture, out protocol) && protocol >= ModNet.SaveProtocol;

                // A client only waits for a restore when the lobby names a save and the host can
                // send one.
                clientRestoring = resumedMatch && hostSupportsSaves;
                localReady = !clientRestoring;
                WorldCode.BeginMatch(false, null);
            }

            // Every player makes the same islands the host is running, or the rock, ore,
            // trees and shrines differ.
            float bossShrines, battleShrines, lootChests;
            // This runs for host and clients alike, after the match state above is set.
            if (SaveLobby.TryWorldGen(out bossShrines, out battleShrines, out lootChests)) WorldGenSettings.Set(bossShrines, battleShrines, lootChests);
        }

        static void OnEnded()
        {
            ResetMatch();
            ActiveSlot = null;
        }

        static void ResetMatch()
        {
            // A restore or save still running must not carry over into the next match.
            if (Instance != null) Instance.StopAllCoroutines();

            loaded = null; lastDocument = null; slotLocked = false;
            phase = Phase.None;
            roster.Clear(); queuedPeers.Clear(); peerProtocols.Clear(); owed.Clear();
            graceUntil = 0f; saving = false; awaiting.Clear(); autoSaveAt = -1f;
            resumedMatch = false; hostSupportsSaves = false; localReady = true;
            clientRestoring = false; clientRestoreDeadline = -1f;

            WorldState.ClearPending();
        }

        // --- Update ------------------------------------------------------------------

        void Update()
        {
            WorldState.TickMobHealth();
            WorldState.TickProgress();

            if (!Session.InGame) return;

            float now = UnityEngine.Time.unscaledTime;

            if (Session.IsHost)
            {
                // Restore once the world has finished generating.
                if (loaded != null && phase == Phase.None && WorldState.GenerationEnd >= 0)
                    StartCoroutine(RestoreWorld());

                // Owed chest choices are offered as soon as their player is back.
                if (phase == Phase.Done || loaded == null) OfferOwedChoices();

                if (autoSaveAt > 0f && now >= autoSaveAt)
                {
                    autoSaveAt = -1f;
                    string blocked = BlockedReason(false);
                    if (blocked == null) StartCoroutine(SaveRoutine(false, false));
                    else Log.Info("Auto-save skipped: " + blocked + ".");
                }
                return;
            }

            if (clientRestoring)
            {
                // The deadline starts on the first in-game frame. After 25 s the client plays on
                // unrestored.
                if (clientRestoreDeadline < 0f) clientRestoreDeadline = now + ClientRestoreTimeout;
                else if (now >= clientRestoreDeadline)
                {
                    Log.Warn("The host did not finish restoring the saved world in time; playing on.");
                    clientRestoring = false;
                    localReady = true;
                }
            }

            if (localReady && hostSupportsSaves && now >= nextPush)
            {
                // The first pass after the timer is zero only schedules the next push and does not
                // send one. After that a snapshot goes every SnapshotPushSeconds while the player
                // is ready.
                if (nextPush > 0f) PushSnapshot();
                nextPush = now + ModConfig.SnapshotPushSeconds.Value;
            }
        }

        // --- Players -----------------------------------------------------------------

        static void LoadRoster(JsonObject doc)
        {
            roster.Clear();
            JsonArray players = doc.Arr("players");
            if (players == null) return;

            foreach (JsonNode node in players.Items)
            {
                JsonObject record = node as JsonObject;
                if (record != null) roster.Add(new RosterEntry { Record = record });
            }
        }

        static bool Connected(RosterEntry entry)
        {
            // A record counts as connected only while its client id still maps to the same player
            // object.
            return entry.Client >= 0 && entry.Player != null && ModNet.PlayerOf(entry.Client) == entry.Player;
        }

        static RosterEntry EntryOf(int client)
        {
            Player p = ModNet.PlayerOf(client);
            if (p == null) return null;

            foreach (RosterEntry e in roster)
                if (e.Client == client && e.Player == p) return e;
            return null;
        }

        static string SteamIdOf(Player player)
        {
            // A missing or zero Steam id becomes "", which the identity match ignores.
            ulong id = player == null ? 0UL : player.steamId.Value;
            return id == 0UL ? "" : id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Who connected as this client: matched to a saved record by identity, then by
        /// name, or else given a fresh record.
        /// </summary>
        static RosterEntry Claim(int client)
        {
            RosterEntry existing = EntryOf(client);
            if (existing != null) return existing;

            Player player = ModNet.PlayerOf(client);
            if (player == null) return null;

            // Only match an identity when exactly one connection and one saved record agree
            // on it.
            string id = SteamIdOf(player);
            RosterEntry found = null;
            if (id.Length > 0)
            {
                int connections = 0;
                if (Server.clients != null)
                    foreach (Client c in Server.clients.Values)
                        if (c != null && c.player != null && SteamIdOf(c.player) == id) connections++;

                int records = 0; RosterEntry unclaimed = null;
                foreach (RosterEntry e in roster)
                {
                    if (e.Record.Str("steamId", "") != id) continue;
                    records++;
                    if (!Connected(e)) unclaimed = e;
                }
                // Exactly one connection and one saved record must share this id, or the name
                // match below decides. If that single record is already held by a connected
                // player, unclaimed stays null and the name match decides as well.
                if (connections == 1 && records == 1) found = unclaimed;
            }

            if (found == null)
            {
                string name = player.username ?? "";
                foreach (RosterEntry e in roster)
                {
                    if (Connected(e) || !string.Equals(e.Record.Str("name", ""), name, StringComparison.OrdinalIgnoreCase)) continue;
                    // Among unconnected records with this name, a record whose steamId equals this
                    // player's wins. Otherwise the first one found stays. A player with no id ("")
                    // prefers records saved without one.
                    if (found == null || e.Record.Str("steamId", "") == id) found = e;
                }
            }

            if (found == null)
            {
                found = new RosterEntry { Record = new JsonObject(), Fresh = true };
                roster.Add(found);
            }

            found.Client = client;
            found.Player = player;
            // The record always takes the current Steam id and sanitised name, so the next save
            // matches by these.
            found.Record.Set("steamId", id);
            found.Record.Set("name", Sanitize(player.username, "Player"));
            return found;
        }

        // --- Restore -----------------------------------------------------------------

        static void OnPeerReady(int client, int protocol)
        {
            if (!Session.IsHost) return;
            peerProtocols[client] = protocol;

            bool isHost = LocalClient.instance != null && client == LocalClient.instance.myId;
            if (isHost)
            {
                // With no save loaded the host is bound at once. With a save, RestoreWorld binds
                // the host after the world is back.
                if (loaded == null) { RosterEntry entry = Claim(client); if (entry != null) entry.Restored = true; }
                return;
            }

            if (loaded != null)
            {
                // The host is mid-restore: hold the player until their slot is known.
                if (phase == Phase.None || phase == Phase.World) { if (!queuedPeers.Contains(client)) queuedPeers.Add(client); return; }
            }

            RestorePlayer(client, protocol);
        }

        /// <summary>
        /// Send this player the world and their saved state, or tell them why it cannot
        /// be restored.
        /// </summary>
        static void RestorePlayer(int client, int protocol)
        {
            RosterEntry entry = Claim(client);
            if (entry == null) return;

            // Arriving into a fresh world: nothing to resume.
            if (loaded == null)
            {
                entry.Restored = true;
                return;
            }

            // The save did not match the generated world: nothing is restored for them.
            if (slotLocked)
            {
                entry.Restored = true;
                // Only protocol 3 and later understand RestoreState; older players are just marked
                // restored.
                if (protocol >= ModNet.SaveProtocol) SendRestoreState(client, RestoreFailed);
                return;
            }

            // Players too old to take their state get the clean answer instead of a hang.
            if (protocol < ModNet.SaveProtocol)
            {
                entry.Restored = true;
                LocalNotice(entry.Player.username + " uses an older Muck Ascendant; their saved state was not restored.");
                return;
            }

            // World first, then their own state.
            SaveTransfer.SendToPlayer(client, TransferKind.WorldSync, Json.Write(WorldState.CaptureSync(phase == Phase.Done), false));

            // A fresh player still gets told so.
            JsonObject record = entry.Fresh ? new JsonObject().Set("fresh", true) : entry.Record;
            SaveTransfer.SendToPlayer(client, TransferKind.PlayerRestore, Json.Write(record, false));

            if (!entry.Fresh)
            {
                int[] powerups = PlayerState.PowerupCounts(entry.Record);
                // Stats and powerups are set on the host copy of the player here. The client
                // applies its own record from the transfer.
                if (powerups != null) entry.Player.powerups = powerups;      // Player.Start has already run.
                PlayerState.ApplyStats(entry.Player, entry.Record.Obj("stats"));
                QueueOwed(entry);
            }

            SaveHooks.RaisePlayerRestored(client);

            // A player who arrives after the restore missed its announcement.
            if (phase == Phase.Done) SendRestoreState(client, RestoreDone);
            entry.Restored = true;

            Log.Info("Restored " + entry.Player.username + (entry.Fresh ? " (new to this save, starts fresh)." : "."));
        }

        static void QueueOwed(RosterEntry entry)
        {
            // Counts are held to 0-4. A saved 7 offers 4; a missing, zero or negative count queues
            // nothing.
            int count = Mathf.Clamp(entry.Record.Int("owed", 0), 0, 4);
            if (count <= 0) return;

            Vector3 at;
            // Without a saved position the choices are offered where the player stands now.
            if (!SaveKeys.ReadVector(entry.Record.Arr("pos"), out at)) at = entry.Player.pos;
            owed.Add(new OwedChoice { Client = entry.Client, Player = entry.Player, Count = count, Position = at });
        }

        static void OfferOwedChoices()
        {
            if (owed.Count <= 0) return;

            // The list is emptied before offering. A choice whose client now belongs to another
            // player, or to nobody, is dropped, not retried.
            OwedChoice[] batch = owed.ToArray();
            owed.Clear();

            foreach (OwedChoice choice in batch)
            {
                if (ModNet.PlayerOf(choice.Client) != choice.Player) continue;
                Log.Guard("Owed chest choices", () => ChestChoices.OfferFresh(choice.Client, choice.Count, choice.Position));
            }
        }

        IEnumerator RestoreWorld()
        {
            phase = Phase.World;
            JsonObject doc = loaded;

            // A save asking for different content settings could not be reproduced, and
            // placing its things into the islands that would generate instead is worse
            // than starting fresh.
            string mismatch = WorldState.CompareFingerprint(doc.Obj("worldGen"));
            if (mismatch != null)
            {
                // Locking the slot makes BlockedReason refuse every save. Setting Done ends
                // Restoring, so play continues in the fresh world.
                slotLocked = true;
                phase = Phase.Done;
                Log.Error("The saved world does not match the generated one (" + mismatch + "). Nothing was restored and this slot will not be overwritten.");
                Banners.Local("Save Not Restored", "The island generated differently. Saving to this slot is disabled.", new Color(1f, 0.35f, 0.30f), 8f);

                // Tell the clients and release them.
                ModNet.Broadcast(NetOp.RestoreState, p => { p.Write(RestoreFailed); p.Write(0f); });
                WorldCode.AnnounceToAll();
                yield break;
            }

            JsonObject world = doc.Obj("world") ?? new JsonObject();
            // ApplyBuilds and ApplyChests add unknown entries to this array. It is written back
            // into world so a later save keeps them.
            JsonArray quarantine = world.Arr("quarantine") ?? new JsonArray();

            // The clock first, so the day that comes back is right.
            Log.Guard("Restore clock", () => WorldState.ApplyClock(world.Obj("clock"), true));
            Log.Guard("Restore removed objects", () => WorldState.ApplyRemoved(world.Arr("removed")));
            Log.Guard("Restore damaged objects", () => WorldState.ApplyDamaged(world.Arr("damaged")));

            var buildIds = new Dictionary<int, int>();
            // If ApplyBuilds throws, buildIds stays empty and ApplyChests gets no building
            // matches.
            Log.Guard("Restore buildings", () => buildIds = WorldState.ApplyBuilds(world.Arr("builds"), true, quarantine));

            // Let the placed buildings register themselves before anything is matched to
            // them.
            yield return null;
            // Two frames pass here; one was not assumed to be enough for registration.
            yield return null;

            Log.Guard("Restore storage", () => WorldState.ApplyChests(world.Arr("chests"), buildIds, quarantine));
            Log.Guard("Restore ship", () => WorldState.ApplyBoat(world.Obj("boat")));

            if (quarantine.Count > 0)
            {
                world.Set("quarantine", quarantine);
                Log.Warn("Restore: " + quarantine.Count + " saved entries refer to content this version does not know; they are kept in the file.");
            }

            SaveHooks.RestoreAll(doc.Obj("ascendant"));
            SaveHooks.RestoreExtensions(doc.Obj("extensions"));

            // The host's own player already exists.
            if (LocalClient.instance != null)
            {
                RosterEntry host = Claim(LocalClient.instance.myId);
                if (host != null)
                {
                    if (!host.Fresh)
                    {
                        PlayerState.ApplyLocal(host.Record);
                        int[] powerups = PlayerState.PowerupCounts(host.Record);
                        if (powerups != null) host.Player.powerups = powerups;
                        PlayerState.ApplyStats(host.Player, host.Record.Obj("stats"));
                        QueueOwed(host);
                    }
                    host.Restored = true;
                }
            }

            // Players who joined before their restore was possible catch up now.
            phase = Phase.Players;
            foreach (int client in queuedPeers.ToArray())
            {
                // A peer whose protocol was never recorded reads as 0, so RestorePlayer treats
                // them as too old.
                int protocol; peerProtocols.TryGetValue(client, out protocol);
                Log.Guard("Restore player " + client, () => RestorePlayer(client, protocol));
            }
            queuedPeers.Clear();

            // Give connected players a moment to be restored.
            float until = UnityEngine.Time.unscaledTime + WaitForPlayersSeconds;
            while (UnityEngine.Time.unscaledTime < until && !EveryoneRestored()) yield return null;

            // The monsters last, after every player has been restored.
            phase = Phase.Living;
            var mobIds = new Dictionary<int, int>();
            List<JsonArray> health = new List<JsonArray>();
            Log.Guard("Restore items and monsters", () => { mobIds = WorldState.SpawnLiving(world, health); });
            SaveHooks.RaiseMobsRestored(mobIds);

            // Monster health is queued here and sent to every player that can take it.
            JsonArray mobHealth = health.Count > 0 ? health[0] : new JsonArray();
            WorldState.QueueMobHealth(mobHealth);
            string mobHealthText = Json.Write(new JsonObject().Set("list", mobHealth), false);
            foreach (RosterEntry e in roster)
                if (Connected(e) && e.Client != LocalClient.instance.myId && peerProtocols.TryGetValue(e.Client, out int protocol) && protocol >= ModNet.SaveProtocol)
                    SaveTransfer.SendToPlayer(e.Client, TransferKind.MobHealth, mobHealthText);

            // Let the restored monsters settle before they can aggro.
            yield return new WaitForSecondsRealtime(1f);

            phase = Phase.Done;
            float grace = ModConfig.RestoreGraceSeconds.Value;
            ModNet.Broadcast(NetOp.RestoreState, p => { p.Write(RestoreDone); p.Write(grace); });
            Banners.Local("World Restored", "Day " + Session.Day, new Color(0.5f, 0.95f, 1f), 4f);
            WorldCode.AnnounceToAll();

            Log.Info("Save " + ActiveSlot + " restored: day " + Session.Day + ", " + mobIds.Count + " monsters.");
        }

        static bool EveryoneRestored()
        {
            // With no client table there is nobody to wait for.
            if (Server.clients == null) return true;
            int own = LocalClient.instance != null ? LocalClient.instance.myId : -1;

            foreach (KeyValuePair<int, Client> kv in Server.clients)
            {
                // The host and slots without a player do not hold up the monsters.
                if (kv.Key == own || kv.Value == null || kv.Value.player == null) continue;
                RosterEntry e = EntryOf(kv.Key);
                if (e == null || !e.Restored) return false;
            }
            return true;
        }

        // --- Restore state messages ----------------------------------------------------

        static void SendRestoreState(int client, int state)
        {
            float grace = ModConfig.RestoreGraceSeconds.Value;
            ModNet.SendTo(client, NetOp.RestoreState, p => { p.Write(state); p.Write(grace); });
        }

        static void ReceiveRestoreState(int sender, Packet packet)
        {
            // The state must be 1 or 2 and the grace 0 to 30 seconds, the ranges NetRead is asked
            // to hold the values to.
            int state = NetRead.Int(packet, 1, 2, "restore state");
            float grace = NetRead.Float(packet, 0f, 30f, "grace");
            graceUntil = UnityEngine.Time.unscaledTime + grace;
            // The host also receives its own broadcast, so the damage grace applies on the host
            // too. Only the client flags below are left to clients.
            if (Session.IsHost) return;

            clientRestoring = false;
            localReady = true;

            if (state == RestoreFailed) Banners.Local("Save Not Restored", "The host could not restore the saved world.", new Color(1f, 0.35f, 0.30f), 6f);
            else Banners.Local("World Restored", "Day " + Session.Day, new Color(0.5f, 0.95f, 1f), 4f);
        }

        static void ReceivedByPlayer(TransferKind kind, string text)
        {
            if (Session.IsHost) return;

            JsonObject doc = Json.ParseObject(text);
            switch (kind)
            {
                case TransferKind.WorldSync:
                    WorldState.ApplySync(doc);
                    // The contents depend on their buildings having spawned, so wait a
                    // frame or two for those to exist first.
                    if (Instance != null) Instance.StartCoroutine(ApplyContentsLater(doc));
                    else WorldState.ApplySyncContents(doc);
                    break;
                case TransferKind.PlayerRestore:
                    if (!doc.Bool("fresh", false)) PlayerState.ApplyLocal(doc);
                    // The client stays not ready until this arrives or the restore ends or times
                    // out. It then starts pushing snapshots.
                    localReady = true;
                    break;
                case TransferKind.MobHealth:
                    WorldState.QueueMobHealth(doc.Arr("list"));
                    break;
            }
        }

        static IEnumerator ApplyContentsLater(JsonObject world)
        {
            yield return null;
            yield return null;
            WorldState.ApplySyncContents(world);
        }

        // --- Capturing player state ----------------------------------------------------

        static void ReceiveSnapshotRequest(int sender, Packet packet)
        {
            // The request id is read to consume it; its value is not used.
            NetRead.Int(packet, 0, int.MaxValue, "request");
            if (Session.IsHost || !localReady || !Session.InGame) return;
            PushSnapshot();
            ClientSaves.OnWorldSaved();
        }

        /// <summary>
        /// Send the local player's state to the host: periodically, when a save is asked
        /// for and when leaving.
        /// </summary>
        public static void PushSnapshot(bool localRestore = false)
        {
            // A client sends nothing until its restore has finished. Otherwise its fresh starting
            // state would replace its saved record on the host.
            if (Session.IsHost || !hostSupportsSaves || !localReady) return;

            JsonObject record = PlayerState.CaptureLocal();
            if (record == null) return;
            // The host is told this state was restored locally.
            if (localRestore) record.Set("localRestore", true);

            SaveTransfer.SendToHost(TransferKind.PlayerSnapshot, Json.Write(record, false));
        }

        static void ReceivedByHost(int sender, TransferKind kind, string text)
        {
            if (kind != TransferKind.PlayerSnapshot || !Session.IsHost) return;

            RosterEntry entry = EntryOf(sender);
            // Snapshots from a client whose record is not yet bound are dropped, so they cannot
            // overwrite the saved record before it has been sent to them.
            if (entry == null || !entry.Restored)
            {
                // Their slot has not been bound yet; the next push after it will be fine.
                Log.Debug("Player state from " + sender + " ignored: that player has not been restored yet.");
                return;
            }

            JsonObject record = Json.ParseObject(text);
            bool localRestore = record.Bool("localRestore", false);

            // Identity is ours, not theirs to claim.
            string[] ours = { "steamId", "name", "stats", "owed", "lastSeenUtc", "localRestore" };
            foreach (string key in ours) record.Remove(key);

            // Quarantined entries name content this build does not know. The client never has
            // them, so they are carried over from the host's copy.
            JsonArray kept = entry.Record.Arr("quarantine");
            if (kept != null) record.Set("quarantine", kept);
            // The stats, owed choices and last-seen time are the host's to record, so its copy
            // is kept until the next save renews them.
            foreach (string key in new[] { "stats", "owed", "lastSeenUtc" })
                if (entry.Record.Has(key)) record.Set(key, entry.Record.Get(key));

            record.Set("steamId", SteamIdOf(entry.Player));
            record.Set("name", Sanitize(entry.Player.username, "Player"));

            entry.Record = record;
            // Once a snapshot arrives the player is no longer fresh and stays in the save after
            // they disconnect.
            entry.Fresh = false;
            awaiting.Remove(sender);

            if (localRestore)
            {
                int[] powerups = PlayerState.PowerupCounts(record);
                if (powerups != null) entry.Player.powerups = powerups;

                Log.Info(entry.Player.username + " restored their saved progress for world code " + (WorldCode.Active ?? "-") + ".");
            }
        }

        // --- Saving --------------------------------------------------------------------

        /// <summary>Why a save cannot be made right now, or null.</summary>
        public static string BlockedReason(bool manual)
        {
            if (!Session.IsHost) return "Only the host can save";
            if (!Session.InGame) return "Not in a match";
            if (saving) return "Already saving";
            if (Restoring) return "The world is still being restored";
            if (slotLocked) return "This save does not match the generated world";
            if (GameManager.state == GameManager.GameState.GAME_OVER) return "The match is over";
            if (GameManager.gameSettings != null && GameManager.gameSettings.gameMode == GameSettings.GameMode.VERSUS) return "Versus matches cannot be saved";
            if ((Boat.Instance != null && Boat.Instance.status == Boat.BoatStatus.Left) || EndlessMode.Phase != VoyagePhase.Ashore) return "The ship has left the island";
            // The slot limit only matters for a match that has no slot yet.
            if (ActiveSlot == null && SaveStore.Count() >= ModConfig.MaxSaveSlots.Value) return "All " + ModConfig.MaxSaveSlots.Value + " save slots are used; delete one under Continue";
            return null;
        }

        /// <summary>Save manually (F10 or the pause button). Returns an error if it cannot.</summary>
        public static string RequestSave(bool quit)
        {
            string blocked = BlockedReason(true);
            if (blocked != null) return blocked;
            if (Instance == null) return "Saving is not available";
            Instance.StartCoroutine(Instance.SaveRoutine(true, quit));
            return null;
        }

        IEnumerator SaveRoutine(bool manual, bool quit)
        {
            saving = true;
            int request = ++requestId;

            // Every client a player's state is coming back from. The host's own player is
            // the local one and is read directly.
            awaiting.Clear();
            int own = LocalClient.instance.myId;
            foreach (RosterEntry e in roster)
                if (Connected(e) && e.Client != own && e.Restored && peerProtocols.TryGetValue(e.Client, out int protocol) && protocol >= ModNet.SaveProtocol) awaiting.Add(e.Client);

            if (awaiting.Count > 0)
                ModNet.Broadcast(NetOp.SnapshotRequest, p => p.Write(request));

            // After SnapshotTimeoutSeconds the save goes ahead with the records already held.
            float until = UnityEngine.Time.unscaledTime + ModConfig.SnapshotTimeoutSeconds.Value;
            while (awaiting.Count > 0 && UnityEngine.Time.unscaledTime < until) yield return null;
            if (awaiting.Count > 0) Log.Warn("Save: " + awaiting.Count + " player(s) did not send their state in time; their last known state is saved.");

            // The file is written only once the document is complete.
            string error = null;
            // The day is read after the wait, so the saved day and the messages agree.
            int day = Session.Day;
            try
            {
                // A slot id is taken only on the first save of a match. Later saves and auto-saves
                // reuse it.
                if (ActiveSlot == null) ActiveSlot = SaveStore.NewSlotId();
                JsonObject doc = BuildDocument();
                error = SaveStore.Write(ActiveSlot, doc);
                // What is on disk is what the next save layers over.
                if (error == null) lastDocument = doc;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                Log.Error("Save failed: " + exception);
            }

            // Cleared on both success and exception, so a failed save does not block the next.
            saving = false;
            if (error != null)
            {
                Banners.Local("Save Failed", Sanitize(error, "Unknown error"), new Color(1f, 0.35f, 0.30f), 6f);
                yield break;
            }

            Log.Info("World saved to " + ActiveSlot + " (day " + day + ", world code " + WorldCode.Active + (manual ? "" : ", auto-save") + ").");
            ClientSaves.OnWorldSaved();

            ServerSend.SendChatMessage(-1, "", "<color=#7fefff>World saved (Day " + day + ") - " + WorldCode.Line(WorldCode.Active) + "<color=white>");
            if (manual) Banners.Everyone("World Saved", "Day " + day, new Color(0.5f, 0.95f, 1f), 3f);

            if (quit && GameManager.instance != null)
            {
                UnityEngine.Time.timeScale = 1f;
                GameManager.instance.LeaveGame();
            }
        }

        // --- The document --------------------------------------------------------------

        /// <summary>Assemble the whole save from what is accounted for on the host right now.</summary>
        static JsonObject BuildDocument()
        {
            // lastDocument is the resumed file or the last successful write, never a failed one.
            JsonObject previous = lastDocument ?? new JsonObject();
            JsonObject doc = new JsonObject();

            // Anything from the previous file rides along untouched unless replaced below.
            foreach (KeyValuePair<string, JsonNode> e in previous.Entries) doc.Set(e.Key, e.Value);

            GameSettings settings = GameManager.gameSettings;
            int hostClient = LocalClient.instance.myId;

            string hostName = GameManager.players.ContainsKey(hostClient) && GameManager.players[hostClient] != null ? GameManager.players[hostClient].username : "Host";

            doc.Set("format", SaveStore.Format);
            doc.Set("schema", SaveStore.Schema);
            // The version names the build that wrote this file.
            doc.Set("modVersion", AscendantPlugin.Version);
            doc.Set("protocol", ModNet.Protocol);
            doc.Set("gameVersion", Sanitize(Application.version, ""));
            if (WorldCode.IsValid(WorldCode.Active)) doc.Set("worldCode", WorldCode.Active);

            // --- Players ---
            JsonObject previousMeta = previous.Obj("meta");
            JsonArray names = new JsonArray();
            JsonArray players = new JsonArray();

            // The host is also a player, so it goes through the same path as everyone else
            // rather than being captured on the side.
            RosterEntry host = Claim(hostClient);
            if (host != null)
            {
                JsonObject own = PlayerState.CaptureLocal();
                if (own != null)
                {
                    own.Set("steamId", host.Record.Str("steamId", ""));
                    own.Set("name", host.Record.Str("name", "Host"));

                    JsonArray kept = host.Record.Arr("quarantine");
                    if (kept != null) own.Set("quarantine", kept);

                    host.Record = own;
                    host.Fresh = false;
                }
            }

            string stamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            foreach (RosterEntry entry in roster)
            {
                // A fresh character is kept only while they are actually here.
                if (entry.Fresh && !Connected(entry)) continue;

                // Disconnected players are written with their last record unchanged. Their
                // lastSeenUtc keeps the time of the last save they were present for.
                if (Connected(entry))
                {
                    entry.Record.Set("stats", PlayerState.CaptureStats(entry.Player));
                    entry.Record.Set("owed", ChestChoices.OwedTo(entry.Client));
                    entry.Record.Set("lastSeenUtc", stamp);
                }

                players.Add(entry.Record);
                names.Add(entry.Record.Str("name", "Player"));
            }

            doc.Set("meta", new JsonObject()
                .Set("name", (previousMeta != null ? previousMeta.Str("name", null) : null) ?? (Sanitize(hostName, "Host") + "'s Island"))
                .Set("savedUtc", stamp)
                .Set("day", Session.Day)
                .Set("difficulty", settings != null ? settings.difficulty.ToString() : "")
                .Set("mode", settings != null ? settings.gameMode.ToString() : "")
                .Set("ascension", EndlessMode.Active ? EndlessMode.Ascension : 0)
                .Set("players", names));

            if (settings != null)
                doc.Set("settings", new JsonObject()
                    .Set("seed", settings.Seed)
                    .Set("gameMode", (int)settings.gameMode)
                    .Set("friendlyFire", (int)settings.friendlyFire)
                    .Set("difficulty", (int)settings.difficulty)
                    .Set("gameLength", (int)settings.gameLength));

            // This fingerprint is what CompareFingerprint checks on resume; a mismatch locks the
            // slot.
            doc.Set("worldGen", WorldState.Fingerprint()
                .Set("bossShrines", WorldGenSettings.BossShrines)
                .Set("battleShrines", WorldGenSettings.BattleShrines)
                .Set("lootChests", WorldGenSettings.LootChests));

            doc.Set("world", WorldState.Capture(previous.Obj("world")));
            doc.Set("ascendant", SaveHooks.CaptureAll(previous.Obj("ascendant")));
            doc.Set("players", players);

            // The post-game section is always present.
            JsonObject extensions = SaveHooks.CaptureExtensions(previous.Obj("extensions"));
            // An empty postGame object is added when CaptureExtensions returns none.
            if (extensions.Obj("postGame") == null) extensions.Set("postGame", new JsonObject());
            doc.Set("extensions", extensions);
            return doc;
        }

        // --- Checks --------------------------------------------------------------------

        /// <summary>Debug F12: serialise, parse, write, read and compare against the live game.</summary>
        public static string RoundTrip()
        {
            if (!Session.IsHost || !Session.InGame) return "Round-trip needs the host in a match.";

            JsonObject before = BuildDocument();
            string text = Json.Write(before, true);
            string reparsed = Json.Write(Json.ParseObject(text), true);
            // Comparing text before and after parsing shows any value the parser would alter.
            if (text != reparsed) return "Round-trip FAILED: the document changed after parsing (" + text.Length + " / " + reparsed.Length + " chars).";

            string error = SaveStore.Write("debug-roundtrip", before);
            if (error != null) return "Round-trip FAILED writing to disk: " + error;

            string problem;
            JsonObject after = SaveStore.Read("debug-roundtrip", out problem);
            // The debug slot is deleted before the read result is checked, so a failed read leaves
            // no file.
            SaveStore.Delete("debug-roundtrip");
            if (after == null) return "Round-trip FAILED reading from disk: " + problem;
            if (Json.Write(after, true) != text) return "Round-trip FAILED: the file on disk differs from the document.";

            JsonObject world = before.Obj("world") ?? new JsonObject();
            Func<string, int> count = key => world.Arr(key) != null ? world.Arr(key).Count : 0;
            return "Round-trip OK: " + (text.Length / 1024) + " KB, " + count("builds") + " buildings, " + count("chests") + " storages, " + count("mobs") + " monsters, "
                + count("items") + " items, " + before.Arr("players").Count + " players.";
        }

        /// <summary>Strip anything that could forge a chat or log line, and bound its size.</summary>
        public static string Sanitize(string text, string fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;

            StringBuilder kept = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // At most 40 characters are kept, counted before trimming. "  <b>Bob</b>  "
                // becomes "bBob/b": angle brackets go and the outer spaces are trimmed.
                if (kept.Length >= 40) break;
                // Only printable ASCII is kept. Dropping '<' and '>' stops rich-text tags from
                // reaching chat.
                if (c >= ' ' && c < '\x7f' && c != '<' && c != '>') kept.Append(c);
            }
            string clean = kept.ToString().Trim();
            return clean.Length > 0 ? clean : fallback;
        }

        static void LocalNotice(string message)
        {
            Log.Warn(message);
            if (ChatBox.Instance != null)
                ChatBox.Instance.AppendMessage(-1, "<color=orange>" + message + "<color=white>", "");
        }

        /// <summary>Schedules an auto-save shortly after a new day starts.</summary>
        [HarmonyPatch(typeof(GameLoop), "NewDay")]
        static class NewDayPatch
        {
            static void Postfix(int day)
            {
                // Only the host schedules, and day 0 or below is ignored.
                if (!LocalClient.serverOwner || day <= 0) return;

                // Auto-save needs a slot, so a match never saved manually is not auto-saved.
                if (SaveSession.ActiveSlot != null && !SaveSession.Restoring && ModConfig.AutoSaveOnNewDay.Value)
                    SaveSession.autoSaveAt = UnityEngine.Time.unscaledTime + SaveSession.AutoSaveDelay;
            }
        }

        /// <summary>No damage while the world is being restored or during the grace after it.</summary>
        [HarmonyPatch(typeof(PlayerStatus), "HandleDamage")]
        static class DamagePatch
        {
            /// <summary>
            /// Returning false skips HandleDamage entirely while Protected.
            /// </summary>
            static bool Prefix() { return !SaveSession.Protected; }
        }

        /// <summary>Leaving the game: players hand over their state to the host.</summary>
        [HarmonyPatch(typeof(GameManager), "LeaveGame")]
        static class LeaveGamePatch
        {
            /// <summary>
            /// A prefix, so the state is captured before LeaveGame tears the match down.
            /// </summary>
            static void Prefix()
            {
                try
                {
                    if (Session.InGame) SaveSession.PushSnapshot();
                }
                catch (Exception exception) { Log.PatchFailed("GameManager.LeaveGame", exception); }
            }
        }
    }
}
