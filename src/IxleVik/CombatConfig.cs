/*
 * Binds every combat setting into the given config file. The damage, defence, biome weight,
 * backstab and stagger entries of the main section are bound here, and the guard entries are bound
 * through BindGuard. Bind must run before any entry is read, because each static field stays null
 * until it is bound.
 */
using BepInEx.Configuration;

namespace IxleVik
{
    /// <summary>The combat settings: Elden Ring damage and defence, biome weights, stagger and backstabs
    /// (here), then the guard, feint and roll rules (CombatConfig.Guard.cs).</summary>
    public static partial class CombatConfig
    {
        /// <summary>
        /// The two parts write to different section names, "Combat (Elden Ring)" and "Combat (Elden
        /// Ring) 2", so their keys never collide whatever the order.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            BindDamage(c);
            BindGuard(c);
        }

        private const string Section = "Combat (Elden Ring)";
        public static ConfigEntry<bool> EldenDamageModel, BiomeDamage, BiomeDamageBosses;
        public static ConfigEntry<float> DefenseBase, DefensePerLevel, MinThrough, PhysicalNegationK, ElementalNegationFactor,
            BackstabAngle, EnemyStaggerResist;
        public static ConfigEntry<float> DmgMeadows, DmgBlackForest, DmgSwamp, DmgMountain, DmgPlains, DmgMistlands,
            DmgAshLands, DmgDeepNorth, DmgOcean;

        private static void BindDamage(ConfigFile c)
        {
            EldenDamageModel = c.Bind(Section, "Elden Ring damage", true,
                "Hits on you go through Elden Ring's attack/defence curve and armour negation instead of Valheim's armour.");
            // Example: level 1 gives 20 + 2 x 1 = 22 defence.
            DefenseBase = c.Bind(Section, "Defence base", 20f, "Your defence = this + (level + 1) x Defence per level.");
            DefensePerLevel = c.Bind(Section, "Defence per level", 1f, "Defence each level adds.");
            // Example: at 0.1, a hit that the curve would almost erase still deals a tenth of its
            // damage.
            MinThrough = c.Bind(Section, "Least damage through", 0.1f, "The smallest share of a hit that always gets through the curve.");
            PhysicalNegationK = c.Bind(Section, "Armour for half negation", 100f, "Armour that negates half of a physical hit.");
            // Example: at 0.5, armour of 100 counts as 50 against an elemental hit.
            ElementalNegationFactor = c.Bind(Section, "Elemental armour factor", 0.5f, "Armour counts this much against elemental hits.");
            BiomeDamage = c.Bind(Section, "Biome damage", true, "Foes hit harder or softer by the biome they stand in (the weights below).");
            BiomeDamageBosses = c.Bind(Section, "Biome damage on bosses", false, "Bosses' hits follow the biome weights too.");
            // Every weight defaults to 1, so turning biome damage on changes nothing until a
            // weight is edited.
            DmgMeadows = c.Bind(Section, "Biome damage Meadows", 1f, "Damage weight of foes in the Meadows.");
            DmgBlackForest = c.Bind(Section, "Biome damage Black Forest", 1f, "Damage weight of foes in the Black Forest.");
            DmgSwamp = c.Bind(Section, "Biome damage Swamp", 1f, "Damage weight of foes in the Swamp.");
            DmgMountain = c.Bind(Section, "Biome damage Mountains", 1f, "Damage weight of foes in the Mountains.");
            DmgPlains = c.Bind(Section, "Biome damage Plains", 1f, "Damage weight of foes in the Plains.");
            DmgMistlands = c.Bind(Section, "Biome damage Mistlands", 1f, "Damage weight of foes in the Mistlands.");
            DmgAshLands = c.Bind(Section, "Biome damage Ashlands", 1f, "Damage weight of foes in the Ashlands.");
            DmgDeepNorth = c.Bind(Section, "Biome damage Deep North", 1f, "Damage weight of foes in the Deep North.");
            DmgOcean = c.Bind(Section, "Biome damage Ocean", 1f, "Damage weight of foes at sea.");
            BackstabAngle = c.Bind(Section, "Backstab angle", 60f, "How far (degrees) behind a foe's back still counts as behind it.");
            // Example: at 2, a foe's stagger buildup of 10 becomes 5.
            EnemyStaggerResist = c.Bind(Section, "Enemy stagger resistance", 1f, "Foes' stagger buildup is divided by this (0 = vanilla).");
        }
    }
}
