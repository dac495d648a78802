/*
 * Describes the craft skills: their display names and blurbs, the point cap, the cost of the next
 * point and the effect text for a skill's points. Names and Blurbs are indexed by the CraftSkill
 * value, so the enum, both arrays and Effect's switch must keep the same order. Cost is the base
 * times (level + 1) raised to the exponent, then rounded; with base 50 and exponent 1.4, level 4
 * costs 50 x 5^1.4 ≈ 476. Every number is read from the Plugin settings on each call, so a changed
 * setting shows at once.
 */
using System;
using System.Globalization;

namespace IxleVik
{
    /// <summary>The craft skills, in the row order of CraftSkills.Names.</summary>
    public enum CraftSkill { Crafting, Building, Hunting, Cooking, Farming, Exploring, Luck }

    /// <summary>Craft skill costs and effects, by the Craft skills settings.</summary>
    public static class CraftSkills
    {
        public static readonly string[] Names = { "Crafting", "Building", "Hunting", "Cooking", "Farming", "Exploring", "Luck" };
        public static readonly string[] Blurbs =
        {
            "Material refunds and faster crafting at stations", "Material refunds and less hammer stamina",
            "Extra loot from animals, quieter movement", "Longer-lasting food, double cooking",
            "Extra harvests, less hoe and cultivator stamina", "Extra carry weight, less running and swimming stamina",
            "Drops from kills, rocks, trees, chests and pickables may come twice",
        };
        public static int Max => Plugin.CraftSkillMax.Value;

        // Example: the first point (craft level 0) costs 50 x 1^1.4 = 50.
        public static long Cost(int craftLevel) => (long)Math.Round(Plugin.CraftCostBase.Value * Math.Pow(craftLevel + 1, Plugin.CraftCostExponent.Value));

        /// <summary>What the skill's points give, from the per-point settings.</summary>
        public static string Effect(CraftSkill skill, int[] values)
        {
            // values holds the points per skill in enum order; an array too short for this skill's
            // index throws.
            int points = values[(int)skill];
            // Example: 3 points at 2.5 per point give "7.5", while a whole result drops its
            // decimal, so 3 x 2 gives "6".
            string P(BepInEx.Configuration.ConfigEntry<float> e) => (points * e.Value).ToString("0.#", CultureInfo.InvariantCulture);
            switch (skill)
            {
                case CraftSkill.Crafting: return $"+{P(Plugin.CraftingRefundPerPoint)}% refund chance, +{P(Plugin.CraftingSpeedPerPoint)}% crafting speed";
                case CraftSkill.Building: return $"+{P(Plugin.BuildingRefundPerPoint)}% refund chance, -{P(Plugin.BuildingStaminaPerPoint)}% hammer stamina";
                case CraftSkill.Hunting: return $"+{P(Plugin.HuntingLootPerPoint)}% extra animal loot, -{P(Plugin.HuntingNoisePerPoint)}% noise";
                case CraftSkill.Cooking: return $"+{P(Plugin.CookingDurationPerPoint)}% food duration, +{P(Plugin.CookingDoublePerPoint)}% double cook chance";
                case CraftSkill.Farming: return $"+{P(Plugin.FarmingHarvestPerPoint)}% extra harvest, -{P(Plugin.FarmingStaminaPerPoint)}% tool stamina";
                case CraftSkill.Exploring: return $"+{P(Plugin.ExploringCarryPerPoint)} carry weight, -{P(Plugin.ExploringStaminaPerPoint)}% travel stamina";
                // Luck falls here, and so does any skill value not matched above.
                default: return $"+{P(Plugin.LuckPerPoint)}% chance for a drop to come twice";
            }
        }
    }
}
