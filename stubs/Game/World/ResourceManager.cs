// Stand-in for the game's world object registry (Assembly-CSharp): every generated or built object by id.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The id table of the world: generation hands out ids in the same order on every machine, so an
/// id names the same object everywhere. Built objects are also listed in builds.
/// </summary>
public partial class ResourceManager : MonoBehaviour
{
    public static ResourceManager Instance;

    /// <summary>The next id to hand out; ids below it at the end of loading are the generated world.</summary>
    public static int globalId;
    private static int generatorOffset;

    public Dictionary<int, GameObject> list = new Dictionary<int, GameObject>();
    public Dictionary<int, GameObject> builds = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        list = new Dictionary<int, GameObject>();
        builds = new Dictionary<int, GameObject>();
        globalId = 0;
        generatorOffset = 0;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>Each resource generator draws its own seed offset, in the order they start.</summary>
    public static int GetNextGenOffset()
    {
        return ++generatorOffset;
    }

    public int GetNextId()
    {
        return globalId++;
    }

    public void AddObject(int id, GameObject go)
    {
        list[id] = go;
    }

    public void AddBuild(int id, GameObject go)
    {
        AddObject(id, go);
        builds[id] = go;
    }

    /// <summary>Takes the object out of the world: out of both tables, and destroyed.</summary>
    public void RemoveItem(int id)
    {
        GameObject go;
        if (!list.TryGetValue(id, out go))
        {
            return;
        }
        list.Remove(id);
        builds.Remove(id);
        if (ChestManager.Instance != null)
        {
            ChestManager.Instance.RemoveChest(id);
        }
        if (go != null)
        {
            Destroy(go);
        }
    }
}
