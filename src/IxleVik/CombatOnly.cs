using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// The Souls Combat Only mode: IxleVik reduced to its combat animations, dual wielding and
    /// the Y weapon toggle. The mode is read once at load; the menu row opens a warning, Confirm on that
    /// page writes the value, and the change applies on the next game start.
    ///
    /// Installing Path of Valheiman turns Souls Combat Only on by itself, once. Still a default, not a
    /// lock: the mode stays switchable through this same staged row.
    /// </summary>
    public static class CombatOnly
    {
        public const string PovGuid = "treextr.pathofvalheiman";

        public static ConfigEntry<bool> Setting;
        private static ConfigEntry<bool> povApplied; // the Path of Valheiman reading has run once

        const string OnWarning =
            "Souls Combat Only turns OFF everything in IxleVik except the combat animations, dual wielding and the Y weapon toggle: runes, levels and stats, Sites of Grace, flasks, talismans and scrolls, Rune Arcs, the Runeheim damage and defence rules, criticals, status buildup, difficulty and enemy scaling, the HUD, death rules, respawning dungeons, the portal ban and the title logo. Your character's runes, levels and talismans are kept, just unused. Takes effect when you restart the game. Press Confirm to turn it on.";
        const string OffWarning =
            "Turning Souls Combat Only off brings back every IxleVik system (runes, levels, graces, flasks, talismans, the damage rules, difficulty and the rest). Takes effect when you restart the game. Press Confirm to turn it off.";
        static bool? pending;

        /// <summary>The live mode for this game session (frozen at load, the setting only takes effect after a restart).</summary>
        public static bool Active { get; private set; }

        public static void Bind(ConfigFile c)
        {
            Setting = c.Bind("Systems", "Souls Combat Only", false,
                "Off by default. On: every IxleVik feature is off except the combat animations (Elden Ring moves, rolls, charged attacks), dual wielding and the Y weapon toggle. Applies on the next game start. Turned on by itself once when Path of Valheiman is installed.");
            povApplied = c.Bind("Systems", "Combat Only set for Path of Valheiman", false,
                new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // Runs once. After povApplied is set, later loads leave Setting alone, so the user can
            // turn the mode off for good.
            if (Chainloader.PluginInfos.ContainsKey(PovGuid) && !povApplied.Value)
            {
                Setting.Value = true; // a default, not a lock: the menu still asks for confirmation to turn the mode off
                povApplied.Value = true;
                Plugin.Log.LogInfo("Path of Valheiman found: Souls Combat Only turned on (only the combat animations, dual wielding and the Y toggle run).");
            }
            // Frozen for the session. Later changes to Setting only mark a restart as needed.
            Active = Setting.Value;
            if (Active) Plugin.Log.LogInfo("Souls Combat Only: only the combat animations, dual wielding and the Y weapon toggle run.");
        }

        /// <summary>
        /// True when the saved value differs from the mode this session runs in.
        /// </summary>
        static bool RestartNeeded => Setting.Value != Active;

        /// <summary>The settings page's Souls Combat Only block: a staged switch and its warning.</summary>
        public static void Rows(RuneheimCore.RhSettings.Page p)
        {
            p.Section("Souls Combat Only");
            p.Add(new RuneheimCore.RhSettings.Row
            {
                Kind = RuneheimCore.RhSettings.Kind.Bool,
                Title = "Souls Combat Only",
                Desc = "Off by default. On: only the combat animations (Elden Ring moves, rolls, charged attacks), dual wielding and the Y weapon toggle; every other IxleVik feature is off. Applies on the next game start. Turned on by itself when Path of Valheiman is installed.",
                Get = () => pending ?? Setting.Value,
                Set = v =>
                {
                    // Choosing the saved value drops any staged change. Anything else is only
                    // staged until Confirm.
                    if (v == Setting.Value) pending = null;
                    else
                    {
                        pending = v;
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                            "Souls Combat Only: read the warning, then press Confirm");
                    }
                },
                IsDefault = () => !Setting.Value && pending == null,
                Reset = () => pending = Setting.Value ? false : (bool?)null,
            });
            // Text shown: the off or on warning while a change is staged, otherwise a restart
            // reminder if the saved value differs, otherwise nothing.
            p.Add(new RuneheimCore.RhSettings.Row
            {
                Kind = RuneheimCore.RhSettings.Kind.Spacer,
                Title = "",
                Indent = true,
                DynamicTitle = () => pending == false ? "<color=#e05a4a>" + OffWarning + "</color>" : pending == true ?
                    "<color=#e05a4a>" + OnWarning + "</color>" :
RestartNeeded ? "<color=#e0b04a>Restart the game to " + (Setting.Value ? "turn Souls Combat Only on." : "bring every IxleVik system back.") + "</color>" : "",
            });
            var confirm = p.Button("Confirm", "Applies the change above (on the next game start). Read the warning first.",
                "Confirm", () =>
                {
                    // Nothing staged means nothing to write.
                    if (pending == null) return;
                    // Writes the saved setting only. Active keeps its value until the next game
                    // start.
                    Setting.Value = (bool)pending;
                    pending = null;
                    Plugin.Log.LogWarning("Souls Combat Only turned " + (Setting.Value ? "ON" : "OFF") + " (applies on the next game start).");
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Restart the game to apply Souls Combat Only");
                });
            confirm.Indent = true;
            // Confirm and Cancel show only while a change is staged.
            confirm.Active = () => pending != null;
            var cancel = p.Button("Cancel", "Leaves Souls Combat Only as it was.", "Cancel", () => pending = null);
            cancel.Indent = true;
            cancel.Active = () => pending != null;
        }
    }
}
