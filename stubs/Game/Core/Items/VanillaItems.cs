// Stand-in for the game's item and powerup assets (Assembly-CSharp): the vanilla table, in a fixed order so ids are stable.
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaItems
{
    private static InventoryItem[] items;
    private static Powerup[] powerups;
    private static readonly Dictionary<string, InventoryItem> byName = new Dictionary<string, InventoryItem>();

    /// <summary>The vanilla items (built once and kept, like assets).</summary>
    public static InventoryItem[] Items()
    {
        if (items == null)
        {
            BuildItems();
        }
        return (InventoryItem[])items.Clone();
    }

    public static Powerup[] Powerups()
    {
        if (powerups == null)
        {
            BuildPowerups();
        }
        return (Powerup[])powerups.Clone();
    }

    // ---- items ----

    private static void BuildItems()
    {
        List<InventoryItem> list = new List<InventoryItem>();
        byName.Clear();

        // Materials
        Material(list, "Coin", new Color(1f, 0.85f, 0.2f), 999, "Shiny.");
        Material(list, "Wood", new Color(0.55f, 0.38f, 0.2f), 69, "A log.").fuel = 5f;
        Material(list, "Birch Wood", new Color(0.85f, 0.8f, 0.7f), 69, "A pale log.");
        Material(list, "Fir Wood", new Color(0.45f, 0.3f, 0.18f), 69, "A resinous log.");
        Material(list, "Oak Wood", new Color(0.5f, 0.35f, 0.2f), 69, "A hard log.");
        Material(list, "Dark Oak Wood", new Color(0.3f, 0.2f, 0.12f), 69, "A dark, heavy log.");
        Material(list, "Rock", new Color(0.5f, 0.5f, 0.5f), 69, "A rock.");
        Material(list, "Flint", new Color(0.25f, 0.25f, 0.28f), 69, "Sharp edges.");
        Material(list, "Coal", new Color(0.1f, 0.1f, 0.1f), 69, "Burns well.").fuel = 20f;
        Material(list, "String", new Color(0.95f, 0.95f, 0.9f), 69, "From a spider, probably.");
        Material(list, "Leather", new Color(0.6f, 0.4f, 0.25f), 69, "Tough hide.");
        Material(list, "Ruby", new Color(0.85f, 0.1f, 0.2f), 69, "A precious red gem.");
        Bar(list, "Iron", new Color(0.75f, 0.75f, 0.78f), 1, 5f);
        Bar(list, "Mithril", new Color(0.5f, 0.8f, 0.85f), 2, 7f);
        Bar(list, "Adamantite", new Color(0.85f, 0.3f, 0.35f), 3, 9f);
        Bar(list, "Chunkium", new Color(0.5f, 0.9f, 0.4f), 3, 10f);
        Bar(list, "Obamium", new Color(0.55f, 0.35f, 0.85f), 4, 12f);

        // Food
        Food(list, "Apple", new Color(0.9f, 0.15f, 0.1f), 5f, 15f, 5f);
        Food(list, "Raw Meat", new Color(0.9f, 0.45f, 0.45f), 0f, 10f, 0f);
        Food(list, "Cooked Meat", new Color(0.55f, 0.3f, 0.15f), 15f, 35f, 15f);
        Get("Raw Meat").processable = true;
        Get("Raw Meat").processType = InventoryItem.ProcessType.Cooking;
        Get("Raw Meat").processedItem = Get("Cooked Meat");
        Get("Raw Meat").processTime = 6f;

        // Stations (crafting by hand or at the Workbench)
        Station(list, "Workbench", new Color(0.6f, 0.45f, 0.25f), null, Need("Wood", 15));
        Station(list, "Furnace", new Color(0.4f, 0.4f, 0.42f), "Workbench", Need("Rock", 20), Need("Wood", 5));
        Station(list, "Anvil", new Color(0.3f, 0.3f, 0.33f), "Workbench", Need("Iron bar", 5), Need("Wood", 5));
        Station(list, "Fletching Table", new Color(0.65f, 0.5f, 0.3f), "Workbench", Need("Wood", 10), Need("Flint", 5));
        Station(list, "Cauldron", new Color(0.2f, 0.2f, 0.2f), "Workbench", Need("Iron bar", 3), Need("Rock", 10));
        Station(list, "Chest", new Color(0.55f, 0.4f, 0.2f), "Workbench", Need("Wood", 20));

        // Tools and weapons: wood at the Workbench, metal at the Anvil
        Tools(list, "Wood", 0, new Color(0.55f, 0.38f, 0.2f), "Workbench", "Wood", 8, 10, 8);
        Tools(list, "Iron", 1, new Color(0.75f, 0.75f, 0.78f), "Anvil", "Iron bar", 5, 25, 20);
        Tools(list, "Mithril", 2, new Color(0.5f, 0.8f, 0.85f), "Anvil", "Mithril bar", 5, 40, 35);
        Tools(list, "Adamantite", 3, new Color(0.85f, 0.3f, 0.35f), "Anvil", "Adamantite bar", 6, 60, 55);
        Tools(list, "Obamium", 4, new Color(0.55f, 0.35f, 0.85f), "Anvil", "Obamium bar", 7, 85, 80);

        // Bows and arrows at the Fletching Table
        InventoryItem bow = Make(list, "Wood Bow", new Color(0.55f, 0.38f, 0.2f), InventoryItem.ItemType.Bow, 1, "Shoots arrows.");
        bow.attackDamage = 15;
        bow.attackRange = 40f;
        Recipe(bow, "Fletching Table", 1, Need("Wood", 10), Need("String", 3));
        InventoryItem arrow = Make(list, "Flint Arrow", new Color(0.4f, 0.4f, 0.4f), InventoryItem.ItemType.Arrow, 69, "Pointy.");
        arrow.tag = InventoryItem.ItemTag.Arrow;
        arrow.attackDamage = 10;
        Recipe(arrow, "Fletching Table", 8, Need("Wood", 2), Need("Flint", 1));

        // Armour at the Anvil
        Armour(list, "Iron", 1, new Color(0.75f, 0.75f, 0.78f), "Iron bar", new[] { 3, 5, 4, 2 });
        Armour(list, "Mithril", 2, new Color(0.5f, 0.8f, 0.85f), "Mithril bar", new[] { 5, 8, 6, 4 });
        Armour(list, "Adamantite", 3, new Color(0.85f, 0.3f, 0.35f), "Adamantite bar", new[] { 7, 11, 9, 5 });
        Armour(list, "Obamium", 4, new Color(0.55f, 0.35f, 0.85f), "Obamium bar", new[] { 9, 14, 12, 7 });

        items = list.ToArray();
        foreach (InventoryItem item in items)
        {
            item.hideFlags = HideFlags.HideAndDontSave;
        }
    }

    private static InventoryItem Get(string name)
    {
        InventoryItem item;
        return byName.TryGetValue(name, out item) ? item : null;
    }

    private static InventoryItem.CraftRequirement Need(string name, int amount)
    {
        return new InventoryItem.CraftRequirement { item = Get(name), amount = amount };
    }

    private static InventoryItem Make(List<InventoryItem> list, string name, Color color, InventoryItem.ItemType type, int max, string description)
    {
        InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
        item.name = name;
        item.description = description;
        item.type = type;
        item.max = max;
        item.amount = 1;
        item.sprite = Icon(name, color);
        item.material = new Material(Shader.Find("Standard"));
        item.material.name = name;
        item.material.color = color;
        list.Add(item);
        byName[name] = item;
        return item;
    }

    private static void Recipe(InventoryItem item, string station, int amount, params InventoryItem.CraftRequirement[] needs)
    {
        item.craftable = true;
        item.craftAmount = amount;
        item.requirements = needs;
        item.stationRequirement = station != null ? Get(station) : null;
    }

    private static InventoryItem Material(List<InventoryItem> list, string name, Color color, int max, string description)
    {
        return Make(list, name, color, InventoryItem.ItemType.Material, max, description);
    }

    private static void Bar(List<InventoryItem> list, string metal, Color color, int tier, float smeltSeconds)
    {
        InventoryItem bar = Material(list, metal + " bar", color, 69, "A bar of " + metal.ToLowerInvariant() + ".");
        bar.tier = tier;
        InventoryItem ore = Material(list, metal + " Ore", new Color(color.r * 0.7f, color.g * 0.7f, color.b * 0.7f), 69, "Smelt it in a furnace.");
        ore.tier = tier;
        ore.processable = true;
        ore.processType = InventoryItem.ProcessType.Smelting;
        ore.processedItem = bar;
        ore.processTime = smeltSeconds;
    }

    private static void Food(List<InventoryItem> list, string name, Color color, float heal, float hunger, float stamina)
    {
        InventoryItem food = Make(list, name, color, InventoryItem.ItemType.Food, 69, "Edible.");
        food.heal = heal;
        food.hunger = hunger;
        food.stamina = stamina;
    }

    private static void Station(List<InventoryItem> list, string name, Color color, string station, params InventoryItem.CraftRequirement[] needs)
    {
        InventoryItem item = Make(list, name, color, InventoryItem.ItemType.Station, 1, "A crafting station. Place it to use it.");
        item.buildable = true;
        item.prefab = GameStandIn.StationPrefab(name);
        Recipe(item, station, 1, needs);
    }

    private static void Tools(List<InventoryItem> list, string metal, int tier, Color color, string station, string material, int cost, int damage, int resourceDamage)
    {
        InventoryItem axe = Make(list, metal + " Axe", color, InventoryItem.ItemType.Axe, 1, "Chops trees.");
        axe.tier = tier;
        axe.attackDamage = damage / 2 + 1;
        axe.resourceDamage = resourceDamage;
        axe.attackSpeed = 1f;
        axe.attackRange = 2.5f;
        axe.sharpness = 0.6f;
        axe.swingFx = true;
        Recipe(axe, station, 1, ToolCost(material, cost, 3));

        InventoryItem pickaxe = Make(list, metal + " Pickaxe", color, InventoryItem.ItemType.Pickaxe, 1, "Mines rocks and ore.");
        pickaxe.tier = tier;
        pickaxe.attackDamage = damage / 2 + 1;
        pickaxe.resourceDamage = resourceDamage;
        pickaxe.attackSpeed = 1f;
        pickaxe.attackRange = 2.5f;
        pickaxe.sharpness = 0.4f;
        pickaxe.swingFx = true;
        Recipe(pickaxe, station, 1, ToolCost(material, cost, 3));

        InventoryItem sword = Make(list, metal + " Sword", color, InventoryItem.ItemType.Sword, 1, "Cuts enemies.");
        sword.tier = tier;
        sword.attackDamage = damage;
        sword.resourceDamage = 1;
        sword.attackSpeed = 1.1f;
        sword.attackRange = 3f;
        sword.sharpness = 1f;
        sword.swingFx = true;
        Recipe(sword, station, 1, ToolCost(material, cost + 2, 2));
    }

    private static InventoryItem.CraftRequirement[] ToolCost(string material, int cost, int wood)
    {
        return material == "Wood" ? new[] { Need("Wood", cost + wood) } : new[] { Need(material, cost), Need("Wood", wood) };
    }

    private static void Armour(List<InventoryItem> list, string metal, int tier, Color color, string material, int[] armour)
    {
        string[] pieces = { "Helmet", "Chestplate", "Pants", "Boots" };
        InventoryItem.ItemTag[] tags = { InventoryItem.ItemTag.Helmet, InventoryItem.ItemTag.Chest, InventoryItem.ItemTag.Legs, InventoryItem.ItemTag.Boots };
        int[] cost = { 5, 8, 7, 4 };
        for (int i = 0; i < pieces.Length; i++)
        {
            InventoryItem piece = Make(list, metal + " " + pieces[i], color, InventoryItem.ItemType.Armor, 1, "Armour.");
            piece.tier = tier;
            piece.tag = tags[i];
            piece.armor = armour[i];
            piece.armorComponent = ScriptableObject.CreateInstance<ArmorComponent>();
            piece.armorComponent.setBonus = "Full " + metal.ToLowerInvariant() + " set: +" + (tier * 2) + " armor.";
            Recipe(piece, "Anvil", 1, Need(material, cost[i]));
        }
    }

    // ---- powerups ----

    private static void BuildPowerups()
    {
        List<Powerup> list = new List<Powerup>();
        Power(list, "Heart", Powerup.PowerTier.White, new Color(1f, 0.3f, 0.35f), "+10 max health.");
        Power(list, "Dumbbell", Powerup.PowerTier.White, new Color(0.5f, 0.5f, 0.55f), "+10% damage.");
        Power(list, "Sneaker", Powerup.PowerTier.White, new Color(0.9f, 0.9f, 0.95f), "+6% movement speed.");
        Power(list, "Canteen", Powerup.PowerTier.White, new Color(0.3f, 0.6f, 0.9f), "+10 max stamina.");
        Power(list, "Lunchbox", Powerup.PowerTier.White, new Color(0.9f, 0.6f, 0.2f), "+10 max hunger.");
        Power(list, "Lucky Clover", Powerup.PowerTier.Blue, new Color(0.2f, 0.8f, 0.3f), "+8% critical chance.");
        Power(list, "Vampire Fang", Powerup.PowerTier.Blue, new Color(0.7f, 0.1f, 0.15f), "Heal 5% of damage dealt.");
        Power(list, "Miner's Lamp", Powerup.PowerTier.Blue, new Color(1f, 0.9f, 0.4f), "+25% resource damage.");
        Power(list, "Buckler", Powerup.PowerTier.Blue, new Color(0.4f, 0.5f, 0.8f), "+15 max shield.");
        Power(list, "Orange Juice", Powerup.PowerTier.Blue, new Color(1f, 0.6f, 0.1f), "A critical hit gives a burst of speed.");
        Power(list, "Berserker Mask", Powerup.PowerTier.Orange, new Color(0.8f, 0.2f, 0.1f), "+35% damage.");
        Power(list, "Winged Boots", Powerup.PowerTier.Orange, new Color(0.9f, 0.9f, 0.6f), "+20% movement speed.");
        Power(list, "Crown of Fortune", Powerup.PowerTier.Orange, new Color(1f, 0.8f, 0.1f), "+20% critical chance.");
        Power(list, "Giant Heart", Powerup.PowerTier.Orange, new Color(1f, 0.1f, 0.3f), "+40 max health.");
        powerups = list.ToArray();
        foreach (Powerup powerup in powerups)
        {
            powerup.hideFlags = HideFlags.HideAndDontSave;
        }
    }

    private static void Power(List<Powerup> list, string name, Powerup.PowerTier tier, Color color, string description)
    {
        Powerup powerup = ScriptableObject.CreateInstance<Powerup>();
        powerup.name = name;
        powerup.tier = tier;
        powerup.description = description;
        powerup.sprite = Icon(name, color);
        list.Add(powerup);
    }

    // ---- icons: a framed square of the item's colour ----

    public static Sprite Icon(string name, Color color)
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
                bool inside = x > 2 && y > 2 && x < size - 3 && y < size - 3;
                pixels[y * size + x] = edge ? new Color(0f, 0f, 0f, 1f) : inside ? color : new Color(color.r * 0.6f, color.g * 0.6f, color.b * 0.6f, 1f);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}
