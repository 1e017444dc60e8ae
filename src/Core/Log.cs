using BepInEx.Logging;
using System;
using System.Collections.Generic;

namespace MuckAscendant.Core
{
    // BepInEx's log does not require the console window and lands in
    // LogOutput.log either way. If the source is ever absent (very early
    // Awake), messages are dropped quietly rather than breaking anything.
    public static class Log
    {
        static ManualLogSource source;

        /// <summary>
        /// Messages sent before Bind are lost, not buffered.
        /// </summary>
        public static void Bind(ManualLogSource logSource) { source = logSource; }

        public static void Info(string message) { if (source != null) source.LogInfo(message); }
        public static void Warn(string message) { if (source != null) source.LogWarning(message); }
        public static void Error(string message) { if (source != null) source.LogError(message); }

        // Only written when VerboseLogging is enabled in the config;
        // otherwise this is a no-op.
        public static void Debug(string message)
        {
            // VerboseLogging is null until the config is initialised, and Debug stays silent until
            // then.
            if (ModConfig.VerboseLogging != null && ModConfig.VerboseLogging.Value)
                if (source != null) source.LogInfo(message);
        }

        static readonly Dictionary<string, int> patchFailures = new Dictionary<string, int>();
        static readonly Dictionary<string, int> limited = new Dictionary<string, int>();

        // Every consumer names its patch; the first three failures are logged
        // in full, the fourth says it keeps failing, and later ones are
        // dropped rather than flooding the file every frame.
        public static void PatchFailed(string patch, Exception e)
        {
            int attempts;
            // Counts are kept per patch name and are never reset.
            patchFailures.TryGetValue(patch, out attempts);
            patchFailures[patch] = ++attempts;
            if (attempts <= 3) Error("Patch " + patch + " failed (" + attempts + "): " + e);
            else if (attempts == 4) Error("Patch " + patch + " keeps failing; further errors are not logged.");
        }

        // Runtime paths may hit one bad entity every frame; identify the key
        // and stop appending to LogOutput.log after four repeats.
        public static void Limited(string key, string message, bool error)
        {
            int attempts;
            limited.TryGetValue(key, out attempts);
            limited[key] = ++attempts;
            // Messages one to three go out as given, and the fourth is replaced by the notice. The
            // counter keeps rising afterward.
            if (attempts > 4) return;
            if (attempts == 4) message = key + ": keeps happening; further messages are not logged.";
            if (error) Error(message); else Warn(message);
        }

        // Runs one start-up step and logs its failure, so one failing
        // subsystem does not take the rest down with it.
        public static bool Guard(string what, Action step)
        {
            // Returns false on failure; Awake ignores the result and carries on.
            try { step(); return true; }
            catch (Exception e) { Error(what + " failed: " + e); return false; }
        }
    }
}
