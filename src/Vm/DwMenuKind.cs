namespace DragonWars.Vm
{
    /// <summary>What a menu entry offers.</summary>
    public enum DwMenuKind
    {
        /// <summary>One key, <c>Lo</c> (equal to <c>Hi</c>).</summary>
        Key,
        /// <summary>Every key from <c>Lo</c> to <c>Hi</c>.</summary>
        Range,
        /// <summary>A party member, answered with the member's number.</summary>
        Party,
        /// <summary>A list of items, keyed like a range.</summary>
        Items
    }
}
