/*
 * Computes three host-side multipliers, for mob health, mob damage and mob loot, and feeds them
 * into the game through Harmony patches. Once a second on the host, Recalculate turns the days
 * past the configured start day and the average gear tier above 2 into clamped scales. It then
 * multiplies in the endless-mode factors. The gear tier comes from each living player's armor and
 * from the highest weapon damage the WeaponInHand patch has seen them hold. All state is static
 * and is cleared when a session starts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using MuckAscendant.Core;
using MuckAscendant.Systems.PostGame;

namespace MuckAscendant.Systems
{
    // Scales late-game mobs from the day count and the living players' average gear tier.
    public sealed class ProgressionScaler : MonoBehaviour
    {
        /// <summary>
        /// Tiers come from dividing armor by 11 and weapon damage by 30, each capped at 6; the
        /// first 2 tiers of the average add no scaling.
        /// </summary>
        public const float MaxTier = 6f;
        private const float FreeTier = 2f;
        private const float ArmorPerTier = 11f;
        private const float DamagePerTier = 30f;

        /// <summary>
        /// Best attack damage seen per client id; it only ever rises within a session, so swapping
        /// to a weaker weapon does not lower a player's tier.
        /// </summary>
        private static readonly Dictionary<int, int> bestWeapon = new Dictionary<int, int>();
        private static float nextUpdate;

        public static float GearTier { get; private set; }
        public static float Health { get; private set; } = 1f;
        public static float Damage { get; private set; } = 1f;
        // Mob loot drop multiplier.
        public static float Loot { get; private set; } = 1f;

        private void Awake()
        {
            Session.Starting += ResetState;
        }

        private static void ResetState()
        {
            bestWeapon.Clear();
            GearTier = 0f;
            Health = Damage = Loot = 1f;
            nextUpdate = 0f;
        }

        private void Update()
        {
            // Unscaled time keeps the one-second throttle running even when the game's time scale
            // changes.
            if (Time.unscaledTime < nextUpdate)
            {
                return;
            }
            nextUpdate = Time.unscaledTime + 1f;

            if (Session.IsHost && Session.InGame)
            {
                Recalculate();
            }
        }

        public static void Recalculate()
        {
            GearTier = AverageTier();

            bool scaling = ModConfig.ScalingEnabled.Value && GameManager.gameSettings.gameMode == GameSettings.GameMode.Survival;
            // Outside Survival, or with scaling off, days and tiers are zero, so the three clamps
            // below give 1 and only the endless factors remain. Example: with start day 5 on day 9
            // and a gear tier of 3, days is 4 and tiers is 1.
            float days = scaling ? Mathf.Max(0, Session.Day - ModConfig.ScalingStartDay.Value) : 0f;
            float tiers = scaling ? Mathf.Max(0f, GearTier - FreeTier) : 0f;

            // The lower bound of 1 keeps each scale at normal or above whatever the config rates
            // are; the endless factors are applied after the clamp, so they can push a value past
            // the configured maximum.
            Health = Mathf.Clamp(1f + days * ModConfig.HpPerDay.Value + tiers * ModConfig.HpPerGearTier.Value, 1f, ModConfig.MaxHpScale.Value);
            Damage = Mathf.Clamp(1f + days * ModConfig.DamagePerDay.Value + tiers * ModConfig.DamagePerGearTier.Value, 1f, ModConfig.MaxDamageScale.Value);
            Loot = Mathf.Clamp(1f + days * ModConfig.LootPerDay.Value + tiers * ModConfig.LootPerGearTier.Value, 1f, ModConfig.MaxLootScale.Value);

            Health *= EndlessMode.HealthFactor;
            Damage *= EndlessMode.DamageFactor;
            Loot *= EndlessMode.LootFactor;
        }

        // Average of each living player's armor tier and best-weapon tier.
        private static float AverageTier()
        {
            float total = 0f;
            int counted = 0;
            if (GameManager.players == null || Server.clients == null)
            {
                return 0f;
            }

            foreach (PlayerManager manager in GameManager.players.Values)
            {
                Client client;
                if (manager == null || manager.dead || !Server.clients.TryGetValue(manager.id, out client) || client == null || client.player == null)
                {
                    continue;
                }

                int weapon;
                bestWeapon.TryGetValue(manager.id, out weapon);
                // Example: 33 armor gives tier 3 and a best weapon of 90 damage gives tier 3, so
                // this player adds 3; a player with no recorded weapon adds only half their armor
                // tier.
                float armorTier = Mathf.Clamp(client.player.totalArmor / ArmorPerTier, 0f, MaxTier);
                float weaponTier = Mathf.Clamp(weapon / DamagePerTier, 0f, MaxTier);
                total += (armorTier + weaponTier) * 0.5f;
                counted++;
            }

            // With no living, connected players the tier is 0 rather than a division by zero.
            if (counted <= 0)
            {
                return 0f;
            }
            return total / counted;
        }

        [HarmonyPatch(typeof(ServerSend), "WeaponInHand")]
        private static class WeaponPatch
        {
            private static void Postfix(int fromClient, int objectID)
            {
                try
                {
                    InventoryItem item;
                    if (ItemManager.Instance == null || !ItemManager.Instance.allItems.TryGetValue(objectID, out item) || item == null)
                    {
                        return;
                    }

                    int previous;
                    // The first sighting of a client stores the damage even if it is 0 or lower;
                    // after that, only a strictly higher value replaces it.
                    if (!bestWeapon.TryGetValue(fromClient, out previous) || item.attackDamage > previous)
                    {
                        bestWeapon[fromClient] = item.attackDamage;
                    }
                }
                catch (Exception error)
                {
                    Log.PatchFailed("ServerSend.WeaponInHand", error);
                }
            }
        }

        [HarmonyPatch(typeof(MobSpawner), "ServerSpawnNewMob")]
        private static class HealthPatch
        {
            private static void Prefix(MobSpawner __instance, int mobType, ref float bossMultiplier)
            {
                try
                {
                    // Skipped when there is no extra health, and skipped for passive mobs, so
                    // passive spawns keep their normal health.
                    if (Health <= 1f || __instance == null || __instance.allMobs == null || mobType < 0 || mobType >= __instance.allMobs.Length)
                    {
                        return;
                    }

                    MobType type = __instance.allMobs[mobType];
                    if (type != null && type.behaviour != MobType.MobBehaviour.Passive)
                    {
                        // Apply a non-stacking multiplier for this spawn only.
                        bossMultiplier *= Health;
                    }
                }
                catch (Exception error)
                {
                    Log.PatchFailed("MobSpawner.ServerSpawnNewMob", error);
                }
            }
        }

        [HarmonyPatch(typeof(GameManager), "MobDamageMultiplier")]
        private static class DamagePatch
        {
            private static void Postfix(ref float __result)
            {
                // A zero or negative scale is ignored, so mob damage is never wiped out or flipped
                // in sign.
                if (Damage > 0f)
                {
                    __result *= Damage;
                }
            }
        }

        // Clamped to at most ten times the normal loot.
        [HarmonyPatch(typeof(LootExtra), "DropMobLoot")]
        private static class LootPatch
        {
            private static void Prefix(ref float buffMultiplier)
            {
                // The floor of 1 means an endless factor below 1 cannot reduce drops.
                buffMultiplier *= UnityEngine.Mathf.Clamp(Loot, 1f, 10f);
            }
        }
    }
}
