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

        public static long Cost(int level) => 0;
        public static float BonusHealth(int[] stats) => 0f;
        public static float BonusStamina(int[] stats) => 0f;
        public static float BonusEitr(int[] stats) => 0f;
        public static float FlaskBonus(int[] stats) => 0f;
        public static Scale[] ScalingOf(ItemDrop.ItemData w) => new Scale[0];
        public static float DamageBonus(ItemDrop.ItemData w, int[] stats) => 0f;
        public static float RequirementPenalty(ItemDrop.ItemData w, int[] stats) => 0f;
    }
}
