// Stand-in-only: the world's messages between machines, gathered in one place over the game stand-in's ServerSend/ClientSend.
using UnityEngine;

/// <summary>
/// Sends of the world (creature spawns, hp, kills, object hits). ServerSend calls reach every
/// client but the host's own, so the host always applies a change itself as well.
/// </summary>
internal static class WorldNet
{
    /// <summary>Client to host: a hit on a world object (resource or building).</summary>
    internal static void RequestHitObject(int objectId, int damage, int hitEffect, Vector3 pos)
    {
        ClientSend.HitResource(objectId, damage, hitEffect, pos);
    }

    /// <summary>Host to clients: a world object's new hp (0 = it is gone).</summary>
    internal static void SendObjectHp(int objectId, int hp, int hitEffect, Vector3 pos)
    {
        ServerSend.HitResource(objectId, hp, hitEffect, pos);
    }

    /// <summary>Host to clients: a creature's new hp.</summary>
    internal static void SendMobHp(int mobId, int hp, int hitEffect, Vector3 pos)
    {
        ServerSend.MobDamage(mobId, hp, hitEffect, pos);
    }

    /// <summary>Host to clients: a creature died, killed by a client (-1 for nobody).</summary>
    internal static void SendKillMob(int mobId, int killer)
    {
        ServerSend.KillMob(mobId, killer);
    }

    /// <summary>Host to clients: a new creature.</summary>
    internal static void SendSpawnMob(Vector3 pos, int mobType, int mobId, float multiplier, float bossMultiplier, Mob.BossType bossType, int guardianType)
    {
        ServerSend.SpawnMob(pos, mobType, mobId, multiplier, bossMultiplier, bossType, guardianType);
    }

    /// <summary>A creature's attack struck this machine's own player.</summary>
    internal static void DamageLocalPlayer(int damage)
    {
        if (PlayerStatus.Instance != null && !PlayerStatus.Instance.IsPlayerDead())
        {
            PlayerStatus.Instance.DealDamage(damage, 0);
        }
    }
}
