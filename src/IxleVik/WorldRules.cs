using BepInEx.Configuration;

namespace IxleVik
{
    /// <summary>Portals follow Elden Ring mode.</summary>
    public static class Portals
    {
        public static void Apply() { }
        public static void Changed() { }
    }

    /// <summary>No health or eitr regen with the flask system on, as the difficulty says.</summary>
    public static class RegenRules
    {
        public static void Init() { }
    }

    /// <summary>The vanilla meads go with the flask system.</summary>
    public static class MeadRemoval
    {
        public static void Init() { }
    }

    public static class FlaskUpgradePurge
    {
        public static void PurgeLocal() { }
    }

    public static class FallDamage
    {
        public static ConfigEntry<float> Percent;
        public static void Bind(ConfigFile c)
        {
            Percent = c.Bind("Player", "Fall damage %", 100f, "How much fall damage you take, as a share of the game's.");
        }
    }

    public static class EnemyScaling
    {
        public static ConfigEntry<bool> Players, Level, Bosses;
        public static ConfigEntry<float> PlayerHealth, PlayerDamage, LevelHealth, LevelDamage, LevelCap, BossHealth, BossDamage;
        public static void Bind(ConfigFile c)
        {
            const string s = "Enemy scaling";
            Players = c.Bind(s, "Players nearby", true, "Each extra player within 100 m makes enemies tougher.");
            PlayerHealth = c.Bind(s, "Health per extra player %", 30f, "Extra enemy health for each player after the first.");
            PlayerDamage = c.Bind(s, "Damage per extra player %", 4f, "Extra enemy damage for each player after the first.");
            Level = c.Bind(s, "Player level", true, "Enemies get tougher as the strongest nearby player's level rises.");
            LevelHealth = c.Bind(s, "Health per level %", 1f, "Extra enemy health per level above 1.");
            LevelDamage = c.Bind(s, "Damage per level %", 0.5f, "Extra enemy damage per level above 1.");
            LevelCap = c.Bind(s, "Level bonus cap %", 100f, "The most health or damage the level can add.");
            Bosses = c.Bind(s, "Bosses defeated", true, "Every boss defeated makes all enemies tougher.");
            BossHealth = c.Bind(s, "Health per boss %", 10f, "Extra enemy health per boss defeated.");
            BossDamage = c.Bind(s, "Damage per boss %", 5f, "Extra enemy damage per boss defeated.");
        }
    }
}
