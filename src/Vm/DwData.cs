using System;
using System.Collections.Generic;

namespace DragonWars.Vm
{
    /// <summary>
    /// The scripts' data: numbered memory blocks and the headers of the maps 0 to 39 (map id less
    /// 70). It never changes once made, since several VMs share it and each works on its own
    /// copies of the blocks.
    /// </summary>
    public class DwData
    {
        /// <summary>The maps the scripts know: engine map numbers 0 to 39.</summary>
        private const int MapCount = 40;

        private const string Missing = "the scripts' container layout, instruction set and text code are not part of this program";

        private readonly Dictionary<int, byte[]> blocks;
        private readonly DwMapInfo[] maps;

        /// <summary>
        /// Data from its blocks (copied) and map headers, as a reader of the asset would make it;
        /// this program has no such reader.
        /// </summary>
        internal DwData(IDictionary<int, byte[]> blocks, IList<DwMapInfo> maps)
        {
            this.blocks = new Dictionary<int, byte[]>();
            foreach (KeyValuePair<int, byte[]> pair in blocks) this.blocks[pair.Key] = (byte[])pair.Value.Clone();
            this.maps = new DwMapInfo[MapCount];
            for (int n = 0; n < MapCount && n < maps.Count; n++) this.maps[n] = maps[n];
        }

        /// <summary>
        /// Reading the script asset needs its container layout, which this program does not
        /// have, so every asset is refused; the game then plays without scripts.
        /// </summary>
        public static DwData Load(byte[] bytes)
        {
            throw new NotSupportedException("the script asset (" + bytes.Length + " bytes) cannot be read: " + Missing + ", so the game plays without scripts.");
        }

        /// <summary>The header of engine map <paramref name="n"/>, or null when there is none.</summary>
        public DwMapInfo GetMap(int n)
        {
            return n >= 0 && n < MapCount ? maps[n] : null;
        }

        /// <summary>Decoding a script text needs the text code, which this program does not have.</summary>
        public string DecodeText(byte[] mem, int offset, out int used)
        {
            throw new NotSupportedException("a script text cannot be decoded: " + Missing + ".");
        }

        /// <summary>The pristine contents of a block, or null when the data has no such block. The array is shared: callers copy it.</summary>
        internal byte[] Block(int resource)
        {
            return blocks.TryGetValue(resource, out byte[] block) ? block : null;
        }
    }
}
