using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// Capture and restoration of the local player across the save/load boundary:
    /// position, vitals, inventory, power-ups, recipes and ability timers.
    /// </summary>
    /// <remarks>
    /// Each piece is restored under its own guard, so a failure leaves that one thing at its
    /// default rather than refusing the whole load.
    /// </remarks>
    public static class PlayerState
    {
        /// <summary>How far below the water level a point may lie before the player counts as having
        /// fallen.</summary>
        private const float BelowWaterLimit = 2f;

        /// <summary>Past every authored area. Such a point can only come from a damaged save, and must
        /// never be trusted.</summary>
        private const float MapLimit = 1400f;

        // ---- Fields ---------------------------------------------------------------------------

        private static readonly AccessTools.FieldRef<PowerupInventory, int[]> ownedPowerups =
            GameRefs.Field<PowerupInventory, int[]>("powerups");

        /// <summary>
        /// The UI's own power-up icon map, keyed by power-up id. ApplyPowerups empties it and
        /// rebuilds it from the restored counts.
        /// </summary>
        private static readonly AccessTools.FieldRef<PowerupUI, Dictionary<int, GameObject>> powerupIcons =
            GameRefs.Field<PowerupUI, Dictionary<int, GameObject>>("powerups");

        /// <summary>
        /// The three recipe flag arrays are indexed by item id. Capture turns set flags into item
        /// keys, and restore turns keys back into ids.
        /// </summary>
        private static readonly AccessTools.FieldRef<UiEvents, bool[]> unlockedHard =
            GameRefs.Field<UiEvents, bool[]>("unlockedHard");

        private static readonly AccessTools.FieldRef<UiEvents, bool[]> unlockedSoft =
            GameRefs.Field<UiEvents, bool[]>("unlockedSoft");

        private static readonly AccessTools.FieldRef<UiEvents, bool[]> stationsUnlocked =
            GameRefs.Field<UiEvents, bool[]>("stationsUnlocked");

        // ---- Capture --------------------------------------------------------------------------

        /// <summary>The local player's restorable state, or <c>null</c> when there is no player yet.</summary>
        public static JsonObject CaptureLocal()
        {
            // All three are needed. If any is missing, the caller gets null rather than a partial
            // record.
            PlayerStatus status = PlayerStatus.Instance;
            PlayerMovement movement = PlayerMovement.Instance;
            InventoryUI inventory = InventoryUI.Instance;
            if (status == null || movement == null || inventory == null)
            {
                return null;
            }

            JsonObject record = new JsonObject();

            // A dead player is still restored — into a fresh life. Placing a body where the player fell
            // would be a useless mercy.
            bool alive = !status.IsPlayerDead();
            // ApplyVitals and ApplyPosition read this flag with a default of true, so an older
            // record without it restores as alive.
            record.Set("alive", alive);

            // Stored as saved. ApplyPosition lifts it by half a unit when placing the player.
            record.Set("pos", SaveKeys.Vector(movement.transform.position));
            if (movement.playerCam != null)
            {
                // Only the camera's yaw is kept. Pitch comes from the input's mouse offset
                // instead. A record missing either key leaves that axis as it is on restore.
                record.Set("yaw", SaveKeys.Round(movement.playerCam.localEulerAngles.y));
            }
            if (PlayerInput.Instance != null)
            {
                record.Set("pitch", SaveKeys.Round(PlayerInput.Instance.GetMouseOffset()));
            }

            CaptureVitals(record, status);
            CaptureInventory(record, inventory);
            CapturePowerups(record);

            // Recipes, as key lists so a mod that appends items does not misread who unlocked what.
            UiEvents events = UiEvents.Instance;
            if (events != null)
            {
                record.Set("unlocks", new JsonObject()
                    .Set("hard", Unlocks(unlockedHard, events))
                    .Set("soft", Unlocks(unlockedSoft, events))
                    .Set("stations", Unlocks(stationsUnlocked, events)));
            }

            JsonObject timers = new JsonObject();
            foreach (Cooldown cooldown in Cooldowns.All)
            {
                float remaining = cooldown.Remaining;
                // Timers with about 0.05 s or less left count as ready and are not written. On
                // load such an ability gets no Restore call and keeps its current state.
                if (remaining > 0.05f)
                {
                    // Each entry is [remaining, duration], keyed by the cooldown's name.
                    timers.Set(cooldown.Name, new JsonArray().Add(
                        SaveKeys.Round(remaining)).Add(SaveKeys.Round(cooldown.Duration)));
                }
            }
            record.Set("cooldowns", timers);

            return record;
        }

        /// <summary>Vitals. Maxima are not saved.</summary>
        public static void CaptureVitals(JsonObject record, PlayerStatus status)
        {
            record.Set("hp", SaveKeys.Round(status.hp));
            record.Set("shield", SaveKeys.Round(status.shield));
            record.Set("stamina", SaveKeys.Round(status.stamina));
            record.Set("hunger", SaveKeys.Round(status.hunger));
            // Stored as an integer, not rounded like the other vitals.
            record.Set("dracula", status.draculaStacks);
        }

        /// <summary>The carried inventory and the worn armour.</summary>
        public static void CaptureInventory(JsonObject record, InventoryUI inventory)
        {
            JsonArray cells = new JsonArray();
            JsonArray armor = new JsonArray();

            // Armour cells also sit in allCells. This set keeps them out of the carried list so
            // they are only saved once, under "armor".
            HashSet<InventoryCell> reserved = new HashSet<InventoryCell>(inventory.armorCells ?? new InventoryCell[0]);
            if (inventory.allCells != null)
            {
                for (int i = 0; i < inventory.allCells.Length; i++)
                {
                    InventoryCell cell = inventory.allCells[i];
                    if (cell == null || reserved.Contains(cell))
                    {
                        continue;
                    }
                    JsonObject stack = SaveKeys.WriteStack(cell.currentItem);
                    if (stack != null)
                    {
                        // "c" is the position in allCells, so restore relies on the cell order
                        // being the same at load time.
                        cells.Add(stack.Set("c", i));
                    }
                }
            }

            if (inventory.armorCells != null)
            {
                foreach (InventoryCell cell in inventory.armorCells)
                {
                    JsonObject stack = cell != null ? SaveKeys.WriteStack(cell.currentItem) : null;
                    if (stack != null)
                    {
                        // Armour is keyed by sibling index, the same slot number ApplyInventory
                        // looks up and passes to UpdateArmor.
                        armor.Add(stack.Set("c", cell.transform.GetSiblingIndex()));
                    }
                }
            }

            record.Set("cells", cells);
            record.Set("armor", armor);
        }

        /// <summary>The counted power-ups the owner holds, each with its key and its index — numeric ids
        /// shift when the installed game changes.</summary>
        public static void CapturePowerups(JsonObject record)
        {
            JsonArray powerups = new JsonArray();
            int[] counts = LocalPowerups();
            if (counts != null)
            {
                for (int id = 0; id < counts.Length; id++)
                {
                    // Counts of zero or less are not written.
                    if (counts[id] <= 0)
                    {
                        continue;
                    }
                    // Both key and id are stored, and ResolvePowerup is handed both on load.
                    powerups.Add(new JsonObject()
                        .Set("key", SaveKeys.PowerupKey(id))
                        .Set("id", id)
                        .Set("n", counts[id]));
                }
            }
            record.Set("powerups", powerups);
        }

        /// <summary>The owner's own power-up counts, read straight from the inventory's field.</summary>
        public static int[] LocalPowerups()
        {
            if (PowerupInventory.Instance == null || ownedPowerups == null)
            {
                return null;
            }
            // A field ref yields the inventory's live array, not a copy. Callers must not modify
            // it.
            return ownedPowerups(PowerupInventory.Instance);
        }

        private static JsonArray Unlocks(AccessTools.FieldRef<UiEvents, bool[]> field, UiEvents events)
        {
            JsonArray keys = new JsonArray();
            // A field that could not be bound yields an empty list, not null.
            bool[] flags = field != null ? field(events) : null;
            if (flags == null)
            {
                return keys;
            }
            for (int id = 0; id < flags.Length; id++)
            {
                // Ids that ItemKey cannot name are left out.
                string key = flags[id] ? SaveKeys.ItemKey(id) : null;
                if (key != null)
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        /// <summary>
        /// A player's registered stats as one flat object. Returns an empty object — not null — when
        /// there is no player, so the caller can always attach the result.
        /// </summary>
        public static JsonObject CaptureStats(Player player)
        {
            JsonObject data = new JsonObject();
            if (player == null || player.stats == null)
            {
                return data;
            }
            foreach (KeyValuePair<string, int> pair in player.stats)
            {
                data.Set(pair.Key, pair.Value);
            }
            return data;
        }

        /// <summary>
        /// Restores a player's stats from a previously captured record onto the given <c>Player</c>,
        /// without touching <c>PlayerStatus</c>.
        /// </summary>
        public static void ApplyStats(Player player, JsonObject stats)
        {
            if (player == null || player.stats == null || stats == null) return;

            foreach (string name in Player.allStats)
            {
                if (!stats.Has(name)) continue;
                // "Day" is the current day of the world, not a property of the character.
                if (name == "Day") continue;
                // Only names in Player.allStats are applied. Unknown keys in the record are
                // ignored, stats absent from it keep their current value, and negatives become 0.
                player.stats[name] = Mathf.Max(0, stats.Int(name, 0));
            }
        }

        /// <summary>The counted power-ups a record holds, as a dense index array sized to the installed
        /// power-up list; entries that resolve to no known power-up are dropped.</summary>
        public static int[] PowerupCounts(JsonObject record)
        {
            ItemManager items = ItemManager.Instance;
            if (record == null || items == null || items.allPowerups == null)
            {
                return null;
            }

            // Sized to the installed list, so an id at or past its end is dropped.
            int[] counts = new int[items.allPowerups.Count];
            JsonArray list = record.Arr("powerups");
            if (list == null)
            {
                return counts;
            }
            foreach (JsonNode node in list.Items)
            {
                if (!(node is JsonObject entry))
                {
                    continue;
                }
                int id = SaveKeys.ResolvePowerup(entry.Str("key", null), entry.Int("id", -1));
                if (id >= 0 && id < counts.Length)
                {
                    // Duplicate entries for one power-up are summed, then clamped to 0..100000.
                    // For example, n = 3 and n = 4 for the same id give 7, and a negative n can
                    // lower the total.
                    counts[id] = Mathf.Clamp(counts[id] + entry.Int("n", 0), 0, 100000);
                }
            }
            return counts;
        }

        // ---- Restoration ----------------------------------------------------------------------

        /// <summary>Applies a saved player to the local player. Each phase runs under its own guard, in
        /// a fixed order: inventory and power-ups before vitals and position.</summary>
        public static void ApplyLocal(JsonObject record)
        {
            // Nothing is restored outside a game session.
            if (record == null || !Session.InGame)
            {
                return;
            }

            // Vitals are clamped to the current maxima, so they run after armour and power-ups
            // have been applied. Moved earlier, they would clamp against the maxima from before
            // the load. Each phase is guarded separately, so one failing does not stop the rest.
            Log.Guard("Restore inventory", () => ApplyInventory(record));
            Log.Guard("Restore powerups", () => ApplyPowerups(record));
            Log.Guard("Restore recipes", () => ApplyUnlocks(record.Obj("unlocks")));
            Log.Guard("Restore vitals", () => ApplyVitals(record));
            Log.Guard("Restore position", () => ApplyPosition(record));
            Log.Guard("Restore ability timers", () => ApplyCooldowns(record.Obj("cooldowns")));
        }

        /// <summary>Replaces the carried inventory and armour with what was saved.</summary>
        public static void ApplyInventory(JsonObject record)
        {
            InventoryUI inventory = InventoryUI.Instance;
            PlayerStatus status = PlayerStatus.Instance;
            if (inventory == null || inventory.allCells == null)
            {
                return;
            }

            HashSet<InventoryCell> reserved = new HashSet<InventoryCell>(inventory.armorCells ?? new InventoryCell[0]);

            // The carried cells are emptied first, so the load replaces the inventory outright. A
            // cell the record does not mention ends up empty.
            foreach (InventoryCell cell in inventory.allCells)
            {
                if (cell != null && !reserved.Contains(cell))
                {
                    cell.currentItem = null;
                }
            }

            JsonArray cells = record.Arr("cells");
            if (cells != null)
            {
                foreach (JsonNode node in cells.Items)
                {
                    JsonObject entry = node as JsonObject;
                    int index = entry != null ? entry.Int("c", -1) : -1;
                    // Indices out of range, null cells and armour cells are skipped, so a record
                    // from a different cell layout cannot write into equipment.
                    if (index < 0 || index >= inventory.allCells.Length
                        || inventory.allCells[index] == null || reserved.Contains(inventory.allCells[index]))
                    {
                        continue;
                    }
                    // A stack that ReadStack cannot rebuild leaves the cell empty.
                    InventoryItem item = SaveKeys.ReadStack(entry);
                    if (item != null)
                    {
                        inventory.allCells[index].currentItem = item;
                    }
                }
            }

            // Cells are refreshed only once every slot has been assigned.
            foreach (InventoryCell cell in inventory.allCells)
            {
                if (cell != null && !reserved.Contains(cell))
                {
                    cell.UpdateCell();
                }
            }

            if (inventory.armorCells != null && status != null)
            {
                // Keyed by saved slot, so a later duplicate wins. An entry without "c" gets -1,
                // which no sibling index matches.
                Dictionary<int, JsonObject> saved = new Dictionary<int, JsonObject>();
                JsonArray armor = record.Arr("armor");
                if (armor != null)
                {
                    foreach (JsonNode node in armor.Items)
                    {
                        if (node is JsonObject entry)
                        {
                            saved[entry.Int("c", -1)] = entry;
                        }
                    }
                }

                foreach (InventoryCell cell in inventory.armorCells)
                {
                    if (cell == null)
                    {
                        continue;
                    }
                    int slot = cell.transform.GetSiblingIndex();
                    InventoryItem item = saved.TryGetValue(slot, out JsonObject entry) ? SaveKeys.ReadStack(entry) : null;
                    // A cell with no tags accepts no item here.
                    if (item != null && (cell.tags == null || cell.tags.Length == 0 || item.tag != cell.tags[0]))
                    {
                        // Equipment for a different slot: dropping it into this one would let it
                        // be worn somewhere it cannot be, so it is left out instead.
                        Object.Destroy(item);
                        item = null;
                    }
                    cell.currentItem = item;
                    cell.UpdateCell();

                    // UpdateArmor receives -1 for an empty slot. Slots beyond status.armor are
                    // shown in the UI but not passed to it.
                    if (slot >= 0 && slot < status.armor.Length)
                    {
                        status.UpdateArmor(slot, item != null ? item.id : -1);
                    }
                }
            }

            if (Hotbar.Instance != null)
            {
                Hotbar.Instance.UpdateHotbar();
            }
        }

        /// <summary>Sets the power-up counts and rebuilds the power-up icons from them.</summary>
        public static void ApplyPowerups(JsonObject record)
        {
            PowerupInventory inventory = PowerupInventory.Instance;
            if (inventory == null || ownedPowerups == null)
            {
                return;
            }

            int[] counts = PowerupCounts(record);
            if (counts == null)
            {
                return;
            }
            // Replaces the array outright. Its length is the installed power-up count.
            ownedPowerups(inventory) = counts;

            PowerupUI ui = PowerupUI.Instance;
            Dictionary<int, GameObject> icons = ui != null && powerupIcons != null ? powerupIcons(ui) : null;
            if (icons != null)
            {
                // Old icons are destroyed and the map cleared first. Otherwise the re-adds below
                // would show every power-up twice.
                foreach (GameObject icon in icons.Values)
                {
                    if (icon != null)
                    {
                        Object.Destroy(icon);
                    }
                }
                icons.Clear();

                // Capped, since the saved file is untrusted.
                for (int id = 0; id < counts.Length; id++)
                {
                    // This cap applies per power-up and only to icons. Counts themselves go up to
                    // 100000, so a count above 999 shows fewer icons than it holds.
                    for (int i = 0; i < counts[id] && i < 999; i++)
                    {
                        ui.AddPowerup(id);
                    }
                }
            }

            if (PlayerStatus.Instance != null)
            {
                // Counts changed under the inventory, so stats are recomputed from them.
                PlayerStatus.Instance.UpdateStats();
            }
        }

        private static void ApplyUnlocks(JsonObject unlocks)
        {
            UiEvents events = UiEvents.Instance;
            if (unlocks == null || events == null)
            {
                return;
            }
            // Saved recipes are merged into the live flags, not replacing them. A recipe unlocked
            // in this session stays unlocked.
            Merge(unlockedHard, events, unlocks.Arr("hard"));
            Merge(unlockedSoft, events, unlocks.Arr("soft"));
            Merge(stationsUnlocked, events, unlocks.Arr("stations"));
        }

        /// <summary>Adds recipes only — never removes one; an item whose id lies outside the flag array
        /// is ignored.</summary>
        private static void Merge(AccessTools.FieldRef<UiEvents, bool[]> field, UiEvents events, JsonArray keys)
        {
            bool[] flags = field != null ? field(events) : null;
            if (flags == null || keys == null)
            {
                return;
            }
            foreach (JsonNode node in keys.Items)
            {
                // Items resolve by key alone (id -1). Numeric values are read as their text form.
                InventoryItem item = node is JsonValue value ? SaveKeys.ResolveItem(value.Text(null), -1) : null;
                if (item != null && item.id >= 0 && item.id < flags.Length)
                {
                    flags[item.id] = true;
                }
            }
        }

        // ---- Vitals ---------------------------------------------------------------------------

        /// <summary>Sets hit points, shield, stamina and hunger, then announces the resulting hit points
        /// to the server.</summary>
        public static void ApplyVitals(JsonObject record)
        {
            PlayerStatus status = PlayerStatus.Instance;
            // A player who is dead right now gets no vitals; they keep the game's own respawn
            // handling.
            if (status == null || status.IsPlayerDead())
            {
                return;
            }

            if (!record.Bool("alive", true))
            {
                // The saved player died: a fresh life rather than a body to place.
                status.hp = status.maxHp;
                status.shield = status.maxShield;
                status.stamina = status.maxStamina;
                status.hunger = status.maxHunger;
            }
            else
            {
                // Hit points are kept at 1 or more, so a live save never restores at 0. Missing,
                // NaN or infinite values fall back to the maximum.
                status.hp = Mathf.Clamp(record.Float("hp", status.maxHp), 1f, status.maxHp);
                status.shield = Mathf.Clamp(record.Float("shield", status.maxShield), 0f, status.maxShield);
                status.stamina = Mathf.Clamp(record.Float("stamina", status.maxStamina), 0f, status.maxStamina);
                status.hunger = Mathf.Clamp(record.Float("hunger", status.maxHunger), 0f, status.maxHunger);
                status.draculaStacks = Mathf.Clamp(record.Int("dracula", 0), 0, 100000);
            }

            // Hit points are truncated for the message: 37.6 is sent as 37.
            ClientSend.PlayerHp((int)status.hp, status.maxHp);
        }

        // ---- Position -------------------------------------------------------------------------

        /// <summary>Places the player at the saved point, after rejecting anywhere the game could not keep
        /// them standing — below the world, past every authored area, or simply invalid. A player saved
        /// dead is not moved.</summary>
        private static void ApplyPosition(JsonObject record)
        {
            PlayerMovement movement = PlayerMovement.Instance;
            // If any condition fails, nothing moves, including the camera.
            if (movement != null && SaveKeys.ReadVector(record.Arr("pos"), out Vector3 position)
                && record.Bool("alive", true) && SafePosition(position))
            {
                // SafePosition accepts points down to half a unit below ground, and this lift puts
                // them back at ground level or above. For example, ground 10 with saved y 9.6 is
                // accepted and placed at 10.1.
                Vector3 target = position + Vector3.up * 0.5f;

                Rigidbody body = movement.GetRb();
                if (body != null)
                {
                    // Velocity is zeroed so pre-load momentum does not carry into the new spot.
                    // Both body and transform are set so the two agree.
                    body.velocity = Vector3.zero;
                    body.position = target;
                }
                movement.transform.position = target;

                if (movement.playerCam != null && record.Has("yaw"))
                {
                    Vector3 euler = movement.playerCam.localEulerAngles;
                    movement.playerCam.localRotation = Quaternion.Euler(euler.x, record.Float("yaw", euler.y), euler.z);
                }
                if (PlayerInput.Instance != null && record.Has("pitch"))
                {
                    // Pitch is clamped to ±90 degrees whatever the file holds.
                    PlayerInput.Instance.SetMouseOffset(Mathf.Clamp(record.Float("pitch", 0f), -90f, 90f));
                }
            }
        }

        /// <summary>True when a point could plausibly be where this player was standing.</summary>
        private static bool SafePosition(Vector3 position)
        {
            // Only x and z are bounded here. Height is judged against the ground below.
            if (Mathf.Abs(position.x) > MapLimit || Mathf.Abs(position.z) > MapLimit)
            {
                return false;
            }
            // A point with no ground beneath it is refused.
            if (!GameRefs.GroundAt(position, out Vector3 ground, out _))
            {
                return false;
            }
            // With ground 10 and the water level at 5, y must be at least 9.5 and at least 3.
            return position.y >= ground.y - 0.5f && position.y >= GameRefs.WaterLevel - BelowWaterLimit;
        }

        // ---- Ability timers -------------------------------------------------------------------

        /// <summary>Puts each registered ability back on its saved clock.</summary>
        private static void ApplyCooldowns(JsonObject timers)
        {
            if (timers == null)
            {
                return;
            }
            foreach (Cooldown cooldown in Cooldowns.All)
            {
                JsonArray timer = timers.Arr(cooldown.Name);
                if (timer != null)
                {
                    // A missing remaining value gives 0 and a missing duration gives 1. Cooldowns
                    // without an entry are left untouched.
                    cooldown.Restore((float)timer.Number(0, 0), (float)timer.Number(1, 1));
                }
            }
        }
    }
}
