using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MuckAscendant.Core;

namespace MuckAscendant.Items
{
    /// <summary>
    /// Adds our own InventoryItems to the game.
    ///
    /// Every item gets registered into ItemManager.allItems under a free
    /// id and is remembered with a stable save key and the crafting tab
    /// it belongs to.
    ///
    /// Item modules run in a postfix of ItemManager.InitAllItems().
    /// </summary>
    public static class ItemRegistry
    {
        /// <summary>
        /// One entry per item instance, in registration order, matched by reference. Save keys and
        /// tab anchors live here, not on the InventoryItem.
        /// </summary>
        private readonly static List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Checked for null before use in the UiEvents postfix, so that postfix does nothing when
        /// this is null.
        /// </summary>
        private readonly static AccessTools.FieldRef<UiEvents, bool[]> unlockedSoft = GameRefs.Field<UiEvents, bool[]>("unlockedSoft");

        /// <summary>
        /// Names and actions of every item module.
        /// </summary>
        public readonly static List<KeyValuePair<string, Action<ItemManager>>> Modules = new List<KeyValuePair<string, Action<ItemManager>>>();

        /// <summary>
        /// Registers an item module: the action runs when the game builds
        /// its item list.
        /// </summary>
        public static void AddModule(string name, Action<ItemManager> register)
        {
            // Modules run in list order, so a module added later sees the items of earlier ones.
            // Adding the same action twice runs it twice.
            Modules.Add(new KeyValuePair<string, Action<ItemManager>>(name, register));
        }

        private sealed class Entry
        {
            public InventoryItem Item;
            public string TabAnchor;

            // Stable save identity, see KeyOf().
            public string Key;
        }

        /// <summary>
        /// Whether the item is one of ours, as opposed to vanilla.
        /// </summary>
        public static bool IsCustom(InventoryItem item)
        {
            // This is a reference comparison. A vanilla item that happens to share a custom item's
            // name still counts as vanilla.
            foreach (var entry in entries)
            {
                if (entry.Item == item)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stable save key of an item ('ascendant:&lt;key or slug&gt;').
        /// Used for saving as the numeric id doesn't survive adding or
        /// removing a mod.
        /// </summary>
        public static string KeyOf(InventoryItem item)
        {
            foreach (var entry in entries)
            {
                if (entry.Item == item)
                {
                    return entry.Key;
                }
            }

            // Vanilla and unregistered items have no save key.
            return null;
        }

        /// <summary>
        /// Every item with a save key.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, InventoryItem>> Keyed()
        {
            foreach (var entry in entries)
            {
                if (entry.Item != null && entry.Key != null)
                {
                    yield return new KeyValuePair<string, InventoryItem>(entry.Key, entry.Item);
                }
            }
        }

        /// <summary>
        /// Lower-cased version of the item name with every run of other
        /// characters turned into a single '_', for save keys and asset
        /// lookups.
        /// </summary>
        public static string Slug(string name)
        {
            var slug = new System.Text.StringBuilder();

            // A null name yields an empty slug. Anything outside ASCII a-z and 0-9 acts as a
            // separator, including accented letters. Example: "Soulrender Katana!" gives
            // "soulrender_katana".
            foreach (char c in (name ?? "").ToLowerInvariant())
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    slug.Append(c);
                }
                else if (slug.Length > 0 && slug[slug.Length - 1] != '_')
                {
                    slug.Append('_');
                }
            }

            // A leading '_' can never be appended because of the Length check. The Trim only
            // removes one left by trailing punctuation.
            return slug.ToString().Trim('_');
        }

        /// <summary>
        /// Registers an item with the game. The id is the first free one
        /// from the current item count upward.
        /// </summary>
        public static void Register(ItemManager manager, InventoryItem item, string tabAnchor, string key = null)
        {
            if (item == null)
            {
                return;
            }

            // Once an item is registered, requirements is never null.
            if (item.requirements == null)
            {
                // Non-craftable items still get an empty requirement list.
                item.requirements = new InventoryItem.CraftRequirement[0];
            }

            // Ids need not be dense, so the count is only a starting guess. With keys {0, 2, 3}
            // the count 3 is taken, 4 is free, and the item gets 4. An instance this manager
            // already lists keeps its id and slot.
            InventoryItem listed;
            bool known = manager.allItems.TryGetValue(item.id, out listed) && listed == item;
            int id = known ? item.id : manager.allItems.Count;
            while (!known && manager.allItems.ContainsKey(id))
            {
                id++;
            }

            item.id = id;

            if (!known) manager.allItems.Add(id, item);

            // Registering the same instance again keeps its first save key and only updates the
            // tab anchor.
            var existing = entries.Find(delegate (Entry entry) { return entry.Item == item; });

            if (existing == null)
            {
                // The key comes from the name at first registration, so the name must be final
                // before this call. Renaming the item later does not change its key.
                entries.Add(new Entry { Item = item, TabAnchor = tabAnchor, Key = "ascendant:" + (key ?? Slug(item.name)) });
            }
            else
            {
                existing.TabAnchor = tabAnchor;
            }

            Log.Debug("Item registered: '" + item.name + "' id=" + id);
        }

        /// <summary>
        /// Looks up a vanilla item by name. Every candidate name is tried
        /// in order before giving up.
        /// </summary>
        public static InventoryItem FindVanilla(ItemManager manager, params string[] names)
        {
            // Names are the outer loop, so an earlier name in the list wins over dictionary order.
            // Custom items are skipped, so a mod item sharing a vanilla name is never returned.
            foreach (string name in names)
            {
                foreach (var candidate in manager.allItems.Values)
                {
                    if (candidate != null && candidate.name != null && !IsCustom(candidate) && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }

            Log.Error("Vanilla item not found: " + string.Join(" / ", names));
            return null;
        }

        /// <summary>
        /// Searches every registered item, including our own.
        /// </summary>
        public static InventoryItem Find(string name)
        {
            // Unlike FindVanilla, this also matches custom items. It returns null when no
            // ItemManager exists yet.
            if (ItemManager.Instance != null)
            {
                foreach (var candidate in ItemManager.Instance.allItems.Values)
                {
                    if (candidate != null && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }

            Log.Error("Item not found: " + name);
            return null;
        }

        /// <summary>
        /// Shortcut for readable recipe lists:
        /// Need(plank, 10), Need(string, 4)
        /// </summary>
        public static InventoryItem.CraftRequirement Need(InventoryItem item, int amount)
        {
            return new InventoryItem.CraftRequirement { item = item, amount = amount };
        }

        /// <summary>
        /// A recipe counts only if every row is whole. A broken recipe
        /// makes the item uncraftable instead.
        /// Returns whether the item ends up craftable.
        /// </summary>
        public static bool SetRecipe(InventoryItem item, InventoryItem station, int craftAmount, params InventoryItem.CraftRequirement[] needs)
        {
            if (item == null)
            {
                Log.Error("A recipe was set for an item that could not be created.");
                return false;
            }

            if (needs == null)
            {
                needs = new InventoryItem.CraftRequirement[0];
            }

            // A single null row voids the whole recipe instead of being dropped. In that case
            // craftAmount and station are left as they were.
            foreach (var need in needs)
            {
                if (need == null || need.item == null)
                {
                    Log.Error("Recipe of '" + item.name + "' is incomplete, the item cannot be crafted.");

                    item.requirements = new InventoryItem.CraftRequirement[0];
                    item.craftable = false;
                    return false;
                }
            }

            item.requirements = needs;
            // An empty needs list still sets the station and amount, but leaves the item
            // uncraftable.
            item.craftable = needs.Length > 0;
            item.craftAmount = craftAmount;
            item.unlockWithFirstRequirementOnly = true;
            item.stationRequirement = station;

            return item.craftable;
        }

        /// <summary>
        /// Keeps an asset alive: it is hidden and never saved or unloaded
        /// with a scene.
        /// </summary>
        public static T Keep<T>(T asset) where T : UnityEngine.Object
        {
            if (asset != null)
            {
                asset.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            }

            return asset;
        }

        /// <summary>
        /// Runs every item module right after the game has built its
        /// item list.
        /// </summary>
        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        static class InitAllItemsPatch
        {
            static void Postfix(ItemManager __instance)
            {
                // The count is taken before any module runs, so the difference below counts only
                // the items the modules added.
                int before = __instance.allItems.Count;

                foreach (var module in Modules)
                {
                    Log.Guard("Item module '" + module.Key + "'", delegate { module.Value(__instance); });
                }

                Log.Info("Items: " + before + " vanilla + " + (__instance.allItems.Count - before) + " custom.");
            }
        }

        /// <summary>
        /// Crafting tabs are drawn from data stored on the crafting
        /// station itself, so our craftable items are added to the
        /// station's tabs when its menu starts.
        /// </summary>
        [HarmonyPatch(typeof(CraftingUI), "Start")]
        static class CraftingUiStartPatch
        {
            /// <summary>
            /// This is a prefix, so the tabs are extended before Start's own code reads them. The
            /// exception is caught so that the game's Start still runs.
            /// </summary>
            static void Prefix(CraftingUI __instance)
            {
                try
                {
                    AddRecipes(__instance);
                }
                catch (Exception e)
                {
                    Log.PatchFailed("CraftingUI.Start", e);
                }
            }

            static void AddRecipes(CraftingUI ui)
            {
                // Any CraftingUI other than the three known stations gets null and receives no
                // items.
                string station = StationOf(ui);

                if (ui.tabs == null || station == null)
                {
                    return;
                }

                foreach (var entry in entries)
                {
                    var item = entry.Item;

                    if (item == null || !item.craftable || item.stationRequirement == null)
                    {
                        continue;
                    }

                    // Stations are matched by name, so a station item's name must equal one of the
                    // strings in StationOf.
                    if (!string.Equals(item.stationRequirement.name, station, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var tab = FindTab(ui.tabs, entry.TabAnchor);

                    // The membership check stops a second Start on the same tabs from listing the
                    // item twice. New items are appended at the end of the tab.
                    if (tab != null && Array.IndexOf(tab.items, item) < 0)
                    {
                        var items = new List<InventoryItem>(tab.items) { item };
                        tab.items = items.ToArray();
                    }
                }
            }

            static string StationOf(CraftingUI ui)
            {
                var input = OtherInput.Instance;

                if (input == null)
                {
                    return null;
                }

                if (input.anvil == ui)
                {
                    return "Anvil";
                }

                if (input.workbench == ui)
                {
                    return "Workbench";
                }

                if (input.fletch == ui)
                {
                    return "Fletching Table";
                }

                return null;
            }

            /// <summary>
            /// Finds the tab holding the item named by the anchor, falling
            /// back to the first tab so an item is never lost over a tab
            /// that's been renamed.
            /// </summary>
            static CraftingUI.Tab FindTab(CraftingUI.Tab[] tabs, string anchor)
            {
                CraftingUI.Tab first = null;

                foreach (var tab in tabs)
                {
                    // Tabs without an item list are skipped and cannot become the fallback either.
                    if (tab == null || tab.items == null)
                    {
                        continue;
                    }

                    if (first == null)
                    {
                        first = tab;
                    }

                    foreach (var item in tab.items)
                    {
                        if (item != null && string.Equals(item.name, anchor, StringComparison.OrdinalIgnoreCase))
                        {
                            return tab;
                        }
                    }
                }

                // The result is null only when no tab has items, and then the item is added
                // nowhere.
                return first;
            }
        }

        /// <summary>
        /// When the config asks for it, every craftable custom item is
        /// marked as unlocked once the UI starts.
        /// </summary>
        [HarmonyPatch(typeof(UiEvents), "Start")]
        static class UiEventsStartPatch
        {
            static void Postfix(UiEvents __instance)
            {
                if (!ModConfig.UnlockRecipesImmediately.Value || unlockedSoft == null || __instance == null)
                {
                    return;
                }

                bool[] unlocked = unlockedSoft(__instance);

                if (unlocked == null)
                {
                    return;
                }

                foreach (var entry in entries)
                {
                    // The unlock array is sized by the game. An id beyond its length is left
                    // locked instead of throwing.
                    if (entry.Item != null && entry.Item.craftable && entry.Item.id >= 0 && entry.Item.id < unlocked.Length)
                    {
                        unlocked[entry.Item.id] = true;
                    }
                }
            }
        }
    }
}
