// Stand-in for the game's inventory (Assembly-CSharp): the hotbar and bag cells, the armour cells, adding, taking and counting items.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryUI : MonoBehaviour
{
    public static InventoryUI Instance;

    /// <summary>The carried cells: the hotbar first, then the bag.</summary>
    public InventoryCell[] cells;

    /// <summary>Helmet, chest, legs, boots: siblings in that order.</summary>
    public InventoryCell[] armorCells;

    /// <summary>The hotbar's cells (the first of cells).</summary>
    public InventoryCell[] hotkeyCells;

    /// <summary>cells followed by armorCells.</summary>
    public InventoryCell[] allCells;

    /// <summary>The inventory window (shown with Tab).</summary>
    public GameObject inventoryParent;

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

    /// <summary>True when some of the stack fits.</summary>
    public bool CanPickup(InventoryItem item)
    {
        if (item == null)
        {
            return false;
        }
        foreach (InventoryCell cell in cells)
        {
            if (cell.currentItem == null)
            {
                return true;
            }
            if (cell.currentItem.id == item.id && cell.currentItem.amount < cell.currentItem.max)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Adds a stack to the carried cells, filling stacks of the same item first; returns what did not fit.</summary>
    public int AddItemToInventory(InventoryItem item)
    {
        if (item == null)
        {
            return 0;
        }
        int left = item.amount;
        foreach (InventoryCell cell in cells)
        {
            if (left <= 0)
            {
                break;
            }
            if (cell.currentItem != null && cell.currentItem.id == item.id && cell.currentItem.amount < cell.currentItem.max)
            {
                int add = Mathf.Min(left, cell.currentItem.max - cell.currentItem.amount);
                cell.currentItem.amount += add;
                left -= add;
                cell.UpdateCell();
            }
        }
        foreach (InventoryCell cell in cells)
        {
            if (left <= 0)
            {
                break;
            }
            if (cell.currentItem == null)
            {
                int add = Mathf.Min(left, Mathf.Max(1, item.max));
                cell.currentItem = item.Clone(add);
                left -= add;
                cell.UpdateCell();
            }
        }
        if (UiEvents.Instance != null)
        {
            UiEvents.Instance.CheckNewUnlocks(item.id);
        }
        if (Hotbar.Instance != null)
        {
            Hotbar.Instance.UpdateHotbar();
        }
        return left;
    }

    /// <summary>How many of an item the carried cells hold.</summary>
    public int GetAmount(InventoryItem item)
    {
        int total = 0;
        foreach (InventoryCell cell in cells)
        {
            if (cell.currentItem != null && item != null && cell.currentItem.id == item.id)
            {
                total += cell.currentItem.amount;
            }
        }
        return total;
    }

    /// <summary>Takes an amount of an item out of the carried cells (bag first, hotbar last).</summary>
    public bool RemoveItem(InventoryItem item, int count)
    {
        if (item == null || GetAmount(item) < count)
        {
            return false;
        }
        for (int i = cells.Length - 1; i >= 0 && count > 0; i--)
        {
            InventoryCell cell = cells[i];
            if (cell.currentItem == null || cell.currentItem.id != item.id)
            {
                continue;
            }
            int take = Mathf.Min(count, cell.currentItem.amount);
            cell.currentItem.amount -= take;
            count -= take;
            if (cell.currentItem.amount <= 0)
            {
                cell.currentItem = null;
            }
            cell.UpdateCell();
        }
        if (Hotbar.Instance != null)
        {
            Hotbar.Instance.UpdateHotbar();
        }
        return true;
    }

    /// <summary>True when the carried cells hold every requirement of the recipe.</summary>
    public bool HasRequirements(InventoryItem item)
    {
        if (item == null || item.requirements == null)
        {
            return false;
        }
        foreach (InventoryItem.CraftRequirement need in item.requirements)
        {
            if (need == null || need.item == null || GetAmount(need.item) < need.amount)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Wears a carried armour piece: it moves into the slot of its tag.</summary>
    public bool Equip(InventoryCell from)
    {
        if (from == null || from.currentItem == null || !from.currentItem.IsArmour())
        {
            return false;
        }
        foreach (InventoryCell slot in armorCells)
        {
            if (slot.tags != null && slot.tags.Length > 0 && slot.tags[0] == from.currentItem.tag)
            {
                InventoryItem previous = slot.currentItem;
                slot.currentItem = from.currentItem;
                from.currentItem = previous;
                slot.UpdateCell();
                from.UpdateCell();
                if (Hotbar.Instance != null)
                {
                    Hotbar.Instance.UpdateHotbar();
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>Lines for a textual view: each non-empty cell with its slot.</summary>
    public List<string> Describe()
    {
        List<string> lines = new List<string>();
        for (int i = 0; i < cells.Length; i++)
        {
            if (cells[i].currentItem != null)
            {
                lines.Add((i < hotkeyCells.Length ? "hotbar " + (i + 1) : "bag " + (i - hotkeyCells.Length + 1)) + ": " + cells[i]);
            }
        }
        string[] slots = { "helmet", "chest", "legs", "boots" };
        for (int i = 0; i < armorCells.Length; i++)
        {
            UnityEngine.UI.RawImage back = armorCells[i].GetComponent<UnityEngine.UI.RawImage>();
            lines.Add((i < slots.Length ? slots[i] : "armor " + i) + ": " + armorCells[i]
                + " (background " + (back != null && back.texture != null ? back.texture.name : "none") + ")");
        }
        return lines;
    }
}
