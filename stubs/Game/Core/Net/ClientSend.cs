// Stand-in for the game's client-to-server messages (Assembly-CSharp): what this machine tells the host.
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public partial class ClientSend
{
    private static void SendTCPData(Packet packet)
    {
        if (LocalClient.instance == null || LocalClient.instance.myId < 0)
        {
            return;
        }
        GameNetwork.ToServer(packet);
    }

    public static void WelcomeReceived(int myId, string username)
    {
        using (Packet packet = new Packet((int)ClientPackets.welcomeReceived))
        {
            packet.Write(myId);
            packet.Write(username ?? "");
            packet.Write(SteamClient.SteamId.Value);
            SendTCPData(packet);
        }
    }

    public static void LobbyMemberData(string key, string value)
    {
        using (Packet packet = new Packet((int)ClientPackets.lobbyMemberData))
        {
            packet.Write(key);
            packet.Write(value ?? "");
            SendTCPData(packet);
        }
    }

    public static void PlayerPosition(Vector3 position, float yaw)
    {
        using (Packet packet = new Packet((int)ClientPackets.playerPosition))
        {
            packet.Write(position);
            packet.Write(yaw);
            SendTCPData(packet);
        }
    }

    /// <summary>This machine has generated the world and spawned its player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PlayerFinishedLoading()
    {
        using (Packet packet = new Packet((int)ClientPackets.playerFinishedLoading))
        {
            Vector3 position = PlayerMovement.Instance != null ? PlayerMovement.Instance.transform.position : Vector3.zero;
            packet.Write(position);
            SendTCPData(packet);
        }
    }

    public static void SendChatMessage(string message)
    {
        using (Packet packet = new Packet((int)ClientPackets.chatMessage))
        {
            packet.Write(message ?? "");
            SendTCPData(packet);
        }
    }

    public static void PlayerHp(int hp, int maxHp)
    {
        using (Packet packet = new Packet((int)ClientPackets.playerHp))
        {
            packet.Write(hp);
            packet.Write(maxHp);
            SendTCPData(packet);
        }
    }

    public static void PlayerDied()
    {
        using (Packet packet = new Packet((int)ClientPackets.playerDied))
        {
            SendTCPData(packet);
        }
    }

    /// <summary>A player was hit (by this machine, or this machine's own player by a hazard): the host routes it to the victim.</summary>
    public static void PlayerHit(int damage, int hurtPlayerId, float sharpness, int hitEffect, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ClientPackets.playerHit))
        {
            packet.Write(damage);
            packet.Write(hurtPlayerId);
            packet.Write(sharpness);
            packet.Write(hitEffect);
            packet.Write(pos);
            SendTCPData(packet);
        }
    }

    public static void WeaponInHand(int itemId)
    {
        using (Packet packet = new Packet((int)ClientPackets.weaponInHand))
        {
            packet.Write(itemId);
            SendTCPData(packet);
        }
    }

    /// <summary>Asks the host to drop a stack (the host hands out the object id).</summary>
    public static void DropItem(int itemId, int amount, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ClientPackets.dropItem))
        {
            packet.Write(itemId);
            packet.Write(amount);
            packet.Write(pos);
            SendTCPData(packet);
        }
    }

    public static void PickupItem(int objectID)
    {
        using (Packet packet = new Packet((int)ClientPackets.pickupItem))
        {
            packet.Write(objectID);
            SendTCPData(packet);
        }
    }

    /// <summary>Uses the interactable with this shared id.</summary>
    public static void Interact(int id)
    {
        using (Packet packet = new Packet((int)ClientPackets.interact))
        {
            packet.Write(id);
            SendTCPData(packet);
        }
    }

    public static void PlayerDamageMob(int mobId, int damage, float sharpness, int hitEffect, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ClientPackets.playerDamageMob))
        {
            packet.Write(mobId);
            packet.Write(damage);
            packet.Write(sharpness);
            packet.Write(hitEffect);
            packet.Write(pos);
            SendTCPData(packet);
        }
    }

    /// <summary>The ship changed here (marked, found...): the others follow.</summary>
    public static void SendShipStatus(Boat.BoatPackets p)
    {
        using (Packet packet = new Packet((int)ClientPackets.shipStatus))
        {
            packet.Write((int)p);
            SendTCPData(packet);
        }
    }

    public static void PlayerArmor(int armorSlot, int itemId)
    {
        using (Packet packet = new Packet((int)ClientPackets.playerArmor))
        {
            packet.Write(armorSlot);
            packet.Write(itemId);
            SendTCPData(packet);
        }
    }
}
