// Stand-in for the game's harvestable resources (Assembly-CSharp): trees and rocks that drop items when broken.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A tree, rock or ore. The attacker's hitbox decides the damage from compatibleItem and
/// minTier; at 0 hp the host drops dropTable (or dropItem x amount) where it stood.
/// </summary>
public partial class HitableResource : Hitable
{
    public InventoryItem.ItemType compatibleItem = InventoryItem.ItemType.Axe;
    public int minTier;
    public InventoryItem dropItem;
    public int amount = 1;
    public LootDrop dropTable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Hit(int damage, float sharpness, int hitEffect, Vector3 pos, int hitWeaponType)
    {
        if (damage <= 0)
        {
            return;
        }
        base.Hit(damage, sharpness, hitEffect, pos, hitWeaponType);
    }

    protected override void OnDestroyed(Vector3 pos)
    {
        var drops = dropTable != null ? dropTable.GetLoot(1f) : new List<KeyValuePair<InventoryItem, int>>();
        if (dropTable == null && dropItem != null)
        {
            drops.Add(new KeyValuePair<InventoryItem, int>(dropItem, Mathf.Max(1, amount)));
        }
        LootExtra.DropLoot(drops, transform.position);
    }
}

/// <summary>A rock: shrinks from its default scale as it loses hp.</summary>
public partial class HitableRock : HitableResource
{
    private Vector3 defaultScale = Vector3.one;
    private bool scaleSet;

    public void SetDefaultScale(Vector3 scale)
    {
        defaultScale = scale;
        scaleSet = true;
    }

    protected override void OnHpChanged()
    {
        if (!scaleSet)
        {
            SetDefaultScale(transform.localScale);
        }
        float left = maxHp > 0 ? Mathf.Clamp01(hp / (float)maxHp) : 0f;
        transform.localScale = defaultScale * (0.5f + 0.5f * left);
    }
}

/// <summary>A tree.</summary>
public partial class HitableTree : HitableResource
{
}
