// Stand-in for the game's world messages (Assembly-CSharp): creature spawns, hp and deaths, hits on world objects, buildings.
using UnityEngine;

public partial class ServerSend
{
    /// <summary>The host spawned a creature (the spawn code in guardianType travels unchanged).</summary>
    public static void SpawnMob(Vector3 pos, int mobType, int mobId, float multiplier, float bossMultiplier, Mob.BossType bossType, int guardianType)
    {
        using (Packet packet = SpawnMobPacket(pos, mobType, mobId, multiplier, bossMultiplier, bossType, guardianType))
        {
            SendToOthers(packet);
        }
    }

    private static Packet SpawnMobPacket(Vector3 pos, int mobType, int mobId, float multiplier, float bossMultiplier, Mob.BossType bossType, int guardianType)
    {
        Packet packet = new Packet((int)ServerPackets.spawnMob);
        packet.Write(pos);
        packet.Write(mobType);
        packet.Write(mobId);
        packet.Write(multiplier);
        packet.Write(bossMultiplier);
        packet.Write((int)bossType);
        packet.Write(guardianType);
        return packet;
    }

    /// <summary>A creature's hp as the host decided it.</summary>
    public static void MobDamage(int mobId, int hp, int hitEffect, Vector3 pos)
    {
        using (Packet packet = MobDamagePacket(mobId, hp, hitEffect, pos))
        {
            SendToOthers(packet);
        }
    }

    private static Packet MobDamagePacket(int mobId, int hp, int hitEffect, Vector3 pos)
    {
        Packet packet = new Packet((int)ServerPackets.mobDamage);
        packet.Write(mobId);
        packet.Write(hp);
        packet.Write(hitEffect);
        packet.Write(pos);
        return packet;
    }

    public static void KillMob(int mobId, int killer)
    {
        using (Packet packet = new Packet((int)ServerPackets.killMob))
        {
            packet.Write(mobId);
            packet.Write(killer);
            SendToOthers(packet);
        }
    }

    /// <summary>A world object's hp (0 = gone) as the host decided it.</summary>
    public static void HitResource(int objectId, int hp, int hitEffect, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ServerPackets.hitResource))
        {
            packet.Write(objectId);
            packet.Write(hp);
            packet.Write(hitEffect);
            packet.Write(pos);
            SendToOthers(packet);
        }
    }

    /// <summary>The host placed a building; the others place it too.</summary>
    public static void BuildItem(int buildOwner, int itemID, int objectId, Vector3 position, int yRotation)
    {
        using (Packet packet = new Packet((int)ServerPackets.buildItem))
        {
            packet.Write(buildOwner);
            packet.Write(itemID);
            packet.Write(objectId);
            packet.Write(position);
            packet.Write(yRotation);
            SendToOthers(packet);
        }
    }

    /// <summary>A late joiner gets what lies around and lives: dropped items and powerups, creatures with their hp.</summary>
    public static void WorldState(int toClient)
    {
        ItemManager items = ItemManager.Instance;
        if (items != null)
        {
            foreach (GameObject drop in items.list.Values)
            {
                Item item = drop != null ? drop.GetComponent<Item>() : null;
                if (item == null || item.claimedBy >= 0)
                {
                    continue;
                }
                using (Packet packet = item.powerup != null ? DropPowerupPacket(item.powerup.id, item.objectID, drop.transform.position)
                    : DropItemPacket(item.item.id, item.item.amount, item.objectID, drop.transform.position))
                {
                    SendTCPData(toClient, packet);
                }
            }
        }
        if (MobManager.Instance != null)
        {
            foreach (Mob mob in MobManager.Instance.mobs.Values)
            {
                if (mob == null || mob.hitable == null || mob.hitable.hp <= 0 || mob.mobType == null)
                {
                    continue;
                }
                using (Packet packet = SpawnMobPacket(mob.transform.position, mob.mobType.id, mob.GetId(), mob.multiplier, mob.bossMultiplier, mob.bossType, mob.guardianType))
                {
                    SendTCPData(toClient, packet);
                }
                using (Packet packet = MobDamagePacket(mob.GetId(), mob.hitable.hp, 0, mob.transform.position))
                {
                    SendTCPData(toClient, packet);
                }
            }
        }
    }
}

public partial class ClientSend
{
    /// <summary>A hit on a world object (resource or building) made here.</summary>
    public static void HitResource(int objectId, int damage, int hitEffect, Vector3 pos)
    {
        using (Packet packet = new Packet((int)ClientPackets.hitResource))
        {
            packet.Write(objectId);
            packet.Write(damage);
            packet.Write(hitEffect);
            packet.Write(pos);
            SendTCPData(packet);
        }
    }

    /// <summary>Asks the host to place a buildable item.</summary>
    public static void RequestBuild(int itemId, Vector3 position, int yRotation)
    {
        using (Packet packet = new Packet((int)ClientPackets.requestBuild))
        {
            packet.Write(itemId);
            packet.Write(position);
            packet.Write(yRotation);
            SendTCPData(packet);
        }
    }
}

public partial class ServerHandle
{
    /// <summary>The hitable part of the world object (resource or building) with this id, or null.</summary>
    internal static Hitable WorldHitable(int objectId)
    {
        ResourceManager resources = ResourceManager.Instance;
        GameObject root = null;
        if (resources == null || (!resources.list.TryGetValue(objectId, out root) && !resources.builds.TryGetValue(objectId, out root)) || root == null)
        {
            return null;
        }
        return root.GetComponentInChildren<Hitable>();
    }

    public static void HitResource(int fromClient, Packet packet)
    {
        int objectId = packet.ReadInt();
        int damage = packet.ReadInt();
        int hitEffect = packet.ReadInt();
        Vector3 pos = packet.ReadVector3();
        Hitable hitable = WorldHitable(objectId);
        if (hitable != null)
        {
            hitable.ServerHit(damage, hitEffect, pos, fromClient);
        }
    }

    public static void RequestBuild(int fromClient, Packet packet)
    {
        int itemId = packet.ReadInt();
        Vector3 position = packet.ReadVector3();
        int yRotation = packet.ReadInt();
        if (BuildManager.Instance == null || ResourceManager.Instance == null)
        {
            return;
        }
        int objectId = ResourceManager.Instance.GetNextId();
        if (BuildManager.Instance.BuildItem(fromClient, itemId, objectId, position, yRotation) != null)
        {
            ServerSend.BuildItem(fromClient, itemId, objectId, position, yRotation);
        }
    }
}

public partial class ClientHandle
{
    public static void SpawnMob(Packet packet)
    {
        Vector3 pos = packet.ReadVector3();
        int mobType = packet.ReadInt();
        int mobId = packet.ReadInt();
        float multiplier = packet.ReadFloat();
        float bossMultiplier = packet.ReadFloat();
        Mob.BossType bossType = (Mob.BossType)packet.ReadInt();
        int guardianType = packet.ReadInt();
        if (MobSpawner.Instance != null)
        {
            MobSpawner.Instance.SpawnMob(pos, mobType, mobId, multiplier, bossMultiplier, bossType, guardianType);
        }
    }

    public static void MobDamage(Packet packet)
    {
        int mobId = packet.ReadInt();
        int hp = packet.ReadInt();
        int hitEffect = packet.ReadInt();
        packet.ReadVector3();
        Mob mob;
        if (MobManager.Instance != null && MobManager.Instance.mobs.TryGetValue(mobId, out mob) && mob != null && mob.hitable != null)
        {
            mob.hitable.SetHp(hp, hitEffect);
        }
    }

    public static void KillMob(Packet packet)
    {
        int mobId = packet.ReadInt();
        int killer = packet.ReadInt();
        Mob mob;
        if (MobManager.Instance == null || !MobManager.Instance.mobs.TryGetValue(mobId, out mob) || mob == null)
        {
            return;
        }
        HitableMob hitable = mob.hitable as HitableMob;
        if (hitable != null)
        {
            hitable.lastHitBy = killer;
            hitable.OnKill();
        }
    }

    public static void HitResource(Packet packet)
    {
        int objectId = packet.ReadInt();
        int hp = packet.ReadInt();
        int hitEffect = packet.ReadInt();
        packet.ReadVector3();
        Hitable hitable = ServerHandle.WorldHitable(objectId);
        if (hitable != null)
        {
            hitable.SetHp(hp, hitEffect);
        }
    }

    public static void BuildItem(Packet packet)
    {
        int buildOwner = packet.ReadInt();
        int itemId = packet.ReadInt();
        int objectId = packet.ReadInt();
        Vector3 position = packet.ReadVector3();
        int yRotation = packet.ReadInt();
        if (BuildManager.Instance != null)
        {
            BuildManager.Instance.BuildItem(buildOwner, itemId, objectId, position, yRotation);
        }
    }
}
