// Stand-in for the game's shrines (Assembly-CSharp): battle shrines (waves of creatures), boss shrines and guardian shrines.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A battle shrine: using it makes the host spawn a group of creatures around it; once all of them
/// are dead the host drops powerups and the shrine is spent on every machine.
/// </summary>
public partial class ShrineInteractable : MonoBehaviour, Interactable, SharedObject
{
    public MobType mobType;
    public int mobCount = 3;
    public float spawnRadius = 10f;
    /// <summary>Powerups dropped when the battle is won.</summary>
    public int rewards = 2;
    public bool started;
    public bool finished;
    private int[] mobIds;
    private int id = -1;

    public void Interact()
    {
        if (started)
        {
            return;
        }
        ClientSend.Interact(id);
    }

    public void LocalExecute()
    {
    }

    /// <summary>Host: spawns the battle's creatures and starts the shrine on every machine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerExecute(int fromClient)
    {
        if (started || mobType == null || MobManager.Instance == null || MobSpawner.Instance == null)
        {
            return;
        }
        int[] ids = new int[Mathf.Max(1, mobCount)];
        for (int i = 0; i < ids.Length; i++)
        {
            float angle = i * Mathf.PI * 2f / ids.Length;
            Vector3 at = ShrineBoss.GroundNear(transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spawnRadius);
            ids[i] = MobManager.Instance.GetNextId();
            MobSpawner.Instance.ServerSpawnNewMob(ids[i], mobType.id, at, 1f, 1f, Mob.BossType.None, -1);
        }
        StartShrine(ids);
        ServerSend.ShrineStart(ids, id);
    }

    public void AllExecute()
    {
    }

    /// <summary>Every machine: the battle is on against these creature ids (-1 for none).</summary>
    public void StartShrine(int[] ids)
    {
        if (started)
        {
            return;
        }
        started = true;
        mobIds = ids ?? new int[0];
    }

    private void Update()
    {
        if (!started || finished || MobManager.Instance == null)
        {
            return;
        }
        foreach (int mobId in mobIds)
        {
            Mob mob;
            if (mobId >= 0 && MobManager.Instance.mobs.TryGetValue(mobId, out mob) && mob != null)
            {
                return;
            }
        }
        finished = true;
        if (LocalClient.serverOwner && ItemManager.Instance != null)
        {
            for (int i = 0; i < rewards; i++)
            {
                Powerup powerup = ItemManager.Instance.GetRandomPowerup(0.5f, 0.4f, 0.1f);
                if (powerup == null)
                {
                    continue;
                }
                Vector3 at = transform.position + Vector3.up * (1.5f + i * 0.5f);
                int objectId = ItemManager.Instance.GetNextId();
                ItemManager.Instance.DropPowerupAtPosition(powerup.id, at, objectId);
                ServerSend.DropPowerupAtPosition(powerup.id, objectId, at);
            }
        }
        // The shrine stands on, spent: it can no longer be used.
        Destroy(this);
    }

    public void RemoveObject()
    {
        Destroy(transform.root.gameObject);
    }

    public string GetName()
    {
        return started ? "Battle in progress" : "Start battle";
    }

    public bool IsStarted()
    {
        return started;
    }

    public void SetId(int id)
    {
        this.id = id;
    }

    public int GetId()
    {
        return id;
    }
}

/// <summary>
/// A boss shrine: using it destroys the shrine on every machine and the host summons its boss
/// where it stood.
/// </summary>
public partial class ShrineBoss : MonoBehaviour, Interactable, SharedObject
{
    public MobType boss;
    /// <summary>Played where the shrine breaks (a prefab).</summary>
    public GameObject destroyShrineFx;
    /// <summary>Hp factor of the summoned boss.</summary>
    public float bossMultiplier = 1f;
    private bool started;
    private bool summoned;
    private int id = -1;

    public void Interact()
    {
        if (started || summoned)
        {
            return;
        }
        ClientSend.Interact(id);
    }

    public void LocalExecute()
    {
    }

    /// <summary>Host: summons the boss in front of the shrine, once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerExecute(int fromClient)
    {
        if (summoned || boss == null || MobManager.Instance == null || MobSpawner.Instance == null)
        {
            return;
        }
        summoned = true;
        Vector3 at = GroundNear(transform.position + transform.forward * 6f);
        MobSpawner.Instance.ServerSpawnNewMob(MobManager.Instance.GetNextId(), boss.id, at, 1f, bossMultiplier, Mob.BossType.BossShrine, -1);
    }

    /// <summary>Every machine: the shrine breaks and leaves the world.</summary>
    public void AllExecute()
    {
        if (started)
        {
            return;
        }
        started = true;
        if (destroyShrineFx != null)
        {
            Instantiate(destroyShrineFx, transform.position, destroyShrineFx.transform.rotation);
        }
        if (ResourceManager.Instance != null)
        {
            ResourceManager.Instance.list.Remove(id);
        }
        Destroy(transform.root.gameObject);
    }

    public void RemoveObject()
    {
        Destroy(transform.root.gameObject);
    }

    public string GetName()
    {
        return boss != null ? "Summon " + boss.name : "Boss shrine";
    }

    public bool IsStarted()
    {
        return started || summoned;
    }

    public void SetId(int id)
    {
        this.id = id;
    }

    public int GetId()
    {
        return id;
    }

    /// <summary>The ground below a point (the point itself when there is none).</summary>
    internal static Vector3 GroundNear(Vector3 point)
    {
        RaycastHit hit;
        if (Physics.Raycast(new Vector3(point.x, point.y + 60f, point.z), Vector3.down, out hit, 400f, 1 << 9, QueryTriggerInteraction.Ignore))
        {
            return hit.point + Vector3.up * 0.2f;
        }
        return point;
    }
}

/// <summary>
/// A guardian's shrine: using it makes the host summon that guardian (its number travels as the
/// creature's guardianType). The shrine is spent on every machine.
/// </summary>
public partial class ShrineGuardian : MonoBehaviour, Interactable, SharedObject
{
    public MobType guardian;
    public int guardianType;
    /// <summary>Shown on the map once the ship has revealed the guardians.</summary>
    public bool marked;
    private bool started;
    private int id = -1;

    public void Interact()
    {
        if (started)
        {
            return;
        }
        ClientSend.Interact(id);
    }

    public void LocalExecute()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerExecute(int fromClient)
    {
        if (started || guardian == null || MobManager.Instance == null || MobSpawner.Instance == null)
        {
            return;
        }
        Vector3 at = ShrineBoss.GroundNear(transform.position + transform.forward * 8f);
        MobSpawner.Instance.ServerSpawnNewMob(MobManager.Instance.GetNextId(), guardian.id, at, 1f, 1f, Mob.BossType.BossShrine, guardianType);
    }

    /// <summary>Every machine: the shrine is spent (its interaction is removed).</summary>
    public void AllExecute()
    {
        if (started)
        {
            return;
        }
        started = true;
        Destroy(this);
    }

    public void RemoveObject()
    {
        Destroy(transform.root.gameObject);
    }

    public string GetName()
    {
        return guardian != null ? "Awaken the " + guardian.name : "Guardian shrine";
    }

    public bool IsStarted()
    {
        return started;
    }

    public void SetId(int id)
    {
        this.id = id;
    }

    public int GetId()
    {
        return id;
    }
}
