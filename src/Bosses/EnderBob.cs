/*
 * Runs Ender Bob's visits on the host and replays each stage of them on every player's machine.
 * The host decides when he comes, either from a horn request (RequestEnderBob) or from the daily
 * schedule in Update: an omen on the first frame of a due day, then a summon once the day cycle
 * reaches dusk. Summon broadcasts the Summoning state, SpawnAfterCall waits out the ritual, spawns
 * the mob and broadcasts Intro, and the fight's brain broadcasts later phases through SetState.
 * State and the mob id are written only in Enter, which the EnderBobState client handler runs for
 * each broadcast. All fields are static, are cleared by ResetState at session start and end, and
 * the schedule part goes into the save.
 */
using System.Collections;
using UnityEngine;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using MuckAscendant.Systems.PostGame;
using MuckAscendant.Systems.Save;
using MuckAscendant.UI;

namespace MuckAscendant.Bosses
{
    // The Wyrm of the Last Tide, a world boss of Endless Ascendant Mode.
    // A player can call him by blowing the Ender Horn. He also comes on his own on a slow
    // schedule: an omen at the start of the day, then the summon at dusk. After a short
    // ritual at the ship's wheel he rises at the ship's dragon spawn.
    public sealed class EnderBob : MonoBehaviour
    {
        public static readonly Color Abyss = new Color(0.10f, 0.78f, 0.72f);
        public static readonly Color AbyssLight = new Color(0.62f, 1.00f, 0.92f);
        public static readonly Color Fury = new Color(0.95f, 0.22f, 0.55f);

        public static EnderBobState State { get; private set; } = EnderBobState.None;
        /// <summary>
        /// The range test depends on the enum's declared order putting Intro through Enraged next
        /// to each other; outside those states no mob is looked up.
        /// </summary>
        public static EliteMob Current => State >= EnderBobState.Intro && State <= EnderBobState.Enraged ? EliteMob.Find(mobId) : null;
        /// <summary>
        /// Summoning counts as active even though no mob exists yet, so a second horn or the
        /// schedule cannot start another ritual while one is running.
        /// </summary>
        public static bool Active => State == EnderBobState.Summoning || Current != null;
        public static bool Immune => State == EnderBobState.Intro || State == EnderBobState.Shift;
        /// <summary>
        /// Gives the health fraction that triggers the next phase: -1 once enraged, meaning none is
        /// left; PhaseThreeAt during Abyss; PhaseTwoAt in every other state.
        /// </summary>
        public static float NextThreshold => State == EnderBobState.Enraged ? -1f :
            State == EnderBobState.Abyss ? EnderBobBrain.PhaseThreeAt :
            EnderBobBrain.PhaseTwoAt;

        private const float SummonSeconds = 6f;

        private static EnderBob instance;
        /// <summary>
        /// -1 means no boss mob is known.
        /// </summary>
        private static int mobId = -1;
        /// <summary>
        /// Day of the next natural visit; -1 means none has been scheduled yet.
        /// </summary>
        private static int nextDay = -1;
        private static Vector3 ritualPosition;
        private static float stateStarted;
        private static float nextRitualFx;
        /// <summary>
        /// Last day Update has handled, so the omen check runs at most once per day.
        /// </summary>
        private static int lastDay;
        /// <summary>
        /// Set by an omen and cleared by Summon; while set, Update tries to summon during each dusk
        /// window.
        /// </summary>
        private static bool duskPending;

        public static void Init()
        {
            // Registered for both start and end so nothing from one match carries into the next.
            Session.Starting += ResetState;
            Session.Ended += ResetState;

            ModNet.OnClient(NetOp.EnderBobState, (sender, packet) =>
            {
                // The mob id is read in the range -1 to int.MaxValue, where -1 means the packet
                // keeps the current mob id.
                int id = NetRead.Int(packet, -1, int.MaxValue, "mob");
                EnderBobState state = NetRead.Enum<EnderBobState>(packet, "state");
                Vector3 position = NetRead.Position(packet, "position");
                Enter(id, state, position);
            });

            ModNet.OnHost(NetOp.RequestEnderBob, (sender, packet) =>
            {
                // The reported position is used only to drop the horn again if the summon is
                // refused.
                Vector3 pos = NetRead.Position(packet, "position");
                // A refused horn is dropped back where it was blown. Trust the reported
                // position only if it is close to the sender.
                if (GameManager.players != null && GameManager.players.TryGetValue(sender, out PlayerManager pm) && pm != null &&
                    (pm.transform.position - pos).sqrMagnitude > 60f * 60f) pos = pm.transform.position;
                // On success the horn stays used; otherwise it is dropped at pos and only the
                // sender is shown why.
                if (CanSummon(out string reason)) { Summon(); return; }
                EliteLoot.Drop(EnderContent.AbyssalHorn, 1, pos);
                Banners.To(sender, "No Answer", reason, Abyss, 4f);
            });
        }
        /// <summary>
        /// Coroutines need an instance, so Summon and ResetState go through this one.
        /// </summary>
        private void Awake() => instance = this;

        private static void ResetState()
        {
            State = EnderBobState.None;
            mobId = -1;
            nextDay = -1;
            lastDay = 0;
            duskPending = false;
            // Stops a SpawnAfterCall still waiting so a ritual from the old session cannot spawn
            // him into the new one.
            if (instance != null) instance.StopAllCoroutines();
        }

        // Starts counting towards his first visit from the given day, unless a visit is
        // already scheduled.
        public static void ScheduleFirst(int day)
        {
            // The delay is at least one day: with a configured 3 and day 2, he is due on day 5; a
            // configured 0 gives day 3.
            if (nextDay < 0) nextDay = day + Mathf.Max(1, ModConfig.EnderBobFirstDelayDays.Value);
            lastDay = Mathf.Max(lastDay, day);
        }

        public static bool CanSummon(out string reason)
        {
            reason = null;
            Boat boat = Boat.Instance;
            // Checks run in order and the first failure sets the reason, so a caller sees only the
            // first problem found.
            if (!LocalClient.serverOwner || instance == null || !Session.InGame)
                reason = "Not in a match";
            else if (!EndlessMode.Active)
                reason = "Ender Bob only answers in Endless Ascendant Mode";
            else if (Active)
                reason = "Ender Bob is already here";
            else if (EndlessMode.Phase != VoyagePhase.Ashore || boat == null || boat.status == Boat.BoatStatus.Left)
                reason = "The ship is at sea";
            else if (Dragon.Instance != null) reason = "Another wyrm is in the sky";
            else if (SaveSession.Restoring) reason = "The world is still being restored";
            else if (Archetypes.Get(ArchetypeKind.EnderBob).Mob == null || boat.dragonSpawnPos == null)
                reason = "Ender Bob cannot reach this island";
            return reason == null;
        }

        // Host only. Begins the summon and, after the ritual, spawns him at the ship.
        public static bool Summon()
        {
            // Checked again here because both the horn handler and the dusk schedule call in, and
            // the world may have changed since.
            if (!CanSummon(out string reason)) { Log.Info("Ender Bob cannot come: " + reason + "."); return false; }
            Boat boat = Boat.Instance;
            // The ritual centres on the ship's wheel, or on the boat itself if it has no wheel.
            Vector3 altar = boat.wheel != null ? boat.wheel.transform.position : boat.transform.position;
            // A horn summon uses up any pending omen, so he does not come a second time that dusk.
            duskPending = false;
            SetState(EnderBobState.Summoning, -1, altar);
            Banners.Everyone("The Abyss Stirs", "Something vast circles the ship", Abyss, 6f);
            ServerSend.SendChatMessage(-1, "", "<color=#1fb8a8>A horn echoes across the sea. <color=white>Ender Bob is coming for the ship!");
            instance.StartCoroutine(instance.SpawnAfterCall());
            return true;
        }

        private IEnumerator SpawnAfterCall()
        {
            yield return new WaitForSeconds(SummonSeconds);
            int id = -1;
            // id keeps -1 unless Spawn returns a value.
            Log.Guard("Spawning Ender Bob", () => id = Spawn());
            // A failed spawn broadcasts None and ends the summon; the intro effects play at the
            // altar, not at the spawn point.
            SetState(id >= 0 ? EnderBobState.Intro : EnderBobState.None, id, ritualPosition);
        }

        // Host: create the single boss mob at the ship's dragon spawn.
        private static int Spawn()
        {
            ArchetypeDef arch = Archetypes.Get(ArchetypeKind.EnderBob);
            Boat boat = Boat.Instance;
            if (arch == null || arch.Mob == null || boat == null || boat.dragonSpawnPos == null ||
                MobManager.Instance == null || MobSpawner.Instance == null) return -1;

            // At least one player is counted, so health never drops below the 0.85 base share.
            int living = Mathf.Max(1, GameRefs.LivingPlayers());
            // Health scales with living players: 1 player gives 0.85 + 0.15 = 1.0, 4 players give
            // 1.45, times the configured multiplier.
            float hp = ModConfig.EnderBobHpMultiplier.Value * (0.85f + 0.15f * living);
            float damage = ModConfig.EnderBobDamageMultiplier.Value * EndlessMode.DamageFactor;
            int id = MobManager.Instance.GetNextId();
            // The archetype, scale and damage go into the spawn payload, so each machine can turn
            // the spawned mob into Ender Bob.
            int payload = EliteSpawner.Encode(ArchetypeKind.EnderBob, ModConfig.EnderBobScale.Value, damage);
            MobSpawner.Instance.ServerSpawnNewMob(id, arch.Mob.id, boat.dragonSpawnPos.position, 1f, hp, Mob.BossType.None, payload);
            Log.Info("Ender Bob (mob " + id + ") arrives at ascension " + EndlessMode.Ascension +
                     ", health x" + hp + ", damage x" + damage + ".");
            return id;
        }

        // --- milestones, shared so every player sees and hears the same beats -----------

        // Host: tell every player.
        public static void SetState(EnderBobState state, int id, Vector3 position)
        {
            // Written as id, state as int, then position, the same order the client handler reads
            // them in.
            ModNet.Broadcast(NetOp.EnderBobState, packet => { packet.Write(id); packet.Write((int)state); packet.Write(position); });
        }

        // Host: the boss has been killed.
        public static void OnSlain(int id, Vector3 position)
        {
            SetState(EnderBobState.Fallen, id, position);
            EndlessMode.RecordEnderBob();
            // The next visit is counted from the day he dies, not from the day he came.
            nextDay = Session.Day + ModConfig.EnderBobIntervalDays.Value;
            EndlessMode.Ascend("Ender Bob has fallen");
        }

        // --- host: ritual, schedule, omens ----------------------------------------------

        private void Update()
        {
            // Runs on every machine that is in the Summoning state, so each one draws the ritual;
            // the rest of Update is host only.
            if (State == EnderBobState.Summoning) AnimateCall();
            if (!Session.IsHost || !Session.InGame || SaveSession.Restoring || !EndlessMode.Active) return;

            // The boss vanished without a death: clear the fight.
            if (State >= EnderBobState.Intro && State <= EnderBobState.Enraged && EliteMob.Find(mobId) == null && Time.time - stateStarted > 3f)
                SetState(EnderBobState.None, -1, ritualPosition);

            int day = Session.Day;
            if (day > lastDay)
            {
                lastDay = day;
                // Sessions that never called ScheduleFirst start their count on the first day seen
                // here.
                if (nextDay < 0) ScheduleFirst(day);
                if (ModConfig.EnderBobNaturalSpawn.Value && day >= nextDay && !Active)
                {
                    duskPending = true;
                    ServerSend.SendChatMessage(-1, "", "<color=#1fb8a8>The tide is wrong today. <color=white>Ender Bob will come for the ship at nightfall...");
                    Banners.Everyone("An Omen", "Ender Bob comes at nightfall", Abyss, 6f);
                }
            }

            // Dusk is the part of the day cycle from 0.55 to 0.95.
            if (!duskPending || DayCycle.time < 0.55f || DayCycle.time > 0.95f) return;
            // While he cannot come, duskPending stays set, so the attempt repeats every frame of
            // this dusk and of later ones.
            if (!CanSummon(out string reason)) return;
            // The next visit is set before Summon, which clears duskPending.
            nextDay = day + ModConfig.EnderBobIntervalDays.Value;
            Summon();
        }

        // Test tools: announce his coming at the next dusk.
        public static string ForceOmen()
        {
            if (!LocalClient.serverOwner || instance == null || !Session.InGame) return "Not in a match";
            if (!EndlessMode.Active) return "Ender Bob only answers in Endless Ascendant Mode";
            if (Active) return "Ender Bob is already here";
            if (duskPending) return "The omen has already been seen today";
            duskPending = true;
            // Marks today as handled so Update's daily check does not announce a second omen
            // today.
            lastDay = Mathf.Max(lastDay, Session.Day);
            Log.Info("Test tools: Ender Bob omen on day " + Session.Day + ".");
            ServerSend.SendChatMessage(-1, "", "<color=#1fb8a8>The tide is wrong today. <color=white>Ender Bob will come for the ship at nightfall...");
            Banners.Everyone("An Omen", "Ender Bob comes at nightfall", Abyss, 6f);
            return null;
        }

        public static bool OmenPending
        {
            get { return duskPending; }
        }

        // A fight in progress is saved as a pending omen, so he returns at the next dusk.
        public static JsonObject CaptureSave()
        {
            // A fight or ritual in progress is saved as a pending omen, so after loading he comes
            // again at the next dusk.
            return new JsonObject().Set("nextDay", nextDay).Set("lastDay", lastDay).Set("duskPending", duskPending || Active);
        }

        public static void RestoreSave(JsonObject data)
        {
            // Missing keys fall back to an unscheduled visit, day 0 and no omen.
            nextDay = data.Int("nextDay", -1);
            lastDay = Mathf.Max(0, data.Int("lastDay", 0));
            duskPending = data.Bool("duskPending", false);
        }

        private static void Enter(int id, EnderBobState state, Vector3 position)
        {
            State = state;
            stateStarted = Time.time;
            // A -1 id keeps the previous mob id, so a None sent after the fight still knows which
            // mob it was.
            if (id >= 0) mobId = id;

            // Looked up before the switch so Enraged can speed up the mob if this machine has it.
            EliteMob mob = EliteMob.Find(mobId);
            switch (state)
            {
                case EnderBobState.Summoning:
                    // A new ritual forgets the old mob.
                    mobId = -1;
                    ritualPosition = position;
                    // Zero lets the first ritual effect play on the next frame.
                    nextRitualFx = 0f;
                    Vfx.Telegraph(position, Abyss, 14f, SummonSeconds);
                    Sfx.PlayFlat("TitanSpawn", 0.8f, 0.6f);
                    Sfx.Play("WindHitFx", position, 1f, 0.5f, 250f);
                    break;
                case EnderBobState.Intro:
                    Banners.Local("Ender Bob", "Wyrm of the Last Tide", AbyssLight, 5f);
                    Vfx.Explosion(position, Abyss, 16f);
                    Vfx.Shake(position, 200f, 0.8f);
                    Sfx.PlayFlat("Dragon_roar", 1f, 0.6f);
                    break;
                case EnderBobState.Shift:
                    Sfx.PlayFlat("Dragon_roar", 0.9f, 0.75f);
                    Sfx.PlayFlat("ChargeLaser", 0.8f, 0.4f);
                    Vfx.Shake(position, 200f, 0.6f);
                    break;
                case EnderBobState.Abyss:
                    Banners.Local("The Abyss Opens", "Ender Bob drags the deep sea with it", Abyss, 4f);
                    Vfx.Explosion(position, Abyss, 14f);
                    break;
                case EnderBobState.Enraged:
                    Banners.Local("Enraged", "The last tide breaks", Fury, 4f);
                    Sfx.PlayFlat("Dragon_roar", 1f, 0.5f);
                    Vfx.Explosion(position, Fury, 18f);
                    Vfx.Shake(position, 200f, 1f);
                    // The enrage speed is applied to the mob on each machine that can find it.
                    if (mob != null) mob.Enrage(ModConfig.EnderBobEnrageSpeed.Value, Fury);
                    break;
                case EnderBobState.Fallen:
                    Banners.Local("Ender Bob Slain", "The deep falls silent", AbyssLight, 6f);
                    Sfx.PlayFlat("pickup_orange", 1f, 0.7f);
                    Vfx.Explosion(position, Abyss, 20f);
                    Vfx.Beam(position, position + Vector3.up * 220f, AbyssLight, 10f, 2.5f);
                    Vfx.Shake(position, 200f, 1f);
                    break;
            }
        }

        // Beams and bursts around the altar that quicken as the ritual nears its end.
        private static void AnimateCall()
        {
            if (Time.time < nextRitualFx) return;
            // Progress goes from 0 to 1 over the ritual; the gap between effects shrinks from 0.45
            // s to 0.12 s, so at 3 s it is 0.285 s.
            float progress = Mathf.Clamp01((Time.time - stateStarted) / SummonSeconds);
            nextRitualFx = Time.time + Mathf.Lerp(0.45f, 0.12f, progress);
            // A random spot 4 to 14 units from the altar in a random direction on the horizontal
            // plane.
            Vector3 spot = ritualPosition + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(4f, 14f);
            Vfx.Beam(spot, spot + Vector3.up * 60f, AbyssLight, 0.8f, 0.5f);
            Vfx.Burst(spot, Abyss, 12, 8f, 0.6f, 0.7f, 0.3f);
            Vfx.Ring(ritualPosition + Vector3.up * 0.5f, Abyss, 2f, 16f, 1.2f, 0.4f);
            Sfx.Play("WaterHitFx", spot, 0.5f, 0.6f, 120f);
        }
    }
}
