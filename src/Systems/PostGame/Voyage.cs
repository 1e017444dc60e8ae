/*
 * Runs the post-game voyage loop on top of the ship's wheel and Bob's death. Using the wheel opens
 * a local choice window. The pick goes to the host as a PostGameChoice packet, and the host checks
 * it again before sailing or ascending. When Bob is slain at sea, the Dragon patch holds back the
 * vanilla game over and moves the phase to Deciding; the host's Update then offers Return to Muck
 * or Sail Home. Returning animates the sea and the ship back to the shore recorded at Boat.Start
 * or just before leaving, revives the fallen and restarts spawns. Static state (the shore record,
 * decisionAt, returnEndsAt) is cleared whenever a session starts or ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Systems.Save;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Systems.PostGame
{
    /// <summary>
    /// Nearly everything is static; Awake stores whichever instance woke last, and only the return
    /// coroutine and StopAllCoroutines need that instance.
    /// </summary>
    public sealed class Voyage : MonoBehaviour
    {
        /// <summary>
        /// Accent for the Ascend and Return options and the "Muck Endures" banner; gold marks
        /// sailing, going home and the Bob banners.
        /// </summary>
        private static readonly Color sea = new Color(0.36f, 0.95f, 0.85f);
        private static readonly Color gold = new Color(1f, 0.8f, 0.3f);

        private static Voyage instance;

        // The shore the ship cast off from, where it is brought back when Bob falls;
        // never a position hardcoded for an island somewhere else.
        private static bool shoreKnown;
        /// <summary>
        /// Y position of the water transform when the shore was recorded; only meaningful while
        /// shoreKnown is true.
        /// </summary>
        private static float shoreWater;
        private static Vector3 shorePosition;
        private static Quaternion shoreRotation;

        /// <summary>
        /// Private Boat fields reached through GameRefs; each ref is tested for null before use, so
        /// a missing field degrades to vanilla behaviour instead of throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Boat, bool> sinking =
            GameRefs.Field<Boat, bool>("sinking");
        private static readonly AccessTools.FieldRef<Boat, Rigidbody> boatBody =
            GameRefs.Field<Boat, Rigidbody>("rb");
        private static readonly AccessTools.FieldRef<Boat, FinishGameInteract> wheelInteract =
            GameRefs.Field<Boat, FinishGameInteract>("wheelInteract");

        /// <summary>
        /// Unscaled time at which the host's Update opens the Bob decision window; -1 means nothing
        /// is pending.
        /// </summary>
        private static float decisionAt = -1f;
        /// <summary>
        /// Unscaled time at which the return leg is treated as finished and the phase goes back to
        /// Ashore; -1 means no return is running.
        /// </summary>
        private static float returnEndsAt = -1f;

        /// <summary>
        /// Clears static state at the start and end of every session, registers the host-side
        /// handler for choice packets, and listens for phase changes, which drive the banners and
        /// the return animation.
        /// </summary>
        public static void Init()
        {
            Session.Starting += ResetState;
            Session.Ended += ResetState;
            ModNet.OnHost(NetOp.PostGameChoice, ReceiveChoice);
            EndlessMode.PhaseChanged += OnPhaseChanged;
        }

        private void Awake() { instance = this; }

        /// <summary>
        /// Also stops a return coroutine still running from a previous session, so it cannot move
        /// water or the ship in the next one.
        /// </summary>
        private static void ResetState()
        {
            shoreKnown = false;
            decisionAt = returnEndsAt = -1f;
            if (instance != null) instance.StopAllCoroutines();
        }

        // ----- The wheel -------------------------------------------------------------

        private static int MyId { get { return LocalClient.instance != null ? LocalClient.instance.myId : -1; } }

        /// <summary>
        /// Players the ship's counter currently holds; 0 whenever the boat or its counter list is
        /// missing.
        /// </summary>
        public static int PlayersAboard
        {
            get
            {
                Boat boat = Boat.Instance;
                return boat != null && boat.countPlayers != null && boat.countPlayers.players != null
                    ? boat.countPlayers.players.Count
                    : 0;
            }
        }

        /// <summary>
        /// Falls back to 1 without a GameManager, so the aboard check cannot pass with zero
        /// players.
        /// </summary>
        public static int PlayersInLobby { get { return GameManager.instance != null ? GameManager.instance.GetPlayersInLobby() : 1; } }

        /// <summary>
        /// Ready means the wheel object exists and is active in the hierarchy and the ship has not
        /// already left.
        /// </summary>
        public static bool WheelReady
        {
            get
            {
                Boat boat = Boat.Instance;
                FinishGameInteract wheel = boat != null && wheelInteract != null ? wheelInteract(boat) : null;
                return wheel != null && wheel.gameObject.activeInHierarchy && boat.status != Boat.BoatStatus.Left;
            }
        }

        /// <summary>
        /// Runs locally on whoever pressed the wheel; nothing happens here until the host gets the
        /// chosen option. With 2 of 3 players aboard, Set Sail is locked with "(2/3)"; the Ender
        /// Bob lock only shows once everyone is aboard, because it is an else branch.
        /// </summary>
        private static void OpenWheelChoice()
        {
            if (ChoiceWindow.Instance == null) return;
            int aboard = PlayersAboard, inLobby = PlayersInLobby;
            var options = new List<ChoiceOption>();
            ChoiceOption sail = new ChoiceOption
            {
                Heading = "Set Sail",
                Description = "Leave Muck behind. The sea rises, the island sinks and Bob attacks the ship.\n\nDefeat Bob, then return to the island or sail home." + (EndlessMode.Active ? "\n\nBob grows stronger with every ascension." : ""),
                Accent = gold,
                Chosen = delegate { SendChoice(VoyageChoice.SetSail); }
            };
            if (aboard < inLobby) sail.Locked = "Every player must be aboard (" + aboard + "/" + inLobby + ")";
            else if (EnderBob.Active) sail.Locked = "Ender Bob bars the way";
            options.Add(sail);
            // Staying is only offered the first time; once Endless mode is active the ship is the
            // only way forward.
            if (!EndlessMode.Active)
            {
                options.Add(new ChoiceOption
                {
                    Heading = "Stay and Ascend",
                    Description = "Remain on Muck in Endless Ascendant Mode. Enemies grow stronger with every ascension, and Ender Bob begins to hunt the island.\n\nThe ship will wait for you.",
                    Accent = sea,
                    Chosen = delegate { SendChoice(VoyageChoice.Ascend); }
                });
            }
            string blurb = EndlessMode.Active
                ? "Ascension " + EndlessMode.Numeral(EndlessMode.Ascension) + " - the sea calls again."
                : "The ship is repaired. Where does the journey lead?";
            // The wind sound plays only when the window actually opened.
            if (ChoiceWindow.Instance.Show("The Ship Is Ready", blurb, options, true))
                Sfx.PlayFlat(Sfx.Wind, 0.6f, 0.8f);
        }

        // A client never acts on what it chose; it only asks the host.

        private static void SendChoice(VoyageChoice choice)
        {
            // The choice travels as its integer value; the host rebuilds the enum with
            // NetRead.Enum.
            ModNet.Request(NetOp.PostGameChoice, delegate(Packet p) { p.Write((int)choice); });
        }

        /// <summary>
        /// Host side. Every choice is dropped unless the host allows Endless mode and a match is
        /// running. Any client may ask to sail or ascend, but only the host's own id may settle the
        /// end of a voyage; another sender raises NetFormatException. Values outside the four cases
        /// do nothing.
        /// </summary>
        private static void ReceiveChoice(int sender, Packet packet)
        {
            VoyageChoice choice = NetRead.Enum<VoyageChoice>(packet, "choice");
            if (!EndlessMode.HostAllows || !Session.InGame) return;
            switch (choice)
            {
                case VoyageChoice.SetSail: SetSail(sender); break;
                case VoyageChoice.Ascend: StayAndAscend(sender); break;
                case VoyageChoice.ReturnToMuck:
                case VoyageChoice.SailHome:
                    if (sender != MyId) throw new NetFormatException("only the host decides the end of a voyage");
                    Decide(choice);
                    break;
            }
        }

        /// <summary>
        /// Used in logs and chat; a client id with no known player is reported as the host.
        /// </summary>
        private static string NameOf(int client)
        {
            Player player = ModNet.PlayerOf(client);
            return player != null ? SaveSession.Sanitize(player.username, "A player") : "The host";
        }

        private static void SetSail(int sender)
        {
            // Re-checked on the host, never trusted from the client; the same condition the
            // wheel prompt uses.
            Boat boat = Boat.Instance;
            // The same state checks as WheelReady plus the phase, so a stale or forged request
            // while at sea or under Ender Bob is ignored without a reply.
            if (EndlessMode.Phase != VoyagePhase.Ashore || boat == null || !WheelReady || EnderBob.Active) return;
            if (PlayersAboard < PlayersInLobby)
            {
                // Only the requesting player gets this banner.
                Banners.To(sender, "Not Everyone Is Aboard", PlayersAboard + "/" + PlayersInLobby + " players on the ship", gold, 4f);
                return;
            }
            Log.Info(NameOf(sender) + " set sail (ascension " + EndlessMode.Ascension + ").");
            // Sails by sending the game's own interact for the wheel, identified by its id.
            ClientSend.Interact(wheelInteract(boat).GetId());
        }

        // Host-only test tooling: start the voyage without standing at the wheel and
        // without waiting for every player aboard.
        public static string ForceSail()
        {
            // Returns a reason string on refusal and null on success. The checks run in a fixed
            // order, so the first failing condition is the one reported.
            if (!Session.IsHost || !Session.InGame) return "Only the host can sail, and only during a match";
            Boat boat = Boat.Instance;
            if (boat == null) return "There is no ship on this island";
            if (EndlessMode.Phase != VoyagePhase.Ashore || boat.status == Boat.BoatStatus.Left) return "The ship is already at sea";
            if (!WheelReady) return "The ship is not repaired yet (use Ready ship first)";
            if (EnderBob.Active) return "Ender Bob bars the way";
            // Closes any open choice window so it cannot be answered after the ship leaves.
            if (ChoiceWindow.Instance != null) ChoiceWindow.Instance.Cancel();
            Log.Info("Test tools: set sail (ascension " + EndlessMode.Ascension + ", " + PlayersAboard + "/" + PlayersInLobby + " aboard).");
            ClientSend.Interact(wheelInteract(boat).GetId());
            return null;
        }

        private static void StayAndAscend(int sender)
        {
            if (EndlessMode.Active || EndlessMode.Phase != VoyagePhase.Ashore || !WheelReady) return;
            ServerSend.SendChatMessage(-1, "", "<color=#5cf2d9>" + NameOf(sender) + "<color=white> chose to stay on Muck.");
            EndlessMode.Ascend("The ship can wait");
        }

        private static void Decide(VoyageChoice choice)
        {
            // Ignores late or repeated decisions once the phase has moved on; clearing decisionAt
            // stops Update from reopening the window.
            if (EndlessMode.Phase != VoyagePhase.Deciding) return;
            decisionAt = -1f;
            if (choice == VoyageChoice.SailHome)
            {
                // A vanilla finish: the host ends the game and tells every client.
                Log.Info("The crew sails home.");
                // The phase is set to AtSea before the game over, which is the phase OnBobFallen
                // accepts; the -3 code is passed the same way to the local game over and to the
                // clients.
                EndlessMode.SetPhase(VoyagePhase.AtSea);
                GameManager.instance.GameOver(-3, 4f);
                ServerSend.GameOver(-3);
                return;
            }
            // Count the loop, then replay the voyage with a harder Bob.
            EndlessMode.RecordVoyage();
            float seconds = ModConfig.ReturnSeconds.Value;
            // Restore the water level of the shore the crew cast off from, not wherever
            // the sea stands now.
            float waterTarget = shoreKnown ? shoreWater : GameRefs.WaterLevel;
            // The extra second lets the coroutine finish its last physics steps first; with
            // ReturnSeconds at 10 and unscaled time 100, the return is closed at 111.
            returnEndsAt = Time.unscaledTime + seconds + 1f;
            Log.Info("The crew returns to Muck.");
            ServerSend.SendChatMessage(-1, "", "<color=#5cf2d9>The sea recedes. <color=white>Muck rises from the deep once more...");
            // The Returning phase is what OnPhaseChanged reacts to by starting the Return
            // coroutine.
            EndlessMode.SetPhase(VoyagePhase.Returning, waterTarget, seconds);
            // The reason reads "Voyage N complete" when Endless mode was already active, and "Bob
            // has fallen" when this ascension starts it.
            EndlessMode.Ascend(EndlessMode.Active ? "Voyage " + EndlessMode.Voyages + " complete" : "Bob has fallen");
        }

        private void Update()
        {
            // Only the host runs the timers; clients follow through phase changes.
            if (!Session.IsHost || GameManager.instance == null) return;
            // Checked every frame, so a window that could not open is retried until it does or the
            // phase changes.
            if (decisionAt > 0f && Time.unscaledTime >= decisionAt && EndlessMode.Phase == VoyagePhase.Deciding)
                OpenDecision();
            if (returnEndsAt > 0f && Time.unscaledTime >= returnEndsAt)
            {
                // Cleared first so the Ashore transition and spawn restart happen once.
                returnEndsAt = -1f;
                EndlessMode.SetPhase(VoyagePhase.Ashore);
                RestartSpawns();
            }
        }

        private static void OpenDecision()
        {
            // Waits while another choice or perk window is up; decisionAt is left set, so Update
            // keeps trying.
            if (ChoiceWindow.Instance == null || ChoiceWindow.Instance.IsOpen
                || (PerkChoiceUI.Instance != null && PerkChoiceUI.Instance.IsOpen)) return;
            // The offered ascension is capped by the configured maximum.
            int next = EndlessMode.Active ? EndlessMode.Ascension + 1 : 1;
            // Worked example for the ascension shown: with Endless active at Ascension 3 and a
            // maximum of 5, next is 4, min(4,5) is 4 and max(3,4) shows IV. At Ascension 5 with
            // maximum 5, next is 6 and is capped to 5; the outer max never shows less than the
            // current ascension.
            var options = new List<ChoiceOption>
            {
                new ChoiceOption
                {
                    Heading = "Return to Muck",
                    Description = "The sea recedes and the island rises again. Fallen friends return.\n\nContinue in Endless Ascendant Mode at Ascension " + EndlessMode.Numeral(Mathf.Max(EndlessMode.Ascension, Mathf.Min(next, ModConfig.MaxAscension.Value))) + ". Ender Bob awaits.",
                    Accent = sea,
                    Chosen = delegate { SendChoice(VoyageChoice.ReturnToMuck); }
                },
                new ChoiceOption
                {
                    Heading = "Sail Home",
                    Description = "End the run here and claim your victory.",
                    Accent = gold,
                    Chosen = delegate { SendChoice(VoyageChoice.SailHome); }
                },
            };
            // No timer, deliberately: the choice waits until the host picks. If the window
            // could not be shown, the prompt stays pending so Update() reopens it.
            if (ChoiceWindow.Instance.Show("Bob Has Fallen", "The sea is calm. Where does the voyage lead?", options, false, OnDecisionCancelled)) decisionAt = -1f;
        }

        // Cancelled without a pick: ask again in a moment; an unanswered offer is not a decision.
        private static void OnDecisionCancelled() { if (Session.IsHost && EndlessMode.Phase == VoyagePhase.Deciding) decisionAt = Time.unscaledTime + 1.5f; }

        //
        // Bob falling is a decision, not an ending. Hold Game Over until the host has chosen
        // to return to Muck or to sail home.
        //
        private static bool OnBobFallen()
        {
            // Returning false leaves vanilla's game over in place: Endless mode is not allowed, or
            // Bob did not die at sea. Returning true tells the Dragon patch to suppress it.
            if (!EndlessMode.HostAllows || EndlessMode.Phase != VoyagePhase.AtSea) return false;
            EndlessMode.RecordBob();
            EndlessMode.SetPhase(VoyagePhase.Deciding);
            // Delays the window by the configured seconds; Update opens it when the time passes.
            decisionAt = Time.unscaledTime + ModConfig.DecisionDelaySeconds.Value;
            ServerSend.SendChatMessage(-1, "", "<color=orange>Bob has fallen! <color=white>The host decides: return to Muck or sail home.");
            Log.Info("Bob has fallen; waiting for the host's decision.");
            return true;
        }

        /// <summary>
        /// Runs on every peer that hears the phase change, so each one shows its own banner and
        /// runs its own return animation.
        /// </summary>
        private static void OnPhaseChanged(VoyagePhase old, VoyagePhase phase)
        {
            if (phase == VoyagePhase.Deciding)
            {
                Banners.Local("Bob Has Fallen", Session.IsHost ? "Choose the crew's fate" : "The host chooses: return to Muck or sail home", gold, 6f);
                Sfx.PlayFlat(Sfx.Reward, 1f, 0.7f);
            }
            else if (phase == VoyagePhase.Returning && instance != null)
            {
                // Stopped first so two return animations never fight over the water and the ship.
                instance.StopAllCoroutines();
                instance.StartCoroutine(Return(EndlessMode.ReturnWater, EndlessMode.ReturnSeconds));
            }
        }

        // ----- The sea recedes and the ship is brought back to the shore -----------

        private static IEnumerator Return(float targetWater, float seconds)
        {
            // Moves the water and the ship together from where they are now to the recorded shore
            // over the given seconds, then restores the dock.
            Boat boat = Boat.Instance;
            World world = World.Instance;
            if (boat == null || world == null || world.water == null)
            {
                Log.Warn("Returning to Muck: the ship or the sea is missing.");
                yield break;
            }
            // Undoes the sinking flag LeaveIslandPatch set, so the ship is no longer sinking
            // during or after the return.
            if (sinking != null) sinking(boat) = false;
            // Always the water level and shore the outbound leg recorded.
            if (shoreKnown) targetWater = shoreWater;

            Sfx.PlayFlat(Sfx.Water, 0.9f, 0.6f);
            StatusEffects.Protect(seconds + 4f);
            // The ship is moved by hand while the water falls, so physics is held off meanwhile.
            Rigidbody body = boatBody != null ? boatBody(boat) : null;
            // The prior kinematic state is kept so it can be put back once the ship is in place.
            bool wasKinematic = body != null && body.isKinematic;
            if (body != null) body.isKinematic = true;

            float fromWater = world.water.position.y;
            Vector3 fromPosition = body != null ? body.position : boat.transform.position;
            Quaternion fromRotation = body != null ? body.rotation : boat.transform.rotation;
            // Without a recorded shore, the ship drops by as much as the water falls: water at 20
            // and target 5 move it down 15; if the water is already below the target, Max keeps
            // the drop at 0.
            Vector3 toPosition = shoreKnown
                ? shorePosition
                : fromPosition - Vector3.up * Mathf.Max(0f, fromWater - targetWater);
            Quaternion toRotation = shoreKnown ? shoreRotation : fromRotation;

            // Uses scaled time and waits for fixed updates, so MovePosition is applied once per
            // physics step and pausing time pauses the return.
            float started = Time.time;
            while (Time.time - started < seconds)
            {
                // SmoothStep eases the start and end of the motion instead of moving at a constant
                // rate.
                float t = Mathf.SmoothStep(0f, 1f, (Time.time - started) / seconds);
                Vector3 wv = world.water.position;
                world.water.position = new Vector3(wv.x, Mathf.Lerp(fromWater, targetWater, t), wv.z);
                if (body != null) { body.MovePosition(Vector3.Lerp(fromPosition, toPosition, t)); body.MoveRotation(Quaternion.Slerp(fromRotation, toRotation, t)); }
                yield return new WaitForFixedUpdate();
            }
            // The loop ends with t below 1, so the water and ship are snapped to their exact
            // targets afterwards.
            Vector3 water = world.water.position;
            world.water.position = new Vector3(water.x, targetWater, water.z);
            if (body != null)
            {
                // Drop it exactly where it was found; physics never corrects a kinematic body.
                body.MovePosition(toPosition);
                body.MoveRotation(toRotation);
                // One physics step lets the final kinematic move land before the body is handed
                // back to physics.
                yield return new WaitForFixedUpdate();
                body.isKinematic = wasKinematic;
                // Clears any motion carried over so a dynamic ship does not drift off the dock.
                if (!wasKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            }

            Log.Guard("Restoring the shore", delegate { RestoreShore(boat); });
        }

        // The repaired ship is back at the dock, waiting for the wheel.
        private static void RestoreShore(Boat boat)
        {
            // Reverses what LeaveIslandPatch set: status, the boatLeft flag, the hidden wheel and
            // its ping.
            boat.status = Boat.BoatStatus.Start;
            GameManager.instance.boatLeft = false;
            FinishGameInteract wheel = wheelInteract != null ? wheelInteract(boat) : null;
            if (wheel != null) wheel.gameObject.SetActive(true);
            if (boat.wheelPing != null) boat.wheelPing.gameObject.SetActive(true);
            // Turns off the ocean sound and wind particles and turns leaf emission back on for
            // being ashore.
            if (boat.waterSfx != null) boat.waterSfx.SetActive(false);
            PlayerStatus status = PlayerStatus.Instance;
            if (status != null)
            {
                if (status.windParticles != null) status.windParticles.SetActive(false);
                ParticleSystem leaves = status.leafParticles != null ? status.leafParticles.GetComponent<ParticleSystem>() : null;
                if (leaves != null) { ParticleSystem.EmissionModule emission = leaves.emission; emission.enabled = true; }
            }
            ReviveFallen(boat);
            if (MusicController.Instance != null) MusicController.Instance.PlaySong(MusicController.SongType.Normal, false);
            if (AchievementManager.Instance != null)
                Log.Guard("Victory statistics", delegate { AchievementManager.Instance.CheckGameOverAchievements(-3); });
            Banners.Local("Muck Endures", "Ascension " + EndlessMode.Numeral(EndlessMode.Ascension), sea, 5f);
        }

        // Fallen players return with the island, standing at the wheel.
        private static void ReviveFallen(Boat boat)
        {
            // Stands revived players 2.5 units above the wheel, or 6 above the ship if it has no
            // wheel.
            if (GameManager.players == null) return;
            Vector3 stand = boat.wheel != null ? boat.wheel.transform.position + Vector3.up * 2.5f : boat.transform.position + Vector3.up * 6f;
            // Iterates a copy, so changes to the players dictionary during revival cannot break
            // the loop.
            foreach (PlayerManager player in new List<PlayerManager>(GameManager.players.Values))
            {
                // Living and disconnected players are skipped.
                if (player == null || !player.dead || player.disconnected) continue;
                player.dead = false;
                // Host-side server state too.
                Client owner; if (Session.IsHost && Server.clients != null && Server.clients.TryGetValue(player.id, out owner) && owner != null && owner.player != null) owner.player.dead = false;
                // Only the local player is moved and respawned through PlayerMovement and
                // PlayerStatus; remote players are just reactivated.
                if (player.id == MyId && PlayerMovement.Instance != null)
                {
                    PlayerMovement.Instance.transform.position = stand;
                    PlayerMovement.Instance.gameObject.SetActive(true);
                    if (PlayerStatus.Instance != null) PlayerStatus.Instance.Respawn();
                }
                else player.gameObject.SetActive(true);
            }
        }

        // Tell GameLoop to check its mob spawns again once everyone is back.
        private static void RestartSpawns()
        {
            GameLoop loop = GameLoop.Instance;
            if (loop == null) return;
            // Cancelling first leaves exactly one pending check, 6 seconds after the return ends.
            loop.CancelInvoke("CheckMobSpawns");
            loop.Invoke("CheckMobSpawns", 6f);
        }

        // Remembers where the ship lay and where the water stood before it left, for the
        // return leg.
        private static void RecordShore(Boat boat)
        {
            // Nothing is recorded once the ship has left, so an at-sea position never replaces the
            // shore.
            if (boat == null || World.Instance == null || World.Instance.water == null || boat.status == Boat.BoatStatus.Left) return;
            Rigidbody body = boatBody != null ? boatBody(boat) : null;
            shoreWater = World.Instance.water.position.y;
            shorePosition = body != null ? body.position : boat.transform.position;
            shoreRotation = body != null ? body.rotation : boat.transform.rotation;
            shoreKnown = true;
        }

        // ----- Patches -------------------------------------------------------------

        [HarmonyPatch(typeof(Boat), "Start")]
        private static class BoatStartPatch
        {
            /// <summary>
            /// Records the starting shore as soon as the ship exists; a failure is logged and the
            /// game carries on.
            /// </summary>
            private static void Postfix(Boat __instance)
            {
                try { RecordShore(__instance); }
                catch (Exception e) { Log.PatchFailed("Boat.Start", e); }
            }
        }

        // Leaving the island, as vanilla does it, but the shore is recorded first and any
        // open choice is closed.
        [HarmonyPatch(typeof(Boat), "LeaveIsland")]
        private static class LeaveIslandPatch
        {
            /// <summary>
            /// Replaces vanilla LeaveIsland; returning false skips the original.
            /// </summary>
            private static bool Prefix(Boat __instance)
            {
                // Reflection unavailable: vanilla runs entirely untouched.
                if (sinking == null || wheelInteract == null || __instance == null) return true;
                try
                {
                    // Already left: once is enough.
                    if (__instance.status == Boat.BoatStatus.Left) return false;
                    // The shore is recorded before the status becomes Left, because RecordShore
                    // ignores a ship that has left.
                    RecordShore(__instance);
                    __instance.status = Boat.BoatStatus.Left;
                    GameManager.instance.boatLeft = true;
                    sinking(__instance) = true;
                    FinishGameInteract wheel = wheelInteract(__instance);
                    if (wheel != null) wheel.gameObject.SetActive(false);
                    if (__instance.wheelPing != null) __instance.wheelPing.gameObject.SetActive(false);
                    if (PlayerStatus.Instance != null) PlayerStatus.Instance.EnterOcean();
                    if (AchievementManager.Instance != null) AchievementManager.Instance.LeaveMuck();
                    if (ChoiceWindow.Instance != null) ChoiceWindow.Instance.Cancel();
                    EndlessMode.NoteLeftIsland();
                    return false;
                }
                catch (Exception e) { Log.PatchFailed("Boat.LeaveIsland", e); return __instance.status != Boat.BoatStatus.Left; }
            }
        }

        // The wheel opens the voyage choice instead of sailing straight away.
        [HarmonyPatch(typeof(FinishGameInteract), "Interact")]
        private static class WheelInteractPatch
        {
            /// <summary>
            /// Falls through to vanilla when the host has not enabled Endless mode, when not
            /// ashore, or when there is no choice window. Otherwise it opens the voyage choice and
            /// skips the vanilla interact.
            /// </summary>
            private static bool Prefix()
            {
                try
                {
                    if (!EndlessMode.HostEnabled || EndlessMode.Phase != VoyagePhase.Ashore || ChoiceWindow.Instance == null) return true;
                    OpenWheelChoice();
                    return false;
                }
                catch (Exception e) { Log.PatchFailed("FinishGameInteract.Interact", e); return true; }
            }
        }

        [HarmonyPatch(typeof(FinishGameInteract), "GetName")]
        private static class WheelNamePatch
        {
            /// <summary>
            /// Rewrites the wheel prompt only while ashore with Endless mode enabled. With 1 of 2
            /// aboard it reads the helm line, then "Sailing needs every player aboard", then
            /// "(1/2)".
            /// </summary>
            private static void Postfix(ref string __result)
            {
                try
                {
                    if (!EndlessMode.HostEnabled || EndlessMode.Phase != VoyagePhase.Ashore) return;
                    int aboard = PlayersAboard, inLobby = PlayersInLobby;
                    __result = "Press " + InputManager.interact + " to take the helm" + (aboard < inLobby ? "\nSailing needs every player aboard" : "") + "\n(" + aboard + "/" + inLobby + ")";
                }
                catch (Exception e) { Log.PatchFailed("FinishGameInteract.GetName", e); }
            }
        }

        //
        // Bob's death. On the host, a slain Bob at sea roars and hands the ending to the
        // host's decision instead of vanilla's game over.
        //
        [HarmonyPatch(typeof(Dragon), "OnDestroy")]
        private static class DragonDeathPatch
        {
            /// <summary>
            /// Runs only where LocalClient.serverOwner is set. OnDestroy also fires when Bob is
            /// removed without dying, so "slain" additionally requires hp at or below zero. Ender
            /// Bob always skips the original and roars only when slain. Regular Bob skips it only
            /// when OnBobFallen accepts the death.
            /// </summary>
            private static bool Prefix(Dragon __instance)
            {
                try
                {
                    if (__instance == null || !LocalClient.serverOwner) return true;
                    Mob mob = __instance.transform.root.GetComponent<Mob>();
                    EliteMob elite = mob != null ? mob.GetComponent<EliteMob>() : null;
                    bool slain = mob != null && mob.hitable != null && mob.hitable.hp <= 0;
                    // Ender Bob's death roars but never ends the voyage.
                    if (elite != null && elite.Def != null && elite.Def.Kind == ArchetypeKind.EnderBob) { if (slain && __instance.roar != null) UnityEngine.Object.Instantiate(__instance.roar, __instance.transform.position, Quaternion.identity); return false; }
                    if (!slain || !OnBobFallen()) return true;
                    if (__instance.roar != null) UnityEngine.Object.Instantiate(__instance.roar, __instance.transform.position, Quaternion.identity);
                    return false;
                }
                catch (Exception e) { Log.PatchFailed("Dragon.OnDestroy", e); return true; }
            }
        }
    }
}
