using System;
using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Systems
{
    /// <summary>
    /// Right-mouse actions for the four equipment legendaries, the charm selection for the Void Heart and the spawn items.
    /// </summary>
    public sealed class WeaponAbilities : MonoBehaviour
    {
        public static WeaponAbilities Instance { get; private set; }
        /// <summary>
        /// A full dash covers 16 units in 0.2 s, which is 80 units per second. A shorter path keeps
        /// the same 0.2 s, so it moves more slowly.
        /// </summary>
        private const float DashDistance = 16f, DashSeconds = 0.2f, DashRadius = 3.2f;
        private const float DashDamage = 330f;
        private void Awake()
        {
            Instance = this;
            // A dash still running when a match starts is dropped, so FixedUpdate does not push
            // the new character.
            Session.Starting += () => { dashUntil = 0f; };
        }

        /// <summary>Item id in the active hotbar slot, -1 when there is none.</summary>
        private static int HeldId =>
            Hotbar.Instance != null && Hotbar.Instance.currentItem != null ? Hotbar.Instance.currentItem.id : -1;
        /// <summary>
        /// Items are matched by id. A null item never matches, even when nothing is held and HeldId
        /// is -1.
        /// </summary>
        private static bool Holds(InventoryItem item) => item != null && HeldId == item.id;

        /// <summary>Cooldown of the action the held item has (read-only id checks, never throws).</summary>
        public static Cooldown HeldCooldown
        {
            get
            {
                // Only these four items have a cooldown. Any other held item gives null, and
                // UseHeld then does nothing.
                if (Holds(AstralContent.Cleaver)) return Cooldowns.Cleaver;
                if (Holds(AstralContent.Scepter)) return Cooldowns.Scepter;
                if (Holds(AstralContent.EclipseBlade)) return Cooldowns.Eclipse;
                if (Holds(EnderContent.Wyrmfang)) return Cooldowns.Wyrmfang;
                return null;
            }
        }
        /// <summary>
        /// No ability while dead, paused (timeScale 0) or with any menu or other UI open, so clicks
        /// on menus never fire one.
        /// </summary>
        private static bool CanAct =>
            Session.LocalPlayerAlive && Time.timeScale > 0f &&
            OtherInput.Instance != null && !OtherInput.Instance.OtherUiActive() && !OtherInput.Instance.IsAnyMenuOpen();
        private void Update()
        {
            if (Input.GetKeyDown(InputManager.rightClick) && CanAct) UseHeld();
        }

        /// <summary>The item in the active slot does something for the local player right now. False when nothing usable.</summary>
        public bool UseHeld()
        {
            // The spendable items go first. They have no cooldown and use up one of the item
            // instead.
            if (Holds(AstralContent.VoidHeart)) return ConsumeHeart();
            if (Holds(AstralContent.VoidSigil)) return UseSigil();
            if (Holds(EnderContent.AbyssalHorn)) return UseHorn();
            Cooldown cooldown = HeldCooldown;
            if (cooldown == null) return false;
            // While cooling down, a dull swing plays as feedback. The cooldown is not restarted
            // and the click is not forwarded to UseInventory.
            if (!cooldown.Ready)
            {
                Sfx.PlayFlat(Sfx.Swing, 0.2f, 1.9f);
                return false;
            }
            Transform camera = PlayerMovement.Instance.playerCam;
            if (camera == null) return false;

            float baseCooldown;
            if (cooldown == Cooldowns.Cleaver)
            {
                baseCooldown = ModConfig.CleaverCooldown.Value;
                PlayerFx.Play(PlayerFxKind.Wave, PlayerMovement.Instance.transform.position + camera.forward * 2f, camera.forward);
                Vfx.Shake(camera.position, 10f, 0.25f);
            }
            else if (cooldown == Cooldowns.Wyrmfang)
            {
                baseCooldown = ModConfig.WyrmfangCooldown.Value;
                Vector3 center = PlayerMovement.Instance.transform.position + camera.forward * 2f;
                // Three waves at -18°, 0° and +18° around the vertical axis, a 36° fan.
                for (int i = -1; i <= 1; i++)
                    PlayerFx.Play(PlayerFxKind.Wave, center, Quaternion.AngleAxis(i * 18f, Vector3.up) * camera.forward);
                Vfx.Shake(camera.position, 10f, 0.3f);
            }
            else if (cooldown == Cooldowns.Scepter)
            {
                baseCooldown = ModConfig.ScepterCooldown.Value;
                PlayerFx.Play(PlayerFxKind.StormOrb, Muzzle(camera), camera.forward);
                Vfx.Shake(camera.position, 10f, 0.2f);
            }
            else
            {
                // Only the Eclipse Blade reaches this branch, because HeldCooldown returns only
                // these four cooldowns.
                baseCooldown = ModConfig.EclipseCooldown.Value;
                StartDash(camera);
            }

            // The base is scaled by the global multiplier. For example, 8 s × 0.5 = 4 s.
            cooldown.Start(baseCooldown * ModConfig.AbilityCooldownMultiplier.Value);
            // The use is also an ordinary right click on the server: breaking placeables / equipping the charm it names.
            if (UseInventory.Instance != null) UseInventory.Instance.Use();
            return true;
        }

        /// <summary>Where a scepter projectile leaves: ahead of the camera, a little to the right and below.</summary>
        private static Vector3 Muzzle(Transform camera)
        {
            // 1.6 units ahead, 0.45 right and 0.25 down. The right-click orb and the left-click
            // bolt share this point, so both leave from the same spot.
            return camera.position + camera.forward * 1.6f + camera.right * 0.45f - camera.up * 0.25f;
        }

        private readonly List<HitableMob> dashHits = new List<HitableMob>(16);
        private readonly List<HitableMob> touching = new List<HitableMob>(16);
        private Vector3 dashVelocity;
        private float dashUntil;

        /// <summary>Raycasts the gap ahead (clamped toward the horizon so aiming up or down does not shorten a flat dash on steep terrain).</summary>
        private void StartDash(Transform camera)
        {
            PlayerMovement pm = PlayerMovement.Instance;
            Vector3 direction = camera.forward;
            // For example, looking 60° down gives y ≈ -0.87, which is clamped to -0.15 before
            // normalising. Most of the distance stays horizontal.
            direction.y = Mathf.Clamp(direction.y, -0.15f, 0.35f);
            direction.Normalize();

            Vector3 origin = pm.transform.position;
            float distance = DashDistance;
            // The cast starts half a unit above the feet, with radius 0.6, and triggers are
            // ignored. An obstacle shortens the dash, but never below 2 units.
            if (Physics.SphereCast(origin + Vector3.up * 0.5f, 0.6f, direction, out RaycastHit blocked, DashDistance,
                    GameRefs.SolidMask, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(2f, blocked.distance);

            dashVelocity = direction * (distance / DashSeconds);
            dashUntil = Time.time + DashSeconds;
            // Cleared per dash, so a mob is hit at most once per dash but again by the next one.
            dashHits.Clear();
            // Protection lasts 0.45 s, more than twice the 0.2 s blink.
            StatusEffects.Protect(0.45f);
            PlayerFx.Play(PlayerFxKind.RiftDash, origin, origin + direction * distance);
        }

        /// <summary>The blink. In FixedUpdate because Muck drives the player there; hits mobs along the whole path once.</summary>
        private void FixedUpdate()
        {
            // Zero means no dash is running.
            if (dashUntil <= 0f) return;
            // Death or a missing rigidbody ends the dash without the residual slide.
            if (!Session.LocalPlayerAlive)
            {
                dashUntil = 0f;
                return;
            }
            Rigidbody rb = PlayerMovement.Instance.GetRb();
            if (rb == null)
            {
                dashUntil = 0f;
                return;
            }

            if (Time.time >= dashUntil)
            {
                // Cleared before the slide, so the 12 units per second are set only once. After
                // that the game moves the player again.
                dashUntil = 0f;
                // A short residual slide instead of an abrupt cut at the end of the blink.
                rb.velocity = dashVelocity.normalized * 12f;
                return;
            }

            // The controller keeps asking the game to cancel your momentum, so claim "airborne" for the blink.
            PlayerMovement.Instance.grounded = false;
            rb.velocity = dashVelocity;

            // Refilled every physics step at the current position, so mobs within 3.2 units
            // anywhere along the path are caught.
            GameRefs.CollectMobs(PlayerMovement.Instance.transform.position, DashRadius, touching);
            for (int i = 0; i < touching.Count; i++)
            {
                HitableMob mob = touching[i];
                if (dashHits.Contains(mob)) continue;
                dashHits.Add(mob);
                Vfx.Burst(GameRefs.BodyCenter(mob), Cooldowns.Eclipse.Accent, 18, 9f, 0.45f, 0.5f, 0.3f);
                Combat.Deal(mob, DashDamage, HitEffect.Normal);
            }
        }

        /// <summary>Opens the choice and only then removes one heart; cancel, or an empty stack, keeps it.</summary>
        private static bool ConsumeHeart()
        {
            if (PerkChoiceUI.Instance == null || AstralContent.VoidHeart == null) return false;
            // The heart is not removed here, only in the callback after a charm is picked.
            bool offered = PerkChoiceUI.Instance.Show(
                "Choose a legendary charm",
                CharmRegistry.Choices(),
                charm =>
                {
                    // Reading the heart again here would let dying in the seconds the client spends choosing
                    // confirm the charm while the host refuses it, so the player would lose both.
                    if (!Session.LocalPlayerAlive) return;
                    // The request is sent only when a heart was actually removed.
                    if (!TakeOne(AstralContent.VoidHeart))
                    {
                        Log.Warn("No Void Heart left in the inventory, the charm choice was cancelled.");
                        return;
                    }
                    // The host checks this id again before dropping anything (see Init).
                    ModNet.Request(NetOp.RequestCharm, w => w.Write(charm.id));
                });
            // The sound plays only when the choice actually opened.
            if (offered) Sfx.PlayFlat(Sfx.Reward, 0.7f, 0.7f);
            return offered;
        }

        /// <summary>Removes exactly one from the inventory or the hotbar — the held item is the common case.</summary>
        public static bool TakeOne(InventoryItem kind)
        {
            if (kind == null) return false;
            Hotbar hotbar = Hotbar.Instance;
            // The held stack is spent first. Otherwise the first matching backpack cell is used,
            // and false means none was found.
            if (hotbar != null && hotbar.currentItem != null && hotbar.currentItem.id == kind.id && hotbar.currentItem.amount > 0)
            {
                hotbar.UseItem(1);
                return true;
            }
            InventoryUI inventory = InventoryUI.Instance;
            if (inventory == null || inventory.cells == null) return false;
            foreach (InventoryCell cell in inventory.cells)
            {
                if (cell == null || cell.currentItem == null || cell.currentItem.id != kind.id || cell.currentItem.amount < 1) continue;
                // A cell that reaches zero is emptied. The cell and the hotbar are then redrawn,
                // so the display matches the count.
                cell.currentItem.amount--;
                if (cell.currentItem.amount <= 0) cell.RemoveItem();
                cell.UpdateCell();
                if (hotbar != null) hotbar.UpdateHotbar();
                return true;
            }
            return false;
        }

        // ----------------------------------------------------------- boss summon items

        /// <summary>Spends the Void Sigil and asks the host to come meet this player. One raid at a time.</summary>
        private static bool UseSigil()
        {
            // Checked before TakeOne, so a refused use keeps the sigil.
            if (RaidBoss.Active)
            {
                FloatingText.Show(Combat.InFrontOfPlayer(), "ALREADY AWAKE", Cooldowns.Scepter.Accent, 1f);
                return false;
            }
            if (!TakeOne(AstralContent.VoidSigil)) return false;
            // The player's position is sent, so the boss comes to this player.
            ModNet.Request(NetOp.RequestSummon, w => w.Write(PlayerMovement.Instance.transform.position));
            return true;
        }

        /// <summary>Spends the Abyssal Horn and asks the host for the Ender Dragon, Endless Mode only (the host re-checks).</summary>
        private static bool UseHorn()
        {
            if (EnderBob.Active)
            {
                FloatingText.Show(Combat.InFrontOfPlayer(), "ALREADY HERE", Cooldowns.Wyrmfang.Accent, 1f);
                return false;
            }
            // Both checks come before TakeOne, so a refused horn is kept.
            if (!PostGame.EndlessMode.Active)
            {
                FloatingText.Show(Combat.InFrontOfPlayer(), "ENDLESS MODE ONLY", Cooldowns.Wyrmfang.Accent, 1f);
                return false;
            }
            if (!TakeOne(EnderContent.AbyssalHorn)) return false;
            Sfx.PlayFlat(Sfx.Titan, 0.7f, 1.3f);
            ModNet.Request(NetOp.RequestEnderBob, w => w.Write(PlayerMovement.Instance.transform.position));
            return true;
        }

        // ----------------------------------------------------------- runtime registration

        /// <summary>The charm choice is an inventory power the host applies and syncs — a client never grants it itself.</summary>
        public static void Init()
        {
            ModNet.OnHost(NetOp.RequestCharm, (sender, packet) =>
            {
                // The id is read bounded to 0..ushort.MaxValue.
                int id = NetRead.Int(packet, 0, ushort.MaxValue, "charm");
                Powerup charm;
                // Only ids that are registered powerups and also charms pass. Anything else throws
                // NetFormatException instead of dropping an item.
                if (ItemManager.Instance == null || ItemManager.Instance.allPowerups == null ||
                    !ItemManager.Instance.allPowerups.TryGetValue(id, out charm) || !CharmRegistry.IsCharm(charm))
                    throw new NetFormatException("powerup " + id + " is not a charm");
                // An unknown or missing sender is ignored without an error.
                if (GameManager.players == null || !GameManager.players.TryGetValue(sender, out PlayerManager player) || player == null) return;
                // The charm is dropped one unit above the sender, not put into an inventory here.
                PerkChoiceUI.DropPowerup(id, player.transform.position + Vector3.up);
            });
        }
        [HarmonyPatch(typeof(HitBox), "UseHitbox")]
        private static class ScepterAttackPatch
        {
            private static bool Prefix()
            {
                try
                {
                    // Returning true lets the ordinary melee hitbox run for any other item, while
                    // dead, or without a camera.
                    if (!Holds(AstralContent.Scepter) || !Session.LocalPlayerAlive || PlayerMovement.Instance.playerCam == null) return true;
                    Transform camera = PlayerMovement.Instance.playerCam;
                    // Hits within 4 units are ignored and the aim falls back to 60 units straight
                    // ahead. From a muzzle offset to the right, a very near target would send the
                    // bolt off at a sharp angle.
                    Vector3 target = Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 90f,
                        GameRefs.SolidMask | GameRefs.EnemyMask, QueryTriggerInteraction.Ignore) && hit.distance > 4f
                        ? hit.point
                        : camera.position + camera.forward * 60f;
                    Vector3 origin = Muzzle(camera);
                    PlayerFx.Play(PlayerFxKind.VoidBolt, origin, (target - origin).normalized);
                    return false; // the bolt damages in flight: the impact applies mob armour, bosses and the critical roll
                }
                catch (Exception e)
                {
                    // On an error, the game's own hit still runs.
                    Log.PatchFailed("HitBox.UseHitbox (Scepter)", e);
                    return true;
                }
            }
        }
    }

    /// <summary>A zero-damage hand hit on a resource while holding the Omni-Tool harvests it with the tool's resource damage.</summary>
    [HarmonyPatch(typeof(HitableResource), "Hit")]
    internal static class OmniToolPatch
    {
        private static void Prefix(ref int damage, int hitWeaponType)
        {
            try
            {
                // Only zero-damage hand hits (weapon type 0) are changed. Any positive damage
                // passes untouched.
                if (damage > 0 || hitWeaponType != 0 || PowerupInventory.Instance == null) return;
                InventoryItem tool = AstralContent.OmniTool;
                if (tool == null || Hotbar.Instance == null || Hotbar.Instance.currentItem == null || Hotbar.Instance.currentItem.id != tool.id) return;
                // For example, resource damage 20 × roll 0.9 × multiplier 1.5 = 27.
                damage = Mathf.RoundToInt(tool.resourceDamage * UnityEngine.Random.Range(0.8f, 1.2f) * PowerupInventory.Instance.GetResourceMultiplier(null));
                if (CameraShaker.Instance != null) CameraShaker.Instance.DamageShake(0.1f);
            }
            catch (Exception e)
            {
                Log.PatchFailed("HitableResource.Hit (Omni-Tool)", e);
            }
        }
    }
}
