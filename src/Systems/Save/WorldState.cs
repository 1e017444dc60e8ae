/*
 * Keeps a save's world layer in step with the running game, covering removed, damaged and built
 * objects, storage, the ship, loose items, mobs, battle shrines and the clock. Harmony patches
 * feed it. One records which map objects existed when loading finished, one records every
 * building's item and rotation, and one records every mob's spawn parameters, all in static
 * collections that Reset clears at each session start and end. The Capture methods read those
 * collections together with the live game managers into JsonObject records. The Apply methods and
 * SpawnLiving push such records back into the game. Ids in a save are only meaningful against the
 * generation fingerprint, so RecordGeneration must have run before removed or damaged ids are read
 * or applied.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.Items;
using UnityEngine;
using UnityEngine.Rendering;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// The mutable, non-inventory layer of a save: destroyed map objects, damaged ones, non-default owned storage,
    /// buildings, and the clock.
    /// </summary>
    public static partial class WorldState
    {
        /// <summary>Map objects the world generator placed, and where its id counter stopped.</summary>
        private static readonly HashSet<int> generated = new HashSet<int>();
        /// <summary>
        /// Stays -1 until RecordGeneration runs; after that, ids from 0 up to but not including
        /// this value count as generated, and every removed and damaged id is bounded by it.
        /// </summary>
        public static int GenerationEnd { get; private set; } = -1;
        /// <summary>
        /// The number of live objects RecordGeneration counted below GenerationEnd; it is part of
        /// the fingerprint.
        /// </summary>
        public static int GenerationCount { get; private set; }
        /// <summary>
        /// The FNV-1a hash of the sorted generated ids, XORed with GenerationEnd.
        /// </summary>
        public static uint GenerationHash { get; private set; }

        /// <summary>
        /// Generated objects that still carry an <see cref="Interactable"/>, so an emptied resource, workbench or
        /// portal is told apart from a decoration the player has since chopped down.
        /// </summary>
        private static readonly HashSet<int> interactive = new HashSet<int>();

        /// <summary>
        /// Keyed by the built object's Hitable id and filled by BuildItemPatch; CaptureBuilds only
        /// writes buildings that have an entry here, and a later build under the same id overwrites
        /// the entry.
        /// </summary>
        private static readonly Dictionary<int, BuildRecord> builds = new Dictionary<int, BuildRecord>();
        /// <summary>
        /// Keyed by mob id and filled by SpawnMobPatch; Restorable only treats a mob as saveable
        /// when its id has an entry here.
        /// </summary>
        private static readonly Dictionary<int, MobSpawn> spawns = new Dictionary<int, MobSpawn>();

        /// <summary>Saved mob hp waiting for the mobs it belongs to to spawn.</summary>
        private static readonly List<PendingHealth> pendingHealth = new List<PendingHealth>();

        /// <summary>
        /// Accessors for private game fields. Reads and writes check the reference for null first,
        /// or sit behind a check on the matching processing flag, so a missing field only drops
        /// that piece of state.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameLoop, bool> nightStarted = GameRefs.Field<GameLoop, bool>("nightStarted");
        private static readonly AccessTools.FieldRef<GameLoop, bool> bossNight = GameRefs.Field<GameLoop, bool>("bossNight");
        private static readonly AccessTools.FieldRef<GameLoop, List<MobType>> bossRotation = GameRefs.Field<GameLoop, List<MobType>>("bossRotation");
        private static readonly AccessTools.FieldRef<Boat, Component[]> boatRepairs = GameRefs.Field<Boat, Component[]>("repairs");
        private static readonly AccessTools.FieldRef<Boat, bool> boatGems = GameRefs.Field<Boat, bool>("gemsDiscovered");
        private static readonly AccessTools.FieldRef<ShrineInteractable, int[]> shrineMobs = GameRefs.Field<ShrineInteractable, int[]>("mobIds");
        private static readonly AccessTools.FieldRef<FurnaceSync, bool> furnaceProcessing = GameRefs.Field<FurnaceSync, bool>("processing");
        private static readonly AccessTools.FieldRef<FurnaceSync, float> furnaceTime = GameRefs.Field<FurnaceSync, float>("currentProcessTime");
        private static readonly AccessTools.FieldRef<FurnaceSync, float> furnaceTarget = GameRefs.Field<FurnaceSync, float>("timeToProcess");
        private static readonly AccessTools.FieldRef<CauldronSync, bool> cauldronProcessing = GameRefs.Field<CauldronSync, bool>("processing");
        private static readonly AccessTools.FieldRef<CauldronSync, float> cauldronTime = GameRefs.Field<CauldronSync, float>("currentProcessTime");
        private static readonly AccessTools.FieldRef<CauldronSync, float> cauldronTarget = GameRefs.Field<CauldronSync, float>("timeToProcess");

        /// <summary>The client knows its own map once the loading screen ends; this is its fingerprint.</summary>
        [HarmonyPatch(typeof(ClientSend), "PlayerFinishedLoading")]
        private static class FinishedLoadingPatch
        {
            /// <summary>
            /// Runs before the client reports it has finished loading. The try/catch keeps a
            /// failure in RecordGeneration from escaping into the game's own call.
            /// </summary>
            private static void Prefix()
            {
                try { RecordGeneration(); }
                catch (Exception ex) { Log.PatchFailed("ClientSend.PlayerFinishedLoading", ex); }
            }
        }

        /// <summary>Records the item id and rotation of every built object, so it can be rebuilt.</summary>
        [HarmonyPatch(typeof(BuildManager), nameof(BuildManager.BuildItem))]
        private static class BuildItemPatch
        {
            /// <summary>
            /// __result is the object BuildItem returned. It is recorded only when it has a
            /// Hitable, because the Hitable id is the key CaptureBuilds later looks up.
            /// </summary>
            private static void Postfix(int itemID, int yRotation, GameObject __result)
            {
                try
                {
                    Hitable hitable = __result != null ? __result.GetComponent<Hitable>() : null;
                    if (hitable != null)
                        builds[hitable.GetId()] = new BuildRecord { Item = itemID, YRotation = yRotation };
                }
                catch (Exception ex) { Log.PatchFailed("BuildManager.BuildItem", ex); }
            }
        }

        /// <summary>Remembers the spawn parameters of every mob <see cref="MobSpawner.SpawnMob"/> creates.</summary>
        [HarmonyPatch(typeof(MobSpawner), nameof(MobSpawner.SpawnMob))]
        private static class SpawnMobPatch
        {
            /// <summary>
            /// Priority.First puts this prefix ahead of any other prefix on SpawnMob, so the
            /// parameters are stored as they were passed in. The mob id is the key, so a reused id
            /// replaces the older entry.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(int mobType, int mobId, float multiplier, float bossMultiplier, Mob.BossType bossType, int guardianType)
            {
                spawns[mobId] = new MobSpawn
                {
                    Type = mobType, Guardian = guardianType,
                    BossType = (int)bossType, Multiplier = multiplier, BossMultiplier = bossMultiplier,
                };
            }
        }

        /// <summary>
        /// Hooks Reset to both session events, so each session begins with empty generation data,
        /// builds and spawns, whichever way the last one ended.
        /// </summary>
        public static void Init()
        {
            Session.Starting += Reset;
            Session.Ended += Reset;
        }

        /// <summary>
        /// Returns the generation markers to their "not recorded" values; GenerationEnd = -1 is
        /// what RecordGeneration and the Apply methods test for.
        /// </summary>
        private static void Reset()
        {
            GenerationEnd = -1;
            GenerationCount = 0;
            GenerationHash = 0;
            generated.Clear();
            interactive.Clear();
            builds.Clear();
            spawns.Clear();
        }

        /// <summary>Captures the generation fingerprint the first time there is a world to look at.</summary>
        private static void RecordGeneration()
        {
            ResourceManager resources = ResourceManager.Instance;
            // The GenerationEnd check makes the first successful call win; later calls within the
            // same session change nothing.
            if (resources == null || resources.list == null || GenerationEnd >= 0) return;

            // The resource id counter at the moment loading finished; every object the generator
            // placed has an id below it.
            GenerationEnd = ResourceManager.globalId;
            List<int> ids = new List<int>();
            foreach (KeyValuePair<int, GameObject> pair in resources.list)
            {
                // Negative ids, ids at or past the counter and destroyed entries are left out, so
                // only objects live at this moment are fingerprinted.
                if (pair.Key < 0 || pair.Key >= GenerationEnd || pair.Value == null) continue;
                generated.Add(pair.Key);
                ids.Add(pair.Key);
                // The search includes inactive children, so an interactable that is switched off
                // still marks the object as interactive.
                if (pair.Value.GetComponentInChildren<Interactable>(true) != null) interactive.Add(pair.Key);
            }
            // Sorting makes the hash independent of the dictionary's enumeration order; for
            // example, the ids {7, 2, 5} always hash in the order 2, 5, 7.
            ids.Sort();

            // FNV-1a over the sorted ids: an insertion-order-free hash with no framework dependency.
            uint hash = 2166136261;
            // Each id is XORed in and then multiplied by the 32-bit FNV prime; unchecked lets the
            // product wrap modulo 2^32 instead of throwing.
            foreach (int id in ids) hash = unchecked((hash ^ (uint)id) * 16777619);
            GenerationCount = ids.Count;
            // Folding in GenerationEnd makes two worlds that share the same ids but stopped their
            // counters at different points fingerprint differently.
            GenerationHash = hash ^ (uint)GenerationEnd;
            Log.Debug("World generation: " + GenerationCount + " objects, ids below " + GenerationEnd
                + ", fingerprint " + GenerationHash + ".");
        }

        /// <summary>Ids of the ship's repair parts, which are never counted as removed.</summary>
        private static HashSet<int> RepairIds()
        {
            HashSet<int> ids = new HashSet<int>();
            Boat boat = Boat.Instance;
            // Gives an empty set when there is no boat or the private repairs field could not be
            // bound.
            Component[] parts = boat != null && boatRepairs != null ? boatRepairs(boat) : null;
            // The cast to object skips Unity's overloaded null test, so a part whose component was
            // destroyed by Repair still contributes its id.
            if (parts != null) foreach (Component part in parts) if ((object)part != null) ids.Add(((RepairInteract)part).GetId());
            return ids;
        }

        /// <summary>Generated ids that are gone now, with their ids preserved.</summary>
        private static List<int> RemovedIds()
        {
            List<int> removed = new List<int>();
            ResourceManager resources = ResourceManager.Instance;
            // Before the generation is recorded, nothing can be told apart as removed, so the list
            // stays empty.
            if (resources == null || GenerationEnd < 0) return removed;
            HashSet<int> repairs = RepairIds();
            foreach (int id in generated)
            {
                // Repair parts are not removals.
                if (repairs.Contains(id)) continue;
                GameObject gone;
                // Emptied resources and used interactables lose their Interactable while the GameObject stays.
                if (!resources.list.TryGetValue(id, out gone) || gone == null || (interactive.Contains(id) && gone.GetComponentInChildren<Interactable>(true) == null))
                {
                    removed.Add(id);
                }
            }
            // Ranges needs sorted input to find contiguous runs.
            removed.Sort();
            return removed;
        }

        /// <summary>Sorted ids as contiguous [start, end] runs.</summary>
        private static JsonArray Ranges(List<int> sorted)
        {
            JsonArray ranges = new JsonArray();
            // Walks the list once, stretching each run while the next id is exactly one more; for
            // example, 3,4,5,9 becomes [[3,5],[9,9]], and an empty list gives an empty array.
            for (int i = 0; i < sorted.Count;)
            {
                int start = sorted[i];
                int end = start;
                while (i + 1 < sorted.Count && sorted[i + 1] == end + 1) end = sorted[++i];
                // The inner loop leaves i on the last id of the run, so this step moves on to the
                // first id of the next run.
                i++;
                ranges.Add(new JsonArray().Add(start).Add(end));
            }
            return ranges;
        }

        /// <summary>
        /// Expands [start, end] pairs back into single ids. It yields lazily, so the caller's loop
        /// drives the expansion.
        /// </summary>
        private static IEnumerable<int> ReadRanges(JsonArray ranges, int limit)
        {
            if (ranges == null) yield break;
            foreach (JsonNode node in ranges.Items)
            {
                JsonArray pair = node as JsonArray;
                if (pair == null) continue;
                // A missing start reads as -1 and is skipped below. A missing end defaults to
                // start, so [12] means the single id 12.
                int start = (int)pair.Number(0, -1);
                int end = (int)pair.Number(1, start);
                // Rejects negative, reversed or oversized runs; a span over one million ids is
                // dropped entirely instead of being cut short.
                if (start < 0 || end < start || end - start > 1000000) continue;
                // Ids at or past limit are never yielded; ApplyRemoved passes GenerationEnd so
                // that only generated ids come out.
                for (int id = start; id <= end && id < limit; id++) yield return id;
            }
        }

        /// <summary>The generation fingerprint a save is checked against before any of its ids are trusted.</summary>
        public static JsonObject Fingerprint()
        {
            // The same three values RecordGeneration computed; CompareFingerprint checks a saved
            // copy against the live ones.
            return new JsonObject().Set("end", GenerationEnd).Set("count", GenerationCount).Set("hash", GenerationHash);
        }

        /// <summary>Why a save's fingerprint does not match this world, or null when it does.</summary>
        public static string CompareFingerprint(JsonObject saved)
        {
            // Any non-null return is a reason to refuse the save's ids.
            if (saved == null) return "the save has no world fingerprint";
            if (GenerationEnd < 0) return "the world has not finished generating";
            // The -2 defaults can never equal the live end, which is at least 0 by this point, so
            // a record with a missing field does not match. A missing hash reads as -1 before the
            // cast to uint.
            if (saved.Int("end", -2) != GenerationEnd || saved.Int("count", -2) != GenerationCount
                || (uint)saved.Num("hash", -1) != GenerationHash)
            {
                // The message shows saved and current values as count/end, for example "saved
                // world 812/940, generated now 815/944".
                return "saved world " + saved.Int("count", 0) + "/" + saved.Int("end", 0)
                    + ", generated now " + GenerationCount + "/" + GenerationEnd;
            }
            return null;
        }

        /// <summary>
        /// The full save record. It is CaptureSync without mob health, plus loose items, mobs,
        /// battle shrines and two sections carried over unchanged from the previous save.
        /// </summary>
        public static JsonObject Capture(JsonObject previous)
        {
            JsonObject world = CaptureSync(false);
            world.Set("items", CaptureItems());
            world.Set("mobs", CaptureMobs());
            world.Set("shrines", CaptureShrines());
            // Events are not read from the game at all; they come from the previous record, or an
            // empty object starts them.
            world.Set("events", previous != null && previous.Obj("events") != null ? previous.Obj("events") : new JsonObject());
            // A quarantined record is not something the player did to the world, so it must not fall off the save.
            if (previous != null && previous.Arr("quarantine") != null) world.Set("quarantine", previous.Arr("quarantine"));
            return world;
        }

        /// <summary>The whole mutable layer minus the things a joiner must not mix into its own progress.</summary>
        public static JsonObject CaptureSync(bool withMobHealth)
        {
            // Builds the parts a joiner can apply through ApplySync and ApplySyncContents;
            // withMobHealth adds the mobHealth array of [id, hp, maxHp] triples.
            JsonObject world = new JsonObject();
            world.Set("clock", CaptureClock());
            world.Set("removed", Ranges(RemovedIds()));
            world.Set("damaged", CaptureDamaged());
            world.Set("builds", CaptureBuilds());
            world.Set("chests", CaptureChests());
            world.Set("boat", CaptureBoat());
            if (withMobHealth) world.Set("mobHealth", CaptureMobHealth());
            return world;
        }

        private static JsonObject CaptureClock()
        {
            // time is the fraction of the current day, and total is the running clock rounded to
            // four decimals.
            JsonObject clock = new JsonObject()
                .Set("day", Session.Day)
                .Set("time", SaveKeys.Round(DayCycle.time))
                .Set("total", System.Math.Round(DayCycle.totalTime, 4));

            GameLoop loop = GameLoop.Instance;
            if (loop == null) return clock;

            // These keys are written only when the game loop exists and the private field could be
            // bound, and ApplyClock reads each of them with a default.
            if (nightStarted != null) clock.Set("night", nightStarted(loop));
            if (bossNight != null) clock.Set("bossNight", bossNight(loop));

            List<MobType> rotation = bossRotation != null ? bossRotation(loop) : null;
            if (rotation != null)
            {
                JsonArray keys = new JsonArray();
                foreach (MobType boss in rotation)
                    if (boss != null) keys.Add("muck:" + ItemRegistry.Slug(boss.name));
                clock.Set("bossRotation", keys);
            }
            return clock;
        }

        /// <summary>Generated objects that are damaged but not destroyed.</summary>
        private static JsonArray CaptureDamaged()
        {
            JsonArray damaged = new JsonArray();
            ResourceManager resources = ResourceManager.Instance;
            if (resources == null) return damaged;
            foreach (int id in generated)
            {
                GameObject target;
                if (!resources.list.TryGetValue(id, out target) || target == null) continue;
                Hitable hitable = target.GetComponent<Hitable>();
                // Only generated objects with 0 < hp < maxHp are written; full-health objects need
                // no record, and destroyed ones appear under removed.
                if (hitable == null || hitable.hp <= 0 || hitable.hp >= hitable.maxHp) continue;
                damaged.Add(new JsonArray().Add(id).Add(hitable.hp));
            }
            return damaged;
        }

        private static JsonArray CaptureBuilds()
        {
            JsonArray list = new JsonArray();
            ResourceManager resources = ResourceManager.Instance;
            if (resources == null || resources.builds == null) return list;
            foreach (KeyValuePair<int, GameObject> pair in resources.builds)
            {
                BuildRecord record;
                // A building is skipped unless BuildItemPatch recorded its item and rotation,
                // because without those it cannot be rebuilt.
                if (pair.Value == null || !builds.TryGetValue(pair.Key, out record)) continue;
                Hitable hitable = pair.Value.GetComponent<Hitable>();
                // Buildings at zero hp are dropped; a building without a Hitable is saved with hp
                // 0, which ApplyBuilds treats as "keep the default".
                if (hitable != null && hitable.hp <= 0) continue;
                list.Add(new JsonObject()
                    .Set("id", pair.Key)
                    .Set("key", SaveKeys.ItemKey(record.Item))
                    .Set("item", record.Item)
                    .Set("pos", SaveKeys.Vector(pair.Value.transform.position))
                    .Set("rot", record.YRotation)
                    .Set("hp", hitable != null ? hitable.hp : 0));
            }
            return list;
        }

        /// <summary>
        /// Every chest the ChestManager knows is written, whether generated or built. The build
        /// flag shows whether the chest's id is also in the resource manager's builds.
        /// </summary>
        private static JsonArray CaptureChests()
        {
            JsonArray list = new JsonArray();
            ChestManager chests = ChestManager.Instance;
            ResourceManager resources = ResourceManager.Instance;
            if (chests == null || chests.chests == null) return list;

            foreach (KeyValuePair<int, Chest> pair in chests.chests)
            {
                Chest chest = pair.Value;
                if (chest == null || chest.cells == null) continue;
                JsonArray cells = new JsonArray();
                for (int i = 0; i < chest.cells.Length; i++)
                {
                    JsonObject stack = SaveKeys.WriteStack(chest.cells[i]);
                    // Empty cells are left out and each stored stack keeps its slot index under
                    // "c", so a sparse list still restores to the right slots.
                    if (stack != null) cells.Add(stack.Set("c", i));
                }

                JsonObject record = new JsonObject()
                    .Set("id", pair.Key)
                    .Set("build", resources != null && resources.builds != null && resources.builds.ContainsKey(pair.Key))
                    .Set("cells", cells);

                float progress;
                // Progress is only recorded while a furnace or cauldron is actively processing.
                if (Progress(chest, out progress)) record.Set("progress", SaveKeys.Round(progress));
                list.Add(record);
            }
            return list;
        }

        /// <summary>Smelting/brewing state only exists on the two timed chest types.</summary>
        private static bool Progress(Chest chest, out float seconds)
        {
            // Reports false, with zero seconds, for every other chest type and for an idle furnace
            // or cauldron.
            seconds = 0f;
            FurnaceSync furnace = chest as FurnaceSync;
            if (furnace != null && furnaceProcessing != null && furnaceProcessing(furnace))
            {
                seconds = furnaceTime(furnace);
                return true;
            }
            CauldronSync cauldron = chest as CauldronSync;
            if (cauldron != null && cauldronProcessing != null && cauldronProcessing(cauldron))
            {
                seconds = cauldronTime(cauldron);
                return true;
            }
            return false;
        }

        private static JsonObject CaptureBoat()
        {
            JsonObject record = new JsonObject();
            Boat boat = Boat.Instance;
            if (boat == null) return record;

            // The status enum is saved as an int; ApplyBoat clamps it to 0..2 when reading.
            record.Set("status", (int)boat.status);
            if (boatGems != null) record.Set("gems", boatGems(boat));
            JsonArray repaired = new JsonArray();
            Component[] parts = boatRepairs != null ? boatRepairs(boat) : null;
            if (parts != null) foreach (Component part in parts)
                if ((object)part != null && part == null) repaired.Add(((RepairInteract)part).GetId());
            record.Set("repaired", repaired);
            return record;
        }

        /// <summary>Loose ground items; a powerup drop gets its own record shape.</summary>
        private static JsonArray CaptureItems()
        {
            JsonArray list = new JsonArray();
            ItemManager items = ItemManager.Instance;
            if (items == null || items.list == null) return list;
            foreach (GameObject drop in items.list.Values)
            {
                if (drop == null) continue;
                Item item = drop.GetComponent<Item>();
                if (item == null) continue;

                // A powerup drop is saved by its powerup key and id instead of as an item stack,
                // and SpawnLiving recognises it by the presence of either field.
                if (item.powerup != null)
                {
                    list.Add(new JsonObject()
                        .Set("powerup", SaveKeys.PowerupKey(item.powerup.id))
                        .Set("pid", item.powerup.id)
                        .Set("pos", SaveKeys.Vector(drop.transform.position)));
                    continue;
                }

                // WriteStack returning null means there is no stack to save, so the drop is
                // skipped.
                JsonObject record = SaveKeys.WriteStack(item.item);
                if (record == null) continue;
                list.Add(record.Set("pos", SaveKeys.Vector(drop.transform.position)));
            }
            return list;
        }

        /// <summary>Living, counted mobs whose spawn parameters were captured; never a <see cref="BobMob"/>.</summary>
        private static bool Restorable(Mob mob, out MobSpawn spawn)
        {
            spawn = default(MobSpawn);
            // Dead mobs, mobs tagged DontCount and mobs without a Hitable are never saved.
            if (mob == null || mob.hitable == null || mob.hitable.hp <= 0 || mob.CompareTag("DontCount")) return false;
            if (mob is BobMob) return false;
            // A mob whose spawn parameters SpawnMobPatch did not see cannot be respawned the same
            // way, so it is left out.
            return spawns.TryGetValue(mob.GetId(), out spawn);
        }

        private static JsonArray CaptureMobs()
        {
            JsonArray list = new JsonArray();
            MobManager mobs = MobManager.Instance;
            if (mobs == null || mobs.mobs == null) return list;
            foreach (KeyValuePair<int, Mob> pair in mobs.mobs)
            {
                MobSpawn spawn;
                if (!Restorable(pair.Value, out spawn)) continue;
                Mob mob = pair.Value;
                // The record keeps the mob's old id so that SpawnLiving can remap shrine mob lists
                // to the new ids.
                list.Add(new JsonObject()
                    .Set("id", pair.Key)
                    .Set("key", SaveKeys.MobKey(spawn.Type))
                    .Set("type", spawn.Type)
                    .Set("pos", SaveKeys.Vector(mob.transform.position))
                    .Set("hp", mob.hitable.hp)
                    .Set("maxHp", mob.hitable.maxHp)
                    .Set("mult", SaveKeys.Round(spawn.Multiplier))
                    .Set("bossMult", SaveKeys.Round(spawn.BossMultiplier))
                    .Set("bossType", spawn.BossType)
                    .Set("guardian", spawn.Guardian));
            }
            return list;
        }

        private static JsonArray CaptureMobHealth()
        {
            JsonArray list = new JsonArray();
            MobManager mobs = MobManager.Instance;
            if (mobs == null || mobs.mobs == null) return list;
            foreach (KeyValuePair<int, Mob> pair in mobs.mobs)
            {
                MobSpawn spawn;
                if (!Restorable(pair.Value, out spawn)) continue;
                // Each entry is a triple [id, hp, maxHp], the same shape ApplyMobHealth reads.
                list.Add(new JsonArray().Add(pair.Key).Add(pair.Value.hitable.hp).Add(pair.Value.hitable.maxHp));
            }
            return list;
        }

        /// <summary>Battle shrines whose mobs are still alive, so a battle in progress survives the day ending.</summary>
        private static JsonArray CaptureShrines()
        {
            JsonArray list = new JsonArray();
            ResourceManager resources = ResourceManager.Instance;
            if (resources == null || shrineMobs == null) return list;
            foreach (int id in generated)
            {
                GameObject target;
                if (!resources.list.TryGetValue(id, out target) || target == null) continue;
                ShrineInteractable shrine = target.GetComponentInChildren<ShrineInteractable>(true);
                // Only a shrine whose battle has started and whose private mob id list could be
                // read is saved; the ids are copied into a fresh array.
                int[] mobIds = shrine != null && shrine.started ? shrineMobs(shrine) : null;
                if (mobIds == null) continue;
                JsonArray kept = new JsonArray();
                foreach (int mobId in mobIds) kept.Add(mobId);
                list.Add(new JsonObject().Set("id", id).Set("mobs", kept));
            }
            return list;
        }

        // ----- applying -----

        /// <summary>
        /// Sets the clock. Only the host starts the saved day through <c>GameLoop.NewDay</c>; a joiner just adopts
        /// the day number.
        /// </summary>
        public static void ApplyClock(JsonObject clock, bool host)
        {
            if (clock == null) return;
            // The day is clamped to 0..100000, and the time is wrapped into [0, 1), so 1.25
            // becomes 0.25.
            int day = Mathf.Clamp(clock.Int("day", 0), 0, 100000);
            float time = Mathf.Repeat(clock.Float("time", 0f), 1f);
            // total is at least day + time; for example, day 5, time 0.3 and a saved total of 7.2
            // gives 7.2 here, and because its floor is 7 rather than 5, the next line resets it to
            // 5.3.
            float total = Mathf.Max(day + time, clock.Float("total", day + time));
            // A total that belongs to another day than the saved one is rebuilt from the day and time.
            if (Mathf.FloorToInt(total) != day) total = day + time;
            DayCycle.time = time;
            // The setter for totalTime is fetched by reflection and invoked with a null target,
            // which means the property is static.
            AccessTools.PropertySetter(typeof(DayCycle), "totalTime").Invoke(null, new object[] { total });

            if (!host)
            {
                // The joiner only takes the day number and does not run NewDay, so its own day
                // flow stays as it is.
                if (GameManager.instance != null && GameManager.instance.currentDay != day)
                    GameManager.instance.UpdateDay(day);
                return;
            }

            GameLoop loop = GameLoop.Instance;
            if (loop == null) return;

            // NewDay resets the boss night and the rotation, both of which the record carries.
            AccessTools.Method(typeof(GameLoop), "NewDay").Invoke(loop, new object[] { day });
            // NewDay moves the clock, so the saved time is put back.
            DayCycle.time = time;
            if (bossNight != null) bossNight(loop) = clock.Bool("bossNight", false);

            JsonArray rotation = clock.Arr("bossRotation");
            if (rotation != null && bossRotation != null && loop.bosses != null)
            {
                List<MobType> chosen = new List<MobType>();
                foreach (JsonNode node in rotation.Items)
                {
                    JsonValue value = node as JsonValue;
                    string key = value != null ? value.Text(null) : null;
                    // Each saved key is matched against the loop's bosses by the same "muck:" +
                    // slug form CaptureClock wrote; keys with no match are dropped.
                    MobType boss = Array.Find(loop.bosses, delegate (MobType candidate)
                    {
                        return candidate != null && "muck:" + ItemRegistry.Slug(candidate.name) == key;
                    });
                    if (boss != null) chosen.Add(boss);
                }
                // The rotation is replaced only when at least one boss resolved, so an unreadable
                // list leaves the one NewDay chose.
                if (chosen.Count > 0) bossRotation(loop) = chosen;
            }

            // A night in progress reopens the herd.
            if (nightStarted != null && clock.Bool("night", false) && time > 0.5f)
            {
                nightStarted(loop) = true;
                // Invoke schedules CheckMobSpawns on the loop after three seconds instead of
                // running it straight away.
                loop.Invoke("CheckMobSpawns", 3f);
            }
        }

        /// <summary>Removes the generated objects a save lists as harvested or used.</summary>
        public static void ApplyRemoved(JsonArray ranges)
        {
            ResourceManager resources = ResourceManager.Instance;
            // Without a recorded generation, ReadRanges would have no bound, so nothing is
            // applied.
            if (resources == null || ranges == null || GenerationEnd < 0) return;
            HashSet<int> repairs = RepairIds();
            int count = 0;
            foreach (int id in ReadRanges(ranges, GenerationEnd))
            {
                GameObject gone;
                // Repair parts are never destroyed here, and ids that are already absent are
                // neither removed nor counted.
                if (repairs.Contains(id) || !resources.list.TryGetValue(id, out gone)) continue;
                // The entry is taken out of both the list and the builds map before the object is
                // destroyed, so no lookup finds a destroyed object under that id.
                resources.list.Remove(id);
                if (resources.builds != null) resources.builds.Remove(id);
                if (gone != null) UnityEngine.Object.Destroy(gone);
                count++;
            }
            Log.Debug("Restore: " + count + " harvested or used objects removed.");
        }

        public static void ApplyDamaged(JsonArray damaged)
        {
            ResourceManager resources = ResourceManager.Instance;
            if (resources == null || damaged == null) return;
            foreach (JsonNode node in damaged.Items)
            {
                JsonArray pair = node as JsonArray;
                if (pair == null) continue;
                int id = (int)pair.Number(0, -1);
                int hp = (int)pair.Number(1, 0);
                GameObject target;
                // Only live generated ids are accepted, which is why the generation must be
                // recorded before this runs.
                if (id < 0 || id >= GenerationEnd || !resources.list.TryGetValue(id, out target) || target == null) continue;
                Hitable hitable = target.GetComponent<Hitable>();
                // Saved hp is capped at the current maxHp, and a saved hp of zero or less is
                // ignored, so this step can lower hp but never destroys an object.
                if (hitable != null && hp > 0) hitable.hp = Mathf.Min(hp, hitable.maxHp);
            }
        }

        /// <summary>
        /// Rebuilds saved buildings and returns saved id -> id of the rebuilt object. The host hands out fresh ids;
        /// a joiner keeps the saved ones and skips any it already has. Records whose item cannot be built go to
        /// <paramref name="quarantine"/>.
        /// </summary>
        public static Dictionary<int, int> ApplyBuilds(JsonArray list, bool host, JsonArray quarantine)
        {
            // The returned map goes from saved id to actual id. Records skipped for a bad
            // position, a missing item or a failed build have no entry.
            Dictionary<int, int> ids = new Dictionary<int, int>();
            ResourceManager resources = ResourceManager.Instance;
            if (resources == null || BuildManager.Instance == null || list == null) return ids;
            foreach (JsonNode node in list.Items)
            {
                JsonObject record = node as JsonObject;
                Vector3 position;
                if (record == null || !SaveKeys.ReadVector(record.Arr("pos"), out position)) continue;

                InventoryItem template = SaveKeys.ResolveItem(record.Str("key", null), record.Int("item", -1));
                // Records whose item cannot be resolved or cannot be built are kept in quarantine
                // rather than dropped, and Capture carries that array into the next save.
                if (template == null || template.prefab == null || !template.buildable)
                {
                    if (quarantine != null) quarantine.Add(record);
                    continue;
                }

                int savedId = record.Int("id", -1);
                // The host takes a fresh id from its own counter, and the joiner reuses the saved
                // id, which should match the host's.
                int id = host ? resources.GetNextId() : savedId;
                if (id < 0) continue;
                // On a joiner, an id that already exists is left alone, so applying the same sync
                // twice does not build duplicates.
                if (!host && resources.list.ContainsKey(id)) continue;

                GameObject built = null;
                int rotation = record.Int("rot", 0);
                // When Log.Guard reports failure, the record is skipped and gets no id mapping.
                if (!Log.Guard("Rebuilding " + template.name, delegate
                {
                    built = BuildManager.Instance.BuildItem(-1, template.id, id, position, rotation);
                })) continue;

                ids[savedId] = id;
                Hitable hitable = built != null ? built.GetComponent<Hitable>() : null;
                int hp = record.Int("hp", 0);
                // The expression always comes out as hp itself, so saved hp is set even above the
                // current maxHp; for example, hp 150 with maxHp 100 gives Max 150, then Min 150.
                if (hitable != null && hp > 0) hitable.hp = Mathf.Min(hp, Mathf.Max(hitable.maxHp, hp));
            }
            return ids;
        }

        /// <summary>Resumes smelting/brewing just short of completion at most.</summary>
        private static void SetProgress(Chest chest, float seconds)
        {
            // Non-positive seconds leave the chest untouched, and so does a chest that is not
            // currently processing.
            if (seconds <= 0f) return;
            FurnaceSync furnace = chest as FurnaceSync;
            if (furnace != null && furnaceProcessing != null && furnaceProcessing(furnace))
                furnaceTime(furnace) = Mathf.Min(seconds, Mathf.Max(0f, furnaceTarget(furnace) - 0.05f));
            CauldronSync cauldron = chest as CauldronSync;
            if (cauldron != null && cauldronProcessing != null && cauldronProcessing(cauldron))
                cauldronTime(cauldron) = Mathf.Min(seconds, Mathf.Max(0f, cauldronTarget(cauldron) - 0.05f));
        }

        public static void ApplyBoat(JsonObject record)
        {
            Boat boat = Boat.Instance;
            // A record without a status key changes nothing, including gems and repairs.
            if (boat == null || record == null || !record.Has("status")) return;

            // For example, a saved status of 2 with the boat still unmarked first runs MarkShip
            // and then FindShip.
            int status = Mathf.Clamp(record.Int("status", 0), 0, 2);
            // The marker is only placed while the ship is not yet marked, and it is found only below
            // Found, so a later state is never undone.
            if (status >= 1 && boat.status == Boat.BoatStatus.NoneMarked)
                Log.Guard("Ship marker", boat.MarkShip);
            if (status >= 2 && boat.status < Boat.BoatStatus.Found)
                Log.Guard("Ship found", boat.FindShip);
            // Gems are only ever turned on by a load, never turned off.
            if (record.Bool("gems", false) && boatGems != null && !boatGems(boat))
            {
                Log.Guard("Guardian markers", delegate
                {
                    AccessTools.Method(typeof(Boat), "MarkGems").Invoke(boat, null);
                });
            }

            JsonArray repaired = record.Arr("repaired");
            ResourceManager resources = ResourceManager.Instance;
            if (repaired == null || resources == null) return;
            foreach (JsonNode node in repaired.Items)
            {
                JsonValue value = node as JsonValue;
                // Non-numeric entries read as -1 and are skipped along with ids that are not
                // present in the world.
                int id = value != null ? (int)value.Number(-1) : -1;
                GameObject target;
                if (id < 0 || !resources.list.TryGetValue(id, out target) || target == null) continue;
                RepairInteract part = target.GetComponent<RepairInteract>();
                if (part != null) Log.Guard("Ship part", delegate { Repair(part); });
            }
        }

        /// <summary>Puts a ship part into its repaired state without the interaction.</summary>
        private static void Repair(RepairInteract part)
        {
            // There are two repair styles: a replace part swaps in its fixed object and hides
            // itself, while an in-place part changes its own look and collision.
            if (part.replace)
            {
                if (part.fixedObject != null) part.fixedObject.SetActive(true);
                part.gameObject.SetActive(false);
            }
            else
            {
                MeshRenderer renderer = part.GetComponent<MeshRenderer>();
                if (renderer != null)
                {
                    if (part.fixedMaterial != null) renderer.material = part.fixedMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                }
                // Moves the part to the "Object" layer, removes its trigger colliders and enables
                // the solid ones.
                part.gameObject.layer = LayerMask.NameToLayer("Object");
                foreach (Collider collider in part.GetComponents<Collider>())
                {
                    if (collider.isTrigger) UnityEngine.Object.Destroy(collider);
                    else collider.enabled = true;
                }
            }

            if (part.toActive != null)
                foreach (GameObject shown in part.toActive)
                    if (shown != null) shown.SetActive(true);
            if (part.toInactive != null)
                foreach (GameObject hidden in part.toInactive)
                    if (hidden != null) hidden.SetActive(false);

            // Destroying the RepairInteract component is what marks the part repaired for
            // CaptureBoat, so it must stay the last step.
            UnityEngine.Object.Destroy(part);
        }

        /// <summary>Applies a host's world layer on a joiner: clock, removed and damaged objects, and buildings.</summary>
        public static void ApplySync(JsonObject world)
        {
            if (world == null) return;
            // A joiner may receive the host's world before its own loading hook has fired;
            // recording first gives ApplyRemoved and ApplyDamaged the bound they need.
            if (GenerationEnd < 0) RecordGeneration();
            // Each step is wrapped in its own Log.Guard call, in the order clock, removals,
            // damage, buildings, so removed ids are cleared before buildings are rebuilt.
            Log.Guard("Restore clock", delegate { ApplyClock(world.Obj("clock"), false); });
            Log.Guard("Restore removed objects", delegate { ApplyRemoved(world.Arr("removed")); });
            Log.Guard("Restore damaged objects", delegate { ApplyDamaged(world.Arr("damaged")); });
            Log.Guard("Restore buildings", delegate { ApplyBuilds(world.Arr("builds"), false, null); });
        }

        /// <summary>Applies storage, the ship and mob health; a joiner keeps the saved building ids.</summary>
        public static void ApplySyncContents(JsonObject world)
        {
            if (world == null) return;
            // A joiner rebuilt the buildings under their saved ids, so every saved building id
            // maps to itself when chests are matched to their buildings.
            Dictionary<int, int> identity = new Dictionary<int, int>();
            JsonArray builtList = world.Arr("builds");
            if (builtList != null)
            {
                foreach (JsonNode node in builtList.Items)
                {
                    JsonObject record = node as JsonObject;
                    if (record != null) identity[record.Int("id", -1)] = record.Int("id", -1);
                }
            }
            Log.Guard("Restore storage", delegate { ApplyChests(world.Arr("chests"), identity, null); });
            Log.Guard("Restore ship", delegate { ApplyBoat(world.Obj("boat")); });
            JsonArray health = world.Arr("mobHealth");
            // Mob health is not applied immediately but queued, to give the mobs time to exist.
            if (health != null) QueueMobHealth(health);
        }

        /// <summary>
        /// Host-side respawn of the saved loose items, mobs and battle shrines. It returns a map
        /// from old mob id to new mob id and appends a health list to health for the caller to
        /// queue. When the mobs section is processed, health must not be null.
        /// </summary>
        public static Dictionary<int, int> SpawnLiving(JsonObject world, List<JsonArray> health)
        {
            // old host id -> id this client's own counters gave the mob, because the health packet needs the new one
            Dictionary<int, int> mobIds = new Dictionary<int, int>();
            if (world == null) return mobIds;

            // --- loose ground items, through one id counter with everything else this client drops ---
            JsonArray items = world.Arr("items");
            ItemManager itemManager = ItemManager.Instance;
            if (items != null && itemManager != null)
            {
                foreach (JsonNode node in items.Items)
                {
                    JsonObject record = node as JsonObject;
                    if (record == null) continue;
                    Vector3 position;
                    if (!SaveKeys.ReadVector(record.Arr("pos"), out position)) continue;
                    // Drops are raised 0.3 units so they do not spawn inside the ground.
                    position += Vector3.up * 0.3f;

                    if (record.Has("powerup") || record.Has("pid"))
                    {
                        int powerup = SaveKeys.ResolvePowerup(record.Str("powerup", null), record.Int("pid", -1));
                        if (powerup >= 0) MuckAscendant.UI.PerkChoiceUI.DropPowerup(powerup, position);
                        continue;
                    }

                    // ReadStack builds a temporary InventoryItem only to resolve the id and
                    // amount; it is destroyed once those values are copied out.
                    InventoryItem probe = SaveKeys.ReadStack(record);
                    if (probe == null) continue;
                    int objectId = itemManager.GetNextId();
                    int itemId = probe.id, amount = probe.amount;
                    UnityEngine.Object.Destroy(probe);
                    // Clients are told about the drop only when the local drop succeeded, and both
                    // sides use the same object id.
                    if (Log.Guard("Restore item", delegate { itemManager.DropItemAtPosition(itemId, amount, position, objectId); }))
                        ServerSend.DropItemAtPosition(itemId, amount, objectId, position);
                }
            }

            // --- living mobs ---
            JsonArray mobs = world.Arr("mobs");
            // Without mobs or spawners, the early return leaves health without the added list and
            // leaves shrines unrestored.
            if (mobs == null || MobManager.Instance == null || MobSpawner.Instance == null) return mobIds;

            JsonArray healthList = new JsonArray();
            foreach (JsonNode node in mobs.Items)
            {
                JsonObject record = node as JsonObject;
                if (record == null) continue;
                Vector3 position;
                if (!SaveKeys.ReadVector(record.Arr("pos"), out position)) continue;

                int type = SaveKeys.ResolveMob(record.Str("key", null), record.Int("type", -1));
                if (type < 0) continue;

                // Each mob gets a fresh id from this client's counter; the saved id is used only
                // as the key of the returned map.
                int id = MobManager.Instance.GetNextId();
                int guardian = record.Int("guardian", -1);
                // Boss type and multipliers are clamped, so a damaged record still produces a
                // spawnable mob, for example a multiplier of 0 becomes 0.01.
                Mob.BossType bossType = (Mob.BossType)Mathf.Clamp(record.Int("bossType", 0), 0, 2);
                float multiplier = Mathf.Clamp(record.Float("mult", 1f), 0.01f, 100f);
                float bossMultiplier = Mathf.Clamp(record.Float("bossMult", 1f), 0.01f, 1000f);

                if (!Log.Guard("Restore monster", delegate
                {
                    MobSpawner.Instance.ServerSpawnNewMob(id, type, position, multiplier, bossMultiplier, bossType, guardian);
                })) continue;

                mobIds[record.Int("id", -1)] = id;
                // Health entries use the new id, since ApplyMobHealth looks mobs up by their
                // current id.
                healthList.Add(new JsonArray().Add(id).Add(record.Int("hp", 0)).Add(record.Int("maxHp", 0)));
            }
            // The list is appended even when empty; QueueMobHealth ignores empty lists.
            health.Add(healthList);

            // --- battle shrines, after the mobs exist, so the wall can find what it must protect ---
            JsonArray shrines = world.Arr("shrines");
            ResourceManager resources = ResourceManager.Instance;
            if (shrines != null && resources != null)
            {
                foreach (JsonNode node in shrines.Items)
                {
                    JsonObject record = node as JsonObject;
                    GameObject target;
                    if (record == null || !resources.list.TryGetValue(record.Int("id", -1), out target) || target == null) continue;
                    ShrineInteractable shrine = target.GetComponentInChildren<ShrineInteractable>(true);
                    JsonArray mobList = record.Arr("mobs");
                    // A shrine already in battle is not restarted.
                    if (shrine == null || shrine.started || mobList == null) continue;

                    int[] ids = new int[mobList.Count];
                    for (int k = 0; k < ids.Length; k++)
                    {
                        int mapped;
                        // Mob ids not respawned in this pass become -1 in the shrine's list.
                        ids[k] = mobIds.TryGetValue((int)mobList.Number(k, -1), out mapped) ? mapped : -1;
                    }
                    int shrineId = record.Int("id", -1);
                    // Clients get ShrineStart only when StartShrine succeeded locally.
                    if (Log.Guard("Restore battle shrine", delegate { shrine.StartShrine(ids); }))
                        ServerSend.ShrineStart(ids, shrineId);
                }
            }

            return mobIds;
        }

        /// <summary>
        /// A batch of [id, hp, maxHp] triples together with the unscaled time after which it may be
        /// applied.
        /// </summary>
        private sealed class PendingHealth
        {
            public float Due;
            public JsonArray List;
        }

        /// <summary>Puts saved hp back on restored mobs once they have had time to spawn.</summary>
        public static void QueueMobHealth(JsonArray list)
        {
            if (list == null || list.Count == 0) return;
            // Uses unscaled time, so the 0.6 second wait is not stretched or skipped by the game's
            // time scale.
            pendingHealth.Add(new PendingHealth { Due = Time.unscaledTime + 0.6f, List = list });
        }

        /// <summary>
        /// Called repeatedly from outside. Each batch that is due is removed and then applied once.
        /// </summary>
        public static void TickMobHealth()
        {
            // Iterating backwards keeps RemoveAt from shifting entries that have not yet been
            // visited.
            for (int i = pendingHealth.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime < pendingHealth[i].Due) continue;
                JsonArray list = pendingHealth[i].List;
                pendingHealth.RemoveAt(i);
                ApplyMobHealth(list);
            }
        }

        /// <summary>
        /// Drops queued health batches and queued progress work without applying either.
        /// </summary>
        public static void ClearPending()
        {
            pendingHealth.Clear();
            pendingProgress.Clear();
        }

        /// <summary>
        /// Mobs that no longer exist or have no Hitable are skipped; the rest get the saved values.
        /// </summary>
        private static void ApplyMobHealth(JsonArray list)
        {
            MobManager mobs = MobManager.Instance;
            if (mobs == null || mobs.mobs == null) return;
            foreach (JsonNode node in list.Items)
            {
                JsonArray entry = node as JsonArray;
                Mob mob;
                if (entry == null || !mobs.mobs.TryGetValue((int)entry.Number(0, -1), out mob) || mob == null || mob.hitable == null) continue;
                int hp = (int)entry.Number(1, 0);
                int maxHp = (int)entry.Number(2, 0);
                // maxHp is set before hp, so the cap applies to the saved maximum; for example,
                // [4, 90, 80] sets maxHp 80 and then hp 80.
                if (maxHp > 0) mob.hitable.maxHp = maxHp;
                if (hp > 0) mob.hitable.hp = Mathf.Min(hp, mob.hitable.maxHp);
            }
        }

        /// <summary>
        /// What BuildItemPatch records so CaptureBuilds can write a rebuildable record: the item id
        /// and the Y rotation passed to BuildItem.
        /// </summary>
        private struct BuildRecord
        {
            public int Item;
            public int YRotation;
        }

        /// <summary>
        /// The arguments of a SpawnMob call, with the boss type stored as an int, so CaptureMobs
        /// can spawn the mob again with the same parameters.
        /// </summary>
        private struct MobSpawn
        {
            public int Type;
            public int Guardian;
            public int BossType;
            public float Multiplier;
            public float BossMultiplier;
        }
    }
}
