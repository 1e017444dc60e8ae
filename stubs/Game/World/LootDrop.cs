// Stand-in for the game's loot tables (Assembly-CSharp): items with amount ranges and drop chances.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LootDrop : ScriptableObject
{
    [Serializable]
    public class LootItems
    {
        public InventoryItem item;
        public int amountMin = 1;
        public int amountMax = 1;
        /// <summary>Chance in [0, 1] that this entry drops at all.</summary>
        public float dropChance = 1f;
    }

    public LootItems[] loot = new LootItems[0];

    /// <summary>
    /// Rolls every entry: what drops and how many, amounts scaled by buffMultiplier (at least one
    /// of an entry that dropped).
    /// </summary>
    public List<KeyValuePair<InventoryItem, int>> GetLoot(float buffMultiplier)
    {
        var result = new List<KeyValuePair<InventoryItem, int>>();
        if (loot == null)
        {
            return result;
        }
        foreach (LootItems entry in loot)
        {
            if (entry == null || entry.item == null || UnityEngine.Random.value >= entry.dropChance)
            {
                continue;
            }
            int low = Mathf.Min(entry.amountMin, entry.amountMax);
            int high = Mathf.Max(entry.amountMin, entry.amountMax);
            int amount = Mathf.Max(1, Mathf.RoundToInt(UnityEngine.Random.Range(low, high + 1) * buffMultiplier));
            result.Add(new KeyValuePair<InventoryItem, int>(entry.item, amount));
        }
        return result;
    }
}
