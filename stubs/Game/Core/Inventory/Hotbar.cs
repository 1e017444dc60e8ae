// Stand-in for the game's hotbar (Assembly-CSharp): the selected slot, what is held, and the clicks that swing it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Hotbar : MonoBehaviour
{
    public static Hotbar Instance;

    /// <summary>The selected slot (0-based).</summary>
    public int currentActive;

    /// <summary>The stack in the selected slot; null when empty.</summary>
    public InventoryItem currentItem;

    private int sentWeapon = -2;
    private float nextSwing;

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

    /// <summary>Number keys select a slot, the left button swings what is held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        InventoryUI inventory = InventoryUI.Instance;
        if (inventory == null || inventory.hotkeyCells == null)
        {
            return;
        }
        for (int i = 0; i < inventory.hotkeyCells.Length && i < 9; i++)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1 + i))
            {
                SelectSlot(i);
            }
        }
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (scroll != 0f)
        {
            int count = inventory.hotkeyCells.Length;
            SelectSlot(((currentActive + (scroll < 0f ? 1 : -1)) % count + count) % count);
        }
        if (OtherInput.Instance != null && OtherInput.Instance.OtherUiActive())
        {
            return;
        }
        if (Input.GetKey(InputManager.leftClick) && Time.time >= nextSwing && PlayerStatus.Instance != null && !PlayerStatus.Instance.IsPlayerDead())
        {
            float speed = currentItem != null ? Mathf.Max(0.1f, currentItem.attackSpeed) : 1f;
            nextSwing = Time.time + 0.6f / speed;
            if (HitBox.Instance != null)
            {
                HitBox.Instance.UseHitbox();
            }
        }
    }

    public void SelectSlot(int slot)
    {
        InventoryUI inventory = InventoryUI.Instance;
        if (inventory == null || slot < 0 || slot >= inventory.hotkeyCells.Length)
        {
            return;
        }
        currentActive = slot;
        UpdateHotbar();
    }

    /// <summary>Re-reads the selected cell; the server hears about a change of weapon.</summary>
    public void UpdateHotbar()
    {
        InventoryUI inventory = InventoryUI.Instance;
        if (inventory == null || inventory.hotkeyCells == null || inventory.hotkeyCells.Length == 0)
        {
            return;
        }
        currentActive = Mathf.Clamp(currentActive, 0, inventory.hotkeyCells.Length - 1);
        InventoryCell cell = inventory.hotkeyCells[currentActive];
        currentItem = cell.currentItem != null && cell.currentItem.amount > 0 ? cell.currentItem : null;
        int weapon = currentItem != null ? currentItem.id : -1;
        if (weapon != sentWeapon && LocalClient.instance != null && LocalClient.instance.myId >= 0)
        {
            sentWeapon = weapon;
            ClientSend.WeaponInHand(weapon);
        }
    }

    /// <summary>Uses up an amount of the held stack.</summary>
    public void UseItem(int amount)
    {
        InventoryUI inventory = InventoryUI.Instance;
        if (inventory == null || currentItem == null)
        {
            return;
        }
        InventoryCell cell = inventory.hotkeyCells[currentActive];
        cell.currentItem.amount -= amount;
        if (cell.currentItem.amount <= 0)
        {
            cell.currentItem = null;
        }
        cell.UpdateCell();
        UpdateHotbar();
    }
}

/// <summary>Right click with the held item: eat food, place a buildable.</summary>
public partial class UseInventory : MonoBehaviour
{
    public static UseInventory Instance;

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

    private void Update()
    {
        if (Input.GetKeyDown(InputManager.rightClick) && (OtherInput.Instance == null || !OtherInput.Instance.OtherUiActive()))
        {
            Use();
        }
    }

    public void Use()
    {
        Hotbar hotbar = Hotbar.Instance;
        InventoryItem item = hotbar != null ? hotbar.currentItem : null;
        if (item == null || PlayerStatus.Instance == null || PlayerStatus.Instance.IsPlayerDead())
        {
            return;
        }
        if (item.type == InventoryItem.ItemType.Food)
        {
            PlayerStatus.Instance.Eat(item);
            hotbar.UseItem(1);
        }
        else if (item.buildable && item.prefab != null && BuildManager.Instance != null && PlayerMovement.Instance != null)
        {
            Transform player = PlayerMovement.Instance.transform;
            Vector3 forward = PlayerMovement.Instance.orientation != null ? PlayerMovement.Instance.orientation.forward : Vector3.forward;
            ClientSend.RequestBuild(item.id, player.position + forward * 3f, Mathf.RoundToInt(PlayerMovement.Instance.orientation != null ? PlayerMovement.Instance.orientation.eulerAngles.y : 0f));
            hotbar.UseItem(1);
        }
    }
}
