// Stand-in-only: builds what the game's scene files hold (the main menu, the game scene's managers and HUD, the players).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameStandIn
{
    private static Texture2D slotTexture;
    private static Texture2D[] armorSilhouettes;

    // ---- UI pieces ----

    private static GameObject Panel(string name, Transform parent, bool layout)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform));
        panel.transform.SetParent(parent, false);
        if (layout)
        {
            panel.AddComponent<VerticalLayoutGroup>();
        }
        return panel;
    }

    private static TextMeshProUGUI Label(Transform parent, string name, string text)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    /// <summary>A button with a text child; the action is a persistent listener (method name on target) as a scene file has it.</summary>
    private static Button MakeButton(Transform parent, string label, Object target, string method)
    {
        GameObject go = new GameObject(label + " Button", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        Label(go.transform, "Text", label);
        if (target != null)
        {
            StandIn.AddPersistentListener(button.onClick, target, method);
        }
        return button;
    }

    private static Canvas MakeCanvas(string name, int order)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = order;
        go.AddComponent<CanvasScaler>();
        go.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    private static Texture2D Flat(string name, Color color, Color border)
    {
        const int size = 16;
        Texture2D texture = new Texture2D(size, size);
        texture.name = name;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                bool edge = x == 0 || y == 0 || x == size - 1 || y == size - 1;
                pixels[y * size + x] = edge ? border : color;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    /// <summary>An armour slot's silhouette: a light shape of the piece on the slot colour.</summary>
    private static Texture2D Silhouette(string name, int piece)
    {
        const int size = 16;
        Texture2D texture = new Texture2D(size, size);
        texture.name = name;
        Color slot = new Color(0.2f, 0.2f, 0.22f, 0.9f);
        Color shape = new Color(0.45f, 0.45f, 0.5f, 0.9f);
        Color[] pixels = new Color[size * size];
        int top = 12 - piece * 3;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                bool inShape = x >= 4 && x <= 11 && y >= top - 3 && y <= top;
                pixels[y * size + x] = inShape ? shape : slot;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static InventoryCell Cell(Transform parent, string name, InventoryCell.CellType type, Texture background, params InventoryItem.ItemTag[] tags)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RawImage back = go.AddComponent<RawImage>();
        back.texture = background;
        InventoryCell cell = go.AddComponent<InventoryCell>();
        cell.cellType = type;
        cell.tags = tags;
        GameObject icon = new GameObject("Item", typeof(RectTransform));
        icon.transform.SetParent(go.transform, false);
        cell.itemImage = icon.AddComponent<RawImage>();
        cell.itemImage.enabled = false;
        cell.amount = Label(go.transform, "Amount", "");
        return cell;
    }

    // ---- the main menu ----

    private static void BuildMenu()
    {
        Canvas canvas = MakeCanvas("MenuCanvas", 0);
        MenuUI menu = canvas.gameObject.AddComponent<MenuUI>();

        GameObject main = Panel("Main", canvas.transform, true);
        Label(main.transform, "Title", "Main Menu");
        MakeButton(main.transform, "Play", menu, "StartLobby");
        MakeButton(main.transform, "Quit", menu, "QuitGame");
        menu.mainUi = main;

        GameObject lobby = Panel("Lobby", canvas.transform, true);
        LobbySettings settings = lobby.AddComponent<LobbySettings>();
        Label(lobby.transform, "Title", "Lobby");
        settings.membersText = Label(lobby.transform, "Members", "");
        settings.seedText = Label(lobby.transform, "Seed", "");
        settings.gameModeText = MakeButton(lobby.transform, "Mode", settings, "NextGameMode").GetComponentInChildren<TextMeshProUGUI>();
        settings.friendlyFireText = MakeButton(lobby.transform, "Friendly fire", settings, "NextFriendlyFire").GetComponentInChildren<TextMeshProUGUI>();
        settings.difficultyText = MakeButton(lobby.transform, "Difficulty", settings, "NextDifficulty").GetComponentInChildren<TextMeshProUGUI>();
        settings.gameLengthText = MakeButton(lobby.transform, "Length", settings, "NextGameLength").GetComponentInChildren<TextMeshProUGUI>();
        MakeButton(lobby.transform, "Start Game", menu, "StartGame");
        MakeButton(lobby.transform, "Leave Lobby", menu, "LeaveLobby");
        menu.lobbyUi = lobby;
        menu.lobbySettings = settings;
        lobby.SetActive(false);
    }

    // ---- the game scene ----

    private static void BuildGame()
    {
        GameObject managers = new GameObject("GameManagers");
        managers.AddComponent<ItemManager>();

        BuildWorld();

        managers.AddComponent<GameManager>();
        managers.AddComponent<DayCycle>();
        managers.AddComponent<GameLoop>();
        managers.AddComponent<AchievementManager>();
        managers.AddComponent<MusicController>();
        managers.AddComponent<CameraShaker>();

        BuildHud();
    }

    private static void BuildHud()
    {
        Canvas canvas = MakeCanvas("UI", 10);
        UiController controller = canvas.gameObject.AddComponent<UiController>();
        controller.canvas = canvas;

        if (slotTexture == null)
        {
            slotTexture = Flat("InventorySlot", new Color(0.25f, 0.25f, 0.28f, 0.9f), new Color(0.1f, 0.1f, 0.1f, 1f));
            armorSilhouettes = new[] { Silhouette("HelmetSlot", 0), Silhouette("ChestSlot", 1), Silhouette("LegsSlot", 2), Silhouette("BootsSlot", 3) };
        }

        // Inventory: 8 hotbar cells, 24 bag cells, 4 armour cells under one parent (slot = sibling index).
        GameObject inventoryObject = Panel("Inventory", canvas.transform, false);
        InventoryUI inventory = inventoryObject.AddComponent<InventoryUI>();
        GameObject hotbarRow = Panel("Hotbar", canvas.transform, false);
        GameObject bag = Panel("Bag", inventoryObject.transform, false);
        GameObject armour = Panel("Armor", inventoryObject.transform, false);
        InventoryCell[] cells = new InventoryCell[32];
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = Cell(i < 8 ? hotbarRow.transform : bag.transform, "Cell " + i, InventoryCell.CellType.Inventory, slotTexture);
        }
        InventoryItem.ItemTag[] tags = { InventoryItem.ItemTag.Helmet, InventoryItem.ItemTag.Chest, InventoryItem.ItemTag.Legs, InventoryItem.ItemTag.Boots };
        InventoryCell[] armorCells = new InventoryCell[4];
        for (int i = 0; i < armorCells.Length; i++)
        {
            armorCells[i] = Cell(armour.transform, tags[i] + " Cell", InventoryCell.CellType.Armor, armorSilhouettes[i], tags[i]);
        }
        inventory.cells = cells;
        inventory.hotkeyCells = new InventoryCell[8];
        System.Array.Copy(cells, inventory.hotkeyCells, 8);
        inventory.armorCells = armorCells;
        inventory.allCells = new InventoryCell[cells.Length + armorCells.Length];
        cells.CopyTo(inventory.allCells, 0);
        armorCells.CopyTo(inventory.allCells, cells.Length);
        inventory.inventoryParent = inventoryObject;

        GameObject hotbarObject = hotbarRow;
        hotbarObject.AddComponent<Hotbar>();
        hotbarObject.AddComponent<UseInventory>();

        GameObject powerups = Panel("Powerups", canvas.transform, false);
        powerups.AddComponent<PowerupInventory>();
        powerups.AddComponent<PowerupUI>();

        canvas.gameObject.AddComponent<UiEvents>();

        // Crafting menus: by hand, and one per station.
        GameObject crafting = Panel("Crafting", canvas.transform, false);
        CraftingUI hand = Menu(crafting.transform, "Crafting", null,
            Tab("Basic", "Workbench"));
        CraftingUI workbench = Menu(crafting.transform, "Workbench", "Workbench",
            Tab("Stations", "Furnace", "Anvil", "Fletching Table", "Cauldron", "Chest"),
            Tab("Tools", "Wood Axe", "Wood Pickaxe", "Wood Sword"));
        CraftingUI anvil = Menu(crafting.transform, "Anvil", "Anvil",
            Tab("Tools", "Iron Axe", "Iron Pickaxe", "Mithril Axe", "Mithril Pickaxe", "Adamantite Axe", "Adamantite Pickaxe", "Obamium Axe", "Obamium Pickaxe"),
            Tab("Weapons", "Iron Sword", "Mithril Sword", "Adamantite Sword", "Obamium Sword"),
            Tab("Armor", "Iron Helmet", "Iron Chestplate", "Iron Pants", "Iron Boots",
                "Mithril Helmet", "Mithril Chestplate", "Mithril Pants", "Mithril Boots",
                "Adamantite Helmet", "Adamantite Chestplate", "Adamantite Pants", "Adamantite Boots",
                "Obamium Helmet", "Obamium Chestplate", "Obamium Pants", "Obamium Boots"));
        CraftingUI fletch = Menu(crafting.transform, "Fletching Table", "Fletching Table",
            Tab("Bows", "Wood Bow"),
            Tab("Arrows", "Flint Arrow"));

        // Pause menu.
        GameObject pause = Panel("Pause", canvas.transform, true);
        OtherInput input = canvas.gameObject.AddComponent<OtherInput>();
        Label(pause.transform, "Title", "Paused");
        MakeButton(pause.transform, "Resume", input, "Unpause");
        MakeButton(pause.transform, "Leave Game", GameManager.instance, "LeaveGame");
        pause.SetActive(false);
        input.pauseUi = pause;
        input.handcrafts = hand;
        input.workbench = workbench;
        input.anvil = anvil;
        input.fletch = fletch;

        GameObject chat = Panel("Chat", canvas.transform, false);
        ChatBox chatBox = chat.AddComponent<ChatBox>();
        chatBox.messages = Label(chat.transform, "Messages", "");

        GameObject boss = Panel("Boss", canvas.transform, false);
        BossUI bossUi = boss.AddComponent<BossUI>();
        GameObject row = Panel("BossBar", boss.transform, true);
        bossUi.bossName = Label(row.transform, "BossName", "");
        bossUi.bossHp = Label(row.transform, "BossHp", "");
        bossUi.layout = row.transform;
        row.SetActive(false);

        inventoryObject.SetActive(false);
    }

    private static CraftingUI.Tab Tab(string name, params string[] items)
    {
        CraftingUI.Tab tab = new CraftingUI.Tab { name = name };
        System.Collections.Generic.List<InventoryItem> found = new System.Collections.Generic.List<InventoryItem>();
        foreach (string itemName in items)
        {
            InventoryItem item = ItemManager.Instance != null ? ItemManager.Instance.GetItemByName(itemName) : null;
            if (item != null)
            {
                found.Add(item);
            }
        }
        tab.items = found.ToArray();
        return tab;
    }

    private static CraftingUI Menu(Transform parent, string name, string station, params CraftingUI.Tab[] tabs)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        CraftingUI ui = go.AddComponent<CraftingUI>();
        ui.stationName = station;
        ui.tabs = tabs;
        return ui;
    }

    // ---- players ----

    internal static GameObject CreateLocalPlayer(Vector3 position)
    {
        GameObject player = new GameObject("Player");
        player.transform.position = position;
        player.layer = 8;
        Rigidbody body = player.AddComponent<Rigidbody>();
        body.position = position;
        CapsuleCollider collider = player.AddComponent<CapsuleCollider>();
        collider.height = 2f;
        collider.radius = 0.5f;
        collider.center = Vector3.up;
        GameObject orientation = new GameObject("Orientation");
        orientation.transform.SetParent(player.transform, false);
        GameObject camera = new GameObject("Camera");
        camera.transform.SetParent(player.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        GameObject wind = new GameObject("WindParticles");
        wind.transform.SetParent(camera.transform, false);
        wind.AddComponent<ParticleSystem>();
        wind.SetActive(false);
        GameObject leaves = new GameObject("LeafParticles");
        leaves.transform.SetParent(camera.transform, false);
        leaves.AddComponent<ParticleSystem>();

        PlayerMovement movement = player.AddComponent<PlayerMovement>();
        movement.playerCam = camera.transform;
        movement.orientation = orientation.transform;
        PlayerStatus status = player.AddComponent<PlayerStatus>();
        status.windParticles = wind;
        status.leafParticles = leaves;
        player.AddComponent<PlayerInput>();
        player.AddComponent<HitBox>();
        player.AddComponent<PlayerManager>();
        return player;
    }

    internal static GameObject CreateOnlinePlayer(string username, Vector3 position)
    {
        GameObject player = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        player.name = "OnlinePlayer " + username;
        player.transform.position = position;
        player.layer = 8;
        player.AddComponent<PlayerManager>();
        OnlinePlayer online = player.AddComponent<OnlinePlayer>();
        online.targetPosition = position;
        online.manager = player.GetComponent<PlayerManager>();
        return player;
    }
}
