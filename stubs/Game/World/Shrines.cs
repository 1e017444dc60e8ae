// Stand-in for the game's shrines (Assembly-CSharp): battle shrines (waves of creatures), boss shrines and guardian shrines.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// What the three shrines share: an id every machine knows, a use that asks the host until the shrine
/// is started, and summoning a creature on the ground near it.
/// </summary>
public abstract class ShrineBase : MonoBehaviour, Interactable, SharedObject
{
    protected int id = -1;

    public void Interact()
    {
        if (IsStarted())
        {
            return;
        }
        ClientSend.Interact(id);
    }

    public void LocalExecute()
    {
    }

    public abstract void ServerExecute(int fromClient);

    public abstract void AllExecute();

    public void RemoveObject()
    {
        Destroy(transform.root.gameObject);
    }

    public abstract string GetName();

    public abstract bool IsStarted();

    public void SetId(int id)
    {
        this.id = id;
    }

    public int GetId()
    {
        return id;
    }

    /// <summary>Host: spawns a creature of this type on the ground near point; returns its id.</summary>
    protected static int Summon(MobType type, Vector3 point, float bossMultiplier, Mob.BossType bossType, int guardianType)
    {
        int mobId = MobManager.Instance.GetNextId();
        MobSpawner.Instance.ServerSpawnNewMob(mobId, type.id, GroundNear(point), 1f, bossMultiplier, bossType, guardianType);
        return mobId;
    }

    /// <summary>The ground below a point (the point itself when there is none).</summary>
    private static Vector3 GroundNear(Vector3 point)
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
/// A battle shrine: using it makes the host spawn a group of creatures around it; once all of them
/// are dead the host drops powerups and the shrine is spent on every machine.
/// </summary>
public partial class ShrineInteractable : ShrineBase
{
    public MobType mobType;
    public int mobCount = 3;
    public float spawnRadius = 10f;
    /// <summary>Powerups dropped when the battle is won.</summary>
    public int rewards = 2;
    public bool started;
    public bool finished;
    private int[] mobIds;

    /// <summary>Host: spawns the battle's creatures and starts the shrine on every machine.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerExecute(int fromClient)
    {
        if (started || mobType == null || MobManager.Instance == null || MobSpawner.Instance == null)
        {
            return;
        }
        int[] ids = new int[Mathf.Max(1, mobCount)];
        for (int i = 0; i < ids.Length; i++)
        {
            float angle = i * Mathf.PI * 2f / ids.Length;
            ids[i] = Summon(mobType, transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spawnRadius, 1f, Mob.BossType.None, -1);
        }
        StartShrine(ids);
        ServerSend.ShrineStart(ids, id);
    }

    public override void AllExecute()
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
                ItemManager.Instance.ServerDropPowerup(powerup.id, transform.position + Vector3.up * (1.5f + i * 0.5f));
            }
        }
        // The shrine stands on, spent: it can no longer be used.
        Destroy(this);
    }

    public override string GetName()
    {
        return started ? "Battle in progress" : "Start battle";
    }

    public override bool IsStarted()
    {
        return started;
    }
}

/// <summary>
/// A boss shrine: using it destroys the shrine on every machine and the host summons its boss
/// where it stood.
/// </summary>
public partial class ShrineBoss : ShrineBase
{
    public MobType boss;
    /// <summary>Played where the shrine breaks (a prefab).</summary>
    public GameObject destroyShrineFx;
    /// <summary>Hp factor of the summoned boss.</summary>
    public float bossMultiplier = 1f;
    private bool started;
    private bool summoned;

    /// <summary>Host: summons the boss in front of the shrine, once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerExecute(int fromClient)
    {
        if (summoned || boss == null || MobManager.Instance == null || MobSpawner.Instance == null)
        {
            return;
        }
        summoned = true;
        Summon(boss, transform.position + transform.forward * 6f, bossMultiplier, Mob.BossType.BossShrine, -1);
    }

    /// <summary>Every machine: the shrine breaks and leaves the world.</summary>
    public override void AllExecute()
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

    public override string GetName()
    {
        return boss != null ? "Summon " + boss.name : "Boss shrine";
    }

    public override bool IsStarted()
    {
        return started || summoned;
    }
}

/// <summary>
/// A guardian's shrine: using it makes the host summon that guardian (its number travels as the
/// creature's guardianType). The shrine is spent on every machine.
/// </summary>
public partial class ShrineGuardian : ShrineBase
{
    public MobType guardian;
    public int guardianType;
    /// <summary>Shown on the map once the ship has revealed the guardians.</summary>
    public bool marked;
    private bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerExecute(int fromClient)
    {
        if (started || guardian == null || MobManager.Instance == null || MobSpawner.Instance == null)
        {
            return;
        }
        Summon(guardian, transform.position + transform.forward * 8f, 1f, Mob.BossType.BossShrine, guardianType);
    }

    /// <summary>Every machine: the shrine is spent (its interaction is removed).</summary>
    public override void AllExecute()
    {
        if (started)
        {
            return;
        }
        started = true;
        Destroy(this);
    }

    public override string GetName()
    {
        return guardian != null ? "Awaken the " + guardian.name : "Guardian shrine";
    }

    public override bool IsStarted()
    {
        return started;
    }
}
