// Stand-in-only: placing buildables and moving items into and out of chests, furnaces and cauldrons as a player would.
using UnityEngine;

public static partial class GameStandIn
{
    /// <summary>Places a carried buildable (a station, a chest...) in front of the local player.</summary>
    public static string Build(string itemName)
    {
        InventoryItem item = FindItem(itemName);
        InventoryUI inventory = InventoryUI.Instance;
        PlayerMovement me = Me;
        if (item == null || inventory == null || me == null)
        {
            return item == null ? "No item called " + itemName + "." : "Not in a match.";
        }
        if (!item.buildable || item.prefab == null)
        {
            return item.name + " cannot be placed.";
        }
        if (!inventory.RemoveItem(item, 1))
        {
            return "No " + item.name + " carried.";
        }
        Vector3 forward = me.orientation != null ? me.orientation.forward : Vector3.forward;
        Vector3 at = me.transform.position + forward * 3f;
        ClientSend.RequestBuild(item.id, at, Mathf.RoundToInt(me.orientation != null ? me.orientation.eulerAngles.y : 0f));
        return "Placed " + item.name + " at " + Where(at) + ".";
    }

    private static Chest NearestContainer(string kind)
    {
        string word = (kind ?? "").Trim().ToLowerInvariant();
        Vector3 at = Me != null ? Me.transform.position : Vector3.zero;
        return Nearest(Object.FindObjectsOfType<Chest>(), at, chest => word == "furnace" ? chest is FurnaceSync
            : word == "cauldron" ? chest is CauldronSync
            : word.Length == 0 || chest.GetType().Name.ToLowerInvariant().Contains(word) || chest.gameObject.name.ToLowerInvariant().Contains(word));
    }

    /// <summary>
    /// Puts carried items into the nearest container of a kind ("furnace", "cauldron", "chest"): a furnace or
    /// cauldron takes what it processes into its input and fuel into its fuel cell. The host's containers only.
    /// </summary>
    public static string PutInto(string kind, string itemName, int amount)
    {
        Chest chest = NearestContainer(kind);
        InventoryItem item = FindItem(itemName);
        InventoryUI inventory = InventoryUI.Instance;
        if (chest == null || item == null || inventory == null)
        {
            return chest == null ? "No " + kind + " around." : item == null ? "No item called " + itemName + "." : "Not in a match.";
        }
        if (!LocalClient.serverOwner)
        {
            return "Only the host's own containers can be filled here.";
        }
        amount = Mathf.Min(amount, inventory.GetAmount(item));
        if (amount <= 0)
        {
            return "No " + item.name + " carried.";
        }
        int cell = -1;
        if (chest is ProcessingChest)
        {
            cell = item.processable ? ProcessingChest.InputCell : item.fuel > 0f ? ProcessingChest.FuelCell : -1;
        }
        else
        {
            for (int i = 0; i < chest.cells.Length && cell < 0; i++)
            {
                if (chest.cells[i] == null || (chest.cells[i].id == item.id && chest.cells[i].amount < chest.cells[i].max))
                {
                    cell = i;
                }
            }
        }
        if (cell < 0)
        {
            return kind + " takes no " + item.name + ".";
        }
        InventoryItem there = chest.cells[cell];
        if (there != null && there.id != item.id)
        {
            return "The " + kind + " cell already holds " + there.name + ".";
        }
        StandNear(chest.transform.position, 2f);
        inventory.RemoveItem(item, amount);
        chest.UpdateCell(cell, item.id, (there != null ? there.amount : 0) + amount);
        return "Put " + item.name + " x" + amount + " into the " + kind + ".";
    }

    /// <summary>Takes everything out of the nearest container of a kind (a furnace's or cauldron's output only).</summary>
    public static string TakeFrom(string kind)
    {
        Chest chest = NearestContainer(kind);
        InventoryUI inventory = InventoryUI.Instance;
        if (chest == null || inventory == null)
        {
            return chest == null ? "No " + kind + " around." : "Not in a match.";
        }
        if (!LocalClient.serverOwner)
        {
            return "Only the host's own containers can be emptied here.";
        }
        StandNear(chest.transform.position, 2f);
        bool processor = chest is ProcessingChest;
        string taken = "";
        for (int i = 0; i < chest.cells.Length; i++)
        {
            InventoryItem stack = chest.cells[i];
            if (stack == null || (processor && i != ProcessingChest.OutputCell))
            {
                continue;
            }
            int left = inventory.AddItemToInventory(stack);
            chest.UpdateCell(i, stack.id, left);
            taken += (taken.Length > 0 ? ", " : "") + stack.name + " x" + (stack.amount - left);
        }
        return taken.Length > 0 ? "Took " + taken + "." : "The " + kind + " has nothing to take.";
    }

    /// <summary>The cells of the nearest container of a kind.</summary>
    public static string ContainerView(string kind)
    {
        Chest chest = NearestContainer(kind);
        if (chest == null)
        {
            return "No " + kind + " around.";
        }
        string text = chest.gameObject.name + ":";
        for (int i = 0; i < chest.cells.Length; i++)
        {
            if (chest.cells[i] != null)
            {
                text += " [" + i + "] " + chest.cells[i].name + " x" + chest.cells[i].amount;
            }
        }
        ProcessingChest processor = chest as ProcessingChest;
        if (processor != null && processor.Processing)
        {
            text += " (working)";
        }
        return text;
    }
}
