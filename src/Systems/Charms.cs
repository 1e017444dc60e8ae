/*
 * Handles the Phoenix Ember charm's rescue from a killing blow, called by the player damage patch
 * in Combat.
 */
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Systems
{
    public static class Charms
    {
        private const float NovaRadius = 12f;
        private const float NovaDamage = 300f;
        private const float ReviveHealth = 0.35f;

        /// <summary>Phoenix: on a killing blow, part of the health back, a short immunity and a burst, once per cooldown.</summary>
        public static bool TryRevive(PlayerStatus status)
        {
            int owned = CharmRegistry.Owned(CharmRegistry.PhoenixEmber);
            if (owned <= 0 || !Cooldowns.Phoenix.Ready) return false;
            // Each extra charm shortens the cooldown by 15 percent: with a 300 second setting, two
            // charms give 300 × 0.85 = 255 seconds.
            Cooldowns.Phoenix.Start(ModConfig.PhoenixCooldown.Value * Mathf.Pow(0.85f, owned - 1));
            // Health is set, not added, to 35 percent of maximum and never below 1.
            status.hp = Mathf.Max(1f, status.maxHp * ReviveHealth);
            StatusEffects.Protect(1.5f);
            Vector3 at = PlayerMovement.Instance.transform.position;
            PlayerFx.Play(PlayerFxKind.Phoenix, at, at);
            Combat.DealAround(at, NovaRadius, NovaDamage);
            FloatingText.Show(Combat.InFrontOfPlayer(), "REBORN!", Cooldowns.Phoenix.Accent, 1.4f);
            // True tells the damage patch to drop the killing hit.
            return true;
        }
    }
}
