namespace DragonWars.Vm
{
    /// <summary>
    /// Where one of the script data's maps lives: the memory block holding it, its size, the
    /// offset of its cell grid (3 bytes a cell, rows in the same order as the game's cells) and
    /// of its event table (little-endian 16-bit slot offsets, slot s at <c>EventTableOffset + 2s</c>).
    /// </summary>
    public class DwMapInfo
    {
        internal DwMapInfo(int resource, int width, int height, int gridOffset, int eventTableOffset)
        {
            Resource = resource;
            Width = width;
            Height = height;
            GridOffset = gridOffset;
            EventTableOffset = eventTableOffset;
        }

        public int Resource { get; }
        public int Width { get; }
        public int Height { get; }
        public int GridOffset { get; }
        public int EventTableOffset { get; }
    }
}
