// Stand-in for the game's chat (Assembly-CSharp): the message list, sending a line, and the chat's commands.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class ChatBox : MonoBehaviour
{
    public static ChatBox Instance;

    /// <summary>Every line shown, oldest first.</summary>
    public readonly List<string> lines = new List<string>();

    /// <summary>The visible chat text.</summary>
    public TextMeshProUGUI messages;

    /// <summary>What is being typed; typing is true while the input line is open.</summary>
    public string inputText = "";
    public bool typing;

    public int maxMessages = 100;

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

    /// <summary>A line appears in the chat. fromUser is the sender's client id (-1 for the game itself).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AppendMessage(int fromUser, string message, string fromUsername)
    {
        string line = string.IsNullOrEmpty(fromUsername) ? message : fromUsername + ": " + message;
        lines.Add(line);
        while (lines.Count > maxMessages)
        {
            lines.RemoveAt(0);
        }
        if (messages != null)
        {
            messages.text = string.Join("\n", lines.ToArray());
        }
        Debug.Log("[Chat] " + line);
    }

    /// <summary>The local player sends a line: a command runs here, anything else goes to everyone.</summary>
    public void SendMessage(string message)
    {
        ClearMessage();
        if (string.IsNullOrEmpty(message) || message.Trim().Length == 0)
        {
            return;
        }
        message = message.Trim();
        if (message.StartsWith("/"))
        {
            ChatCommand(message);
            return;
        }
        string name = Steamworks.SteamClient.Name;
        int me = LocalClient.instance != null ? LocalClient.instance.myId : -1;
        AppendMessage(me, message, name);
        ClientSend.SendChatMessage(message);
    }

    /// <summary>The chat's own commands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChatCommand(string message)
    {
        string command = message.Substring(1).Split(' ')[0].ToLowerInvariant();
        switch (command)
        {
            case "seed":
                AppendMessage(-1, "Seed: " + GameManager.GetSeed(), "");
                break;
            case "kill":
                if (PlayerStatus.Instance != null)
                {
                    PlayerStatus.Instance.DealDamage(1000000, (int)DamageType.Drowsiness);
                }
                break;
            case "help":
                AppendMessage(-1, "Commands: /seed, /kill, /help", "");
                break;
            default:
                AppendMessage(-1, "Unknown command: " + message, "");
                break;
        }
    }

    /// <summary>Empties and closes the input line.</summary>
    private void ClearMessage()
    {
        inputText = "";
        typing = false;
    }
}
