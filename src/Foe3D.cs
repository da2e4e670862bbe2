namespace DragonWars
{
    /// <summary>
    /// Which model a foe type wears. A type's model key is its name in title case without spaces, with a
    /// variant number ("Namtar_1"); the Brood Queen wears "DragonQueen_1". The dragon warriors of one fight
    /// take turns through three variants, so a rank of them is not one figure repeated. Where no model ships, the
    /// catalog's blank one is in the type's own shape, colour and size.
    /// </summary>
    public static class Foe3D
    {
        private const int WarriorVariants = 3;

        /// <summary>The next dragon warrior's variant; the fight's set-up puts it back to 0.</summary>
        public static int WarriorTurn;

        /// <summary>
        /// The model for a foe type: the one that ships, else a blank one in the type's shape (FoeModels); null only
        /// without a type. scale is the share of the foe's height the model is fitted to: 1, since every model is
        /// fitted to the height the fight gives the foe.
        /// </summary>
        public static FoeModels.Entry ModelFor(MonsterType t, out float scale)
        {
            scale = 1f;
            if (t == null) return null;
            FoeModels.Catalog catalog = FoeModels.Get();
            string key = ReferenceEquals(t, Bestiary.BroodQueen) ? "DragonQueen" : KeyOf(t.name);
            if (ReferenceEquals(t, Bestiary.DragonWarrior))
            {
                int variant = 1 + WarriorTurn++ % WarriorVariants;
                // A variant that does not ship gives way to the first one.
                FoeModels.Entry e = catalog.Find(key + "_" + variant, t);
                if (e != null && !e.placeholder) return e;
            }
            return catalog.Find(key + "_1", t);
        }

        // "dragon warrior" gives "DragonWarrior".
        private static string KeyOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var key = new System.Text.StringBuilder();
            bool upper = true;
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c)) { upper = true; continue; }
                key.Append(upper ? char.ToUpperInvariant(c) : c);
                upper = false;
            }
            return key.ToString();
        }
    }
}
