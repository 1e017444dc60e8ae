// Stand-in for the game's main menu and lobby screen (Assembly-CSharp): Play opens a lobby, the lobby sets up and starts the match.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using UnityEngine;

public partial class MenuUI : MonoBehaviour
{
    public static MenuUI Instance;

    /// <summary>The main buttons (Play, Quit).</summary>
    public GameObject mainUi;

    /// <summary>The lobby screen: members, settings, Start Game, Leave Lobby.</summary>
    public GameObject lobbyUi;

    public LobbySettings lobbySettings;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        bool inLobby = SteamManager.Instance != null && SteamManager.Instance.currentLobby != null;
        if (mainUi != null)
        {
            mainUi.SetActive(!inLobby);
        }
        if (lobbyUi != null)
        {
            lobbyUi.SetActive(inLobby);
        }
    }

    /// <summary>The Play button: host a lobby.</summary>
    public void StartLobby()
    {
        if (SteamManager.Instance != null)
        {
            SteamManager.Instance.StartLobby();
        }
    }

    public void ShowLobby()
    {
        if (mainUi != null)
        {
            mainUi.SetActive(false);
        }
        if (lobbyUi != null)
        {
            lobbyUi.SetActive(true);
        }
        if (lobbySettings != null)
        {
            lobbySettings.Refresh();
        }
    }

    /// <summary>Leave Lobby: back to the main buttons.</summary>
    public void LeaveLobby()
    {
        if (SteamManager.Instance != null)
        {
            SteamManager.Instance.LeaveLobby();
        }
        if (lobbyUi != null)
        {
            lobbyUi.SetActive(false);
        }
        if (mainUi != null)
        {
            mainUi.SetActive(true);
        }
    }

    /// <summary>Start Game (host): the lobby's settings become the match's, and everyone loads in.</summary>
    public void StartGame()
    {
        if (!LocalClient.serverOwner)
        {
            return;
        }
        GameSettings settings = lobbySettings != null ? lobbySettings.GetSettings() : new GameSettings(0);
        ServerSend.StartGame(settings);
        GameStandIn.LoadGame(settings);
    }

    public void QuitGame()
    {
        Application.Quit();
    }
}

/// <summary>The lobby's settings as the host chose them, and the member list.</summary>
public partial class LobbySettings : MonoBehaviour
{
    public int seed;
    public GameSettings.GameMode gameMode = GameSettings.GameMode.Survival;
    public GameSettings.FriendlyFire friendlyFire = GameSettings.FriendlyFire.Off;
    public GameSettings.Difficulty difficulty = GameSettings.Difficulty.Normal;
    public GameSettings.GameLength gameLength = GameSettings.GameLength.Normal;

    public TextMeshProUGUI seedText;
    public TextMeshProUGUI gameModeText;
    public TextMeshProUGUI friendlyFireText;
    public TextMeshProUGUI difficultyText;
    public TextMeshProUGUI gameLengthText;
    public TextMeshProUGUI membersText;

    private void Awake()
    {
        seed = Random.Range(0, 100000);
    }

    private void Update()
    {
        Refresh();
    }

    public GameSettings GetSettings()
    {
        int members = SteamManager.Instance != null && SteamManager.Instance.currentLobby != null ? SteamManager.Instance.currentLobby.MemberCount : 1;
        return new GameSettings(seed, gameMode, friendlyFire, difficulty, gameLength,
            members > 1 || GameNetwork.ListenPort > 0 ? GameSettings.Multiplayer.MultiPlayer : GameSettings.Multiplayer.SinglePlayer);
    }

    public void NextGameMode()
    {
        gameMode = gameMode == GameSettings.GameMode.Survival ? GameSettings.GameMode.VERSUS : GameSettings.GameMode.Survival;
    }

    public void NextFriendlyFire()
    {
        friendlyFire = friendlyFire == GameSettings.FriendlyFire.Off ? GameSettings.FriendlyFire.On : GameSettings.FriendlyFire.Off;
    }

    public void NextDifficulty()
    {
        difficulty = (GameSettings.Difficulty)(((int)difficulty + 1) % 3);
    }

    public void NextGameLength()
    {
        gameLength = (GameSettings.GameLength)(((int)gameLength + 1) % 3);
    }

    public void Refresh()
    {
        Set(seedText, "Seed: " + seed);
        Set(gameModeText, "Mode: " + gameMode);
        Set(friendlyFireText, "Friendly fire: " + friendlyFire);
        Set(difficultyText, "Difficulty: " + difficulty);
        Set(gameLengthText, "Length: " + gameLength);
        Lobby lobby = SteamManager.Instance != null ? SteamManager.Instance.currentLobby : null;
        if (membersText != null)
        {
            List<string> names = new List<string>();
            if (lobby != null)
            {
                foreach (Friend member in lobby.Members)
                {
                    names.Add(member.Name + (lobby.IsOwnedBy(member.Id) ? " (host)" : ""));
                }
            }
            Set(membersText, "Players: " + string.Join(", ", names.ToArray()));
        }
    }

    private static void Set(TextMeshProUGUI text, string value)
    {
        if (text != null && text.text != value)
        {
            text.text = value;
        }
    }
}
