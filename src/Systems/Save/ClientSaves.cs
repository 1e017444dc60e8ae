using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// Per player progress on disk, keyed by the world code (`BepInEx/config/MuckAscendant/ClientSaves/&lt;code&gt;.json`).
    ///
    /// The host already keeps the complete run. On every remote server a player also keeps their own backpack, equipped
    /// gear and upgraded powerups under the world code the server shares, so confirming a preserved world later (the
    /// world code menu field, or the host's World Code line) brings that row back.
    /// </summary>
    public sealed class ClientSaves : MonoBehaviour
    {
        public static ClientSaves Instance { get; private set; }

        /// <summary>
        /// TryRead and the post-write check both compare this tag. A file whose schema is above
        /// Schema counts as newer and is never loaded or overwritten.
        /// </summary>
        public const string Format = "MuckAscendant.ClientSave";
        public const int Schema = 1;

        private const string Extension = ".json";

        /// <summary>
        /// Between autosaves, a snapshot is kept every 5 s. Flush then has recent data even when a
        /// live capture is impossible, for example while dead.
        /// </summary>
        private const float CaptureSeconds = 5f;

        /// <summary>What the local progress is doing right now, for the menus.</summary>
        public static string Status { get; private set; }

        /// <summary>True once the saved progress of this match has been applied (or found absent).</summary>
        public static bool Restored => restoreDone;

        public static string Folder => Path.Combine(Path.Combine(Paths.ConfigPath, "MuckAscendant"), "ClientSaves");

        /// <summary>
        /// For a code X the files are X.json, X.json.bak and X.json.tmp, side by side.
        /// </summary>
        private static string MainPath(string code) { return Path.Combine(Folder, code + Extension); }
        private static string BackupPath(string code) { return MainPath(code) + ".bak"; }
        private static string TempPath(string code) { return MainPath(code) + ".tmp"; }

        public static void Init()
        {
            Session.Starting += ResetMatch;
            // The flush runs before ResetMatch, which clears lockedCode and pending.
            Session.Ended += () => { Flush("left the match"); ResetMatch(); };
            WorldCode.Changed += OnCodeChanged;
            // Also sets the first Status before any match.
            ResetMatch();
        }

        private void Awake() { Instance = this; }

        // ======================================================= the running match

        private static bool restoreDone, restoring;
        private static string restoredCode, lockedCode;
        private static JsonObject pending;
        private static float inGameSince = -1f, nextCapture, nextAutoSave;
        private static void ResetMatch()
        {
            // Stops a RestoreRoutine still waiting its frame, so it cannot finish into the next
            // match.
            if (Instance != null) Instance.StopAllCoroutines();
            restoreDone = restoring = false;
            lockedCode = restoredCode = null;
            pending = null;
            inGameSince = -1f;
            nextCapture = nextAutoSave = 0f;
            Status = "Waiting for the world code.";
        }
        private static void OnCodeChanged(string code)
        {
            // A code seen before the restore is left to Update, which restores it. The code
            // already restored needs nothing.
            if (code == null || !restoreDone || code == restoredCode) return;

            Log.Info("Local progress is now saved under world code " + code + ".");
            Status = "Saving progress under " + code + ".";
            // Zero forces a save under the new code on the next Update.
            nextAutoSave = 0f;
        }
        /// <summary>Waits for the whole save to be applied, the character to be materialised and the game's own inventory handling to be done.</summary>
        private static bool ReadyToRestore(float now)
        {
            // Counted in unscaled time from entering the game, and held off while the world save
            // is still being applied.
            if (now - inGameSince < ModConfig.ClientRestoreDelaySeconds.Value) return false;
            if (SaveSession.Restoring) return false;
            PlayerStatus status = PlayerStatus.Instance;
            InventoryUI inventory = InventoryUI.Instance;
            // A dead player blocks the restore. Update retries every frame until the player is
            // alive.
            return status != null && !status.IsPlayerDead() &&
                inventory != null && inventory.allCells != null &&
                PowerupInventory.Instance != null && PlayerState.LocalPowerups() != null &&
                PowerupUI.Instance != null && ItemManager.Instance != null;
        }
        private void Update()
        {
            if (!Session.InGame)
            {
                // Leaving the game resets the clock, so the delay counts again in the next match.
                inGameSince = -1f;
                return;
            }
            // Unscaled, so a pause with timeScale 0 does not stop the restore delay or the save
            // timers.
            float now = Time.unscaledTime;
            if (inGameSince < 0f) inGameSince = now;

            string code = WorldCode.Active;
            if (code == null) return;

            if (!restoreDone)
            {
                // The restoring flag keeps a second coroutine from starting during the frame the
                // first one waits.
                if (!restoring && ReadyToRestore(now)) StartCoroutine(RestoreRoutine(code));
                return;
            }

            if (now >= nextAutoSave)
            {
                nextAutoSave = now + ModConfig.ClientAutoSaveSeconds.Value;
                // The save just wrote the current state, so the capture timer restarts too. At
                // most one save or capture happens per frame.
                nextCapture = now + CaptureSeconds;
                Save(false);
                return;
            }
            if (now >= nextCapture)
            {
                nextCapture = now + CaptureSeconds;
                // A null capture (dead) keeps the previous snapshot rather than clearing it.
                JsonObject capture = Writable(code) ? Capture(code) : null;
                if (capture != null) pending = capture;
            }
        }
        private System.Collections.IEnumerator RestoreRoutine(string code)
        {
            restoring = true;
            // The local character is materialised a moment after the save is applied; restore after it, like the host does.
            yield return null;
            try
            {
                // A match that ended or a code that changed during the wait restores nothing.
                // restoreDone stays false, so Update starts over with the current code.
                if (!Session.InGame || WorldCode.Active != code) yield break;
                Status = "Restoring progress for " + code + "...";
                // A missing or unreadable file still counts as done, so the player starts fresh
                // and saving begins.
                Restore(code);
                restoreDone = true;
                restoredCode = code;
                float now = Time.unscaledTime;
                nextAutoSave = now + ModConfig.ClientAutoSaveSeconds.Value;
                nextCapture = now + CaptureSeconds;
            }
            finally { restoring = false; }
        }

        // ----------------------------------------------------------------- restore

        private static void Restore(string code)
        {
            JsonObject document = Read(code, out string problem, out bool newer);
            if (document == null)
            {
                if (newer)
                {
                    // Writable, Save and Flush refuse this code until ResetMatch clears the lock.
                    lockedCode = code;
                    Status = "Progress for " + code + " was made with a newer Muck Ascendant; it is not loaded or overwritten.";
                    Notice(Status, true);
                }
                else if (problem != null)
                {
                    // An unreadable file is not locked, so the next save writes over it.
                    Status = "Progress for " + code + " could not be read (" + problem + "); starting fresh.";
                    Notice(Status, true);
                }
                else
                {
                    Status = "No saved progress for " + code + " on this PC yet; it is saved as you play.";
                    Log.Info("No local progress for world code " + code + ": this player starts fresh.");
                }
                return;
            }

            // Each step is guarded on its own, so a failure in one does not stop the others.
            Log.Guard("Restore inventory", () => PlayerState.ApplyInventory(document));
            Log.Guard("Restore powerups", () => PlayerState.ApplyPowerups(document));
            Log.Guard("Restore vitals", () => PlayerState.ApplyVitals(document));
            // The restored set was merged into the client's own PowerupInventory: on a host the server's copy of that
            // inventory is what it syncs power by, so it keeps granting the pre-restore upgrades (and drops what was
            // restored) until it is synced from the merge. Refresh the local power level too, so the HUD matches.
            Log.Guard("Sync restored powerups", SyncPowerupsWithHost);

            // These counts come from the file, not from what was applied. Powerups add up their n
            // values, negatives count as 0: for example, n=3 and n=2 make 5.
            int stacks = Count(document.Arr("cells")) + Count(document.Arr("armor"));
            int powerups = 0;
            JsonArray restoredPowerups = document.Arr("powerups");
            if (restoredPowerups != null)
                foreach (JsonNode entry in restoredPowerups.Items)
                {
                    JsonObject powerup = entry as JsonObject;
                    if (powerup != null) powerups += Mathf.Max(0, powerup.Int("n", 0));
                }

            Status = "Progress for " + code + " restored: " + stacks + " item stacks, " + powerups + " powerups.";
            Log.Info("Local progress for world code " + code + " restored (" + stacks + " item stacks, " + powerups + " powerups).");
            Notice("Progress restored (" + code + "): " + stacks + " item stacks, " + powerups + " powerups.", false);
        }
        /// <summary>Pushes the restored powerups the way every ordinary pickup already does, so a host never keeps
        /// addressing its lobby from a power level its own inventory no longer holds.</summary>
        private static void SyncPowerupsWithHost()
        {
            int[] powerups = PlayerState.LocalPowerups();
            if (powerups == null || LocalClient.instance == null) return;

            if (Session.IsHost)
            {
                Player self = ModNet.PlayerOf(LocalClient.instance.myId);
                // The server keeps its own copy, so changes to the local array do not reach it
                // directly.
                if (self != null) self.powerups = (int[])powerups.Clone();
            }
            else
            {
                SaveSession.PushSnapshot(localRestore: true);
            }
        }
        private static int Count(JsonArray array)
        {
            return array == null ? 0 : array.Count;
        }

        // -------------------------------------------------------------------- writing

        /// <summary>Everything that may be written right now: a chosen code, a restored match and no alternate-edition file standing in the way.</summary>
        private static bool Writable(string code)
        {
            // Unlike Save, this check runs without messages, for the snapshot and for Flush.
            return WorldCode.IsValid(code) && restoreDone && code != lockedCode;
        }
        /// <summary>A snapshot of the local player, or null when there is nothing meaningful to keep (dead).</summary>
        private static JsonObject Capture(string code)
        {
            PlayerStatus status = PlayerStatus.Instance;
            InventoryUI inventory = InventoryUI.Instance;
            // Null while dead; callers then keep the older snapshot.
            if (status == null || inventory == null || inventory.allCells == null || status.IsPlayerDead() ||
                PlayerState.LocalPowerups() == null) return null;

            int myId = LocalClient.instance != null ? LocalClient.instance.myId : -1;
            string username = GameManager.players != null && GameManager.players.ContainsKey(myId) &&
                GameManager.players[myId] != null ? GameManager.players[myId].username : null;

            JsonObject document = new JsonObject()
                .Set("format", Format).Set("schema", Schema)
                .Set("modVersion", AscendantPlugin.Version)
                .Set("worldCode", code)
                .Set("savedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))
                .Set("player", SaveSession.Sanitize(username, "Player"))
                .Set("day", Session.Day).Set("alive", true);
            PlayerState.CaptureVitals(document, status);
            document.Set("maxHp", status.maxHp).Set("maxShield", status.maxShield);
            PlayerState.CaptureInventory(document, inventory);
            PlayerState.CapturePowerups(document);
            AddNames(document, inventory);
            return document;
        }
        /// <summary>Adds the readable names that go with the stable keys, and whether a stack sits in the hotbar.</summary>
        private static void AddNames(JsonObject document, InventoryUI inventory)
        {
            // With no hotkey cells the set is empty, so no stack is marked as hotbar.
            HashSet<InventoryCell> hotbar = new HashSet<InventoryCell>(inventory.hotkeyCells ?? new InventoryCell[0]);
            // Each slot named with the item the game knows that id by right now: the key already identifies the item for a
            // restore, but the readable name in the file is what somebody reads when something looks off, so it has to say
            // the same thing rather than quoting a save made on a different edition.
            foreach (string region in new[] { "cells", "armor" })
            {
                JsonArray slots = document.Arr(region);
                if (slots == null) continue;
                foreach (JsonNode node in slots.Items)
                {
                    JsonObject slot = node as JsonObject;
                    if (slot == null) continue;
                    InventoryItem item = SaveKeys.ResolveItem(slot.Str("key", null), slot.Int("id", -1));
                    if (item != null) slot.Set("name", SaveSession.Sanitize(item.name, ""));
                    int at = slot.Int("c", -1);
                    // Only backpack entries whose index falls inside allCells can get the hotbar
                    // flag.
                    if (region == "cells" && at >= 0 && at < inventory.allCells.Length && hotbar.Contains(inventory.allCells[at]))
                        slot.Set("hotbar", true);
                }
            }
            JsonArray powerups = document.Arr("powerups");
            if (powerups == null || ItemManager.Instance == null || ItemManager.Instance.allPowerups == null) return;
            foreach (JsonNode node in powerups.Items)
            {
                JsonObject slot = node as JsonObject;
                Powerup resolved;
                // Powerups with an unknown id are written without a name.
                if (slot != null && ItemManager.Instance.allPowerups.TryGetValue(slot.Int("id", -1), out resolved) && resolved != null)
                    slot.Set("name", SaveSession.Sanitize(resolved.name, ""));
            }
        }
        /// <summary>Captures and writes now, remembering the last readable snapshot when this fails.</summary>
        private static string Save(bool manual)
        {
            // Refusals return a message and never throw, so SaveNow can show it.
            string code = WorldCode.Active;
            if (code == null) return "No world code yet. Wait for the host's World Code line or enter the code.";
            if (!restoreDone) return "Your saved progress for " + code + " is restored first; try again in a moment.";
            if (code == lockedCode) return "Progress for " + code + " was made with a newer Muck Ascendant and is not overwritten.";

            JsonObject document = Capture(code);
            if (document == null) return "Progress is not saved while you are dead.";

            string error = Write(code, document);
            if (error != null)
            {
                Status = "Saving progress for " + code + " failed: " + error;
                return Status;
            }
            // The snapshot is older than what was just written.
            pending = null;
            Status = "Progress for " + code + " saved at " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ".";
            if (!manual) Log.Debug(Status);
            // Automatic saves return null on success, so OnWorldSaved logs only refusals and
            // failures.
            return manual ? Status : null;
        }
        /// <summary>Saves the local progress under the current world code, reporting what happened.</summary>
        public static string SaveNow()
        {
            return Save(true);
        }

        /// <summary>Writes the progress whenever the world is saved, silent when there is nothing useful to write.</summary>
        public static void OnWorldSaved()
        {
            string result = Save(false);
            if (result != null) Log.Debug("Local progress not written with the world save: " + result);
        }

        /// <summary>Last chance: writes the match as the game still holds it, or what the last snapshot captured.</summary>
        public static void Flush(string reason)
        {
            try
            {
                string code = WorldCode.Active;
                // The live state is preferred. The snapshot is the fallback when capture is
                // refused.
                JsonObject document = Session.InGame && Writable(code) ? Capture(code) : null;
                if (document == null) document = pending;
                // Cleared before writing, so the later flushes on leave, quit and destroy do not
                // write the same snapshot again.
                pending = null;
                if (document == null) return;
                // The code comes from the document, because a snapshot may have been taken under
                // an earlier code than the one active now.
                string documentCode = document.Str("worldCode", null);
                if (!WorldCode.IsValid(documentCode) || documentCode == lockedCode) return;
                if (Write(documentCode, document) == null)
                    Log.Info("Local progress for world code " + documentCode + " saved (" + reason + ").");
            }
            catch (Exception e)
            {
                Log.Error("Saving local progress failed (" + reason + "): " + e);
            }
        }
        /// <summary>The whole match ends through LeaveGame, failure screen included.</summary>
        [HarmonyPatch(typeof(GameManager), "LeaveGame")]
        private static class LeaveGamePatch
        {
            /// <summary>
            /// The flush runs before other Harmony prefixes on LeaveGame, while the game still
            /// holds the match.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix() { Flush("leaving the match"); }
        }
        private void OnApplicationQuit() { Flush("quitting the game"); }
        private void OnDestroy() { Flush("shutting down"); }

        // ------------------------------------------------------------ overview for the title screen

        /// <summary>World codes that have a save file right now.</summary>
        public static List<string> Codes()
        {
            List<string> codes = new List<string>();
            // No folder means an empty list.
            if (!Directory.Exists(Folder)) return codes;
            foreach (string file in Directory.GetFiles(Folder, "*" + Extension))
            {
                string code = Path.GetFileNameWithoutExtension(file);
                // File names that are not valid codes are left out.
                if (WorldCode.IsValid(code)) codes.Add(code);
            }
            return codes;
        }
        private static JsonObject TryRead(string path, out string problem, out bool newer)
        {
            problem = null;
            newer = false;
            try
            {
                JsonObject document = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                if (document.Str("format", "") != Format)
                {
                    problem = "not a Muck Ascendant progress file";
                    return null;
                }
                // A missing schema reads as 0 and is accepted.
                if (document.Int("schema", 0) > Schema)
                {
                    newer = true;
                    return null;
                }
                return document;
            }
            catch (Exception e)
            {
                // JSON errors mean a damaged file. Any other exception (IO, access) means the file
                // cannot be read.
                problem = e is JsonException ? "the file is damaged" : "the file cannot be read";
                Log.Warn("Progress file " + path + ": " + e.Message);
                return null;
            }
        }
        private static JsonObject Read(string code, out string problem, out bool newer)
        {
            problem = null;
            newer = false;
            if (!WorldCode.IsValid(code)) return null;
            bool hasMain = File.Exists(MainPath(code));
            bool hasBackup = File.Exists(BackupPath(code));
            if (!hasMain && !hasBackup) return null;

            JsonObject document = hasMain ? TryRead(MainPath(code), out problem, out newer) : null;
            // A newer main file stops here, so an older backup is never loaded in its place.
            if (document != null || newer || !hasBackup) return document;

            document = TryRead(BackupPath(code), out string backupProblem, out bool backupNewer);
            if (document != null)
            {
                Log.Warn("Progress file " + code + ": the main file is unreadable, its backup was loaded instead.");
                // The problem is cleared, so Restore reports the backup as a normal restore.
                problem = null;
            }
            else if (problem == null) { problem = backupProblem; }
            return document;
        }
        // -------------------------------------------------------------- disk

        private static string Write(string code, JsonObject document)
        {
            // The code becomes a file name, so it is validated first.
            if (!WorldCode.IsValid(code)) return "invalid world code";
            try
            {
                Directory.CreateDirectory(Folder);
                string temp = TempPath(code), main = MainPath(code), backup = BackupPath(code);

                byte[] bytes = Encoding.ASCII.GetBytes(Json.Write(document, true));
                // Written to the temp file and flushed to disk before main is touched.
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // The temp file is read back and parsed. A mismatch throws before main is
                // replaced.
                if (Json.ParseObject(File.ReadAllText(temp, Encoding.ASCII)).Str("format", "") != Format)
                    throw new IOException("verification failed");

                // On the first save there is nothing to keep, so the temp file just becomes main.
                if (!File.Exists(main)) { File.Move(temp, main); return null; }
                try
                {
                    // The old main becomes the .bak in the same step.
                    File.Replace(temp, main, backup, true);
                }
                catch (Exception e)
                {
                    Log.Debug("File.Replace is not available (" + e.Message + "), copying instead.");
                    // Main is copied to the backup before being overwritten, so the previous
                    // version stays if the second copy fails.
                    File.Copy(main, backup, true);
                    File.Copy(temp, main, true);
                    File.Delete(temp);
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Error("Saving local progress for " + code + " failed: " + e.Message);
                // The message goes back to the caller. Main is left as it was for any failure
                // before the replace.
                return e.Message;
            }
        }
        private static void Notice(string message, bool warning)
        {
            if (warning) Log.Warn(message);
            if (ChatBox.Instance != null) ChatBox.Instance.AppendMessage(-1, (warning ? "<color=orange>" : "<color=#7fefff>") + message + "<color=white>", "");
        }
    }
}
