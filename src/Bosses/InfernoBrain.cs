using System.Collections;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// The caster: Meteor Shower rains on the target and leaves burning ground, Inferno Blast is a widening fan of fireballs, Hell Flame Path burns a line towards the target. Below half health the shower grows.
    /// </summary>
    public sealed class InfernoBrain : ArchetypeBrain
    {
        protected override float Cooldown
        {
            get { return 5.5f; }
        }

        protected override int Choose(float distance)
        {
            return Pick(3);
        }

        protected override IEnumerator Perform(int ability, PlayerManager target)
        {
            if (ability == 0)
            {
                // Meteor Shower: the first meteor lands on the target, the rest
                // scatter around it; every second one leaves fire behind.
                int count = HealthFraction < 0.5f ? 8 : 6;
                for (int i = 0; i < count; i++)
                {
                    Vector3 spot = Near(target, i == 0 ? 0f : 6f);
                    Hazards.Blast(HazardKind.Meteor, spot, 3.8f, 1.35f, Damage(13f));
                    // Even indices only: 3 fire pools of 6 meteors, 4 of 8.
                    if (i % 2 == 0)
                    {
                        // A separate coroutine, so it outlives the ability's steps, but Interrupt
                        // stops it.
                        StartCoroutine(LeaveFire(spot));
                    }
                    yield return Pause(0.32f);
                }
                yield break;
            }
            if (ability == 1)
            {
                Gesture(target, Mob.attackAnimations.Length - 1);
                // Inferno Blast: three volleys, each one wider with one more fireball.
                for (int volley = 0; volley < 3; volley++)
                {
                    // Volleys of 3, 4 and 5 fireballs at ±8, ±15 and ±22 degrees.
                    Fan(HazardKind.Fireball, target, 3 + volley, 8f + 7f * volley, 24f, 2.6f, Damage(10f));
                    yield return Pause(0.55f);
                }
                yield break;
            }
            else
            {
                // Hell Flame Path: burning ground towards the target, then a pool under it.
                Vector3 direction = Towards(target);
                for (int i = 0; i < 5; i++)
                {
                    // Pools land 4, 8.2, 12.4, 16.6 and 20.8 units ahead.
                    Hazards.Pool(HazardKind.FirePool, transform.position + direction * (4f + i * 4.2f), 3.2f, 6f, Damage(4f));
                    yield return Pause(0.18f);
                }
                Hazards.Pool(HazardKind.FirePool, Near(target, 1f), 4f, 6f, Damage(4f));
            }
        }

        // After 1.4 s the meteor's spot settles into burning ground.
        private IEnumerator LeaveFire(Vector3 spot)
        {
            // A plain WaitForSeconds rather than Pause, so Haste does not shorten this delay.
            yield return new WaitForSeconds(1.4f);
            Hazards.Pool(HazardKind.FirePool, spot, 3.2f, 4.5f, Damage(4f));
        }
    }
}
