using System;
using System.Collections.Generic;
using HarmonyLib;

namespace IxleVik
{
    /// <summary>The optional combat plug-in Eldenheim.</summary>
    public static class EldenheimCompat
    {
        public const string Guid = "com.gargantua.eldenheim";
        public static bool Installed => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
        public static bool Active { get; private set; }
        public static event Action Changed;
        public static readonly HashSet<string> Overlap = new HashSet<string> { "LockOn" };
        public static Type Type(string name) => null;
        public static void Init() { }
        public static void ApplyStyle(bool log) { }
        public static void PatchEmotes(Harmony h) { }
        public static string Pretty(CombatStyle s) => s == CombatStyle.EldenRing ? "Elden Ring" : s == CombatStyle.IxleVik ? "IxleVik" : "Goo's Combat Overhaul";
    }

    public static class EldenheimTwoHand
    {
        public static void Init(Harmony h, BepInEx.Configuration.ConfigFile c) { }
    }

    public static class EldenheimDefaults
    {
        public static void Apply(BepInEx.Configuration.ConfigFile c) { }
    }
}
