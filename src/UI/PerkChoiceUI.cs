/*
 * Shows a modal window that offers up to three powerups as cards and hands the picked one to a
 * caller-supplied callback. Show copies the offers, stores the callbacks, enables the component
 * and takes the ModalLock with a freeze. A pick then arrives from a number key in Update or a card
 * button in Draw, and goes through Choose. Choose and Cancel both clear state through Abort before
 * they release the lock and run a callback. DropPowerup is a separate static host-side helper that
 * spawns a powerup locally and sends the same drop to clients.
 */
using System;
using System.Collections.Generic;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.UI
{
    /// <summary>
    /// A three-card powerup choice window with outline colours and Key1-Key3 shortcuts, with the offer list and its
    /// resolution supplied by the caller.
    /// </summary>
    public sealed class PerkChoiceUI : MonoBehaviour
    {
        /// <summary>
        /// Seconds after opening during which Choose ignores every pick, so a key or click still
        /// held from the previous screen cannot select a card.
        /// </summary>
        private const float OpenDelay = 0.35f;

        /// <summary>
        /// Set in Awake, so it refers to the most recently woken instance.
        /// </summary>
        public static PerkChoiceUI Instance { get; private set; }

        private readonly List<Powerup> choices = new List<Powerup>();
        /// <summary>
        /// Its length of three caps how many offers Show copies and gives each card its button
        /// label.
        /// </summary>
        private readonly GUIContent[] buttons = { new GUIContent("Select [1]"), new GUIContent("Select [2]"), new GUIContent("Select [3]") };

        private string title;
        private Action<Powerup> onChosen;
        private Action onCancelled;
        private bool open;
        /// <summary>
        /// Measured in unscaled time because ModalLock may set Time.timeScale to zero while the
        /// window is open.
        /// </summary>
        private float openedAt;

        private GUIStyle titleStyle, nameStyle, descriptionStyle, buttonStyle;

        private void Awake()
        {
            Instance = this;
            // Starts disabled, so Update and OnGUI do not run until Show enables the component.
            enabled = false;
            // Abort only drops local state; the lock itself is cleared by ModalLock on the same
            // session events.
            Session.Starting += Abort;
            Session.Ended += Abort;
        }

        public bool IsOpen
        {
            get { return open; }
        }

        /// <summary>The heading while open.</summary>
        public string Heading
        {
            get { return open ? title : null; }
        }

        public bool Show(string heading, List<Powerup> options, Action<Powerup> chosen, Action cancelled = null)
        {
            // Refuses a second window, an empty offer list, or opening while ChoiceWindow is
            // showing, and returns false without touching any state.
            if (open || options == null || options.Count == 0 || ChoiceWindow.Instance != null && ChoiceWindow.Instance.IsOpen)
                return false;

            choices.Clear();
            // Only the first three offers are kept; any further ones are dropped.
            for (int i = 0; i < options.Count && i < buttons.Length; i++)
                choices.Add(options[i]);

            title = heading;
            onChosen = chosen;
            onCancelled = cancelled;
            open = enabled = true;
            openedAt = Time.unscaledTime;
            ModalLock.Acquire(this, true);
            return true;
        }

        public IList<Powerup> Choices
        {
            get { return choices.AsReadOnly(); }
        }

        private void Abort()
        {
            open = enabled = false;
            choices.Clear();
            onChosen = null;
            onCancelled = null;
        }

        /// <summary>Quitting out of the menu.</summary>
        public void Cancel()
        {
            if (!open)
                return;
            // The callback is read before Abort nulls it, then runs only after the lock is
            // released.
            Action cancelled = onCancelled;
            Abort();
            ModalLock.Release(this);
            if (cancelled != null)
                Log.Guard("Powerup choice cancelled", cancelled);
        }

        private void Update()
        {
            // A window left open when the game ends is cancelled, so its cancel callback still
            // runs.
            if (open && !Session.InGame)
            {
                Cancel();
                return;
            }
            // Re-freed every frame in case something else locks the cursor while the window is up.
            ModalLock.FreeCursor();

            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) Choose(0);
            else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) Choose(1);
            else if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) Choose(2);
        }

        public void Choose(int index)
        {
            // Out-of-range indexes, such as key 3 when only two offers exist, and picks inside the
            // open delay are ignored.
            if (!open || index < 0 || index >= choices.Count || Time.unscaledTime - openedAt < OpenDelay)
                return;

            Powerup chosen = choices[index];
            Action<Powerup> callback = onChosen;
            Abort();
            ModalLock.Release(this);

            // The choice is already made, so a failure is reported rather than re-raised into the click that called here.
            if (chosen != null && callback != null && !Log.Guard("Powerup choice", () => { callback(chosen); }))
                Log.Warn("The chosen powerup '" + chosen.name + "' could not be handed out.");
        }

        private void OnGUI()
        {
            if (!open)
                return;
            try
            {
                Draw();
            }
            catch (Exception ex)
            {
                Log.PatchFailed("PerkChoiceUI.OnGUI", ex);
            }
        }

        private void Draw()
        {
            EnsureStyles();
            float w = Screen.width, h = Screen.height;
            Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.65f));

            GUI.Label(new Rect(0, h * 0.08f, w, 60f), title, titleStyle);

            int count = choices.Count;
            // Cards are at most 300 wide with 30 gaps and a 60 margin each side; at w=1920 and
            // three cards, (1920-120-60)/3 = 580 is capped to 300, and left = (1920-960)/2 = 480
            // centres them.
            float width = Mathf.Min(300f, (w - 120f - 30f * (count - 1)) / count);
            float height = Mathf.Min(430f, h * 0.65f);
            float left = (w - (count * width + (count - 1) * 30f)) / 2f;
            float top = h * 0.2f;

            for (int i = 0; i < count; i++)
            {
                Powerup p = choices[i];
                // A null offer keeps its slot, so the other cards do not shift and still line up
                // with their key numbers.
                if (p == null) continue;
                float x = left + i * (width + 30f);

                Color outline = p.GetOutlineColor();
                Fill(new Rect(x - 3f, top - 3f, width + 6f, height + 6f), outline);
                Fill(new Rect(x, top, width, height), new Color(0.1f, 0.1f, 0.12f, 1f));

                float icon = Mathf.Min(width * 0.45f, 128f);
                DrawSprite(new Rect(x + (width - icon) / 2f, top + 15f, icon, icon), p.sprite);

                float textTop = top + 15f + icon + 8f;
                // The shared name style is recoloured per card to match that card's outline.
                nameStyle.normal.textColor = outline;
                GUI.Label(new Rect(x + 15f, textTop, width - 30f, 60f), p.name, nameStyle);

                float descTop = textTop + 62f;
                // The description fills the space between the name and the button, never less than
                // 20; with top=216 and height=430, descTop is 429 and the height is 646-429-78 =
                // 139.
                float descHeight = Mathf.Max(20f, top + height - descTop - 48f - 30f);
                GUI.Label(new Rect(x + 15f, descTop, width - 30f, descHeight), p.description, descriptionStyle);

                if (GUI.Button(new Rect(x + 15f, top + height - 48f - 15f, width - 30f, 48f), buttons[i], buttonStyle))
                {
                    Choose(i);
                    // Choose has emptied the list while count still holds the old size, so
                    // continuing the loop would index past the end.
                    return;
                }
            }
        }

        private void EnsureStyles()
        {
            // Built once inside OnGUI, where GUI.skin is available.
            if (titleStyle != null)
                return;

            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 36, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = Color.white;

            nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };

            descriptionStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
            descriptionStyle.normal.textColor = Color.white;

            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold };
        }

        private static void Fill(Rect rect, Color color)
        {
            // The previous tint is restored so later draws are not tinted.
            Color saved = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = saved;
        }

        /// <summary>
        /// Shows only a sprite's own cell of its atlas rather than the whole texture.
        /// </summary>
        private static void DrawSprite(Rect rect, Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
                return;

            Texture2D texture = sprite.texture;
            Rect r = sprite.rect;
            // The sprite's pixel rectangle is turned into 0-1 texture coordinates; a 64x64 cell at
            // (128,0) of a 512x256 atlas gives (0.25, 0, 0.125, 0.25).
            GUI.DrawTextureWithTexCoords(rect, texture, new Rect(r.x / texture.width, r.y / texture.height, r.width / texture.width, r.height / texture.height));
        }

        /// <summary>
        /// Drops a powerup at a position on the host and tells the clients about it. Returns whether the drop was
        /// actually requested.
        /// </summary>
        public static bool DropPowerup(int powerupId, Vector3 position)
        {
            // Only the server owner drops anything, and only for a known powerup id at a finite
            // position.
            if (ItemManager.Instance == null || !LocalClient.serverOwner
                || ItemManager.Instance.allPowerups == null || !ItemManager.Instance.allPowerups.ContainsKey(powerupId)
                || !NetRead.Finite(position))
                return false;

            int id = ItemManager.Instance.GetNextId();
            ItemManager.Instance.DropPowerupAtPosition(powerupId, position, id);
            // The id reserved above is used for both the local drop and the message to clients.
            ServerSend.DropPowerupAtPosition(powerupId, id, position);
            return true;
        }
    }
}
