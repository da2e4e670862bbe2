// Stand-in for the Unity engine: lights keep their settings; nothing is lit.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForceVertex = 2
    }

    /// <summary>A light. It keeps what it is given.</summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public float shadowStrength { get; set; } = 1f;

        public LightShadows shadows { get; set; }

        public LightRenderMode renderMode { get; set; }
    }
}
