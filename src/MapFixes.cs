namespace DragonWars
{
    /// <summary>
    /// Corrections to the map data, applied after each load and after the script grids are
    /// copied in. The maps that ship are made by hand and need none.
    /// </summary>
    public static class MapFixes
    {
        public static void Apply(MapFile file)
        {
        }
    }
}
