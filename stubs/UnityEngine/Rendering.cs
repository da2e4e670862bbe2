// Stand-in for the Unity engine: the UnityEngine.Rendering enums.
namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Flat = 3
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum RenderQueue
    {
        AlphaTest = 2450
    }
}
