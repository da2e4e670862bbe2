// Stand-in for the Unity engine: a fixed 1280×720 screen and the mouse cursor's settings.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    /// <summary>The screen: always 1280×720; the full-screen settings are kept.</summary>
    public class Screen
    {
        private static FullScreenMode mode = FullScreenMode.Windowed;

        public static int width
        {
            get { return 1280; }
        }

        public static int height
        {
            get { return 720; }
        }

        public static bool fullScreen
        {
            get { return mode != FullScreenMode.Windowed; }
        }

        public static FullScreenMode fullScreenMode
        {
            get { return mode; }
            set { mode = value; }
        }
    }

    /// <summary>The mouse cursor's settings, kept.</summary>
    public class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }
}
