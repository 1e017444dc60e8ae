using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Bosses {
    /// <summary>
    /// Ancient Colossus: ground slams followed by tremor waves up close, hurled boulders from range.
    /// </summary>
    public sealed class ColossusBrain : ArchetypeBrain {
        protected override float Cooldown { get { return 5.5f; } }
        /// <summary>
        /// Beyond 14 units only ability 1 (boulders) is used; closer, Pick(2) decides.
        /// </summary>
        protected override int Choose(float distance) { return distance < 14f ? Pick(2) : 1; }

        protected override System.Collections.IEnumerator Perform(int ability, PlayerManager target) {
            if (ability == 0) {
                Gesture(target, 0);
                // Below 40% health the slam-and-tremor pair repeats twice.
                int slams = HealthFraction < 0.4f ? 2 : 1;
                for (int i = 0; i < slams; i++) {
                    // The centre is taken before the pause, so the tremor spreads from where the
                    // slam hit even if the boss has moved.
                    Vector3 center = transform.position;
                    Hazards.Blast(HazardKind.Slam, center, 8.5f, 1.25f, Damage(20f));
                    yield return Pause(1.25f);
                    Hazards.Wave(HazardKind.Tremor, center, 28f, 0f, 17f, Damage(12f));
                    yield return Pause(0.6f);
                }
            } else {
                // Five boulders below 40% health, otherwise three.
                int slams = HealthFraction < 0.4f ? 5 : 3;
                for (int i = 0; i < slams; i++) {
                    Vector3 from = Chest + Vector3.up * 3f;
                    // The first boulder uses a zero offset around the target; later ones use 4.
                    Vector3 to = GameRefs.OnGround(Near(target, i == 0 ? 0f : 4f));
                    // Flight time is distance / 17, clamped to 1..2.2: 10 units gives 1, 34 gives
                    // 2, 50 gives 2.2.
                    float fly = Mathf.Clamp(Vector3.Distance(to, from) / 17f, 1f, 2.2f);
                    Hazards.Lob(HazardKind.Boulder, from, to, fly, 4f, Damage(17f));
                    yield return Pause(0.5f);
                }
            }
        }
    }

    public sealed class ShadowBrain : ArchetypeBrain {
        protected override float Cooldown { get { return 3.4f; } }
        /// <summary>
        /// Beyond 30 units it always picks ability 0, a single blink.
        /// </summary>
        protected override int Choose(float distance) { return distance < 30f ? Pick(3) : 0; }

        protected override System.Collections.IEnumerator Perform(int ability, PlayerManager target) {
            // Two fans of 5 daggers, half a second apart; the early exit also skips the slow-down
            // at the end.
            if (ability == 1) {
                for (int i = 0; i < 2; i++) {
                    Fan(HazardKind.Dagger, target, 5, 16f, 34f, 1.8f, Damage(7f));
                    yield return Pause(0.5f);
                }
                yield break;
            }
            // Ability 0: one blink with 4 strikes (6 below half health). Any other ability: three
            // blinks with 2 strikes each.
            int blinks = ability == 0 ? 1 : 3;
            int strikes = ability != 0 ? 2 : HealthFraction < 0.5f ? 6 : 4;
            for (int i = 0; i < blinks; i++) {
                // A point 3 units behind the way the target faces.
                Vector3 behind = target.transform.position - target.transform.forward * 3f;
                // If blinking behind fails, it falls back to a blink around the target itself.
                if (!Blink(behind, 0f, 1.5f)) Blink(target.transform.position, 2f, 5f);
                yield return Pause(0.38f);
                for (int s = 0; s < strikes; s++) {
                    float d = Vector3.Distance(transform.position, target.transform.position);
                    // A target more than 9 units away ends this blink's remaining strikes.
                    if (d > 9f) break;
                    // Between 3.2 and 9 units it snaps back into range, 2.2 units from the target
                    // along Towards(target).
                    if (d > 3.2f) Elite.SendBlink(GameRefs.OnGround(target.transform.position - Towards(target) * 2.2f));
                    Gesture(target, 0);
                    Hazards.Blast(HazardKind.Slash, transform.position + Towards(target) * 1.8f, 2.9f, 0.2f, Damage(7f));
                    yield return Pause(0.34f);
                }
            }
            // Every blink chain ends with the boss at 0.35 speed for 1.3 s before full speed
            // returns.
            Elite.SetSpeed(0.35f);
            yield return Pause(1.3f);
            Elite.SetSpeed(1f);
        }
    }
}
