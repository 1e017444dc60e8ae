// Stand-in for the game's local player vitals (Assembly-CSharp): health, shield, stamina, hunger, armour, damage and death.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Kinds of damage a player takes.</summary>
public enum DamageType
{
    Normal,
    Drowsiness,
}

public partial class PlayerStatus : MonoBehaviour
{
    public static PlayerStatus Instance;

    public float hp = 100f;
    public int maxHp = 100;
    public float shield;
    public int maxShield;
    public float stamina = 100f;
    public float maxStamina = 100f;
    public float hunger = 100f;
    public float maxHunger = 100f;

    /// <summary>Stacks of max health gained from kills (a powerup's effect).</summary>
    public int draculaStacks;

    /// <summary>Worn armour: helmet, chest, legs, boots.</summary>
    public InventoryItem[] armor = new InventoryItem[4];
    private float armorTotal;

    /// <summary>Speed factor the armour set gives (1 = none).</summary>
    public float currentSpeedArmorMultiplier = 1f;

    public GameObject windParticles;
    public GameObject leafParticles;

    /// <summary>Seconds without damage before the shield recharges.</summary>
    public float shieldRechargeDelay = 5f;

    private bool dead;
    private float lastDamage = -100f;
    private float hungerDrainPerSecond = 0.2f;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        UpdateStats();
        hp = maxHp;
        shield = maxShield;
        stamina = maxStamina;
        hunger = maxHunger;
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
        if (dead || GameManager.state != GameManager.GameState.Playing)
        {
            return;
        }
        hunger = Mathf.Max(0f, hunger - hungerDrainPerSecond * Time.deltaTime);
        if (hunger > 0f && hp < maxHp)
        {
            hp = Mathf.Min(maxHp, hp + 0.5f * Time.deltaTime);
        }
        if (Time.time - lastDamage > shieldRechargeDelay && shield < maxShield)
        {
            shield = Mathf.Min(maxShield, shield + 5f * Time.deltaTime);
        }
        stamina = Mathf.Min(maxStamina, stamina + 10f * Time.deltaTime);
    }

    public float Armor
    {
        get { return armorTotal; }
    }

    public bool IsPlayerDead()
    {
        return dead;
    }

    /// <summary>Damage dealt to the local player from anywhere (mobs, hazards, other players).</summary>
    public void DealDamage(int damage, int damageType = 0)
    {
        HandleDamage(damage, damageType);
    }

    /// <summary>Applies a hit: armour reduces it, the shield soaks first, then health; at 0 the player dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDamage(int damageTaken, int damageType)
    {
        if (dead || damageTaken <= 0)
        {
            return;
        }
        float damage = damageTaken;
        if (damageType != (int)DamageType.Drowsiness)
        {
            damage *= 1f - Mathf.Clamp(armorTotal, 0f, 90f) / 100f;
        }
        lastDamage = Time.time;
        float soaked = Mathf.Min(shield, damage);
        shield -= soaked;
        hp -= damage - soaked;
        if (CameraShaker.Instance != null)
        {
            CameraShaker.Instance.DamageShake(Mathf.Clamp01(damage / 40f));
        }
        if (hp <= 0f)
        {
            hp = 0f;
            PlayerDied(damageType);
        }
        ClientSend.PlayerHp((int)hp, maxHp);
    }

    private void PlayerDied(int damageType)
    {
        dead = true;
        Debug.Log("You died.");
        PlayerManager me = LocalManager();
        if (me != null)
        {
            me.dead = true;
        }
        ClientSend.PlayerDied();
    }

    private static PlayerManager LocalManager()
    {
        PlayerManager manager;
        int id = LocalClient.instance != null ? LocalClient.instance.myId : 0;
        return GameManager.players != null && GameManager.players.TryGetValue(id, out manager) ? manager : null;
    }

    public void Heal(int amount)
    {
        if (dead || amount <= 0)
        {
            return;
        }
        hp = Mathf.Min(maxHp, hp + amount);
    }

    public void Eat(InventoryItem food)
    {
        hp = Mathf.Min(maxHp, hp + food.heal);
        hunger = Mathf.Min(maxHunger, hunger + food.hunger);
        stamina = Mathf.Min(maxStamina, stamina + food.stamina);
    }

    /// <summary>Back to life with full vitals (a revive or a new day for the fallen).</summary>
    public void Respawn()
    {
        dead = false;
        UpdateStats();
        hp = maxHp;
        shield = maxShield;
        stamina = maxStamina;
        hunger = maxHunger;
        PlayerManager me = LocalManager();
        if (me != null)
        {
            me.dead = false;
        }
        ClientSend.PlayerHp((int)hp, maxHp);
    }

    /// <summary>The ship left the island: the player is at sea.</summary>
    public void EnterOcean()
    {
        if (windParticles != null)
        {
            windParticles.SetActive(true);
        }
        if (leafParticles != null)
        {
            ParticleSystem leaves = leafParticles.GetComponent<ParticleSystem>();
            if (leaves != null)
            {
                ParticleSystem.EmissionModule emission = leaves.emission;
                emission.enabled = false;
            }
        }
    }

    /// <summary>Recomputes the maxima from powerups and kills.</summary>
    public void UpdateStats()
    {
        PowerupInventory powerups = PowerupInventory.Instance;
        maxHp = 100 + draculaStacks + (powerups != null ? powerups.GetMaxHpBonus() : 0);
        maxShield = powerups != null ? powerups.GetMaxShieldBonus() : 0;
        maxStamina = 100f + (powerups != null ? powerups.GetMaxStaminaBonus() : 0);
        maxHunger = 100f + (powerups != null ? powerups.GetMaxHungerBonus() : 0);
        hp = Mathf.Min(hp, maxHp);
        shield = Mathf.Min(shield, maxShield);
    }

    /// <summary>An armour slot changed (item id, -1 for empty); the server is told.</summary>
    public void UpdateArmor(int armorSlot, int itemId)
    {
        if (armorSlot < 0 || armorSlot >= armor.Length)
        {
            return;
        }
        InventoryItem item = null;
        if (itemId >= 0 && ItemManager.Instance != null)
        {
            ItemManager.Instance.allItems.TryGetValue(itemId, out item);
        }
        armor[armorSlot] = item;
        armorTotal = 0f;
        foreach (InventoryItem piece in armor)
        {
            if (piece != null)
            {
                armorTotal += piece.armor;
            }
        }
        currentSpeedArmorMultiplier = 1f;
        CheckArmorSetBonus();
        ClientSend.PlayerArmor(armorSlot, itemId);
    }

    /// <summary>Applies the bonus of a full set of one tier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckArmorSetBonus()
    {
        string metal = armor[0] != null ? armor[0].name.Split(' ')[0] : null;
        foreach (InventoryItem piece in armor)
        {
            if (piece == null || piece.name.Split(' ')[0] != metal)
            {
                return;
            }
        }
        int tier = armor[0].tier;
        armorTotal += tier * 2;
    }

    /// <summary>The local player killed a mob.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKill(Mob mob)
    {
        if (AchievementManager.Instance != null)
        {
            AchievementManager.Instance.AddKill();
        }
    }
}
