using System;

namespace DragonWars
{
    /// <summary>
    /// One way between maps: from map <c>from</c>, by the event code <c>ev</c> on a cell (-1 the
    /// map's edge), to map <c>to</c>. A "door" (and any edge) asks <c>prompt</c> first; other
    /// kinds move at once. The party lands at column <c>r1</c> and row <c>r0</c> counted from the
    /// bottom, each indexed by the party's facing.
    /// </summary>
    [Serializable]
    public class Transfer
    {
        public int from;
        public int ev;
        public int to;
        public string kind;
        public string prompt;
        public int[] r0;
        public int[] r1;
    }
}
