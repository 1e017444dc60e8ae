using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MuckAscendant.UI
{
    /// <summary>
    /// Opens a full-screen MuckAscendant window: frees the cursor, suppresses the player's camera and weapon input,
    /// and pauses the game in single-player.
    ///
    /// Any number of owners can hold the lock at once; it is handed back when the last one releases it, and cleared
    /// outright whenever a session starts or ends.
    /// </summary>
    public static class ModalLock
    {
        /// <summary>
        /// The lock is held while any owner is listed. Acquiring again with the same owner changes
        /// nothing, so one Release always undoes it.
        /// </summary>
        private static readonly List<object> owners = new List<object>();
        /// <summary>
        /// Set only when this class paused the game, so Unfreeze never resets a time scale it did
        /// not change.
        /// </summary>
        private static bool froze;

        public static bool IsOpen
        {
            get { return owners.Count > 0; }
        }

        public static void Init()
        {
            Session.Starting += ForceRelease;
            Session.Ended += ForceRelease;
        }

        public static void Acquire(object owner, bool freeze)
        {
            if (owners.Contains(owner))
                return;
            owners.Add(owner);

            // Only the first freezing owner pauses, and only in single-player. In multiplayer the
            // world keeps running behind the window.
            if (freeze && !froze && GameManager.gameSettings != null
                && GameManager.gameSettings.multiplayer == GameSettings.Multiplayer.SinglePlayer)
            {
                froze = true;
                Time.timeScale = 0f;
            }

            OtherInput.lockCamera = true;
            FreeCursor();
        }

        public static void Release(object owner)
        {
            // An unknown owner changes nothing, and while other owners remain, the cursor, camera
            // and time scale stay as they are.
            if (!owners.Remove(owner) || owners.Count > 0)
                return;
            Unfreeze();

            // Hand the cursor back exactly as the game would: free while it still has its own menu open, locked for
            // play otherwise.
            bool gameMenu = OtherInput.Instance != null && InventoryUI.Instance != null
                && (OtherInput.Instance.IsAnyMenuOpen() || OtherInput.Instance.paused);
            OtherInput.lockCamera = gameMenu;
            if (gameMenu)
                return;

            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        public static void FreeCursor()
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        private static void ForceRelease()
        {
            // With no owners, lockCamera is left as the game set it.
            if (owners.Count > 0)
                OtherInput.lockCamera = false;
            owners.Clear();
            Unfreeze();
        }

        private static void Unfreeze()
        {
            if (!froze)
                return;
            froze = false;
            Time.timeScale = 1f;
        }

        [HarmonyPatch(typeof(OtherInput), "OtherUiActive")]
        private static class OtherUiActivePatch
        {
            private static void Postfix(ref bool __result)
            {
                // Makes the game treat the window as its own UI, for as long as any owner holds
                // the lock.
                if (IsOpen) __result = true;
            }
        }

        [HarmonyPatch(typeof(OtherInput), "Update")]
        private static class OtherInputUpdatePatch
        {
            // Skips the game's input handling wholesale while a window is open.
            private static bool Prefix() { return !IsOpen; }
        }

        // Inventory and weapon clicks are handled in Hotbar.Update, so that method is gated directly.
        [HarmonyPatch(typeof(Hotbar), "Update")]
        private static class HotbarUpdatePatch
        {
            private static bool Prefix() { return !IsOpen; }
        }
    }
}
