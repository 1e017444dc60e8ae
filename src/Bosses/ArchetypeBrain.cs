using System.Collections;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// Lives on every managed elite whose kind has special abilities. A coarse
    /// `can act' timer on a living, visible target, with the real work in
    /// coroutines that flag busy. Stock mob attack animations are played through
    /// the same calls the game uses for a melee attack.
    /// </summary>
    public abstract class ArchetypeBrain : MonoBehaviour
    {
        /// <summary>
        /// Set only by Attach right after AddComponent. Update first runs a frame later, so add
        /// brains through Attach only.
        /// </summary>
        protected EliteMob Elite { get; private set; }
        protected Mob Mob { get { return Elite.Mob; } }

        /// <summary>Remaining health as a fraction, 1 when unknown.</summary>
        protected float HealthFraction
        {
            get
            {
                // Guards maxHp 0. Example: hp 150 of 300 gives 0.5, which is not below half.
                return Elite.Hitable != null && Elite.Hitable.maxHp > 0
                    ? Elite.Hitable.hp / (float)Elite.Hitable.maxHp : 1f;
            }
        }

        public static void Attach(EliteMob elite)
        {
            ArchetypeBrain brain;
            switch (elite.Def.Kind)
            {
                case ArchetypeKind.InfernoLord: brain = elite.gameObject.AddComponent<InfernoBrain>(); break;
                case ArchetypeKind.FrostWarden: brain = elite.gameObject.AddComponent<FrostBrain>(); break;
                case ArchetypeKind.ShadowAssassin: brain = elite.gameObject.AddComponent<ShadowBrain>(); break;
                case ArchetypeKind.AncientColossus: brain = elite.gameObject.AddComponent<ColossusBrain>(); break;
                case ArchetypeKind.VoidSovereign: brain = elite.gameObject.AddComponent<SovereignBrain>(); break;
                case ArchetypeKind.EnderBob: brain = elite.gameObject.AddComponent<EnderBobBrain>(); break;
                // Kinds without abilities get no brain.
                default: return;
            }
            brain.Elite = elite;
            // The first ability comes no earlier than 2.5 s after attaching.
            brain.nextAbility = Time.time + 2.5f;
        }

        /// <summary>Cooldown multiplier from the config.</summary>
        protected virtual float AbilityPace { get { return ModConfig.MiniBossAbilityCooldown.Value; } }

        // Pacing only: pauses and cooldowns are divided by it. Damage and hazard sizes never read it.
        protected float Haste = 1f;
        private float nextAbility;
        private int lastAbility = -1;
        private bool busy;

        protected abstract float Cooldown { get; }

        protected virtual void Update()
        {
            // Not while busy, not before the cooldown ran out, not while the mob is not ready or dead.
            if (busy || Time.time < nextAbility || !Mob.ready || Elite.Hitable == null || Elite.Hitable.hp <= 0)
            {
                return;
            }
            float distance;
            PlayerManager target = GameRefs.ClosestLivingPlayer(transform.position, out distance);
            if (target == null || distance > SightRange)
            {
                // With no target in range, the next check is one second later instead of every
                // frame.
                nextAbility = Time.time + 1f;
                return;
            }
            // StartCoroutine runs Run up to its first yield at once, so busy is true before this
            // frame's Update returns.
            StartCoroutine(Run(target, distance));
        }

        protected const float SightRange = 48f;

        /// <summary>
        /// Runs one ability step by step; a failing step ends it without taking the mob down.
        /// </summary>
        private IEnumerator Run(PlayerManager target, float distance)
        {
            busy = true;
            int ability = Choose(distance);
            lastAbility = ability;
            // Steps are advanced by hand so each one can be guarded separately.
            var steps = Perform(ability, target);
            // A destroyed target compares null and ends the ability.
            while (target != null)
            {
                bool more = false;
                // If a step throws, more stays false and the ability ends there.
                Log.Guard(Elite.Def.Name + " ability " + ability, delegate { more = steps.MoveNext(); });
                if (!more)
                {
                    break;
                }
                yield return steps.Current;
            }
            // Runs however the loop ended, except when Interrupt stopped the coroutine.
            Elite.SetSpeed(1f);
            // Example: cooldown 5.5 with pace 1 and Haste 1 gives 4.4 to 6.6 s.
            nextAbility = Time.time + Cooldown * Random.Range(0.8f, 1.2f) * AbilityPace / Haste;
            busy = false;
        }

        /// <summary>
        /// Stops every coroutine on this brain, including helpers such as LeaveFire, and skips the
        /// end-of-ability code in Run.
        /// </summary>
        protected void Interrupt(float pause)
        {
            StopAllCoroutines();
            busy = false;
            nextAbility = Time.time + pause;
        }

        protected abstract int Choose(float distance);

        protected abstract IEnumerator Perform(int ability, PlayerManager target);

        /// <summary>A random ability out of `count`, never the last one twice in a row.</summary>
        protected int Pick(int count)
        {
            // A repeat is bumped to the next index. Example: count 3, last 1, rolled 1 gives 2. A
            // forced choice also updates lastAbility.
            int ability = Random.Range(0, count);
            if (ability != lastAbility || count <= 1)
            {
                return ability;
            }
            return (ability + 1) % count;
        }

        protected WaitForSeconds Pause(float seconds)
        {
            return new WaitForSeconds(seconds / Haste);
        }

        protected float Damage(float baseDamage)
        {
            return baseDamage * Elite.DamageMultiplier;
        }

        protected Vector3 Chest
        {
            get { return GameRefs.BodyCenter(this); }
        }

        /// <summary>Stock mob attack animation, sent to the clients like a melee attack.</summary>
        protected void Gesture(PlayerManager target, int animation = 0)
        {
            // Skipped when the mob is already attacking or has no attack animations.
            if (Mob.IsAttacking() || Mob.attackAnimations.Length == 0)
            {
                return;
            }
            // An index beyond the mob's animations falls back to the last one.
            animation = Mathf.Clamp(animation, 0, Mob.attackAnimations.Length - 1);
            Mob.Attack(target.id, animation);
            // Mob.Attack plays it locally, and ServerSend.MobAttack tells the clients.
            ServerSend.MobAttack(Mob.GetId(), target.id, animation);
        }

        protected Vector3 Towards(PlayerManager target)
        {
            Vector3 aim = target.transform.position - transform.position;
            aim.y = 0f;
            // A target straight above or below, within 0.1 units horizontally, falls back to the
            // facing direction.
            return aim.sqrMagnitude > 0.01f ? aim.normalized : transform.forward;
        }

        protected static Vector3 Near(PlayerManager target, float spread)
        {
            // spread is the radius of a flat disc around the target. Height is the target's.
            Vector2 jitter = Random.insideUnitCircle * spread;
            return target.transform.position + new Vector3(jitter.x, 0f, jitter.y);
        }

        /// <summary>Evenly spread shots from the boss's chest; angle is the spread to each side.</summary>
        protected void Fan(HazardKind kind, PlayerManager target, int count, float angle, float speed,
            float radius, float damage)
        {
            // Shots start 2.5 units in front of the chest and aim 0.4 above the target's position.
            Vector3 from = Chest + Towards(target) * 2.5f;
            Vector3 aim = (target.transform.position + Vector3.up * 0.4f - from).normalized;
            for (int i = 0; i < count; i++)
            {
                // Example: count 3 with angle 8 gives -8, 0 and 8 degrees. A single shot flies
                // straight.
                float degrees = count > 1 ? Mathf.Lerp(-angle, angle, i / (float)(count - 1)) : 0f;
                Hazards.Shot(kind, from, Quaternion.Euler(0f, degrees, 0f) * aim * speed, radius, damage);
            }
        }

        /// <summary>
        /// Teleports to a spawn point between minDistance and maxDistance around `center', never onto a clearly different height level.
        /// </summary>
        protected bool Blink(Vector3 center, float minDistance, float maxDistance)
        {
            if (!GameRefs.TryFindSpawnPoint(center, minDistance, maxDistance, out Vector3 at)
                || Mathf.Abs(at.y - center.y) > 12f)
            {
                return false;
            }
            Elite.SendBlink(at);
            return true;
        }
    }
}
