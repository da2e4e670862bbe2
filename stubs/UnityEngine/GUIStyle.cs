// Stand-in for the Unity engine: GUI styles, which keep their settings and estimate text sizes.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>How a GUI control's text looks. Nothing is drawn; sizes are estimated from the text and font size.</summary>
    public class GUIStyle
    {
        /// <summary>The size Unity's built-in font has when fontSize is 0.</summary>
        private const int DefaultFontSize = 13;

        /// <summary>An empty style.</summary>
        public static GUIStyle none
        {
            get { return new GUIStyle(); }
        }

        public GUIStyle()
        {
        }

        /// <summary>A copy of another style, with copies of its states.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null)
                return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            margin = other.margin;
            padding = other.padding;
            normal = new GUIStyleState(other.normal);
            hover = new GUIStyleState(other.hover);
            active = new GUIStyleState(other.active);
            focused = new GUIStyleState(other.focused);
            onNormal = new GUIStyleState(other.onNormal);
            onHover = new GUIStyleState(other.onHover);
            onActive = new GUIStyleState(other.onActive);
            onFocused = new GUIStyleState(other.onFocused);
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool wordWrap { get; set; }

        public TextClipping clipping { get; set; }

        public RectOffset margin { get; set; }

        public RectOffset padding { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyleState hover { get; set; } = new GUIStyleState();

        public GUIStyleState active { get; set; } = new GUIStyleState();

        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public GUIStyleState onNormal { get; set; } = new GUIStyleState();

        public GUIStyleState onHover { get; set; } = new GUIStyleState();

        public GUIStyleState onActive { get; set; } = new GUIStyleState();

        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        /// <summary>The size of the text on one line per paragraph.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content).Split('\n');
            float widest = 0f;
            foreach (string line in lines)
                widest = Math.Max(widest, line.Length * CharWidth);
            return new Vector2((float)Math.Ceiling(widest) + 4f, lines.Length * LineHeight + 4f);
        }

        /// <summary>The height of the text in the given width, wrapped at words when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string[] paragraphs = Plain(content).Split('\n');
            if (!wordWrap)
                return paragraphs.Length * LineHeight + 4f;
            int perLine = Math.Max(1, (int)((width - 4f) / CharWidth));
            int lines = 0;
            foreach (string paragraph in paragraphs)
            {
                // Greedy wrapping at spaces, as a text layout would do.
                int length = 0;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    int needed = length == 0 ? word.Length : length + 1 + word.Length;
                    if (needed > perLine && length > 0)
                    {
                        lines++;
                        length = word.Length;
                    }
                    else
                    {
                        length = needed;
                    }
                    while (length > perLine)
                    {
                        lines++;
                        length -= perLine;
                    }
                }
            }
            return lines * LineHeight + 4f;
        }

        private int Size
        {
            get { return fontSize > 0 ? fontSize : DefaultFontSize; }
        }

        /// <summary>An average glyph is about half as wide as the font is tall; bold is a little wider.</summary>
        private float CharWidth
        {
            get { return Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.52f); }
        }

        private float LineHeight
        {
            get { return (float)Math.Ceiling(Size * 1.2f); }
        }

        /// <summary>The text without rich-text tags, which take no room.</summary>
        private static string Plain(GUIContent content)
        {
            string text = content?.text ?? "";
            return text.IndexOf('<') < 0 ? text : Regex.Replace(text, "</?(b|i|size|color)(=[^>]*)?>", "");
        }
    }

    /// <summary>The look of a style in one state (normal, hover, ...).</summary>
    public class GUIStyleState
    {
        public GUIStyleState()
        {
        }

        internal GUIStyleState(GUIStyleState other)
        {
            if (other != null)
                textColor = other.textColor;
        }

        public Color textColor { get; set; } = Color.black;
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum TextClipping
    {
        Overflow = 0
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1
    }
}
