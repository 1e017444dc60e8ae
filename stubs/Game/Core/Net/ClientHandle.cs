// Stand-in for the game's client-side message handlers (Assembly-CSharp): what each machine does with the host's messages.
using Steamworks;
using UnityEngine;

public partial class ClientHandle
{
    private static PlayerManager ManagerOf(int id)
    {
        PlayerManager manager;
        return GameManager.players != null && GameManager.players.TryGetValue(id, out manager) ? manager : null;
    }

    private static int MyId
    {
        get { return LocalClient.instance != null ? LocalClient.instance.myId : -1; }
    }

    /// <summary>A joiner is told its seat, the lobby and, if the match runs, its settings; it then loads in.</summary>
    public static void Welcome(Packet packet)
    {
        string message = packet.ReadString();
        int myId = packet.ReadInt();
        Lobby lobby = packet.ReadBool() ? Lobby.Read(packet) : null;
        bool inGame = packet.ReadBool();
        GameSettings settings = inGame ? GameSettings.Read(packet) : null;
        Debug.Log("Message from server: " + message + " (player " + myId + ")");
        LocalClient.instance.ConnectedAs(myId);
        ClientSend.WelcomeReceived(myId, SteamClient.Name);
        if (lobby != null && SteamManager.Instance != null)
        {
            SteamManager.Instance.EnterLobby(lobby);
        }
        if (settings != null)
        {
            GameStandIn.LoadGame(settings);
        }
        else if (MenuUI.Instance != null)
        {
            MenuUI.Instance.ShowLobby();
        }
    }

    public static void LobbyData(Packet packet)
    {
        Lobby lobby = Lobby.Read(packet);
        if (SteamManager.Instance != null)
        {
            SteamManager.Instance.EnterLobby(lobby);
        }
    }

    public static void StartGame(Packet packet)
    {
        GameStandIn.LoadGame(GameSettings.Read(packet));
    }

    public static void SpawnPlayer(Packet packet)
    {
        int id = packet.ReadInt();
        string username = packet.ReadString();
        Vector3 position = packet.ReadVector3();
        bool dead = packet.ReadBool();
        if (GameManager.instance == null || id == MyId)
        {
            return;
        }
        GameManager.instance.SpawnPlayer(id, username, position);
        PlayerManager manager = ManagerOf(id);
        if (manager != null)
        {
            manager.dead = dead;
        }
    }

    public static void PlayerPosition(Packet packet)
    {
        int id = packet.ReadInt();
        Vector3 position = packet.ReadVector3();
        float yaw = packet.ReadFloat();
        PlayerManager manager = ManagerOf(id);
        if (manager == null || id == MyId)
        {
            return;
        }
        OnlinePlayer online = manager.GetComponent<OnlinePlayer>();
        if (online != null)
        {
            online.targetPosition = position;
        }
        manager.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    public static void PlayerDisconnect(Packet packet)
    {
        int id = packet.ReadInt();
        if (GameManager.instance != null)
        {
            GameManager.instance.DisconnectPlayer(id);
        }
    }

    public static void PlayerHp(Packet packet)
    {
        int id = packet.ReadInt();
        int hp = packet.ReadInt();
        int maxHp = packet.ReadInt();
        PlayerManager manager = ManagerOf(id);
        if (manager != null)
        {
            manager.hp = hp;
            manager.maxHp = maxHp;
        }
    }

    public static void PlayerDied(Packet packet)
    {
        int id = packet.ReadInt();
        PlayerManager manager = ManagerOf(id);
        if (manager != null)
        {
            manager.dead = true;
        }
    }

    public static void RespawnPlayer(Packet packet)
    {
        int id = packet.ReadInt();
        PlayerManager manager = ManagerOf(id);
        if (manager != null)
        {
            manager.dead = false;
        }
    }

    public static void HitPlayer(Packet packet)
    {
        int fromClient = packet.ReadInt();
        int damage = packet.ReadInt();
        packet.ReadFloat();
        packet.ReadInt();
        packet.ReadVector3();
        if (PlayerStatus.Instance != null)
        {
            PlayerStatus.Instance.DealDamage(damage);
        }
    }

    public static void WeaponInHand(Packet packet)
    {
        int id = packet.ReadInt();
        int itemId = packet.ReadInt();
        PlayerManager manager = ManagerOf(id);
        if (manager != null)
        {
            manager.weaponInHand = itemId;
        }
    }

    public static void DropItemAtPosition(Packet packet)
    {
        int itemId = packet.ReadInt();
        int amount = packet.ReadInt();
        int objectID = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        if (ItemManager.Instance != null && ItemManager.Instance.allItems.ContainsKey(itemId))
        {
            ItemManager.Instance.DropItemAtPosition(itemId, amount, pos, objectID);
        }
    }

    public static void DropPowerupAtPosition(Packet packet)
    {
        int powerupId = packet.ReadInt();
        int objectID = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        if (ItemManager.Instance != null && ItemManager.Instance.allPowerups.ContainsKey(powerupId))
        {
            ItemManager.Instance.DropPowerupAtPosition(powerupId, pos, objectID);
        }
    }

    /// <summary>Someone got a dropped object: if it is this machine's player, into the inventory; gone either way.</summary>
    public static void PickupItem(Packet packet)
    {
        int fromClient = packet.ReadInt();
        int objectID = packet.ReadInt();
        ItemManager items = ItemManager.Instance;
        GameObject drop;
        if (items == null || !items.list.TryGetValue(objectID, out drop))
        {
            return;
        }
        Item item = drop != null ? drop.GetComponent<Item>() : null;
        if (item != null && fromClient == MyId)
        {
            if (item.powerup != null)
            {
                if (PowerupInventory.Instance != null)
                {
                    PowerupInventory.Instance.AddPowerup(item.powerup.id);
                }
                if (ChatBox.Instance != null)
                {
                    ChatBox.Instance.AppendMessage(-1, "Picked up " + item.powerup.name, "");
                }
            }
            else if (item.item != null && InventoryUI.Instance != null)
            {
                int left = InventoryUI.Instance.AddItemToInventory(item.item);
                if (left > 0 && PlayerMovement.Instance != null)
                {
                    ClientSend.DropItem(item.item.id, left, PlayerMovement.Instance.transform.position + Vector3.up);
                }
            }
        }
        items.RemoveItem(objectID);
    }

    public static void Interact(Packet packet)
    {
        int id = packet.ReadInt();
        packet.ReadInt();
        Interactable interactable = GameStandIn.InteractableOf(id);
        if (interactable != null)
        {
            interactable.AllExecute();
        }
    }

    public static void MobAttack(Packet packet)
    {
        int mobId = packet.ReadInt();
        int target = packet.ReadInt();
        int animation = packet.ReadInt();
        Mob mob;
        if (MobManager.Instance != null && MobManager.Instance.mobs.TryGetValue(mobId, out mob) && mob != null)
        {
            mob.Attack(target, animation);
        }
    }

    public static void ShipStatus(Packet packet)
    {
        ApplyShipStatus((Boat.BoatPackets)packet.ReadInt());
    }

    /// <summary>The ship's change made on another machine, made here too.</summary>
    public static void ApplyShipStatus(Boat.BoatPackets status)
    {
        if (Boat.Instance != null)
        {
            Boat.Instance.UpdateShipStatus(status);
        }
    }

    public static void ShrineStart(Packet packet)
    {
        int shrineId = packet.ReadInt();
        int count = packet.ReadInt();
        int[] mobIds = new int[Mathf.Clamp(count, 0, 1000)];
        for (int i = 0; i < mobIds.Length; i++)
        {
            mobIds[i] = packet.ReadInt();
        }
        GameObject root;
        if (ResourceManager.Instance == null || !ResourceManager.Instance.list.TryGetValue(shrineId, out root) || root == null)
        {
            return;
        }
        ShrineInteractable shrine = root.GetComponentInChildren<ShrineInteractable>(true);
        if (shrine != null)
        {
            shrine.StartShrine(mobIds);
        }
    }

    public static void NewDay(Packet packet)
    {
        int day = packet.ReadInt();
        float time = packet.ReadFloat();
        float total = packet.ReadFloat();
        DayCycle.SetClock(time, total);
        if (GameLoop.Instance != null)
        {
            GameLoop.Instance.StartDay(day);
        }
    }

    public static void DayTime(Packet packet)
    {
        int day = packet.ReadInt();
        float time = packet.ReadFloat();
        float total = packet.ReadFloat();
        DayCycle.SetClock(time, total);
        if (GameLoop.Instance != null)
        {
            GameLoop.Instance.currentDay = day;
        }
        if (GameManager.instance != null)
        {
            GameManager.instance.UpdateDay(day);
        }
    }

    public static void GameOver(Packet packet)
    {
        int winnerId = packet.ReadInt();
        if (GameManager.instance != null)
        {
            GameManager.instance.GameOver(winnerId);
        }
    }

    /// <summary>Chat: the sender's id, name and the line.</summary>
    public static void ReceiveChatMessage(Packet packet)
    {
        int fromUser = packet.ReadInt();
        string username = packet.ReadString();
        string message = packet.ReadString();
        if (ChatBox.Instance != null)
        {
            ChatBox.Instance.AppendMessage(fromUser, message, username);
        }
    }
}
