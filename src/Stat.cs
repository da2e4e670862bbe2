namespace DragonWars
{
    /// <summary>
    /// What a stat spell raises. The names are shown to the player upper-cased ("+2 AV"), except
    /// Str and Dex, which are spelled out.
    /// </summary>
    public enum Stat
    {
        Av,
        Dv,
        Ac,
        Str,
        Dex,
    }
}
