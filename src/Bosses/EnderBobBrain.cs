/*
 * Drives Ender Bob's fight as a state machine checked each frame: Intro for a set time, Combat
 * until health falls to PhaseTwoAt, a Shift, Abyss until PhaseThreeAt, another Shift, then Enraged
 * for the rest of the fight. Every change goes through Change, which broadcasts it with
 * EnderBob.SetState so each player gets the same effects. Abilities run through Cast, which steps
 * one Perform sequence; the casting flag keeps two from overlapping, and BeginShift stops any that
 * are running. The more phases pass, the more abilities Choose can pick from, and once he is
 * enraged Enderlings are summoned on a timer.
 */
using System.Collections;
using UnityEngine;
using MuckAscendant.Core;

namespace MuckAscendant.Bosses
{
    // Ender Bob's fight: a short intro, two phase shifts at health thresholds, his abilities,
    // and minions once he is enraged.
    public sealed class EnderBobBrain : ArchetypeBrain
    {
        public const float PhaseTwoAt = 0.66f;
        public const float PhaseThreeAt = 0.33f;

        private const float IntroSeconds = 3f;
        private const float ShiftSeconds = 3.5f;
        private const float MinionInterval = 22f;
        private const float MaxShotRange = 150f;

        private readonly System.Collections.Generic.List<int> minions = new System.Collections.Generic.List<int>();
        /// <summary>
        /// This field is the brain's own copy of the phase, separate from the static EnderBob.State
        /// that Enter sets.
        /// </summary>
        private EnderBobState state = EnderBobState.Intro;
        /// <summary>
        /// The phase to enter when the current Shift ends.
        /// </summary>
        private EnderBobState afterShift;
        private float stateEnds;
        private float nextCast;
        private float nextMinions;
        private bool casting;

        protected override float Cooldown { get { return 4.2f; } }
        protected override float AbilityPace { get { return 1f; } }

        private void Start()
        {
            // The first cast comes 1.5 s after the intro ends, 4.5 s after Start.
            stateEnds = Time.time + IntroSeconds;
            nextCast = stateEnds + 1.5f;
        }

        protected override void Update()
        {
            // A missing or dead mob does nothing, so thresholds and casts stop once he dies.
            if (Elite == null || Elite.Hitable == null || Elite.Hitable.hp <= 0) return;
            switch (state)
            {
                case EnderBobState.Intro:
                    // Returns, so nothing is cast during the intro.
                    if (Time.time >= stateEnds) Change(EnderBobState.Combat);
                    return;
                case EnderBobState.Combat:
                    // A single large hit can skip past both thresholds; Abyss then shifts again on
                    // the next frame it runs.
                    if (HealthFraction <= PhaseTwoAt) BeginShift(EnderBobState.Abyss);
                    break;
                case EnderBobState.Abyss:
                    if (HealthFraction <= PhaseThreeAt) BeginShift(EnderBobState.Enraged);
                    break;
                case EnderBobState.Shift:
                    if (Time.time >= stateEnds) EndShift();
                    // No casts or threshold checks while a shift is running.
                    return;
                case EnderBobState.Enraged:
                    if (Time.time >= nextMinions) SummonEnderlings();
                    break;
            }
            if (casting || Time.time < nextCast) return;
            PlayerManager target = GameRefs.RandomLivingPlayer();
            // With no living target the next cast attempt waits 1 s.
            if (target == null) { nextCast = Time.time + 1f; return; }
            StartCoroutine(Cast(target));
        }

        private IEnumerator Cast(PlayerManager target)
        {
            casting = true;
            int ability = Choose(Vector3.Distance(transform.position, target.transform.position));
            IEnumerator steps = Perform(ability, target);
            // The cast ends early if the target is destroyed or a shift has begun.
            while (target != null && state != EnderBobState.Shift)
            {
                bool more = false;
                // more stays false unless MoveNext returns true, so a step that does not finish
                // normally ends the ability.
                Log.Guard("Ender Bob ability " + ability, () => more = steps.MoveNext());
                if (!more) break;
                yield return steps.Current;
            }
            // The cooldown is 4.2 s times a random 0.8 to 1.2, divided by Haste: with Haste 1.5
            // that gives 2.24 to 3.36 s.
            nextCast = Time.time + Cooldown * Random.Range(0.8f, 1.2f) / Haste;
            casting = false;
        }

        private void Change(EnderBobState next)
        {
            state = next;
            EnderBob.SetState(next, Mob.GetId(), transform.position);
        }

        private void BeginShift(EnderBobState next)
        {
            // This cancels the running cast and any pending LeaveFire pools as well.
            StopAllCoroutines();
            // Needed because the stopped Cast never reaches the line that clears the flag.
            casting = false;
            afterShift = next;
            stateEnds = Time.time + ShiftSeconds;
            Change(EnderBobState.Shift);
            // Each living player gets a void strike as the shift begins.
            foreach (PlayerManager player in Living())
                Hazards.Blast(HazardKind.VoidStrike, player.transform.position, 9f, 3.2f, Damage(26f));
        }

        private void EndShift()
        {
            Change(afterShift);
            // The first cast of the new phase comes 1.5 s after the shift ends.
            nextCast = Time.time + 1.5f;
            // Only entering Enraged gives the haste, the minion timer and the opening waves.
            if (afterShift != EnderBobState.Enraged) return;
            Haste = ModConfig.EnderBobEnrageSpeed.Value;
            nextMinions = Time.time + 3f;
            foreach (PlayerManager player in Living())
                Hazards.Wave(HazardKind.VoidWave, player.transform.position + Random.insideUnitSphere * 6f,
                    30f, 0.8f, 15f, Damage(16f));
        }

        private void SummonEnderlings()
        {
            nextMinions = Time.time + MinionInterval;
            // Dead or despawned minions are pruned first so they do not count against the limit.
            minions.RemoveAll(id => EliteMob.Find(id) == null);
            // Example: 2 players, a limit of 6 and 2 minions alive gives min(4, 4) = 4; if the
            // limit is already met, wanted is 0 or less and none spawn.
            int wanted = Mathf.Min(2 + GameRefs.LivingPlayers(), ModConfig.EnderBobMaxMinions.Value - minions.Count);
            for (int i = 0; i < wanted; i++)
            {
                PlayerManager player = GameRefs.RandomLivingPlayer();
                // A player with no spawn point found between 8 and 18 units away is skipped, so
                // fewer than wanted can appear.
                if (player == null || !GameRefs.TryFindSpawnPoint(player.transform.position, 8f, 18f, out Vector3 point)) continue;
                int id = EliteSpawner.Spawn(Archetypes.Get(ArchetypeKind.Voidling), point, Mob.BossType.None);
                if (id >= 0) minions.Add(id);
            }
        }

        private static System.Collections.Generic.List<PlayerManager> Living()
        {
            var alive = new System.Collections.Generic.List<PlayerManager>();
            if (GameManager.players == null) return alive;
            foreach (PlayerManager player in GameManager.players.Values)
                if (player != null && !player.dead && !player.disconnected) alive.Add(player);
            return alive;
        }

        protected override int Choose(float distance)
        {
            // Combat picks from abilities 0 to 2, Abyss adds the wave and zones (0 to 4), and
            // Enraged adds the finale (5).
            int count = state == EnderBobState.Enraged ? 6 : state == EnderBobState.Abyss ? 5 : 3;
            int pick = Pick(count);
            // Beyond 150 units the void shots give way to void striking.
            if (pick == 1 && distance > MaxShotRange) return 0;
            return pick;
        }

        protected override IEnumerator Perform(int ability, PlayerManager target)
        {
            bool enraged = state == EnderBobState.Enraged;
            switch (ability)
            {
                case 0: // void striking
                    // There are 8 strikes, or 12 when enraged, 0.3 s apart: every fourth goes to a
                    // random player, and each first of four uses Near with 0 rather than 7.
                    for (int i = 0; i < (enraged ? 12 : 8); i++)
                    {
                        PlayerManager player = i % 4 == 3 ? GameRefs.RandomLivingPlayer() : target;
                        if (player != null)
                            Hazards.Blast(HazardKind.VoidStrike, Near(player, i % 4 == 0 ? 0f : 7f), 4.5f, 1.4f, Damage(18f));
                        yield return Pause(0.3f);
                    }
                    break;
                case 1: // void shots
                    for (int i = 0; i < (enraged ? 4 : 3); i++)
                    {
                        // The origin and aim are taken again for each volley, so every volley
                        // tracks the target.
                        Vector3 origin = Chest;
                        Vector3 aim = (target.transform.position + Vector3.up * 0.5f - origin).normalized;
                        // Seven shots 5 degrees apart, a 30 degree fan, each with speed 44.
                        for (int j = -3; j <= 3; j++)
                            Hazards.Shot(HazardKind.VoidShot, origin, Quaternion.Euler(0f, j * 5f, 0f) * aim * 44f, 2.8f, Damage(12f));
                        yield return Pause(0.8f);
                    }
                    break;
                case 2: // a meteor stream
                    Vector3 direction = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                    // The stream runs along a random line from 12 units before the target to 12
                    // beyond: blasts at -12, -8 ... +12, with fire after blasts 0, 2, 4 and 6.
                    Vector3 start = target.transform.position - direction * 12f;
                    for (int i = 0; i < 7; i++)
                    {
                        Vector3 spot = start + direction * (i * 4f);
                        Hazards.Blast(HazardKind.Meteor, spot, 4f, 1.3f, Damage(16f));
                        if (i % 2 == 0) StartCoroutine(LeaveFire(spot));
                        yield return Pause(0.22f);
                    }
                    break;
                case 3: // a sweeping void wave
                    for (int i = 0; i < 2; i++)
                    {
                        foreach (PlayerManager player in Living())
                            Hazards.Wave(HazardKind.VoidWave, Near(player, 5f), 26f, i == 0 ? 1.1f : 0.6f, 14f, Damage(15f));
                        yield return Pause(1.6f);
                    }
                    break;
                case 4: // void zones
                    foreach (PlayerManager player in Living())
                    {
                        // Each player gets one zone under them and a second placed by Near with
                        // 10.
                        Hazards.Pool(HazardKind.VoidZone, player.transform.position, 5f, 7f, Damage(5f));
                        Hazards.Pool(HazardKind.VoidZone, Near(player, 10f), 4f, 7f, Damage(5f));
                    }
                    yield return Pause(0.8f);
                    break;
                default: // the great void strike of the finale
                    // Index 5, reachable only when enraged: a heavy strike on every player, then
                    // 10 meteors at random players.
                    foreach (PlayerManager player in Living())
                        Hazards.Blast(HazardKind.VoidStrike, player.transform.position, 9f, 2.2f, Damage(28f));
                    yield return Pause(2.4f);
                    for (int i = 0; i < 10; i++)
                    {
                        PlayerManager player = GameRefs.RandomLivingPlayer();
                        if (player != null) Hazards.Blast(HazardKind.Meteor, Near(player, 9f), 4f, 1.2f, Damage(16f));
                        yield return Pause(0.2f);
                    }
                    break;
            }
        }

        private IEnumerator LeaveFire(Vector3 spot)
        {
            // The fire pool appears 1.4 s after its meteor, so it lands after the blast.
            yield return new WaitForSeconds(1.4f);
            Hazards.Pool(HazardKind.FirePool, spot, 3.2f, 4.5f, Damage(4f));
        }
    }
}
