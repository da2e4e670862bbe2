using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// A scene's map viewer. The game switches any it finds off at start, so none runs beside it.
    /// </summary>
    public class MapViewer : MonoBehaviour
    {
    }
}
