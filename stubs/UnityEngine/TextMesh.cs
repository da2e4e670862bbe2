// Stand-in for the Unity engine: 3D text, kept and not drawn.
namespace UnityEngine
{
    /// <summary>Text shown in the world.</summary>
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
    }
}
