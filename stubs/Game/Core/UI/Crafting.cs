// Stand-in for the game's recipe unlocks and crafting menus (Assembly-CSharp): which recipes are known, and crafting at a station.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class UiEvents : MonoBehaviour
{
    public static UiEvents Instance;

    /// <summary>Items the player has held, by item id.</summary>
    private bool[] unlockedHard;

    /// <summary>Recipes the player can see and craft, by item id.</summary>
    private bool[] unlockedSoft;

    /// <summary>Stations the player has had, by item id.</summary>
    private bool[] stationsUnlocked;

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

    /// <summary>Sizes the unlock tables to the item table and unlocks the recipes that need nothing special.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        int count = ItemManager.Instance != null ? ItemManager.Instance.allItems.Count : 0;
        int size = 0;
        if (ItemManager.Instance != null)
        {
            foreach (int id in ItemManager.Instance.allItems.Keys)
            {
                size = Mathf.Max(size, id + 1);
            }
        }
        size = Mathf.Max(size, count);
        unlockedHard = new bool[size];
        unlockedSoft = new bool[size];
        stationsUnlocked = new bool[size];
        if (ItemManager.Instance != null)
        {
            foreach (InventoryItem item in ItemManager.Instance.allItems.Values)
            {
                // Recipes that only need wood are known from the start.
                if (item != null && item.craftable && item.requirements != null && item.requirements.Length > 0
                    && item.requirements[0].item != null && item.requirements[0].item.name == "Wood")
                {
                    unlockedSoft[item.id] = true;
                }
            }
        }
    }

    public bool IsUnlocked(int itemId)
    {
        return unlockedSoft != null && itemId >= 0 && itemId < unlockedSoft.Length && unlockedSoft[itemId];
    }

    /// <summary>The player got an item: recipes that use it may become known.</summary>
    public void CheckNewUnlocks(int itemId)
    {
        if (unlockedHard == null || itemId < 0 || itemId >= unlockedHard.Length || ItemManager.Instance == null)
        {
            return;
        }
        unlockedHard[itemId] = true;
        InventoryItem got;
        if (ItemManager.Instance.allItems.TryGetValue(itemId, out got) && got != null && got.type == InventoryItem.ItemType.Station)
        {
            stationsUnlocked[itemId] = true;
        }
        foreach (InventoryItem item in ItemManager.Instance.allItems.Values)
        {
            if (item == null || !item.craftable || item.requirements == null || item.requirements.Length == 0
                || item.id < 0 || item.id >= unlockedSoft.Length || unlockedSoft[item.id])
            {
                continue;
            }
            bool known = true;
            for (int i = 0; i < item.requirements.Length; i++)
            {
                InventoryItem.CraftRequirement need = item.requirements[i];
                bool has = need != null && need.item != null && need.item.id >= 0 && need.item.id < unlockedHard.Length && unlockedHard[need.item.id];
                if (item.unlockWithFirstRequirementOnly)
                {
                    known = has;
                    break;
                }
                known &= has;
            }
            if (known)
            {
                unlockedSoft[item.id] = true;
            }
        }
    }
}

/// <summary>A station's crafting menu: tabs of recipes.</summary>
public partial class CraftingUI : MonoBehaviour
{
    [System.Serializable]
    public class Tab
    {
        public string name;
        public InventoryItem[] items = new InventoryItem[0];
    }

    /// <summary>The station item this menu belongs to (null for crafting by hand).</summary>
    public string stationName;

    public Tab[] tabs = new Tab[0];

    /// <summary>Every recipe of every tab, filled by Start.</summary>
    public List<InventoryItem> allItems = new List<InventoryItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        allItems.Clear();
        foreach (Tab tab in tabs)
        {
            if (tab != null && tab.items != null)
            {
                allItems.AddRange(tab.items);
            }
        }
    }

    /// <summary>The recipes of a tab the player has unlocked.</summary>
    public List<InventoryItem> Visible(int tab)
    {
        List<InventoryItem> shown = new List<InventoryItem>();
        if (tab < 0 || tab >= tabs.Length || tabs[tab] == null || tabs[tab].items == null)
        {
            return shown;
        }
        foreach (InventoryItem item in tabs[tab].items)
        {
            if (item != null && item.craftable && UiEvents.Instance != null && UiEvents.Instance.IsUnlocked(item.id))
            {
                shown.Add(item);
            }
        }
        return shown;
    }

    public InventoryItem Find(string itemName)
    {
        foreach (Tab tab in tabs)
        {
            if (tab == null || tab.items == null)
            {
                continue;
            }
            foreach (InventoryItem item in tab.items)
            {
                if (item != null && string.Equals(item.name, itemName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
        }
        return null;
    }

    /// <summary>Crafts a recipe listed here: takes the requirements, gives craftAmount. Returns why not, or null.</summary>
    public string Craft(InventoryItem item)
    {
        InventoryUI inventory = InventoryUI.Instance;
        if (item == null || inventory == null)
        {
            return "nothing to craft";
        }
        if (!allItems.Contains(item))
        {
            return item.name + " is not made here";
        }
        if (!item.craftable || UiEvents.Instance == null || !UiEvents.Instance.IsUnlocked(item.id))
        {
            return item.name + " is not unlocked";
        }
        if (!inventory.HasRequirements(item))
        {
            return "missing materials for " + item.name;
        }
        foreach (InventoryItem.CraftRequirement need in item.requirements)
        {
            inventory.RemoveItem(need.item, need.amount);
        }
        int left = inventory.AddItemToInventory(item.Clone(Mathf.Max(1, item.craftAmount)));
        if (left > 0 && ItemManager.Instance != null && PlayerMovement.Instance != null)
        {
            ClientSend.DropItem(item.id, left, PlayerMovement.Instance.transform.position + Vector3.up);
        }
        if (AchievementManager.Instance != null)
        {
            AchievementManager.Instance.ItemCrafted();
        }
        return null;
    }
}
