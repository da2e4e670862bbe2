using System;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Every map of the game, read from the resource DragonWars/maps (maps.json).</summary>
    [Serializable]
    public class MapFile
    {
        public MapData[] maps;

        /// <summary>
        /// A fresh copy on every call, since the game edits its maps in play and compares them
        /// with a reloaded one; null when the resource is missing.
        /// </summary>
        public static MapFile Load()
        {
            TextAsset asset = Resources.Load<TextAsset>("DragonWars/maps");
            return asset != null ? JsonUtility.FromJson<MapFile>(asset.text) : null;
        }
    }
}
