/*
 * After each InventoryCell.UpdateCell, any cell that carries tags gets its background swapped.
 * While it holds an item it shows a plain texture borrowed from an untagged inventory cell, and
 * when it is empty it goes back to the texture it had when first seen. The per-cell original and
 * the borrowed plain texture are cached, and both are dropped whenever a session starts or ends.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MuckAscendant.UI
{
    /// <summary>
    /// Empty slots keep the silhouette they always had; filled ones use a plain slot.
    /// </summary>
    public static class ArmorSlotFix
    {
        /// <summary>
        /// Holds the background each tagged cell had on its first Apply, before any swap, so it is
        /// always the cell's own empty-slot image.
        /// </summary>
        private static readonly Dictionary<InventoryCell, Texture> silhouettes = new Dictionary<InventoryCell, Texture>();
        private static Texture plain;

        public static void Init()
        {
            Session.Starting += Clear;
            Session.Ended += Clear;
        }

        private static void Clear()
        {
            silhouettes.Clear();
            plain = null;
        }

        private static RawImage Background(InventoryCell cell)
        {
            return cell == null ? null : cell.GetComponent<RawImage>();
        }

        /// <summary>
        /// Uses the first untagged Inventory cell that has a background texture. It returns null
        /// until InventoryUI and its cells exist, and since plain stays null it searches again on
        /// later calls.
        /// </summary>
        private static Texture PlainSlot()
        {
            if (plain != null) return plain;
            InventoryUI ui = InventoryUI.Instance;
            if (ui == null || ui.cells == null) return null;
            foreach (InventoryCell cell in ui.cells)
            {
                if (cell == null || IsTagged(cell) || cell.cellType != InventoryCell.CellType.Inventory) continue;
                RawImage background = Background(cell);
                if (background == null || background.texture == null) continue;
                plain = background.texture;
                break;
            }
            return plain;
        }

        private static bool IsTagged(InventoryCell cell)
        {
            return cell.tags != null && cell.tags.Length > 0;
        }

        private static void Apply(InventoryCell cell)
        {
            if (cell == null || !IsTagged(cell)) return;
            RawImage background = Background(cell);
            if (background == null) return;

            // Record only once, or again if the stored texture is missing or destroyed; recording
            // after a swap would store the plain texture as the silhouette.
            if (!silhouettes.TryGetValue(cell, out Texture silhouette) || silhouette == null)
            {
                silhouette = background.texture;
                silhouettes[cell] = silhouette;
            }
            // If no plain texture can be found, a filled cell keeps its silhouette.
            Texture swap = cell.currentItem != null ? PlainSlot() : null;
            background.texture = swap != null ? swap : silhouette;
        }

        [HarmonyPatch(typeof(InventoryCell), nameof(InventoryCell.UpdateCell))]
        private static class UpdateCellPatch
        {
            private static void Postfix(InventoryCell __instance)
            {
                // Errors are logged and not passed on into the game's UpdateCell.
                try { Apply(__instance); }
                catch (Exception error) { Log.PatchFailed("InventoryCell.UpdateCell", error); }
            }
        }
    }
}
