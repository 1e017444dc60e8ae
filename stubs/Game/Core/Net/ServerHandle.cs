// Stand-in for the game's server-side message handlers (Assembly-CSharp): what the host does with each client message.
using Steamworks;
using UnityEngine;

public partial class ServerHandle
{
    private static Player PlayerOf(int fromClient)
    {
        Client client;
        return Server.clients != null && Server.clients.TryGetValue(fromClient, out client) && client != null ? client.player : null;
    }

    private static bool IsHost(int fromClient)
    {
        return LocalClient.instance != null && LocalClient.serverOwner && fromClient == LocalClient.instance.myId;
    }

    public static void WelcomeReceived(int fromClient, Packet packet)
    {
        int claimed = packet.ReadInt();
        string username = packet.ReadString();
        SteamId steamId = packet.ReadULong();
        if (claimed != fromClient)
        {
            Debug.LogWarning("Player \"" + username + "\" (ID: " + fromClient + ") has assumed the wrong client ID (" + claimed + ")!");
        }
        Client client = Server.clients[fromClient];
        client.player = new Player(fromClient, username, steamId);
        Debug.Log(username + " connected as player " + fromClient + ".");
        Lobby lobby = SteamManager.Instance != null ? SteamManager.Instance.currentLobby : null;
        if (lobby != null)
        {
            lobby.AddMember(new Friend(steamId, username));
            ServerSend.LobbyData(lobby);
        }
    }

    public static void LobbyMemberData(int fromClient, Packet packet)
    {
        string key = packet.ReadString();
        string value = packet.ReadString();
        Player player = PlayerOf(fromClient);
        Lobby lobby = SteamManager.Instance != null ? SteamManager.Instance.currentLobby : null;
        if (player == null || lobby == null)
        {
            return;
        }
        lobby.SetMemberValue(player.steamId, key, value);
        ServerSend.LobbyData(lobby);
    }

    /// <summary>A player is in the world: it learns about everyone, everyone learns about it.</summary>
    public static void PlayerFinishedLoading(int fromClient, Packet packet)
    {
        Vector3 position = packet.ReadVector3();
        Player player = PlayerOf(fromClient);
        if (player == null && IsHost(fromClient))
        {
            // The host's own seat gets its record when it loads.
            player = new Player(fromClient, SteamClient.Name, SteamClient.SteamId);
            Server.clients[fromClient].player = player;
        }
        if (player == null)
        {
            return;
        }
        player.loaded = true;
        player.pos = position;
        foreach (Client other in Server.clients.Values)
        {
            if (other.player == null || !other.player.loaded || other.id == fromClient)
            {
                continue;
            }
            ServerSend.SpawnPlayer(fromClient, other.player);
            ServerSend.SpawnPlayer(other.id, player);
        }
        if (!IsHost(fromClient))
        {
            int day = GameManager.instance != null ? GameManager.instance.currentDay : 0;
            ServerSend.DayTime(fromClient, day, DayCycle.time, DayCycle.totalTime);
            ServerSend.WorldState(fromClient);
        }
    }

    public static void PlayerPosition(int fromClient, Packet packet)
    {
        Vector3 position = packet.ReadVector3();
        float yaw = packet.ReadFloat();
        Player player = PlayerOf(fromClient);
        if (player == null)
        {
            return;
        }
        player.pos = position;
        ServerSend.PlayerPosition(fromClient, position, yaw);
    }

    public static void ChatMessage(int fromClient, Packet packet)
    {
        string message = packet.ReadString();
        Player player = PlayerOf(fromClient);
        string name = player != null ? player.username : "Player " + fromClient;
        ServerSend.SendChatMessage(fromClient, name, message);
    }

    public static void PlayerHp(int fromClient, Packet packet)
    {
        int hp = packet.ReadInt();
        int maxHp = packet.ReadInt();
        Player player = PlayerOf(fromClient);
        if (player == null)
        {
            return;
        }
        bool revived = player.dead && hp > 0;
        player.hp = hp;
        player.maxHp = maxHp;
        if (revived)
        {
            player.dead = false;
            ServerSend.RespawnPlayer(fromClient);
            PlayerManager manager;
            if (GameManager.players.TryGetValue(fromClient, out manager) && manager != null)
            {
                manager.dead = false;
            }
        }
        ServerSend.PlayerHp(fromClient, hp, maxHp);
    }

    public static void PlayerDied(int fromClient, Packet packet)
    {
        Player player = PlayerOf(fromClient);
        if (player == null)
        {
            return;
        }
        player.dead = true;
        player.AddStat("Deaths");
        ServerSend.PlayerDied(fromClient);
        if (GameManager.instance != null)
        {
            GameManager.instance.PlayerDied(fromClient);
        }
    }

    /// <summary>Damage to a player goes to the victim's machine; hurting someone else needs friendly fire.</summary>
    public static void PlayerHit(int fromClient, Packet packet)
    {
        int damage = packet.ReadInt();
        int hurtPlayerId = packet.ReadInt();
        float sharpness = packet.ReadFloat();
        int hitEffect = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        Player hurt = PlayerOf(hurtPlayerId);
        if (hurt == null || hurt.dead)
        {
            return;
        }
        if (hurtPlayerId != fromClient && (GameManager.gameSettings == null || GameManager.gameSettings.friendlyFire == GameSettings.FriendlyFire.Off))
        {
            return;
        }
        Player attacker = PlayerOf(fromClient);
        if (attacker != null && hurtPlayerId != fromClient)
        {
            attacker.AddStat("Damage done", damage);
        }
        hurt.AddStat("Damage taken", damage);
        if (IsHost(hurtPlayerId))
        {
            if (PlayerStatus.Instance != null)
            {
                PlayerStatus.Instance.DealDamage(damage);
            }
        }
        else
        {
            ServerSend.HitPlayer(fromClient, damage, hurtPlayerId, sharpness, hitEffect, pos);
        }
    }

    public static void WeaponInHand(int fromClient, Packet packet)
    {
        int objectID = packet.ReadInt();
        PlayerManager manager;
        if (GameManager.players.TryGetValue(fromClient, out manager) && manager != null)
        {
            manager.weaponInHand = objectID;
        }
        ServerSend.WeaponInHand(fromClient, objectID);
    }

    public static void DropItem(int fromClient, Packet packet)
    {
        int itemId = packet.ReadInt();
        int amount = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        ItemManager items = ItemManager.Instance;
        if (items == null || !items.allItems.ContainsKey(itemId) || amount <= 0)
        {
            return;
        }
        items.ServerDropItem(itemId, amount, pos);
    }

    /// <summary>The first to ask gets a dropped object; the host keeps the server's record of powerups.</summary>
    public static void PickupItem(int fromClient, Packet packet)
    {
        int objectID = packet.ReadInt();
        ItemManager items = ItemManager.Instance;
        GameObject drop;
        if (items == null || !items.list.TryGetValue(objectID, out drop) || drop == null)
        {
            return;
        }
        Item item = drop.GetComponent<Item>();
        if (item == null || item.claimedBy >= 0)
        {
            return;
        }
        item.claimedBy = fromClient;
        Player player = PlayerOf(fromClient);
        if (player != null && item.powerup != null)
        {
            player.AddPowerup(item.powerup.id);
            player.AddStat("Powerups picked up");
        }
        ServerSend.PickupItem(fromClient, objectID);
    }

    /// <summary>The host runs the interaction (ServerExecute, then AllExecute) and tells the others.</summary>
    public static void Interact(int fromClient, Packet packet)
    {
        int id = packet.ReadInt();
        Interactable interactable = GameStandIn.InteractableOf(id);
        if (interactable == null)
        {
            return;
        }
        interactable.ServerExecute(fromClient);
        interactable.AllExecute();
        ServerSend.Interact(id, fromClient);
    }

    public static void PlayerDamageMob(int fromClient, Packet packet)
    {
        int mobId = packet.ReadInt();
        int damage = packet.ReadInt();
        float sharpness = packet.ReadFloat();
        int hitEffect = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        Mob mob;
        if (MobManager.Instance == null || !MobManager.Instance.mobs.TryGetValue(mobId, out mob) || mob == null || mob.hitable == null)
        {
            return;
        }
        Player player = PlayerOf(fromClient);
        if (player != null)
        {
            player.AddStat("Damage done", damage);
        }
        mob.hitable.ServerHit(damage, hitEffect, pos, fromClient);
    }

    public static void ShipStatus(int fromClient, Packet packet)
    {
        Boat.BoatPackets status = (Boat.BoatPackets)packet.ReadInt();
        if (!IsHost(fromClient))
        {
            ClientHandle.ApplyShipStatus(status);
        }
        ServerSend.ShipStatus(fromClient, status);
    }

    public static void PlayerArmor(int fromClient, Packet packet)
    {
        int slot = packet.ReadInt();
        int itemId = packet.ReadInt();
        Player player = PlayerOf(fromClient);
        if (player != null)
        {
            player.UpdateArmor(slot, itemId);
        }
    }

    /// <summary>A seat's connection closed.</summary>
    public static void Disconnected(int fromClient)
    {
        Player player = PlayerOf(fromClient);
        if (player != null)
        {
            player.disconnected = true;
            Lobby lobby = SteamManager.Instance != null ? SteamManager.Instance.currentLobby : null;
            if (lobby != null)
            {
                lobby.RemoveMember(player.steamId);
                ServerSend.LobbyData(lobby);
            }
        }
        ServerSend.DisconnectPlayer(fromClient);
        if (GameManager.instance != null)
        {
            GameManager.instance.DisconnectPlayer(fromClient);
        }
    }
}
