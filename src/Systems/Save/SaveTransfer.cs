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
        /// <summary>
        /// 64 chunks of 16 KiB cap one transfer at 1 MiB of UTF-8.
        /// </summary>
        public const int MaxChunks = 64;          // 1 MiB
        private const float ExpireSeconds = 30f;
        /// <summary>
        /// With at most 4 open transfers, one sender can hold up to 4 MiB of partial data here.
        /// </summary>
        private const int MaxOpenPerSender = 4;

        public static event Action<int, TransferKind, string> ReceivedByHost;
        public static event Action<TransferKind, string> ReceivedByPlayer;

        public static void Init()
        {
            ModNet.OnHost(NetOp.SnapshotChunk, delegate (int Sender, Packet Packet) { Receive(Sender, Packet, true); });
            ModNet.OnClient(NetOp.RestoreChunk, delegate (int Sender, Packet Packet) { Receive(Sender, Packet, false); });
            Session.Ended += incoming.Clear;
            Session.Starting += incoming.Clear;
        }

        // ---- sending --------------------------------------------------------

        private static List<byte[]> Split(string text)
        {
            byte[] All = Encoding.UTF8.GetBytes(text ?? "");
            List<byte[]> Parts = new List<byte[]>();
            // Empty text still yields one empty chunk, so every transfer has at least one. For
            // example, 40,000 bytes become chunks of 16,384, 16,384 and 7,232.
            for (int Offset = 0; Offset < All.Length || Parts.Count == 0; Offset += ChunkSize)
            {
                int Size = Mathf.Min(ChunkSize, All.Length - Offset);
                byte[] Part = new byte[Mathf.Max(0, Size)];
                if (Size > 0) Buffer.BlockCopy(All, Offset, Part, 0, Size);
                Parts.Add(Part);
            }
            return Parts;
        }

        private static void WriteChunk(Packet packet, int transfer, TransferKind kind, int index, int count, byte[] part)
        {
            // Receive reads these fields in exactly this order.
            packet.Write(transfer);
            packet.Write((int)kind);
            packet.Write(count);
            packet.Write(index);
            packet.Write(part.Length);
            packet.Write(part);
        }

        public static bool SendToHost(TransferKind kind, string text)
        {
            List<byte[]> Parts = Split(text);
            if (Parts.Count > MaxChunks)
            {
                Log.Error("Save transfer " + kind + " is too large (" + Parts.Count + " chunks).");
                return false;
            }
            int Transfer = nextTransfer++;
            for (int I = 0; I < Parts.Count; I++)
            {
                int Index = I;
                ModNet.Request(NetOp.SnapshotChunk, delegate (Packet P) { WriteChunk(P, Transfer, kind, Index, Parts.Count, Parts[Index]); });
            }
            return true;
        }

        public static bool SendToPlayer(int clientId, TransferKind kind, string text)
        {
            List<byte[]> Parts = Split(text);
            if (Parts.Count > MaxChunks)
            {
                Log.Error("Save transfer " + kind + " to player " + clientId + " is too large (" + Parts.Count + " chunks).");
                return false;
            }
            int Transfer = nextTransfer++;
            for (int I = 0; I < Parts.Count; I++)
            {
                int Index = I;
                // A failed send stops here, and the player drops the chunks already sent after
                // ExpireSeconds.
                if (!ModNet.SendTo(clientId, NetOp.RestoreChunk, delegate (Packet P) { WriteChunk(P, Transfer, kind, Index, Parts.Count, Parts[Index]); }))
                    return false;
            }
            return true;
        }

        // ---- receiving ------------------------------------------------------

        private static readonly Dictionary<long, Incoming> incoming = new Dictionary<long, Incoming>();
        private static readonly List<long> expired = new List<long>();
        /// <summary>
        /// One counter serves both directions. It starts at 1 because Receive rejects 0.
        /// </summary>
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
            int Transfer = NetRead.Int(packet, 1, int.MaxValue, "transfer");
            TransferKind Kind = NetRead.Enum<TransferKind>(packet, "kind");
            int Count = NetRead.Int(packet, 1, MaxChunks, "chunk count");
            // Index is bounded by Count, so Parts[Index] below stays in range.
            int Index = NetRead.Int(packet, 0, Count - 1, "chunk");
            int Length = NetRead.Int(packet, 0, ChunkSize, "chunk length");
            if (!NetRead.Has(packet, Length)) throw new NetFormatException("chunk is shorter than announced");
            byte[] Part = packet.ReadBytes(Length, true);

            // Snapshots may only reach the host and every other kind only a player, as the class
            // comment sets out.
            if (Kind != TransferKind.PlayerSnapshot && atHost) throw new NetFormatException("transfer " + Kind + " in the wrong direction");
            if (Kind == TransferKind.PlayerSnapshot && !atHost) throw new NetFormatException("transfer " + Kind + " in the wrong direction");

            ExpireOld();
            // The sender plus one fills the high 32 bits and the transfer id the low 32, keeping
            // senders apart. For example, sender 3 with transfer 7 gives (4 << 32) | 7. The count
            // below reads the same high half.
            long Key = ((long)(sender + 1) << 32) | (uint)Transfer;
            Incoming Entry;
            if (!incoming.TryGetValue(Key, out Entry))
            {
                int Open = 0;
                foreach (long K in incoming.Keys) if ((K >> 32) == (sender + 1)) Open++;
                if (Open >= MaxOpenPerSender) throw new NetFormatException("too many open transfers");
                Entry = new Incoming { Kind = Kind, Parts = new byte[Count][], Started = Time.unscaledTime };
                incoming[Key] = Entry;
            }
            // Every later chunk must repeat the kind and count of the first.
            if (Entry.Kind != Kind || Entry.Parts.Length != Count) throw new NetFormatException("transfer changed its shape");
            // A repeated chunk replaces the earlier copy without being counted twice.
            if (Entry.Parts[Index] == null) Entry.Received++;
            Entry.Parts[Index] = Part;

            if (Entry.Received < Count) return;
            // The entry is removed before the handlers run, so a handler that throws leaves no
            // finished transfer behind.
            incoming.Remove(Key);

            int Total = 0;
            foreach (byte[] Chunk in Entry.Parts) Total += Chunk.Length;
            byte[] All = new byte[Total];
            int Offset = 0;
            foreach (byte[] Chunk in Entry.Parts) { Buffer.BlockCopy(Chunk, 0, All, Offset, Chunk.Length); Offset += Chunk.Length; }
            string Text = Encoding.UTF8.GetString(All);

            if (atHost)
            {
                if (ReceivedByHost != null) ReceivedByHost(sender, Kind, Text);
            }
            else
            {
                if (ReceivedByPlayer != null) ReceivedByPlayer(Kind, Text);
            }
        }

        private static void ExpireOld()
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            expired.Clear();
            foreach (KeyValuePair<long, Incoming> Pair in incoming)
                if (Time.unscaledTime - Pair.Value.Started > ExpireSeconds) expired.Add(Pair.Key);
            foreach (long Key in expired) incoming.Remove(Key);
        }
    }
}
