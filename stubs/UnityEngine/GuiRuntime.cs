// Stand-in for the Unity engine: the bookkeeping behind GUI and GUILayout (not part of Unity's API).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// What GUI controls share: the passes of a frame (Layout, input events, Repaint), the texts
    /// recorded in the Repaint pass, the group offsets and GUI.matrix that place a control on the
    /// screen, and the host's scripted clicks and typing.
    /// </summary>
    internal static class GuiRuntime
    {
        internal enum Kind
        {
            Label,
            Button,
            Toggle,
            TextField
        }

        /// <summary>One control as drawn in a Repaint pass, with its place on the screen.</summary>
        internal sealed class Recorded
        {
            internal Kind kind;
            internal string text;
            internal bool on;
            internal bool enabled;
            internal bool focused;
            internal float x, y, width, height;

            internal bool Contains(Vector2 point)
            {
                return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
            }

            internal Vector2 Center
            {
                get { return new Vector2(x + width * 0.5f, y + height * 0.5f); }
            }

            internal bool Clickable
            {
                get { return kind != Kind.Label; }
            }

            /// <summary>Blank buttons are kept (a label over one makes it clickable by text) but not listed.</summary>
            internal bool Shown
            {
                get { return text.Length > 0 || kind != Kind.Button; }
            }

            /// <summary>The line the host's screen listing shows for this control.</summary>
            internal string Line
            {
                get
                {
                    switch (kind)
                    {
                        case Kind.Button:
                            return "[" + text + "]";
                        case Kind.Toggle:
                            return ((on ? "[x] " : "[ ] ") + text).TrimEnd();
                        case Kind.TextField:
                            return "{" + text + "}";
                        default:
                            return text;
                    }
                }
            }
        }

        /// <summary>A GUILayout container: an area or a scroll view, filled from the top down.</summary>
        private sealed class LayoutBox
        {
            internal float width, height, cursor;
            internal int scrollIndex = -1;
        }

        private static List<Recorded> recording = new List<Recorded>();
        private static List<Recorded> lastScreen = new List<Recorded>();
        private static readonly List<Vector2> offsets = new List<Vector2>();
        private static readonly List<LayoutBox> layout = new List<LayoutBox>();
        private static readonly Dictionary<int, float> scrollContent = new Dictionary<int, float>();
        private static int scrollCounter;
        private static int fieldCounter;

        /// <summary>Set by GUI.SetNextControlName, taken by the next control.</summary>
        internal static string nextControlName;

        private static string focusName;
        private static int focusIndex = -1;
        private static bool focusDrawn;

        // A scripted click: by text, or by position when the text was a label over a blank button.
        private static string clickText;
        private static bool clickByPosition;
        private static Vector2 clickPoint;
        private static bool clickDone;

        // A real mouse press (clickat) that landed on a control and waits for its release.
        private static bool mouseArmed;

        private static string typeText;
        private static int typeIndex;
        private static bool typeDone;

        /// <summary>The texts of the last completed Repaint pass.</summary>
        internal static List<Recorded> LastScreen
        {
            get { return lastScreen; }
        }

        /// <summary>Runs one pass of every OnGUI with the given event.</summary>
        internal static void Pass(Event e, Action<Action> eachOnGui)
        {
            bool repaint = e.type == EventType.Repaint;
            if (repaint)
                recording = new List<Recorded>();
            fieldCounter = 0;
            scrollCounter = 0;
            Event.current = e;
            eachOnGui(BeginCall);
            if (repaint)
            {
                lastScreen = recording;
                focusDrawn = recording.Exists(r => r.focused);
            }
        }

        /// <summary>Unity starts every OnGUI call with a fresh GUI state.</summary>
        private static void BeginCall()
        {
            GUI.color = Color.white;
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
            offsets.Clear();
            layout.Clear();
            nextControlName = null;
        }

        internal static void PushOffset(Vector2 offset)
        {
            Vector2 sum = offsets.Count == 0 ? Vector2.zero : offsets[offsets.Count - 1];
            offsets.Add(new Vector2(sum.x + offset.x, sum.y + offset.y));
        }

        internal static void PopOffset()
        {
            if (offsets.Count > 0)
                offsets.RemoveAt(offsets.Count - 1);
        }

        private static Vector2 Offset
        {
            get { return offsets.Count == 0 ? Vector2.zero : offsets[offsets.Count - 1]; }
        }

        /// <summary>Maps a point in the current GUI coordinates to the screen through the groups and GUI.matrix.</summary>
        private static Vector2 ToScreen(float x, float y)
        {
            Vector2 offset = Offset;
            Vector3 p = GUI.matrix.MultiplyPoint3x4(new Vector3(x + offset.x, y + offset.y, 0f));
            return new Vector2(p.x, p.y);
        }

        /// <summary>Maps a screen point back into the current GUI coordinates, for Event.mousePosition.</summary>
        internal static Vector2 FromScreen(Vector2 screen)
        {
            // GUI.matrix is affine in the plane: invert its 2x2 part and translation.
            Vector3 o = GUI.matrix.MultiplyPoint3x4(Vector3.zero);
            Vector3 a = GUI.matrix.MultiplyPoint3x4(new Vector3(1f, 0f, 0f)) - o;
            Vector3 b = GUI.matrix.MultiplyPoint3x4(new Vector3(0f, 1f, 0f)) - o;
            float det = a.x * b.y - a.y * b.x;
            float dx = screen.x - o.x, dy = screen.y - o.y;
            float u = det == 0f ? dx : (dx * b.y - dy * b.x) / det;
            float v = det == 0f ? dy : (a.x * dy - a.y * dx) / det;
            Vector2 offset = Offset;
            return new Vector2(u - offset.x, v - offset.y);
        }

        /// <summary>GUIUtility.RotateAroundPivot: GUI.matrix becomes a turn about the pivot followed by the old matrix.</summary>
        internal static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            // The old matrix, split into translation, plane rotation and scale, is rebuilt with the
            // turn put in front: T(p) R T(-p) M = TRS(p + R(t - p), R * Rm, S).
            Matrix4x4 m = GUI.matrix;
            Vector3 t = m.MultiplyPoint3x4(Vector3.zero);
            Vector3 column0 = m.MultiplyPoint3x4(new Vector3(1f, 0f, 0f)) - t;
            Vector3 column1 = m.MultiplyPoint3x4(new Vector3(0f, 1f, 0f)) - t;
            float oldAngle = Mathf.Atan2(column0.y, column0.x) * Mathf.Rad2Deg;
            Vector3 scale = new Vector3(column0.magnitude, column1.magnitude, 1f);
            Vector3 p = new Vector3(pivot.x, pivot.y, 0f);
            Quaternion turn = Quaternion.Euler(0f, 0f, angle);
            GUI.matrix = Matrix4x4.TRS(p + turn * (t - p), Quaternion.Euler(0f, 0f, angle + oldAngle), scale);
        }

        private static string TakeName()
        {
            string name = nextControlName;
            nextControlName = null;
            return name;
        }

        private static Recorded Place(Kind kind, Rect position, string text)
        {
            Vector2 a = ToScreen(position.x, position.y);
            Vector2 b = ToScreen(position.x + position.width, position.y + position.height);
            return new Recorded
            {
                kind = kind,
                text = text ?? "",
                enabled = GUI.enabled,
                x = Math.Min(a.x, b.x),
                y = Math.Min(a.y, b.y),
                width = Math.Abs(b.x - a.x),
                height = Math.Abs(b.y - a.y)
            };
        }

        private static bool Repainting
        {
            get { return Event.current != null && Event.current.type == EventType.Repaint; }
        }

        /// <summary>Records a control's text in the Repaint pass; empty labels are left out.</summary>
        internal static void Record(Kind kind, Rect position, string text, bool on)
        {
            TakeName();
            if (!Repainting)
                return;
            Recorded r = Place(kind, position, text);
            r.on = on;
            if (r.text.Length > 0 || kind != Kind.Label)
                recording.Add(r);
        }

        /// <summary>A button or toggle: true in the pass where a scripted or mouse click reaches it.</summary>
        internal static bool Clickable(Kind kind, Rect position, string text, bool on)
        {
            Record(kind, position, text, on);
            Event e = Event.current;
            if (e == null || !GUI.enabled)
                return false;
            if (e.scriptedClick && clickText != null && !clickDone)
            {
                bool hit = clickByPosition
                    ? Place(kind, position, text).Contains(clickPoint)
                    : !string.IsNullOrEmpty(text) && text.Contains(clickText, StringComparison.Ordinal);
                if (hit)
                {
                    clickDone = true;
                    e.Use();
                    return true;
                }
                return false;
            }
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                mouseArmed = true;
                e.Use();
                return false;
            }
            if (e.type == EventType.MouseUp && mouseArmed && position.Contains(e.mousePosition))
            {
                mouseArmed = false;
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>A text field: takes the host's typed text, and typed characters while it has the focus.</summary>
        internal static string TextField(Rect position, string text, int maxLength)
        {
            string name = TakeName();
            int index = fieldCounter++;
            text = text ?? "";
            if (typeText != null && !typeDone && index == typeIndex)
            {
                text = Limit(typeText, maxLength);
                typeDone = true;
                focusName = name;
                focusIndex = index;
            }
            bool focused = focusName != null ? name == focusName : index == focusIndex;
            Event e = Event.current;
            if (e != null && GUI.enabled)
            {
                if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
                {
                    focusName = name;
                    focusIndex = index;
                    focused = true;
                    e.Use();
                }
                else if (focused && e.type == EventType.KeyDown)
                {
                    // A focused field eats typed characters and Backspace, as Unity's does.
                    if (e.keyCode == KeyCode.Backspace && text.Length > 0)
                    {
                        text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.keyCode == KeyCode.None && e.character >= ' ')
                    {
                        text = Limit(text + e.character, maxLength);
                        e.Use();
                    }
                }
            }
            if (Repainting)
            {
                Recorded r = Place(Kind.TextField, position, text);
                r.focused = focused;
                recording.Add(r);
            }
            return text;
        }

        private static string Limit(string text, int maxLength)
        {
            return maxLength > 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        internal static void Focus(string name)
        {
            focusName = string.IsNullOrEmpty(name) ? null : name;
            focusIndex = -1;
        }

        /// <summary>An id for the focused text field as drawn in the last frame, or 0.</summary>
        internal static int KeyboardControl()
        {
            return focusDrawn ? 1 + Math.Max(0, focusIndex) : 0;
        }

        // ---- GUILayout ----

        internal static void BeginArea(Rect screenRect)
        {
            PushOffset(new Vector2(screenRect.x, screenRect.y));
            layout.Add(new LayoutBox { width = screenRect.width, height = screenRect.height });
        }

        internal static void EndArea()
        {
            if (layout.Count > 0)
                layout.RemoveAt(layout.Count - 1);
            PopOffset();
        }

        private static LayoutBox Top
        {
            get
            {
                if (layout.Count == 0)
                    layout.Add(new LayoutBox { width = Screen.width, height = Screen.height });
                return layout[layout.Count - 1];
            }
        }

        /// <summary>A layout scroll view, clamped with the content height measured in the last Repaint.</summary>
        internal static Vector2 BeginScrollView(Vector2 scrollPosition)
        {
            LayoutBox outer = Top;
            int index = scrollCounter++;
            float visible = Math.Max(0f, outer.height - outer.cursor);
            scrollContent.TryGetValue(index, out float content);
            Vector2 scroll = new Vector2(0f, Math.Clamp(scrollPosition.y, 0f, Math.Max(0f, content - visible)));
            PushOffset(new Vector2(0f, outer.cursor - scroll.y));
            layout.Add(new LayoutBox { width = outer.width, height = visible, scrollIndex = index });
            return scroll;
        }

        internal static void EndScrollView()
        {
            LayoutBox box = Top;
            if (box.scrollIndex >= 0)
            {
                if (Repainting)
                    scrollContent[box.scrollIndex] = box.cursor;
                layout.RemoveAt(layout.Count - 1);
                PopOffset();
                Top.cursor += box.height;
            }
        }

        /// <summary>A layout label: placed below the last one, as tall as its wrapped text.</summary>
        internal static void LayoutLabel(string text, GUIStyle style)
        {
            LayoutBox box = Top;
            float height = (style ?? GUI.skin.label).CalcHeight(new GUIContent(text), box.width);
            Record(Kind.Label, new Rect(0f, box.cursor, box.width, height), text, false);
            box.cursor += height;
        }

        // ---- host requests ----

        /// <summary>Asks for a click on the first control whose text contains the text, in the next frame.</summary>
        internal static void RequestClick(string text)
        {
            clickText = text;
            clickDone = false;
            clickByPosition = false;
            clickPoint = new Vector2(-1f, -1f);
            foreach (Recorded r in lastScreen)
            {
                if (r.Clickable && r.enabled && r.text.Contains(text, StringComparison.Ordinal))
                {
                    clickPoint = r.Center;
                    return;
                }
            }
            // A label laid over a blank button (a common way to make text clickable) stands for that button.
            foreach (Recorded label in lastScreen)
            {
                if (label.kind != Kind.Label || !label.text.Contains(text, StringComparison.Ordinal))
                    continue;
                foreach (Recorded r in lastScreen)
                {
                    if (r.Clickable && r.enabled && r.Contains(label.Center))
                    {
                        clickByPosition = true;
                        clickPoint = label.Center;
                        return;
                    }
                }
            }
        }

        /// <summary>True while a scripted click waits for its pass.</summary>
        internal static bool ClickPending
        {
            get { return clickText != null && !clickDone; }
        }

        internal static Vector2 ClickPoint
        {
            get { return clickPoint; }
        }

        /// <summary>Ends the scripted click after its frame; true when a control took it.</summary>
        internal static bool FinishClick()
        {
            bool done = clickDone;
            clickText = null;
            clickDone = false;
            return done;
        }

        /// <summary>Asks for the focused text field (else the first one drawn) to get the text in the next frame.</summary>
        internal static void RequestType(string text)
        {
            typeText = text;
            typeDone = false;
            int fields = 0;
            typeIndex = 0;
            foreach (Recorded r in lastScreen)
            {
                if (r.kind != Kind.TextField)
                    continue;
                if (r.focused)
                {
                    typeIndex = fields;
                    break;
                }
                fields++;
            }
        }

        /// <summary>Ends the typing request after its frame; true when a field took it.</summary>
        internal static bool FinishType()
        {
            bool done = typeDone;
            typeText = null;
            typeDone = false;
            return done;
        }

        /// <summary>A mouse release ends any press that no control received.</summary>
        internal static void EndFrame()
        {
            mouseArmed = false;
        }
    }
}
