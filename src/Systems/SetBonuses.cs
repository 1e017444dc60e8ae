using System;
using HarmonyLib;
using UnityEngine;
using Steamworks;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.UI;

namespace MuckAscendant.Systems
{
    // Wearing the full Astral set grants an Aegis shield nova when hit and a Surge of lifesteal
    // and speed on crits. The set state is recomputed by a Harmony postfix on the game's own
    // armor set check.
    //
    // The Aegis shield lives on the local client and only absorbs the local player's incoming damage.
    public static class SetBonuses
    {
        private static readonly Color aegisColor = new Color(0.62f, 0.85f, 1f);

        private const float NovaRadius = 9f;
        private const float ShieldSeconds = 6f;

        // Astral Surge's lifesteal restores at most this much per crit - a mass-projectile weapon
        // criting on every shot must not be able to undo the set's whole system of balance.
        private const int MaxHealPerCrit = 25;

        private static int shield;
        private static float shieldUntil;
        private static float nextSurgeText;

        // True while the full Astral set is worn.
        public static bool AstralActive { get; private set; }

        // Remaining Aegis Nova shield headroom (0 once it has expired or been used up).
        public static int Shield
        {
            // The shield expires by time even if it is not used up. The stored value stays, but it
            // reads as 0.
            get { return Time.time < shieldUntil ? shield : 0; }
        }

        public static void Init()
        {
            // Set state and shield reset with each session.
            Session.Starting += delegate
            {
                AstralActive = false;
                shield = 0;
                shieldUntil = nextSurgeText = 0f;
            };
        }

        // Triggers the Aegis nova first when it is ready, then returns the damage that should
        // still land once the shield has soaked what it can.
        public static int Absorb(int damage)
        {
            // The nova fires on the hit that finds it ready, so the new shield soaks that same
            // hit.
            if (AstralActive && Cooldowns.Aegis.Ready)
            {
                TriggerAegis();
            }

            int remaining = Shield;
            if (remaining <= 0)
            {
                return damage;
            }

            // For example, a 30 shield against 45 damage soaks 30 and lets 15 through. The shield
            // is then empty and the shatter sound plays.
            int soaked = Mathf.Min(remaining, damage);
            shield = remaining - soaked;
            FloatingText.Show(Combat.InFrontOfPlayer(), "ABSORBED " + soaked, aegisColor, 0.9f);
            if (shield <= 0)
            {
                Sfx.PlayFlat(Sfx.Shatter, 0.35f, 1.6f);
            }
            return damage - soaked;
        }

        private static void TriggerAegis()
        {
            Cooldowns.Aegis.Start(ModConfig.AegisCooldown.Value);
            // The shield is granted before the null check below. It still applies when there is no
            // player movement instance, but then the visual and nova damage are skipped.
            shield = Mathf.RoundToInt(ModConfig.AegisShield.Value);
            shieldUntil = Time.time + ShieldSeconds;

            if (PlayerMovement.Instance == null)
            {
                return;
            }

            Vector3 origin = PlayerMovement.Instance.transform.position;
            PlayerFx.Play(PlayerFxKind.Aegis, origin, origin);
            Combat.DealAround(origin, NovaRadius, ModConfig.AegisNovaDamage.Value, HitEffect.Electricity);
        }

        // Called on each critical hit: while the set is worn, heals a capped share of the damage
        // dealt and grants a short burst of extra speed.
        public static void OnCrit(int damage)
        {
            if (!AstralActive || PlayerStatus.Instance == null)
            {
                return;
            }

            // For example, 120 damage at 0.1 lifesteal heals 12, while 400 damage would heal 40
            // but is capped at 25. Rounding up means any positive crit with positive lifesteal
            // heals at least 1.
            int heal = Mathf.Min(MaxHealPerCrit, Mathf.CeilToInt(damage * ModConfig.SurgeLifesteal.Value));
            if (heal > 0)
            {
                PlayerStatus.Instance.Heal(heal);
            }

            // The surge refreshes on every crit, even when the text below is throttled.
            StatusEffects.Surge(ModConfig.SurgeSpeed.Value, ModConfig.SurgeDuration.Value);

            // A mass-projectile weapon crits near-continuously - un-throttled, this would blanket the
            // screen in floating numbers and play the chime on every single shot.
            if (Time.time < nextSurgeText)
            {
                return;
            }
            // At most one popup every 1.5 s. It shows only the heal of the crit that produced it.
            nextSurgeText = Time.time + 1.5f;
            FloatingText.Show(Combat.InFrontOfPlayer(), "SURGE +" + heal, new Color(0.5f, 1f, 0.7f), 0.75f);
            Sfx.PlayFlat(Sfx.Whoosh, 0.3f, 1.7f);
        }

        [HarmonyPatch(typeof(PlayerStatus), "CheckArmorSetBonus")]
        private static class SetCheckPatch
        {
            private static void Postfix(PlayerStatus __instance)
            {
                try
                {
                    // Recomputed from scratch every time rather than latched.
                    bool active = __instance != null && PhasiumSet.IsFullSet(AstralContent.Armor, __instance.armor);
                    // Announce the completion only on the false-to-true edge, not on every check.
                    if (active && !AstralActive && Session.InGame)
                    {
                        // Outside a game the state still updates, but without the announcement.
                        FloatingText.Show(Combat.InFrontOfPlayer(), "ASTRAL SET COMPLETE", aegisColor, 1f);
                        Sfx.PlayFlat(Sfx.Reward, 0.7f, 1.1f);
                    }
                    AstralActive = active;
                }
                catch (Exception error)
                {
                    Log.PatchFailed("PlayerStatus.CheckArmorSetBonus (Astral)", error);
                }
            }
        }
    }
}
