using System.Collections.Generic;

namespace DragonWars.Vm
{
    /// <summary>A menu a script puts up: its entries and its style flags (0x8000 a dialog border).</summary>
    public class DwMenuSpec
    {
        public int Flags { get; set; }

        /// <summary>Never null, so callers can add entries right after construction.</summary>
        public List<DwMenuEntry> Entries { get; } = new List<DwMenuEntry>();

        /// <summary>Whether some entry offers the plain character code <paramref name="key"/> (65 for 'A').</summary>
        public bool Matches(int key)
        {
            foreach (DwMenuEntry entry in Entries)
                if (key >= entry.Lo && key <= entry.Hi) return true;
            return false;
        }
    }
}
