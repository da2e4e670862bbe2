using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The ground of the ridge above the Kingshomer camp: the hall's floor at its lip, the
    /// trodden stair down to the landing, the hollow below it and the slope up to the camp.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The ridge is due at the crack in the rock on map 99, cell (3,6), once Jordan's attack
        /// is on and until the battle is decided either way.
        /// </summary>
        bool RidgeDue(int x, int y)
        {
            return map != null && map.id == 99 && x == 3 && y == 6 && !arenaOn
                && vm.GetFlag(36, 153) && !vm.GetFlag(33, 153) && !vm.GetFlag(34, 153);
        }

        /// <summary>
        /// The height of the hillside at (x, z), the hall's floor being 0. In front of the hall
        /// the lip drops into a hollow under the landing, then the slope climbs to the crest at
        /// z = 58 and on, more gently, to the camp. Off the stair's line the ground rolls.
        /// </summary>
        static float RidgeH(float x, float z)
        {
            float h;
            if (z <= 7f) h = -0.05f;
            // Always a little under the stair's treads, which are cut into it.
            else if (z <= 34f) h = -0.05f - 4.75f * Mathf.Pow((z - 7f) / 27f, 0.9f);
            else if (z <= 58f) h = Mathf.Lerp(-4.8f, 3.5f, Ease((z - 34f) / 24f));
            else h = 3.5f + 4.5f * Ease(Mathf.Clamp01((z - 58f) / 80f));
            float away = Mathf.Clamp01((Mathf.Abs(x) - 5f) / 8f) * Mathf.Clamp01((z - 9f) / 8f);
            return h + away * (Mathf.Abs(x) * 0.012f
                + (Mathf.PerlinNoise(x * 0.035f + 3.1f, z * 0.035f + 7.3f) - 0.5f) * 3.2f);
        }

        /// <summary>
        /// The top of the stair's tread at z: level with the hall's floor where it leaves it
        /// (z = 7), down to the landing at LandingZ0, 3.6 below it.
        /// </summary>
        static float RidgeStairTop(float z)
        {
            return -3.6f * Mathf.Clamp01((z - 7f) / (LandingZ0 - 7f));
        }

        /// <summary>
        /// Where a foot comes to rest at (x, z): on the hall's floor, the stair's treads, the
        /// landing at its foot, or else the hillside.
        /// </summary>
        static float RidgeFootY(float x, float z)
        {
            if (z < 7f && Mathf.Abs(x) < 15f) return 0f;
            float ground = RidgeH(x, z);
            if (Mathf.Abs(x) <= 3.4f && z < LandingZ0) return Mathf.Max(ground, RidgeStairTop(z));
            if (Mathf.Abs(x) <= 3.9f && z <= LandingZ1) return Mathf.Max(ground, RidgeStairTop(LandingZ0));
            return ground;
        }
    }
}
