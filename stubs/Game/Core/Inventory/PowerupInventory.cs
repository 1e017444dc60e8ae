// Stand-in for the game's powerup inventory (Assembly-CSharp): counts of the local player's powerups and the bonuses they give.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PowerupInventory : MonoBehaviour
{
    public static PowerupInventory Instance;

    /// <summary>How many of each powerup (by id) the local player holds.</summary>
    private int[] powerups;

    private float juiceUntil;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        int count = ItemManager.Instance != null ? ItemManager.Instance.allPowerups.Count : 0;
        if (powerups == null || powerups.Length < count)
        {
            int[] sized = new int[count];
            if (powerups != null)
            {
                System.Array.Copy(powerups, sized, powerups.Length);
            }
            powerups = sized;
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void AddPowerup(int powerupId)
    {
        if (powerupId < 0)
        {
            return;
        }
        if (powerups == null || powerupId >= powerups.Length)
        {
            int[] grown = new int[Mathf.Max(powerupId + 1, ItemManager.Instance != null ? ItemManager.Instance.allPowerups.Count : 0)];
            if (powerups != null)
            {
                System.Array.Copy(powerups, grown, powerups.Length);
            }
            powerups = grown;
        }
        powerups[powerupId]++;
        if (PowerupUI.Instance != null)
        {
            PowerupUI.Instance.AddPowerup(powerupId);
        }
        if (PlayerStatus.Instance != null)
        {
            PlayerStatus.Instance.UpdateStats();
        }
    }

    public int GetAmount(int powerupId)
    {
        return powerups != null && powerupId >= 0 && powerupId < powerups.Length ? powerups[powerupId] : 0;
    }

    public int GetAmount(string powerupName)
    {
        int id;
        return ItemManager.Instance != null && ItemManager.Instance.stringToPowerupId.TryGetValue(powerupName, out id) ? GetAmount(id) : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSpeedMultiplier()
    {
        float speed = 1f + 0.06f * GetAmount("Sneaker") + 0.2f * GetAmount("Winged Boots");
        if (Time.time < juiceUntil)
        {
            speed *= 1.25f;
        }
        return speed;
    }

    public float GetStrengthMultiplier()
    {
        return 1f + 0.1f * GetAmount("Dumbbell") + 0.35f * GetAmount("Berserker Mask");
    }

    public float GetCritChance()
    {
        return Mathf.Min(1f, 0.1f + 0.08f * GetAmount("Lucky Clover") + 0.2f * GetAmount("Crown of Fortune"));
    }

    public float GetLifestealMultiplier()
    {
        return 0.05f * GetAmount("Vampire Fang");
    }

    /// <summary>Resource damage factor with the given tool (any tool when null).</summary>
    public float GetResourceMultiplier(InventoryItem tool)
    {
        return 1f + 0.25f * GetAmount("Miner's Lamp");
    }

    public int GetMaxHpBonus()
    {
        return 10 * GetAmount("Heart") + 40 * GetAmount("Giant Heart");
    }

    public int GetMaxShieldBonus()
    {
        return 15 * GetAmount("Buckler");
    }

    public int GetMaxStaminaBonus()
    {
        return 10 * GetAmount("Canteen");
    }

    public int GetMaxHungerBonus()
    {
        return 10 * GetAmount("Lunchbox");
    }

    /// <summary>A critical hit: with juice, a short burst of speed.</summary>
    public void StartJuice()
    {
        if (GetAmount("Orange Juice") > 0)
        {
            juiceUntil = Time.time + 1f + GetAmount("Orange Juice");
        }
    }

    public List<string> Describe()
    {
        List<string> lines = new List<string>();
        if (powerups == null || ItemManager.Instance == null)
        {
            return lines;
        }
        for (int i = 0; i < powerups.Length; i++)
        {
            Powerup powerup;
            if (powerups[i] > 0 && ItemManager.Instance.allPowerups.TryGetValue(i, out powerup))
            {
                lines.Add(powerup.name + " x" + powerups[i]);
            }
        }
        return lines;
    }
}

/// <summary>The row of powerup icons on screen.</summary>
public partial class PowerupUI : MonoBehaviour
{
    public static PowerupUI Instance;

    /// <summary>One icon per powerup id held.</summary>
    private Dictionary<int, GameObject> powerups = new Dictionary<int, GameObject>();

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

    /// <summary>One more of a powerup: its icon appears or its count goes up.</summary>
    public void AddPowerup(int powerupId)
    {
        Powerup powerup;
        if (ItemManager.Instance == null || !ItemManager.Instance.allPowerups.TryGetValue(powerupId, out powerup))
        {
            return;
        }
        GameObject icon;
        if (powerups.TryGetValue(powerupId, out icon) && icon != null)
        {
            PowerupIcon existing = icon.GetComponent<PowerupIcon>();
            existing.count++;
            existing.Refresh();
            return;
        }
        icon = new GameObject(powerup.name, typeof(RectTransform));
        icon.transform.SetParent(transform, false);
        UnityEngine.UI.Image image = icon.AddComponent<UnityEngine.UI.Image>();
        image.sprite = powerup.sprite;
        PowerupIcon counter = icon.AddComponent<PowerupIcon>();
        counter.powerup = powerup;
        counter.count = 1;
        GameObject text = new GameObject("Amount", typeof(RectTransform));
        text.transform.SetParent(icon.transform, false);
        counter.amount = text.AddComponent<TMPro.TextMeshProUGUI>();
        counter.Refresh();
        powerups[powerupId] = icon;
    }
}

/// <summary>One powerup icon with its count.</summary>
public partial class PowerupIcon : MonoBehaviour
{
    public Powerup powerup;
    public int count;
    public TMPro.TextMeshProUGUI amount;

    public void Refresh()
    {
        if (amount != null)
        {
            amount.text = count > 1 ? count.ToString() : "";
        }
    }
}
