// Stand-in for the Unity engine: keyboard and mouse state, fed by the host's scripted commands.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keyboard and mouse as the frame sees them; the host presses, holds and releases keys and clicks.</summary>
    public class Input
    {
        /// <summary>Keys that went down this frame.</summary>
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>Keys held across frames.</summary>
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        private static bool mouseDown;

        // What the host asked for, applied when the next frame begins.
        private static readonly List<KeyCode> pressNext = new List<KeyCode>();
        private static readonly List<KeyCode> holdNext = new List<KeyCode>();
        private static readonly List<KeyCode> releaseNext = new List<KeyCode>();
        private static Vector2? clickNext;

        /// <summary>True while any key or mouse button is down.</summary>
        public static bool anyKey
        {
            get { return down.Count > 0 || held.Count > 0 || mouseDown; }
        }

        /// <summary>True in the frame a key or mouse button went down.</summary>
        public static bool anyKeyDown
        {
            get { return down.Count > 0 || mouseDown; }
        }

        public static bool GetKey(KeyCode key)
        {
            return down.Contains(key) || held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return button == 0 && mouseDown;
        }

        /// <summary>No mouse moves and no axis is mapped to keys here, so every axis rests at 0.</summary>
        public static float GetAxis(string axisName)
        {
            return 0f;
        }

        internal static void Press(KeyCode key)
        {
            pressNext.Add(key);
        }

        internal static void Hold(KeyCode key)
        {
            holdNext.Add(key);
        }

        internal static void Release(KeyCode key)
        {
            releaseNext.Add(key);
        }

        internal static void ClickAt(Vector2 screenPoint)
        {
            clickNext = screenPoint;
        }

        /// <summary>Applies the host's requests at the start of a frame and returns the GUI events they make, in order.</summary>
        internal static List<Event> BeginFrame()
        {
            List<Event> events = new List<Event>();
            down.Clear();
            mouseDown = false;
            foreach (KeyCode key in releaseNext)
                held.Remove(key);
            foreach (KeyCode key in holdNext)
            {
                if (held.Add(key))
                    down.Add(key);
            }
            foreach (KeyCode key in pressNext)
                down.Add(key);
            List<KeyCode> pressed = new List<KeyCode>(pressNext);
            foreach (KeyCode key in holdNext)
            {
                if (!pressed.Contains(key))
                    pressed.Add(key);
            }
            pressNext.Clear();
            holdNext.Clear();
            releaseNext.Clear();
            foreach (KeyCode key in pressed)
            {
                // As in Unity, a key that types a character gives two KeyDown events: one with the
                // key code, then one with KeyCode.None and the character.
                events.Add(KeyEvent(key, '\0'));
                char c = CharacterOf(key);
                if (c != '\0')
                    events.Add(KeyEvent(KeyCode.None, c));
            }
            if (clickNext.HasValue)
            {
                mouseDown = true;
                Event.mouseOnScreen = clickNext.Value;
                events.Add(new Event(EventType.MouseDown, clickNext.Value) { button = 0 });
                events.Add(new Event(EventType.MouseUp, clickNext.Value) { button = 0 });
                clickNext = null;
            }
            return events;
        }

        private static Event KeyEvent(KeyCode key, char character)
        {
            return new Event(EventType.KeyDown)
            {
                keyCode = key,
                character = character,
                alt = GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt),
                control = GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl)
            };
        }

        /// <summary>The character a key types, upper case while Shift is held; '\0' for keys that type none.</summary>
        private static char CharacterOf(KeyCode key)
        {
            bool shift = GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift);
            if (key >= KeyCode.A && key <= KeyCode.Z)
                return (char)((shift ? 'A' : 'a') + (key - KeyCode.A));
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
                return (char)('0' + (key - KeyCode.Alpha0));
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
                return (char)('0' + (key - KeyCode.Keypad0));
            switch (key)
            {
                case KeyCode.Space: return ' ';
                case KeyCode.Quote: return '\'';
                case KeyCode.Comma: return ',';
                case KeyCode.Minus: return '-';
                case KeyCode.Period: return '.';
                case KeyCode.Slash: return '/';
                case KeyCode.Semicolon: return ';';
                case KeyCode.Equals: return '=';
                case KeyCode.LeftBracket: return '[';
                case KeyCode.Backslash: return '\\';
                case KeyCode.RightBracket: return ']';
                case KeyCode.BackQuote: return '`';
                case KeyCode.KeypadPeriod: return '.';
                case KeyCode.KeypadDivide: return '/';
                case KeyCode.KeypadMultiply: return '*';
                case KeyCode.KeypadMinus: return '-';
                case KeyCode.KeypadPlus: return '+';
                default: return '\0';
            }
        }
    }
}
