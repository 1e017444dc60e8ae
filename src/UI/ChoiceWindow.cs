using System;
using System.Collections.Generic;
using UnityEngine;
using MuckAscendant.Core;

namespace MuckAscendant.UI
{
    /// <summary>One option on a <see cref="ChoiceWindow"/>: a name, what it does, and — locked — why it is
    /// not offered; it is chosen with its number key or its button.</summary>
    public sealed class ChoiceOption
    {
        public string Heading;
        public string Description;
        /// <summary>Set shows a lock over the option and refuses the choice; rich text allowed.</summary>
        public string Locked;
        /// <summary>
        /// Frame and heading colour; a locked option is drawn 65% of the way towards grey.
        /// </summary>
        public Color Accent = Color.white;
        /// <summary>
        /// Runs through Log.Guard after the window has closed.
        /// </summary>
        public Action Chosen;
    }

    /// <summary>
    /// A screen of its own offering up to three options, each chosen with its number key or its button.
    /// It does not open while the <see cref="PerkChoiceUI"/> is open, and closes when the game is no longer
    /// being played.
    ///
    /// Everything here is local to the player who sees it.
    /// </summary>
    public sealed class ChoiceWindow : MonoBehaviour
    {
        /// <summary>Seconds before a choice is taken: guards against a click or a key that was already
        /// down when the window opened.</summary>
        private const float OpenDelay = 0.4f;
        /// <summary>
        /// Options past the third are dropped; only keys 1–3 choose.
        /// </summary>
        private const int MaxOptions = 3;

        public static ChoiceWindow Instance { get; private set; }

        private readonly List<ChoiceOption> options = new List<ChoiceOption>();
        private string title;
        private string subtitle;
        private bool cancellable;
        private bool open;
        private Action onCancelled;
        private float openedAt;

        private GUIStyle titleStyle, subtitleStyle, headingStyle, textStyle, buttonStyle, lockedStyle, hintStyle;

        private void Awake()
        {
            Instance = this;
            // Unity calls Update and OnGUI only while enabled, so the window costs nothing until
            // shown.
            enabled = false;
            // Abort closes without running the cancel callback.
            Session.Starting += Abort;
            Session.Ended += Abort;
        }

        public bool IsOpen { get { return open; } }

        /// <summary>Opens a choice for the options' own numbers — <paramref name="canCancel"/> lets Escape
        /// close it and run <paramref name="cancelled"/>.</summary>
        public bool Show(string heading, string detail, IList<ChoiceOption> choices, bool canCancel, Action cancelled = null)
        {
            // Refuses when already open, or with no options.
            if (open || choices == null || choices.Count == 0) return false;
            if (PerkChoiceUI.Instance != null && PerkChoiceUI.Instance.IsOpen) return false;
            options.Clear();
            // Copied, so later changes to the caller's list do not reach the window.
            for (int i = 0; i < choices.Count && i < MaxOptions; i++) options.Add(choices[i]);
            title = heading;
            subtitle = detail;
            cancellable = canCancel;
            onCancelled = cancelled;
            open = enabled = true;
            openedAt = Time.unscaledTime;
            ModalLock.Acquire(this, true);
            return true;
        }

        private void Abort()
        {
            open = enabled = false;
            options.Clear();
            onCancelled = null;
        }

        public void Cancel()
        {
            if (!open) return;
            // Taken before Abort clears it. It runs after the window is closed and released, so
            // the callback may open another window.
            Action cancelled = onCancelled;
            Abort();
            ModalLock.Release(this);
            if (cancelled != null) Log.Guard("Choice cancelled", cancelled);
        }

        private void Update()
        {
            if (!open) return;
            // Leaving the Playing state counts as cancelling and runs the callback.
            if (GameManager.instance == null || GameManager.state != GameManager.GameState.Playing) { Cancel(); return; }
            ModalLock.FreeCursor();

            if (cancellable && Input.GetKeyDown(KeyCode.Escape)) { Cancel(); return; }
            // Just the number keys choose.
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) Choose(0);
            else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) Choose(1);
            else if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) Choose(2);
        }

        /// <summary>Takes an option by its number, the way its key and its click do.</summary>
        public void Choose(int index)
        {
            if (!open || index < 0 || index >= options.Count) return;
            // Opened at 10.0 s, a key at 10.3 s is ignored and one at 10.4 s is taken.
            if (Time.unscaledTime - openedAt < OpenDelay) return;
            ChoiceOption option = options[index];
            // Null and locked options refuse the choice and leave the window open.
            if (option == null || option.Locked != null) return;

            // Closed before the callback for the same reason as Cancel: the callback may show a
            // new choice.
            Abort();
            ModalLock.Release(this);
            if (option.Chosen != null) Log.Guard("Choice '" + option.Heading + "'", option.Chosen);
        }

        private void OnGUI()
        {
            if (!open) return;
            // A drawing error is logged instead of escaping OnGUI.
            try { Draw(); }
            catch (Exception ex) { Log.PatchFailed("ChoiceWindow.OnGUI", ex); }
        }

        private void Draw()
        {
            EnsureStyles();
            float sw = Screen.width, sh = Screen.height;

            Fill(new Rect(0, 0, sw, sh), new Color(0f, 0f, 0f, 0.7f));
            GUI.Label(new Rect(0f, sh * 0.08f, sw, 60f), title, titleStyle);
            if (!string.IsNullOrEmpty(subtitle))
                GUI.Label(new Rect(sw * 0.15f, sh * 0.08f + 58f, sw * 0.7f, 50f), subtitle, subtitleStyle);

            // One card per option, centred on the screen.
            int n = options.Count;
            // Side margin 120, gap 34. At 1920 px with three options: (1920 − 120 − 68) / 3 ≈ 577,
            // capped to 360. At 1024 px: ≈ 279.
            float width = Mathf.Min(360f, (sw - 120f - 34f * (n - 1)) / n);
            float height = Mathf.Min(360f, sh * 0.55f);
            // Centres the row: at 1920 px, three 360 px cards start at (1920 − 1148) / 2 = 386.
            float left = (sw - (n * width + (n - 1) * 34f)) / 2f;
            float top = sh * 0.26f;

            for (int i = 0; i < n; i++)
            {
                ChoiceOption option = options[i];
                float x = left + i * (width + 34f);
                bool locked = option.Locked != null;

                Color accent = locked ? Color.Lerp(option.Accent, Color.gray, 0.65f) : option.Accent;
                Fill(new Rect(x - 3f, top - 3f, width + 6f, height + 6f), accent);
                Fill(new Rect(x, top, width, height), new Color(0.07f, 0.07f, 0.1f, 1f));
                Fill(new Rect(x, top, width, 6f), accent);

                // One style is shared by all cards, so its colour is set per card.
                headingStyle.normal.textColor = Color.Lerp(accent, Color.white, 0.35f);
                GUI.Label(new Rect(x + 18f, top + 18f + 6f, width - 36f, 70f), option.Heading, headingStyle);

                // The heading ends 94 px below the card top, so text starts 102 px down, 8 px
                // clear of it.
                float textTop = top + 18f + 84f;
                const float footer = 50f + 36f; // the button plus its gap
                // On a 360 px card this leaves 360 − 102 − 86 = 172 px for the description.
                GUI.Label(new Rect(x + 18f, textTop, width - 36f, top + height - textTop - footer), option.Description, textStyle);

                Rect button = new Rect(x + 18f, top + height - 50f - 18f, width - 36f, 50f);
                if (locked)
                    GUI.Label(button, option.Locked, lockedStyle);
                else if (GUI.Button(button, "Choose [" + (i + 1) + "]", buttonStyle))
                {
                    Choose(i);
                    // A taken choice clears options, so drawing further cards this frame could
                    // index past the list.
                    return;
                }
            }

            if (cancellable)
                GUI.Label(new Rect(0f, top + height + 24f, sw, 30f), "Esc - not yet", hintStyle);
        }

        private void EnsureStyles()
        {
            // Built once, and only from OnGUI, since GUI.skin is only available there.
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = Color.white;
            subtitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, alignment = TextAnchor.UpperCenter, wordWrap = true };
            subtitleStyle.normal.textColor = new Color(0.85f, 0.85f, 0.9f);
            headingStyle = new GUIStyle(GUI.skin.label) { fontSize = 27, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            textStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
            textStyle.normal.textColor = Color.white;
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold };
            lockedStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            lockedStyle.normal.textColor = new Color(1f, 0.6f, 0.5f);
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            hintStyle.normal.textColor = new Color(0.75f, 0.75f, 0.8f);
        }

        private static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // Restored so the tint does not leak into later GUI calls.
            GUI.color = previous;
        }
    }
}
