/*
 * Holds one drop entry: an item name, looked up in ItemRegistry when dropped, an inclusive Min to
 * Max amount range, and a roll chance defaulting to certain.
 */
using MuckAscendant.Core;
using MuckAscendant.Systems;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>One thing an elite can drop (or a mini-boss).</summary>
    public sealed class EliteDrop
    {
        public string Item;
        public int Min;
        public int Max;
        public float Chance;

        public EliteDrop(string item, int min, int max, float chance = 1f)
        {
            Item = item;
            Min = min;
            Max = max;
            Chance = chance;
        }
    }
}
