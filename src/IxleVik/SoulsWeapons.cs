/*
 * Holds the id of the mod's greatsword and two tables keyed by item name. They give authored stat
 * scaling grades and a requirement value for that sword and for SacredSeals.Seal, in place of any
 * other values for those items.
 */
using System.Collections.Generic;

namespace IxleVik
{
    // IxleVik's own items.
    public static class SoulsWeapons
    {
        /// <summary>
        /// Item id used as the key in both override tables below.
        /// </summary>
        public const string GraftedGreatsword = "RS_GraftedGreatsword";

        // Authored scaling: Str B + Dex D greatsword, Faith D cross.
        public static readonly Dictionary<string, Stats.Scale[]> ScalingOverride = new Dictionary<string, Stats.Scale[]>
        {
            { GraftedGreatsword, new[] { new Stats.Scale(Stat.Strength, Stats.Grade.B), new Stats.Scale(Stat.Dexterity, Stats.Grade.D) } },
            { SacredSeals.Seal, new[] { new Stats.Scale(Stat.Faith, Stats.Grade.D) } }
        };

        // Authored requirements.
        public static readonly Dictionary<string, int> RequirementOverride = new Dictionary<string, int>
        {
            { GraftedGreatsword, 40 },
            { SacredSeals.Seal, 10 }
        };
    }
}
