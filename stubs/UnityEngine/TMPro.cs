// Stand-in for the text rendering package (TMPro): texts and their styles as data.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        Midline = 4610
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate
    }

    /// <summary>
    /// The default font asset has no material here: it is created empty on first read and the same
    /// one is returned after, unlike TMP, which returns the font set in its settings asset.
    /// </summary>
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset font;

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (font == null)
                {
                    font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    font.name = "Default SDF";
                }
                return font;
            }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public float characterSpacing { get; set; }

        public float outlineWidth { get; set; }

        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public Color faceColor { get; set; } = Color.white;

        public bool enableWordWrapping { get; set; } = true;

        public bool richText { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public Vector4 margin { get; set; }

        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    // The world-space text (renders through a MeshRenderer).
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer
        {
            get { return GetComponent<Renderer>(); }
        }

        /// <summary>
        /// Kept apart from the renderer here; in TMP this reads and writes the MeshRenderer's
        /// sortingOrder.
        /// </summary>
        public int sortingOrder { get; set; }
    }
}
