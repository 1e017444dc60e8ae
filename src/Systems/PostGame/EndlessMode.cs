/*
 * Holds the endless post-game state in static properties, with a MonoBehaviour instance that
 * resyncs the host's allow flag and draws the ascension HUD. Init resets the state whenever a
 * session starts or ends, registers save capture and restore under "postGame", and hooks up the
 * network handlers. On the host, Ascend and SetPhase change the state and then broadcast a packet
 * built by Write, which clients decode in Receive in the same field order. Restore loads a save,
 * recalculates scaling and broadcasts. Capture writes the current values over a copy of the loaded
 * save.
 */
using System;
using System.Globalization;
using System.Text;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Systems.Save;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Systems.PostGame
{
    /// <summary>
    /// Endless post-game mode.  Each ascension scales enemy health, damage,
    /// loot and night spawns.  The host saves the state with the world and
    /// keeps the clients in sync.
    /// </summary>
    public sealed class EndlessMode : MonoBehaviour
    {
        /// <summary>
        /// Written to the save as "version"; Restore never reads it back.
        /// </summary>
        public const int DataVersion = 1;

        public static bool HostEnabled { get; private set; }
        public static bool Active { get; private set; }
        public static int Ascension { get; private set; }
        /// <summary>
        /// -1 means endless mode is not active. ResetState and an inactive Restore both set this
        /// value.
        /// </summary>
        public static int EnteredDay { get; private set; } = -1;
        public static VoyagePhase Phase { get; private set; }
        public static int Voyages { get; private set; }
        public static int BobSlain { get; private set; }
        public static int EnderBobSlain { get; private set; }
        /// <summary>
        /// Set only by SetPhase on the host or by Receive on clients, and zeroed by ResetState.
        /// </summary>
        public static float ReturnWater { get; private set; }
        public static float ReturnSeconds { get; private set; }

        /// <summary>
        /// ChangePhase raises this with the old phase first and the new phase second, and only when
        /// the phase actually changes.
        /// </summary>
        public static event Action<VoyagePhase, VoyagePhase> PhaseChanged;

        /// <summary>
        /// Parallel tables in descending order that include the subtractive pairs, so Numeral can
        /// match them greedily.
        /// </summary>
        private static readonly int[] numeralValues = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        private static readonly string[] numeralSymbols = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        private static readonly Color accent = new Color(0.36f, 0.95f, 0.85f);
        /// <summary>
        /// The last object passed to Restore. Capture keeps the keys of this object that it does
        /// not write itself. ResetState clears it.
        /// </summary>
        private static JsonObject loadedData;
        private GUIStyle hudStyle;
        private GUIStyle hudShadow;

        public static void Init()
        {
            // Resetting at both start and end keeps values from leaking from one session into the
            // next.
            Session.Starting += ResetState;
            Session.Ended += ResetState;
            SaveHooks.RegisterExtension(
                "postGame",
                Capture,
                Restore);
            ModNet.OnClient(NetOp.PostGameState, Receive);
            // Sends the current state to a client once it is ready. SendTo skips hosts and peers
            // with an older protocol.
            ModNet.PeerReady += (client, protocol) => SendTo(client);
            SaveHooks.PlayerRestored += SendTo;
        }

        private static void ResetState()
        {
            Active = false;
            HostEnabled = false;
            Voyages = 0;
            BobSlain = 0;
            EnderBobSlain = 0;
            Ascension = 0;
            EnteredDay = -1;
            Phase = VoyagePhase.Ashore;
            ReturnWater = 0;
            ReturnSeconds = 0;
            loadedData = null;
        }

        /// <summary>
        /// Host only, with the mode enabled in the config and the game
        /// running in the normal game mode.
        /// </summary>
        public static bool HostAllows
        {
            get
            {
                // The null check on gameSettings has to come before gameMode is read.
                return Session.IsHost && ModConfig.PostGameEnabled.Value
                    && GameManager.gameSettings != null
                    && GameManager.gameSettings.gameMode == GameSettings.GameMode.Survival;
            }
        }

        public static float HealthFactor
        {
            // Example: Ascension 3 with AscensionHealth 0.25 gives 1 + 0.75 = 1.75. When the mode
            // is inactive the factor is 1.
            get { return Active ? 1f + Ascension * ModConfig.AscensionHealth.Value : 1f; }
        }
        public static float DamageFactor
        {
            get { return Active ? 1f + Ascension * ModConfig.AscensionDamage.Value : 1f; }
        }
        public static float LootFactor
        {
            get { return Active ? 1f + Ascension * ModConfig.AscensionLoot.Value : 1f; }
        }
        public static float NightSpawnBonus
        {
            // This bonus is additive rather than a multiplier, so it is 0 when the mode is
            // inactive.
            get { return Active ? Ascension * ModConfig.AscensionNightSpawn.Value : 0f; }
        }

        public static void Ascend(string reason)
        {
            if (!Session.IsHost)
                return;

            if (!Active)
            {
                Active = true;
                Ascension = 1;
                EnteredDay = Session.Day;
                // Only the first ascension schedules the first EnderBob, counting from the current
                // day.
                EnderBob.ScheduleFirst(Session.Day);
                Log.Info("Endless Ascendant Mode began on day " + Session.Day
                    + " (" + reason + ").");
                ServerSend.SendChatMessage(-1, "",
                    "<color=#5cf2d9>Endless Ascendant Mode has begun. <color=white>"
                    + "Muck grows stronger with every ascension.");
                Banners.Everyone("Endless Ascendant Mode",
                    "Ascension I - " + reason, accent, 6f);
            }
            else
            {
                // Raises the level by one, capped at MaxAscension, and never lowers it. For
                // example, Ascension 4 with a cap of 5 gives 5, and at 5 it stays 5. If the cap is
                // lowered to 3 while Ascension is 4, Min gives 3 and Max keeps 4. The chat message
                // and banner are still sent when the level is capped.
                Ascension = Mathf.Max(Ascension, Mathf.Min(Ascension + 1,
                    ModConfig.MaxAscension.Value));
                Log.Info("Ascension " + Ascension + " (" + reason + ").");
                ServerSend.SendChatMessage(-1, "",
                    "<color=#5cf2d9>Ascension " + Numeral(Ascension)
                    + "<color=white> - " + reason + ".");
                Banners.Everyone("Ascension " + Numeral(Ascension), reason, accent, 5f);
            }

            // Scaling is recalculated before the broadcast so the host's values match the ones
            // sent out.
            ProgressionScaler.Recalculate();
            Broadcast();
        }

        public static void RecordVoyage()
        {
            // These counters do not broadcast, so clients only see the new counts with the next
            // state packet.
            Voyages++;
        }

        public static void RecordBob()
        {
            BobSlain++;
        }

        public static void RecordEnderBob()
        {
            EnderBobSlain++;
        }

        public static void SetPhase(VoyagePhase phase, float returnWater = 0,
            float returnSeconds = 0)
        {
            if (!Session.IsHost)
                return;
            // The return values default to 0 when the caller leaves them out.
            ReturnWater = returnWater;
            ReturnSeconds = returnSeconds;
            ChangePhase(phase);
            Broadcast();
        }

        public static void NoteLeftIsland()
        {
            // Unlike SetPhase, this has no host check and no broadcast, so it changes only the
            // local phase.
            ChangePhase(VoyagePhase.AtSea);
        }

        private static void ChangePhase(VoyagePhase phase)
        {
            if (Phase == phase)
                return;

            VoyagePhase old = Phase;
            Phase = phase;
            if (PhaseChanged != null)
            {
                // Each subscriber is called separately inside Log.Guard, labelled with the name of
                // the handler's declaring type.
                foreach (var subscriber in PhaseChanged.GetInvocationList())
                {
                    var handler = (Action<VoyagePhase, VoyagePhase>)subscriber;
                    Log.Guard("Voyage phase -> " + handler.Method.DeclaringType?.Name,
                        () => handler(old, phase));
                }
            }
        }

        private static void Write(Packet p)
        {
            // Sends the live HostAllows value rather than the cached HostEnabled. EnteredDay is
            // never sent.
            p.Write(HostAllows);
            p.Write(Active);
            p.Write(Ascension);
            p.Write((int)Phase);
            p.Write(Voyages);
            p.Write(BobSlain);
            p.Write(EnderBobSlain);
            p.Write(ReturnWater);
            p.Write(ReturnSeconds);
        }

        public static void Broadcast()
        {
            if (Session.IsHost)
                ModNet.Broadcast(NetOp.PostGameState, Write);
        }

        private static void SendTo(int client)
        {
            // Only peers at or above PostGameProtocol get the packet.
            if (Session.IsHost && ModNet.PeerProtocol(client) >= ModNet.PostGameProtocol)
                ModNet.SendTo(client, NetOp.PostGameState, Write);
        }

        private static void Receive(int sender, Packet packet)
        {
            // Every field is read and range-checked before the host check, so a host reads the
            // whole packet and then drops it. Ascension is limited to 0 to 999, and seconds to 0
            // to 120.
            bool allow = NetRead.Bool(packet, "enabled");
            bool endless = NetRead.Bool(packet, "endless");
            int ascension = NetRead.Int(packet, 0, 999, "ascension");
            VoyagePhase phase = NetRead.Enum<VoyagePhase>(packet, "phase");
            int voyages = NetRead.Int(packet, 0, 100000, "voyages");
            int slain = NetRead.Int(packet, 0, 100000, "bob");
            int enderSlain = NetRead.Int(packet, 0, 100000, "ender bob");
            float water = NetRead.Float(packet, -5000, 5000, "water");
            float seconds = NetRead.Float(packet, 0, 120, "seconds");
            if (Session.IsHost)
                return;

            // Worked out before Active is overwritten. It is true only when the mode was already
            // active and the level went up, so the first activation does not log a line here.
            bool raised = endless && ascension > Ascension && Active;
            HostEnabled = allow;
            Active = endless;
            Ascension = ascension;
            Voyages = voyages;
            BobSlain = slain;
            EnderBobSlain = enderSlain;
            ReturnWater = water;
            ReturnSeconds = seconds;
            // Going through ChangePhase lets PhaseChanged subscribers on clients see phase changes
            // as well.
            ChangePhase(phase);
            if (raised)
                Log.Info("Ascension " + Ascension + ".");
        }

        private static JsonObject Capture()
        {
            JsonObject data = new JsonObject();
            // Keeps the keys of the loaded save that are not written below.
            CopyInto(data, loadedData);

            // Starts from the enderBob keys of the loaded save, then EnderBob's current capture
            // overwrites any keys they share.
            JsonObject ender = new JsonObject();
            CopyInto(ender, loadedData != null ? loadedData.Obj("enderBob") : null);
            CopyInto(ender, EnderBob.CaptureSave());

            // These keys are written after the copy, so they override the loaded values with the
            // same names.
            data.Set("version", DataVersion)
                .Set("endless", Active)
                .Set("ascension", Ascension)
                .Set("enteredDay", EnteredDay)
                .Set("voyages", Voyages)
                .Set("bobSlain", BobSlain)
                .Set("enderBobSlain", EnderBobSlain)
                .Set("enderBob", ender);
            return data;
        }

        private static void CopyInto(JsonObject target, JsonObject source)
        {
            // The source is null when no save has been loaded, or when the enderBob key is
            // missing.
            if (source == null)
                return;
            foreach (var entry in source.Entries)
                target.Set(entry.Key, entry.Value);
        }

        private static void Restore(JsonObject data)
        {
            loadedData = data;
            Active = data.Bool("endless", false);
            // A missing key defaults to 1. A saved 0 with endless set to true is raised to 1. An
            // inactive save forces 0.
            Ascension = Active ? Mathf.Clamp(data.Int("ascension", 1), 1, 999) : 0;
            // A missing enteredDay falls back to the current day.
            EnteredDay = Active ? Mathf.Max(0, data.Int("enteredDay", Session.Day)) : -1;
            Voyages = Mathf.Max(0, data.Int("voyages", 0));
            BobSlain = Mathf.Max(0, data.Int("bobSlain", 0));
            EnderBobSlain = Mathf.Max(0, data.Int("enderBobSlain", 0));
            // The phase is not saved, so a loaded game always starts Ashore. ReturnWater and
            // ReturnSeconds are left unchanged here.
            Phase = VoyagePhase.Ashore;

            JsonObject ender = data.Obj("enderBob");
            if (ender != null)
                EnderBob.RestoreSave(ender);

            ProgressionScaler.Recalculate();
            Broadcast();
            if (Active)
                Log.Info("Endless Ascendant Mode restored at ascension " + Ascension + ".");
        }

        private void Update()
        {
            // The host polls every frame, but only broadcasts when HostAllows changes, such as
            // when the config is toggled mid-game.
            if (!Session.IsHost || !Session.InGame)
                return;
            if (HostAllows == HostEnabled)
                return;
            HostEnabled = HostAllows;
            Broadcast();
        }

        private void OnGUI()
        {
            // Drawing only during the Repaint event puts the labels on screen once per frame. The
            // HUD is hidden while a modal is open.
            if (!Active || !Session.InGame || Event.current.type != EventType.Repaint || ModalLock.IsOpen)
                return;

            // Built lazily here because GUI.skin can only be used inside OnGUI.
            if (hudStyle == null)
            {
                hudStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 20,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperLeft
                };
                hudStyle.normal.textColor = new Color(accent.r, accent.g, accent.b, 0.92f);
                hudShadow = new GUIStyle(hudStyle);
                hudShadow.normal.textColor = new Color(0, 0, 0, 0.7f);
            }

            // Positions are given against a 1080-pixel-high layout. At 720 the scale is about
            // 0.667, so the label at (20,16) is drawn near (13,11).
            float scale = Screen.height / 1080f;
            Matrix4x4 previous = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            string line = "ASCENSION " + Numeral(Ascension);
            // The shadow is drawn first, 2 units down and to the right, so the main text sits on
            // top of it.
            GUI.Label(new Rect(22, 18, 400, 30), line, hudShadow);
            GUI.Label(new Rect(20, 16, 400, 30), line, hudStyle);
            // The previous matrix is put back so GUI code that runs later is not scaled.
            GUI.matrix = previous;
        }

        public static string Numeral(int value)
        {
            // Values outside 1 to 3999 are returned as plain digits, so 0 gives "0" and 4000 gives
            // "4000".
            if (value <= 0 || value >= 4000)
                return value.ToString(CultureInfo.InvariantCulture);
            StringBuilder builder = new StringBuilder();
            // Greedy matching from the largest value down. For 14: X leaves 4, then IV leaves 0,
            // giving "XIV".
            for (int i = 0; i < numeralValues.Length; i++)
                while (value >= numeralValues[i])
                {
                    builder.Append(numeralSymbols[i]);
                    value -= numeralValues[i];
                }
            return builder.ToString();
        }
    }
}
