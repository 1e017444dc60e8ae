/*
 * Makes shrines and loot chests more common in generated worlds, using multipliers from
 * WorldGenSettings. Before each StructureSpawner or ResourceGenerator runs Start, Prepare scales
 * the weights of its prefab list by category and returns how much the total weight grew. Spawners
 * multiply their shrine count by that factor, while generators store it as a pass count.
 * GenerateForest then replaces the game's method with a version that runs that many placement
 * passes, including a partial pass for the fraction. The processed set makes each object boosted
 * once; both collections are cleared when a session starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.WorldGen
{
    public static class StructureBoost
    {
        /// <summary>
        /// Shared by spawners and generators, keyed by Unity instance ID.
        /// </summary>
        private static readonly HashSet<int> processed = new HashSet<int>();
        private static readonly Dictionary<int, float> forestPasses = new Dictionary<int, float>();

        /// <summary>
        /// Accessors to private generator fields; the generator patch does nothing when any of
        /// these or spawnTree is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<ResourceGenerator, ConsistentRandom> randomGen
            = GameRefs.Field<ResourceGenerator, ConsistentRandom>("randomGen");
        private static readonly AccessTools.FieldRef<ResourceGenerator, int> density
            = GameRefs.Field<ResourceGenerator, int>("density");
        private static readonly AccessTools.FieldRef<ResourceGenerator, int> totalResources
            = GameRefs.Field<ResourceGenerator, int>("totalResources");

        private delegate GameObject SpawnTree(ResourceGenerator generator, Vector3 position);
        private static readonly SpawnTree spawnTree = CreateSpawnTree();

        public static void Init()
        {
            Session.Starting += delegate
            {
                processed.Clear();
                forestPasses.Clear();
            };
            WorldGenSettings.Init();
        }

        private static SpawnTree CreateSpawnTree()
        {
            var method = AccessTools.Method(typeof(ResourceGenerator), "SpawnTree");
            // Null when the game method cannot be found, which disables the forest boost.
            return method == null ? null : AccessTools.MethodDelegate<SpawnTree>(method);
        }

        private enum Category { None, Boss, Battle, Chest, Guardian }

        private static Category Classify(GameObject prefab)
        {
            if (prefab == null) return Category.None;
            // Guardian is checked first, so a prefab holding guardian and other shrine parts
            // counts as Guardian; inactive children are searched too.
            if (prefab.GetComponentInChildren<ShrineGuardian>(true) != null) return Category.Guardian;
            if (prefab.GetComponentInChildren<ShrineBoss>(true) != null) return Category.Boss;
            if (prefab.GetComponentInChildren<ShrineInteractable>(true) != null) return Category.Battle;
            if (prefab.GetComponentInChildren<LootContainerInteract>(true) != null) return Category.Chest;
            return Category.None;
        }

        private static float MultiplierFor(Category category)
        {
            switch (category)
            {
                case Category.Boss: return WorldGenSettings.BossShrines;
                case Category.Battle: return WorldGenSettings.BattleShrines;
                case Category.Chest: return WorldGenSettings.LootChests;
                // Guardian and None entries keep weight 1.
                default: return 1f;
            }
        }

        private static float Prepare(StructureSpawner.WeightedSpawn[] list, string owner)
        {
            if (list == null || list.Length == 0) return 1f;

            // Lists holding guardian content stay untouched. Otherwise every entry's
            // weight is scaled by its category multiplier and the growth of the total
            // weight is returned as the spawn factor.
            float[] multipliers = new float[list.Length];
            // Worked example: weights 3 (boss shrine) and 1 (other) with a boss multiplier of 2
            // give vanilla 4 and candidate 7, so effective is 1.75 and the weights become 6 and 1.
            float vanillaWeight = 0f, candidateWeight = 0f;
            bool relevant = false;
            for (int i = 0; i < list.Length; i++)
            {
                Category category = Classify(list[i] == null ? null : list[i].prefab);
                if (category == Category.Guardian)
                    return 1f;
                relevant |= category != Category.None;
                multipliers[i] = MultiplierFor(category);
                if (list[i] != null)
                {
                    // Negative weights count as zero; null entries add nothing but still get a
                    // multiplier slot.
                    vanillaWeight += Mathf.Max(0f, list[i].weight);
                    candidateWeight += Mathf.Max(0f, list[i].weight) * multipliers[i];
                }
            }
            // Lists with no shrine or chest entries, or no positive weight, are left alone.
            if (!relevant || vanillaWeight <= 0f || candidateWeight <= 0f) return 1f;

            float effective = candidateWeight / vanillaWeight;
            // A growth of 0.1% or less, including any net shrink from multipliers below 1, leaves
            // the list untouched and returns 1.
            if (effective <= 1.001f) return 1f;
            // Weights are written back in place, with negatives clamped to zero.
            for (int i = 0; i < list.Length; i++)
                if (list[i] != null)
                    list[i].weight = Mathf.Max(0f, list[i].weight) * multipliers[i];

            Log.Debug("StructureBoost: " + owner + " x" + effective.ToString("0.##", CultureInfo.InvariantCulture));
            return effective;
        }

        [HarmonyPatch(typeof(StructureSpawner), "Start")]
        private static class StructureSpawnerPatch
        {
            private static void Prefix(StructureSpawner __instance)
            {
                // A repeated Start on the same instance returns here, so weights are never
                // multiplied twice.
                if (!processed.Add(__instance.GetInstanceID())) return;
                Log.Guard(nameof(StructureBoost), delegate
                {
                    float effective = Prepare(__instance.structurePrefabs, __instance.name);
                    // For example, 10 shrines with factor 1.6 become 16.
                    __instance.nShrines = Mathf.RoundToInt(__instance.nShrines * effective);
                });
            }
        }

        [HarmonyPatch(typeof(ResourceGenerator), "Start")]
        private static class ResourceGeneratorStartPatch
        {
            private static void Prefix(ResourceGenerator __instance)
            {
                if (spawnTree == null || randomGen == null || density == null || totalResources == null) return;
                // When reflection is missing, no pass count is stored and the game's
                // GenerateForest runs unchanged.
                if (!processed.Add(__instance.GetInstanceID())) return;
                Log.Guard(nameof(StructureBoost), delegate
                {
                    float passes = Prepare(__instance.resourcePrefabs, __instance.name);
                    if (passes > 1.001f)
                        forestPasses[__instance.GetInstanceID()] = passes;
                });
            }
        }

        [HarmonyPatch(typeof(ResourceGenerator), "GenerateForest")]
        private static class GenerateForestPatch
        {
            private static bool Prefix(ResourceGenerator __instance)
            {
                // Generators without a stored pass count, or without map data, fall through to the
                // original method.
                if (__instance == null || !forestPasses.TryGetValue(__instance.GetInstanceID(), out float passes))
                    return true;
                if (__instance.mapGenerator == null || __instance.drawChunks == null) return true;
                try { GenerateForest(__instance, passes); }
                catch (Exception error)
                {
                    Log.PatchFailed("ResourceGenerator.GenerateForest", error);
                    // On failure the original method runs only if no resource lists were created
                    // yet; otherwise what was built is kept.
                    return __instance.resources == null;
                }
                return false;
            }
        }

        // Reimplementation of ResourceGenerator.GenerateForest with a fractional tail.
        private static void GenerateForest(ResourceGenerator g, float passes)
        {
            int seedOffset = g.forceSeedOffset != -1 ? g.forceSeedOffset : ResourceManager.GetNextGenOffset();
            float[,] heights = g.mapGenerator.GeneratePerlinNoiseMap(GameManager.GetSeed());
            float[,] noise = g.mapGenerator.GeneratePerlinNoiseMap(g.noiseData, GameManager.GetSeed() + seedOffset, g.useFalloffMap);
            g.width = heights.GetLength(0);
            g.height = heights.GetLength(1);
            // Centres the grid on the origin: a width of 5 gives left -2, and a height of 5 gives
            // top 2.
            float left = (g.width - 1) / -2f;
            float top = (g.height - 1) / 2f;
            AccessTools.PropertySetter(typeof(ResourceGenerator), "topLeftX").Invoke(g, new object[] { left });
            AccessTools.PropertySetter(typeof(ResourceGenerator), "topLeftZ").Invoke(g, new object[] { top });
            g.resources = new List<GameObject>[g.drawChunks.nChunks];
            for (int i = 0; i < g.resources.Length; i++) g.resources[i] = new List<GameObject>();

            int spawned = 0;
            try
            {
                // At least one full pass always runs. Passes continue past the whole count while
                // fewer than minSpawnAmount were placed, up to 100 passes. For example, passes 2.4
                // gives two full passes plus one over ceil(0.4 × height) rows.
                int wholePasses = Mathf.Max(1, Mathf.FloorToInt(passes));
                for (int pass = 0; pass < wholePasses || (spawned < g.minSpawnAmount && pass < 100); pass++)
                    spawned += Pass(g, heights, noise, left, top, g.height);
                float fraction = passes - Mathf.Floor(passes);
                if (fraction > 0.001f)
                    spawned += Pass(g, heights, noise, left, top, Mathf.CeilToInt(g.height * fraction));
            }
            catch (Exception error)
            {
                // An error stops further passes, but what was already spawned is still registered
                // below.
                Log.Error("Boosted world generation stopped early at '" + g.name + "': " + error);
            }

            // The counts and chunk setup run even after a failure, so the chunks match the filled
            // lists.
            totalResources(g) = spawned;
            g.drawChunks.InitChunks(g.resources);
            g.drawChunks.totalTrees = spawned;
        }

        private static int Pass(ResourceGenerator g, float[,] heights, float[,] noise, float left, float top, int rows)
        {
            // Uses the generator's own random stream, so each pass continues the same sequence and
            // draws fresh values.
            ConsistentRandom rng = randomGen(g);
            int step = Mathf.Max(1, density(g));
            int spawned = 0;
            // rows limits a partial pass to the top rows; density sets the grid step, at least 1.
            for (int row = 0; row < g.height && row < rows; row += step)
                for (int col = 0; col < g.width; col += step)
                {
                    if (heights[col, row] < g.minSpawnHeight || heights[col, row] > g.maxSpawnHeight) continue;
                    if (noise[col, row] < g.spawnThreshold) continue;
                    // Chance rises linearly from 0 at the threshold to 1 at noise 1. With
                    // threshold 0.6 and noise 0.8 it is 0.5, and the tree spawns only when the
                    // curve's value for the random draw exceeds 0.5.
                    float chance = (noise[col, row] - g.spawnThreshold) / (1f - g.spawnThreshold);
                    if (g.noiseDistribution.Evaluate((float)rng.NextDouble()) <= 1f - chance) continue;
                    // The grid point is scaled to world units and cast down from height 100 ×
                    // worldScale; points that hit no ground within 1200 units are skipped.
                    Vector3 position = new Vector3(left + col, 100f, top - row) * g.worldScale;
                    position += new Vector3(rng.Next(-g.randPos, g.randPos), 0f, rng.Next(-g.randPos, g.randPos));
                    if (!Physics.Raycast(position, Vector3.down, out RaycastHit hit, 1200f)) continue;
                    position.y = hit.point.y;
                    // The chunk index is clamped to the last chunk.
                    int chunk = Mathf.Min(g.drawChunks.FindChunk(col, row), g.drawChunks.nChunks - 1);
                    g.resources[chunk].Add(spawnTree(g, position));
                    spawned++;
                }
            return spawned;
        }
    }
}
