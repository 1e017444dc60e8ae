// Stand-in for the game's match server (Assembly-CSharp): the seats (clients) and the server-side packet handler table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public partial class Server
{
    public delegate void PacketHandler(int fromClient, Packet packet);

    public static Dictionary<int, PacketHandler> PacketHandlers;

    /// <summary>Seats by client id; the host's own seat is 0.</summary>
    public static Dictionary<int, Client> clients = new Dictionary<int, Client>();

    public static int MaxPlayers { get; private set; }

    public static bool Running { get; private set; }

    /// <summary>Opens the seats and the handler table; the host's own client takes seat 0.</summary>
    public static void Start(int maxPlayers)
    {
        MaxPlayers = maxPlayers;
        clients = new Dictionary<int, Client>();
        for (int i = 0; i < maxPlayers; i++)
        {
            clients.Add(i, new Client(i));
        }
        InitializeServerPackets();
        Running = true;
    }

    public static void Stop()
    {
        Running = false;
        foreach (Client client in clients.Values)
        {
            client.Disconnect();
        }
        clients = new Dictionary<int, Client>();
    }

    /// <summary>The first free seat other than the host's, or -1.</summary>
    public static int FreeSeat()
    {
        foreach (KeyValuePair<int, Client> pair in clients)
        {
            if (pair.Key != 0 && !pair.Value.Connected)
            {
                return pair.Key;
            }
        }
        return -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeServerPackets()
    {
        PacketHandlers = new Dictionary<int, PacketHandler>
        {
            { (int)ClientPackets.welcomeReceived, ServerHandle.WelcomeReceived },
            { (int)ClientPackets.lobbyMemberData, ServerHandle.LobbyMemberData },
            { (int)ClientPackets.playerPosition, ServerHandle.PlayerPosition },
            { (int)ClientPackets.playerFinishedLoading, ServerHandle.PlayerFinishedLoading },
            { (int)ClientPackets.chatMessage, ServerHandle.ChatMessage },
            { (int)ClientPackets.playerHp, ServerHandle.PlayerHp },
            { (int)ClientPackets.playerDied, ServerHandle.PlayerDied },
            { (int)ClientPackets.playerHit, ServerHandle.PlayerHit },
            { (int)ClientPackets.weaponInHand, ServerHandle.WeaponInHand },
            { (int)ClientPackets.dropItem, ServerHandle.DropItem },
            { (int)ClientPackets.pickupItem, ServerHandle.PickupItem },
            { (int)ClientPackets.interact, ServerHandle.Interact },
            { (int)ClientPackets.playerDamageMob, ServerHandle.PlayerDamageMob },
            { (int)ClientPackets.shipStatus, ServerHandle.ShipStatus },
            { (int)ClientPackets.playerArmor, ServerHandle.PlayerArmor },
            { (int)ClientPackets.hitResource, ServerHandle.HitResource },
            { (int)ClientPackets.requestBuild, ServerHandle.RequestBuild },
        };
    }
}

/// <summary>One seat of the server: the connection to a client and, once it joined, its player.</summary>
public partial class Client
{
    public int id;

    /// <summary>The joined player's server-side state; null while the seat is free.</summary>
    public Player player;

    /// <summary>The socket of a remote client; null for the host's own seat.</summary>
    internal GameNetwork.Connection connection;

    /// <summary>The host's own client sits in this process.</summary>
    public bool local;

    public Client(int clientId)
    {
        id = clientId;
    }

    public bool Connected
    {
        get { return local || connection != null; }
    }

    public void Disconnect()
    {
        if (connection != null)
        {
            connection.Close();
        }
        connection = null;
        local = false;
        player = null;
    }
}
