// Plain stand-ins: Eldenheim's two-handing and IxleVik's defaults for Eldenheim's own settings act on
// Eldenheim's animations and menus, which can't be had here; nothing in IxleVik reads what they would set.
using BepInEx.Configuration;
using HarmonyLib;

namespace IxleVik
{
    public static class EldenheimTwoHand
    {
        public static void Init(Harmony h, ConfigFile c) { }
    }

    public static class EldenheimDefaults
    {
        public static void Apply(ConfigFile c) { }
    }
}
