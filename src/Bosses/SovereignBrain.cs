using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MuckAscendant.Core;

namespace MuckAscendant.Bosses
{
    // The Void Sovereign's fight: a short immune intro, phase one, an immune transition at the
    // enrage threshold, then the enraged phase with faster attacks and Voidlings.
    public sealed class SovereignBrain : ArchetypeBrain
    {
        private const float IntroSeconds = 3f;
        private const float TransitionSeconds = 4f;
        private const float MinionInterval = 15f;
        private const float WaveReach = 26f;

        private readonly List<int> minions = new List<int>();
        private RaidState state = RaidState.Intro;
        private float stateEnds;
        private float nextMinions;

        protected override float Cooldown { get { return 4.5f; } }
        protected override float AbilityPace { get { return 1f; } }

        private void Start()
        {
            stateEnds = Time.time + IntroSeconds;
        }

        protected override void Update()
        {
            // A dead or unlinked boss does nothing, including the transition and minions.
            if (Elite == null || Elite.Hitable == null || Elite.Hitable.hp <= 0) return;
            switch (state)
            {
                case RaidState.Intro:
                    // The intro and the transition return early, so it never attacks during them.
                    if (Time.time >= stateEnds) Change(RaidState.PhaseOne);
                    return;
                case RaidState.PhaseOne:
                    // Changing state in BeginTransition makes the threshold fire only once.
                    if (HealthFraction <= ModConfig.RaidBossEnrageThreshold.Value) { BeginTransition(); return; }
                    break;
                case RaidState.Transition:
                    if (Time.time >= stateEnds) BeginEnrage();
                    return;
                case RaidState.Enraged:
                    if (Time.time >= nextMinions) SummonVoidlings();
                    break;
            }
            // Targeting, cooldown and the ability itself are the base brain's.
            base.Update();
        }

        private void Change(RaidState next)
        {
            state = next;
            RaidBoss.SetState(next, Mob.GetId(), transform.position);
        }

        private void BeginTransition()
        {
            // Cancels the running ability; the next one comes 1.5 s after the transition.
            Interrupt(TransitionSeconds + 1.5f);
            stateEnds = Time.time + TransitionSeconds;
            Change(RaidState.Transition);
            // The void gathers around it and bursts when the transition ends.
            Hazards.Blast(HazardKind.VoidStrike, transform.position, 16f, TransitionSeconds, Damage(30f));
        }

        private void BeginEnrage()
        {
            Change(RaidState.Enraged);
            Haste = ModConfig.RaidBossEnrageSpeed.Value;
            nextMinions = Time.time + 2f;
            Hazards.Wave(HazardKind.VoidWave, transform.position, 34f, 0.4f, 16f, Damage(16f));
        }

        // Keeps up to MaxMinions Voidlings alive around it.
        private void SummonVoidlings()
        {
            // The timer is set first, so failed spawns wait the full interval.
            nextMinions = Time.time + MinionInterval;
            minions.RemoveAll(id => EliteMob.Find(id) == null);
            int wanted = ModConfig.RaidBossMaxMinions.Value - minions.Count;
            for (int i = 0; i < wanted; i++)
            {
                // A failed spawn point is skipped, not retried, so fewer may appear.
                if (!GameRefs.TryFindSpawnPoint(transform.position, 5f, 14f, out Vector3 point)) continue;
                int id = EliteSpawner.Spawn(Archetypes.Get(ArchetypeKind.Voidling), point, Mob.BossType.None);
                if (id >= 0) minions.Add(id);
            }
        }

        protected override int Choose(float distance)
        {
            // Three abilities in phase one; the void zones join when enraged.
            int pick = Pick(state == RaidState.Enraged ? 4 : 3);
            // The wave only reaches WaveReach, so a farther target gets strikes instead.
            if (pick == 2 && distance > WaveReach - 4f) return 0;
            return pick;
        }

        protected override IEnumerator Perform(int ability, PlayerManager target)
        {
            bool enraged = state == RaidState.Enraged;
            switch (ability)
            {
                case 0: // void strikes on and around the target
                    for (int i = 0; i < (enraged ? 8 : 5); i++)
                    {
                        // The first strike lands right on the target, the others up to 6 units off.
                        Hazards.Blast(HazardKind.VoidStrike, Near(target, i == 0 ? 0f : 6f), 4.5f, 1.4f, Damage(18f));
                        yield return Pause(0.35f);
                    }
                    break;
                case 1: // volleys of void shots
                    Gesture(target, 0);
                    for (int volley = 0; volley < (enraged ? 4 : 3); volley++)
                    {
                        Fan(HazardKind.VoidShot, target, 5, 16f, 32f, 1.8f, Damage(12f));
                        yield return Pause(0.7f);
                    }
                    break;
                case 2: // a void wave from its feet
                    Gesture(target, Mob.attackAnimations.Length - 1);
                    for (int i = 0; i < (enraged ? 2 : 1); i++)
                    {
                        Hazards.Wave(HazardKind.VoidWave, transform.position, WaveReach, i == 0 ? 1.1f : 0.6f, 14f, Damage(15f));
                        yield return Pause(1.4f);
                    }
                    break;
                default: // void zones under every living player
                    if (GameManager.players == null) break;
                    foreach (PlayerManager player in GameManager.players.Values)
                    {
                        if (player == null || player.dead || player.disconnected) continue;
                        Hazards.Pool(HazardKind.VoidZone, player.transform.position, 5f, 6f, Damage(5f));
                    }
                    yield return Pause(0.8f);
                    break;
            }
        }
    }
}
