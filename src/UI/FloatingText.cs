/*
 * Spawns short-lived world-space texts from a fixed ring of 24 reusable text objects. The static
 * Show checks the config, player and distance, then forwards to the instance recorded in Awake.
 * ShowInternal takes the next ring slot, creating its text on first use, so the 25th text within a
 * lifetime reuses the oldest. LateUpdate ages every active entry, animates it by normalised age
 * and deactivates it after Life. Session start and end events hide them all.
 */
using MuckAscendant.Core;
using TMPro;
using UnityEngine;

namespace MuckAscendant.UI
{
    // World-space damage numbers: a small pool of text meshes that float up, do
    // a scale pop as they appear, fade late in their life, and always face the
    // local camera.
    public sealed class FloatingText : MonoBehaviour
    {
        private const int PoolSize = 24;
        private const float Life = 1.15f;

        private sealed class Entry
        {
            public TextMeshPro Text;
            public Transform Transform;
            public float Start;
            public Vector3 Origin;
            public float Size;
            public Color Color;
        }

        /// <summary>
        /// The last FloatingText to run Awake becomes the target of the static Show.
        /// </summary>
        private static FloatingText instance;

        private readonly Entry[] pool = new Entry[PoolSize];
        private int next;
        private TMP_FontAsset font;

        private void Awake()
        {
            instance = this;
            // hidden between matches
            Session.Ended += HideAll;
            Session.Starting += HideAll;
        }

        private void HideAll()
        {
            foreach (Entry entry in pool)
            {
                if (entry != null && entry.Text != null) entry.Text.gameObject.SetActive(false);
            }
        }

        public static void Show(Vector3 position, string message, Color color, float size = 1f)
        {
            if (instance == null || !ModConfig.ShowFloatingText.Value || PlayerMovement.Instance == null) return;

            Vector3 to = PlayerMovement.Instance.transform.position - position;
            // Texts more than 90 units from the player are skipped. Comparing squared lengths
            // avoids a square root.
            if (to.sqrMagnitude > 90f * 90f) return;

            instance.ShowInternal(position, message, color, size);
        }

        private void ShowInternal(Vector3 position, string message, Color color, float size)
        {
            Entry entry = pool[next];
            // A text object is created the first time its slot is used, and again if Unity has
            // destroyed the old one.
            if (entry == null || entry.Text == null) entry = pool[next] = Create(next);
            // The index wraps, so a still-visible text in the next slot is overwritten.
            next = (next + 1) % PoolSize;

            // A random offset within 0.35 units keeps repeated hits at one spot from stacking
            // exactly.
            entry.Origin = position + Random.insideUnitSphere * 0.35f;
            // Scaled time is used, so these texts pause along with the game's time scale.
            entry.Start = Time.time;
            entry.Size = size;
            entry.Color = color;
            entry.Text.text = message;
            entry.Text.gameObject.SetActive(true);
            Animate(entry, 0f);
        }

        private Entry Create(int index)
        {
            GameObject textObject = new GameObject("Text" + index);
            textObject.transform.SetParent(transform, false);
            TextMeshPro text = textObject.AddComponent<TextMeshPro>();

            // The font is borrowed from the boss name text the first time it is available. Until
            // then, new texts keep TextMeshPro's default font.
            if (font == null && BossUI.Instance != null && BossUI.Instance.bossName != null)
                font = BossUI.Instance.bossName.font;
            if (font != null) text.font = font;

            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.fontSize = 5f;
            text.fontStyle = FontStyles.Bold;
            text.outlineWidth = 0.12f;
            text.outlineColor = new Color32(0, 0, 0, 255);

            return new Entry { Text = text, Transform = textObject.transform };
        }

        private void LateUpdate()
        {
            float now = Time.time;
            for (int i = 0; i < PoolSize; i++)
            {
                Entry entry = pool[i];
                if (entry == null || entry.Text == null || !entry.Text.gameObject.activeSelf) continue;

                // Age is normalised to the range 0 to 1 over the 1.15 s life.
                float t = (now - entry.Start) / Life;
                if (t >= 1f) { entry.Text.gameObject.SetActive(false); continue; }

                Animate(entry, t);
            }
        }

        private void Animate(Entry entry, float t)
        {
            if (PlayerMovement.Instance == null) return;

            Transform cam = PlayerMovement.Instance.playerCam;
            // The rise eases out: 1.6*(1-(1-t)^2) gives 1.2 of the 1.6 units by t=0.5.
            Vector3 position = entry.Origin + Vector3.up * (1.6f * (1f - (1f - t) * (1f - t)));
            float distance = Vector3.Distance(cam.position, position);
            // Over the first 12% of life (about 0.14 s) the text grows from 0.4 to 1.15 scale,
            // then drops straight to 1.
            float pop = t < 0.12f ? Mathf.Lerp(0.4f, 1.15f, t / 0.12f) : 1f;

            entry.Transform.position = position;
            // Copying the camera's rotation keeps the text plane parallel to the view.
            entry.Transform.rotation = cam.rotation;
            // Scale grows with camera distance, so on-screen size stays roughly steady. At 10
            // units the factor is 0.9, and it is clamped between 0.45 (5 units) and 4 (about 44
            // units).
            entry.Transform.localScale = Vector3.one * (entry.Size * pop * Mathf.Clamp(distance * 0.09f, 0.45f, 4f));

            Color color = entry.Color;
            // The text is fully opaque until t=0.6, then fades linearly. For example, t=0.8 gives
            // alpha 0.5.
            color.a = t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f;
            entry.Text.color = color;
        }
    }
}
