using HarmonyLib;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// Spawns archetype creatures through the game's own mob spawner, and decodes what the
    /// client does with them. Only the host creates mobs: the others follow once the spawn
    /// packet arrives.
    /// </summary>
    public static class EliteSpawner
    {
        // SpawnMob has no spare parameters, so the archetype (kind, scale, damage) rides
        // inside guardianType.
        private const int KindUnit = 100000000;
        /// <summary>
        /// Layout: (kind + 1) x 100000000 + scale x 100 x 100000 + damage x 100. Example:
        /// InfernoLord (4), scale 1.5, damage 2 gives 500000000 + 15000000 + 200 = 515000200.
        /// </summary>
        private const int ScaleUnit = 100000;

        /// <summary>
        /// Host only. Returns the new mob id, or -1 when nothing was spawned.
        /// </summary>
        public static int Spawn(ArchetypeDef def, Vector3 position, Mob.BossType bossType = Mob.BossType.BossShrine)
        {
            if (!LocalClient.serverOwner || def == null || MobManager.Instance == null
                || MobSpawner.Instance == null || def.Mob == null) return -1;

            // Snap onto the ground when it is near.
            if (GameRefs.GroundAt(position, out var ground, out _) && Mathf.Abs(ground.y - position.y) < 25f)
                position = ground + Vector3.up * 0.2f;

            // Raid bosses scale with the party, mini bosses with the day and the party.
            var raid = def.Kind == ArchetypeKind.VoidSovereign;
            // Ordinary archetypes keep their base health. Mini boss example: day 12, factor 1,
            // four living players gives 2.75 x 1.45 ≈ 3.99 times Def.Health.
            var health = def.Health * (raid ? RaidHealth() : def.IsMiniBoss ? MiniBossHealth() : 1f);
            // Anything that is not a mini boss uses the raid damage factor.
            var damage = def.IsMiniBoss ? ModConfig.MiniBossDamageMultiplier.Value : ModConfig.RaidBossDamageMultiplier.Value;

            var mobId = MobManager.Instance.GetNextId();
            // Encode clamps scale to 0.10–9.99 and damage to 0.01–999.99, so larger or smaller
            // values arrive clamped.
            var guardianType = Encode(def.Kind, ModConfig.MiniBossScale.Value * def.Scale, damage);
            MobSpawner.Instance.ServerSpawnNewMob(mobId, def.Mob.id, position, 1f, health, bossType, guardianType);

            Log.Debug("Spawned " + def.Name + " (mob " + mobId + ") at " + position + ", health x" + health);
            return mobId;
        }

        // Day curve times the configured factor, growing per living player.
        private static float MiniBossHealth()
        {
            // With no living players the count is taken as one. One player gives 1.0, four give
            // 1.45.
            return HealthCurve()
                 * ModConfig.MiniBossHpMultiplier.Value
                 * (0.85f + 0.15f * Mathf.Max(1, GameRefs.LivingPlayers()));
        }

        private static float RaidHealth()
        {
            // One player gives 1.0, four give 2.5.
            return ModConfig.RaidBossHpMultiplier.Value * (0.5f + 0.5f * Mathf.Max(1, GameRefs.LivingPlayers()));
        }

        // Health factor by day, stepping on days 10 and 15.
        private static float HealthCurve()
        {
            var day = Session.Day;
            // The factor falls as days pass: 3.75 before day 10, 2.75 up to day 14, then 2.
            return day >= 15 ? 2f : day >= 10 ? 2.75f : 3.75f;
        }

        public static int Encode(ArchetypeKind kind, float scale, float damage)
        {
            // Each field stays below the next unit (999 x 100000 < 100000000, 99999 < 100000), so
            // fields never carry into each other. Kind ordinals up to 19 fit in an int.
            return ((int)kind + 1) * KindUnit
                 + Mathf.Clamp(Mathf.RoundToInt(scale * 100f), 10, 999) * ScaleUnit
                 + Mathf.Clamp(Mathf.RoundToInt(damage * 100f), 1, 99999);
        }

        private static bool TryDecode(int code, out ArchetypeKind kind, out float scale, out float damage)
        {
            kind = ArchetypeKind.InfernoLord; scale = 1f; damage = 1f;
            // Smaller codes are ordinary guardian types, not archetype mobs.
            if (code < KindUnit) return false;
            kind = (ArchetypeKind)(code / KindUnit - 1);
            // Integer division drops the damage digits before the scale becomes a float.
            scale = (code % KindUnit) / ScaleUnit / 100f;
            damage = (code % ScaleUnit) / 100f;
            return true;
        }

        /// <summary>
        /// Runs on EVERY client when a mob object is created: the host's own spawn and the
        /// packet others receive.
        /// </summary>
        [HarmonyPatch(typeof(MobSpawner), nameof(MobSpawner.SpawnMob))]
        private static class SpawnMobPatch
        {
            // An archetype code must never reach the game as a real guardian type.
            // The original value is kept for the postfix.
            private static void Prefix(ref int guardianType, out int __state)
            {
                __state = guardianType;
                if (guardianType >= KindUnit) guardianType = -1;
            }

            // Postfix so HitableMob etc. exist.
            private static void Postfix(int mobId, int __state)
            {
                try
                {
                    // Ordinary spawns and mobs missing from the manager are left alone.
                    if (!TryDecode(__state, out var kind, out var scale, out var damage) || MobManager.Instance == null
                        || MobManager.Instance.mobs == null || !MobManager.Instance.mobs.TryGetValue(mobId, out var mob) || mob == null) return;

                    var def = Archetypes.Get(kind);
                    // A kind this client does not know leaves the mob ordinary here.
                    if (def == null) { Log.Warn("Unknown archetype " + (int)kind + " (different mod version in the lobby?)"); return; }

                    // Never attach twice.
                    if (mob.GetComponent<EliteMob>() != null) return;

                    Log.Guard("Creating " + def.Name, () => mob.gameObject.AddComponent<EliteMob>().Setup(mob, def, scale, damage));
                }
                catch (System.Exception e) { Log.PatchFailed("MobSpawner.SpawnMob", e); }
            }
        }
    }
}
