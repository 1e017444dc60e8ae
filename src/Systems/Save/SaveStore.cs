using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MuckAscendant.Core;
using MuckAscendant.Systems.PostGame;
using UnityEngine;

namespace MuckAscendant.Systems.Save
{
    // One entry of SaveStore.List().
    public sealed class SaveSlotInfo
    {
        public string Id;
        public string Name = "";
        public string Difficulty = "";
        public string Mode = "";
        public string Players = "";
        public int Day;
        public DateTime SavedUtc;
        public string WorldCode = "";
        public string Problem;
        public bool Newer;
        public bool BackupOnly;
        public bool HasBackup;
        /// <summary>
        /// Problem is also set when only the backup is readable, so a backup-only slot is never
        /// Loadable, and neither is a save with a newer schema.
        /// </summary>
        public bool Loadable { get { return Problem == null && !Newer; } }
    }

    // File-per-slot store: every save is <slot>.json, the previous write is kept as <slot>.json.bak.
    //
    // Writing goes to a temporary file which is read back and validated BEFORE the backup is rotated
    // and the live file replaced. A primary file that cannot be read falls back to the backup.
    //
    // The id is the only part of the file name that ever came from the player, and it is validated here.
    public static class SaveStore
    {
        public const string Format = "MuckAscendant.Save";
        public const int Schema = 1;
        private const string Extension = ".json";

        public static string Folder
        {
            get { return Path.Combine(Path.Combine(Application.persistentDataPath, "MuckAscendant"), "Saves"); }
        }

        private static string MainPath(string id) { return Path.Combine(Folder, id + Extension); }
        private static string BackupPath(string id) { return MainPath(id) + ".bak"; }
        private static string TempPath(string id) { return MainPath(id) + ".tmp"; }

        public static string NewSlotId()
        {
            string baseId = "world-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string id = baseId;
            // A second save within the same second gets "-2", then "-3", and so on. An id whose
            // backup alone still exists counts as taken, so a new slot never inherits an old
            // backup.
            for (int suffix = 2; File.Exists(MainPath(id)) || File.Exists(BackupPath(id)); suffix++)
                id = baseId + "-" + suffix;
            return id;
        }

        // A slot id is at most 64 letters, digits, dashes and underscores.
        private static bool ValidId(string id)
        {
            // Only these characters ever reach MainPath. An id can hold no path separator and no
            // dot, so it cannot name a file outside Folder.
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char c in id)
            {
                bool letter = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
                bool digit = c >= '0' && c <= '9';
                if (!letter && !digit && c != '-' && c != '_') return false;
            }
            return true;
        }

        public static List<SaveSlotInfo> List()
        {
            List<SaveSlotInfo> slots = new List<SaveSlotInfo>();
            if (!Directory.Exists(Folder)) return slots;

            HashSet<string> ids = new HashSet<string>();
            // A slot is listed when its main file or its backup exists, and the HashSet merges the
            // two. ".json.bak" does not end in ".json", so both branches never match one name; the
            // 4 is the length of ".bak".
            foreach (string file in Directory.GetFiles(Folder))
            {
                string name = Path.GetFileName(file);
                if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                    ids.Add(name.Substring(0, name.Length - Extension.Length));
                else if (name.EndsWith(Extension + ".bak", StringComparison.OrdinalIgnoreCase))
                    ids.Add(name.Substring(0, name.Length - Extension.Length - 4));
            }
            // Names that are not valid ids are skipped, since Read, Write and Delete reject them
            // anyway.
            foreach (string id in ids)
                if (ValidId(id))
                    slots.Add(Describe(id));

            // Most recently saved first.
            slots.Sort(delegate (SaveSlotInfo a, SaveSlotInfo b) { return b.SavedUtc.CompareTo(a.SavedUtc); });
            return slots;
        }

        public static int Count() { return List().Count; }

        private static SaveSlotInfo Describe(string id)
        {
            // Name starts as the id so that a slot that cannot be read still has something to
            // show.
            SaveSlotInfo info = new SaveSlotInfo { Id = id, Name = id, HasBackup = File.Exists(BackupPath(id)) };

            JsonObject document = null;
            string problem = null;
            if (File.Exists(MainPath(id))) document = TryRead(MainPath(id), out problem);
            else problem = "The save file is missing";

            if (document == null && info.HasBackup)
            {
                string backupProblem;
                JsonObject backup = TryRead(BackupPath(id), out backupProblem);
                if (backup != null)
                {
                    info.BackupOnly = true;
                    document = backup;
                }
            }

            if (document == null)
            {
                // The main file's reason is kept; the backup's reason is dropped.
                info.Problem = problem ?? "The save file cannot be read";
                return info;
            }
            if (info.BackupOnly) info.Problem = "The save file is damaged; its backup is intact";

            // A missing schema reads as 0, which counts as older. Only a number above Schema marks
            // the slot Newer.
            info.Newer = document.Int("schema", 0) > Schema;
            JsonObject meta = document.Obj("meta") ?? new JsonObject();
            info.Name = meta.Str("name", id);
            string code = document.Str("worldCode", "");
            info.WorldCode = WorldCode.IsValid(code) ? code : "";
            info.Day = meta.Int("day", 0);
            info.Difficulty = meta.Str("difficulty", "");
            info.Mode = meta.Str("mode", "");
            int ascension = meta.Int("ascension", 0);
            // For example, mode "Hard" with ascension 3 becomes "Hard, Ascension " followed by
            // EndlessMode.Numeral(3).
            if (ascension > 0)
                info.Mode = (info.Mode.Length > 0 ? info.Mode + ", " : "") + "Ascension " + EndlessMode.Numeral(ascension);

            // A missing or unparsable date leaves SavedUtc at DateTime.MinValue, which sorts such
            // slots last in List.
            DateTime saved;
            if (DateTime.TryParse(meta.Str("savedUtc", ""), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out saved)) info.SavedUtc = saved;

            List<string> names = new List<string>();
            JsonArray players = meta.Arr("players");
            if (players != null) foreach (JsonNode node in players.Items)
            {
                JsonValue value = node as JsonValue;
                if (value != null) names.Add(value.Text(""));
            }
            info.Players = string.Join(", ", names.ToArray());
            return info;
        }

        // Never throws: a file that cannot be parsed is simply an unreadable save.
        private static JsonObject TryRead(string path, out string problem)
        {
            problem = null;
            try
            {
                JsonObject document = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                // A file that parses but lacks the format marker is reported as a foreign file,
                // not as damage.
                if (document.Str("format", "") != Format) { problem = "Not a Muck Ascendant save"; return null; }
                return document;
            }
            catch (Exception e)
            {
                problem = e is JsonException ? "The save file is damaged" : "The save file cannot be read";
                Log.Warn("Save " + path + ": " + e.Message);
                return null;
            }
        }

        public static JsonObject Read(string id, out string problem)
        {
            problem = null;
            if (!ValidId(id)) { problem = "Invalid save slot"; return null; }

            JsonObject document = File.Exists(MainPath(id)) ? TryRead(MainPath(id), out problem) : null;
            // A missing or unreadable main file falls back to the backup. If both fail, the main
            // file's reason is reported.
            if (document == null && File.Exists(BackupPath(id)))
            {
                JsonObject backup = TryRead(BackupPath(id), out string backupProblem);
                if (backup != null)
                {
                    Log.Warn("Save " + id + ": the main file is unreadable, its backup was loaded instead.");
                    document = backup;
                }
            }
            if (document == null)
            {
                if (problem == null) problem = "The save file cannot be read";
                return null;
            }
            // Older schemas are returned as they are; only a newer one is refused.
            if (document.Int("schema", 0) > Schema)
            {
                problem = "This save was made with a newer Muck Ascendant";
                return null;
            }
            return document;
        }

        // Returns null on success, otherwise the reason. The previous save is never replaced unless the
        // new one has been written, read back and validated.
        public static string Write(string id, JsonObject document)
        {
            if (!ValidId(id)) return "invalid slot";
            try
            {
                Directory.CreateDirectory(Folder);
                string text = Json.Write(document, true);
                string temp = TempPath(id);
                string main = MainPath(id);
                string backup = BackupPath(id);

                byte[] bytes = Encoding.ASCII.GetBytes(text);
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes through to the disk before the file is read
                    // back.
                    stream.Flush(true);
                }
                // The temp file must parse and carry the format marker. Otherwise the exception
                // leaves main and backup untouched and only the .tmp remains.
                if (Json.ParseObject(File.ReadAllText(temp, Encoding.ASCII)).Str("format", "") != Format)
                    throw new IOException("verification failed");

                // A slot's first save has nothing to back up, so the temp file is simply renamed
                // and any existing backup is kept.
                if (!File.Exists(main))
                {
                    File.Move(temp, main);
                }
                else
                {
                    // File.Replace moves temp into main and the old main into backup in one call,
                    // overwriting the previous backup.
                    try { File.Replace(temp, main, backup, true); }
                    catch (Exception e)
                    {
                        // Fall back to copying, keeping the previous file as the backup.
                        Log.Debug("File.Replace is not available (" + e.Message + "), copying instead.");
                        // The old main is copied to backup before it is overwritten, so a failure
                        // between the two copies still leaves a readable save.
                        File.Copy(main, backup, true);
                        File.Copy(temp, main, true);
                        File.Delete(temp);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Error("Saving slot " + id + " failed: " + e);
                return e.Message;
            }
        }

        public static bool Delete(string id)
        {
            if (!ValidId(id)) return false;
            try
            {
                // The .tmp left by an interrupted write is removed too. A failure part-way leaves
                // the files already deleted gone and returns false.
                foreach (string path in new[] { MainPath(id), BackupPath(id), TempPath(id) })
                    if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Deleting save " + id + " failed: " + e.Message);
                return false;
            }
        }

        // Copies the backup over the main file.
        public static bool RestoreBackup(string id)
        {
            if (!ValidId(id) || !File.Exists(BackupPath(id))) return false;
            // The backup stays in place, so both files hold the same save afterwards.
            try { File.Copy(BackupPath(id), MainPath(id), true); return true; }
            catch (Exception e) { Log.Error("Restoring the backup of " + id + " failed: " + e.Message); return false; }
        }
    }
}
