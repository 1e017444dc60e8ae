using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MuckAscendant.Core
{
    // Mod networking without dependencies: mod messages ride the game's own
    // packet handlers, one packet id per direction with the mod op inside.
    public static class ModNet
    {
        /// <summary>
        /// On the host, sender is the client id the game reports. On clients, network traffic from
        /// the host arrives with -1, while local delivery passes the local id.
        /// </summary>
        public delegate void Handler(int sender, Packet packet);

        public const int Protocol = 4;
        public const int ChestChoiceProtocol = 2;
        public const int SaveProtocol = 3;
        public const int PostGameProtocol = 4;

        /// <summary>
        /// These ids are written into the game's packet handler tables by the patches below, which
        /// replaces any handler already stored under the same id.
        /// </summary>
        public const int ToClientPacket = 9001;
        public const int ToServerPacket = 9002;

        /// <summary>
        /// Client handlers take host-to-client messages and host handlers take client requests.
        /// Registering an op again replaces its handler.
        /// </summary>
        private static readonly Dictionary<NetOp, Handler> clientHandlers = new Dictionary<NetOp, Handler>();
        private static readonly Dictionary<NetOp, Handler> hostHandlers = new Dictionary<NetOp, Handler>();

        private delegate void SendToClient(int toClient, Packet packet);
        private delegate void SendToOthers(int exceptClient, Packet packet);
        private delegate void SendToServer(Packet packet);

        private static SendToClient sendToClient;
        private static SendToOthers sendToOthers;
        private static SendToServer sendToServer;

        private sealed class Peer
        {
            public Player Player;
            public int Protocol;
            public string Version;
        }

        /// <summary>
        /// Keyed by client id. The stored Player lets PeerProtocol tell a seat that was reused by
        /// someone else.
        /// </summary>
        private static readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();
        /// <summary>
        /// Keyed by sender * 64 + op. Cleared when a run ends, so token counts never carry over.
        /// </summary>
        private static readonly Dictionary<int, Bucket> buckets = new Dictionary<int, Bucket>();
        /// <summary>
        /// Reused across broadcasts and rebuilt on every call.
        /// </summary>
        private static readonly List<int> recipients = new List<int>(16);
        private static bool helloSent;

        // Networking is an enhancement, never a reason to lose a run: the send
        // methods are bound once, defensively, and a missing one is logged.
        public static void Init()
        {
            sendToClient = Bind<SendToClient>(typeof(ServerSend), "SendTCPData", typeof(int), typeof(Packet));
            sendToOthers = Bind<SendToOthers>(typeof(ServerSend), "SendTCPDataToAll", typeof(int), typeof(Packet));
            sendToServer = Bind<SendToServer>(typeof(ClientSend), "SendTCPData", typeof(Packet));
            // sendToOthers is only Broadcast's fallback, so its absence alone is not reported.
            if (sendToClient == null || sendToServer == null)
            {
                Log.Error("Networking: a game send method is missing, multiplayer features of this mod are limited.");
            }

            // The join handshake: tells the host who we are and which protocol we speak.
            OnHost(NetOp.Hello, ReceiveHello);
            // Resetting here makes Tick announce again in every run.
            Session.Starting += delegate { helloSent = false; };
            // Peers and buckets are cleared so stale protocols and flood counts from the last run
            // do not apply to the next one.
            Session.Ended += delegate { helloSent = false; peers.Clear(); buckets.Clear(); };
        }

        /// <summary>Fires on the host after a peer announced its protocol.</summary>
        public static event Action<int, int> PeerReady;

        /// <summary>Bad or flooding mod messages, dropped: hand-crafted or broken packets never reach the handlers.</summary>
        public static int Rejected { get; private set; }

        /// <summary>Mod messages whose handler failed.</summary>
        public static int Failed { get; private set; }

        /// <summary>
        /// Returns null when the method is missing or its signature does not fit T. The exception
        /// is caught and logged, so Init always completes.
        /// </summary>
        private static T Bind<T>(Type type, string name, params Type[] arguments) where T : Delegate
        {
            try
            {
                var method = AccessTools.Method(type, name, arguments);
                return method != null ? AccessTools.MethodDelegate<T>(method) : null;
            }
            catch (Exception ex)
            {
                Log.Error("Networking: " + type.Name + "." + name + " not usable: " + ex.Message);
                return null;
            }
        }

        public static void OnClient(NetOp op, Handler handler)
        {
            clientHandlers[op] = handler;
        }

        public static void OnHost(NetOp op, Handler handler)
        {
            hostHandlers[op] = handler;
        }

        private static int MyId
        {
            // -1 while no local client exists.
            get { return LocalClient.instance != null ? LocalClient.instance.myId : -1; }
        }

        /// <summary>The connected player object of a client, null if unknown (disconnect races).</summary>
        public static Player PlayerOf(int clientId)
        {
            Client client;
            return Server.clients != null && Server.clients.TryGetValue(clientId, out client)
                && client != null ? client.player : null;
        }

        /// <summary>The announced protocol of a peer; the host itself always speaks Protocol. 0 means the peer has not announced one (or its seat was taken over since).</summary>
        public static int PeerProtocol(int clientId)
        {
            // The host never sends itself a Hello it would need to look up, so it answers for
            // itself.
            if (clientId == MyId && LocalClient.serverOwner)
            {
                return Protocol;
            }
            var player = PlayerOf(clientId);
            Peer peer;
            // A Hello recorded while PlayerOf returned null, or for a seat now held by another
            // player object, reads as 0 until a new Hello arrives.
            return player != null && peers.TryGetValue(clientId, out peer) && peer.Player == player
                ? peer.Protocol
                : 0;
        }

        /// <summary>Everyone but the local machine gets `write`; the local machine handles the same bytes through its client handlers instead, so one handler serves both.</summary>
        public static void Broadcast(NetOp op, Action<Packet> write)
        {
            // Only the host broadcasts. On clients the call does nothing.
            if (!LocalClient.serverOwner || LocalClient.instance == null || write == null)
            {
                return;
            }

            int me = MyId;
            byte[] content;
            using (var packet = new Packet(ToClientPacket))
            {
                packet.Write((int)op);
                write(packet);
                // The copy holds the packet id, the op and the payload. DispatchLocal skips the id
                // before dispatching.
                content = packet.CloneBytes();

                // Per recipient, so one failing connection does not stop the others.
                if (sendToClient != null)
                {
                    recipients.Clear();
                    if (Server.clients != null)
                    {
                        foreach (var pair in Server.clients)
                        {
                            // Only seats with a player object are included, and never the host's
                            // own id.
                            if (pair.Key != me && pair.Value != null && pair.Value.player != null)
                            {
                                recipients.Add(pair.Key);
                            }
                        }
                    }
                    foreach (var recipient in recipients)
                    {
                        Send(recipient, op, packet);
                    }
                }
                else if (sendToOthers != null)
                {
                    try { sendToOthers(me, packet); }
                    catch (Exception ex) { Log.Limited("Send " + op, "Sending " + op + " failed: " + ex.Message, true); }
                }
            }
            // Local delivery to the client handler table afterwards.
            DispatchLocal(clientHandlers, me, content);
        }

        /// <summary>One peer only; handled locally when that peer is the host itself.</summary>
        public static bool SendTo(int clientId, NetOp op, Action<Packet> write)
        {
            if (!LocalClient.serverOwner || LocalClient.instance == null || write == null)
            {
                return false;
            }
            using (var packet = new Packet(ToClientPacket))
            {
                packet.Write((int)op);
                write(packet);
                // Sending to oneself goes through the client table directly.
                if (clientId == MyId)
                {
                    DispatchLocal(clientHandlers, clientId, packet.CloneBytes());
                    return true;
                }
                // False when the player is gone, no send method was bound, or the send throws.
                return PlayerOf(clientId) != null && sendToClient != null && Send(clientId, op, packet);
            }
        }

        /// <summary>
        /// Chat is `int sender, string name, string message` on the game's own chat packet.
        /// </summary>
        public const int GameChatPacket = 40;

        /// <summary>
        /// Sender -1 and an empty name, per the GameChatPacket layout. Empty text returns false
        /// without sending.
        /// </summary>
        public static bool SendChatLine(int clientId, string text)
        {
            if (!LocalClient.serverOwner || LocalClient.instance == null || string.IsNullOrEmpty(text))
            {
                return false;
            }
            if (clientId == MyId)
            {
                // The host's own line goes straight into its chat box.
                if (ChatBox.Instance == null)
                {
                    return false;
                }
                ChatBox.Instance.AppendMessage(-1, text, "");
                return true;
            }
            if (PlayerOf(clientId) == null || sendToClient == null)
            {
                return false;
            }
            using (var packet = new Packet(GameChatPacket))
            {
                packet.Write(-1);
                packet.Write("");
                packet.Write(text);
                try
                {
                    sendToClient(clientId, packet);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Limited("Chat line", "Chat line to player " + clientId + " failed: " + ex.Message, true);
                    return false;
                }
            }
        }

        /// <summary>
        /// Callers check that sendToClient is bound before calling this.
        /// </summary>
        private static bool Send(int clientId, NetOp op, Packet packet)
        {
            try
            {
                sendToClient(clientId, packet);
                return true;
            }
            catch (Exception ex)
            {
                // A player mid-disconnect must never sink the whole host's tick.
                Log.Limited("Send " + op, "Sending " + op + " to player " + clientId + " failed: " + ex.Message, true);
                return false;
            }
        }

        /// <summary>Host-bound request, handled locally too when the host is the one asking.</summary>
        public static void Request(NetOp op, Action<Packet> write)
        {
            // Works on clients too. On the host the request is dispatched locally with its own id,
            // which Accept lets through without a budget.
            if (LocalClient.instance == null || write == null)
            {
                return;
            }
            using (var packet = new Packet(ToServerPacket))
            {
                packet.Write((int)op);
                write(packet);
                if (LocalClient.serverOwner)
                {
                    DispatchLocal(hostHandlers, MyId, packet.CloneBytes());
                }
                else if (sendToServer != null)
                {
                    try { sendToServer(packet); }
                    catch (Exception ex) { Log.Limited("Request " + op, "Request " + op + " could not be sent: " + ex.Message, true); }
                }
            }
        }

        public static void Tick()
        {
            // Called every frame. InGame holds the Hello back until the game's singletons exist.
            if (helloSent || !Session.InGame || LocalClient.instance == null)
            {
                return;
            }
            // Every machine announces itself to the host once per run.
            helloSent = true;
            Request(NetOp.Hello, delegate (Packet packet)
            {
                packet.Write(Protocol);
                // ReceiveHello compares this with its own Version and warns about every peer whose
                // version differs.
                packet.Write(AscendantPlugin.Version);
            });
        }

        private static void ReceiveHello(int sender, Packet packet)
        {
            // A protocol outside 1..1000 or a version longer than 32 throws NetFormatException.
            // Dispatch counts that as rejected and no peer is recorded.
            int protocol = NetRead.Int(packet, 1, 1000, "protocol");
            string version = NetRead.Text(packet, 32, "version");
            var player = PlayerOf(sender);
            // Replaces any earlier entry for this id. Player may be null, in which case
            // PeerProtocol reports 0.
            peers[sender] = new Peer { Player = player, Protocol = protocol, Version = version };
            // The host's own Hello is recorded but not logged.
            if (sender != MyId)
            {
                string who = player != null ? player.username : "Player " + sender;
                Log.Info(who + " joined with Muck Ascendant " + version + " (protocol " + protocol + ").");
                if (version != AscendantPlugin.Version)
                {
                    Log.Warn(who + " uses Muck Ascendant " + version + ", the host " + AscendantPlugin.Version + ". Everyone should use the same version.");
                }
            }
            if (PeerReady != null)
            {
                // Each subscriber is guarded on its own, so one failure neither skips the rest nor
                // aborts the Hello.
                foreach (Action<int, int> handler in PeerReady.GetInvocationList())
                {
                    Log.Guard("Peer ready -> " + handler.Method.DeclaringType?.Name, delegate { handler(sender, protocol); });
                }
            }
        }

        [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
        private static class ClientPacketPatch
        {
            private static void Postfix()
            {
                if (LocalClient.packetHandlers == null)
                {
                    return;
                }
                // Client-side traffic on this id only comes from the host, hence sender -1.
                LocalClient.packetHandlers[ToClientPacket] = delegate (Packet packet)
                {
                    Dispatch(clientHandlers, -1, packet);
                };
            }
        }

        [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
        private static class ServerPacketPatch
        {
            private static void Postfix()
            {
                if (Server.PacketHandlers == null)
                {
                    return;
                }
                Server.PacketHandlers[ToServerPacket] = delegate (int from, Packet packet)
                {
                    Dispatch(hostHandlers, from, packet);
                };
            }
        }

        // ----- receive side: every wire value is bounded, unknown and flooding messages are dropped -----

        // Local delivery reads the same bytes a receiver would, the packet id skipped first.
        private static void DispatchLocal(Dictionary<NetOp, Handler> handlers, int sender, byte[] content)
        {
            using (var packet = new Packet(content))
            {
                // Moves past the packet id so the op is the next int.
                packet.ReadInt(true);
                Dispatch(handlers, sender, packet);
            }
        }

        private static void Dispatch(Dictionary<NetOp, Handler> handlers, int sender, Packet packet)
        {
            var op = default(NetOp);
            try
            {
                // the opcode needs 4 bytes: shorter messages must not reach a handler
                if (!NetRead.Has(packet, 4))
                {
                    throw new NetFormatException("empty message");
                }
                // Unvalidated cast. Unknown values are caught by the lookup below.
                op = (NetOp)packet.ReadInt(true);
                if (!handlers.TryGetValue(op, out Handler handler))
                {
                    // A different mod version in the lobby.
                    Rejected++;
                    Log.Limited("Unknown " + (int)op, "Unknown mod message " + (int)op + " (different mod version in the lobby?)", false);
                    return;
                }
                // Host handlers only: clients trust the host.
                if (!ReferenceEquals(handlers, hostHandlers) || Accept(sender, op))
                {
                    handler(sender, packet);
                }
            }
            catch (NetFormatException ex)
            {
                Rejected++;
                Log.Limited("Rejected " + op, "Mod message " + op + " from " + Describe(sender) + " rejected: " + ex.Message, false);
            }
            catch (Exception ex)
            {
                Failed++;
                Log.Limited("Failed " + op, "Mod message " + op + " from " + Describe(sender) + " failed: " + ex, true);
            }
        }

        private static string Describe(int sender)
        {
            return sender >= 0 ? "player " + sender : "the host";
        }

        // The per-player per-op budget stops one spamming client from freezing the host.
        private static bool Accept(int sender, NetOp op)
        {
            if (sender == MyId)
            {
                return true; // the host's own traffic is trusted
            }
            // Unknown senders are dropped before any bucket is created, so they never grow the
            // table.
            if (PlayerOf(sender) == null)
            {
                Rejected++;
                Log.Limited("Stranger " + op, "Mod message " + op + " from player " + sender + " ignored: not connected.", false);
                return false;
            }
            Limit(op, out float rate, out float burst);
            float now = Time.unscaledTime;
            // Unique only while op values stay in 0..63. Example: sender 3, op 5 gives key 197.
            int key = sender * 64 + (int)op;
            if (!buckets.TryGetValue(key, out Bucket bucket))
            {
                // A new bucket starts full, so the first burst messages pass at once.
                buckets[key] = bucket = new Bucket { Tokens = burst, Stamp = now };
            }
            // Refill is elapsed seconds times rate, capped at burst. Max(0) ignores a negative
            // elapsed time. Example: ChestPick (4/s, burst 12) with an empty bucket holds 2 tokens
            // 0.5 s later.
            bucket.Tokens = Mathf.Min(burst, bucket.Tokens + Mathf.Max(0f, now - bucket.Stamp) * rate);
            bucket.Stamp = now;
            // Each message costs one whole token.
            if (bucket.Tokens >= 1f)
            {
                bucket.Tokens -= 1f;
                return true;
            }
            Rejected++;
            Log.Limited("Flood " + op, "Player " + sender + " sends " + op + " too often; extra messages are dropped.", false);
            return false;
        }

        /// <summary>
        /// rate is tokens per second and burst is the bucket size. Ops not listed get 1 per second
        /// with a burst of 4.
        /// </summary>
        private static void Limit(NetOp op, out float rate, out float burst)
        {
            switch (op)
            {
                case NetOp.PlayerFx:
                    rate = 60f; burst = 120f;
                    break;
                case NetOp.ChestPick:
                    rate = 4f; burst = 12f;
                    break;
                case NetOp.RequestCharm:
                    rate = 2f; burst = 4f;
                    break;
                case NetOp.SnapshotChunk:
                    rate = 40f; burst = 80f;
                    break;
                case NetOp.PostGameChoice:
                    rate = 2f; burst = 4f;
                    break;
                default:
                    rate = 1f; burst = 4f;
                    break;
            }
        }

        private sealed class Bucket
        {
            public float Tokens;
            public float Stamp;
        }
    }

    /// <summary>Drives ModNet.Tick once per frame.</summary>
    public sealed class ModNetDriver : MonoBehaviour
    {
        private void Update()
        {
            ModNet.Tick();
        }
    }
}
