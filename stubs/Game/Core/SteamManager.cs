// Stand-in for the game's lobby glue (Assembly-CSharp): opens a lobby as host and holds the lobby this machine is in.
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public partial class SteamManager : MonoBehaviour
{
    public static SteamManager Instance;

    /// <summary>The lobby this machine is in; null in the main menu.</summary>
    public Lobby currentLobby;

    private static ulong nextLobbyId = 109775240000000001UL;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>Hosts: opens a lobby owned by this machine and the match's server; the lobby screen shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLobby()
    {
        LeaveLobby();
        currentLobby = new Lobby(nextLobbyId++, new Friend(SteamClient.SteamId, SteamClient.Name));
        Server.Start(currentLobby.MaxMembers);
        Server.clients[0].local = true;
        if (LocalClient.instance != null)
        {
            LocalClient.instance.ConnectLocally();
        }
        if (GameStandIn.Port > 0)
        {
            GameNetwork.Listen(GameStandIn.Port);
        }
        Debug.Log("Lobby " + currentLobby.Id + " created by " + SteamClient.Name + ".");
        if (MenuUI.Instance != null)
        {
            MenuUI.Instance.ShowLobby();
        }
    }

    /// <summary>A joiner received the host's lobby.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterLobby(Lobby lobby)
    {
        if (currentLobby == null)
        {
            currentLobby = lobby;
        }
        else
        {
            currentLobby.CopyFrom(lobby);
        }
    }

    /// <summary>Leaves the lobby and closes the server or the connection to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        currentLobby = null;
        GameNetwork.Shutdown();
        if (Server.Running)
        {
            Server.Stop();
        }
        if (LocalClient.instance != null)
        {
            LocalClient.instance.Disconnect();
        }
    }
}
