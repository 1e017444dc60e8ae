// Stand-in for the game's server-to-client messages (Assembly-CSharp). Messages about something the host already did
// locally go to every other machine; the rest go to every machine, the host's own client included.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public partial class ServerSend
{
    // ---- transport ----

    private static void SendTCPData(int toClient, Packet packet)
    {
        GameNetwork.ToClient(toClient, packet);
    }

    /// <summary>Every connected machine, the host's own client included.</summary>
    private static void SendTCPDataToAll(Packet packet)
    {
        foreach (int id in Seats())
        {
            SendTCPData(id, packet);
        }
    }

    private static void SendTCPDataToAll(int exceptClient, Packet packet)
    {
        foreach (int id in Seats())
        {
            if (id != exceptClient)
            {
                SendTCPData(id, packet);
            }
        }
    }

    /// <summary>Every connected machine but the host, which did the thing itself.</summary>
    private static void SendToOthers(Packet packet)
    {
        SendTCPDataToAll(HostId, packet);
    }

    private static int HostId
    {
        get { return LocalClient.instance != null && LocalClient.serverOwner ? LocalClient.instance.myId : 0; }
    }

    private static List<int> Seats()
    {
        List<int> seats = new List<int>();
        if (Server.clients != null && Server.Running)
        {
            foreach (KeyValuePair<int, Client> pair in Server.clients)
            {
                if (pair.Value != null && pair.Value.Connected)
                {
                    seats.Add(pair.Key);
                }
            }
        }
        return seats;
    }

    // ---- joining ----

    /// <summary>A new connection gets its id, the lobby, the match's settings and whether the match runs.</summary>
    public static void Welcome(int toClient, string message)
    {
        using (Packet packet = new Packet((int)ServerPackets.welcome))
        {
            packet.Write(message);
            packet.Write(toClient);
            Lobby lobby = SteamManager.Instance != null ? SteamManager.Instance.currentLobby : null;
            packet.Write(lobby != null);
            if (lobby != null)
            {
                lobby.Write(packet);
            }
            bool inGame = GameManager.instance != null && GameManager.gameSettings != null;
            packet.Write(inGame);
            if (inGame)
            {
                GameManager.gameSettings.Write(packet);
            }
            SendTCPData(toClient, packet);
        }
    }

    public static void LobbyData(Lobby lobby)
    {
        using (Packet packet = new Packet((int)ServerPackets.lobbyData))
        {
            lobby.Write(packet);
            SendToOthers(packet);
        }
    }

    /// <summary>The host started the match from the lobby: everyone loads it with these settings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartGame(GameSettings settings)
    {
        using (Packet packet = new Packet((int)ServerPackets.startGame))
        {
            settings.Write(packet);
            SendToOthers(packet);
        }
    }

    // ---- players ----

    public static void SpawnPlayer(int toClient, Player player)
    {
        using (Packet packet = new Packet((int)ServerPackets.spawnPlayer))
        {
            packet.Write(player.id);
            packet.Write(player.username);
            packet.Write(player.pos);
            packet.Write(player.dead);
            SendTCPData(toClient, packet);
        }
    }

    public static void PlayerPosition(int fromClient, Vector3 position, float yaw)
    {
        using (Packet packet = new Packet((int)ServerPackets.playerPosition))
        {
            packet.Write(fromClient);
            packet.Write(position);
            packet.Write(yaw);
            SendTCPDataToAll(fromClient, packet);
        }
    }

    public static void DisconnectPlayer(int id)
    {
        using (Packet packet = new Packet((int)ServerPackets.playerDisconnect))
        {
            packet.Write(id);
            SendTCPDataToAll(id, packet);
        }
    }

    public static void PlayerHp(int fromClient, int hp, int maxHp)
    {
        using (Packet packet = new Packet((int)ServerPackets.playerHp))
        {
            packet.Write(fromClient);
            packet.Write(hp);
            packet.Write(maxHp);
            SendTCPDataToAll(fromClient, packet);
        }
    }

    public static void PlayerDied(int id)
    {
        using (Packet packet = new Packet((int)ServerPackets.playerDied))
        {
            packet.Write(id);
            SendTCPDataToAll(id, packet);
        }
    }

    public static void RespawnPlayer(int id)
    {
        using (Packet packet = new Packet((int)ServerPackets.respawnPlayer))
        {
            packet.Write(id);
            SendTCPDataToAll(id, packet);
        }
    }

    /// <summary>Damage for one player's machine to apply to its own player.</summary>
    public static void HitPlayer(int fromClient, int damage, int hurtPlayerId, float sharpness, int hitEffect, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ServerPackets.hitPlayer))
        {
            packet.Write(fromClient);
            packet.Write(damage);
            packet.Write(sharpness);
            packet.Write(hitEffect);
            packet.Write(pos);
            SendTCPData(hurtPlayerId, packet);
        }
    }

    /// <summary>What a player holds, shown on the other machines.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WeaponInHand(int fromClient, int objectID)
    {
        using (Packet packet = new Packet((int)ServerPackets.weaponInHand))
        {
            packet.Write(fromClient);
            packet.Write(objectID);
            SendTCPDataToAll(fromClient, packet);
        }
    }

    // ---- items ----

    /// <summary>The host dropped an item stack under objectID; the others create it too.</summary>
    public static void DropItemAtPosition(int itemId, int amount, int objectID, Vector3 pos)
    {
        using (Packet packet = DropItemPacket(itemId, amount, objectID, pos))
        {
            SendToOthers(packet);
        }
    }

    private static Packet DropItemPacket(int itemId, int amount, int objectID, Vector3 pos)
    {
        Packet packet = new Packet((int)ServerPackets.dropItemAtPosition);
        packet.Write(itemId);
        packet.Write(amount);
        packet.Write(objectID);
        packet.Write(pos);
        return packet;
    }

    public static void DropPowerupAtPosition(int powerupId, int objectID, Vector3 pos)
    {
        using (Packet packet = DropPowerupPacket(powerupId, objectID, pos))
        {
            SendToOthers(packet);
        }
    }

    private static Packet DropPowerupPacket(int powerupId, int objectID, Vector3 pos)
    {
        Packet packet = new Packet((int)ServerPackets.dropPowerupAtPosition);
        packet.Write(powerupId);
        packet.Write(objectID);
        packet.Write(pos);
        return packet;
    }

    /// <summary>A player got a dropped object: theirs to keep, gone for everyone.</summary>
    public static void PickupItem(int fromClient, int objectID)
    {
        using (Packet packet = new Packet((int)ServerPackets.pickupItem))
        {
            packet.Write(fromClient);
            packet.Write(objectID);
            SendTCPDataToAll(packet);
        }
    }

    // ---- world ----

    /// <summary>The host ran an interaction (ServerExecute, AllExecute); the others run AllExecute.</summary>
    public static void Interact(int interactId, int fromClient)
    {
        using (Packet packet = new Packet((int)ServerPackets.interact))
        {
            packet.Write(interactId);
            packet.Write(fromClient);
            SendToOthers(packet);
        }
    }

    /// <summary>A creature attacks a player: the host played it already.</summary>
    public static void MobAttack(int mobId, int targetPlayerId, int attackAnimationIndex)
    {
        using (Packet packet = new Packet((int)ServerPackets.mobAttack))
        {
            packet.Write(mobId);
            packet.Write(targetPlayerId);
            packet.Write(attackAnimationIndex);
            SendToOthers(packet);
        }
    }

    public static void ShipStatus(int fromClient, Boat.BoatPackets status)
    {
        using (Packet packet = new Packet((int)ServerPackets.shipStatus))
        {
            packet.Write((int)status);
            foreach (int id in Seats())
            {
                if (id != fromClient && id != HostId)
                {
                    SendTCPData(id, packet);
                }
            }
        }
    }

    /// <summary>The host started a battle shrine with these creatures.</summary>
    public static void ShrineStart(int[] mobIds, int shrineId)
    {
        using (Packet packet = new Packet((int)ServerPackets.shrineStart))
        {
            packet.Write(shrineId);
            packet.Write(mobIds.Length);
            foreach (int id in mobIds)
            {
                packet.Write(id);
            }
            SendToOthers(packet);
        }
    }

    public static void NewDay(int day, float time, float totalTime)
    {
        using (Packet packet = new Packet((int)ServerPackets.newDay))
        {
            packet.Write(day);
            packet.Write(time);
            packet.Write(totalTime);
            SendToOthers(packet);
        }
    }

    public static void DayTime(int toClient, int day, float time, float totalTime)
    {
        using (Packet packet = new Packet((int)ServerPackets.dayTime))
        {
            packet.Write(day);
            packet.Write(time);
            packet.Write(totalTime);
            SendTCPData(toClient, packet);
        }
    }

    /// <summary>The match ended on the host.</summary>
    public static void GameOver(int winnerId)
    {
        using (Packet packet = new Packet((int)ServerPackets.gameOver))
        {
            packet.Write(winnerId);
            SendToOthers(packet);
        }
    }

    /// <summary>A chat line for every machine but its sender's (-1: the game's own line, for all).</summary>
    public static void SendChatMessage(int fromUser, string fromUsername, string message)
    {
        using (Packet packet = new Packet((int)ServerPackets.sendMessage))
        {
            packet.Write(fromUser);
            packet.Write(fromUsername ?? "");
            packet.Write(message ?? "");
            SendTCPDataToAll(fromUser, packet);
        }
    }
}
