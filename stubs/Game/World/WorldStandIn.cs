// Stand-in-only entry points of the world half of the game stand-in: building the island, looking around it, and the world's network handlers.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// What host/, tests and the rest of the game stand-in call to build and inspect the world. The
/// island comes from GameManager.GetSeed(): the same seed (and the same generation settings)
/// gives the same island, with the same ids, on every machine.
/// </summary>
public static class WorldStandIn
{
    /// <summary>Noise map size in cells, world units per cell, and the height of a map value of 1.</summary>
    public const int MapSize = 128;
    public const float WorldScale = 8f;
    public const float HeightScale = 60f;
    public const float WaterLevel = 9f;
    /// <summary>Map cells per side of one ground tile (a box collider on the Ground layer).</summary>
    private const int TileCells = 4;

    private static float[,] heights;

    // ---- building ----

    /// <summary>
    /// Builds the island in the active scene: terrain and sea from the seed, the managers (their
    /// Awake starts the plugin's session), the ship with its parts and wheel (ids 0-4), and the
    /// generators, which place resources and structures in their Start on the next frame. Returns
    /// the World. Call it once the match's settings (seed) are known, when the game scene loads.
    /// </summary>
    public static World CreateWorld()
    {
        WorldPrefabs.RefreshItems();
        int seed = GameManager.GetSeed();

        GameObject root = new GameObject("World");
        MapGenerator map = root.AddComponent<MapGenerator>();
        map.mapChunkSize = MapSize;
        map.terrainData = Noise(40f, 4);
        World world = root.AddComponent<World>();
        GameObject water = new GameObject("Water");
        water.transform.SetParent(root.transform, false);
        water.transform.position = new Vector3(0f, WaterLevel, 0f);
        world.water = water.transform;
        heights = map.GeneratePerlinNoiseMap(seed);
        BuildTerrain(root);

        GameObject managers = new GameObject("World Managers");
        managers.AddComponent<ResourceManager>();
        managers.AddComponent<MobManager>();
        managers.AddComponent<ChestManager>();
        managers.AddComponent<BuildManager>();
        managers.AddComponent<MobSpawner>();

        BuildBoat(seed);

        Generator("Trees", map, WorldPrefabs.Trees(), Noise(22f, 3), 0.5f, 2, 0.24f, 0.85f, 20);
        Generator("Rocks", map, WorldPrefabs.Rocks(), Noise(14f, 3), 0.5f, 3, 0.2f, 1f, 10);
        Generator("Chests", map, WorldPrefabs.Chests(), Noise(9f, 2), 0.55f, 5, 0.2f, 1f, 3);
        Structures("Shrines", map, WorldPrefabs.Structures(), 14);
        Structures("Guardians", map, WorldPrefabs.Guardians(), 4);
        return world;
    }

    /// <summary>True once every generator and structure spawner of the world has placed its objects.</summary>
    public static bool IsGenerated
    {
        get
        {
            if (ResourceManager.Instance == null)
            {
                return false;
            }
            foreach (ResourceGenerator generator in Object.FindObjectsOfType<ResourceGenerator>())
            {
                if (!generator.Generated)
                {
                    return false;
                }
            }
            foreach (StructureSpawner spawner in Object.FindObjectsOfType<StructureSpawner>())
            {
                if (!spawner.Generated)
                {
                    return false;
                }
            }
            return true;
        }
    }

    private static NoiseData Noise(float scale, int octaves)
    {
        NoiseData data = ScriptableObject.CreateInstance<NoiseData>();
        data.noiseScale = scale;
        data.octaves = octaves;
        return data;
    }

    private static void Generator(string name, MapGenerator map, StructureSpawner.WeightedSpawn[] prefabs, NoiseData noise,
        float threshold, int density, float minHeight, float maxHeight, int minAmount)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        DrawChunks chunks = go.AddComponent<DrawChunks>();
        chunks.mapSize = MapSize;
        ResourceGenerator generator = go.AddComponent<ResourceGenerator>();
        generator.resourcePrefabs = prefabs;
        generator.mapGenerator = map;
        generator.drawChunks = chunks;
        generator.noiseData = noise;
        generator.useFalloffMap = false;
        generator.spawnThreshold = threshold;
        generator.minSpawnHeight = minHeight;
        generator.maxSpawnHeight = maxHeight;
        generator.minSpawnAmount = minAmount;
        generator.worldScale = WorldScale;
        generator.Density = density;
        go.SetActive(true);
    }

    private static void Structures(string name, MapGenerator map, StructureSpawner.WeightedSpawn[] prefabs, int count)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        StructureSpawner spawner = go.AddComponent<StructureSpawner>();
        spawner.structurePrefabs = prefabs;
        spawner.nShrines = count;
        spawner.mapGenerator = map;
        spawner.worldScale = WorldScale;
        go.SetActive(true);
    }

    // ---- looking around ----

    /// <summary>The live (active, in a scene) component of a kind nearest to position within maxDistance, or null.</summary>
    public static T Nearest<T>(Vector3 position, float maxDistance = float.MaxValue) where T : Component
    {
        T best = null;
        float bestDistance = maxDistance;
        foreach (T candidate in Object.FindObjectsOfType<T>())
        {
            float distance = Vector3.Distance(candidate.transform.position, position);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>Living creatures within radius of position, nearest first.</summary>
    public static List<Mob> MobsNear(Vector3 position, float radius)
    {
        var found = new List<Mob>();
        if (MobManager.Instance == null)
        {
            return found;
        }
        foreach (Mob mob in MobManager.Instance.mobs.Values)
        {
            if (mob != null && mob.hitable != null && mob.hitable.hp > 0
                && Vector3.Distance(mob.transform.position, position) <= radius)
            {
                found.Add(mob);
            }
        }
        found.Sort((a, b) => Vector3.Distance(a.transform.position, position).CompareTo(Vector3.Distance(b.transform.position, position)));
        return found;
    }

    /// <summary>
    /// Host: spawns a creature by type name (the vanilla names: Cow, Goblin, Chief, Gronk, Big Chunk,
    /// Guardian, Bob) at position on every machine; returns its id, or -1.
    /// </summary>
    public static int SpawnMob(string typeName, Vector3 position)
    {
        if (!LocalClient.serverOwner || MobSpawner.Instance == null || MobManager.Instance == null)
        {
            return -1;
        }
        foreach (MobType type in MobSpawner.Instance.allMobs)
        {
            if (type != null && type.name == typeName)
            {
                int id = MobManager.Instance.GetNextId();
                MobSpawner.Instance.ServerSpawnNewMob(id, type.id, position, 1f, 1f, Mob.BossType.None, -1);
                return MobManager.Instance.mobs.ContainsKey(id) ? id : -1;
            }
        }
        return -1;
    }

    /// <summary>
    /// What the generation placed: the seed, how many objects of each kind, the id range and the
    /// ship, and the island's hash (equal on two machines that built the same island).
    /// </summary>
    public static string GenerationSummary()
    {
        ResourceManager resources = ResourceManager.Instance;
        if (resources == null)
        {
            return "No world.";
        }
        var counts = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
        foreach (GameObject go in resources.list.Values)
        {
            if (go == null)
            {
                continue;
            }
            int n;
            counts.TryGetValue(go.name, out n);
            counts[go.name] = n + 1;
        }
        var text = new StringBuilder();
        text.Append("Seed ").Append(GameManager.GetSeed()).Append(": ").Append(resources.list.Count)
            .Append(" objects, ids below ").Append(ResourceManager.globalId).Append(", island hash ").Append(IslandHash()).Append('\n');
        foreach (KeyValuePair<string, int> pair in counts)
        {
            text.Append("  ").Append(pair.Key).Append(": ").Append(pair.Value).Append('\n');
        }
        Boat boat = Boat.Instance;
        if (boat != null)
        {
            int total;
            int repaired = boat.RepairedParts(out total);
            text.Append("  Ship: ").Append(boat.status).Append(" at ").Append(boat.transform.position)
                .Append(", parts ").Append(repaired).Append('/').Append(total).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>FNV-1a over every world object's id, name and rounded position, in id order.</summary>
    public static uint IslandHash()
    {
        ResourceManager resources = ResourceManager.Instance;
        if (resources == null)
        {
            return 0;
        }
        var ids = new List<int>(resources.list.Keys);
        ids.Sort();
        uint hash = 2166136261;
        foreach (int id in ids)
        {
            GameObject go = resources.list[id];
            if (go == null)
            {
                continue;
            }
            Vector3 p = go.transform.position;
            string line = id + ":" + go.name + ":" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + "," + Mathf.RoundToInt(p.z) + ";";
            foreach (char c in line)
            {
                hash = unchecked((hash ^ c) * 16777619);
            }
        }
        return hash;
    }

    // ---- terrain ----

    /// <summary>Dry ground nearest the middle of the island (where players start).</summary>
    public static Vector3 SpawnPoint()
    {
        for (float radius = 0f; radius < MapSize * WorldScale / 2f; radius += WorldScale)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(radius * Mathf.PI * 2f / WorldScale));
            for (int i = 0; i < steps; i++)
            {
                float angle = i * Mathf.PI * 2f / steps;
                Vector3 point = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                float ground = TerrainHeight(point);
                if (ground > WaterLevel + 1f)
                {
                    point.y = ground + 0.1f;
                    return point;
                }
            }
        }
        return new Vector3(0f, WaterLevel + 1f, 0f);
    }

    /// <summary>Ground height at a world point: the top of its ground tile, or 0 (the sea floor).</summary>
    public static float TerrainHeight(Vector3 position)
    {
        if (heights == null)
        {
            return 0f;
        }
        float left = (MapSize - 1) / -2f;
        float top = (MapSize - 1) / 2f;
        int col = Mathf.RoundToInt(position.x / WorldScale - left);
        int row = Mathf.RoundToInt(top - position.z / WorldScale);
        if (col < 0 || row < 0 || col >= MapSize || row >= MapSize)
        {
            return 0f;
        }
        return TileTop(col / TileCells, row / TileCells);
    }

    private static float TileTop(int tileX, int tileY)
    {
        float sum = 0f;
        int n = 0;
        for (int dy = 0; dy < TileCells; dy++)
        {
            for (int dx = 0; dx < TileCells; dx++)
            {
                int x = tileX * TileCells + dx;
                int y = tileY * TileCells + dy;
                if (x < MapSize && y < MapSize)
                {
                    sum += heights[x, y];
                    n++;
                }
            }
        }
        float top = n > 0 ? sum / n * HeightScale : 0f;
        return top > 1f ? top : 0f;
    }

    private static void BuildTerrain(GameObject root)
    {
        GameObject terrain = new GameObject("Terrain");
        terrain.transform.SetParent(root.transform, false);
        float span = MapSize * WorldScale;
        Ground(terrain, "Sea Floor", new Vector3(0f, -5f, 0f), new Vector3(span * 2f, 10f, span * 2f));
        float left = (MapSize - 1) / -2f;
        float top = (MapSize - 1) / 2f;
        int tiles = (MapSize + TileCells - 1) / TileCells;
        for (int ty = 0; ty < tiles; ty++)
        {
            for (int tx = 0; tx < tiles; tx++)
            {
                float height = TileTop(tx, ty);
                if (height <= 0f)
                {
                    continue;
                }
                // A tile covers cells tx*TileCells .. +TileCells-1; cell (c, r) is centred on ((left + c), (top - r)) * scale.
                float centreCol = tx * TileCells + (TileCells - 1) / 2f;
                float centreRow = ty * TileCells + (TileCells - 1) / 2f;
                Vector3 centre = new Vector3((left + centreCol) * WorldScale, (height - 5f) / 2f, (top - centreRow) * WorldScale);
                Ground(terrain, "Ground", centre, new Vector3(TileCells * WorldScale, height + 5f, TileCells * WorldScale));
            }
        }
    }

    private static void Ground(GameObject parent, string name, Vector3 centre, Vector3 size)
    {
        GameObject tile = new GameObject(name);
        tile.layer = WorldPrefabs.GroundLayer;
        tile.transform.SetParent(parent.transform, false);
        tile.transform.position = centre;
        tile.AddComponent<BoxCollider>().size = size;
    }

    // ---- the ship ----

    private static void BuildBoat(int seed)
    {
        ConsistentRandom random = new ConsistentRandom(seed ^ 0x0b0a7);
        float angle = (float)(random.NextDouble() * Mathf.PI * 2.0);
        Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        Vector3 shore = Vector3.zero;
        bool land = false;
        for (float distance = 0f; distance < MapSize * WorldScale; distance += WorldScale)
        {
            Vector3 point = outward * distance;
            bool dry = TerrainHeight(point) > WaterLevel;
            if (dry)
            {
                land = true;
            }
            else if (land)
            {
                shore = point;
                break;
            }
        }
        Vector3 position = shore + outward * 24f;
        position.y = WaterLevel;

        GameObject ship = new GameObject("Boat");
        ship.SetActive(false);
        ship.transform.position = position;
        ship.transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, outward));
        GameObject deck = WorldPrefabs.Part(ship, PrimitiveType.Cube, "Deck", Vector3.up * 1f, new Vector3(12f, 2f, 32f),
            new Color(0.5f, 0.35f, 0.2f), WorldPrefabs.GroundLayer);
        Rigidbody body = ship.AddComponent<Rigidbody>();
        body.isKinematic = true;
        Boat boat = ship.AddComponent<Boat>();
        boat.countPlayers = ship.AddComponent<CountPlayersOnBoat>();
        boat.dragonBoss = WorldPrefabs.Mob("Bob");

        GameObject spawn = new GameObject("Dragon Spawn");
        spawn.transform.SetParent(ship.transform, false);
        spawn.transform.position = position + outward * 120f + Vector3.up * 30f;
        boat.dragonSpawnPos = spawn.transform;
        GameObject ping = new GameObject("Wheel Ping");
        ping.transform.SetParent(ship.transform, false);
        ping.SetActive(false);
        boat.wheelPing = ping.transform;
        GameObject sound = new GameObject("Water Sfx");
        sound.transform.SetParent(ship.transform, false);
        sound.SetActive(false);
        boat.waterSfx = sound;

        var repairs = new List<Component>();
        repairs.Add(Repair(ship, "Hull", new Vector3(0f, 2.5f, 6f), "Wood", 30));
        repairs.Add(Repair(ship, "Mast", new Vector3(0f, 6f, 0f), "Iron bar", 5));
        repairs.Add(Repair(ship, "Sail", new Vector3(0f, 9f, 0f), "String", 10));
        repairs.Add(Repair(ship, "Rudder", new Vector3(0f, 2.5f, -14f), "Mithril bar", 3));
        GameObject wheel = WorldPrefabs.Part(ship, PrimitiveType.Cylinder, "Wheel", new Vector3(0f, 3f, -11f), new Vector3(1.5f, 0.2f, 1.5f),
            new Color(0.4f, 0.25f, 0.1f), WorldPrefabs.ObjectLayer);
        FinishGameInteract helm = wheel.AddComponent<FinishGameInteract>();
        boat.wheel = wheel;
        boat.Assemble(repairs.ToArray(), helm);

        ResourceManager resources = ResourceManager.Instance;
        foreach (Component part in repairs)
        {
            int id = resources.GetNextId();
            ((RepairInteract)part).SetId(id);
            resources.AddObject(id, part.gameObject);
        }
        int wheelId = resources.GetNextId();
        helm.SetId(wheelId);
        resources.AddObject(wheelId, wheel);
        ship.SetActive(true);
    }

    private static RepairInteract Repair(GameObject ship, string name, Vector3 local, string item, int amount)
    {
        GameObject part = WorldPrefabs.Part(ship, PrimitiveType.Cube, name, local, new Vector3(3f, 2f, 3f),
            new Color(0.35f, 0.3f, 0.3f), WorldPrefabs.ObjectLayer);
        RepairInteract repair = part.AddComponent<RepairInteract>();
        repair.fixedMaterial = new Material(Shader.Find("Standard"));
        repair.fixedMaterial.color = new Color(0.6f, 0.45f, 0.25f);
        InventoryItem need = WorldPrefabs.Item(item);
        if (need != null)
        {
            repair.requirements = new[] { new InventoryItem.CraftRequirement { item = need, amount = amount } };
        }
        return repair;
    }
}
