using BepInEx.Configuration;

namespace IxleVik
{
    /// <summary>Builds the Elden Ring engine's data from the player's own Elden Ring install.</summary>
    public static class ErBuild
    {
        public static void Bind(ConfigFile c)
        {
            ErEngine.Settings.Bind(c);
        }

        public static string StatusLine() => "Elden Ring data: not built.";
        public static bool CanBuild => false;
        public static void Rebuild() { }
    }
}
