using System;
using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.Systems;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// Attached to every special creature on EVERY client (the host through MobSpawner's
    /// patch, clients when the mob reaches them). Only the host steers combat - its
    /// NavMesh and targeting own the mob.
    /// </summary>
    public sealed class EliteMob : MonoBehaviour
    {
        /// <summary>
        /// Keyed by mob id. Emptied when a session starts or ends, so ids from an earlier game
        /// never resolve to a stale mob.
        /// </summary>
        private static readonly Dictionary<int, EliteMob> live = new Dictionary<int, EliteMob>();

        private float scale;
        private bool prepared;
        private bool killed;
        private float nextAura;
        private Light glow;
        private Color auraColor;

        // Throttle for the world-space words (IMMUNE, RESIST).
        private float nextWord;

        /// <summary>Every archetype mob currently alive.</summary>
        public static IEnumerable<EliteMob> Living => live.Values;

        /// <summary>
        /// haste is the animator speed now applied; attack times were last rescaled for this value.
        /// </summary>
        private float haste = 1f;
        private float speed = 1f;

        public Mob Mob { get; private set; }
        public HitableMob Hitable { get; private set; }
        public ArchetypeDef Def { get; private set; }
        /// <summary>The extra damage factor this mob hits with.</summary>
        public float DamageMultiplier { get; private set; }

        public static void Init()
        {
            Session.Starting += live.Clear;
            Session.Ended += live.Clear;

            // The host teleports the mob; everyone moves it.
            ModNet.OnClient(NetOp.MobBlink, (sender, packet) =>
            {
                var elite = Find(NetRead.Int(packet, 0, int.MaxValue, "mob"));
                var to = NetRead.Position(packet, "position");
                // The mob may not exist on this client yet, or may already be dead; such packets
                // are ignored.
                if (elite != null && elite.Mob != null) elite.BlinkTo(to);
            });
        }

        public static EliteMob Find(int mobId)
        {
            if (!live.TryGetValue(mobId, out var elite)) return null;
            return elite != null ? elite : null; // destroyed mobs count as gone
        }

        public void Setup(Mob mob, ArchetypeDef def, float scaleFactor, float damage)
        {
            Mob = mob; Def = def; scale = scaleFactor; DamageMultiplier = damage;
            Hitable = mob.GetComponent<HitableMob>();
            if (Hitable != null) Hitable.entityName = def.Name;
            // A later EliteMob with the same id replaces the earlier entry.
            live[mob.GetId()] = this;

            // Every hitbox hits harder by the archetype's damage factor.
            foreach (var box in GetComponentsInChildren<HitboxDamage>(true))
                if (box != null) box.baseDamage = Mathf.RoundToInt(box.baseDamage * damage);

            // Mini bosses take muck's own boss bar.
            var ui = BossUI.Instance;
            // The bar goes to a mini boss only while no boss holds it, and the name is rewritten
            // only when this mob owns the bar.
            if (ui == null || !def.IsMiniBoss) return;
            if (ui.currentBoss == null) ui.SetBoss(mob);
            if (ui.currentBoss == mob && ui.bossName != null)
                ui.bossName.text = def.Name.ToUpperInvariant();
        }

        // Once per life: by now the body has (roughly) the mob's real scale.
        private void Prepare()
        {
            // Set first, so if a later step throws, Update never runs this again for this mob.
            prepared = true;

            // This multiplies the current size, so running it twice would compound the scale.
            transform.localScale *= scale;
            Mob.multiplier = DamageMultiplier;

            Vfx.Tint(gameObject, Def.Tint, Def.TintAmount, Def.Emission);
            SetHaste(Def.AnimationSpeed);
            SetSpeed(1f);
            glow = Vfx.AddGlow(transform, Vector3.up * 2.2f, Def.Tint, 14f * scale, 1.3f);
            auraColor = Def.Tint;

            // Only the host steers; other clients just show the body.
            if (LocalClient.serverOwner) ArchetypeBrain.Attach(this);

            Vfx.Explosion(transform.position, Def.Tint, 5f);
        }

        // Scales the archetype's move speed with the current haste.
        public void SetSpeed(float factor)
        {
            speed = factor;
            // Move speed grows with the square root of haste over the base animation speed.
            // Example: base 1.2 enraged by 1.5 gives haste 1.8, so sqrt(1.5) ≈ 1.22 times
            // Def.Speed. At base haste the factor is exactly 1.
            if (Mob.agent != null)
                Mob.SetSpeed(Def.Speed * speed * Mathf.Sqrt(haste / Def.AnimationSpeed));
        }

        // Rescales the attack times and the animator to the new haste.
        private void SetHaste(float factor)
        {
            if (factor <= 0f) factor = 1f;
            // Attack times scale by old haste over new, so they must be rescaled before haste is
            // overwritten. Example: going from haste 1 to 2 halves every attack time. A
            // non-positive factor counts as 1.
            if (Mob.attackTimes != null)
                for (int i = 0; i < Mob.attackTimes.Length; i++) Mob.attackTimes[i] *= haste / factor;
            haste = factor;
            if (Mob.animator != null) Mob.animator.speed = factor;
        }

        public void Enrage(float factor, Color color)
        {
            // Based on the archetype's own speed, not the current haste, so repeated enrages do
            // not stack.
            SetHaste(Def.AnimationSpeed * factor);
            SetSpeed(1f); // keeps the archetype's own move speed for the new haste
            auraColor = color;
            if (glow != null) glow.color = color;
            Vfx.Tint(gameObject, color, 0.5f, 0.6f);
        }

        /// <summary>Host: tell everyone where this mob is now.</summary>
        public void SendBlink(Vector3 position)
        {
            var id = Mob.GetId();
            ModNet.Broadcast(NetOp.MobBlink, p => { p.Write(id); p.Write(position); });
        }

        private void BlinkTo(Vector3 position)
        {
            var from = transform.position;
            var up = Vector3.up * (1.5f * scale);
            Vfx.Burst(from + up, auraColor, 30, 8f, 0.6f, 0.6f, 1.2f);
            Vfx.Puff(from + up, new Color(auraColor.r * 0.3f, auraColor.g * 0.3f, auraColor.b * 0.3f, 0.7f), 14, 2f, 2.2f, 0.9f, 1.5f);
            Vfx.Beam(from + up, position + up, auraColor, 0.7f, 0.3f);

            // Warp keeps the agent on the NavMesh. Off the mesh, or when Warp fails, the transform
            // is moved directly.
            if (Mob.agent != null && Mob.agent.isOnNavMesh && Mob.agent.Warp(position)) { }
            else transform.position = position;

            Vfx.Burst(position + up, auraColor, 30, 8f, 0.6f, 0.6f, 1.2f);
            Vfx.Flash(position + up, auraColor, 16f, 4f, 0.3f);
            Sfx.Play("WindFlyby", position, 1f, 0.7f, 80f);

            if (Mob.target != null)
            {
                var toTarget = Mob.target.position - position;
                toTarget.y = 0f;
                // Under 0.1 units of horizontal distance there is no usable facing, so the
                // rotation is kept.
                if (toTarget.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.LookRotation(toTarget);
            }
        }

        private void Update()
        {
            if (Mob == null || Def == null) return;

            if (!prepared && !Core.Log.Guard("Preparing " + Def.Name, Prepare)) prepared = true;

            if (Time.time < nextAura) return;
            // About eight sparks a second.
            nextAura = Time.time + 0.12f;
            if (!Vfx.Near(transform.position, 70f)) return;

            // A random point in a sphere of radius 1.6 x scale, centred 1.6 x scale above the
            // feet. With scale 2 that is 3.2 up and radius 3.2.
            var pos = transform.position + Vector3.up * (1.6f * scale) + UnityEngine.Random.insideUnitSphere * (1.6f * scale);
            Vfx.Spark(pos, Vector3.up * 1.6f, auraColor, 0.4f, 0.9f);
        }

        private void OnDestroy()
        {
            // Removes the entry only while it still points at this instance, so a newer EliteMob
            // under the same id survives.
            if (Mob != null && live.TryGetValue(Mob.GetId(), out _ ) && live[Mob.GetId()] == this)
                live.Remove(Mob.GetId());
        }

        // ------------------------------------------------------------------
        // Resistances and immunity. A patch that throws would kill the hit
        // it was patching, so it guards itself.
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(HitableMob), nameof(HitableMob.Hit))]
        private static class ResistPatch
        {
            /// <summary>
            /// High priority lets the reduction run ahead of default-priority prefixes on Hit.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(HitableMob __instance, ref int damage)
            {
                try
                {
                    // Zero or negative hits pass unchanged. With no archetype mob alive the lookup
                    // is skipped.
                    if (damage <= 0 || live.Count == 0 || __instance == null || __instance.mob == null) return;
                    var elite = Find(__instance.mob.GetId());
                    if (elite == null || elite.Def == null) return;

                    if (IsImmune(elite))
                    {
                        // The hit still runs, with zero damage.
                        damage = 0;
                        elite.Say("IMMUNE", Color.white);
                        return;
                    }

                    // Physical hits lose the archetype's resisted share; magic passes untouched.
                    if (elite.Def.PhysicalResist > 0f && !Combat.MagicHit)
                    {
                        // Never drops below 1. Example: 10 damage at 0.4 resist gives 6; 1 damage
                        // at 0.9 resist rounds to 0 and is raised to 1.
                        damage = Mathf.Max(1, Mathf.RoundToInt(damage * (1f - elite.Def.PhysicalResist)));
                        // Resists under 20% reduce the hit silently.
                        if (elite.Def.PhysicalResist >= 0.2f) elite.Say("RESIST", elite.Def.Tint);
                    }
                }
                catch (Exception e) { Log.PatchFailed("HitableMob.Hit (resist)", e); }
            }
        }

        // The raid boss and EnderBob are immune while their own fight says so.
        public static bool IsImmune(EliteMob elite)
        {
            if (elite == null || elite.Def == null) return false;
            if (elite.Def.Kind == ArchetypeKind.VoidSovereign) return RaidBoss.Immune;
            return elite.Def.Kind == ArchetypeKind.EnderBob && EnderBob.Immune;
        }

        [HarmonyPatch(typeof(HitableMob), nameof(HitableMob.OnKill))]
        private static class OnKillPatch
        {
            /// <summary>
            /// A prefix, so the mob is handled before the game's own kill logic runs.
            /// </summary>
            private static void Prefix(HitableMob __instance)
            {
                try
                {
                    var elite = __instance != null && __instance.mob != null ? Find(__instance.mob.GetId()) : null;
                    if (elite != null) Log.Guard("Death of " + elite.Def.Name, elite.Killed);
                }
                catch (Exception e) { Log.PatchFailed("HitableMob.OnKill", e); }
            }
        }

        private void Killed()
        {
            // The flag makes effects and loot happen at most once per mob.
            if (killed) return;
            killed = true;
            // Removed now so Find stops returning it; OnDestroy then finds nothing to remove.
            live.Remove(Mob.GetId());

            Vfx.Explosion(transform.position + Vector3.up, Def.Tint, 6f);
            Sfx.Play("ShrineDestruction", transform.position, 1f, 0.8f, 110f);

            // Effects play on every client. Loot and boss state are decided by the host alone.
            if (!LocalClient.serverOwner) return;

            EliteLoot.DropFor(this);
            if (Def.Kind == ArchetypeKind.VoidSovereign)
                RaidBoss.SetState(RaidState.Fallen, Mob.GetId(), transform.position);
            if (Def.Kind == ArchetypeKind.EnderBob)
                EnderBob.OnSlain(Mob.GetId(), transform.position);
        }

        // World-space text that belongs to the boss. Throttled so repeated hits
        // don't flood the screen.
        private void Say(string word, Color color)
        {
            // One shared 1.1 s throttle per mob, so IMMUNE and RESIST never overlap.
            if (Time.time < nextWord) return;
            nextWord = Time.time + 1.1f;
            FloatingText.Show(GameRefs.BodyCenter(this) + Vector3.up * scale, word,
                Color.Lerp(color, Color.white, 0.3f), 1.1f);
        }
    }
}
