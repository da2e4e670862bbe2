// Stand-in for the Unity engine: scene-wide render and quality settings, kept; and static batching, which changes nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode
    {
        Exponential = 2,
        ExponentialSquared = 3
    }

    /// <summary>Fog, ambient light and sky of the scene.</summary>
    public class RenderSettings
    {
        public static bool fog { get; set; }

        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);

        public static float fogDensity { get; set; } = 0.01f;

        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;

        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;

        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);

        public static Material skybox { get; set; }
    }

    /// <summary>Quality settings.</summary>
    public class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 4;
    }

    /// <summary>Static batching merges meshes for drawing; nothing is drawn, so the objects stay as they are.</summary>
    public class StaticBatchingUtility
    {
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
        {
        }
    }
}
