using HarmonyLib;
using UnityEngine;
using MuckAscendant.Core;

namespace MuckAscendant.Systems
{
    // Timed status effects on the local player - invulnerability, slow and speed surge.
    //
    // Deliberately a single global (not per-player): every caller targets the local player.
    public static class StatusEffects
    {
        private static float slowUntil;
        private static float surgeUntil;
        private static float invulnerableUntil;

        // Multiplied onto the game's own speed multiplier.
        private static float slowFactor = 1f;
        private static float surgeFactor = 1f;

        public static void Init()
        {
            Session.Starting += Clear;
        }

        public static bool Invulnerable
        {
            get { return Time.time < invulnerableUntil; }
        }

        public static bool Slowed
        {
            get { return Time.time < slowUntil; }
        }

        public static bool Surging
        {
            get { return Time.time < surgeUntil; }
        }

        private static float SpeedFactor
        {
            // For example, a 0.5 slow during a 1.3 surge gives 0.65.
            get { return (Slowed ? slowFactor : 1f) * (Surging ? surgeFactor : 1f); }
        }

        public static void Slow(float factor, float seconds)
        {
            // Overlapping slows keep the strongest factor and the latest end time. Once a slow has
            // ended, the next one replaces the factor outright.
            slowFactor = Slowed ? Mathf.Min(slowFactor, factor) : factor;
            slowUntil = Mathf.Max(slowUntil, Time.time + seconds);
        }

        // Astral set reward - a short speed boost that composes with Slow by multiplication.
        public static void Surge(float extraSpeed, float seconds)
        {
            // A new surge replaces both the factor and the end time, so a shorter surge can cut a
            // longer one short.
            surgeFactor = 1f + extraSpeed;
            surgeUntil = Time.time + seconds;
        }

        public static void Protect(float seconds)
        {
            // This only ever extends, never shortens.
            invulnerableUntil = Mathf.Max(invulnerableUntil, Time.time + seconds);
        }

        private static void Clear()
        {
            invulnerableUntil = surgeUntil = slowUntil = 0f;
            slowFactor = surgeFactor = 1f;
        }

        // Composes this file's speed effects with the game's own speed multiplier.
        [HarmonyPatch(typeof(PowerupInventory), "GetSpeedMultiplier")]
        private static class SpeedPatch
        {
            private static void Postfix(ref float __result)
            {
                float factor = SpeedFactor;
                // A zero, negative or NaN factor would freeze or corrupt movement, so it is
                // skipped.
                if (factor > 0f && !float.IsNaN(factor))
                {
                    __result *= factor;
                }
            }
        }
    }
}
