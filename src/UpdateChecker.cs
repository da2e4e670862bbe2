using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The "Share anonymous usage stats" choice of the options screen, kept in PlayerPrefs under
    /// "shareStats" (off until the player turns it on). Nothing is ever sent anywhere: the choice is only kept.
    /// </summary>
    public static class UpdateChecker
    {
        private const string SharingKey = "shareStats";

        /// <summary>The player's choice; saved as soon as it changes.</summary>
        public static bool SharingEnabled
        {
            get { return PlayerPrefs.GetInt(SharingKey, 0) != 0; }
            set
            {
                PlayerPrefs.SetInt(SharingKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
    }
}
