using UnityEngine;

namespace DragonWars
{
    /// <summary>The numbers combat and the sheet share: the chance to hit, and what skills cost.</summary>
    public static class Rules
    {
        /// <summary>
        /// The chance, 0..1, that an attack with attack value av lands on a target with defence
        /// value dv: even at 50%, 5% more for every point av is above dv, 5% less for every point
        /// below, never under 5% or over 95%. AV 6 against DV 2 hits 70% of the time.
        /// </summary>
        public static float HitChance(int av, int dv)
        {
            return Mathf.Clamp(0.5f + 0.05f * (av - dv), 0.05f, 0.95f);
        }

        /// <summary>
        /// What the next level of a skill costs, in points, when the hero has the given level:
        /// the first level costs more than each further one (the create form shows both). Magic
        /// schools cost most, weapon skills next, the rest least.
        /// </summary>
        public static int SkillCost(Skill s, int level)
        {
            bool first = level <= 0;
            switch (s)
            {
                case Skill.LowMagic:
                case Skill.HighMagic:
                case Skill.SunMagic:
                case Skill.DruidMagic:
                    return first ? 4 : 3;
                case Skill.Fistfighting:
                case Skill.Swords:
                case Skill.Maces:
                case Skill.Bows:
                case Skill.Axes:
                case Skill.Crossbows:
                case Skill.Flails:
                case Skill.Thrown:
                case Skill.TwoHanders:
                    return first ? 3 : 2;
                default:
                    return first ? 2 : 1;
            }
        }

        /// <summary>The skill as the player reads it: "Mountain Lore", "Two-Handers".</summary>
        public static string SkillName(Skill s)
        {
            if (s == Skill.TwoHanders) return "Two-Handers";
            // The member names are the words run together, so a space goes before each capital.
            string n = s.ToString();
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                if (i > 0 && char.IsUpper(n[i])) sb.Append(' ');
                sb.Append(n[i]);
            }
            return sb.ToString();
        }
    }
}
