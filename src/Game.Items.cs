using System;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The name of the item template that starts with prefix ("Mushroom" finds the
        /// script machine's own spelling of the mushrooms), or null when no template does:
        /// always so without scripts.
        /// </summary>
        string ChainTemplate(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return null;
            foreach (string k in itemTemplates.Keys)
                if (k.StartsWith(prefix, StringComparison.Ordinal)) return k;
            return null;
        }
    }
}
