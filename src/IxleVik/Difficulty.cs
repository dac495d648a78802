using BepInEx.Configuration;

namespace IxleVik
{
    /// <summary>The difficulty presets.</summary>
    public static class Difficulty
    {
        public enum Tier { Story, Easy, Normal, Hard, Nightmare, Custom, Off }

        public static ConfigEntry<Tier> Setting;
        public static ConfigEntry<float> CustomEnemyHealth, CustomEnemyDamage, CustomPlayerDamage, CustomSpeedSize, CustomStars;
        public static ConfigEntry<bool> CustomHealthRegen, CustomEitrRegen, CustomMeads;
        public static float EnemyHealth => 1f;
        public static bool NoHealthRegen => false;
        public static bool NoEitrRegen => false;
        public static bool NoMeads => false;

        public static void Bind(ConfigFile c)
        {
            Setting = c.Bind("Difficulty", "Difficulty", Tier.Normal, "How hard the world is.");
            CustomEnemyHealth = c.Bind("Difficulty", "Custom enemy health %", 100f, "Custom: enemy health.");
            CustomEnemyDamage = c.Bind("Difficulty", "Custom enemy damage %", 100f, "Custom: enemy damage.");
            CustomPlayerDamage = c.Bind("Difficulty", "Custom player damage %", 100f, "Custom: player damage.");
            CustomSpeedSize = c.Bind("Difficulty", "Custom enemy speed and size %", 100f, "Custom: enemy speed and size.");
            CustomStars = c.Bind("Difficulty", "Custom star chance %", 100f, "Custom: star chance.");
            CustomHealthRegen = c.Bind("Difficulty", "Custom health regen", false, "Custom: health regen.");
            CustomEitrRegen = c.Bind("Difficulty", "Custom eitr regen", false, "Custom: eitr regen.");
            CustomMeads = c.Bind("Difficulty", "Custom vanilla meads", false, "Custom: vanilla meads.");
        }
    }
}
