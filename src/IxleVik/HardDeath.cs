using BepInEx.Configuration;

namespace IxleVik
{
    /// <summary>Death rules: the runes held are left where you fell.</summary>
    public static class HardDeath
    {
        public static void Bind(ConfigFile c) { }
        public static void Rows(RuneheimCore.RhSettings.Page page) { }
    }
}
