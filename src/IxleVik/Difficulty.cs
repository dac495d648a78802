using BepInEx.Configuration;
using HarmonyLib;

namespace IxleVik
{
    /// <summary>
    /// The difficulty presets, as the Difficulty page's hover text gives them: they write the game's own rates
    /// (enemy damage, player damage, enemy speed and size, star chance), the enemy health EnemyScaling applies,
    /// and the regen and mead rules. Custom takes every value from the Custom entries; Off leaves the world's
    /// own rates and takes regen and meads from the Custom entries.
    /// </summary>
    public static class Difficulty
    {
        public enum Tier { Story, Easy, Normal, Hard, Nightmare, Custom, Off }

        public static ConfigEntry<Tier> Setting;
        public static ConfigEntry<float> CustomEnemyHealth, CustomEnemyDamage, CustomPlayerDamage, CustomSpeedSize, CustomStars;
        public static ConfigEntry<bool> CustomHealthRegen, CustomEitrRegen, CustomMeads;

        // Per preset: enemy health, enemy damage, your damage, enemy speed and size, star chance; then health
        // regen, eitr regen, vanilla meads.
        private static readonly float[][] Rates =
        {
            new[] { 0.75f, 0.5f, 1.5f, 1f, 0.5f },
            new[] { 1f, 1f, 1f, 1f, 1f },
            new[] { 1f, 1f, 1f, 1f, 1f },
            new[] { 1.5f, 1.4f, 0.85f, 1.1f, 1.5f },
            new[] { 2f, 1.75f, 0.7f, 1.2f, 2f },
        };
        private static readonly bool[][] Rules =
        {
            new[] { true, true, true },
            new[] { false, true, true },
            new[] { false, false, false },
            new[] { false, false, false },
            new[] { false, false, false },
        };

        /// <summary>The world's own rates, read when a world loads, for Off.</summary>
        private static float[] own;

        private static bool Preset => Setting.Value < Tier.Custom;

        public static float EnemyHealth => Setting.Value == Tier.Off ? 1f : Current()[0];
        public static bool NoHealthRegen => !(Preset ? Rules[(int)Setting.Value][0] : CustomHealthRegen.Value);
        public static bool NoEitrRegen => !(Preset ? Rules[(int)Setting.Value][1] : CustomEitrRegen.Value);
        public static bool NoMeads => !(Preset ? Rules[(int)Setting.Value][2] : CustomMeads.Value);

        private static float[] Current() => Preset ? Rates[(int)Setting.Value] : new[] { CustomEnemyHealth.Value / 100f,
            CustomEnemyDamage.Value / 100f, CustomPlayerDamage.Value / 100f, CustomSpeedSize.Value / 100f, CustomStars.Value / 100f };

        public static void Bind(ConfigFile c)
        {
            const string s = "Difficulty";
            Setting = c.Bind(s, "Difficulty", Tier.Normal,
                new ConfigDescription("Server: how hard the world is: enemy strength, regeneration, meads and how many Sites of Grace you can build. " +
                "Story, Easy, Normal, Hard and Nightmare are presets; Custom uses the Custom entries below; Off leaves the world's own modifiers " +
                "(regen, meads and built graces follow the Custom entries).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CustomEnemyHealth = c.Bind(s, "Custom enemy health %", 100f, "Custom: how much health enemies have.");
            CustomEnemyDamage = c.Bind(s, "Custom enemy damage %", 100f, "Custom: how hard enemies hit.");
            CustomPlayerDamage = c.Bind(s, "Custom player damage %", 100f, "Custom: how hard players hit.");
            CustomSpeedSize = c.Bind(s, "Custom enemy speed and size %", 100f, "Custom: enemies' movement speed and size.");
            CustomStars = c.Bind(s, "Custom star chance %", 100f, "Custom: chance for enemies to spawn with stars.");
            CustomHealthRegen = c.Bind(s, "Custom health regen", false, "Custom and Off: health regenerates with the flask system on.");
            CustomEitrRegen = c.Bind(s, "Custom eitr regen", false, "Custom and Off: eitr regenerates with the flask system on.");
            CustomMeads = c.Bind(s, "Custom vanilla meads", false, "Custom and Off: the vanilla health and eitr meads stay with the flask system on.");
            Setting.SettingChanged += (o, e) => Apply();
            foreach (var e in new[] { CustomEnemyHealth, CustomEnemyDamage, CustomPlayerDamage, CustomSpeedSize, CustomStars })
                e.SettingChanged += (o, a) => Apply();
            Apply();
        }

        private static void Apply()
        {
            own ??= WorldRates();
            var r = Setting.Value == Tier.Off ? new[] { 1f, own[0], own[1], own[2], own[3] } : Current();
            Game.m_enemyDamageRate = r[1];
            Game.m_playerDamageRate = r[2];
            Game.m_enemySpeedSize = r[3];
            Game.m_enemyLevelUpRate = r[4];
            // Nightmare allows no built graces.
            SiteOfGrace.UpdateBuildable();
        }

        private static float[] WorldRates() => new[] { Game.m_enemyDamageRate, Game.m_playerDamageRate, Game.m_enemySpeedSize, Game.m_enemyLevelUpRate };

        /// <summary>A world load sets the game's rates from the world's own modifiers: they are kept for Off and
        /// the tier goes back over them.</summary>
        [HarmonyPatch(typeof(Game), nameof(Game.UpdateWorldRates))]
        private static class WorldLoadPatch
        {
            private static void Postfix()
            {
                own = WorldRates();
                Apply();
            }
        }
    }
}
