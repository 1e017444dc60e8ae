// Stand-in for the game's creature spawner (Assembly-CSharp): the table of creature types and the spawn path from host to every machine.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MobSpawner : MonoBehaviour
{
    public static MobSpawner Instance;

    /// <summary>Every creature type; a type's id is its index here.</summary>
    public MobType[] allMobs = new MobType[0];

    private void Awake()
    {
        Instance = this;
        if (allMobs == null || allMobs.Length == 0)
        {
            allMobs = WorldPrefabs.MobTypes();
        }
        for (int i = 0; i < allMobs.Length; i++)
        {
            if (allMobs[i] != null)
            {
                allMobs[i].id = i;
            }
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Host: spawns a creature here and on every client, all under the same id. multiplier scales
    /// its damage, bossMultiplier its hp; guardianType travels to the clients unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSpawnNewMob(int mobId, int mobType, Vector3 pos, float multiplier, float bossMultiplier, Mob.BossType bossType, int guardianType)
    {
        if (!LocalClient.serverOwner)
        {
            return;
        }
        SpawnMob(pos, mobType, mobId, multiplier, bossMultiplier, bossType, guardianType);
        WorldNet.SendSpawnMob(pos, mobType, mobId, multiplier, bossMultiplier, bossType, guardianType);
    }

    /// <summary>Every machine: creates the creature and registers it under mobId.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMob(Vector3 pos, int mobType, int mobId, float multiplier, float bossMultiplier, Mob.BossType bossType, int guardianType)
    {
        if (allMobs == null || mobType < 0 || mobType >= allMobs.Length || allMobs[mobType] == null || allMobs[mobType].mobPrefab == null)
        {
            Debug.LogWarning("Unknown mob type " + mobType);
            return;
        }
        if (MobManager.Instance != null && MobManager.Instance.mobs.ContainsKey(mobId))
        {
            return;
        }
        MobType type = allMobs[mobType];
        GameObject body = Instantiate(type.mobPrefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        body.name = type.name;
        Mob mob = body.GetComponent<Mob>();
        HitableMob hitable = body.GetComponent<HitableMob>();
        mob.mobType = type;
        mob.hitable = hitable;
        mob.agent = body.GetComponent<UnityEngine.AI.NavMeshAgent>();
        mob.multiplier = multiplier;
        mob.bossMultiplier = bossMultiplier;
        mob.bossType = bossType;
        mob.guardianType = guardianType;
        mob.SetSpeed(mob.speed);
        foreach (HitboxDamage box in body.GetComponentsInChildren<HitboxDamage>(true))
        {
            box.baseDamage = Mathf.Max(1, Mathf.RoundToInt(box.baseDamage * multiplier));
        }
        if (hitable != null)
        {
            hitable.mob = mob;
            hitable.entityName = type.name;
            float hpFactor = GameManager.instance != null ? GameManager.instance.MobHpMultiplier() : 1f;
            hitable.maxHp = Mathf.Max(1, Mathf.RoundToInt(hitable.maxHp * bossMultiplier * hpFactor));
            hitable.hp = hitable.maxHp;
        }
        mob.SetId(mobId);
        if (MobManager.Instance != null)
        {
            MobManager.Instance.AddMob(mob, mobId);
        }
    }
}
