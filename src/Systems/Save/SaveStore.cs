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
            string Base = "world-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string Id = Base;
            // A second save within the same second gets "-2", then "-3", and so on. An id whose
            // backup alone still exists counts as taken, so a new slot never inherits an old
            // backup.
            for (int Suffix = 2; File.Exists(MainPath(Id)) || File.Exists(BackupPath(Id)); Suffix++)
                Id = Base + "-" + Suffix;
            return Id;
        }

        // A slot id is at most 64 letters, digits, dashes and underscores.
        private static bool ValidId(string id)
        {
            // Only these characters ever reach MainPath. An id can hold no path separator and no
            // dot, so it cannot name a file outside Folder.
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char C in id)
            {
                bool Letter = (C >= 'a' && C <= 'z') || (C >= 'A' && C <= 'Z');
                bool Digit = C >= '0' && C <= '9';
                if (!Letter && !Digit && C != '-' && C != '_') return false;
            }
            return true;
        }

        public static List<SaveSlotInfo> List()
        {
            List<SaveSlotInfo> Slots = new List<SaveSlotInfo>();
            if (!Directory.Exists(Folder)) return Slots;

            HashSet<string> Ids = new HashSet<string>();
            // A slot is listed when its main file or its backup exists, and the HashSet merges the
            // two. ".json.bak" does not end in ".json", so both branches never match one name; the
            // 4 is the length of ".bak".
            foreach (string File in Directory.GetFiles(Folder))
            {
                string Name = Path.GetFileName(File);
                if (Name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                    Ids.Add(Name.Substring(0, Name.Length - Extension.Length));
                else if (Name.EndsWith(Extension + ".bak", StringComparison.OrdinalIgnoreCase))
                    Ids.Add(Name.Substring(0, Name.Length - Extension.Length - 4));
            }
            // Names that are not valid ids are skipped, since Read, Write and Delete reject them
            // anyway.
            foreach (string Id in Ids)
                if (ValidId(Id))
                    Slots.Add(Describe(Id));

            // Most recently saved first.
            Slots.Sort(delegate (SaveSlotInfo A, SaveSlotInfo B) { return B.SavedUtc.CompareTo(A.SavedUtc); });
            return Slots;
        }

        public static int Count() { return List().Count; }

        private static SaveSlotInfo Describe(string id)
        {
            // Name starts as the id so that a slot that cannot be read still has something to
            // show.
            SaveSlotInfo Info = new SaveSlotInfo { Id = id, Name = id, HasBackup = File.Exists(BackupPath(id)) };

            JsonObject Document = null;
            string Problem = null;
            if (File.Exists(MainPath(id))) Document = TryRead(MainPath(id), out Problem);
            else Problem = "The save file is missing";

            if (Document == null && Info.HasBackup)
            {
                string BackupProblem;
                JsonObject Backup = TryRead(BackupPath(id), out BackupProblem);
                if (Backup != null)
                {
                    Info.BackupOnly = true;
                    Document = Backup;
                }
            }

            if (Document == null)
            {
                // The main file's reason is kept; the backup's reason is dropped.
                Info.Problem = Problem ?? "The save file cannot be read";
                return Info;
            }
            if (Info.BackupOnly) Info.Problem = "The save file is damaged; its backup is intact";

            // A missing schema reads as 0, which counts as older. Only a number above Schema marks
            // the slot Newer.
            Info.Newer = Document.Int("schema", 0) > Schema;
            JsonObject Meta = Document.Obj("meta") ?? new JsonObject();
            Info.Name = Meta.Str("name", id);
            string Code = Document.Str("worldCode", "");
            Info.WorldCode = WorldCode.IsValid(Code) ? Code : "";
            Info.Day = Meta.Int("day", 0);
            Info.Difficulty = Meta.Str("difficulty", "");
            Info.Mode = Meta.Str("mode", "");
            int Ascension = Meta.Int("ascension", 0);
            // For example, mode "Hard" with ascension 3 becomes "Hard, Ascension " followed by
            // EndlessMode.Numeral(3).
            if (Ascension > 0)
                Info.Mode = (Info.Mode.Length > 0 ? Info.Mode + ", " : "") + "Ascension " + EndlessMode.Numeral(Ascension);

            // A missing or unparsable date leaves SavedUtc at DateTime.MinValue, which sorts such
            // slots last in List.
            DateTime Saved;
            if (DateTime.TryParse(Meta.Str("savedUtc", ""), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out Saved)) Info.SavedUtc = Saved;

            List<string> Names = new List<string>();
            JsonArray Array = Meta.Arr("players");
            if (Array != null) foreach (JsonNode Node in Array.Items)
            {
                JsonValue Value = Node as JsonValue;
                if (Value != null) Names.Add(Value.Text(""));
            }
            Info.Players = string.Join(", ", Names.ToArray());
            return Info;
        }

        // Never throws: a file that cannot be parsed is simply an unreadable save.
        private static JsonObject TryRead(string path, out string problem)
        {
            problem = null;
            try
            {
                JsonObject Document = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                // A file that parses but lacks the format marker is reported as a foreign file,
                // not as damage.
                if (Document.Str("format", "") != Format) { problem = "Not a Muck Ascendant save"; return null; }
                return Document;
            }
            catch (Exception E)
            {
                problem = E is JsonException ? "The save file is damaged" : "The save file cannot be read";
                Log.Warn("Save " + path + ": " + E.Message);
                return null;
            }
        }

        public static JsonObject Read(string id, out string problem)
        {
            problem = null;
            if (!ValidId(id)) { problem = "Invalid save slot"; return null; }

            JsonObject Document = File.Exists(MainPath(id)) ? TryRead(MainPath(id), out problem) : null;
            // A missing or unreadable main file falls back to the backup. If both fail, the main
            // file's reason is reported.
            if (Document == null && File.Exists(BackupPath(id)))
            {
                JsonObject Backup = TryRead(BackupPath(id), out string BackupProblem);
                if (Backup != null)
                {
                    Log.Warn("Save " + id + ": the main file is unreadable, its backup was loaded instead.");
                    Document = Backup;
                }
            }
            if (Document == null)
            {
                if (problem == null) problem = "The save file cannot be read";
                return null;
            }
            // Older schemas are returned as they are; only a newer one is refused.
            if (Document.Int("schema", 0) > Schema)
            {
                problem = "This save was made with a newer Muck Ascendant";
                return null;
            }
            return Document;
        }

        // Returns null on success, otherwise the reason. The previous save is never replaced unless the
        // new one has been written, read back and validated.
        public static string Write(string id, JsonObject document)
        {
            if (!ValidId(id)) return "invalid slot";
            try
            {
                Directory.CreateDirectory(Folder);
                string Text = Json.Write(document, true);
                string Tmp = TempPath(id);
                string Main = MainPath(id);
                string Backup = BackupPath(id);

                byte[] Bytes = Encoding.ASCII.GetBytes(Text);
                using (FileStream Stream = new FileStream(Tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Stream.Write(Bytes, 0, Bytes.Length);
                    // Flush(true) pushes the bytes through to the disk before the file is read
                    // back.
                    Stream.Flush(true);
                }
                // The temp file must parse and carry the format marker. Otherwise the exception
                // leaves Main and Backup untouched and only the .tmp remains.
                if (Json.ParseObject(File.ReadAllText(Tmp, Encoding.ASCII)).Str("format", "") != Format)
                    throw new IOException("verification failed");

                // A slot's first save has nothing to back up, so the temp file is simply renamed
                // and any existing backup is kept.
                if (!File.Exists(Main))
                {
                    File.Move(Tmp, Main);
                }
                else
                {
                    // File.Replace moves Tmp into Main and the old Main into Backup in one call,
                    // overwriting the previous backup.
                    try { File.Replace(Tmp, Main, Backup, true); }
                    catch (Exception E)
                    {
                        // Fall back to copying, keeping the previous file as the backup.
                        Log.Debug("File.Replace is not available (" + E.Message + "), copying instead.");
                        // The old Main is copied to Backup before it is overwritten, so a failure
                        // between the two copies still leaves a readable save.
                        File.Copy(Main, Backup, true);
                        File.Copy(Tmp, Main, true);
                        File.Delete(Tmp);
                    }
                }
                return null;
            }
            catch (Exception E)
            {
                Log.Error("Saving slot " + id + " failed: " + E);
                return E.Message;
            }
        }

        public static bool Delete(string id)
        {
            if (!ValidId(id)) return false;
            try
            {
                // The .tmp left by an interrupted write is removed too. A failure part-way leaves
                // the files already deleted gone and returns false.
                foreach (string Path in new[] { MainPath(id), BackupPath(id), TempPath(id) })
                    if (File.Exists(Path)) File.Delete(Path);
                return true;
            }
            catch (Exception E)
            {
                Log.Error("Deleting save " + id + " failed: " + E.Message);
                return false;
            }
        }

        // Copies the backup over the main file.
        public static bool RestoreBackup(string id)
        {
            if (!ValidId(id) || !File.Exists(BackupPath(id))) return false;
            // The backup stays in place, so both files hold the same save afterwards.
            try { File.Copy(BackupPath(id), MainPath(id), true); return true; }
            catch (Exception E) { Log.Error("Restoring the backup of " + id + " failed: " + E.Message); return false; }
        }
    }
}
