using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>The ways between maps, read from the resource DragonWars/travel (travel.json).</summary>
    [Serializable]
    public class TransferFile
    {
        public List<Transfer> transfers;

        /// <summary>Null when the resource is missing: the maps then have no doors or edges to travel by.</summary>
        public static TransferFile Load()
        {
            TextAsset asset = Resources.Load<TextAsset>("DragonWars/travel");
            return asset != null ? JsonUtility.FromJson<TransferFile>(asset.text) : null;
        }
    }
}
