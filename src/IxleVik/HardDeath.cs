using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Death rules: the runes held are left where you fell, to be picked up again or lost by
    /// dying first.</summary>
    public static class HardDeath
    {
        public static ConfigEntry<bool> Enabled;
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Runes", "Lose runes on death", true,
                "Dying leaves the runes you hold where you fell: touch the spot to get them back; die again first and they are gone. Off: you keep your runes.");
        }

        public static void Rows(RuneheimCore.RhSettings.Page page)
        {
            page.Toggle(Enabled, "Lose runes on death",
                "Dying leaves the runes you hold where you fell: touch the spot to get them back; die again first and they are gone. Off: you keep your runes.");
            page.Slider(Plugin.PickupRange, "Recovery range", "How close (meters) you must get to your lost runes to pick them up.",
                0.5f, 10f, v => string.Format(Ci, "{0:0.0} m", v), () => Enabled.Value).Indent = true;
        }

        public static long LostRunes => SoulsData.GetLong("LostRunes");

        /// <summary>Where the lost runes lie; null when there are none.</summary>
        public static Vector3? LostAt()
        {
            return LostRunes > 0 ? SoulsData.Place(SoulsData.GetString("LostAt")) : null;
        }

        /// <summary>Per frame for the local player: touching the spot gives the runes back.</summary>
        public static void Tick(Player p)
        {
            var at = LostAt();
            if (at == null || p.IsDead() || Vector3.Distance(p.transform.position, at.Value) > Plugin.PickupRange.Value) return;
            long n = LostRunes;
            SoulsData.SetLong("LostRunes", 0);
            SoulsData.AddRunes(n);
            p.Message(MessageHud.MessageType.Center, $"Recovered {n.ToString("N0", Ci)} runes");
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            // Runs before the game saves the dead character, so the save has the runes where they fell.
            private static void Prefix(Character __instance)
            {
                if (__instance != Player.m_localPlayer || !SoulsData.Ensure()) return;
                // The respawn comes with full flasks.
                Flask.Refill();
                if (!Enabled.Value) return;
                // Runes still lying from the last death are overwritten: dying first loses them.
                SoulsData.SetLong("LostRunes", SoulsData.Runes);
                SoulsData.SetString("LostAt", SoulsData.Text(__instance.transform.position));
                SoulsData.SetLong("Runes", 0);
            }
        }
    }
}
