using System.Collections.Generic;
using UnityEngine;

namespace MuckAscendant.Systems.Save
{
    public static partial class WorldState
    {
        /// <summary>Saved smelting/brewing progress waiting for its furnace or cauldron to take up the restored cells.</summary>
        private static readonly List<KeyValuePair<Chest, float>> pendingProgress = new List<KeyValuePair<Chest, float>>();
        private static float progressUntil;

        /// <summary>
        /// Puts saved storage contents back. A built chest's saved id is mapped through <paramref name="buildIds"/>
        /// (skipped when unmapped); stacks this build cannot resolve go to <paramref name="quarantine"/> when given.
        /// </summary>
        public static void ApplyChests(JsonArray chests, Dictionary<int, int> buildIds, JsonArray quarantine)
        {
            ChestManager manager = ChestManager.Instance;
            if (chests == null || manager == null || manager.chests == null) return;
            foreach (JsonNode node in chests.Items)
            {
                JsonObject record = node as JsonObject;
                if (record == null) continue;
                int id = record.Int("id", -1);
                if (record.Bool("build", false) && (buildIds == null || !buildIds.TryGetValue(id, out id))) continue;
                Chest chest;
                if (!manager.chests.TryGetValue(id, out chest) || chest == null || chest.cells == null) continue;

                // The saved cells are the whole content: what the fresh world put there goes first.
                for (int i = 0; i < chest.cells.Length; i++) chest.cells[i] = null;
                JsonArray cells = record.Arr("cells");
                if (cells != null)
                {
                    foreach (JsonNode cellNode in cells.Items)
                    {
                        JsonObject cell = cellNode as JsonObject;
                        int index = cell != null ? cell.Int("c", -1) : -1;
                        if (index < 0 || index >= chest.cells.Length) continue;
                        InventoryItem stack = SaveKeys.ReadStack(cell);
                        if (stack != null) chest.cells[index] = stack;
                        else if (quarantine != null) quarantine.Add(cell.Set("chest", record.Int("id", -1)));
                    }
                }
                // A furnace or cauldron starts processing its restored cells on its own next frame; the progress waits for it.
                pendingProgress.Add(new KeyValuePair<Chest, float>(chest, record.Float("progress", 0f)));
            }
            progressUntil = Time.unscaledTime + 1f;
        }

        /// <summary>Called every frame: hands waiting progress to each furnace or cauldron once it processes, for a second at most.</summary>
        public static void TickProgress()
        {
            for (int i = pendingProgress.Count - 1; i >= 0; i--)
            {
                Chest chest = pendingProgress[i].Key;
                if (chest != null && !Progress(chest, out float _) && Time.unscaledTime < progressUntil) continue;
                if (chest != null) SetProgress(chest, pendingProgress[i].Value);
                pendingProgress.RemoveAt(i);
            }
        }
    }
}
