// Stand-in-only: the island's content (creature types, resources, structures) built once as prefab assets.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Builds the world's prefabs once per process as assets (outside every scene): creature types,
/// trees, rocks, chests, shrines. Item drops are looked up by name in the item manager.
/// </summary>
internal static class WorldPrefabs
{
    internal const int GroundLayer = 9;
    internal const int ObjectLayer = 10;
    internal const int EnemyLayer = 13;

    private static MobType[] mobTypes;
    private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    /// <summary>Re-reads every item reference by name (the item table may be rebuilt between matches).</summary>
    private static readonly List<System.Action> itemLinks = new List<System.Action>();

    internal static void RefreshItems()
    {
        foreach (System.Action link in itemLinks)
        {
            link();
        }
    }

    /// <summary>The creature table (ids are indexes): the vanilla names the plugin looks up.</summary>
    internal static MobType[] MobTypes()
    {
        if (mobTypes == null)
        {
            mobTypes = new[]
            {
                Creature("Cow", MobType.MobBehaviour.Passive, 60, 0, 3.5f, 2.5f, new Color(0.55f, 0.4f, 0.3f), 1.4f,
                    Loot("Raw Meat", 1, 3, 1f), Loot("Leather", 1, 2, 0.8f)),
                Creature("Goblin", MobType.MobBehaviour.Enemy, 120, 12, 7f, 3f, new Color(0.3f, 0.6f, 0.25f), 1.6f,
                    Loot("Coin", 2, 6, 1f), Loot("Flint", 1, 2, 0.5f)),
                Creature("Chief", MobType.MobBehaviour.Enemy, 600, 25, 6.5f, 4f, new Color(0.25f, 0.45f, 0.2f), 2.4f,
                    Loot("Coin", 20, 40, 1f), Loot("Mithril bar", 2, 4, 1f)),
                Creature("Gronk", MobType.MobBehaviour.Enemy, 900, 30, 6f, 4.5f, new Color(0.5f, 0.3f, 0.2f), 3f,
                    Loot("Coin", 30, 60, 1f), Loot("Adamantite bar", 2, 4, 1f)),
                Creature("Big Chunk", MobType.MobBehaviour.Enemy, 1500, 40, 5f, 6f, new Color(0.45f, 0.45f, 0.5f), 4f,
                    Loot("Coin", 40, 80, 1f), Loot("Chunkium bar", 3, 6, 1f)),
                Creature("Guardian", MobType.MobBehaviour.Enemy, 2500, 35, 6f, 5f, new Color(0.2f, 0.3f, 0.7f), 3.5f,
                    Loot("Coin", 50, 100, 1f), Loot("Obamium bar", 2, 4, 1f)),
                Creature("Bob", MobType.MobBehaviour.None, 10000, 45, 14f, 10f, new Color(0.3f, 0.1f, 0.1f), 6f,
                    Loot("Coin", 300, 500, 1f)),
            };
            for (int i = 0; i < mobTypes.Length; i++)
            {
                mobTypes[i].id = i;
                mobTypes[i].boss = i >= 2;
            }
        }
        return mobTypes;
    }

    internal static MobType Mob(string name)
    {
        foreach (MobType type in MobTypes())
        {
            if (type.name == name)
            {
                return type;
            }
        }
        return null;
    }

    internal static StructureSpawner.WeightedSpawn[] Trees()
    {
        return new[]
        {
            Spawn(Tree("Oak Tree", "Oak Wood", new Color(0.25f, 0.5f, 0.2f)), 3f),
            Spawn(Tree("Birch Tree", "Birch Wood", new Color(0.45f, 0.65f, 0.3f)), 2f),
            Spawn(Tree("Fir Tree", "Fir Wood", new Color(0.15f, 0.4f, 0.25f)), 2f),
            Spawn(Tree("Tree", "Wood", new Color(0.3f, 0.55f, 0.25f)), 4f),
        };
    }

    internal static StructureSpawner.WeightedSpawn[] Rocks()
    {
        return new[]
        {
            Spawn(Rock("Rock", "Rock", 0, 80, new Color(0.5f, 0.5f, 0.5f)), 8f),
            Spawn(Rock("Coal Rock", "Coal", 1, 120, new Color(0.15f, 0.15f, 0.15f)), 3f),
            Spawn(Rock("Iron Rock", "Iron Ore", 1, 150, new Color(0.6f, 0.55f, 0.5f)), 3f),
            Spawn(Rock("Mithril Rock", "Mithril Ore", 2, 220, new Color(0.4f, 0.6f, 0.65f)), 2f),
            Spawn(Rock("Adamantite Rock", "Adamantite Ore", 3, 300, new Color(0.6f, 0.25f, 0.3f)), 1.5f),
            Spawn(Rock("Obamium Rock", "Obamium Ore", 4, 400, new Color(0.4f, 0.25f, 0.6f)), 1f),
        };
    }

    /// <summary>Loot chests scattered like a resource.</summary>
    internal static StructureSpawner.WeightedSpawn[] Chests()
    {
        return new[] { Spawn(LootChest("Loot Chest", 0, 0.7f, 0.25f, 0.05f), 1f) };
    }

    /// <summary>Shrines, chests and ruins placed by the structure spawner.</summary>
    internal static StructureSpawner.WeightedSpawn[] Structures()
    {
        return new[]
        {
            Spawn(BattleShrine(), 3f),
            Spawn(BossShrine("Gronk"), 1f),
            Spawn(BossShrine("Chief"), 1f),
            Spawn(BossShrine("Big Chunk"), 1f),
            Spawn(LootChest("Golden Chest", 0, 0.3f, 0.5f, 0.2f), 2f),
            Spawn(Ruins(), 2f),
        };
    }

    internal static StructureSpawner.WeightedSpawn[] Guardians()
    {
        return new[] { Spawn(GuardianShrine(), 1f) };
    }

    // ---- building blocks ----

    private static StructureSpawner.WeightedSpawn Spawn(GameObject prefab, float weight)
    {
        return new StructureSpawner.WeightedSpawn { prefab = prefab, weight = weight };
    }

    private static LootDrop.LootItems Loot(string item, int min, int max, float chance)
    {
        var entry = new LootDrop.LootItems { item = Item(item), amountMin = min, amountMax = max, dropChance = chance };
        itemLinks.Add(() => entry.item = Item(item));
        return entry;
    }

    private static LootDrop Table(params LootDrop.LootItems[] items)
    {
        var table = ScriptableObject.CreateInstance<LootDrop>();
        table.loot = items;
        return table;
    }

    internal static InventoryItem Item(string name)
    {
        return ItemManager.Instance != null ? ItemManager.Instance.GetItemByName(name) : null;
    }

    private static Material Paint(string name, Color color)
    {
        var material = new Material(Shader.Find("Standard"));
        material.name = name;
        material.color = color;
        return material;
    }

    /// <summary>A primitive part with collider, on a layer, under parent (or an asset of its own).</summary>
    internal static GameObject Part(GameObject parent, PrimitiveType shape, string name, Vector3 localPosition, Vector3 scale, Color color, int layer)
    {
        GameObject part = GameObject.CreatePrimitive(shape);
        part.name = name;
        part.layer = layer;
        part.GetComponent<MeshRenderer>().sharedMaterial = Paint(name, color);
        if (parent != null)
        {
            part.transform.SetParent(parent.transform, false);
        }
        else
        {
            StandIn.MakeAsset(part);
        }
        part.transform.localPosition = localPosition;
        part.transform.localScale = scale;
        return part;
    }

    private static GameObject Asset(string name)
    {
        GameObject asset = StandIn.CreateAsset(name);
        prefabs[name] = asset;
        return asset;
    }

    private static GameObject Cached(string name)
    {
        GameObject asset;
        return prefabs.TryGetValue(name, out asset) && asset != null ? asset : null;
    }

    /// <summary>The prefab made under this name before, else the one make builds now (kept for next time).</summary>
    private static GameObject Prefab(string name, System.Func<GameObject> make)
    {
        GameObject prefab = Cached(name);
        if (prefab == null)
        {
            prefab = make();
            prefabs[name] = prefab;
        }
        return prefab;
    }

    private static MobType Creature(string name, MobType.MobBehaviour behaviour, int hp, int damage, float speed, float reach,
        Color color, float size, params LootDrop.LootItems[] loot)
    {
        MobType type = ScriptableObject.CreateInstance<MobType>();
        type.name = name;
        type.behaviour = behaviour;
        type.loot = Table(loot);
        GameObject body = Asset(name);
        bool dragon = name == "Bob";
        Mob mob = dragon ? body.AddComponent<BobMob>() : body.AddComponent<Mob>();
        HitableMob hitable = body.AddComponent<HitableMob>();
        hitable.maxHp = hitable.hp = hp;
        hitable.entityName = name;
        mob.hitable = hitable;
        mob.speed = speed;
        mob.attackRange = reach;
        mob.flying = dragon;
        mob.sightRange = dragon ? 400f : 70f;
        mob.agent = body.AddComponent<NavMeshAgent>();
        mob.animator = body.AddComponent<Animator>();
        hitable.mob = mob;
        if (damage > 0)
        {
            body.AddComponent<HitboxDamage>().baseDamage = damage;
        }
        Part(body, PrimitiveType.Capsule, "Body", Vector3.up * size, new Vector3(size * 0.6f, size, size * 0.6f), color, EnemyLayer);
        if (dragon)
        {
            GameObject flight = new GameObject("Dragon");
            flight.transform.SetParent(body.transform, false);
            Dragon part = flight.AddComponent<Dragon>();
            part.roar = Asset("Dragon Roar");
        }
        type.mobPrefab = body;
        return type;
    }

    private static GameObject Tree(string name, string wood, Color leaves)
    {
        return Prefab(name, () =>
        {
            // One trunk-shaped body, half of it below the ground.
            GameObject tree = Part(null, PrimitiveType.Cylinder, name, Vector3.zero, new Vector3(1.6f, 8f, 1.6f), leaves, ObjectLayer);
            HitableTree hitable = tree.AddComponent<HitableTree>();
            hitable.entityName = name;
            hitable.maxHp = hitable.hp = 100;
            hitable.compatibleItem = InventoryItem.ItemType.Axe;
            hitable.minTier = 0;
            hitable.dropItem = Item(wood);
            itemLinks.Add(() => hitable.dropItem = Item(wood));
            hitable.dropTable = Table(Loot(wood, 3, 6, 1f), Loot("Apple", 1, 2, name == "Oak Tree" ? 0.4f : 0f));
            return tree;
        });
    }

    private static GameObject Rock(string name, string drop, int tier, int hp, Color color)
    {
        return Prefab(name, () =>
        {
            GameObject rock = Part(null, PrimitiveType.Sphere, name, Vector3.zero, new Vector3(3f, 2.4f, 3f), color, ObjectLayer);
            HitableRock hitable = rock.AddComponent<HitableRock>();
            hitable.entityName = name;
            hitable.maxHp = hitable.hp = hp;
            hitable.compatibleItem = InventoryItem.ItemType.Pickaxe;
            hitable.minTier = tier;
            hitable.dropItem = Item(drop);
            itemLinks.Add(() => hitable.dropItem = Item(drop));
            hitable.dropTable = Table(Loot(drop, 2, 4, 1f), Loot("Flint", 1, 2, name == "Rock" ? 0.5f : 0f));
            hitable.SetDefaultScale(rock.transform.localScale);
            return rock;
        });
    }

    private static GameObject LootChest(string name, int price, float white, float blue, float gold)
    {
        return Prefab(name, () =>
        {
            GameObject chest = Asset(name);
            LootContainerInteract loot = chest.AddComponent<LootContainerInteract>();
            loot.price = price;
            loot.white = white;
            loot.blue = blue;
            loot.gold = gold;
            Part(chest, PrimitiveType.Cube, "Box", Vector3.up * 0.6f, new Vector3(1.6f, 1.2f, 1.1f), new Color(0.6f, 0.4f, 0.2f), ObjectLayer);
            return chest;
        });
    }

    private static GameObject BattleShrine()
    {
        return Prefab("Battle Shrine", () =>
        {
            GameObject shrine = Asset("Battle Shrine");
            ShrineInteractable battle = shrine.AddComponent<ShrineInteractable>();
            battle.mobType = Mob("Goblin");
            battle.mobCount = 3;
            Part(shrine, PrimitiveType.Cylinder, "Altar", Vector3.up * 1f, new Vector3(3f, 1f, 3f), new Color(0.6f, 0.2f, 0.2f), ObjectLayer);
            return shrine;
        });
    }

    private static GameObject BossShrine(string boss)
    {
        string name = boss + " Shrine";
        return Prefab(name, () =>
        {
            GameObject shrine = Asset(name);
            ShrineBoss summon = shrine.AddComponent<ShrineBoss>();
            summon.boss = Mob(boss);
            summon.destroyShrineFx = Cached("Shrine Destruction") ?? Asset("Shrine Destruction");
            Part(shrine, PrimitiveType.Cube, "Pillar", Vector3.up * 2.5f, new Vector3(2f, 5f, 2f), new Color(0.4f, 0.35f, 0.45f), ObjectLayer);
            return shrine;
        });
    }

    private static GameObject GuardianShrine()
    {
        return Prefab("Guardian Shrine", () =>
        {
            GameObject shrine = Asset("Guardian Shrine");
            ShrineGuardian guardian = shrine.AddComponent<ShrineGuardian>();
            guardian.guardian = Mob("Guardian");
            Part(shrine, PrimitiveType.Cube, "Gate", Vector3.up * 3f, new Vector3(4f, 6f, 1.5f), new Color(0.2f, 0.3f, 0.6f), ObjectLayer);
            return shrine;
        });
    }

    private static GameObject Ruins()
    {
        return Prefab("Stone Ruins", () =>
        {
            GameObject ruins = Asset("Stone Ruins");
            Part(ruins, PrimitiveType.Cube, "Wall", Vector3.up * 1.5f, new Vector3(6f, 3f, 1f), new Color(0.55f, 0.55f, 0.5f), ObjectLayer);
            return ruins;
        });
    }
}
