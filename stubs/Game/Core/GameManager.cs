// Stand-in for the game's match manager (Assembly-CSharp): settings, players, the day counter, spawning, game over and leaving.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public enum GameState
    {
        Loading,
        Playing,
        GAME_OVER,
    }

    public static GameManager instance;

    /// <summary>The match's settings; set from the lobby before the game scene loads.</summary>
    public static GameSettings gameSettings;

    /// <summary>Everyone in the match by client id, the local player included.</summary>
    public static Dictionary<int, PlayerManager> players = new Dictionary<int, PlayerManager>();

    public static GameState state = GameState.Loading;

    public int currentDay;
    public bool boatLeft;

    /// <summary>Where players appear; set once the world stands.</summary>
    public Vector3 spawnPosition;

    public int winnerId = -1;

    private void Awake()
    {
        instance = this;
        players = new Dictionary<int, PlayerManager>();
        state = GameState.Loading;
        if (gameSettings == null)
        {
            gameSettings = new GameSettings(0);
        }
    }

    private void Start()
    {
        StartCoroutine(LoadGame());
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static int GetSeed()
    {
        return gameSettings != null ? gameSettings.Seed : 0;
    }

    // The world generates in the Start calls of its generators; the player spawns once it stands.
    private IEnumerator LoadGame()
    {
        yield return null;
        while (!GameStandIn.WorldReady())
        {
            yield return null;
        }
        spawnPosition = GameStandIn.FindSpawnPoint();
        int myId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
        SpawnLocalPlayer(myId, SteamManager.Instance != null ? Steamworks.SteamClient.Name : "Player", spawnPosition);
        state = GameState.Playing;
        Debug.Log("Loaded the game (" + gameSettings + ").");
        ClientSend.PlayerFinishedLoading();
    }

    private void SpawnLocalPlayer(int id, string username, Vector3 position)
    {
        GameObject player = GameStandIn.CreateLocalPlayer(position);
        PlayerManager manager = player.GetComponent<PlayerManager>();
        manager.id = id;
        manager.username = username;
        manager.isLocal = true;
        players[id] = manager;
    }

    /// <summary>Another player appears in this machine's world.</summary>
    public void SpawnPlayer(int id, string username, Vector3 position)
    {
        PlayerManager existing;
        if (players.TryGetValue(id, out existing) && existing != null)
        {
            existing.username = username;
            existing.disconnected = false;
            return;
        }
        GameObject other = GameStandIn.CreateOnlinePlayer(username, position);
        PlayerManager manager = other.GetComponent<PlayerManager>();
        manager.id = id;
        manager.username = username;
        players[id] = manager;
        Debug.Log(username + " joined the match.");
    }

    public void DisconnectPlayer(int id)
    {
        PlayerManager manager;
        if (!players.TryGetValue(id, out manager) || manager == null)
        {
            return;
        }
        manager.disconnected = true;
        manager.dead = true;
        players.Remove(id);
        if (ChatBox.Instance != null)
        {
            ChatBox.Instance.AppendMessage(-1, manager.username + " left the game.", "");
        }
        Destroy(manager.gameObject);
    }

    /// <summary>A multiplier on mob damage for the match's difficulty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float MobDamageMultiplier()
    {
        float difficulty = gameSettings == null ? 1f
            : gameSettings.difficulty == GameSettings.Difficulty.Easy ? 0.75f
            : gameSettings.difficulty == GameSettings.Difficulty.Gamer ? 1.5f : 1f;
        return difficulty * (1f + Mathf.Max(0, currentDay) * 0.05f);
    }

    /// <summary>A multiplier on mob health for the difficulty and the number of players.</summary>
    public float MobHpMultiplier()
    {
        float difficulty = gameSettings == null ? 1f
            : gameSettings.difficulty == GameSettings.Difficulty.Easy ? 0.8f
            : gameSettings.difficulty == GameSettings.Difficulty.Gamer ? 1.3f : 1f;
        return difficulty * (1f + 0.25f * Mathf.Max(0, GetPlayersInLobby() - 1)) * (1f + Mathf.Max(0, currentDay) * 0.1f);
    }

    public int GetPlayersInLobby()
    {
        int count = 0;
        foreach (PlayerManager player in players.Values)
        {
            if (player != null && !player.disconnected)
            {
                count++;
            }
        }
        return Mathf.Max(1, count);
    }

    public int GetPlayersAlive()
    {
        int count = 0;
        foreach (PlayerManager player in players.Values)
        {
            if (player != null && !player.disconnected && !player.dead)
            {
                count++;
            }
        }
        return count;
    }

    public void UpdateDay(int day)
    {
        currentDay = day;
    }

    /// <summary>A player died: on the host, the match ends once nobody is alive.</summary>
    public void PlayerDied(int id)
    {
        PlayerManager manager;
        if (players.TryGetValue(id, out manager) && manager != null)
        {
            manager.dead = true;
        }
        if (LocalClient.serverOwner && state == GameState.Playing && GetPlayersAlive() == 0)
        {
            GameOver(-2);
            ServerSend.GameOver(-2);
        }
    }

    /// <summary>Ends the match; winnerId -2 = everyone died, -3 = the ship left, otherwise a player.</summary>
    public void GameOver(int winnerId, float delay = 4f)
    {
        if (state == GameState.GAME_OVER)
        {
            return;
        }
        state = GameState.GAME_OVER;
        this.winnerId = winnerId;
        string text = winnerId == -3 ? "You escaped the island!" : winnerId == -2 ? "Everyone died." : "Game over.";
        Debug.Log("Game over: " + text);
        if (ChatBox.Instance != null)
        {
            ChatBox.Instance.AppendMessage(-1, "<color=orange>GAME OVER<color=white> - " + text, "");
        }
        if (AchievementManager.Instance != null)
        {
            AchievementManager.Instance.CheckGameOverAchievements(winnerId);
        }
    }

    /// <summary>Leaves the match and goes back to the main menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveGame()
    {
        Debug.Log("Leaving the match.");
        if (SteamManager.Instance != null)
        {
            SteamManager.Instance.LeaveLobby();
        }
        Time.timeScale = 1f;
        GameStandIn.BackToMenu();
    }
}
