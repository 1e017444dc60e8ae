// Stand-in for the game's creature registry (Assembly-CSharp): every living creature by id.
using System.Collections.Generic;
using UnityEngine;

public partial class MobManager : MonoBehaviour
{
    public static MobManager Instance;

    public Dictionary<int, Mob> mobs = new Dictionary<int, Mob>();
    private int nextId;

    private void Awake()
    {
        Instance = this;
        mobs = new Dictionary<int, Mob>();
        nextId = 0;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>A fresh creature id (the host hands them out).</summary>
    public int GetNextId()
    {
        return nextId++;
    }

    public void AddMob(Mob mob, int id)
    {
        mobs[id] = mob;
        // Ids that came from the host move this machine's counter past them.
        if (id >= nextId)
        {
            nextId = id + 1;
        }
    }

    public void RemoveMob(int id)
    {
        mobs.Remove(id);
    }
}
