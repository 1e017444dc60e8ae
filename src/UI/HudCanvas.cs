/*
 * Owns the screen-space overlay that holds the mod's banner, cooldown and boss bar views.
 * HudSpawner polls once a second and calls Get while a round is running. Get builds the single
 * instance only after the game's boss UI exists, because Build borrows its font. Build adds the
 * canvas and scaler, stores the font, then creates each view, and those views lay out their
 * children with the static helpers here and with AddText, which applies the borrowed font. Each
 * frame Update mirrors the game canvas's enabled state.
 */
using MuckAscendant.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckAscendant.UI
{
    // A screen-space UI layer for our own elements - banners, boss bars,
    // cooldowns - sorted just behind the game's own canvas and shown only while
    // that canvas is enabled. Its font is taken from the game's boss name text.
    public sealed class HudCanvas : MonoBehaviour
    {
        private static HudCanvas instance;

        private TMP_FontAsset heavy;

        public Canvas Canvas { get; private set; }
        public BannerView Banner { get; private set; }
        public CooldownView Cooldowns { get; private set; }

        // created lazily the first time it's needed, once the game's boss UI exists
        public static HudCanvas Get()
        {
            if (instance != null) return instance;
            if (BossUI.Instance == null) return null;

            // The RectTransform is needed so the child panels can use anchors against the canvas.
            instance = new GameObject("MuckAscendant HUD", typeof(RectTransform)).AddComponent<HudCanvas>();
            instance.Build();
            return instance;
        }

        private void Build()
        {
            Canvas = gameObject.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            UiController ui = UiController.Instance;
            // The HUD sorts one below the game's canvas. If that canvas is missing it falls back
            // to -1.
            Canvas.sortingOrder = (ui != null && ui.canvas != null ? ui.canvas.sortingOrder : 0) - 1;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales by height only, so layouts are authored against a
            // 1080-unit-tall screen on any aspect ratio.
            scaler.matchWidthOrHeight = 1f;

            // This must be set before the views are built below, since AddText reads it.
            heavy = BossUI.Instance.bossName != null ? BossUI.Instance.bossName.font : TMP_Settings.defaultFontAsset;

            Banner = Panel("Banner", transform).gameObject.AddComponent<BannerView>();
            Banner.Build(this);

            Cooldowns = Panel("Cooldowns", transform).gameObject.AddComponent<CooldownView>();
            Cooldowns.Build(this);

            Panel("BossBar", transform).gameObject.AddComponent<BossBarView>().Build(this);
        }

        private void Update()
        {
            // shown only while the game's own canvas is
            UiController ui = UiController.Instance;
            // If the game's UI or canvas cannot be found, the HUD stays visible.
            bool show = ui == null || ui.canvas == null || ui.canvas.enabled;
            if (Canvas.enabled != show) Canvas.enabled = show;
        }

        private void OnDestroy()
        {
            // Clearing the reference lets the next Get build a fresh HUD.
            if (instance == this) instance = null;
        }

        public static RectTransform Panel(string name, Transform parent)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // A new panel stretches to fill its parent. Place later collapses its anchors for
            // fixed-size elements.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        public static RectTransform Place(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            // With both anchors on one point, sizeDelta becomes the element's absolute size and
            // the position is measured from that point.
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        public static Image AddImage(string name, Transform parent, Color color, Sprite sprite = null)
        {
            Image image = Panel(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            image.sprite = sprite;
            // Turning off raycast targeting keeps these images from intercepting pointer events
            // meant for the game's UI.
            image.raycastTarget = false;
            return image;
        }

        public TextMeshProUGUI AddText(string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
        {
            TextMeshProUGUI text = Panel(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (heavy != null) text.font = heavy;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            // With no wrapping and overflow allowed, long text extends past its rect instead of
            // being cut or wrapped.
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }
    }

    // Creates the HudCanvas once a round is running.
    public sealed class HudSpawner : MonoBehaviour
    {
        private float nextCheck;

        private void Update()
        {
            if (Time.unscaledTime < nextCheck) return;
            // The check is throttled to once per second of unscaled time, so it also runs while
            // the game is paused.
            nextCheck = Time.unscaledTime + 1f;
            if (Session.InGame) HudCanvas.Get();
        }
    }
}
