using System;
using UnityEngine;

namespace IxleVik
{
    /// <summary>The seven stats, in the order of SoulsData.StatValues and Stats.Names.</summary>
    public enum Stat { Vigor, Mind, Endurance, Strength, Dexterity, Faith, Arcane }

    /// <summary>Stat costs and what the points give, by the Leveling, Stats and Requirements settings.</summary>
    public static class Stats
    {
        public enum Grade { S, A, B, C, D, E }

        public struct Scale
        {
            public Stat Stat;
            public Grade Grade;
            public Scale(Stat stat, Grade grade) { Stat = stat; Grade = grade; }
        }

        public static readonly string[] Names = { "Vigor", "Mind", "Endurance", "Strength", "Dexterity", "Faith", "Arcane" };
        public static readonly string[] Blurbs =
        {
            "Max health", "Max eitr", "Max stamina", "Damage of Strength weapons",
            "Damage of Dexterity weapons, attack speed", "Flask healing, sacred seals", "Bleed and poison buildup, loot",
        };

        private static readonly float[] GradeFactors = { 1f, 0.8f, 0.6f, 0.45f, 0.3f, 0.15f };

        public static long Cost(int level) => (long)Math.Round(Plugin.CostBase.Value * Math.Pow(level, Plugin.CostExponent.Value));

        /// <summary>Points above 10, each past Soft cap 1 counting half and past Soft cap 2 a quarter.</summary>
        private static float Points(int value)
        {
            int c1 = Plugin.SoftCap1.Value, c2 = Plugin.SoftCap2.Value;
            return Mathf.Max(0, Mathf.Min(value, c1) - 10) + Mathf.Max(0, Mathf.Min(value, c2) - c1) * 0.5f + Mathf.Max(0, value - c2) * 0.25f;
        }

        private static float Points(int[] stats, Stat s) => Points(stats[(int)s]);
        public static float BonusHealth(int[] stats) => Points(stats, Stat.Vigor) * Plugin.HealthPerPoint.Value;
        public static float BonusStamina(int[] stats) => Points(stats, Stat.Endurance) * Plugin.StaminaPerPoint.Value;
        public static float BonusEitr(int[] stats) => Points(stats, Stat.Mind) * Plugin.EitrPerPoint.Value;
        public static float FlaskBonus(int[] stats) => Points(stats, Stat.Faith) * Plugin.FlaskFaithPerPoint.Value / 100f;

        // Both override tables are keyed by the item's prefab name.
        private static string Key(ItemDrop.ItemData w) => w.m_dropPrefab != null ? w.m_dropPrefab.name : w.m_shared.m_name;

        /// <summary>The authored scaling, else grade C in the weapon type's main stat; none for tools and magic.</summary>
        public static Scale[] ScalingOf(ItemDrop.ItemData w)
        {
            if (SoulsWeapons.ScalingOverride.TryGetValue(Key(w), out var own)) return own;
            switch (w.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords: case Skills.SkillType.Knives: case Skills.SkillType.Spears: case Skills.SkillType.Bows:
                    return new[] { new Scale(Stat.Dexterity, Grade.C) };
                case Skills.SkillType.Clubs: case Skills.SkillType.Axes: case Skills.SkillType.Polearms: case Skills.SkillType.Unarmed:
                    return new[] { new Scale(Stat.Strength, Grade.C) };
                default: return new Scale[0];
            }
        }

        /// <summary>Dexterity's attack speed share, for a weapon that scales with Dexterity; 0 for any other.</summary>
        public static float AttackSpeedBonus(ItemDrop.ItemData w, int[] stats) =>
            Array.Exists(ScalingOf(w), s => s.Stat == Stat.Dexterity) ? Points(stats, Stat.Dexterity) * Plugin.AttackSpeedPerPoint.Value / 100f : 0f;

        /// <summary>Arcane's chance (1 = certain) that each drop stack of the player's kills gives one more.</summary>
        public static float LootChance(int[] stats) => Points(stats, Stat.Arcane) * Plugin.LootPerPoint.Value / 100f;

        public static float DamageBonus(ItemDrop.ItemData w, int[] stats)
        {
            float sum = 0f;
            foreach (var s in ScalingOf(w)) sum += Points(stats, s.Stat) * Plugin.DamagePerPoint.Value / 100f * GradeFactors[(int)s.Grade];
            return sum;
        }

        /// <summary>The damage share lost for missing points of the main (first scaling) stat.</summary>
        public static float RequirementPenalty(ItemDrop.ItemData w, int[] stats)
        {
            var scaling = ScalingOf(w);
            if (!Plugin.UseRequirements.Value || scaling.Length == 0) return 0f;
            int need = SoulsWeapons.RequirementOverride.TryGetValue(Key(w), out int own) ? own
                : Mathf.CeilToInt(10f + (w.m_shared.m_damages.GetTotalDamage() - 20f) / Plugin.RequirementDamageStep.Value);
            int missing = Mathf.Max(0, need - stats[(int)scaling[0].Stat]);
            return Mathf.Min(missing * Plugin.PenaltyPerPoint.Value, Plugin.PenaltyCap.Value) / 100f;
        }
    }
}
