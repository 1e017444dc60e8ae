// Stand-in for the game's creature health (Assembly-CSharp): hits lower hp on the host, every machine follows, death drops loot.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A creature's hp. Hit runs where the attack happened; the host applies it and sends the new hp,
/// and at 0 hp every machine runs OnKill (the host also drops the loot).
/// </summary>
public partial class HitableMob : Hitable
{
    public Mob mob;
    /// <summary>Client id of whoever hit last (-1 for nobody); they are credited with the kill.</summary>
    public int lastHitBy = -1;
    private bool killed;

    private void Awake()
    {
        if (mob == null)
        {
            mob = GetComponent<Mob>();
        }
    }

    public override int GetId()
    {
        return mob != null ? mob.GetId() : id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Hit(int damage, float sharpness, int hitEffect, Vector3 pos, int hitWeaponType)
    {
        if (hp <= 0 || killed)
        {
            return;
        }
        if (LocalClient.serverOwner)
        {
            ServerHit(damage, hitEffect, pos, LocalClient.instance != null ? LocalClient.instance.myId : 0);
        }
        else
        {
            ClientSend.PlayerDamageMob(GetId(), damage, sharpness, hitEffect, pos);
        }
    }

    /// <summary>Host: lowers hp, tells the clients, and kills the creature at 0 hp.</summary>
    public override void ServerHit(int damage, int hitEffect, Vector3 pos, int fromClient)
    {
        if (hp <= 0 || killed)
        {
            return;
        }
        lastHitBy = fromClient;
        hp = Mathf.Max(0, hp - Mathf.Max(0, damage));
        WorldNet.SendMobHp(GetId(), hp, hitEffect, pos);
        if (hp <= 0)
        {
            WorldNet.SendKillMob(GetId(), fromClient);
            OnKill();
        }
    }

    /// <summary>A client: takes the hp the host decided.</summary>
    public override void SetHp(int newHp, int hitEffect)
    {
        if (killed)
        {
            return;
        }
        hp = newHp;
    }

    /// <summary>
    /// Every machine, once: the creature dies. The host drops its loot, the killer's machine
    /// counts the kill, and the body is removed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnKill()
    {
        if (killed)
        {
            return;
        }
        killed = true;
        hp = 0;
        if (LocalClient.serverOwner)
        {
            LootExtra.DropMobLoot(transform, 1f);
        }
        if (lastHitBy >= 0 && LocalClient.instance != null && lastHitBy == LocalClient.instance.myId
            && PlayerStatus.Instance != null && mob != null)
        {
            PlayerStatus.Instance.AddKill(mob);
        }
        if (mob != null && MobManager.Instance != null)
        {
            MobManager.Instance.RemoveMob(mob.GetId());
        }
        Destroy(gameObject);
    }
}
