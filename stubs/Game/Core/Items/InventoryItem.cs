// Stand-in for the game's item definitions (Assembly-CSharp): an InventoryItem is one kind of item, and a copy of it is a stack.
using System;
using UnityEngine;

public partial class InventoryItem : ScriptableObject
{
    public enum ItemType
    {
        Item,
        Material,
        Food,
        Sword,
        Axe,
        Pickaxe,
        Bow,
        Arrow,
        Armor,
        Station,
        Building,
    }

    public enum ItemTag
    {
        None,
        Helmet,
        Chest,
        Legs,
        Boots,
        Arrow,
        Fuel,
    }

    public enum ItemRarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
    }

    public enum ProcessType
    {
        None,
        Smelting,
        Cooking,
    }

    [Serializable]
    public class CraftRequirement
    {
        public InventoryItem item;
        public int amount;
    }

    public int id;
    public string description = "";
    public Sprite sprite;
    public Material material;
    public Mesh mesh;
    public GameObject prefab;

    public ItemType type;
    public ItemTag tag;
    public ItemRarity rarity;
    public int tier;

    /// <summary>How many this stack holds, and the most one cell takes.</summary>
    public int amount = 1;
    public int max = 1;

    /// <summary>Kept when the player dies.</summary>
    public bool important;

    public int armor;
    public ArmorComponent armorComponent;

    public int attackDamage = 1;
    public float attackSpeed = 1f;
    public float attackRange = 2f;
    public float sharpness = 1f;
    public int resourceDamage = 1;
    public MobType.Weakness[] attackTypes = new MobType.Weakness[0];
    public bool swingFx;

    public float scale = 1f;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;

    public bool craftable;
    public int craftAmount = 1;
    public CraftRequirement[] requirements = new CraftRequirement[0];
    public InventoryItem stationRequirement;
    public bool unlockWithFirstRequirementOnly;

    public bool processable;
    public InventoryItem processedItem;
    public ProcessType processType;
    public float processTime = 5f;

    /// <summary>Fuel value for a furnace or cauldron (0 = not a fuel).</summary>
    public float fuel;

    public bool buildable;

    /// <summary>Food: what eating one restores.</summary>
    public float heal;
    public float hunger;
    public float stamina;

    /// <summary>A new stack of this item.</summary>
    public InventoryItem Clone(int count)
    {
        InventoryItem stack = Instantiate(this);
        stack.name = name;
        stack.amount = count;
        return stack;
    }

    public string GetAmount()
    {
        return amount > 1 ? amount.ToString() : "";
    }

    public bool IsArmour()
    {
        return tag == ItemTag.Helmet || tag == ItemTag.Chest || tag == ItemTag.Legs || tag == ItemTag.Boots;
    }
}

/// <summary>The set-bonus data an armour piece carries.</summary>
public partial class ArmorComponent : ScriptableObject
{
    public string setBonus = "";
}
