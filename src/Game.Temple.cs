using UnityEngine;

namespace DragonWars
{
    /// <summary>The Temple of the Sun as a hall: the root its film raises the temple in.</summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Readies the temple hall. The temple itself, outside and in, is raised inside this root
        /// by its entry film (TempleSet), so the build leaves only an empty, dark sanctum and a
        /// temple whose cult has not yet been met.
        /// </summary>
        void TempleBuild()
        {
            pitFlames.Clear(); pitFlameRate.Clear(); pitBraziers.Clear();
            pitFolk.Clear(); pitFolkPos.Clear(); pitAssetFx.Clear();
            hallCast.Clear(); hallModels.Clear();
            // The set's lights and flames are gathered afresh by the film.
            templePurple.Clear(); templeCandles.Clear();
            templeCloth = null; templeDark = null; templeDoorL = null; templeDoorR = null;
            templeSun = null; templeGold = null;
            templeWon = false; templeFightAsked = false;
            hallRoot = new GameObject("Temple of the Sun");
            hallRoot.transform.position = pitOrigin;
            // The hall's resting view is inside, down the nave, so it starts in the sanctum's dark.
            TempleInside();
            hallSpeakers.Clear();
        }
    }
}
