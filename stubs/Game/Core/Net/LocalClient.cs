// Stand-in for the game's local network client (Assembly-CSharp): this machine's id and the client-side packet handler table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LocalClient : MonoBehaviour
{
    public delegate void PacketHandler(Packet packet);

    public static LocalClient instance;

    /// <summary>Client-side handlers by packet id (ServerPackets, plus whatever mods add).</summary>
    public static Dictionary<int, PacketHandler> packetHandlers;

    /// <summary>True on the machine that runs the match's server.</summary>
    public static bool serverOwner;

    public int myId = -1;

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
        InitializeClientData();
    }

    private void Update()
    {
        // Traffic from sockets is handled here, on the frame loop.
        GameNetwork.Pump();
    }

    private void OnApplicationQuit()
    {
        GameNetwork.Shutdown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeClientData()
    {
        packetHandlers = new Dictionary<int, PacketHandler>
        {
            { (int)ServerPackets.welcome, ClientHandle.Welcome },
            { (int)ServerPackets.lobbyData, ClientHandle.LobbyData },
            { (int)ServerPackets.startGame, ClientHandle.StartGame },
            { (int)ServerPackets.spawnPlayer, ClientHandle.SpawnPlayer },
            { (int)ServerPackets.playerPosition, ClientHandle.PlayerPosition },
            { (int)ServerPackets.playerDisconnect, ClientHandle.PlayerDisconnect },
            { (int)ServerPackets.playerHp, ClientHandle.PlayerHp },
            { (int)ServerPackets.playerDied, ClientHandle.PlayerDied },
            { (int)ServerPackets.respawnPlayer, ClientHandle.RespawnPlayer },
            { (int)ServerPackets.hitPlayer, ClientHandle.HitPlayer },
            { (int)ServerPackets.weaponInHand, ClientHandle.WeaponInHand },
            { (int)ServerPackets.dropItemAtPosition, ClientHandle.DropItemAtPosition },
            { (int)ServerPackets.dropPowerupAtPosition, ClientHandle.DropPowerupAtPosition },
            { (int)ServerPackets.pickupItem, ClientHandle.PickupItem },
            { (int)ServerPackets.interact, ClientHandle.Interact },
            { (int)ServerPackets.buildItem, ClientHandle.BuildItem },
            { (int)ServerPackets.spawnMob, ClientHandle.SpawnMob },
            { (int)ServerPackets.mobDamage, ClientHandle.MobDamage },
            { (int)ServerPackets.killMob, ClientHandle.KillMob },
            { (int)ServerPackets.hitResource, ClientHandle.HitResource },
            { (int)ServerPackets.mobAttack, ClientHandle.MobAttack },
            { (int)ServerPackets.shipStatus, ClientHandle.ShipStatus },
            { (int)ServerPackets.shrineStart, ClientHandle.ShrineStart },
            { (int)ServerPackets.newDay, ClientHandle.NewDay },
            { (int)ServerPackets.dayTime, ClientHandle.DayTime },
            { (int)ServerPackets.gameOver, ClientHandle.GameOver },
            { (int)ServerPackets.sendMessage, ClientHandle.ReceiveChatMessage },
        };
    }

    /// <summary>Becomes the host's own client (id 0): its traffic to the server stays in this process.</summary>
    public void ConnectLocally()
    {
        serverOwner = true;
        myId = 0;
        InitializeClientData();
    }

    /// <summary>A joiner was given its seat by the host.</summary>
    public void ConnectedAs(int id)
    {
        serverOwner = false;
        myId = id;
        InitializeClientData();
    }

    /// <summary>Resets to "not connected" (leaving a match).</summary>
    public void Disconnect()
    {
        serverOwner = false;
        myId = -1;
    }
}
