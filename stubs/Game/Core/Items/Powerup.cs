// Stand-in for the game's powerup definitions (Assembly-CSharp): a stackable passive bonus with a tier colour.
using UnityEngine;

public partial class Powerup : ScriptableObject
{
    public enum PowerTier
    {
        White,
        Blue,
        Orange,
    }

    public int id;
    public string description = "";
    public Sprite sprite;
    public Material material;
    public Mesh mesh;
    public PowerTier tier;

    public Color GetOutlineColor()
    {
        switch (tier)
        {
            case PowerTier.Blue:
                return new Color(0.3f, 0.55f, 1f);
            case PowerTier.Orange:
                return new Color(1f, 0.65f, 0.1f);
            default:
                return Color.white;
        }
    }
}

/// <summary>An item or powerup lying on the ground, with the id every machine knows it by.</summary>
public partial class Item : MonoBehaviour
{
    public InventoryItem item;
    public Powerup powerup;
    public int objectID;

    /// <summary>True once a pickup was asked for, so one click asks once.</summary>
    public bool pickedUp;

    /// <summary>Host: the client the object went to (-1 = still lying there).</summary>
    public int claimedBy = -1;

    public string GetName()
    {
        if (powerup != null)
        {
            return powerup.name;
        }
        return item != null ? item.name + (item.amount > 1 ? " x" + item.amount : "") : "Item";
    }

    /// <summary>The local player picks it up: the server decides who gets it.</summary>
    public void Interact()
    {
        if (pickedUp)
        {
            return;
        }
        if (item != null && InventoryUI.Instance != null && !InventoryUI.Instance.CanPickup(item))
        {
            return;
        }
        pickedUp = true;
        ClientSend.PickupItem(objectID);
    }
}
