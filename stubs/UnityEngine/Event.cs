// Stand-in for the Unity engine: GUI events, made from the host's scripted input.
namespace UnityEngine
{
    /// <summary>Kinds of GUI events (Unity's values).</summary>
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    /// <summary>The event an OnGUI pass handles: a layout, a key press, a mouse click or a repaint.</summary>
    public class Event
    {
        /// <summary>Where the mouse is on the screen, kept between frames; far off screen until the first click.</summary>
        internal static Vector2 mouseOnScreen = new Vector2(-10000f, -10000f);

        private Vector2 screenPosition = mouseOnScreen;

        /// <summary>Marks the pass that carries a scripted click by text.</summary>
        internal bool scriptedClick;

        /// <summary>The event being handled.</summary>
        public static Event current { get; internal set; }

        internal Event(EventType type)
        {
            this.type = type;
        }

        internal Event(EventType type, Vector2 screenPosition)
        {
            this.type = type;
            this.screenPosition = screenPosition;
        }

        public EventType type { get; internal set; }

        public KeyCode keyCode { get; internal set; }

        public char character { get; internal set; }

        public int button { get; internal set; }

        public bool alt { get; internal set; }

        public bool control { get; internal set; }

        public Vector2 delta { get; internal set; }

        /// <summary>The mouse position in the current GUI coordinates (inside groups and GUI.matrix).</summary>
        public Vector2 mousePosition
        {
            get { return GuiRuntime.FromScreen(screenPosition); }
        }

        /// <summary>Marks the event as handled, so that later controls ignore it.</summary>
        public void Use()
        {
            type = EventType.Used;
        }
    }
}
