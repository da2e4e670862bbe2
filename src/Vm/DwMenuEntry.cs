namespace DragonWars.Vm
{
    /// <summary>One line of a script menu: the keys from <c>Lo</c> to <c>Hi</c>, as plain characters.</summary>
    public class DwMenuEntry
    {
        public DwMenuKind Kind { get; set; }
        public int Lo { get; set; }
        public int Hi { get; set; }
    }
}
