// Stand-in for the game's player records (Assembly-CSharp): PlayerManager on every machine, Player on the server, OnlinePlayer for others.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

/// <summary>A player in this machine's world: the local one or another machine's.</summary>
public partial class PlayerManager : MonoBehaviour
{
    public int id;
    public string username;
    public bool dead;
    public bool disconnected;
    public bool isLocal;

    /// <summary>Item id of what the player holds (-1 = nothing).</summary>
    public int weaponInHand = -1;

    public int hp = 100;
    public int maxHp = 100;
}

/// <summary>Another machine's player as shown here.</summary>
public partial class OnlinePlayer : MonoBehaviour
{
    public PlayerManager manager;
    public Vector3 targetPosition;

    private void Update()
    {
        transform.position = Vector3.Lerp(transform.position, targetPosition, 0.5f);
    }
}

/// <summary>The server's record of a joined player.</summary>
public partial class Player
{
    /// <summary>The stat names a player's statistics are kept under.</summary>
    public static readonly string[] allStats =
    {
        "Day", "Kills", "Deaths", "Damage done", "Damage taken", "Powerups picked up", "Items crafted", "Resources gathered", "Bosses killed",
    };

    public int id;
    public string username;
    public SteamId steamId;
    public bool dead;
    public bool disconnected;
    public bool loaded;
    public Vector3 pos;
    public float hp = 100f;
    public int maxHp = 100;

    /// <summary>Item id worn in each armour slot (-1 = empty).</summary>
    public int[] armor = { -1, -1, -1, -1 };
    public int totalArmor;

    /// <summary>Count of each powerup by id.</summary>
    public int[] powerups;

    public Dictionary<string, int> stats = new Dictionary<string, int>();

    public Player(int id, string username, SteamId steamId)
    {
        this.id = id;
        this.username = username;
        this.steamId = steamId;
        Start();
    }

    private void Start()
    {
        int count = ItemManager.Instance != null && ItemManager.Instance.allPowerups != null ? ItemManager.Instance.allPowerups.Count : 0;
        powerups = new int[count];
        foreach (string stat in allStats)
        {
            stats[stat] = 0;
        }
    }

    /// <summary>The player put on or took off a piece of armour; the total follows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateArmor(int armorSlot, int itemId)
    {
        if (armorSlot < 0 || armorSlot >= armor.Length)
        {
            return;
        }
        armor[armorSlot] = itemId;
        totalArmor = 0;
        foreach (int worn in armor)
        {
            InventoryItem item;
            if (worn >= 0 && ItemManager.Instance != null && ItemManager.Instance.allItems.TryGetValue(worn, out item) && item != null)
            {
                totalArmor += item.armor;
            }
        }
    }

    public void AddPowerup(int powerupId)
    {
        if (powerups == null || powerupId >= powerups.Length)
        {
            int[] grown = new int[Mathf.Max(powerupId + 1, ItemManager.Instance != null ? ItemManager.Instance.allPowerups.Count : 0)];
            if (powerups != null)
            {
                System.Array.Copy(powerups, grown, powerups.Length);
            }
            powerups = grown;
        }
        if (powerupId >= 0)
        {
            powerups[powerupId]++;
        }
    }

    public void AddStat(string stat, int amount = 1)
    {
        int value;
        stats.TryGetValue(stat, out value);
        stats[stat] = value + amount;
    }
}
