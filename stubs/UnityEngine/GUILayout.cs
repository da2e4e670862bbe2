// Stand-in for the Unity engine: automatic GUI layout (areas, scroll views and labels stacked top-down).
namespace UnityEngine
{
    /// <summary>GUI controls placed one below another inside an area.</summary>
    public class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
            GuiRuntime.BeginArea(screenRect);
        }

        public static void EndArea()
        {
            GuiRuntime.EndArea();
        }

        /// <summary>A scroll view filling the rest of the area; the scroll position is clamped to the content.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return GuiRuntime.BeginScrollView(scrollPosition);
        }

        public static void EndScrollView()
        {
            GuiRuntime.EndScrollView();
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiRuntime.LayoutLabel(text, style);
        }
    }

    /// <summary>A layout hint (width, height, ...); none is made by the game, so it carries nothing.</summary>
    public sealed class GUILayoutOption
    {
    }
}
