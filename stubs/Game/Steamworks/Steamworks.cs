// Stand-in for the few platform-library types (namespace Steamworks) the game and the plugin touch: the local identity and the lobby with its data.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public partial struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public SteamId(ulong value)
        {
            Value = value;
        }

        public static implicit operator ulong(SteamId id)
        {
            return id.Value;
        }

        public static implicit operator SteamId(ulong value)
        {
            return new SteamId(value);
        }

        public bool Equals(SteamId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is SteamId && Equals((SteamId)obj);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>This machine's identity: a name and an id made from it.</summary>
    public static partial class SteamClient
    {
        private static string name = "Player";

        public static bool IsValid
        {
            get { return true; }
        }

        public static string Name
        {
            get { return name; }
        }

        public static SteamId SteamId { get; private set; } = IdOf("Player");

        /// <summary>Stand-in only: sets the identity; the id follows from the name, so it stays the same across runs.</summary>
        public static void SetIdentity(string playerName)
        {
            name = string.IsNullOrEmpty(playerName) ? "Player" : playerName;
            SteamId = IdOf(name);
        }

        private static SteamId IdOf(string text)
        {
            // FNV-1a over the name, kept in the 17-digit range of real ids.
            ulong hash = 14695981039346656037UL;
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 1099511628211UL;
            }
            return new SteamId(76561197960265728UL + hash % 1000000000UL);
        }
    }

    public partial struct Friend
    {
        public SteamId Id;
        public string Name;

        public Friend(SteamId id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    /// <summary>
    /// A match lobby: key/value data written by its owner and per-member data written by each member.
    /// The host's copy is the real one; changes travel to the other members through the game's networking.
    /// </summary>
    public partial class Lobby
    {
        private readonly Dictionary<string, string> data = new Dictionary<string, string>();
        private readonly Dictionary<ulong, Dictionary<string, string>> memberData = new Dictionary<ulong, Dictionary<string, string>>();
        private readonly List<Friend> members = new List<Friend>();

        public SteamId Id;
        public Friend Owner;
        public int MaxMembers = 4;

        /// <summary>Raised on this machine after the lobby data or a member's data changed.</summary>
        public static event Action<Lobby> Changed;

        public Lobby(SteamId id, Friend owner)
        {
            Id = id;
            Owner = owner;
            AddMember(owner);
        }

        public IEnumerable<Friend> Members
        {
            get { return members.ToArray(); }
        }

        public int MemberCount
        {
            get { return members.Count; }
        }

        public IEnumerable<KeyValuePair<string, string>> Data
        {
            get { return new Dictionary<string, string>(data); }
        }

        public bool IsOwnedBy(SteamId id)
        {
            return Owner.Id.Value == id.Value;
        }

        /// <summary>The value of a lobby key, "" when it was never set.</summary>
        public string GetData(string key)
        {
            string value;
            return key != null && data.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>Only the owner writes lobby data; the other members receive it.</summary>
        public bool SetData(string key, string value)
        {
            if (string.IsNullOrEmpty(key) || !IsOwnedBy(SteamClient.SteamId))
            {
                return false;
            }
            data[key] = value ?? "";
            Publish();
            return true;
        }

        public string GetMemberData(Friend member, string key)
        {
            Dictionary<string, string> values;
            string value;
            return key != null && memberData.TryGetValue(member.Id.Value, out values) && values.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>Sets a key of this machine's own member data.</summary>
        public void SetMemberData(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            SetMemberValue(SteamClient.SteamId, key, value);
            if (IsOwnedBy(SteamClient.SteamId))
            {
                Publish();
            }
            else
            {
                ClientSend.LobbyMemberData(key, value ?? "");
            }
        }

        // ---- stand-in plumbing: the host's copy is written into packets and read back on the members ----

        public void AddMember(Friend member)
        {
            if (members.FindIndex(m => m.Id.Value == member.Id.Value) < 0)
            {
                members.Add(member);
            }
        }

        public void RemoveMember(SteamId id)
        {
            members.RemoveAll(m => m.Id.Value == id.Value);
            memberData.Remove(id.Value);
        }

        public void SetMemberValue(SteamId id, string key, string value)
        {
            Dictionary<string, string> values;
            if (!memberData.TryGetValue(id.Value, out values))
            {
                memberData[id.Value] = values = new Dictionary<string, string>();
            }
            values[key] = value ?? "";
            RaiseChanged();
        }

        /// <summary>Sends the host's copy to every member (nothing while no server runs).</summary>
        private void Publish()
        {
            RaiseChanged();
            if (LocalClient.serverOwner && Server.Running)
            {
                ServerSend.LobbyData(this);
            }
        }

        private void RaiseChanged()
        {
            if (Changed != null)
            {
                Changed(this);
            }
        }

        public void Write(Packet packet)
        {
            packet.Write(Id.Value);
            packet.Write(Owner.Id.Value);
            packet.Write(Owner.Name ?? "");
            packet.Write(MaxMembers);
            packet.Write(data.Count);
            foreach (KeyValuePair<string, string> pair in data)
            {
                packet.Write(pair.Key);
                packet.Write(pair.Value);
            }
            packet.Write(members.Count);
            foreach (Friend member in members)
            {
                packet.Write(member.Id.Value);
                packet.Write(member.Name ?? "");
                Dictionary<string, string> values;
                memberData.TryGetValue(member.Id.Value, out values);
                packet.Write(values != null ? values.Count : 0);
                if (values != null)
                {
                    foreach (KeyValuePair<string, string> pair in values)
                    {
                        packet.Write(pair.Key);
                        packet.Write(pair.Value);
                    }
                }
            }
        }

        public static Lobby Read(Packet packet)
        {
            SteamId id = packet.ReadULong();
            Friend owner = new Friend(packet.ReadULong(), packet.ReadString());
            Lobby lobby = new Lobby(id, owner);
            lobby.MaxMembers = packet.ReadInt();
            int count = packet.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = packet.ReadString();
                lobby.data[key] = packet.ReadString();
            }
            int memberCount = packet.ReadInt();
            for (int i = 0; i < memberCount; i++)
            {
                Friend member = new Friend(packet.ReadULong(), packet.ReadString());
                lobby.AddMember(member);
                int values = packet.ReadInt();
                for (int j = 0; j < values; j++)
                {
                    string key = packet.ReadString();
                    string value = packet.ReadString();
                    Dictionary<string, string> map;
                    if (!lobby.memberData.TryGetValue(member.Id.Value, out map))
                    {
                        lobby.memberData[member.Id.Value] = map = new Dictionary<string, string>();
                    }
                    map[key] = value;
                }
            }
            return lobby;
        }

        /// <summary>Takes over another copy's data (a joiner receiving the host's lobby).</summary>
        public void CopyFrom(Lobby other)
        {
            Id = other.Id;
            Owner = other.Owner;
            MaxMembers = other.MaxMembers;
            data.Clear();
            foreach (KeyValuePair<string, string> pair in other.data)
            {
                data[pair.Key] = pair.Value;
            }
            members.Clear();
            members.AddRange(other.members);
            memberData.Clear();
            foreach (KeyValuePair<ulong, Dictionary<string, string>> pair in other.memberData)
            {
                memberData[pair.Key] = new Dictionary<string, string>(pair.Value);
            }
            RaiseChanged();
        }
    }
}
