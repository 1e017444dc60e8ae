using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.Systems.Save;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckAscendant.UI
{
    /// <summary>
    /// The Continue screen: every saved world, listed with the details a player needs to choose. Activating a save
    /// hands it to <see cref="SaveSession"/> and starts the ordinary host setup screen.
    ///
    /// The button is cloned from the game's own Play button rather than placed by hand, so it sits in the same
    /// layout group and picks up the same styling as whatever else that menu holds.
    /// </summary>
    public sealed class SaveMenu : MonoBehaviour
    {
        public static SaveMenu Instance { get; private set; }

        /// <summary>
        /// Static because it is set from the static Harmony patch, independently of Instance.
        /// </summary>
        private static MenuUI menu;
        private bool open;
        private List<SaveSlotInfo> slots = new List<SaveSlotInfo>();
        private string confirmDelete;
        private string message;
        private Vector2 scroll;

        private void Awake()
        {
            Instance = this;
        }

        [HarmonyPatch(typeof(MenuUI), "Start")]
        private static class MenuStartPatch
        {
            private static void Postfix(MenuUI __instance)
            {
                try { AddContinueButton(__instance); }
                catch (Exception ex) { Log.PatchFailed("MenuUI.Start", ex); }
            }
        }

        private static void AddContinueButton(MenuUI ui)
        {
            menu = ui;
            if (ui == null || ui.mainUi == null)
                return;

            // Found by what the game wired the button to rather than by name.
            Button play = null;
            foreach (Button candidate in ui.mainUi.GetComponentsInChildren<Button>(true))
            {
                // The Play button is the one with a persistent StartLobby listener. The search
                // stops at the first such button.
                for (int i = 0; i < candidate.onClick.GetPersistentEventCount(); i++)
                    if (candidate.onClick.GetPersistentMethodName(i) == "StartLobby")
                        play = candidate;
                if (play != null) break;
            }
            if (play == null)
            {
                Log.Warn("Main menu: the Play button was not found, so the Continue button is not shown. Saves stay on disk.");
                return;
            }
            // If MenuUI.Start runs again, the earlier clone is found by name and no second button
            // is made.
            if (play.transform.parent.Find("MuckAscendantContinue") != null)
                return;

            GameObject clone = UnityEngine.Object.Instantiate(play.gameObject, play.transform.parent);
            clone.name = "MuckAscendantContinue";

            Button button = clone.GetComponent<Button>();
            // A fresh event drops the listeners cloned from Play, which would otherwise start a
            // lobby too.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => { if (Instance != null) Instance.Open(); });

            // Whichever text widget the clone carries - TextMesh Pro or legacy Text.
            foreach (TextMeshProUGUI tmp in clone.GetComponentsInChildren<TextMeshProUGUI>(true))
                tmp.text = "Continue";
            foreach (Text text in clone.GetComponentsInChildren<Text>(true))
                text.text = "Continue";

            // Under a layout group the position is the group's to set; offsetting it would be undone at once.
            if (play.transform.parent.GetComponent<LayoutGroup>() != null)
                clone.transform.SetSiblingIndex(play.transform.GetSiblingIndex() + 1);
            else
            {
                RectTransform source = play.transform as RectTransform;
                ((RectTransform)clone.transform).anchoredPosition = source.anchoredPosition + new Vector2(source.rect.width + 20f, 0);
            }
        }

        public void Open()
        {
            // Re-read from disk on every open.
            slots = SaveStore.List();
            confirmDelete = null;
            message = null;
            scroll = Vector2.zero;
            open = true;

            // The menu's own art sits on top of our window; the ordinary button screen is restored when we close.
            if (menu != null && menu.mainUi != null)
                menu.mainUi.SetActive(false);
        }

        private void Close()
        {
            open = false;
            // The main buttons come back only when no game is running.
            if (menu != null && menu.mainUi != null && GameManager.instance == null)
                menu.mainUi.SetActive(true);
        }

        /// <summary>
        /// Hands the save to the host-setup screen. A refused save is reported before that screen is opened, so it
        /// never pops the player somewhere they did not ask to go.
        /// </summary>
        private void Load(SaveSlotInfo slot)
        {
            // A refusal keeps the screen open and shows the reason, falling back to generic text
            // when none is given.
            if (!SaveSession.SelectForLoad(slot.Id, out string refused))
            {
                message = refused ?? "This save cannot be loaded.";
                return;
            }
            Close();

            // Opens the host setup screen.
            if (menu != null)
                menu.StartLobby();
            else if (SteamManager.Instance != null)
                SteamManager.Instance.StartLobby();
        }

        /// <summary>
        /// Closes the screen once a game is under way, and refreshes the banner's copy of the lobby's stamp once a
        /// second rather than every frame.
        /// </summary>
        private void Update()
        {
            // The screen closes itself once a game starts or the menu is gone.
            if (open && (GameManager.instance != null || menu == null))
                open = false;

            // Throttled to once a second of unscaled time.
            if (Time.unscaledTime < nextLobbyCheck)
                return;
            nextLobbyCheck = Time.unscaledTime + 1f;

            bool visible = GameManager.instance == null && menu != null && menu.lobbyUi != null && menu.lobbyUi.activeInHierarchy;
            // An empty string hides the banner. OnGUI draws it only when this is non-empty.
            lobbySave = visible ? SaveLobby.Get("ma.save") : "";
            // Members are checked only when a save is pending.
            lobbyMissing = visible && SaveSession.PendingDoc != null ? SaveLobby.MismatchedMembers() : "";
        }

        // ---- Loaded save -------------------------------------------------------------------------------------

        private float nextLobbyCheck;

        // ---- Drawing ------------------------------------------------------------------------------------------

        private void OnGUI()
        {
            try
            {
                // The screen and the banner are never drawn together. The banner shows only while
                // the screen is closed.
                if (open) DrawScreen();
                else if (lobbySave.Length > 0) DrawLobbyBanner();
            }
            catch (Exception ex)
            {
                Log.PatchFailed("SaveMenu.OnGUI", ex);
            }
        }

        private GUIStyle titleStyle, nameStyle, detailStyle, buttonStyle, bannerStyle, messageStyle;

        private void EnsureStyles()
        {
            if (titleStyle != null)
                return;

            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = Color.white;

            nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            nameStyle.normal.textColor = Color.white;

            detailStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
            detailStyle.normal.textColor = new Color(0.8f, 0.8f, 0.85f);

            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 17, fontStyle = FontStyle.Bold };

            bannerStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            bannerStyle.normal.textColor = new Color(0.5f, 0.95f, 1f);

            messageStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            messageStyle.normal.textColor = new Color(1f, 0.55f, 0.45f);
        }

        private string lobbySave = "";
        private string lobbyMissing = "";

        /// <summary>
        /// Names the save a lobby was opened from while the lobby screen is showing, and lists any members that are
        /// not on this version of the mod.
        /// </summary>
        private void DrawLobbyBanner()
        {
            EnsureStyles();
            float width = Screen.width;
            float height = lobbyMissing.Length > 0 ? 74f : 44f;

            Fill(new Rect(width / 2f - 320f, 12f, 640f, height), new Color(0f, 0f, 0f, 0.6f));
            GUI.Label(new Rect(width / 2f - 310f, 14f, 620f, 40f), "Loaded Save: " + lobbySave, bannerStyle);
            if (lobbyMissing.Length > 0)
                GUI.Label(new Rect(width / 2f - 310f, 50f, 620f, 30f), "Not on Muck Ascendant " + AscendantPlugin.Version + ": " + lobbyMissing, messageStyle);
        }

        private void DrawScreen()
        {
            EnsureStyles();
            float width = Screen.width, height = Screen.height;
            Fill(new Rect(0f, 0f, width, height), new Color(0f, 0f, 0f, 0.8f));

            float panelWidth = Mathf.Min(900f, width - 80f);
            float panelHeight = Mathf.Min(680f, height - 80f);
            float left = (width - panelWidth) / 2f, top = (height - panelHeight) / 2f;
            Fill(new Rect(left, top, panelWidth, panelHeight), new Color(0.1f, 0.1f, 0.12f, 0.97f));

            GUI.Label(new Rect(left, top + 12f, panelWidth, 50f), "Continue", titleStyle);

            float listTop = top + 72f;
            // Used as the list's height, not a position: the panel minus 72 for the header and 80
            // for the footer. For a 680 panel that is 528.
            float listHeight = panelHeight - 72f - 80f;

            if (slots.Count == 0)
            {
                GUI.Label(new Rect(left + 20f, listTop + 40f, panelWidth - 40f, 80f),
                    "No saved worlds yet. Host a match and use Save Game in the pause menu.", messageStyle);
            }
            else
            {
                const float rowHeight = 104f;
                // 20 pixels narrower than the scroll area, leaving room for the vertical
                // scrollbar.
                Rect view = new Rect(0f, 0f, panelWidth - 60f, slots.Count * rowHeight);
                scroll = GUI.BeginScrollView(new Rect(left + 20f, listTop, panelWidth - 40f, listHeight), scroll, view);
                for (int i = 0; i < slots.Count; i++)
                    if (DrawSlot(slots[i], new Rect(0f, i * rowHeight, view.width, rowHeight - 8f)))
                        break;
                GUI.EndScrollView();
            }

            if (!string.IsNullOrEmpty(message))
                GUI.Label(new Rect(left + 20f, top + panelHeight - 76f, panelWidth - 200f, 60f), message, messageStyle);

            if (GUI.Button(new Rect(left + panelWidth - 160f, top + panelHeight - 60f, 140f, 44f), "Close", buttonStyle))
                Close();
        }

        /// <returns>True when the list was rebuilt and should no longer be drawn this frame.</returns>
        private bool DrawSlot(SaveSlotInfo slot, Rect row)
        {
            Fill(row, new Color(0.16f, 0.16f, 0.19f, 1f));

            // The name carries how far in the save is. A save that is malformed or from a newer build is announced
            // in the detail line instead.
            string header = slot.Name + (slot.Day > 0 || slot.Problem == null ? "   -   Day " + slot.Day : "");
            GUI.Label(new Rect(row.x + 12f, row.y + 6f, row.width - 300f, 30f), header, nameStyle);

            List<string> parts = new List<string>();
            if (slot.WorldCode.Length > 0) parts.Add("Code " + slot.WorldCode);
            if (slot.Difficulty.Length > 0) parts.Add(slot.Difficulty);
            if (slot.Mode.Length > 0) parts.Add(slot.Mode);
            // A default time means none was recorded. Invariant culture keeps the format fixed.
            if (slot.SavedUtc != default(DateTime)) parts.Add("Saved " + slot.SavedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            if (slot.Players.Length > 0) parts.Add("Players: " + slot.Players);

            string line = string.Join("   |   ", parts.ToArray());
            // A newer build takes precedence over a problem, and either one replaces the details.
            if (slot.Newer) line = "Made with a newer Muck Ascendant. Update the mod to load it.";
            else if (slot.Problem != null) line = slot.Problem + ".";
            GUI.Label(new Rect(row.x + 12f, row.y + 38f, row.width - 300f, 54f), line, detailStyle);

            float right = row.x + row.width - 280f;
            float rowY = row.y + 24f;

            // Holds one slot id, so at most one row asks for confirmation at a time.
            if (confirmDelete == slot.Id)
            {
                GUI.Label(new Rect(right - 150f, rowY - 18f, 420f, 20f), "Delete this save and its backup for good?", detailStyle);
                if (GUI.Button(new Rect(right, rowY + 4f, 130f, 44f), "Delete", buttonStyle))
                {
                    if (!SaveStore.Delete(slot.Id))
                        message = "The save could not be deleted.";
                    confirmDelete = null;
                    // The list is re-read whether or not the delete succeeded.
                    slots = SaveStore.List();
                    return true;
                }
                if (GUI.Button(new Rect(right + 140f, rowY + 4f, 130f, 44f), "Keep", buttonStyle))
                    confirmDelete = null;
                return false;
            }

            if (slot.Loadable)
            {
                if (GUI.Button(new Rect(right, rowY, 130f, 44f), "Load", buttonStyle))
                {
                    Load(slot);
                    return true;
                }
            }
            else if (slot.BackupOnly && slot.HasBackup && !slot.Newer)
            {
                // Offer the recovery from the backup rather than leaving a dead row.
                if (GUI.Button(new Rect(right, rowY, 130f, 44f), "Use Backup", buttonStyle))
                {
                    message = SaveStore.RestoreBackup(slot.Id) ? "The backup was restored." : "The backup could not be restored.";
                    slots = SaveStore.List();
                    return true;
                }
            }

            // Delete is offered on every row, loadable or not.
            if (GUI.Button(new Rect(right + 140f, rowY, 130f, 44f), "Delete", buttonStyle))
                confirmDelete = slot.Id;
            return false;
        }

        private static void Fill(Rect rect, Color color)
        {
            Color saved = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = saved;
        }
    }
}
