using System;

namespace DragonWars
{
    /// <summary>
    /// One map as maps.json gives it: a grid of <c>width</c> × <c>height</c> cells, row by row from
    /// the top (north) edge, three bytes a cell. Byte 0 holds the walls: the north wall in bits
    /// 0x30, the west wall in bits 0x03, each 0 open, 1 wall, 2 door or 3 secret door; south and
    /// east walls are the neighbours' north and west walls. Byte 1 holds the ground type in bits
    /// 4-6 (on the overworld 0 is sea). Byte 2 is the cell's event code, 0 for none.
    /// </summary>
    [Serializable]
    public class MapData
    {
        public int id;
        public int width;
        public int height;
        public int[] cells;
        /// <summary>The map's texts: event lines and the foes its fights are themed on.</summary>
        public string[] strings;
        /// <summary>Whether walking off one edge comes back in at the opposite one.</summary>
        public bool wraps;

        public bool Wraps => wraps;

        public int NorthWall(int x, int y) => (cells[At(x, y)] >> 4) & 3;
        public int WestWall(int x, int y) => cells[At(x, y)] & 3;
        public int Byte1(int x, int y) => cells[At(x, y) + 1];
        public int Byte2(int x, int y) => cells[At(x, y) + 2];

        /// <summary>Where cell (x, y) starts in <c>cells</c>.</summary>
        private int At(int x, int y) => (y * width + x) * 3;
    }
}
