// Stand-in for the game's loot dropping (Assembly-CSharp): puts a dead creature's loot on the ground as item pickups.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LootExtra
{
    /// <summary>
    /// Host: rolls the loot of the creature at dropTransform (its mob type's table) with amounts
    /// scaled by buffMultiplier, and drops each stack on the ground here and on every client.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropMobLoot(Transform dropTransform, float buffMultiplier)
    {
        if (dropTransform == null || !LocalClient.serverOwner)
        {
            return;
        }
        Mob mob = dropTransform.GetComponent<Mob>();
        LootDrop table = mob != null && mob.mobType != null ? mob.mobType.loot : null;
        if (table == null)
        {
            return;
        }
        DropLoot(table.GetLoot(buffMultiplier), dropTransform.position);
    }

    /// <summary>Host: drops each (item, amount) a little above position, in stacks the item allows.</summary>
    public static void DropLoot(List<KeyValuePair<InventoryItem, int>> drops, Vector3 position)
    {
        if (ItemManager.Instance == null || !LocalClient.serverOwner)
        {
            return;
        }
        Vector3 at = position + Vector3.up * 1.2f;
        foreach (KeyValuePair<InventoryItem, int> drop in drops)
        {
            int left = drop.Value;
            int stack = Mathf.Max(1, drop.Key.max);
            while (left > 0)
            {
                int portion = Mathf.Min(left, stack);
                ItemManager.Instance.ServerDropItem(drop.Key.id, portion, at);
                left -= portion;
                at += Vector3.up * 0.5f;
            }
        }
    }
}
