/*
 * A boss brain that, within 30 units, picks either dagger volleys or blink-and-slash combos, and
 * ends each combo with a slowed recovery.
 */
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Bosses {
    public sealed class ShadowBrain : ArchetypeBrain {
        protected override float Cooldown { get { return 3.4f; } }
        /// <summary>
        /// Beyond 30 units only ability 0, the single blink, is chosen.
        /// </summary>
        protected override int Choose(float distance) { return distance < 30f ? Pick(3) : 0; }

        protected override System.Collections.IEnumerator Perform(int ability, PlayerManager target) {
            if (ability == 1) {
                for (int i = 0; i < 2; i++) {
                    // Ability 1 fires two five-dagger fans half a second apart, with no slowdown
                    // afterwards.
                    Fan(HazardKind.Dagger, target, 5, 16f, 34f, 1.8f, Damage(7f));
                    yield return Pause(0.5f);
                }
                yield break;
            }
            int blinks = ability == 0 ? 1 : 3;
            // Ability 0 gives one blink of 4 strikes, or 6 below half health; any other ability
            // gives 3 blinks of 2 strikes each.
            int strikes = ability != 0 ? 2 : HealthFraction < 0.5f ? 6 : 4;
            for (int i = 0; i < blinks; i++) {
                Vector3 behind = target.transform.position - target.transform.forward * 3f;
                // First tries 3 units behind the target's facing; if that blink fails, it falls
                // back to one near the target.
                if (!Blink(behind, 0f, 1.5f)) Blink(target.transform.position, 2f, 5f);
                yield return Pause(0.38f);
                for (int s = 0; s < strikes; s++) {
                    float d = Vector3.Distance(transform.position, target.transform.position);
                    // A target more than 9 units away ends this blink's strikes early.
                    if (d > 9f) break;
                    if (d > 3.2f) Elite.SendBlink(GameRefs.OnGround(target.transform.position - Towards(target) * 2.2f));
                    Gesture(target, 0);
                    Hazards.Blast(HazardKind.Slash, transform.position + Towards(target) * 1.8f, 2.9f, 0.2f, Damage(7f));
                    yield return Pause(0.34f);
                }
            }
            // Speed drops to 0.35 for 1.3 s, then returns to 1.
            Elite.SetSpeed(0.35f);
            yield return Pause(1.3f);
            Elite.SetSpeed(1f);
        }
    }
}
