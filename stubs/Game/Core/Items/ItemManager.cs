// Stand-in for the game's item manager (Assembly-CSharp): the item and powerup tables, and the items lying on the ground.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;

    /// <summary>Every item by id; the vanilla ones first, in a fixed order.</summary>
    public Dictionary<int, InventoryItem> allItems;
    public Dictionary<int, Powerup> allPowerups;
    public Dictionary<string, InventoryItem> stringToItem;
    public Dictionary<string, int> stringToPowerupId;

    /// <summary>Dropped items and powerups by object id.</summary>
    public Dictionary<int, GameObject> list = new Dictionary<int, GameObject>();

    /// <summary>Powerups by tier, for chests.</summary>
    public List<Powerup> powerupsWhite, powerupsBlue, powerupsOrange;

    private static int currentId;

    private void Awake()
    {
        Instance = this;
        currentId = 0;
        list = new Dictionary<int, GameObject>();
        InitAllPowerups();
        InitAllItems();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>Builds the item table from the vanilla definitions.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitAllItems()
    {
        allItems = new Dictionary<int, InventoryItem>();
        stringToItem = new Dictionary<string, InventoryItem>();
        InventoryItem[] items = VanillaItems.Items();
        for (int i = 0; i < items.Length; i++)
        {
            items[i].id = i;
            allItems.Add(i, items[i]);
            stringToItem[items[i].name] = items[i];
        }
    }

    public void InitAllPowerups()
    {
        allPowerups = new Dictionary<int, Powerup>();
        stringToPowerupId = new Dictionary<string, int>();
        powerupsWhite = new List<Powerup>();
        powerupsBlue = new List<Powerup>();
        powerupsOrange = new List<Powerup>();
        Powerup[] powerups = VanillaItems.Powerups();
        for (int i = 0; i < powerups.Length; i++)
        {
            powerups[i].id = i;
            allPowerups.Add(i, powerups[i]);
            stringToPowerupId[powerups[i].name] = i;
            (powerups[i].tier == Powerup.PowerTier.White ? powerupsWhite
                : powerups[i].tier == Powerup.PowerTier.Blue ? powerupsBlue : powerupsOrange).Add(powerups[i]);
        }
    }

    public InventoryItem GetItemByName(string name)
    {
        foreach (InventoryItem item in allItems.Values)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>A random powerup: the weights pick the tier (white, blue, gold).</summary>
    public Powerup GetRandomPowerup(float whiteWeight, float blueWeight, float orangeWeight)
    {
        float total = whiteWeight + blueWeight + orangeWeight;
        float roll = Random.Range(0f, total);
        List<Powerup> pool = roll < whiteWeight ? powerupsWhite : roll < whiteWeight + blueWeight ? powerupsBlue : powerupsOrange;
        if (pool == null || pool.Count == 0)
        {
            pool = powerupsWhite;
        }
        return pool == null || pool.Count == 0 ? null : pool[Random.Range(0, pool.Count)];
    }

    /// <summary>The next object id for something dropped (the host hands these out).</summary>
    public int GetNextId()
    {
        return currentId++;
    }

    private void TakeId(int objectId)
    {
        if (objectId >= currentId)
        {
            currentId = objectId + 1;
        }
    }

    /// <summary>Puts a stack of an item on the ground under the given object id.</summary>
    public void DropItemAtPosition(int itemId, int amount, Vector3 pos, int objectID)
    {
        InventoryItem template = allItems[itemId];
        Drop(template.name + " (dropped)", pos, objectID).item = template.Clone(amount);
    }

    public void DropPowerupAtPosition(int powerupId, Vector3 pos, int objectID)
    {
        Powerup powerup = allPowerups[powerupId];
        Drop(powerup.name + " (powerup)", pos, objectID).powerup = powerup;
    }

    /// <summary>A dropped object on the ground, listed under objectID.</summary>
    private Item Drop(string name, Vector3 pos, int objectID)
    {
        GameObject drop = new GameObject(name);
        drop.transform.position = pos;
        Item item = drop.AddComponent<Item>();
        item.objectID = objectID;
        TakeId(objectID);
        list[objectID] = drop;
        return item;
    }

    /// <summary>Host: drops a stack under a new object id and tells the other machines.</summary>
    internal void ServerDropItem(int itemId, int amount, Vector3 pos)
    {
        int objectID = GetNextId();
        DropItemAtPosition(itemId, amount, pos, objectID);
        ServerSend.DropItemAtPosition(itemId, amount, objectID, pos);
    }

    /// <summary>Host: drops a powerup under a new object id and tells the other machines.</summary>
    internal void ServerDropPowerup(int powerupId, Vector3 pos)
    {
        int objectID = GetNextId();
        DropPowerupAtPosition(powerupId, pos, objectID);
        ServerSend.DropPowerupAtPosition(powerupId, objectID, pos);
    }

    /// <summary>Removes a dropped object (picked up or despawned).</summary>
    public void RemoveItem(int objectID)
    {
        GameObject drop;
        if (list.TryGetValue(objectID, out drop))
        {
            list.Remove(objectID);
            if (drop != null)
            {
                Destroy(drop);
            }
        }
    }
}
