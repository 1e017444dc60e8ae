/*
 * Holds the ModalLock, without freezing time, for as long as a session is in game and
 * SaveSession.Restoring is set, and dims the screen with an animated message. The state is polled
 * in Update, and the lock is taken or released only when it changes.
 */
using System;
using MuckAscendant.Core;
using MuckAscendant.Systems.Save;
using UnityEngine;

namespace MuckAscendant.UI
{
    /// <summary>
    /// Covers the screen while a save is being laid over a freshly started world.
    ///
    /// Lifts the moment <see cref="SaveSession.Restoring"/> clears.
    /// </summary>
    public sealed class RestoreOverlay : MonoBehaviour
    {
        private bool shown;
        private GUIStyle style;
        private GUIStyle detailStyle;

        private void Awake()
        {
            // ModalLock drops all its owners on these events, so shown is reset too; the next
            // Update takes the lock again if the restore is still running.
            Session.Starting += ResetShown;
            Session.Ended += ResetShown;
        }

        private void OnDestroy()
        {
            Session.Starting -= ResetShown;
            Session.Ended -= ResetShown;
        }

        private void ResetShown()
        {
            shown = false;
        }

        private void Update()
        {
            // Polled once a frame rather than driven by a callback.
            bool wanted = Session.InGame && SaveSession.Restoring;
            // Acquire and Release are called only on a change, never once per frame.
            if (wanted == shown)
                return;
            shown = wanted;

            if (shown) ModalLock.Acquire(this, freeze: false);
            else ModalLock.Release(this);
        }

        /// <summary>
        /// Gives the lock back if the component is disabled while the overlay is up.
        /// </summary>
        private void OnDisable()
        {
            if (!shown)
                return;
            shown = false;
            ModalLock.Release(this);
        }

        private void OnGUI()
        {
            if (!shown)
                return;
            try
            {
                if (style == null)
                {
                    style = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    style.normal.textColor = Color.white;
                    detailStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
                    detailStyle.normal.textColor = new Color(0.75f, 0.85f, 0.95f);
                }

                Color saved = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = saved;

                // Steps through one, two and three dots every half second; at 1.2 seconds, 2.4
                // truncates to 2, so three dots show.
                int dots = 1 + (int)(Time.unscaledTime * 2f) % 3;
                GUI.Label(new Rect(0f, Screen.height * 0.42f, Screen.width, 50f), "Restoring saved world" + new string('.', dots), style);
                GUI.Label(new Rect(0f, Screen.height * 0.42f + 52f, Screen.width, 30f), "Waiting for every player to load", detailStyle);
            }
            catch (Exception ex)
            {
                Log.PatchFailed("RestoreOverlay.OnGUI", ex);
            }
        }
    }
}
