using System.Collections;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// Frost wave around itself or a line of ice spikes towards the target; far targets always get the spikes. Below half health the wave comes twice and the spikes in three lines.
    /// </summary>
    public sealed class FrostBrain : ArchetypeBrain
    {
        protected override float Cooldown
        {
            get { return 5.5f; }
        }

        protected override int Choose(float distance)
        {
            // Under 20 units either ability can be picked. Farther out, always the spikes.
            if (distance < 20f)
            {
                return Pick(2);
            }
            return 1;
        }

        protected override IEnumerator Perform(int ability, PlayerManager target)
        {
            if (ability == 0)
            {
                Gesture(target, 0);
                // Two waves below half health, one otherwise.
                int waves = HealthFraction < 0.5f ? 2 : 1;
                for (int wave = 0; wave < waves; wave++)
                {
                    Hazards.Wave(HazardKind.FrostWave, transform.position, 24f, wave == 0 ? 1.1f : 0.7f,
                        13f, Damage(13f));
                    yield return Pause(1.2f);
                }
                yield break;
            }
            // Direction and start are fixed once, so the line does not follow a moving target.
            Vector3 direction = Towards(target);
            Vector3 start = transform.position;
            int arms = HealthFraction < 0.5f ? 3 : 1;
            for (int i = 1; i <= 9; i++)
            {
                for (int arm = 0; arm < arms; arm++)
                {
                    // Arms point straight, at -24 and at +24 degrees.
                    float spread = arms == 1 ? 0f : (arm == 0 ? 0f : (arm == 1 ? -24f : 24f));
                    // Spikes land 4.9 up to 28.1 units out along each arm.
                    Hazards.Blast(HazardKind.IceSpike, start + Quaternion.Euler(0f, spread, 0f) * direction * (2f + i * 2.9f),
                        2f, 0.75f, Damage(12f));
                }
                yield return Pause(0.11f);
            }
        }
    }
}
