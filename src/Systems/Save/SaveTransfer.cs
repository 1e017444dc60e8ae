/*
 * Sends a save text over the link as UTF-8 chunks of at most 16 KiB and rebuilds it on the other
 * side. Each packet carries the transfer id, kind, chunk count, index and length. Receive is
 * registered by Init for both directions, so Init must run before any chunk can arrive. Partial
 * transfers sit in one shared dictionary keyed by sender and transfer id. That dictionary is
 * cleared when a session starts or ends, and entries older than 30 seconds are dropped on every
 * received chunk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Systems.Save
{
    // Moves save documents over the link, in chunks.
    //
    //   Client -> Host  NetOp.SnapshotChunk
    //     A player snapshot; only TransferKind.PlayerSnapshot may travel this way.
    //
    //   Host -> Client  NetOp.RestoreChunk
    //     Every other kind of transfer.
    public static class SaveTransfer
    {
        public const int ChunkSize = 16 * 1024;
        public const int MaxChunks = 64;          // 1 MiB
        private const float ExpireSeconds = 30f;
        private const int MaxOpenPerSender = 4;

        public static event Action<int, TransferKind, string> ReceivedByHost;
        public static event Action<TransferKind, string> ReceivedByPlayer;

        public static void Init()
        {
            ModNet.OnHost(NetOp.SnapshotChunk, delegate (int sender, Packet packet) { Receive(sender, packet, true); });
            ModNet.OnClient(NetOp.RestoreChunk, delegate (int sender, Packet packet) { Receive(sender, packet, false); });
            Session.Ended += incoming.Clear;
            Session.Starting += incoming.Clear;
        }

        // ---- sending --------------------------------------------------------

        private static List<byte[]> Split(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            List<byte[]> parts = new List<byte[]>();
            // The second condition makes an empty or null text still produce one zero-length
            // chunk; 40,000 bytes give chunks of 16,384, 16,384 and 7,232.
            for (int offset = 0; offset < bytes.Length || parts.Count == 0; offset += ChunkSize)
            {
                int size = Mathf.Min(ChunkSize, bytes.Length - offset);
                byte[] part = new byte[Mathf.Max(0, size)];
                if (size > 0) Buffer.BlockCopy(bytes, offset, part, 0, size);
                parts.Add(part);
            }
            return parts;
        }

        private static void WriteChunk(Packet packet, int transfer, TransferKind kind, int index, int count, byte[] part)
        {
            packet.Write(transfer);
            packet.Write((int)kind);
            packet.Write(count);
            packet.Write(index);
            // The length goes before the bytes so the receiver can check the packet really holds
            // that many before reading them.
            packet.Write(part.Length);
            packet.Write(part);
        }

        public static bool SendToHost(TransferKind kind, string text)
        {
            List<byte[]> parts = Split(text);
            // 64 chunks of 16 KiB cap a transfer at 1 MiB of UTF-8; Receive rejects a larger count
            // anyway.
            if (parts.Count > MaxChunks)
            {
                Log.Error("Save transfer " + kind + " is too large (" + parts.Count + " chunks).");
                return false;
            }
            // Both send methods draw from this one counter, and the receiver tells transfers apart
            // only together with the sender id.
            int transfer = nextTransfer++;
            for (int i = 0; i < parts.Count; i++)
            {
                int index = i;
                // index is copied per iteration so each delegate writes its own chunk even if it
                // runs after the loop has moved on.
                ModNet.Request(NetOp.SnapshotChunk, delegate (Packet p) { WriteChunk(p, transfer, kind, index, parts.Count, parts[index]); });
            }
            return true;
        }

        public static bool SendToPlayer(int clientId, TransferKind kind, string text)
        {
            List<byte[]> parts = Split(text);
            if (parts.Count > MaxChunks)
            {
                Log.Error("Save transfer " + kind + " to player " + clientId + " is too large (" + parts.Count + " chunks).");
                return false;
            }
            int transfer = nextTransfer++;
            for (int i = 0; i < parts.Count; i++)
            {
                int index = i;
                // Sending stops at the first chunk SendTo refuses; chunks already sent wait at the
                // client until the partial transfer expires.
                if (!ModNet.SendTo(clientId, NetOp.RestoreChunk, delegate (Packet p) { WriteChunk(p, transfer, kind, index, parts.Count, parts[index]); }))
                    return false;
            }
            return true;
        }

        // ---- receiving ------------------------------------------------------

        private static readonly Dictionary<long, Incoming> incoming = new Dictionary<long, Incoming>();
        private static readonly List<long> expired = new List<long>();
        private static int nextTransfer = 1;

        private sealed class Incoming
        {
            public TransferKind Kind;
            public byte[][] Parts;
            public int Received;
            public float Started;
        }

        private static void Receive(int sender, Packet packet, bool atHost)
        {
            // Fields must be read in the order WriteChunk writes them: transfer, kind, count,
            // index, length, bytes.
            int transfer = NetRead.Int(packet, 1, int.MaxValue, "transfer");
            TransferKind kind = NetRead.Enum<TransferKind>(packet, "kind");
            int count = NetRead.Int(packet, 1, MaxChunks, "chunk count");
            // index is bounded by count, so entry.Parts[index] below stays in range.
            int index = NetRead.Int(packet, 0, count - 1, "chunk");
            int length = NetRead.Int(packet, 0, ChunkSize, "chunk length");
            if (!NetRead.Has(packet, length)) throw new NetFormatException("chunk is shorter than announced");
            byte[] part = packet.ReadBytes(length, true);

            // Player snapshots may only travel client to host, and every other kind only host to
            // client.
            if (kind != TransferKind.PlayerSnapshot && atHost) throw new NetFormatException("transfer " + kind + " in the wrong direction");
            if (kind == TransferKind.PlayerSnapshot && !atHost) throw new NetFormatException("transfer " + kind + " in the wrong direction");

            // Expiring first means a stale entry under this key is dropped and the transfer starts
            // over.
            ExpireOld();
            // The high half holds sender + 1 and the low half the transfer id as unsigned; sender
            // 2, transfer 5 gives (3 << 32) | 5 = 12884901893.
            long key = ((long)(sender + 1) << 32) | (uint)transfer;
            Incoming entry;
            if (!incoming.TryGetValue(key, out entry))
            {
                int open = 0;
                // Open transfers of this sender are counted by the high half of each key, so a
                // fifth new one throws.
                foreach (long k in incoming.Keys) if ((k >> 32) == (sender + 1)) open++;
                if (open >= MaxOpenPerSender) throw new NetFormatException("too many open transfers");
                entry = new Incoming { Kind = kind, Parts = new byte[count][], Started = Time.unscaledTime };
                incoming[key] = entry;
            }
            // Later chunks must repeat the first chunk's kind and count, otherwise Parts would be
            // indexed with the wrong size.
            if (entry.Kind != kind || entry.Parts.Length != count) throw new NetFormatException("transfer changed its shape");
            // A repeated index replaces the earlier bytes without counting twice, so Received
            // reaches count only once every slot is filled.
            if (entry.Parts[index] == null) entry.Received++;
            entry.Parts[index] = part;

            if (entry.Received < count) return;
            // The entry is removed before the event fires, so a throwing handler leaves no
            // completed transfer behind.
            incoming.Remove(key);

            int total = 0;
            foreach (byte[] chunk in entry.Parts) total += chunk.Length;
            byte[] bytes = new byte[total];
            int offset = 0;
            foreach (byte[] chunk in entry.Parts) { Buffer.BlockCopy(chunk, 0, bytes, offset, chunk.Length); offset += chunk.Length; }
            string text = Encoding.UTF8.GetString(bytes);

            if (atHost)
            {
                // The host's handlers get the sender id; ReceivedByPlayer does not, since only the
                // host sends to a player.
                if (ReceivedByHost != null) ReceivedByHost(sender, kind, text);
            }
            else
            {
                if (ReceivedByPlayer != null) ReceivedByPlayer(kind, text);
            }
        }

        private static void ExpireOld()
        {
            expired.Clear();
            foreach (KeyValuePair<long, Incoming> pair in incoming)
                if (Time.unscaledTime - pair.Value.Started > ExpireSeconds) expired.Add(pair.Key);
            foreach (long key in expired) incoming.Remove(key);
        }
    }
}
