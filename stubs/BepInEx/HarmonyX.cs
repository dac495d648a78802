// Stand-in for HarmonyX's UnpatchSelf (BepInEx's Harmony fork; Lib.Harmony lacks it): hands on to UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
