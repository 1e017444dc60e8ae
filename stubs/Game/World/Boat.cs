// Stand-in for the game's ship (Assembly-CSharp): marked, found, repaired part by part, sailed from the wheel; the sea rises and Bob comes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The ship off the island's shore. It is found when a player comes near it (or marked and found
/// through the ship-status message); its parts are repaired one by one, then the wheel rises.
/// Sailing from the wheel leaves the island: the sea rises and the host brings Bob, the dragon.
/// </summary>
public partial class Boat : MonoBehaviour
{
    public enum BoatStatus
    {
        /// <summary>Not yet marked on the map.</summary>
        NoneMarked,
        Marked,
        Found,
        /// <summary>Repaired and waiting at the shore.</summary>
        Start,
        /// <summary>Left the island.</summary>
        Left,
    }

    /// <summary>Ship-status messages between machines.</summary>
    public enum BoatPackets
    {
        Marked,
        Built,
    }

    public static Boat Instance;

    public BoatStatus status = BoatStatus.NoneMarked;
    public Transform dragonSpawnPos;
    /// <summary>The wheel's object; it carries the FinishGameInteract.</summary>
    public GameObject wheel;
    public Transform wheelPing;
    public GameObject waterSfx;
    /// <summary>The creature that comes at sea (Bob).</summary>
    public MobType dragonBoss;
    public CountPlayersOnBoat countPlayers;
    /// <summary>A player this close finds the ship.</summary>
    public float findDistance = 45f;
    /// <summary>How high the sea rises once the ship has left, and how fast.</summary>
    public float seaRise = 70f;
    public float riseSpeed = 2f;
    /// <summary>Seconds after leaving before the host brings the dragon.</summary>
    public float dragonDelay = 8f;

    [SerializeField]
    private Component[] repairs = new Component[0];
    [SerializeField]
    private FinishGameInteract wheelInteract;
    private bool gemsDiscovered;
    private bool sinking;
    private Rigidbody rb;
    private float leftAt;
    private float seaStart;
    private bool dragonCalled;

    /// <summary>Stand-in only: the parts to repair and the wheel, set when the ship is built.</summary>
    internal void Assemble(Component[] parts, FinishGameInteract helm)
    {
        repairs = parts;
        wheelInteract = helm;
    }

    private void Awake()
    {
        Instance = this;
        rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (wheel != null && status < BoatStatus.Start)
        {
            wheel.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>The ship shows on the map.</summary>
    public void MarkShip()
    {
        if (status == BoatStatus.NoneMarked)
        {
            status = BoatStatus.Marked;
        }
    }

    /// <summary>The ship is found: its parts can be repaired, and it reveals the guardians.</summary>
    public void FindShip()
    {
        MarkShip();
        if (status < BoatStatus.Found)
        {
            status = BoatStatus.Found;
            MarkGems();
        }
    }

    private void MarkGems()
    {
        gemsDiscovered = true;
        foreach (ShrineGuardian shrine in FindObjectsOfType<ShrineGuardian>())
        {
            shrine.marked = true;
        }
    }

    /// <summary>A ship-status message from another machine.</summary>
    public void UpdateShipStatus(BoatPackets packet)
    {
        if (packet == BoatPackets.Marked)
        {
            MarkShip();
        }
        else if (packet == BoatPackets.Built)
        {
            FindShip();
        }
    }

    /// <summary>Every machine: the ship casts off; the wheel goes, the sea starts to rise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveIsland()
    {
        if (status == BoatStatus.Left)
        {
            return;
        }
        status = BoatStatus.Left;
        if (GameManager.instance != null)
        {
            GameManager.instance.boatLeft = true;
        }
        sinking = true;
        if (wheelInteract != null)
        {
            wheelInteract.gameObject.SetActive(false);
        }
        if (wheelPing != null)
        {
            wheelPing.gameObject.SetActive(false);
        }
        if (PlayerStatus.Instance != null)
        {
            PlayerStatus.Instance.EnterOcean();
        }
        if (AchievementManager.Instance != null)
        {
            AchievementManager.Instance.LeaveMuck();
        }
    }

    /// <summary>How many of the ship's parts are repaired, and how many it has.</summary>
    internal int RepairedParts(out int total)
    {
        total = 0;
        int done = 0;
        foreach (Component part in repairs)
        {
            if ((object)part == null)
            {
                continue;
            }
            total++;
            if (part == null)
            {
                done++;
            }
        }
        return done;
    }

    private void Update()
    {
        if (status < BoatStatus.Found && NearLocalPlayer())
        {
            FindShip();
            ClientSend.SendShipStatus(BoatPackets.Built);
        }
        if (status != BoatStatus.Left && wheelInteract != null && !wheelInteract.gameObject.activeSelf)
        {
            int total;
            if (RepairedParts(out total) == total && status >= BoatStatus.Found)
            {
                wheelInteract.gameObject.SetActive(true);
                if (wheelPing != null)
                {
                    wheelPing.gameObject.SetActive(true);
                }
            }
        }
        if (sinking)
        {
            Sink();
        }
        else
        {
            // Back at the shore (or never left): the next departure raises the sea and brings Bob anew.
            leftAt = 0f;
            dragonCalled = false;
        }
    }

    private bool NearLocalPlayer()
    {
        PlayerManager me;
        return LocalClient.instance != null && GameManager.players != null
            && GameManager.players.TryGetValue(LocalClient.instance.myId, out me) && me != null && !me.dead
            && Vector3.Distance(me.transform.position, transform.position) < findDistance;
    }

    // The sea rises around the ship (which floats up with it); the host brings the dragon.
    private void Sink()
    {
        World world = World.Instance;
        if (leftAt <= 0f)
        {
            leftAt = Time.time;
            seaStart = world != null && world.water != null ? world.water.position.y : transform.position.y;
        }
        if (world != null && world.water != null && world.water.position.y < seaStart + seaRise)
        {
            float rise = Mathf.Min(riseSpeed * Time.deltaTime, seaStart + seaRise - world.water.position.y);
            world.water.position += Vector3.up * rise;
            transform.position += Vector3.up * rise;
        }
        if (!dragonCalled && LocalClient.serverOwner && Time.time - leftAt >= dragonDelay
            && dragonBoss != null && dragonSpawnPos != null && MobManager.Instance != null && MobSpawner.Instance != null)
        {
            dragonCalled = true;
            MobSpawner.Instance.ServerSpawnNewMob(MobManager.Instance.GetNextId(), dragonBoss.id, dragonSpawnPos.position, 1f, 1f, Mob.BossType.None, -1);
        }
    }
}

/// <summary>Keeps the list of players standing on the ship's deck.</summary>
public partial class CountPlayersOnBoat : MonoBehaviour
{
    public List<PlayerManager> players = new List<PlayerManager>();
    /// <summary>Half the deck's length and width, and how far above the deck still counts.</summary>
    public Vector3 deckExtents = new Vector3(7f, 6f, 16f);

    private void Update()
    {
        players.Clear();
        if (GameManager.players == null)
        {
            return;
        }
        foreach (PlayerManager player in GameManager.players.Values)
        {
            if (player == null || player.dead || player.disconnected)
            {
                continue;
            }
            Vector3 local = transform.InverseTransformPoint(player.transform.position);
            if (Mathf.Abs(local.x) <= deckExtents.x && local.y >= -1f && local.y <= deckExtents.y && Mathf.Abs(local.z) <= deckExtents.z)
            {
                players.Add(player);
            }
        }
    }
}

/// <summary>
/// A broken part of the ship. Using it with the materials it needs (once the ship is found)
/// repairs it on every machine: it takes its fixed look, shows and hides its linked objects, and
/// the part's repair component is removed.
/// </summary>
public partial class RepairInteract : MonoBehaviour, Interactable, SharedObject
{
    public InventoryItem.CraftRequirement[] requirements = new InventoryItem.CraftRequirement[0];
    /// <summary>Swap to fixedObject instead of restyling this object.</summary>
    public bool replace;
    public GameObject fixedObject;
    public Material fixedMaterial;
    public GameObject[] toActive = new GameObject[0];
    public GameObject[] toInactive = new GameObject[0];
    private bool repaired;
    private int id = -1;

    public void Interact()
    {
        if (repaired || Boat.Instance == null || Boat.Instance.status < Boat.BoatStatus.Found)
        {
            return;
        }
        if (InventoryUI.Instance == null)
        {
            return;
        }
        foreach (InventoryItem.CraftRequirement need in requirements)
        {
            if (need != null && need.item != null && InventoryUI.Instance.GetAmount(need.item) < need.amount)
            {
                Debug.Log("The " + name + " needs " + need.amount + " " + need.item.name + ".");
                return;
            }
        }
        foreach (InventoryItem.CraftRequirement need in requirements)
        {
            if (need != null && need.item != null)
            {
                InventoryUI.Instance.RemoveItem(need.item, need.amount);
            }
        }
        ClientSend.Interact(id);
    }

    public void LocalExecute()
    {
    }

    public void ServerExecute(int fromClient)
    {
    }

    /// <summary>Every machine: the part is repaired.</summary>
    public void AllExecute()
    {
        if (repaired)
        {
            return;
        }
        repaired = true;
        if (replace)
        {
            if (fixedObject != null)
            {
                fixedObject.SetActive(true);
            }
            gameObject.SetActive(false);
        }
        else
        {
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer != null && fixedMaterial != null)
            {
                meshRenderer.material = fixedMaterial;
            }
            foreach (Collider part in GetComponents<Collider>())
            {
                part.enabled = true;
            }
        }
        foreach (GameObject shown in toActive)
        {
            if (shown != null)
            {
                shown.SetActive(true);
            }
        }
        foreach (GameObject hidden in toInactive)
        {
            if (hidden != null)
            {
                hidden.SetActive(false);
            }
        }
        Destroy(this);
    }

    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    public string GetName()
    {
        string text = "Repair " + name;
        foreach (InventoryItem.CraftRequirement need in requirements)
        {
            if (need != null && need.item != null)
            {
                text += "\n" + need.amount + " " + need.item.name;
            }
        }
        return text;
    }

    public bool IsStarted()
    {
        return repaired;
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

/// <summary>The ship's wheel: using it sails the ship away from the island (on every machine).</summary>
public partial class FinishGameInteract : MonoBehaviour, Interactable, SharedObject
{
    private int id = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact()
    {
        if (Boat.Instance == null || Boat.Instance.status == Boat.BoatStatus.Left)
        {
            return;
        }
        ClientSend.Interact(id);
    }

    public void LocalExecute()
    {
    }

    public void ServerExecute(int fromClient)
    {
    }

    /// <summary>Every machine: the ship leaves the island.</summary>
    public void AllExecute()
    {
        if (Boat.Instance != null)
        {
            Boat.Instance.LeaveIsland();
        }
    }

    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName()
    {
        return "Set sail";
    }

    public bool IsStarted()
    {
        return Boat.Instance != null && Boat.Instance.status == Boat.BoatStatus.Left;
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
