// Stand-in for the game's inventory slot (Assembly-CSharp): holds one stack, shows its icon and amount.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryCell : MonoBehaviour
{
    public enum CellType
    {
        Inventory,
        Armor,
        Chest,
        Crafting,
    }

    public CellType cellType;

    /// <summary>The stack in this slot; null when empty.</summary>
    public InventoryItem currentItem;

    /// <summary>Armour slots accept only items with this tag (empty = anything).</summary>
    public InventoryItem.ItemTag[] tags = new InventoryItem.ItemTag[0];

    /// <summary>The item's icon and the amount text.</summary>
    public RawImage itemImage;
    public TextMeshProUGUI amount;

    /// <summary>Shows the current stack; an armour slot tells the player's status what is worn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCell()
    {
        if (currentItem != null && currentItem.amount <= 0)
        {
            currentItem = null;
        }
        if (itemImage != null)
        {
            itemImage.texture = currentItem != null && currentItem.sprite != null ? currentItem.sprite.texture : null;
            itemImage.enabled = currentItem != null;
        }
        if (amount != null)
        {
            amount.text = currentItem != null ? currentItem.GetAmount() : "";
        }
        if (cellType == CellType.Armor && PlayerStatus.Instance != null)
        {
            int slot = transform.GetSiblingIndex();
            if (slot < PlayerStatus.Instance.armor.Length)
            {
                InventoryItem worn = PlayerStatus.Instance.armor[slot];
                int wornId = worn != null ? worn.id : -1;
                int nowId = currentItem != null ? currentItem.id : -1;
                if (wornId != nowId)
                {
                    PlayerStatus.Instance.UpdateArmor(slot, nowId);
                }
            }
        }
    }

    public void RemoveItem()
    {
        currentItem = null;
        UpdateCell();
    }

    public override string ToString()
    {
        return currentItem != null ? currentItem.name + (currentItem.amount > 1 ? " x" + currentItem.amount : "") : "-";
    }
}
