// Stand-in for the game's menu input (Assembly-CSharp): Escape, the inventory key, the pause menu and the open crafting menu.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class OtherInput : MonoBehaviour
{
    public enum CraftingState
    {
        None,
        Inventory,
        Workbench,
        Anvil,
        Fletch,
        Furnace,
        Cauldron,
        Chest,
    }

    public static OtherInput Instance;

    /// <summary>True while the camera must not follow the mouse (a menu holds the cursor).</summary>
    public static bool lockCamera;

    public GameObject pauseUi;
    public bool paused;

    public CraftingUI handcrafts;
    public CraftingUI workbench;
    public CraftingUI anvil;
    public CraftingUI fletch;

    /// <summary>Which menu is open (None = playing).</summary>
    public CraftingState craftingState;

    /// <summary>The crafting menu that is open, if any.</summary>
    public CraftingUI currentCrafting;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Play holds the cursor; leaving the match hands it back to the menus.</summary>
    private void Start()
    {
        HoldCursor(true);
    }

    /// <summary>Play locks and hides the cursor; a menu frees and shows it.</summary>
    private static void HoldCursor(bool held)
    {
        Cursor.lockState = held ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !held;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
            lockCamera = false;
            HoldCursor(false);
        }
    }

    /// <summary>True while any of the game's own UI (pause, inventory, crafting, chat) takes the input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OtherUiActive()
    {
        return paused || IsAnyMenuOpen() || (ChatBox.Instance != null && ChatBox.Instance.typing);
    }

    /// <summary>True while the inventory, a crafting menu or a chest is open.</summary>
    public bool IsAnyMenuOpen()
    {
        return craftingState != CraftingState.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (paused)
            {
                Unpause();
            }
            else if (IsAnyMenuOpen())
            {
                CloseMenus();
            }
            else
            {
                Pause();
            }
            return;
        }
        if (Input.GetKeyDown(InputManager.inventory) && !paused)
        {
            if (IsAnyMenuOpen())
            {
                CloseMenus();
            }
            else
            {
                OpenCrafting(handcrafts, CraftingState.Inventory);
            }
        }
    }

    /// <summary>Opens the pause menu; a single-player match stops its clock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause()
    {
        paused = true;
        if (pauseUi != null)
        {
            pauseUi.SetActive(true);
        }
        lockCamera = true;
        HoldCursor(false);
        if (GameManager.gameSettings != null && GameManager.gameSettings.multiplayer == GameSettings.Multiplayer.SinglePlayer)
        {
            Time.timeScale = 0f;
        }
    }

    public void Unpause()
    {
        paused = false;
        if (pauseUi != null)
        {
            pauseUi.SetActive(false);
        }
        Time.timeScale = 1f;
        lockCamera = IsAnyMenuOpen();
        if (!lockCamera)
        {
            HoldCursor(true);
        }
    }

    /// <summary>Opens a crafting menu (with the inventory beside it).</summary>
    public void OpenCrafting(CraftingUI ui, CraftingState state)
    {
        craftingState = state;
        currentCrafting = ui;
        if (InventoryUI.Instance != null && InventoryUI.Instance.inventoryParent != null)
        {
            InventoryUI.Instance.inventoryParent.SetActive(true);
        }
        lockCamera = true;
        HoldCursor(false);
    }

    public void CloseMenus()
    {
        currentCrafting = null;
        craftingState = CraftingState.None;
        if (InventoryUI.Instance != null && InventoryUI.Instance.inventoryParent != null)
        {
            InventoryUI.Instance.inventoryParent.SetActive(false);
        }
        lockCamera = paused;
        if (!paused)
        {
            HoldCursor(true);
        }
    }

    /// <summary>The crafting menu of a station item's name ("" or null = by hand).</summary>
    public CraftingUI StationMenu(string station, out CraftingState state)
    {
        string name = (station ?? "").Trim();
        if (name.Length == 0 || string.Equals(name, "hand", System.StringComparison.OrdinalIgnoreCase) || string.Equals(name, "inventory", System.StringComparison.OrdinalIgnoreCase))
        {
            state = CraftingState.Inventory;
            return handcrafts;
        }
        if (string.Equals(name, "Workbench", System.StringComparison.OrdinalIgnoreCase))
        {
            state = CraftingState.Workbench;
            return workbench;
        }
        if (string.Equals(name, "Anvil", System.StringComparison.OrdinalIgnoreCase))
        {
            state = CraftingState.Anvil;
            return anvil;
        }
        if (name.StartsWith("Fletch", System.StringComparison.OrdinalIgnoreCase))
        {
            state = CraftingState.Fletch;
            return fletch;
        }
        state = CraftingState.None;
        return null;
    }
}
