// Plain stand-ins: GraceGuide, StatusHud, TitleLogo, BuildupFx and DungeonRespawn. The first four only draw
// (motes, bars, the title logo) and the last refills dungeons across the world; neither a renderer nor the game's
// world is here, so they bind the settings the pages read and do no more.
using BepInEx.Configuration;
using UnityEngine;

namespace IxleVik
{
    public class GraceGuide : MonoBehaviour { }

    public class StatusHud : MonoBehaviour { }

    public class TitleLogo : MonoBehaviour
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Glow;
        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Title screen", "IxleVik logo", true, "The title screen shows the IxleVik logo in place of Valheim's.");
            Glow = c.Bind("Title screen", "Logo glow", 0.35f, "How strongly the logo glows (0 = none).");
        }
    }

    public static class BuildupFx
    {
        public static ConfigEntry<bool> Ease, Glow, Burst;
        public static void Bind(ConfigFile c)
        {
            Ease = c.Bind("Status buildup bars", "Smooth bars", true, "Buildup bars glide as they build and drain instead of stepping.");
            Glow = c.Bind("Status buildup bars", "Near-full glow", true, "A bar above 80% glows in its status colour.");
            Burst = c.Bind("Status buildup bars", "Burst on proc", true, "When a bar fills, it bursts bright and drains away quickly.");
        }
    }

    public static class DungeonRespawn
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> Days;
        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Dungeons", "Respawning dungeons", false, "Every few in-game days a dungeon fills up again.");
            Days = c.Bind("Dungeons", "Days between respawns", 10, "In-game days before a dungeon fills up again.");
        }
    }
}
