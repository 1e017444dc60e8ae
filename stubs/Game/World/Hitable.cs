// Stand-in for the game's damageable objects (Assembly-CSharp): hp, shared id, and the hit path from attacker to server to everyone.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>How a hit looks (numbers and particles are data only here).</summary>
public enum HitEffect
{
    None,
    Normal,
    Critical,
    Burn,
    Electricity,
}

/// <summary>
/// Anything with hp that every machine knows by id: resources, buildings, mobs. Hit runs on the
/// attacker's machine: the host applies it, a client sends it to the host. The host then tells
/// every client the new hp.
/// </summary>
public partial class Hitable : MonoBehaviour, SharedObject
{
    public string entityName = "";
    public int hp = 100;
    public int maxHp = 100;
    protected int id = -1;

    public virtual void SetId(int id)
    {
        this.id = id;
    }

    public virtual int GetId()
    {
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Hit(int damage, float sharpness, int hitEffect, Vector3 pos, int hitWeaponType)
    {
        if (hp <= 0)
        {
            return;
        }
        if (LocalClient.serverOwner)
        {
            ServerHit(damage, hitEffect, pos, LocalClient.instance != null ? LocalClient.instance.myId : 0);
        }
        else
        {
            WorldNet.RequestHitObject(id, damage, hitEffect, pos);
        }
    }

    /// <summary>Host: lowers hp, tells the clients, and removes the object at 0 hp.</summary>
    public virtual void ServerHit(int damage, int hitEffect, Vector3 pos, int fromClient)
    {
        if (hp <= 0)
        {
            return;
        }
        int newHp = Mathf.Max(0, hp - Mathf.Max(0, damage));
        if (newHp <= 0)
        {
            OnDestroyed(pos);
        }
        WorldNet.SendObjectHp(id, newHp, hitEffect, pos);
        SetHp(newHp, hitEffect);
    }

    /// <summary>Every machine: takes the hp the host decided; at 0 the object leaves the world.</summary>
    public virtual void SetHp(int newHp, int hitEffect)
    {
        if (hp <= 0)
        {
            return;
        }
        hp = newHp;
        OnHpChanged();
        if (hp <= 0 && ResourceManager.Instance != null)
        {
            ResourceManager.Instance.RemoveItem(id);
        }
    }

    /// <summary>Host, just before the object goes: what it leaves behind.</summary>
    protected virtual void OnDestroyed(Vector3 pos)
    {
    }

    protected virtual void OnHpChanged()
    {
    }
}
