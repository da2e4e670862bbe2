namespace DragonWars
{
    /// <summary>
    /// A hero's skills. Each value is also the skill's byte offset in the script machine's party
    /// record (offsets 32 to 58, one byte a skill: Game.WriteMember and Game.ReadMember), the id a
    /// save stores since save version 2, and the skill's trigger action less 128. The sheet and the
    /// create form list the skills in this order.
    /// </summary>
    /// <remarks>
    /// The order is the one Game.OldSkillId gives the 21 skills that saves before version 2
    /// knew, so translating an old id keeps the old order; the six skills that table lacks
    /// follow, alphabetically. The first nineteen (32 to 50) are the ones Game.SkillActionId
    /// gives a trigger action.
    /// </remarks>
    public enum Skill
    {
        Bandage = 32,
        Lockpick = 33,
        Climb = 34,
        Hiding = 35,
        Tracker = 36,
        Swim = 37,
        Bureaucracy = 38,
        Pickpocket = 39,
        CaveLore = 40,
        ForestLore = 41,
        MountainLore = 42,
        TownLore = 43,
        ArcaneLore = 44,
        Fistfighting = 45,
        Swords = 46,
        Maces = 47,
        Bows = 48,
        LowMagic = 49,
        HighMagic = 50,
        SunMagic = 51,
        DruidMagic = 52,
        Axes = 53,
        Crossbows = 54,
        Flails = 55,
        Merchant = 56,
        Thrown = 57,
        TwoHanders = 58,
    }
}
