/*
 * Shows timed on-screen announcements, both from local code and from server messages. BannerView
 * builds its bars, band, heading, accent line and subtitle once and then hides itself. Show resets
 * the texts, colours and start time, activates the object and draws frame zero. Update then feeds
 * the elapsed unscaled time to Apply until the duration runs out and the view deactivates. Banners
 * carries the same four fields (heading, detail, colour, duration) over the network: Everyone and
 * To write them in that order, the client handler reads them back in that order, and Local hands
 * them to the HUD's banner.
 */
using MuckAscendant.Core;
using MuckAscendant.Items;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckAscendant.UI
{
    // Announcement strip across the screen: dark bars slide in from the top and
    // bottom edges while the heading ("ASCENDED", "NEW ORE REVEALED") fades in
    // over a soft dark band with an accent line growing beneath, and it all
    // slides away when its time is up. One instance lives on the HUD canvas and
    // is re-shown for each announcement.
    public sealed class BannerView : MonoBehaviour
    {
        /// <summary>
        /// Length of the entry slide and of the exit slide; Apply measures progress against it from
        /// both ends of the display time.
        /// </summary>
        private const float SlideTime = 0.45f;
        /// <summary>
        /// Height of each bar, and also how far a bar is pushed off-screen when it is fully hidden.
        /// </summary>
        private const float BarHeight = 92f;

        private RectTransform top;
        private RectTransform bottom;
        private RectTransform line;
        private Image lineImage;
        private CanvasGroup textGroup;
        private TextMeshProUGUI title;
        private TextMeshProUGUI subtitle;
        /// <summary>
        /// Both use unscaled time, so a banner keeps animating and expires even while the game's
        /// time scale is zero.
        /// </summary>
        private float started;
        private float duration;

        private static Sprite softBand;

        public void Build(HudCanvas hud)
        {
            top = Bar("Top", 1f);
            bottom = Bar("Bottom", 0f);

            // band, heading, line and subtitle share one group that fades as a whole
            RectTransform text = HudCanvas.Panel("Text", transform);
            // The text group is centred horizontally, with its centre 215 units above the screen
            // centre, and is 1600 by 220.
            HudCanvas.Place(text, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 215f), new Vector2(1600f, 220f));
            textGroup = text.gameObject.AddComponent<CanvasGroup>();

            // The band is anchored to the group's top edge and raised 30 units, and at 1500 by 240
            // it reaches past the group's bottom. It is tinted half-black over the shared soft
            // sprite.
            HudCanvas.Place(HudCanvas.AddImage("Band", text, new Color(0f, 0f, 0f, 0.5f), SoftBand()).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 30f), new Vector2(1500f, 240f));

            title = hud.AddText("Title", text, 74f, Color.white, TextAlignmentOptions.Center);
            HudCanvas.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(1600f, 100f));
            title.fontStyle = FontStyles.Bold;
            title.characterSpacing = 6f;

            lineImage = HudCanvas.AddImage("Line", text, Color.white);
            // The pivot is centred, so the line sits 112 units below the group's top and grows
            // outward from the middle. It starts with zero width, and Apply sets the width.
            line = HudCanvas.Place(lineImage.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -112f), new Vector2(0f, 4f));

            subtitle = hud.AddText("Subtitle", text, 32f, new Color(0.92f, 0.92f, 0.95f), TextAlignmentOptions.Center);
            HudCanvas.Place(subtitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -126f), new Vector2(1600f, 50f));

            // The view stays inactive until Show, so Update does not run between banners.
            gameObject.SetActive(false);
        }

        // a wide sine-faded ellipse for the soft backing, so the dark is glow
        // rather than a flat box
        private static Sprite SoftBand()
        {
            // The sprite is kept in a static field, so it is built once and shared by every
            // BannerView.
            if (softBand != null) return softBand;

            Color[] pixels = new Color[128 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 128; x++)
                {
                    // The product of two half-sines gives an alpha that peaks near 1 at the centre
                    // and drops towards 0 at every edge. For example, the left column gets
                    // sin(pi*0.5/128), about 0.012.
                    float fade = Mathf.Sin(Mathf.PI * (x + 0.5f) / 128f) * Mathf.Sin(Mathf.PI * (y + 0.5f) / 32f);
                    pixels[y * 128 + x] = new Color(1f, 1f, 1f, fade);
                }
            return softBand = IconFactory.ToSprite("BannerBand", pixels, 128, 32, new Vector2(0.5f, 0.5f), 100f, Vector4.zero);
        }

        /// <summary>
        /// A side of 1 pins the bar to the top edge with its pivot on top, and 0 pins it to the
        /// bottom. The anchors span the full width, so a sizeDelta x of 0 makes the bar
        /// screen-wide.
        /// </summary>
        private RectTransform Bar(string name, float side)
        {
            RectTransform bar = HudCanvas.AddImage(name, transform, new Color(0f, 0f, 0f, 0.82f)).rectTransform;
            bar.anchorMin = new Vector2(0f, side);
            bar.anchorMax = new Vector2(1f, side);
            bar.pivot = new Vector2(0.5f, side);
            bar.sizeDelta = new Vector2(0f, BarHeight);
            return bar;
        }

        public void Show(string heading, string detail, Color accent, float seconds)
        {
            // The heading must be non-null because a method is called on it. The detail may be
            // null and is shown as an empty line.
            title.text = heading.ToUpperInvariant();
            title.color = Color.Lerp(accent, Color.white, 0.15f);
            title.outlineWidth = 0.18f;
            title.outlineColor = new Color32(0, 0, 0, 230);
            subtitle.text = detail ?? "";
            lineImage.color = accent;

            started = Time.unscaledTime;
            // Two slides take 0.9 s, so the 1.4 s floor leaves at least 0.5 s of full display.
            duration = Mathf.Max(seconds, 1.4f);
            gameObject.SetActive(true);
            // At time zero slide is 0, so both bars start a full BarHeight off-screen and the text
            // is transparent. Nothing flashes at full opacity before the first Update.
            Apply(0f);
        }

        private void Update()
        {
            float time = Time.unscaledTime - started;
            if (time >= duration)
            {
                gameObject.SetActive(false);
                return;
            }
            Apply(time);
        }

        private void Apply(float time)
        {
            // The smaller of the time since the start and the time to the end picks the nearer
            // end, so the same curve plays forward on entry and backward on exit. With duration 5,
            // t=0.225 gives 0.5 and an eased 0.5. Anything from 0.45 to 4.55 clamps to 1. At t=4.8
            // the ratio is 0.25/0.45, about 0.56.
            float slide = Mathf.SmoothStep(0f, 1f, Mathf.Min(time, duration - time) / SlideTime);
            // When slide is 1 the offset is 0 and the bars rest on the edges. When slide is 0 the
            // offset is 92 and the top bar is pushed up while the bottom bar is pushed down.
            float hang = (1f - slide) * BarHeight;
            top.anchoredPosition = new Vector2(0f, hang);
            bottom.anchoredPosition = new Vector2(0f, -hang);

            // the heading fades in and out with the bars
            textGroup.alpha = slide;

            // The accent line widens from 0 to 760 over the first 0.9 s and then stays at full
            // width. On exit it leaves only through the group fade.
            line.sizeDelta = new Vector2(760f * Mathf.SmoothStep(0f, 1f, time / 0.9f), 4f);

            // a single slow zoom across the whole display (slide + hold + exit)
            title.rectTransform.localScale = Vector3.one * (1f + 0.035f * time / duration);
        }
    }

    // Raises banners for every client: the server sends them to the round's players.
    public static class Banners
    {
        public static void Init()
        {
            // The reads must keep the order in which Everyone and To write. The banner is dropped
            // unless a round is in progress.
            ModNet.OnClient(NetOp.Banner, (sender, packet) =>
            {
                string heading = NetRead.Text(packet, 80, "heading");
                string detail = NetRead.Text(packet, 160, "detail");
                Vector3 accent = NetRead.Vector(packet, 4f, "colour");
                float duration = NetRead.Float(packet, 0f, 60f, "duration");
                // The three-argument Color constructor sets alpha to 1, so the sender's accent
                // alpha never reaches the client.
                if (Session.InGame) Local(heading, detail, new Color(accent.x, accent.y, accent.z), duration);
            });
        }

        /// <summary>
        /// A null detail is sent as an empty string, which keeps the packet layout the handler
        /// expects.
        /// </summary>
        public static void Everyone(string heading, string detail, Color accent, float seconds = 5f)
        {
            ModNet.Broadcast(NetOp.Banner, packet =>
            {
                packet.Write(heading);
                packet.Write(detail ?? "");
                packet.Write(new Vector3(accent.r, accent.g, accent.b));
                packet.Write(seconds);
            });
        }

        // one player, server only
        public static void To(int client, string heading, string detail, Color accent, float seconds = 5f)
        {
            // The packet has the same layout as in Everyone but is addressed to a single client
            // id.
            ModNet.SendTo(client, NetOp.Banner, packet =>
            {
                packet.Write(heading);
                packet.Write(detail ?? "");
                packet.Write(new Vector3(accent.r, accent.g, accent.b));
                packet.Write(seconds);
            });
        }

        public static void Local(string heading, string detail, Color accent, float seconds = 5f)
        {
            // This is checked where the banner is displayed, so each player's own setting decides.
            // If no HUD can be created yet, the banner is dropped.
            if (!ModConfig.ShowBanners.Value) return;
            HudCanvas hud = HudCanvas.Get();
            if (hud != null) hud.Banner.Show(heading, detail, accent, seconds);
        }
    }
}
