namespace DragonWars.Vm
{
    /// <summary>
    /// The library routines a script can far-call that a host may take over. The name is part of
    /// the game's text: a probe writes <c>Kind + " " + ...</c> and the game looks for "Stairs".
    /// </summary>
    public enum DwLib
    {
        Fight,
        ReadParagraph,
        Door,
        Ship,
        Stairs,
        Shop,
        Healer,
        Tavern,
        LootList,
        LootOther
    }
}
