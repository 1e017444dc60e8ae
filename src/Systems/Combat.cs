/*
 * Routes the mod's own damage and hooks the game's hit, damage and kill handlers with Harmony.
 * Deal scales a base value by config, a cached strength multiplier, a random spread and crit, then
 * Strike calls the mob's Hit with MagicHit raised. The hit postfix turns crits into set bonus
 * procs and Starlight Prism jumps, the damage prefix applies immunity, absorption and the Phoenix
 * revive, and the kill postfix applies Void Siphon. Init subscribes the strength cache reset to
 * session start.
 */
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckAscendant.Systems
{
    public static class Combat
    {
        /// <summary>True while one of the mod's own hits lands.</summary>
        public static bool MagicHit { get; private set; }

        /// <summary>
        /// Shared scratch lists, areaTargets for DealAround and chainTargets for the crit jump, so
        /// no list is allocated per hit.
        /// </summary>
        private static readonly List<HitableMob> areaTargets = new List<HitableMob>(32);

        public static void Init()
        {
            Session.Starting += () => strengthUntil = 0f;
        }

        private static readonly List<HitableMob> chainTargets = new List<HitableMob>(32);

        private static float strengthUntil;
        private static float cachedStrength = 1f;
        /// <summary>
        /// Set while OnCrit strikes a second mob, so a nested crit callback cannot start another
        /// jump.
        /// </summary>
        private static bool chaining;

        /// <summary>
        /// The strength multiplier is re-read from PowerupInventory at most every half second;
        /// zeroing strengthUntil forces a fresh read on the next access.
        /// </summary>
        private static float Strength
        {
            get
            {
                if (Time.time > strengthUntil)
                {
                    cachedStrength = PowerupInventory.Instance != null ? PowerupInventory.Instance.GetStrengthMultiplier() : 1f;
                    strengthUntil = Time.time + 0.5f;
                }
                return cachedStrength;
            }
        }

        /// <summary>
        /// The base damage is scaled by the configured ability multiplier, the player's strength,
        /// a spread of ten percent either way and a 2x crit chance roll. Lifesteal heals half its
        /// usual share on top.
        /// </summary>
        public static int Deal(HitableMob mob, float baseDamage, HitEffect look = HitEffect.None)
        {
            // Nothing is dealt and 0 returned for a missing or dead mob, or when the powerup
            // inventory does not exist.
            if (mob == null || mob.hp <= 0 || PowerupInventory.Instance == null) return 0;
            bool crit = UnityEngine.Random.value < PowerupInventory.Instance.GetCritChance();
            // Example: 260 base, multiplier 1, strength 1.5, a roll of 1.0 and a crit give 260 ×
            // 1.5 × 2 = 780.
            float damage = baseDamage * ModConfig.AbilityDamageMultiplier.Value * Strength
                * UnityEngine.Random.Range(0.9f, 1.1f) * (crit ? 2f : 1f);
            // Rounded and floored at 1 so a tiny multiplier still registers a hit.
            int final = Mathf.Max(1, Mathf.RoundToInt(damage));
            // A crit replaces the requested look with the critical effect, which is what the hit
            // postfix listens for.
            Strike(mob, final, crit ? HitEffect.Critical : look);
            float lifesteal = PowerupInventory.Instance.GetLifestealMultiplier();
            if (lifesteal > 0f && PlayerStatus.Instance != null)
            {
                // With a 0.2 multiplier, 780 damage heals ceil(780 × 0.2 × 0.5) = 78.
                PlayerStatus.Instance.Heal(Mathf.CeilToInt(final * lifesteal * 0.5f));
            }
            if (crit) PowerupInventory.Instance.StartJuice();
            return final;
        }

        /// <summary>Every living mob in a radius, each taking the full damage.</summary>
        public static int DealAround(Vector3 center, float radius, float baseDamage, HitEffect look = HitEffect.None)
        {
            GameRefs.CollectMobs(center, radius, areaTargets);
            for (int i = 0; i < areaTargets.Count; i++) Deal(areaTargets[i], baseDamage, look);
            // The count covers every mob collected, including any that Deal skipped.
            return areaTargets.Count;
        }

        private static void Strike(HitableMob mob, int damage, HitEffect look)
        {
            // The previous value is restored in finally, so nested strikes keep the flag raised
            // until the outermost returns and an exception does not leave it set.
            bool previous = MagicHit;
            MagicHit = true;
            try { mob.Hit(damage, 1f, (int)look, GameRefs.BodyCenter(mob), 0); }
            finally { MagicHit = previous; }
        }

        /// <summary>
        /// Every crit on a mob feeds the set bonuses; with Starlight Prism it also jumps to the
        /// mob nearest to the struck one. Once per crit, guarded by the chaining flag.
        /// </summary>
        [HarmonyPatch(typeof(HitableMob), "Hit")]
        private static class MobHitPatch
        {
            private static void Postfix(HitableMob __instance, int damage, int hitEffect, int hitWeaponType)
            {
                // Only positive critical hits with a non-negative weapon type continue, and only
                // while a game session runs; the effects then run through Log.Guard.
                if (__instance == null || hitEffect != (int)HitEffect.Critical || hitWeaponType < 0 || damage <= 0) return;
                if (!Session.InGame) return;
                Log.Guard("Crit effects", () => OnCrit(__instance, damage));
            }
        }

        private static void OnCrit(HitableMob mob, int damage)
        {
            // Set bonuses see every crit, even when the prism jump is skipped.
            SetBonuses.OnCrit(damage);
            int charms = CharmRegistry.Owned(CharmRegistry.StarlightPrism);
            if (charms <= 0 || chaining) return;
            chaining = true;
            try
            {
                HitableMob nearest = null;
                float best = float.MaxValue;
                // The nearest other mob within 14 units of the struck one, by squared distance,
                // receives the jump.
                GameRefs.CollectMobs(mob.transform.position, 14f, chainTargets);
                foreach (HitableMob candidate in chainTargets)
                {
                    float d = (candidate.transform.position - mob.transform.position).sqrMagnitude;
                    if (candidate == mob || d >= best) continue;
                    best = d;
                    nearest = candidate;
                }
                // A jump to a neighbour carries 40 percent of the crit, a fallback onto the same
                // mob 20 percent, plus 10 percent per extra charm, capped at the full crit: three
                // charms and a neighbour give 0.6, so a 500 crit jumps for 300.
                float fraction = (nearest != null ? 0.4f : 0.2f) + 0.1f * (charms - 1);
                Vector3 from = GameRefs.BodyCenter(mob) + Vector3.up * 2f;
                if (nearest == null) nearest = mob;
                PlayerFx.Play(PlayerFxKind.Star, from, GameRefs.BodyCenter(nearest));
                // Strike is called directly, so the jump skips Deal's multipliers, crit roll and
                // lifesteal.
                Strike(nearest, Mathf.Max(1, Mathf.RoundToInt(damage * Mathf.Min(1f, fraction))), HitEffect.Burn);
            }
            finally { chaining = false; }
        }

        /// <summary>
        /// Apart from drowsiness, immunity blocks a hit and the set bonuses absorb part of it;
        /// a blow that would still kill tries the Phoenix revive.
        /// </summary>
        [HarmonyPatch(typeof(PlayerStatus), "HandleDamage")]
        private static class PlayerDamagePatch
        {
            private static bool Prefix(PlayerStatus __instance, ref int damageTaken, int damageType)
            {
                int original = damageTaken;
                try
                {
                    // Zero damage, a dead player or no player movement leaves the game's handler
                    // to run untouched.
                    if (__instance == null || damageTaken <= 0 || __instance.IsPlayerDead() || PlayerMovement.Instance == null)
                    {
                        return true;
                    }
                    // Drowsiness damage bypasses both immunity and set bonus absorption.
                    if (damageType != (int)DamageType.Drowsiness)
                    {
                        if (StatusEffects.Invulnerable)
                        {
                            FloatingText.Show(InFrontOfPlayer(), "IMMUNE", Color.white, 0.8f);
                            // Returning false skips the game's HandleDamage, so the hit never
                            // lands.
                            return false;
                        }
                        damageTaken = SetBonuses.Absorb(damageTaken);
                        if (damageTaken <= 0) return false;
                    }
                    // The game applies the hit unless it would use up health plus shield; then a
                    // successful revive cancels it. Example: 40 health and 10 shield against 60
                    // damage reach 50, so Phoenix is tried.
                    return damageTaken < __instance.hp + __instance.shield || !Charms.TryRevive(__instance);
                }
                catch (Exception e)
                {
                    Log.PatchFailed("PlayerStatus.HandleDamage", e);
                    // On any failure the original damage is put back and the game's handler runs
                    // with it.
                    damageTaken = original;
                    return true;
                }
            }
        }

        /// <summary>Void Siphon: every mob kill restores a little health and trims the cooldowns.</summary>
        [HarmonyPatch(typeof(PlayerStatus), "AddKill")]
        private static class KillPatch
        {
            private static void Postfix(PlayerStatus __instance, Mob mob)
            {
                try
                {
                    if (__instance == null || !Session.LocalPlayerAlive) return;
                    int charms = CharmRegistry.Owned(CharmRegistry.VoidSiphon);
                    if (charms <= 0) return;
                    // Example: one charm and 100 maximum health heal ceil(100 × 0.05) = 5, and
                    // cooldowns lose 1 second, rising by half a second per charm to the 3 second
                    // cap at five charms.
                    int heal = Mathf.CeilToInt(__instance.maxHp * (0.03f + 0.02f * charms));
                    __instance.Heal(heal);
                    Cooldowns.ReduceAll(Mathf.Min(3f, 0.5f + 0.5f * charms));
                    if (mob != null) PlayerFx.Play(PlayerFxKind.Siphon, GameRefs.BodyCenter(mob), PlayerMovement.Instance.transform.position);
                }
                catch (Exception e)
                {
                    Log.PatchFailed("PlayerStatus.AddKill", e);
                }
            }
        }

        public static Vector3 InFrontOfPlayer()
        {
            // Floating text goes 4 units ahead of the camera; without a camera it sits 2 units
            // above the player, and with no player at the world origin.
            Transform cam = PlayerMovement.Instance != null ? PlayerMovement.Instance.playerCam : null;
            if (cam == null) return PlayerMovement.Instance != null ? PlayerMovement.Instance.transform.position + Vector3.up * 2f : Vector3.zero;
            return cam.position + cam.forward * 4f + Vector3.up * 0.2f;
        }
    }
}
