// Stand-in for the game's structure spawner (Assembly-CSharp): seeded placement of shrines, chests and other structures.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Places nShrines structures, each picked by weight from structurePrefabs, on dry free ground of
/// the island. Positions and picks come from a seeded generator, so every machine places the same
/// structures under the same ids.
/// </summary>
public partial class StructureSpawner : MonoBehaviour
{
    [Serializable]
    public class WeightedSpawn
    {
        public GameObject prefab;
        public float weight = 1f;
    }

    public WeightedSpawn[] structurePrefabs = new WeightedSpawn[0];
    public int nShrines = 10;
    public MapGenerator mapGenerator;
    /// <summary>World units per map cell.</summary>
    public float worldScale = 10f;
    /// <summary>Free radius a structure needs from other objects.</summary>
    public float clearance = 6f;
    /// <summary>How far above the water a structure must stand.</summary>
    public float minAboveWater = 1.5f;

    private ConsistentRandom randomGen;
    /// <summary>Stand-in only: Start has placed everything.</summary>
    internal bool Generated { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        randomGen = new ConsistentRandom(GameManager.GetSeed() + ResourceManager.GetNextGenOffset() * 7919);
        float half = (mapGenerator != null ? mapGenerator.mapChunkSize : 128) * worldScale / 2f;
        float water = World.Instance != null && World.Instance.water != null ? World.Instance.water.position.y : 0f;
        for (int i = 0; i < nShrines; i++)
        {
            GameObject prefab = Pick(structurePrefabs, randomGen);
            if (prefab == null)
            {
                continue;
            }
            for (int attempt = 0; attempt < 60; attempt++)
            {
                float x = (float)(randomGen.NextDouble() * 2.0 - 1.0) * half;
                float z = (float)(randomGen.NextDouble() * 2.0 - 1.0) * half;
                float yaw = randomGen.Next(0, 360);
                RaycastHit hit;
                if (!Physics.Raycast(new Vector3(x, 1000f, z), Vector3.down, out hit, 1200f, 1 << 9, QueryTriggerInteraction.Ignore)
                    || hit.point.y < water + minAboveWater
                    || hit.collider.GetComponentInParent<Boat>() != null
                    || Physics.CheckSphere(hit.point + Vector3.up * (clearance + 0.5f), clearance, 1 << 10, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                GameObject go = Instantiate(prefab, hit.point, Quaternion.Euler(0f, yaw, 0f));
                go.name = prefab.name;
                Register(go);
                break;
            }
        }
        Generated = true;
    }

    /// <summary>A prefab picked by weight (negative weights count as zero), or null.</summary>
    public static GameObject Pick(WeightedSpawn[] list, ConsistentRandom random)
    {
        if (list == null || list.Length == 0)
        {
            return null;
        }
        float total = 0f;
        GameObject last = null;
        foreach (WeightedSpawn entry in list)
        {
            if (entry != null && entry.weight > 0f)
            {
                total += entry.weight;
                last = entry.prefab;
            }
        }
        if (total <= 0f)
        {
            return null;
        }
        double roll = random.NextDouble() * total;
        foreach (WeightedSpawn entry in list)
        {
            if (entry == null || entry.weight <= 0f)
            {
                continue;
            }
            roll -= entry.weight;
            if (roll < 0.0)
            {
                return entry.prefab;
            }
        }
        // Rounding can leave a sliver past the last entry.
        return last;
    }

    /// <summary>Gives a placed object the next world id (on every shared part of it) and registers it.</summary>
    public static int Register(GameObject go)
    {
        if (ResourceManager.Instance == null)
        {
            return -1;
        }
        int id = ResourceManager.Instance.GetNextId();
        foreach (SharedObject part in go.GetComponentsInChildren<SharedObject>(true))
        {
            part.SetId(id);
        }
        ResourceManager.Instance.AddObject(id, go);
        return id;
    }
}
