using System;
using System.Collections.Generic;
using MuckAscendant.Items;
using UnityEngine;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// Stable save keys in place of numeric ids, which change when content is added. The plugin's
    /// own content is keyed "ascendant:..." (ItemRegistry.KeyOf for items, the slug of the name
    /// for charms), the game's "muck:" + ItemRegistry.Slug(name). When a record holds a key, the
    /// key alone decides: content this build lacks resolves to nothing and the callers quarantine
    /// it. The id is used only when there is no key.
    /// </summary>
    public static class SaveKeys
    {
        private const string GamePrefix = "muck:";
        private const string ModPrefix = "ascendant:";

        // ---- numbers and positions ----------------------------------------------------------

        /// <summary>Four decimals: enough for positions and timers, short in the file.</summary>
        public static double Round(float value)
        {
            return Math.Round(value, 4);
        }

        public static JsonArray Vector(Vector3 value)
        {
            return new JsonArray().Add(Round(value.x)).Add(Round(value.y)).Add(Round(value.z));
        }

        /// <summary>False for a missing or short array, and for any axis that is not a finite number.</summary>
        public static bool ReadVector(JsonArray array, out Vector3 value)
        {
            value = Vector3.zero;
            if (array == null || array.Count < 3)
            {
                return false;
            }
            float x = (float)array.Number(0, double.NaN);
            float y = (float)array.Number(1, double.NaN);
            float z = (float)array.Number(2, double.NaN);
            // The casts turn numbers beyond float range into infinities, which fail here too.
            if (!Finite(x) || !Finite(y) || !Finite(z))
            {
                return false;
            }
            value = new Vector3(x, y, z);
            return true;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // ---- stacks -------------------------------------------------------------------------

        /// <summary>{key, id, amount}, or null for an empty stack. Callers add their own fields.</summary>
        public static JsonObject WriteStack(InventoryItem item)
        {
            if (item == null || item.amount <= 0)
            {
                return null;
            }
            return new JsonObject()
                .Set("key", ItemKey(item.id))
                .Set("id", item.id)
                .Set("amount", item.amount);
        }

        /// <summary>
        /// A new item instance of the saved kind holding the saved amount, or null when the kind
        /// is unknown here or the amount is not positive.
        /// </summary>
        public static InventoryItem ReadStack(JsonObject record)
        {
            if (record == null)
            {
                return null;
            }
            InventoryItem template = ResolveItem(record.Str("key", null), record.Int("id", -1));
            int amount = record.Int("amount", 0);
            if (template == null || amount <= 0)
            {
                return null;
            }
            InventoryItem item = UnityEngine.Object.Instantiate(template);
            // The copy keeps the template's name rather than the engine's "(Clone)" one.
            item.name = template.name;
            item.amount = amount;
            return item;
        }

        // ---- keys ---------------------------------------------------------------------------

        /// <summary>The save key of an item id, or null when the id is unknown.</summary>
        public static string ItemKey(int id)
        {
            ItemManager manager = ItemManager.Instance;
            InventoryItem item;
            if (manager == null || manager.allItems == null || !manager.allItems.TryGetValue(id, out item) || item == null)
            {
                return null;
            }
            return ItemRegistry.KeyOf(item) ?? GameKey(item.name);
        }

        /// <summary>The save key of a power-up id, or null when the id is unknown.</summary>
        public static string PowerupKey(int id)
        {
            ItemManager manager = ItemManager.Instance;
            Powerup powerup;
            if (manager == null || manager.allPowerups == null || !manager.allPowerups.TryGetValue(id, out powerup) || powerup == null)
            {
                return null;
            }
            return CharmRegistry.IsCharm(powerup) ? ModKey(powerup.name) : GameKey(powerup.name);
        }

        /// <summary>The save key of a mob type (its index in the spawner's list), or null when unknown.</summary>
        public static string MobKey(int type)
        {
            MobType[] mobs = MobSpawner.Instance != null ? MobSpawner.Instance.allMobs : null;
            if (mobs == null || type < 0 || type >= mobs.Length || mobs[type] == null)
            {
                return null;
            }
            return GameKey(mobs[type].name);
        }

        // ---- resolving ----------------------------------------------------------------------

        /// <summary>
        /// The shared item template (not a copy) for a key, or for the id when there is no key
        /// (-1: by key only). Null when unknown.
        /// </summary>
        public static InventoryItem ResolveItem(string key, int id)
        {
            ItemManager manager = ItemManager.Instance;
            if (manager == null || manager.allItems == null)
            {
                return null;
            }
            InventoryItem found = null;
            if (string.IsNullOrEmpty(key))
            {
                return id >= 0 && manager.allItems.TryGetValue(id, out found) ? found : null;
            }
            if (key.StartsWith(ModPrefix, StringComparison.Ordinal))
            {
                foreach (KeyValuePair<string, InventoryItem> entry in ItemRegistry.Keyed())
                {
                    InventoryItem current;
                    // Only an item registered with the running game counts.
                    if (entry.Key == key && manager.allItems.TryGetValue(entry.Value.id, out current) && current == entry.Value)
                    {
                        return entry.Value;
                    }
                }
                return null;
            }
            // Game items by name; the lowest id wins should two names share a slug.
            foreach (InventoryItem item in manager.allItems.Values)
            {
                if (item != null && (found == null || item.id < found.id) && GameKey(item.name) == key && !ItemRegistry.IsCustom(item))
                {
                    found = item;
                }
            }
            return found;
        }

        /// <summary>The power-up id for a key, or for the id when there is no key; -1 when unknown.</summary>
        public static int ResolvePowerup(string key, int id)
        {
            ItemManager manager = ItemManager.Instance;
            if (manager == null || manager.allPowerups == null)
            {
                return -1;
            }
            Powerup powerup;
            if (string.IsNullOrEmpty(key))
            {
                return id >= 0 && manager.allPowerups.TryGetValue(id, out powerup) && powerup != null ? id : -1;
            }
            int found = -1;
            foreach (KeyValuePair<int, Powerup> entry in manager.allPowerups)
            {
                powerup = entry.Value;
                if (powerup == null || (found >= 0 && entry.Key > found))
                {
                    continue;
                }
                string own = CharmRegistry.IsCharm(powerup) ? ModKey(powerup.name) : GameKey(powerup.name);
                if (own == key)
                {
                    found = entry.Key;
                }
            }
            return found;
        }

        /// <summary>The mob type (index in the spawner's list) for a key, or for the id when there is no key; -1 when unknown.</summary>
        public static int ResolveMob(string key, int id)
        {
            MobType[] mobs = MobSpawner.Instance != null ? MobSpawner.Instance.allMobs : null;
            if (mobs == null)
            {
                return -1;
            }
            if (string.IsNullOrEmpty(key))
            {
                return id >= 0 && id < mobs.Length && mobs[id] != null ? id : -1;
            }
            for (int i = 0; i < mobs.Length; i++)
            {
                if (mobs[i] != null && GameKey(mobs[i].name) == key)
                {
                    return i;
                }
            }
            return -1;
        }

        private static string GameKey(string name)
        {
            string slug = ItemRegistry.Slug(name);
            return slug.Length > 0 ? GamePrefix + slug : null;
        }

        private static string ModKey(string name)
        {
            string slug = ItemRegistry.Slug(name);
            return slug.Length > 0 ? ModPrefix + slug : null;
        }
    }
}
