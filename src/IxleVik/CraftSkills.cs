namespace IxleVik
{
    /// <summary>The craft skills, in the row order of CraftSkills.Names.</summary>
    public enum CraftSkill { Crafting, Building, Hunting, Cooking, Farming, Exploring, Luck }

    public static class CraftSkills
    {
        public static readonly string[] Names = { "Crafting", "Building", "Hunting", "Cooking", "Farming", "Exploring", "Luck" };
        public static readonly string[] Blurbs = { "", "", "", "", "", "", "" };
        public static int Max => Plugin.CraftSkillMax.Value;
        public static long Cost(int craftLevel) => 0;
        public static string Effect(CraftSkill skill, int[] values) => "";
    }
}
