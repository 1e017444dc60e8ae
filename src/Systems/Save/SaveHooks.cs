using System;
using System.Collections.Generic;
using MuckAscendant.Core;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// Save/restore events and the registry of extra save blocks.
    /// </summary>
    public static class SaveHooks
    {
        // ---- Save/restore events --------------------------------------------------------------

        /// <summary>
        /// Raised after monster spawns are restored. Passes the spawn map (saved monster id -> new NetId).
        /// </summary>
        public static event Action<Dictionary<int, int>> MobsRestored;

        /// <summary>Raised after a returning owner's character has been restored, with the client's id.</summary>
        public static event Action<int> PlayerRestored;

        /// <summary>
        /// Each subscriber runs under its own guard, so one that throws does not stop the others.
        /// </summary>
        public static void RaisePlayerRestored(int client)
        {
            if (PlayerRestored == null)
            {
                return;
            }
            foreach (Delegate d in PlayerRestored.GetInvocationList())
            {
                Action<int> handler = (Action<int>)d;
                Log.Guard("Player restored -> " + handler.Method.DeclaringType?.Name, () => handler(client));
            }
        }

        // ---- Extension sections ---------------------------------------------------------------

        private sealed class Section
        {
            public string Name;
            public Func<JsonObject> Capture;
            public Action<JsonObject> Restore;
        }

        /// <summary>
        /// Two independent lists, so one name may be registered in both.
        /// </summary>
        private static readonly List<Section> sections = new List<Section>();
        private static readonly List<Section> extensions = new List<Section>();

        /// <summary>Registers an extra block for MuckAscendant-built saves and loads. A failure inside one
        /// section is caught and logged, and leaves that section out.</summary>
        public static void Register(string name, Func<JsonObject> capture, Action<JsonObject> restore)
        {
            // Invalid registrations are dropped without notice.
            if (string.IsNullOrEmpty(name) || capture == null || restore == null)
            {
                return;
            }
            // Registering a name again replaces the earlier section and moves it to the end of the
            // capture and restore order.
            sections.RemoveAll(s => s.Name == name);
            sections.Add(new Section { Name = name, Capture = capture, Restore = restore });
        }

        /// <summary>Registers an extra block in the separate extension list.</summary>
        public static void RegisterExtension(string name, Func<JsonObject> capture, Action<JsonObject> restore)
        {
            if (string.IsNullOrEmpty(name) || capture == null || restore == null)
            {
                return;
            }
            extensions.RemoveAll(s => s.Name == name);
            extensions.Add(new Section { Name = name, Capture = capture, Restore = restore });
        }

        /// <summary>Captures every registered block on top of the previous snapshot, so any block this
        /// build does not recognise is kept.</summary>
        public static JsonObject CaptureAll(JsonObject previous)
        {
            return Capture(sections, previous);
        }

        public static void RestoreAll(JsonObject saved)
        {
            Restore(sections, saved);
        }

        public static JsonObject CaptureExtensions(JsonObject previous)
        {
            return Capture(extensions, previous);
        }

        public static void RestoreExtensions(JsonObject saved)
        {
            Restore(extensions, saved);
        }

        private static JsonObject Capture(List<Section> list, JsonObject previous)
        {
            // Every previous entry is copied first, so blocks with no registered section survive.
            // The copy is shallow: the nodes are shared with the previous snapshot.
            JsonObject saved = new JsonObject();
            if (previous != null)
            {
                foreach (KeyValuePair<string, JsonNode> entry in previous.Entries)
                {
                    saved.Set(entry.Key, entry.Value);
                }
            }
            foreach (Section section in list)
            {
                JsonObject data = null;
                // If a capture throws or returns null, any block copied from the previous snapshot
                // under that name stays.
                if (Log.Guard("Saving " + section.Name, () => data = section.Capture()) && data != null)
                {
                    saved.Set(section.Name, data);
                }
            }
            return saved;
        }

        private static void Restore(List<Section> list, JsonObject saved)
        {
            if (saved == null)
            {
                return;
            }
            foreach (Section section in list)
            {
                // Only object blocks are restored. Sections run in registration order.
                JsonObject data = saved.Obj(section.Name);
                if (data != null)
                {
                    Log.Guard("Restoring " + section.Name, () => section.Restore(data));
                }
            }
        }

        /// <summary>Called by the monsters system once its restore has run, with the loaded-id -> spawned-NetId map.</summary>
        public static void RaiseMobsRestored(Dictionary<int, int> map)
        {
            if (MobsRestored == null)
            {
                return;
            }
            // Each subscriber runs under its own guard.
            foreach (Delegate d in MobsRestored.GetInvocationList())
            {
                Action<Dictionary<int, int>> handler = (Action<Dictionary<int, int>>)d;
                Log.Guard("Monsters restored -> " + handler.Method.DeclaringType?.Name, () => handler(map));
            }
        }
    }
}
