// Stand-in for the game's storage chests (Assembly-CSharp): cells of item stacks under a shared id, and the table of all chests.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A storage container (a built chest, furnace or cauldron): its cells hold item stacks.</summary>
public partial class Chest : MonoBehaviour, SharedObject
{
    public int chestSize = 21;
    public InventoryItem[] cells;
    private int id = -1;

    protected virtual void Awake()
    {
        if (cells == null || cells.Length != chestSize)
        {
            cells = new InventoryItem[chestSize];
        }
    }

    public void SetId(int id)
    {
        this.id = id;
    }

    public int GetId()
    {
        return id;
    }

    /// <summary>Puts a stack of an item (or nothing, for itemId -1 or amount 0) into a cell.</summary>
    public void UpdateCell(int cellId, int itemId, int amount)
    {
        if (cells == null || cellId < 0 || cellId >= cells.Length)
        {
            return;
        }
        InventoryItem template = null;
        if (itemId >= 0 && amount > 0 && ItemManager.Instance != null)
        {
            ItemManager.Instance.allItems.TryGetValue(itemId, out template);
        }
        cells[cellId] = template != null ? template.Clone(amount) : null;
    }
}

public partial class ChestManager : MonoBehaviour
{
    public static ChestManager Instance;

    public Dictionary<int, Chest> chests = new Dictionary<int, Chest>();

    private void Awake()
    {
        Instance = this;
        chests = new Dictionary<int, Chest>();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void AddChest(Chest chest, int id)
    {
        chest.SetId(id);
        chests[id] = chest;
    }

    public void RemoveChest(int id)
    {
        chests.Remove(id);
    }
}
