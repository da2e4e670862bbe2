// Stand-in for the Unity engine: the UnityEngine.SceneManagement namespace, which the game imports but does not call.
namespace UnityEngine.SceneManagement
{
    /// <summary>Keeps the namespace present; there is a single scene, and no caller loads another.</summary>
    internal static class SceneNamespace
    {
    }
}
