// Stand-in for the game's resource generator (Assembly-CSharp): seeded spawning of trees, rocks and other resources over the island.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Sweeps the island's map cells every density cells; where the generator's own noise is above
/// spawnThreshold (and the ground height in range) it places one of resourcePrefabs, picked by
/// weight, on the ground. Every draw comes from randomGen, seeded from the match seed, so the same
/// seed and settings place the same objects under the same ids on every machine.
/// </summary>
public partial class ResourceGenerator : MonoBehaviour
{
    public StructureSpawner.WeightedSpawn[] resourcePrefabs = new StructureSpawner.WeightedSpawn[0];
    public MapGenerator mapGenerator;
    public DrawChunks drawChunks;
    public NoiseData noiseData;
    public bool useFalloffMap = true;
    /// <summary>A fixed noise seed offset; -1 draws the next one from the resource manager.</summary>
    public int forceSeedOffset = -1;
    public int width;
    public int height;
    /// <summary>Map cell (0, 0) in map units; set by GenerateForest.</summary>
    public float topLeftX { get; private set; }
    public float topLeftZ { get; private set; }
    /// <summary>Spawned objects, one list per draw chunk.</summary>
    public List<GameObject>[] resources;
    /// <summary>Full sweeps are repeated until at least this many were spawned (at most 100 sweeps).</summary>
    public int minSpawnAmount;
    /// <summary>Ground height range (of the island height map, 0..1) that may carry these resources.</summary>
    public float minSpawnHeight = 0.2f;
    public float maxSpawnHeight = 1f;
    public float spawnThreshold = 0.6f;
    /// <summary>Maps a random draw to the value compared with the cell's chance.</summary>
    public AnimationCurve noiseDistribution = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    /// <summary>World units per map cell.</summary>
    public float worldScale = 10f;
    /// <summary>Random offset, in world units, added to each spawn point on x and z.</summary>
    public int randPos = 3;

    [SerializeField]
    private int density = 2;
    private int totalResources;
    private ConsistentRandom randomGen;

    /// <summary>Stand-in only: sets the sweep step (in map cells).</summary>
    internal int Density
    {
        set { density = value; }
    }

    /// <summary>Stand-in only: Start has placed everything.</summary>
    internal bool Generated { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        randomGen = new ConsistentRandom(GameManager.GetSeed() + ResourceManager.GetNextGenOffset() * 7919);
        GenerateForest();
        Generated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateForest()
    {
        int seedOffset = forceSeedOffset != -1 ? forceSeedOffset : ResourceManager.GetNextGenOffset();
        float[,] heights = mapGenerator.GeneratePerlinNoiseMap(GameManager.GetSeed());
        float[,] noise = mapGenerator.GeneratePerlinNoiseMap(noiseData, GameManager.GetSeed() + seedOffset, useFalloffMap);
        width = heights.GetLength(0);
        height = heights.GetLength(1);
        topLeftX = (width - 1) / -2f;
        topLeftZ = (height - 1) / 2f;
        resources = new List<GameObject>[drawChunks.nChunks];
        for (int i = 0; i < resources.Length; i++)
        {
            resources[i] = new List<GameObject>();
        }
        int spawned = 0;
        for (int pass = 0; pass < 1 || (spawned < minSpawnAmount && pass < 100); pass++)
        {
            spawned += Sweep(heights, noise);
        }
        totalResources = spawned;
        drawChunks.InitChunks(resources);
        drawChunks.totalTrees = spawned;
    }

    private int Sweep(float[,] heights, float[,] noise)
    {
        int step = Mathf.Max(1, density);
        int spawned = 0;
        for (int row = 0; row < height; row += step)
        {
            for (int col = 0; col < width; col += step)
            {
                if (heights[col, row] < minSpawnHeight || heights[col, row] > maxSpawnHeight || noise[col, row] < spawnThreshold)
                {
                    continue;
                }
                float chance = (noise[col, row] - spawnThreshold) / (1f - spawnThreshold);
                if (noiseDistribution.Evaluate((float)randomGen.NextDouble()) <= 1f - chance)
                {
                    continue;
                }
                Vector3 position = new Vector3(topLeftX + col, 100f, topLeftZ - row) * worldScale;
                position += new Vector3(randomGen.Next(-randPos, randPos), 0f, randomGen.Next(-randPos, randPos));
                RaycastHit hit;
                if (!Physics.Raycast(position, Vector3.down, out hit, 1200f))
                {
                    continue;
                }
                position.y = hit.point.y;
                int chunk = Mathf.Min(drawChunks.FindChunk(col, row), drawChunks.nChunks - 1);
                resources[chunk].Add(SpawnTree(position));
                spawned++;
            }
        }
        return spawned;
    }

    /// <summary>Places one resource, picked by weight, at position and registers it under the next id.</summary>
    private GameObject SpawnTree(Vector3 position)
    {
        GameObject prefab = StructureSpawner.Pick(resourcePrefabs, randomGen);
        if (prefab == null)
        {
            return null;
        }
        GameObject go = Instantiate(prefab, position, Quaternion.Euler(0f, randomGen.Next(0, 360), 0f));
        go.name = prefab.name;
        StructureSpawner.Register(go);
        return go;
    }
}
