using UnityEngine;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using MuckAscendant.Systems.Save;
using MuckAscendant.UI;

namespace MuckAscendant.Bosses
{
    // The Void Sovereign, Devourer of Stars: the raid boss.
    // A player can call it by breaking a Void Sigil. It also comes on its own at night, from
    // the configured first day and then every few days. The host runs the fight (SovereignBrain)
    // and sends each change of state to every machine, so the boss bar and the immunity follow.
    public sealed class RaidBoss : MonoBehaviour
    {
        private static readonly Color Void = new Color(0.42f, 0.10f, 0.80f);
        private static readonly Color VoidLight = new Color(0.84f, 0.55f, 1.00f);
        private static readonly Color Fury = new Color(1.00f, 0.16f, 0.36f);

        public static RaidState State { get; private set; } = RaidState.None;
        /// <summary>
        /// Relies on the declared order of RaidState: every state from Intro to Enraged counts as
        /// a live fight, so Current is null at None and after the fall.
        /// </summary>
        public static EliteMob Current => State >= RaidState.Intro && State <= RaidState.Enraged ? EliteMob.Find(mobId) : null;
        public static bool Active => Current != null;
        public static bool Immune => State == RaidState.Intro || State == RaidState.Transition;

        private static RaidBoss instance;
        private static int mobId = -1;
        private static float stateStarted;
        // The highest day whose night was already handled, so each night brings it at most once.
        private static int lastNight;

        public static void Init()
        {
            Session.Starting += ResetState;
            Session.Ended += ResetState;

            ModNet.OnClient(NetOp.RaidState, (sender, packet) =>
            {
                // An id of -1 is allowed and means "keep the current mob id" in Enter.
                int id = NetRead.Int(packet, -1, int.MaxValue, "mob");
                RaidState state = NetRead.Enum<RaidState>(packet, "state");
                Vector3 position = NetRead.Position(packet, "position");
                Enter(id, state, position);
            });

            ModNet.OnHost(NetOp.RequestSummon, (sender, packet) =>
            {
                Vector3 pos = NetRead.Position(packet, "position");
                // The boss comes to the sender, and a refused sigil is dropped back there. Trust
                // the reported position only if it is close to the sender.
                if (GameManager.players != null && GameManager.players.TryGetValue(sender, out PlayerManager pm) && pm != null &&
                    (pm.transform.position - pos).sqrMagnitude > 60f * 60f) pos = pm.transform.position;
                // A sigil that cannot summon is refunded at the sender and the sender is told why.
                string reason;
                if (CanSummon(out reason) && Summon(pos)) return;
                EliteLoot.Drop(AstralContent.VoidSigil, 1, pos);
                Banners.To(sender, Active ? "ALREADY AWAKE" : "No Answer", reason ?? "The Void Sovereign could not come", Void, 4f);
            });
        }

        private void Awake() => instance = this;

        private static void ResetState()
        {
            State = RaidState.None;
            mobId = -1;
            lastNight = 0;
        }

        public static bool CanSummon(out string reason)
        {
            reason = null;
            // The checks run in order and only the first failing one becomes the reason.
            if (!LocalClient.serverOwner || instance == null || !Session.InGame)
                reason = "Not in a match";
            else if (Active)
                reason = "The Void Sovereign is already awake";
            else if (SaveSession.Restoring)
                reason = "The world is still being restored";
            else if (Archetypes.Get(ArchetypeKind.VoidSovereign) == null || Archetypes.Get(ArchetypeKind.VoidSovereign).Mob == null)
                reason = "The Void Sovereign cannot reach this island";
            return reason == null;
        }

        // Host only. Spawns the Sovereign near the position and announces it.
        public static bool Summon(Vector3 position)
        {
            if (!CanSummon(out string reason)) { Log.Info("The Void Sovereign cannot come: " + reason + "."); return false; }
            ArchetypeDef def = Archetypes.Get(ArchetypeKind.VoidSovereign);
            // A free spot a little away from the position, else the position itself.
            if (!GameRefs.TryFindSpawnPoint(position, 12f, 24f, out Vector3 at)) at = position;
            // EliteSpawner applies the raid health and damage settings.
            int id = EliteSpawner.Spawn(def, at, Mob.BossType.None);
            if (id < 0) { Log.Info("The Void Sovereign could not be spawned."); return false; }
            SetState(RaidState.Intro, id, at);
            Banners.Everyone(def.Name, def.Warning, def.Tint, 7f);
            ServerSend.SendChatMessage(-1, "", "<color=#d68bff>The stars go dark. <color=white>The Void Sovereign, Devourer of Stars, has awakened!");
            Log.Info("The Void Sovereign (mob " + id + ") arrives on day " + Session.Day + ".");
            return true;
        }

        // Host: tell every player.
        public static void SetState(RaidState state, int id, Vector3 position)
        {
            // This only broadcasts. State changes in Enter when the packet arrives, which on the
            // host happens at once through the local delivery of Broadcast.
            ModNet.Broadcast(NetOp.RaidState, packet => { packet.Write(id); packet.Write((int)state); packet.Write(position); });
        }

        // --- host: natural arrival ---------------------------------------------------------

        private void Update()
        {
            if (!Session.IsHost || !Session.InGame || SaveSession.Restoring) return;

            // The boss vanished without a death: clear the fight.
            if (State >= RaidState.Intro && State <= RaidState.Enraged && EliteMob.Find(mobId) == null && Time.time - stateStarted > 3f)
                SetState(RaidState.None, -1, Vector3.zero);

            // Night is the window from 0.55 to 0.95 of the day cycle.
            int day = Session.Day;
            if (day <= lastNight || DayCycle.time < 0.55f || DayCycle.time > 0.95f) return;
            // Nights that are not due, or on which it is already here, are done at once.
            if (!IsDue(day) || Active) { lastNight = day; return; }
            // With nobody alive or the boss unable to come, the check repeats within this night.
            PlayerManager player = GameRefs.RandomLivingPlayer();
            if (player == null || !CanSummon(out _)) return;
            lastNight = day;
            Summon(player.transform.position);
        }

        // Due from FirstDay, then every IntervalDays. Example: first day 12 and interval 10 give
        // the nights of days 12, 22, 32.
        private static bool IsDue(int day)
        {
            int first = ModConfig.RaidBossFirstDay.Value;
            return ModConfig.RaidBossNaturalSpawn.Value && day >= first &&
                   (day - first) % Mathf.Max(1, ModConfig.RaidBossIntervalDays.Value) == 0;
        }

        // --- every machine: the beats of the fight ------------------------------------------

        private static void Enter(int id, RaidState state, Vector3 position)
        {
            State = state;
            stateStarted = Time.time;
            // A negative id keeps the mob id already known.
            if (id >= 0) mobId = id;

            EliteMob mob = EliteMob.Find(mobId);
            switch (state)
            {
                case RaidState.Intro:
                    Vfx.Explosion(position, Void, 14f);
                    Vfx.Beam(position, position + Vector3.up * 120f, VoidLight, 6f, 2f);
                    Vfx.Shake(position, 150f, 0.7f);
                    Sfx.PlayFlat("TitanSpawn", 0.9f, 0.7f);
                    break;
                case RaidState.Transition:
                    Banners.Local("The Void Gathers", "It cannot be hurt - get away!", VoidLight, 3f);
                    Sfx.PlayFlat("ChargeLaser", 0.9f, 0.5f);
                    Vfx.Shake(position, 150f, 0.5f);
                    break;
                case RaidState.Enraged:
                    Banners.Local("Enraged", "The Void Sovereign devours the light", Fury, 4f);
                    Sfx.PlayFlat("TitanSpawn", 1f, 0.9f);
                    Vfx.Explosion(position, Fury, 16f);
                    Vfx.Shake(position, 150f, 0.9f);
                    // Each machine speeds up its own animation with its own setting.
                    if (mob != null) mob.Enrage(ModConfig.RaidBossEnrageSpeed.Value, Fury);
                    break;
                case RaidState.Fallen:
                    Banners.Local("Void Sovereign Slain", "The stars shine again", VoidLight, 6f);
                    Sfx.PlayFlat("pickup_orange", 1f, 0.7f);
                    Vfx.Explosion(position, Void, 18f);
                    Vfx.Beam(position, position + Vector3.up * 200f, VoidLight, 8f, 2.5f);
                    Vfx.Shake(position, 150f, 0.8f);
                    break;
            }
        }
    }
}
