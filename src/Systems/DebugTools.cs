/*
 * Provides a host-only test panel and a matching "/ascendant_debug" chat command that spawn
 * bosses, hand out items, move the day and clock, and drive the ship and post-game steps. Update
 * handles the open key, Escape, god mode and a half-second refresh of the status text, and OnGUI
 * draws the panel. Every panel button goes through Button, which guards the action and forces the
 * status text to refresh. The chat command is caught by a Harmony prefix and sent to Run, which
 * uses the same helpers. The static instance lets static entry points reach the panel, and
 * dayWasChanged is shared with the achievement patch. Toggle is the one place the modal lock is
 * taken and released, so opening and closing must go through it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using MuckAscendant.Bosses;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems.PostGame;
using MuckAscendant.Systems.Save;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Systems {
    // In-game test panel (the configured debug key, or /ascendant_debug while the host is in a game).
    // Host only - these change game state. Can be turned off in the config file.
    public sealed class DebugTools : MonoBehaviour {
        private const string Command = "ascendant_debug";
        private const float PanelWidth = 560f;
        /// <summary>
        /// Reads the Boat's private repairs array. The ref itself can be null if the lookup fails,
        /// so both readers check it before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Boat, Component[]> boatRepairs =
            GameRefs.Field<Boat, Component[]>("repairs");
        /// <summary>
        /// Built once when the class loads. It is null when ChatBox has no ClearMessage, and the
        /// chat patch then skips clearing the chat.
        /// </summary>
        private static readonly Action<ChatBox> clearMessage = CreateClearMessage();
        /// <summary>
        /// Set in Awake. Toggle and Run reach the panel's state through it, and Toggle does nothing
        /// while it is null.
        /// </summary>
        private static DebugTools instance;
        // Set once the test tools have changed the day or time; the achievement day count is
        // skipped from then on.
        private static bool dayWasChanged;
        /// <summary>
        /// Reused by Describe on each refresh. Setting its Length to 0 clears it without allocating
        /// a new builder.
        /// </summary>
        private readonly StringBuilder text = new StringBuilder(768);
        private bool open;
        private bool invulnerable;
        /// <summary>
        /// Unscaled time at which the status text may next be rebuilt. Setting it to 0 forces a
        /// rebuild on the next Update.
        /// </summary>
        private float nextInfo;
        private string info = "";
        private string codeInput = "";
        private string codeMessage = "";
        private GUIStyle box, header, label, button, codeStyle, field;

        [HarmonyPatch(typeof(ChatBox), "ChatCommand")]
        private static class ChatCommandPatch {
            // Every step is guarded so an error in a command cannot break the chat.
            private static bool Prefix(ChatBox __instance, string message) {
                // Returning true lets the game's own ChatCommand handle the message. Only a first
                // word equal to "/ascendant_debug", ignoring case, is taken over.
                if (string.IsNullOrEmpty(message) || __instance == null) return true;
                string[] words = message.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || !string.Equals(words[0], "/" + Command, StringComparison.OrdinalIgnoreCase))
                    return true;
                // The typed command is cleared from the chat box before it runs.
                if (clearMessage != null) {
                    Log.Guard("Clear chat", () => clearMessage(__instance));
                }
                Log.Guard("Debug command", () => Run(words));
                // False skips the original ChatCommand, so the game never sees the debug command.
                return false;
            }
        }

        // Once the test tools have changed the day or time, the game's achievement day count
        // no longer runs.
        [HarmonyPatch(typeof(AchievementManager), "NewDay")]
        private static class DayStatisticPatch {
            private static bool Prefix() {
                // A false result from a Harmony prefix skips NewDay. Once any day or clock change
                // has been made, the achievement day count stops until ResetState clears the flag.
                return !dayWasChanged;
            }
        }

        private void Awake() {
            instance = this;
            // Both session edges reset the panel, so a new match starts closed, mortal and with
            // the day count running.
            Session.Starting += ResetState;
            Session.Ended += ResetState;
        }

        // Clears the panel's state when a session starts or ends.
        private void ResetState() {
            // The chained assignment sets all three flags to false.
            dayWasChanged = open = invulnerable = false;
        }

        /// <summary>
        /// All three must hold: the config switch, hosting, and being in a game. A client can still
        /// open the panel, but it only gets the World Code section.
        /// </summary>
        private static bool Allowed => ModConfig.DebugToolsEnabled.Value && Session.IsHost && Session.InGame;

        // Closing is always possible; opening can be blocked while another window has the cursor.
        private static bool CanOpen => Session.InGame;

        private void Update() {
            // God mode renews a 0.5 s protection every frame. It lapses by itself shortly after
            // the flag is cleared or Allowed turns false.
            if (invulnerable && Allowed) {
                StatusEffects.Protect(0.5f);
            }
            // If a choice or perk window opens while the panel is up, the panel closes and the
            // rest of the frame is skipped. This keeps both windows from fighting over the cursor.
            if (open && OtherWindowOpen) {
                Toggle();
                return;
            }
            // The debug key toggles the panel either way. Escape only closes it.
            if (Input.GetKeyDown(ModConfig.DebugKey.Value) || (open && Input.GetKeyDown(KeyCode.Escape))) {
                Toggle();
            }
            if (!open) return;
            // Acquire frees the cursor only once (and is told not to pause the game), so it is
            // freed again here every frame while the panel is open.
            ModalLock.FreeCursor();
            // The status text is rebuilt at most every 0.5 s of unscaled time, so it keeps
            // updating while the game is paused.
            if (Time.unscaledTime < nextInfo) return;
            nextInfo = Time.unscaledTime + 0.5f;
            info = Allowed ? Describe() : "";
        }

        private static bool OtherWindowOpen =>
            (ChoiceWindow.Instance != null && ChoiceWindow.Instance.IsOpen) ||
            (PerkChoiceUI.Instance != null && PerkChoiceUI.Instance.IsOpen);

        /// <summary>
        /// Opening needs the instance, an active game and no other modal holder. Closing releases
        /// the lock that opening acquired.
        /// </summary>
        public static void Toggle() {
            if (instance == null) return;
            if (instance.open) {
                instance.open = false;
                ModalLock.Release(instance);
                return;
            }
            // Opening is refused while ModalLock is held, so the panel never takes the cursor from
            // another window.
            if (!CanOpen || ModalLock.IsOpen) return;
            instance.open = true;
            instance.nextInfo = 0f;
            // Start from the room's current code, once, so the player sees a full box to edit
            // rather than an empty one.
            if (instance.codeInput.Length == 0 && WorldCode.Active != null)
                instance.codeInput = WorldCode.Active;
            // The result line from the last Apply or Save is cleared on each open.
            instance.codeMessage = "";
            ModalLock.Acquire(instance, freeze: false);
        }

        public static bool SpawnBoss(ArchetypeKind kind) {
            if (!Allowed) return false;
            // The Void Sovereign is summoned at the player's own position and Ender Bob goes
            // through SummonEnderBob. Neither needs an archetype definition or a spawn point.
            if (kind == ArchetypeKind.VoidSovereign) return RaidBoss.Summon(PlayerMovement.Instance.transform.position);
            if (kind == ArchetypeKind.EnderBob) return SummonEnderBob();
            var def = Archetypes.Get(kind);
            Vector3 spot;
            // The other kinds need both a definition and a spawn point found around the player,
            // using 12 and 24 as bounds. Without either, nothing spawns and false is returned.
            if (def == null || !GameRefs.TryFindSpawnPoint(PlayerMovement.Instance.transform.position, 12f, 24f, out spot))
                return false;
            int id = EliteSpawner.Spawn(def, spot, def.IsMiniBoss ? Mob.BossType.MiniBoss : Mob.BossType.None);
            // A negative id from the spawner means the spawn failed.
            if (id < 0) return false;
            // Only mini-bosses get a five-second banner shown to everyone.
            if (def.IsMiniBoss) Banners.Everyone(def.Name, def.Warning, def.Tint, 5f);
            return true;
        }

        // Starts the endless arc if it hasn't, then says why Bob cannot come when he can't -
        // a silent button reads as broken.
        private static bool SummonEnderBob() {
            if (!EndlessMode.Active) EndlessMode.Ascend("Test panel");
            string why;
            if (EnderBob.CanSummon(out why))
                return EnderBob.Summon();
            Say("Ender Bob cannot come: " + why + ".");
            return false;
        }

        private static void GiveEnderItems() {
            Give(EnderContent.EnderScale, 20);
            Give(EnderContent.AbyssalHorn, 2);
            Give(EnderContent.Wyrmfang, 1);
        }

        // Marks and finds the ship if needed, then repairs every missing ship part at once,
        // so the wheel and a full voyage are reachable without playing there.
        private static string ReadyShip() {
            var ship = Boat.Instance;
            if (ship == null) return "There is no ship on this island.";
            if (ship.status == Boat.BoatStatus.Left) return "The ship is already at sea.";
            // The two status checks run one after the other. If marking moves the status on to
            // Marked, the ship is also found in the same call, and each step sends its own ship
            // packet.
            if (ship.status == Boat.BoatStatus.NoneMarked) { ship.MarkShip(); ClientSend.SendShipStatus(Boat.BoatPackets.Marked); }
            if (ship.status == Boat.BoatStatus.Marked) { ship.FindShip(); ClientSend.SendShipStatus(Boat.BoatPackets.Built); }
            int repaired = 0;
            var repairs = boatRepairs == null ? null : boatRepairs(ship);
            if (repairs != null) {
                foreach (var entry in repairs) {
                    // Entries that are not RepairInteract are skipped and not counted.
                    var repair = entry as RepairInteract;
                    if (repair == null) continue;
                    // Executed here and broadcast, so the repair exists on every machine.
                    int id = repair.GetId();
                    repair.ServerExecute(-1);
                    repair.AllExecute();
                    ServerSend.Interact(id, -1);
                    repaired++;
                }
            }
            if (repaired > 0) Log.Info("Test tools: " + repaired + " ship part(s) repaired.");
            // The wheel check comes first, so a ready wheel reports success even when nothing was
            // repaired in this call.
            if (Voyage.WheelReady)
                return "The ship is ready to sail.";
            if (repaired <= 0) return "The ship is found; the wheel rises in a moment.";
            return repaired + " ship part(s) repaired. The wheel rises in a moment.";
        }

        // Puts the player just above the ship's wheel, or above the ship when it has none.
        private static string ToShip() {
            var ship = Boat.Instance;
            var player = PlayerMovement.Instance;
            if (ship == null || player == null) return "There is no ship on this island.";
            // Example: with a wheel at height 10 the player lands at 12.5. Without a wheel they
            // land 6 units above the ship's origin.
            Vector3 spot = ship.wheel != null
                ? ship.wheel.transform.position + Vector3.up * 2.5f
                : ship.transform.position + Vector3.up * 6f;
            var body = player.GetRb();
            // The rigidbody is stopped and moved as well as the transform, so physics neither
            // carries the old velocity nor pulls the player back.
            if (body != null) { body.velocity = Vector3.zero; body.position = spot; }
            player.transform.position = spot;
            return "On deck.";
        }

        // Sails the ship, or says why it cannot.
        private static string SetSail() {
            string problem = Voyage.ForceSail();
            return problem == null ? "The ship sets sail." : "Cannot sail: " + problem + ".";
        }

        // Kills the Void Sovereign or Ender Bob if one is up, otherwise Bob the dragon.
        private static string KillBoss() {
            var mob = RaidBoss.Current;
            if (mob == null) mob = EnderBob.Current;
            // Raid boss first, then Ender Bob. A boss with no health left falls through to the
            // dragon check.
            if (mob != null && mob.Hitable != null && mob.Hitable.hp > 0) {
                // An immune boss is not struck, and the player is told to retry.
                if (EliteMob.IsImmune(mob)) return mob.Def.Name + " is immune right now. Try again in a moment.";
                Strike(mob.Hitable, mob.Hitable.hp);
                return mob.Def.Name + " slain.";
            }
            var dragon = Dragon.Instance;
            // The dragon's Mob is looked up on its root object, and its hitable must be a
            // HitableMob to be struck.
            var dragonMob = dragon != null ? dragon.transform.root.GetComponent<Mob>() : null;
            var dragonHit = dragonMob != null ? dragonMob.hitable as HitableMob : null;
            if (dragonHit == null || dragonHit.hp <= 0) return "No Void Sovereign, Ender Bob or Bob is alive.";
            Strike(dragonHit, dragonHit.hp);
            return "Bob slain.";
        }

        // Starts the endless arc if it hasn't, then sends Ender Bob's omen for the next nightfall.
        private static string Omen() {
            if (!EndlessMode.Active) EndlessMode.Ascend("Test panel");
            string problem = EnderBob.ForceOmen();
            return problem == null ? "Ender Bob comes at the next nightfall." : "No omen: " + problem + ".";
        }

        // Asks the host to save the match now.
        private static string SaveNow() {
            string problem = SaveSession.RequestSave(false);
            return problem == null ? "Saving the match..." : "Cannot save: " + problem + ".";
        }

        // "Save progress" button: the host saves the match AND their own character now, in one go;
        // on a client it saves just their character.
        private static string SaveProgress() {
            string mine = ClientSaves.SaveNow();
            if (!Session.IsHost) return mine;
            string world = SaveSession.RequestSave(false);
            // Example: a host whose world save succeeds gets their own character message followed
            // by " Saving the world...".
            return mine + (world == null ? " Saving the world..." : " World not saved: " + world + ".");
        }

        // The room's code, big and obvious, with the box for typing the host's code in.
        private void DrawWorldCode() {
            GUILayout.Label("World Code", header);
            // Dashes stand in for the code until one is active.
            GUILayout.Label(WorldCode.Active ?? "------", codeStyle);
            GUILayout.Label(WorldCode.Active != null ? (ClientSaves.Status ?? "")
                : "Waiting for the host's World Code line. You can also enter the code below.", label);
            GUILayout.BeginHorizontal();
            // The field takes at most six characters, and WorldCode.Clean is applied to whatever
            // is typed every frame.
            codeInput = WorldCode.Clean(GUILayout.TextField(codeInput ?? "", 6, field,
                GUILayout.Width(150f), GUILayout.Height(34f)));
            Button("Apply Code", () => codeMessage = WorldCode.ApplyManual(codeInput));
            Button("Save Now", () => codeMessage = SaveProgress());
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(codeMessage)) GUILayout.Label(codeMessage, label);
        }

        private static string ShipStatus() {
            var ship = Boat.Instance;
            if (ship == null) return "Ship: none";
            int parts = 0, done = 0;
            var repairs = boatRepairs == null ? null : boatRepairs(ship);
            if (repairs != null) {
                foreach (var o in repairs) {
                    // The first test checks the plain reference. The second uses Unity's
                    // overloaded equality, which is also true for a destroyed component. A listed
                    // part counts as done once its component has been destroyed.
                    if ((object)o == null) continue;
                    parts++;
                    if (o == null) done++;
                }
            }
            return "Ship: " + ship.status + "   parts " + done + " / " + parts
                + "   wheel " + (Voyage.WheelReady ? "ready" : "not ready")
                + "   aboard " + Voyage.PlayersAboard + " / " + Voyage.PlayersInLobby
                + (EnderBob.OmenPending ? "   omen pending" : "");
        }

        // Takes a quarter of the maximum health of the Void Sovereign or Ender Bob, unless immune.
        private static void DamageRaidBoss() {
            var mob = RaidBoss.Current ?? EnderBob.Current;
            if (mob == null || EliteMob.IsImmune(mob)) return;
            // A quarter of maximum health, rounded up. For example, maxHp 1001 gives 250.25, which
            // becomes a 251 hit.
            Strike(mob.Hitable, Mathf.CeilToInt(mob.Hitable.maxHp * 0.25f));
        }

        // Kills every mob near the player through the normal damage path.
        private static void KillEnemies() {
            var near = new List<HitableMob>();
            // Every mob within 150 units of the player is collected and then struck for its full
            // current health.
            GameRefs.CollectMobs(PlayerMovement.Instance.transform.position, 150f, near);
            foreach (var mob in near) Strike(mob, mob.hp);
        }

        // Damage sent the way a player's hit is. Never on a dead mob.
        private static void Strike(HitableMob mob, int damage) {
            // Mobs that are null or already at 0 hp are ignored, so a second kill is never sent
            // for the same mob.
            if (mob == null || mob.hp <= 0) return;
            ClientSend.PlayerDamageMob(mob.GetId(), damage, 1f, 0, GameRefs.BodyCenter(mob));
        }

        public static void Give(InventoryItem item, int amount) {
            // Does nothing for a null item, such as a failed ItemRegistry.Find, or when the tools
            // are not allowed. Items drop at the player's feet.
            if (item == null || !Allowed) return;
            EliteLoot.Drop(item, amount, PlayerMovement.Instance.transform.position);
        }

        private static void GiveArmor(ArmorPieceDef[] pieces) {
            foreach (var piece in pieces) Give(piece.Item, 1);
        }

        public static void GiveWeapons() {
            Give(AstralContent.Cleaver, 1);
            Give(AstralContent.Scepter, 1);
            Give(AstralContent.EclipseBlade, 1);
            Give(AstralContent.OmniTool, 1);
        }

        private static void GiveMaterials() {
            foreach (var item in new[] { AstralContent.AstralCrystal, AstralContent.AstralBar, AstralContent.VoidiumShard,
                AstralContent.VoidiumBar, AstralContent.AstralAlloy, PhasiumSet.Bar }) Give(item, 40);
            foreach (var gem in BossGems.All) Give(gem.Item, 3);
            Give(AstralContent.ShadowEssence, 3);
            Give(AstralContent.VoidSigil, 1);
            Give(AstralContent.VoidHeart, 2);
            Give(ItemRegistry.Find("Dark Oak Wood"), 60);
            Give(ItemRegistry.Find("Coal"), 60);
        }

        // Drops one of every charm where the host stands.
        private static void GiveCharms() {
            foreach (var item in CharmRegistry.Choices())
                PerkChoiceUI.DropPowerup(item.id, PlayerMovement.Instance.transform.position + Vector3.up);
        }

        public static void SetDay(int day) {
            if (!Allowed) return;
            var loop = UnityEngine.Object.FindObjectOfType<GameLoop>();
            if (loop == null) return;
            // Negative days are clamped to 0. The game loop's day is set one below the target, and
            // the clock is then set just past that day's start. Example: SetDay(7) gives
            // currentDay 6, time 0.02 and totalTime 7.02.
            day = Mathf.Max(0, day);
            // Set before the clock moves, so the achievement patch already sees the change.
            dayWasChanged = true;
            loop.currentDay = day - 1;
            SetClock(day, 0.02f);
        }

        // Moves world time directly.
        private static void SetClock(int day, float time) {
            DayCycle.time = time;
            // totalTime has no public setter, so it is set through reflection as day plus day
            // fraction. Example: Night on day 7 gives 7.56.
            AccessTools.PropertySetter(typeof(DayCycle), "totalTime").Invoke(null, new object[] { day + time });
        }

        private static void Heal() {
            var p = PlayerStatus.Instance;
            p.hp = p.maxHp;
            p.shield = p.maxShield;
            p.hunger = p.maxHunger;
            // Also resets every cooldown, not only the stat bars.
            Cooldowns.ResetAll();
        }

        private string Describe() {
            // Scaling is recalculated first, so the tier and multipliers shown are current.
            ProgressionScaler.Recalculate();
            text.Length = 0;
            // A day fraction above 0.5 is reported as night, which is why the Night button uses
            // 0.56 and Morning uses 0.05.
            text.Append("Day ").Append(Session.Day)
                .Append("   time ").Append(F(DayCycle.time)).Append(DayCycle.time > 0.5f ? " (night)" : " (day)")
                .Append("   difficulty ").Append(GameManager.gameSettings.difficulty).Append('\n');
            text.Append("Gear tier ").Append(F(ProgressionScaler.GearTier)).Append(" / ")
                .Append(F(ProgressionScaler.MaxTier))
                .Append("   mod scaling: health x").Append(F(ProgressionScaler.Health))
                .Append("  damage x").Append(F(ProgressionScaler.Damage))
                .Append("  loot x").Append(F(ProgressionScaler.Loot)).Append('\n');
            // Total enemy health combines the game's difficulty multiplier with the mod's own
            // health scaling. Example: 1.5 times 2 is shown as x3.
            text.Append("Total enemy health x")
                .Append(F(GameManager.instance.MobHpMultiplier() * ProgressionScaler.Health))
                .Append("  damage x").Append(F(GameManager.instance.MobDamageMultiplier())).Append('\n');
            text.Append("Raid boss: ").Append(RaidBoss.State)
                .Append("   hazards ").Append(Hazards.ActiveCount)
                .Append("   crystals ").Append(WorldGen.AstralOre.CountNodes()).Append('\n');
            text.Append("Post-game: ")
                .Append(EndlessMode.Active ? "Endless, ascension " + EndlessMode.Ascension : "not started")
                .Append("   voyage ").Append(EndlessMode.Phase)
                .Append("   Ender Bob ").Append(EnderBob.State).Append('\n');
            text.Append(ShipStatus()).Append('\n');
            // Dead or half-torn-down elites with no Hitable are skipped.
            foreach (var elite in EliteMob.Living) {
                if (elite == null || elite.Hitable == null) continue;
                text.Append("  ").Append(elite.Def.Name).Append("  ")
                    .Append(elite.Hitable.hp).Append(" / ").Append(elite.Hitable.maxHp).Append('\n');
            }
            text.Append("Patches ").Append(PatchRunner.Applied).Append(" applied, ")
                .Append(PatchRunner.Failed.Count).Append(" failed");
            return text.ToString();
        }

        private static string F(float value) {
            // Up to two decimals in invariant culture. Examples: 2.0 gives "2", 1.256 gives
            // "1.26".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private void OnGUI() {
            if (!open) return;
            // If the game ended while the panel was open, it closes through Toggle so the modal
            // lock is released.
            if (!CanOpen) { Toggle(); return; }
            EnsureStyles();
            // The layout is written for a 1080-pixel-high screen and scaled to the real one. At
            // 720 pixels, everything is drawn at about two thirds size.
            float scale = Screen.height / 1080f;
            var previous = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            bool allowed = Allowed;
            // The area is shorter when only the World Code section is shown.
            GUILayout.BeginArea(new Rect(30f, 60f, PanelWidth, allowed ? 1000f : 330f), box);
            GUILayout.Label("Muck Ascendant " + AscendantPlugin.Version + (allowed ? " - test panel" : ""), header);
            // The World Code is shown even when the test tools are not allowed.
            DrawWorldCode();
            if (!allowed) {
                GUILayout.Label("Close: " + ModConfig.DebugKey.Value + " or Esc.", label);
                GUILayout.EndArea();
                // The previous GUI matrix must be restored on this early return too, or later GUI
                // drawing in the same frame stays scaled.
                GUI.matrix = previous;
                return;
            }
            GUILayout.Label(info, label);

            GUILayout.Label("Bosses", header);
            GUILayout.BeginHorizontal();
            foreach (var def in Archetypes.All)
                if (def.IsMiniBoss) Button(def.Name, () => SpawnBoss(def.Kind));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Button("Void Sovereign", () => SpawnBoss(ArchetypeKind.VoidSovereign));
            Button("Voidling", () => SpawnBoss(ArchetypeKind.Voidling));
            Button("Boss -25%", DamageRaidBoss);
            Button("Kill enemies", KillEnemies);
            GUILayout.EndHorizontal();

            GUILayout.Label("Post-game", header);
            GUILayout.BeginHorizontal();
            Button("Ready ship", () => Say(ReadyShip()));
            Button("To ship", () => Say(ToShip()));
            Button("Set sail", () => Say(SetSail()));
            Button("Kill boss", () => Say(KillBoss()));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Button("Ascend", () => EndlessMode.Ascend("Test panel"));
            Button("Ender Bob", () => SummonEnderBob());
            Button("Omen", () => Say(Omen()));
            Button("Ender items", GiveEnderItems);
            Button("Save now", () => Say(SaveNow()));
            GUILayout.EndHorizontal();

            GUILayout.Label("Gear (dropped at your feet)", header);
            GUILayout.BeginHorizontal();
            Button("Phasium set", () => GiveArmor(PhasiumSet.Pieces));
            Button("Astral set", () => GiveArmor(AstralContent.Armor));
            Button("Legendaries", GiveWeapons);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Button("Materials", GiveMaterials);
            Button("Charms", GiveCharms);
            Button("Heal + cooldowns", Heal);
            // The caption shows the current state. The flag is applied in Update.
            Button(invulnerable ? "God mode: ON" : "God mode: off", () => invulnerable = !invulnerable);
            GUILayout.EndHorizontal();

            GUILayout.Label("World", header);
            GUILayout.BeginHorizontal();
            // Uses the current day from Session, so repeated clicks step one day at a time.
            Button("Day -1", () => SetDay(Session.Day - 1));
            Button("Day +1", () => SetDay(Session.Day + 1));
            Button("Day 7", () => SetDay(7));
            Button("Day 10", () => SetDay(10));
            Button("Day 12", () => SetDay(12));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Button("Morning", () => SetClock(Session.Day, 0.05f));
            Button("Night", () => SetClock(Session.Day, 0.56f));
            Button("Starfall", WorldGen.AstralShower.Shower);
            Button("Reload config", ModConfig.Reload);
            // The round-trip result is written to both the log and the chat.
            Button("Save round-trip", () => { string r = SaveSession.RoundTrip(); Log.Info(r); Say(r); });
            GUILayout.EndHorizontal();
            GUILayout.Label("Close: " + ModConfig.DebugKey.Value + " or Esc.  Time changes are only seen by the host.", label);
            GUILayout.EndArea();
            GUI.matrix = previous;
        }

        private void Button(string caption, Action action) {
            // A click runs the action inside Log.Guard, so a failing action is contained. The
            // status text is then refreshed on the next Update.
            if (!GUILayout.Button(caption, button, GUILayout.Height(34f))) return;
            Log.Guard("Debug: " + caption, action);
            nextInfo = 0f;
        }

        private void EnsureStyles() {
            // Styles are built on first draw inside OnGUI, because Unity only allows GUI.skin
            // there. box doubles as the flag that the styles exist.
            if (box != null) return;
            // A one-pixel texture stretched as the panel background. HideAndDontSave keeps it out
            // of the scene and out of saving.
            var dark = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            dark.SetPixel(0, 0, new Color(0.06f, 0.05f, 0.1f, 0.93f));
            dark.Apply();
            box = new GUIStyle { normal = { background = dark }, padding = new RectOffset(16, 16, 12, 12) };
            header = new GUIStyle(GUI.skin.label) {
                fontSize = 19, fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.55f, 0.92f, 1f) }, margin = new RectOffset(0, 0, 10, 4)
            };
            label = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, normal = { textColor = new Color(0.92f, 0.92f, 0.96f) } };
            button = new GUIStyle(GUI.skin.button) { fontSize = 15 };
            codeStyle = new GUIStyle(GUI.skin.label) {
                fontSize = 40, fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.85f, 0.4f) }
            };
            field = new GUIStyle(GUI.skin.textField) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
        }

        private static void Run(string[] words) {
            // The config switch is checked before the host and game test, so a disabled install
            // gets the config hint rather than the host message.
            if (!ModConfig.DebugToolsEnabled.Value) { Say("Test tools are off. Set Enabled = true under [9 - Developer Tools] in BepInEx/config/MuckAscendant.cfg"); return; }
            if (!Allowed) { Say("Only the host can use the test tools, and only during a match."); return; }
            // Sub-command and argument are lowercased, so matching ignores case. Words after the
            // third are ignored.
            string sub = words.Length > 1 ? words[1].ToLowerInvariant() : "";
            string arg = words.Length > 2 ? words[2].ToLowerInvariant() : "";
            // A bare command opens or closes the panel like the key.
            if (sub.Length == 0) { Toggle(); return; }
            if (sub == "boss") {
                foreach (var def in Archetypes.All) {
                    // Each name is lowercased and searched for the argument as a substring. The
                    // first archetype in Archetypes.All order whose name contains it is spawned.
                    // With no argument, or no match, the list of names is printed.
                    if (arg.Length != 0 && def.Name.ToLowerInvariant().IndexOf(arg, StringComparison.Ordinal) >= 0) {
                        Say(SpawnBoss(def.Kind) ? def.Name + " spawned." : def.Name + " could not be spawned here."); return;
                    }
                }
                Say("Bosses: inferno, frost, shadow, colossus, sovereign, voidling, ender"); return;
            }
            if (sub == "gear") { GiveArmor(AstralContent.Armor); GiveWeapons(); Say("Astral set and legendaries dropped."); return; }
            int day;
            // "day" with a missing or non-numeric argument falls through to the usage lines.
            if (sub == "day" && int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out day)) { SetDay(day); return; }
            if (sub == "ascend") { EndlessMode.Ascend("Test command"); Say("Ascension " + EndlessMode.Ascension + "."); return; }
            if (sub == "ship") {
                // "ship deck" teleports, "ship status" reports, and any other argument readies the
                // ship.
                if (arg == "deck") { Say(ToShip()); return; }
                if (arg == "status") { Say(ShipStatus()); return; }
                Say(ReadyShip()); return;
            }
            if (sub == "sail") { Say(SetSail()); return; }
            if (sub == "kill") { Say(KillBoss()); return; }
            if (sub == "omen") { Say(Omen()); return; }
            if (sub == "save") { Say(SaveNow()); return; }
            if (sub == "info") {
                // The multi-line status text is sent one chat line per row.
                foreach (var chunk in instance.Describe().Split('\n')) Say(chunk);
                return;
            }
            // Any unknown sub-command ends here with the two usage lines.
            Say("/ascendant_debug [boss <name> | gear | day <n> | ascend | info]");
            Say("/ascendant_debug [ship [deck | status] | sail | kill | omen | save]");
        }

        private static void Say(string message) {
            // Messages are shown only locally and wrapped in a colour tag. With no chat box open
            // they are dropped.
            if (ChatBox.Instance != null) ChatBox.Instance.AppendMessage(-1, "<color=#7fefff>" + message + "<color=white>", "");
        }

        private static Action<ChatBox> CreateClearMessage() {
            try {
                var method = AccessTools.Method(typeof(ChatBox), "ClearMessage");
                // Creates an open delegate that takes the ChatBox as its target. Any reflection
                // error is logged as a warning and leaves clearing turned off.
                return method != null ? AccessTools.MethodDelegate<Action<ChatBox>>(method, null, true) : null;
            } catch (Exception e) { Log.Warn("ChatBox.ClearMessage not available: " + e.Message); return null; }
        }
    }
}
