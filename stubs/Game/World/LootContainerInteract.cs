// Stand-in for the game's loot chests (Assembly-CSharp): a chest that gives one random powerup once.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A loot chest in the world. Using it (paying price coins, if any) asks the host, which drops a
/// powerup drawn with the chest's rarity weights; then the chest is opened on every machine and
/// stops being usable.
/// </summary>
public partial class LootContainerInteract : MonoBehaviour, Interactable, SharedObject
{
    /// <summary>Rarity weights of the powerup drawn: white, blue and orange (gold).</summary>
    public float white = 0.7f;
    public float blue = 0.25f;
    public float gold = 0.05f;
    /// <summary>Coins it costs to open (0 = free).</summary>
    public int price;
    /// <summary>A chest placed to try out powerups; the plugin leaves such chests to the game.</summary>
    public bool testPowerup;
    public bool opened;
    private int id = -1;

    public void Interact()
    {
        if (opened)
        {
            return;
        }
        if (price > 0)
        {
            InventoryItem coin = ItemManager.Instance != null ? ItemManager.Instance.GetItemByName("Coin") : null;
            if (coin == null || InventoryUI.Instance == null || !InventoryUI.Instance.RemoveItem(coin, price))
            {
                Debug.Log("Not enough coins to open the chest (" + price + ").");
                return;
            }
        }
        ClientSend.Interact(id);
    }

    public void LocalExecute()
    {
    }

    /// <summary>Host: drops the chest's powerup in front of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerExecute(int fromClient)
    {
        if (opened || ItemManager.Instance == null)
        {
            return;
        }
        Powerup powerup = ItemManager.Instance.GetRandomPowerup(white, blue, gold);
        if (powerup == null)
        {
            return;
        }
        ItemManager.Instance.ServerDropPowerup(powerup.id, transform.position + Vector3.up * 1.5f);
    }

    /// <summary>Every machine: the chest is open and no longer usable (its interaction is removed).</summary>
    public void AllExecute()
    {
        if (opened)
        {
            return;
        }
        opened = true;
        Destroy(this);
    }

    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    public string GetName()
    {
        return price > 0 ? "Open chest (" + price + " coins)" : "Open chest";
    }

    public bool IsStarted()
    {
        return opened;
    }

    public void SetId(int id)
    {
        this.id = id;
    }

    public int GetId()
    {
        return id;
    }
}
