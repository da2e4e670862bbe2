namespace DragonWars
{
    /// <summary>What a spell does, and to whom: Game.CastSpell switches on it in a fight and
    /// Game.CastField outside one.</summary>
    public enum SpellKind
    {
        /// <summary>Damage to one foe.</summary>
        FoeOne,
        /// <summary>Damage to every living foe.</summary>
        FoeAll,
        /// <summary>Health back for one ally.</summary>
        HealOne,
        /// <summary>Health back for every living hero.</summary>
        HealAll,
        /// <summary>Attack value for one ally (and some health, when the spell has a roll).</summary>
        AvOne,
        /// <summary>Defence value for one ally.</summary>
        DvOne,
        /// <summary>Armour class for one ally.</summary>
        AcOne,
        /// <summary>Attack value for the whole party.</summary>
        AvAll,
        /// <summary>The spell's stat for one ally.</summary>
        StatOne,
        /// <summary>The spell's stat for the whole party.</summary>
        StatAll,
        /// <summary>One foe held for some turns.</summary>
        StunOne,
        /// <summary>Every foe held for some turns.</summary>
        StunAll,
        /// <summary>Attack and defence of every foe lowered.</summary>
        WeakenAll,
        /// <summary>An ally called into the fight.</summary>
        Summon,
        /// <summary>One foe's weapon taken away.</summary>
        DisarmOne,
        /// <summary>Cast from the sheet outside a fight; its special names the effect.</summary>
        Field,
    }
}
