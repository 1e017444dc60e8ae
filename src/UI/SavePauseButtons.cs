using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.Systems.Save;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckAscendant.UI
{
    /// <summary>
    /// Adds two buttons to the pause menu, "Save Game" and "Save and Quit to Menu". A copy of
    /// the menu's own button gives the right size, font and look. Only the host can save: other
    /// players see a disabled save button and no quit button.
    /// </summary>
    public static class SavePauseButtons
    {
        private const string SaveName = "MuckAscendantSave";
        private const string QuitName = "MuckAscendantSaveQuit";
        private static readonly Color Refused = new Color(1f, 0.45f, 0.35f);

        /// <summary>
        /// Runs after every pause, so the buttons follow the current host state and save block.
        /// Errors are logged and swallowed so the pause menu still opens.
        /// </summary>
        [HarmonyPatch(typeof(OtherInput), "Pause")]
        private static class PausePatch
        {
            private static void Postfix(OtherInput __instance) { try { Refresh(__instance); } catch (System.Exception e) { Log.PatchFailed("OtherInput.Pause", e); } }
        }

        /// <summary>The last menu button that is not one of ours, to copy the shape and font from.</summary>
        private static Button Template(GameObject pauseUi)
        {
            Button template = null;
            foreach (Button b in pauseUi.GetComponentsInChildren<Button>(true))
            {
                // Our own copies are skipped so the template is always a game button; otherwise a
                // later pause could copy one of our clones.
                if (b.name == SaveName || b.name == QuitName) continue;
                template = b;
            }
            return template;
        }

        /// <summary>Reuses an earlier copy, or clones the template and places it offset rows below it: by sibling order under a layout group, by position otherwise.</summary>
        private static Button Ensure(GameObject pauseUi, Button template, string name, int offset)
        {
            // Looking the copy up by name makes repeated pauses reuse it instead of stacking a new
            // clone each time.
            Transform existing = template.transform.parent.Find(name);
            if (existing != null) return existing.GetComponent<Button>();
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
            go.name = name;
            Button button = go.GetComponent<Button>();
            // The clone carries the template's click handlers. A fresh event drops them, including
            // persistent ones that RemoveAllListeners would leave, so our button never runs the
            // template's action.
            button.onClick = new Button.ButtonClickedEvent();
            if (template.transform.parent.GetComponent<LayoutGroup>() != null)
            {
                // With the template at sibling index 3, Save goes to 4 and Save & Quit to 5.
                go.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + offset);
            }
            else
            {
                RectTransform rect = (RectTransform)go.transform;
                RectTransform source = (RectTransform)template.transform;
                // With a 40-unit-high template, Save sits 52 units below it and Save & Quit 104
                // units below.
                rect.anchoredPosition = source.anchoredPosition - new Vector2(0f, (source.rect.height + 12f) * offset);
            }
            return button;
        }

        private static void Label(Button button, string text)
        {
            // The copied button may use either text component, so both kinds are set.
            foreach (TextMeshProUGUI tmp in button.GetComponentsInChildren<TextMeshProUGUI>(true)) tmp.text = text;
            foreach (Text legacy in button.GetComponentsInChildren<Text>(true)) legacy.text = text;
        }

        private static void Refresh(OtherInput input)
        {
            if (input == null || input.pauseUi == null || GameManager.instance == null) return;
            Button template = Template(input.pauseUi);
            if (template == null)
            {
                Log.Limited("Pause buttons", "Pause menu: no button to copy, the save buttons are not shown.", false);
                return;
            }
            Button save = Ensure(input.pauseUi, template, SaveName, 1);
            Button saveQuit = Ensure(input.pauseUi, template, QuitName, 2);
            // A reused button still has last pause's listener; without clearing, one click would
            // save twice.
            save.onClick.RemoveAllListeners();
            saveQuit.onClick.RemoveAllListeners();

            // Returns before any listener is added, so the disabled non-host button does nothing.
            if (!Session.IsHost)
            {
                Label(save, "Only Host Can Save");
                save.interactable = false;
                saveQuit.gameObject.SetActive(false);
                return;
            }
            Label(save, "Save Game");
            Label(saveQuit, "Save & Quit to Menu");
            saveQuit.gameObject.SetActive(true);
            // The block is checked only when the menu opens. RequestSave can still refuse later,
            // and that error is shown in the banner.
            string blocked = SaveSession.BlockedReason(true);
            save.interactable = saveQuit.interactable = blocked == null;
            save.onClick.AddListener(() => Run(false));
            saveQuit.onClick.AddListener(() => Run(true));
        }

        private static void Run(bool quit)
        {
            string error = SaveSession.RequestSave(quit);
            if (error != null) Banners.Local("Cannot Save", error, Refused, 4f);
        }
    }
}
