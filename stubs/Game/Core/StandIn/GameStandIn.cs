// Stand-in-only: the entries host/ and the tests drive the game stand-in through (boot, host/join/leave a match,
// the local player's actions) and the textual views of what a player sees.
using System.Collections.Generic;
using System.Globalization;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameStandIn
{
    public const string MenuScene = "Menu";
    public const string GameScene = "GameAfterLobby";

    /// <summary>The port a hosted match listens on (127.0.0.1); 0 = no second instance can join.</summary>
    public static int Port;

    private static bool booted;
    private static readonly Dictionary<string, GameObject> stationPrefabs = new Dictionary<string, GameObject>();

    // ---- the flow ----

    /// <summary>Starts the game: the persistent managers, then the main menu scene.</summary>
    public static void Boot(string playerName = "Player")
    {
        SteamClient.SetIdentity(playerName);
        if (!booted)
        {
            booted = true;
            StandIn.AddScene(MenuScene);
            StandIn.AddScene(GameScene);
            SceneManager.sceneLoaded += OnSceneLoaded;
        }
        if (SteamManager.Instance == null)
        {
            GameObject managers = new GameObject("Managers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<SteamManager>();
            managers.AddComponent<LocalClient>();
        }
        SceneManager.LoadScene(MenuScene);
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == MenuScene)
        {
            BuildMenu();
        }
        else if (scene.name == GameScene)
        {
            BuildGame();
        }
    }

    /// <summary>Loads the game scene with these settings (host after Start Game, a joiner when told).</summary>
    public static void LoadGame(GameSettings settings)
    {
        GameManager.gameSettings = settings;
        Debug.Log("Loading the match: " + settings);
        SceneManager.LoadScene(GameScene);
    }

    /// <summary>Back to the main menu (after leaving a match).</summary>
    public static void BackToMenu()
    {
        GameManager.state = GameManager.GameState.Loading;
        SceneManager.LoadScene(MenuScene);
    }

    /// <summary>
    /// From the main menu as a player would: Play, the lobby's settings, Start Game. A seed below 0 keeps the
    /// lobby's random seed. Returns false when not in the main menu.
    /// </summary>
    public static bool HostMatch(int seed = -1, GameSettings.GameMode gameMode = GameSettings.GameMode.Survival,
        GameSettings.Difficulty difficulty = GameSettings.Difficulty.Normal, GameSettings.FriendlyFire friendlyFire = GameSettings.FriendlyFire.Off,
        GameSettings.GameLength gameLength = GameSettings.GameLength.Normal)
    {
        MenuUI menu = MenuUI.Instance;
        if (menu == null || GameManager.instance != null)
        {
            return false;
        }
        if (SteamManager.Instance == null || SteamManager.Instance.currentLobby == null)
        {
            menu.StartLobby();
        }
        LobbySettings settings = menu.lobbySettings;
        if (settings != null)
        {
            if (seed >= 0)
            {
                settings.seed = seed;
            }
            settings.gameMode = gameMode;
            settings.difficulty = difficulty;
            settings.friendlyFire = friendlyFire;
            settings.gameLength = gameLength;
        }
        menu.StartGame();
        return true;
    }

    /// <summary>Connects to a host on 127.0.0.1:port; the host's welcome (handled in coming frames) loads the match.</summary>
    public static bool JoinMatch(int port)
    {
        if (GameManager.instance != null)
        {
            return false;
        }
        return GameNetwork.Connect(port);
    }

    /// <summary>Leaves the match (or the lobby) for the main menu.</summary>
    public static void Leave()
    {
        if (GameManager.instance != null)
        {
            GameManager.instance.LeaveGame();
        }
        else if (MenuUI.Instance != null)
        {
            MenuUI.Instance.LeaveLobby();
        }
    }

    // ---- hooks the world half fills (GameStandIn.World.cs) ----

    /// <summary>Builds the island's managers and generators into the game scene.</summary>
    static partial void BuildWorldScene();

    /// <summary>Sets ready to false while the island is still generating.</summary>
    static partial void CheckWorldReady(ref bool ready);

    /// <summary>Where players start on the island.</summary>
    static partial void FindWorldSpawn(ref Vector3 spawn);

    private static void BuildWorld()
    {
        BuildWorldScene();
    }

    internal static bool WorldReady()
    {
        bool ready = true;
        CheckWorldReady(ref ready);
        return ready;
    }

    internal static Vector3 FindSpawnPoint()
    {
        Vector3 spawn = new Vector3(0f, 400f, 0f);
        bool found = false;
        FindWorldSpawn(ref spawn);
        RaycastHit hit;
        if (Physics.Raycast(new Vector3(spawn.x, 400f, spawn.z), Vector3.down, out hit, 800f, 1 << 9, QueryTriggerInteraction.Ignore))
        {
            spawn = hit.point + Vector3.up * 0.1f;
            found = true;
        }
        if (!found && spawn.y > 300f)
        {
            spawn.y = 10f;
        }
        return spawn;
    }

    /// <summary>The interactable under a shared id (world objects and builds).</summary>
    internal static Interactable InteractableOf(int id)
    {
        ResourceManager resources = ResourceManager.Instance;
        GameObject root = null;
        if (resources == null || (!resources.list.TryGetValue(id, out root) && !resources.builds.TryGetValue(id, out root)) || root == null)
        {
            return null;
        }
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            Interactable interactable = behaviour as Interactable;
            SharedObject shared = behaviour as SharedObject;
            if (interactable != null && (shared == null || shared.GetId() == id))
            {
                return interactable;
            }
        }
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is Interactable)
            {
                return (Interactable)behaviour;
            }
        }
        return null;
    }

    /// <summary>The placed form of a station item: a block the player uses (furnaces and cauldrons are chests).</summary>
    internal static GameObject StationPrefab(string name)
    {
        GameObject prefab;
        if (stationPrefabs.TryGetValue(name, out prefab) && prefab != null)
        {
            return prefab;
        }
        prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prefab.name = name;
        prefab.layer = 10;
        prefab.transform.localScale = new Vector3(2f, 1.2f, 1.2f);
        if (name == "Furnace")
        {
            prefab.AddComponent<FurnaceSync>();
        }
        else if (name == "Cauldron")
        {
            prefab.AddComponent<CauldronSync>();
        }
        else if (name == "Chest")
        {
            prefab.AddComponent<Chest>();
        }
        else
        {
            prefab.AddComponent<CraftingStation>().station = name;
        }
        StandIn.MakeAsset(prefab);
        stationPrefabs[name] = prefab;
        return prefab;
    }

    // ---- the local player's actions ----

    private static PlayerMovement Me
    {
        get { return PlayerMovement.Instance; }
    }

    /// <summary>Puts the local player beside a point, facing it.</summary>
    /// <summary>Of the candidates that pass the test, the one nearest to point, or null.</summary>
    private static T Nearest<T>(IEnumerable<T> candidates, Vector3 point, System.Func<T, bool> passes) where T : Component
    {
        T nearest = null;
        float best = float.MaxValue;
        foreach (T candidate in candidates)
        {
            if (candidate == null || !passes(candidate))
            {
                continue;
            }
            float d = (candidate.transform.position - point).sqrMagnitude;
            if (d < best)
            {
                best = d;
                nearest = candidate;
            }
        }
        return nearest;
    }

    public static void StandNear(Vector3 target, float distance)
    {
        PlayerMovement me = Me;
        if (me == null)
        {
            return;
        }
        Vector3 from = me.transform.position - target;
        from.y = 0f;
        if (from.sqrMagnitude < 0.01f)
        {
            from = Vector3.back;
        }
        Vector3 spot = target + from.normalized * distance;
        RaycastHit hit;
        if (Physics.Raycast(new Vector3(spot.x, 400f, spot.z), Vector3.down, out hit, 800f, 1 << 9, QueryTriggerInteraction.Ignore))
        {
            spot.y = hit.point.y;
        }
        else
        {
            spot.y = target.y;
        }
        MoveTo(spot);
        Face(target);
    }

    public static void MoveTo(Vector3 position)
    {
        PlayerMovement me = Me;
        if (me == null)
        {
            return;
        }
        me.transform.position = position;
        Rigidbody body = me.GetRb();
        if (body != null)
        {
            body.position = position;
            body.velocity = Vector3.zero;
        }
    }

    /// <summary>Turns the player towards a point: level, or aimed at its height from the chest (as a bow is).</summary>
    public static void Face(Vector3 target, bool aimHeight = false)
    {
        PlayerMovement me = Me;
        if (me == null || PlayerInput.Instance == null)
        {
            return;
        }
        Vector3 look = target - me.transform.position - Vector3.up * HitBox.ChestHeight;
        float rise = look.y;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f)
        {
            PlayerInput.Instance.Look(Quaternion.LookRotation(look).eulerAngles.y, aimHeight ? -Mathf.Atan2(rise, look.magnitude) * Mathf.Rad2Deg : 0f);
        }
    }

    /// <summary>
    /// Walks up to the nearest object of a kind and uses it: "item" (a dropped item or powerup), "chest", "shrine",
    /// "wheel", "part" (a ship repair), "station", or any word of an interactable's name or type.
    /// </summary>
    public static string UseNearest(string kind)
    {
        PlayerMovement me = Me;
        if (me == null)
        {
            return "Not in a match.";
        }
        string word = (kind ?? "").Trim().ToLowerInvariant();
        Vector3 at = me.transform.position;
        if (word == "item" || word == "drop" || word == "dropped" || word == "powerup")
        {
            Item nearest = null;
            if (ItemManager.Instance != null)
            {
                var items = new List<Item>();
                foreach (GameObject drop in ItemManager.Instance.list.Values)
                {
                    items.Add(drop != null ? drop.GetComponent<Item>() : null);
                }
                nearest = Nearest(items, at, item => !item.pickedUp && (word != "powerup" || item.powerup != null));
            }
            if (nearest == null)
            {
                return "No dropped item around.";
            }
            StandNear(nearest.transform.position, 1f);
            nearest.Interact();
            return "Picking up " + nearest.GetName() + ".";
        }

        MonoBehaviour target = Nearest(Object.FindObjectsOfType<MonoBehaviour>(), at,
            behaviour => behaviour is Interactable && behaviour.isActiveAndEnabled && Matches(behaviour, (Interactable)behaviour, word));
        if (target == null)
        {
            return "No " + kind + " around.";
        }
        StandNear(target.transform.position, 2f);
        Interactable use = (Interactable)target;
        string name = SafeName(use);
        use.Interact();
        return "Used " + name + " at " + Where(target.transform.position) + ".";
    }

    private static bool Matches(MonoBehaviour behaviour, Interactable interactable, string word)
    {
        string type = behaviour.GetType().Name.ToLowerInvariant();
        switch (word)
        {
            case "chest":
                return type.Contains("lootcontainer") || type.Contains("chest");
            case "wheel":
            case "helm":
                return type == "finishgameinteract";
            case "part":
            case "repair":
            case "ship":
                return type == "repairinteract";
            case "shrine":
                return type.Contains("shrine");
            case "station":
                return type == "craftingstation";
        }
        return word.Length > 0 && (type.Contains(word) || SafeName(interactable).ToLowerInvariant().Contains(word)
            || behaviour.gameObject.name.ToLowerInvariant().Contains(word));
    }

    private static string SafeName(Interactable interactable)
    {
        try
        {
            return interactable.GetName() ?? "";
        }
        catch (System.Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Walks up to the nearest living creature, faces it and swings (the left button, in the coming frame); with a bow,
    /// aims at its body, height included, and walks only when it is out of range (never after a flyer).
    /// </summary>
    public static string AttackNearestMob()
    {
        PlayerMovement me = Me;
        Mob mob = MobManager.Instance == null ? null : Nearest(MobManager.Instance.mobs.Values, me != null ? me.transform.position : Vector3.zero,
            candidate => candidate.hitable != null && candidate.hitable.hp > 0);
        if (me == null || mob == null)
        {
            return me == null ? "Not in a match." : "No creature around.";
        }
        InventoryItem held = Hotbar.Instance != null ? Hotbar.Instance.currentItem : null;
        float reach = Mathf.Min(held != null ? held.attackRange : 1.5f, 2.5f);
        bool bow = held != null && held.type == InventoryItem.ItemType.Bow;
        Collider body = mob.GetComponentInChildren<Collider>();
        Vector3 aim = body != null ? body.bounds.center : mob.transform.position;
        float away = Vector3.Distance(me.transform.position + Vector3.up * HitBox.ChestHeight, aim);
        if (bow && mob.flying && away > held.attackRange)
        {
            return MobName(mob) + " flies out of the bow's range (" + Mathf.RoundToInt(away) + " m).";
        }
        if (!bow || away > held.attackRange)
        {
            StandNear(mob.transform.position, bow ? held.attackRange * 0.5f : Mathf.Max(1f, reach));
        }
        Face(aim, bow);
        StandIn.PressMouse(0);
        return "Attacking " + MobName(mob) + " (" + mob.hitable.hp + "/" + mob.hitable.maxHp + ").";
    }

    /// <summary>Selects a hotbar slot (0-based) with its number key, in the coming frame.</summary>
    public static void SelectHotbar(int slot)
    {
        StandIn.PressKey(KeyCode.Alpha1 + Mathf.Clamp(slot, 0, 8));
    }

    /// <summary>Opens a station's crafting menu ("hand" for the inventory's) and crafts an item there; returns what happened.</summary>
    public static string CraftAt(string station, string itemName)
    {
        OtherInput input = OtherInput.Instance;
        if (input == null)
        {
            return "Not in a match.";
        }
        OtherInput.CraftingState state;
        CraftingUI menu = input.StationMenu(station, out state);
        if (menu == null)
        {
            return "No crafting menu for " + station + ".";
        }
        input.OpenCrafting(menu, state);
        InventoryItem item = menu.Find(itemName);
        string refused = item == null ? itemName + " is not made at " + (menu.stationName ?? "hand") : menu.Craft(item);
        input.CloseMenus();
        return refused == null ? "Crafted " + item.name + (item.craftAmount > 1 ? " x" + item.craftAmount : "") + "." : "Cannot craft: " + refused + ".";
    }

    /// <summary>The recipes a station's menu shows, by tab (the unlocked ones).</summary>
    public static List<string> RecipesAt(string station)
    {
        List<string> lines = new List<string>();
        OtherInput.CraftingState state;
        CraftingUI menu = OtherInput.Instance != null ? OtherInput.Instance.StationMenu(station, out state) : null;
        if (menu == null)
        {
            return lines;
        }
        for (int i = 0; i < menu.tabs.Length; i++)
        {
            List<string> names = new List<string>();
            foreach (InventoryItem item in menu.Visible(i))
            {
                names.Add(item.name);
            }
            lines.Add(menu.tabs[i].name + ": " + string.Join(", ", names.ToArray()));
        }
        return lines;
    }

    /// <summary>Puts items into the local player's inventory, as a pickup does.</summary>
    public static string GiveItem(string name, int amount)
    {
        InventoryItem item = FindItem(name);
        if (item == null || InventoryUI.Instance == null)
        {
            return item == null ? "No item called " + name + "." : "Not in a match.";
        }
        int left = InventoryUI.Instance.AddItemToInventory(item.Clone(Mathf.Max(1, amount)));
        return "Got " + item.name + " x" + (Mathf.Max(1, amount) - left) + (left > 0 ? " (" + left + " did not fit)" : "") + ".";
    }

    public static string GivePowerup(string name)
    {
        Powerup powerup = null;
        if (ItemManager.Instance != null)
        {
            foreach (Powerup candidate in ItemManager.Instance.allPowerups.Values)
            {
                if (candidate != null && string.Equals(candidate.name, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    powerup = candidate;
                }
            }
        }
        if (powerup == null || PowerupInventory.Instance == null)
        {
            return powerup == null ? "No powerup called " + name + "." : "Not in a match.";
        }
        PowerupInventory.Instance.AddPowerup(powerup.id);
        return "Got " + powerup.name + ".";
    }

    public static InventoryItem FindItem(string name)
    {
        if (ItemManager.Instance == null)
        {
            return null;
        }
        foreach (InventoryItem item in ItemManager.Instance.allItems.Values)
        {
            if (item != null && string.Equals(item.name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>Wears a carried armour piece by name.</summary>
    public static string Equip(string name)
    {
        InventoryUI inventory = InventoryUI.Instance;
        if (inventory == null)
        {
            return "Not in a match.";
        }
        foreach (InventoryCell cell in inventory.cells)
        {
            if (cell.currentItem != null && string.Equals(cell.currentItem.name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return inventory.Equip(cell) ? "Wearing " + name + "." : name + " is not armour.";
            }
        }
        return "No " + name + " carried.";
    }

    /// <summary>Sends a chat line (or runs a /command) as the local player.</summary>
    public static void Chat(string line)
    {
        if (ChatBox.Instance != null)
        {
            ChatBox.Instance.SendMessage(line);
        }
    }

    // ---- what a player sees ----

    public static List<string> InventoryView()
    {
        List<string> lines = new List<string>();
        if (InventoryUI.Instance == null)
        {
            lines.Add("Not in a match.");
            return lines;
        }
        InventoryItem held = Hotbar.Instance != null ? Hotbar.Instance.currentItem : null;
        lines.Add("Held (slot " + ((Hotbar.Instance != null ? Hotbar.Instance.currentActive : 0) + 1) + "): " + (held != null ? held.name + (held.amount > 1 ? " x" + held.amount : "") : "nothing"));
        lines.AddRange(InventoryUI.Instance.Describe());
        if (PowerupInventory.Instance != null)
        {
            List<string> powerups = PowerupInventory.Instance.Describe();
            if (powerups.Count > 0)
            {
                lines.Add("Powerups: " + string.Join(", ", powerups.ToArray()));
            }
        }
        return lines;
    }

    public static List<string> MobsView(float radius)
    {
        List<string> lines = new List<string>();
        Vector3 at = Me != null ? Me.transform.position : Vector3.zero;
        if (MobManager.Instance == null)
        {
            return lines;
        }
        List<KeyValuePair<float, string>> found = new List<KeyValuePair<float, string>>();
        foreach (KeyValuePair<int, Mob> pair in MobManager.Instance.mobs)
        {
            Mob mob = pair.Value;
            if (mob == null || mob.hitable == null || mob.hitable.hp <= 0)
            {
                continue;
            }
            float distance = Vector3.Distance(mob.transform.position, at);
            if (distance <= radius)
            {
                float size = mob.transform.localScale.x;
                found.Add(new KeyValuePair<float, string>(distance, MobName(mob) + " #" + pair.Key + "  hp " + mob.hitable.hp + "/" + mob.hitable.maxHp
                    + "  " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m"
                    + (Mathf.Abs(size - 1f) > 0.001f ? "  size " + size.ToString("0.##", CultureInfo.InvariantCulture) : "")));
            }
        }
        found.Sort((a, b) => a.Key.CompareTo(b.Key));
        foreach (KeyValuePair<float, string> entry in found)
        {
            lines.Add(entry.Value);
        }
        return lines;
    }

    private static string MobName(Mob mob)
    {
        return mob.hitable != null && !string.IsNullOrEmpty(mob.hitable.entityName) ? mob.hitable.entityName
            : mob.mobType != null ? mob.mobType.name : mob.name;
    }

    /// <summary>Chat lines from index `from` on.</summary>
    public static List<string> ChatView(int from)
    {
        List<string> lines = new List<string>();
        if (ChatBox.Instance == null)
        {
            return lines;
        }
        for (int i = Mathf.Max(0, from); i < ChatBox.Instance.lines.Count; i++)
        {
            lines.Add(ChatBox.Instance.lines[i]);
        }
        return lines;
    }

    public static int ChatCount
    {
        get { return ChatBox.Instance != null ? ChatBox.Instance.lines.Count : 0; }
    }

    public static List<string> StatusView()
    {
        List<string> lines = new List<string>();
        PlayerStatus status = PlayerStatus.Instance;
        if (status == null || GameManager.instance == null)
        {
            lines.Add(MenuUI.Instance != null && MenuUI.Instance.lobbyUi != null && MenuUI.Instance.lobbyUi.activeSelf ? "In the lobby." : "In the main menu.");
            return lines;
        }
        lines.Add("Day " + GameManager.instance.currentDay + ", time " + DayCycle.time.ToString("0.00", CultureInfo.InvariantCulture) + (DayCycle.IsNight ? " (night)" : " (day)")
            + ", " + GameManager.state + ", seed " + GameManager.GetSeed() + (LocalClient.serverOwner ? ", host" : ", client " + LocalClient.instance.myId));
        lines.Add("HP " + Mathf.CeilToInt(status.hp) + "/" + status.maxHp + "  shield " + Mathf.CeilToInt(status.shield) + "/" + status.maxShield
            + "  stamina " + Mathf.RoundToInt(status.stamina) + "  hunger " + Mathf.RoundToInt(status.hunger) + "  armor " + Mathf.RoundToInt(status.Armor)
            + (status.IsPlayerDead() ? "  DEAD" : ""));
        lines.Add("Cursor " + (Cursor.lockState == CursorLockMode.Locked ? "locked" : "free") + (Cursor.visible ? " and visible" : " and hidden")
            + (Time.timeScale == 0f ? ", game paused" : ", time scale " + Time.timeScale.ToString("0.##", CultureInfo.InvariantCulture)));
        if (Me != null)
        {
            lines.Add("Position " + Where(Me.transform.position));
        }
        foreach (PlayerManager player in GameManager.players.Values)
        {
            if (player != null && !player.isLocal)
            {
                lines.Add("Player " + player.id + " " + player.username + (player.dead ? " (dead)" : "") + " at " + Where(player.transform.position));
            }
        }
        return lines;
    }

    private static string Where(Vector3 position)
    {
        return "(" + position.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + position.y.ToString("0.0", CultureInfo.InvariantCulture)
            + ", " + position.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
    }
}

/// <summary>A placed crafting station: using it opens its crafting menu.</summary>
public partial class CraftingStation : MonoBehaviour, Interactable, SharedObject
{
    public string station;
    private int id = -1;

    public void Interact()
    {
        LocalExecute();
    }

    public void LocalExecute()
    {
        OtherInput input = OtherInput.Instance;
        if (input == null)
        {
            return;
        }
        OtherInput.CraftingState state;
        CraftingUI menu = input.StationMenu(station, out state);
        if (menu != null)
        {
            input.OpenCrafting(menu, state);
        }
    }

    public void AllExecute()
    {
    }

    public void ServerExecute(int fromClient)
    {
    }

    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    public string GetName()
    {
        return station;
    }

    public bool IsStarted()
    {
        return false;
    }

    public void SetId(int newId)
    {
        id = newId;
    }

    public int GetId()
    {
        return id;
    }
}
