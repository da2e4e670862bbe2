// Stand-in for the Unity engine: immediate-mode GUI controls that draw nothing but record their text and take scripted input.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The immediate-mode GUI. Nothing is drawn: each control records its text for the host's
    /// screen listing, and buttons, toggles and text fields answer the host's scripted clicks
    /// and typing (see GuiRuntime).
    /// </summary>
    public class GUI
    {
        private static GUISkin skinValue;

        /// <summary>The tint of what is drawn; kept, not used.</summary>
        public static Color color { get; set; } = Color.white;

        /// <summary>While false, controls are drawn inert and take no input.</summary>
        public static bool enabled { get; set; } = true;

        /// <summary>The transform from GUI coordinates to the screen.</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The built-in skin's styles.</summary>
        public static GUISkin skin
        {
            get
            {
                if (skinValue == null)
                    skinValue = new GUISkin();
                return skinValue;
            }
            set { skinValue = value; }
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            GuiRuntime.Record(GuiRuntime.Kind.Label, position, text, false);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            GuiRuntime.Record(GuiRuntime.Kind.Label, position, content?.text, false);
        }

        /// <summary>A button; true in the pass where it is clicked.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return GuiRuntime.Clickable(GuiRuntime.Kind.Button, position, text, false);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return GuiRuntime.Clickable(GuiRuntime.Kind.Button, position, content?.text, false);
        }

        /// <summary>A toggle; returns the flipped value in the pass where it is clicked.</summary>
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            return GuiRuntime.Clickable(GuiRuntime.Kind.Toggle, position, content?.text, value) ? !value : value;
        }

        public static string TextField(Rect position, string text, int maxLength)
        {
            return GuiRuntime.TextField(position, text, maxLength);
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            return GuiRuntime.TextField(position, text, maxLength);
        }

        /// <summary>
        /// A slider, clamped to its range. A mouse press on it moves the thumb to the pressed point,
        /// as in Unity, so `clickat` sets a value.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            float low = Math.Min(leftValue, rightValue), high = Math.Max(leftValue, rightValue);
            Event e = Event.current;
            if (e != null && enabled && e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                e.Use();
                value = leftValue + (rightValue - leftValue) * Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
            }
            return Math.Clamp(value, low, high);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        /// <summary>Starts a group: what follows is placed relative to the group's corner.</summary>
        public static void BeginGroup(Rect position)
        {
            GuiRuntime.PushOffset(new Vector2(position.x, position.y));
        }

        public static void EndGroup()
        {
            GuiRuntime.PopOffset();
        }

        /// <summary>Starts a scroll view; the returned scroll position is clamped to the content, as in Unity.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            float maxX = Math.Max(0f, viewRect.width - position.width);
            float maxY = Math.Max(0f, viewRect.height - position.height);
            Vector2 scroll = new Vector2(Math.Clamp(scrollPosition.x, 0f, maxX), Math.Clamp(scrollPosition.y, 0f, maxY));
            GuiRuntime.PushOffset(new Vector2(position.x - scroll.x, position.y - scroll.y));
            return scroll;
        }

        public static void EndScrollView()
        {
            GuiRuntime.PopOffset();
        }

        /// <summary>Names the next control drawn, for FocusControl.</summary>
        public static void SetNextControlName(string name)
        {
            GuiRuntime.nextControlName = name;
        }

        /// <summary>Gives the keyboard focus to the named control; null or an unknown name clears it.</summary>
        public static void FocusControl(string name)
        {
            GuiRuntime.Focus(name);
        }
    }

    /// <summary>The text (and nothing else drawn) of a control.</summary>
    public class GUIContent
    {
        /// <summary>An empty content.</summary>
        public static GUIContent none
        {
            get { return new GUIContent(""); }
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        /// <summary>The text shown.</summary>
        public string text { get; set; }
    }

    /// <summary>The styles of the built-in skin.</summary>
    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };

        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };

        public GUIStyle toggle { get; set; } = new GUIStyle();
    }

    /// <summary>Keyboard focus and GUI rotation.</summary>
    public class GUIUtility
    {
        /// <summary>Nonzero while a text field has the keyboard focus.</summary>
        public static int keyboardControl
        {
            get { return GuiRuntime.KeyboardControl(); }
        }

        /// <summary>Turns what is drawn next around a pivot point, by changing GUI.matrix.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            GuiRuntime.RotateAroundPivot(angle, pivotPoint);
        }
    }
}
