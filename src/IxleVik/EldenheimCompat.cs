using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace IxleVik
{
    /// <summary>The optional combat plug-in Eldenheim: while it runs the combat, the Runeheim patches on
    /// the areas it covers yield to it. Reached by reflection only, so IxleVik runs without it.</summary>
    public static class EldenheimCompat
    {
        public const string Guid = "com.gargantua.eldenheim";
        public static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);
        /// <summary>Eldenheim is running the combat now (its own Enabled switch).</summary>
        public static bool Active { get; private set; }
        /// <summary>Raised when Eldenheim starts or stops running the combat by itself (its own menu or
        /// server), not when ApplyStyle switches it: that caller re-patches anyway.</summary>
        public static event Action Changed;

        /// <summary>The Runeheim combat Eldenheim covers: equip load rolls, poise, attack extras and rolls,
        /// dual wielding, lock-on. Criticals, parries, stance, guard chip, damage and buildup stay Runeheim's.</summary>
        public static readonly HashSet<string> Overlap = new HashSet<string>
        {
            "LockOn", "EquipLoad", "PoisePatch", "AttackState", "ControlsPatch", "Locomotion", "BackstepPatch",
            "DodgeCancelPatch", "DualWield",
        };

        private static ConfigEntry<bool> enabled;

        public static Type Type(string name) =>
            Chainloader.PluginInfos.TryGetValue(Guid, out var info) ? info.Instance.GetType().Assembly.GetType("Eldenheim." + name) : null;

        /// <summary>Finds Eldenheim's switch, follows it and hands Eldenheim the current style.</summary>
        public static void Init()
        {
            Active = false;
            enabled = Installed ? AccessTools.Field(Type("Settings"), "Enabled")?.GetValue(null) as ConfigEntry<bool> : null;
            if (enabled == null) return;
            enabled.SettingChanged += (s, e) =>
            {
                if (enabled.Value == Active) return;
                Active = enabled.Value;
                Changed?.Invoke();
            };
            ApplyStyle(false);
        }

        /// <summary>Eldenheim runs only under the Elden Ring style; any other style stands it down.</summary>
        public static void ApplyStyle(bool log)
        {
            if (enabled == null) return;
            var run = Plugin.CombatNow == CombatStyle.EldenRing;
            // set first, so the switch's own change event finds nothing new
            Active = run;
            enabled.Value = run;
            if (log) Plugin.Log.LogInfo("Eldenheim " + (run ? "runs the combat" : "stands down") + " (" + Pretty(Plugin.CombatNow) + ").");
        }

        /// <summary>Eldenheim's controller owns the body and ends any emote each step; a sit (a grace
        /// rest) must hold, so its step waits while the player sits.</summary>
        public static void PatchEmotes(Harmony h)
        {
            var tick = Installed ? AccessTools.Method(Type("Controller"), "Tick") : null;
            if (tick != null) h.Patch(tick, prefix: new HarmonyMethod(typeof(EldenheimCompat), nameof(HoldEmote)));
        }

        private static bool HoldEmote(Player p) => !p.IsSitting();

        public static string Pretty(CombatStyle s) =>
            s == CombatStyle.EldenRing ? (Installed ? "Elden Ring (Eldenheim)" : "Elden Ring") : s == CombatStyle.IxleVik ? "IxleVik" : "Goo's Combat Overhaul";
    }
}
