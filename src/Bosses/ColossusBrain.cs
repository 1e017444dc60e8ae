/*
 * Runs the Colossus's attacks: Choose picks an ability from the target's distance, and Perform
 * plays it as a coroutine, doubling slams and adding boulders below 40% health.
 */
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Bosses {
    /// <summary>
    /// Ancient Colossus: ground slams followed by tremor waves up close, hurled boulders from range.
    /// </summary>
    public sealed class ColossusBrain : ArchetypeBrain {
        protected override float Cooldown { get { return 5.5f; } }
        /// <summary>
        /// Closer than 14 units the choice is left to Pick(2); farther away it is always 1, the
        /// boulders.
        /// </summary>
        protected override int Choose(float distance) { return distance < 14f ? Pick(2) : 1; }

        protected override System.Collections.IEnumerator Perform(int ability, PlayerManager target) {
            if (ability == 0) {
                Gesture(target, 0);
                int slams = HealthFraction < 0.4f ? 2 : 1;
                for (int i = 0; i < slams; i++) {
                    // Taken once per slam, so the tremor spreads from where that slam landed.
                    Vector3 center = transform.position;
                    Hazards.Blast(HazardKind.Slam, center, 8.5f, 1.25f, Damage(20f));
                    yield return Pause(1.25f);
                    Hazards.Wave(HazardKind.Tremor, center, 28f, 0f, 17f, Damage(12f));
                    yield return Pause(0.6f);
                }
            } else {
                int boulders = HealthFraction < 0.4f ? 5 : 3;
                for (int i = 0; i < boulders; i++) {
                    Vector3 from = Chest + Vector3.up * 3f;
                    // The first boulder aims straight at the target, the rest up to 4 units off.
                    Vector3 to = GameRefs.OnGround(Near(target, i == 0 ? 0f : 4f));
                    // Flight time grows with distance at 17 units per second, clamped: 34 units
                    // gives 2 s, 10 units gives 1 s.
                    float fly = Mathf.Clamp(Vector3.Distance(to, from) / 17f, 1f, 2.2f);
                    Hazards.Lob(HazardKind.Boulder, from, to, fly, 4f, Damage(17f));
                    yield return Pause(0.5f);
                }
            }
        }
    }
}
