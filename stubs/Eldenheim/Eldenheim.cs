// Stand-in for the optional combat plug-in Eldenheim (com.gargantua.eldenheim), which can't be had here:
// only what IxleVik looks up by reflection, doing the plain work its names say.
using BepInEx;
using BepInEx.Configuration;

namespace Eldenheim
{
    [BepInPlugin("com.gargantua.eldenheim", "Eldenheim", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => Settings.Enabled = Config.Bind("General", "Enabled", true, "Eldenheim runs the combat.");

        // the local player gets a controller while Eldenheim runs, stepped each frame
        private void Update()
        {
            var p = Player.m_localPlayer;
            Controller.Local = Settings.Enabled.Value && p != null ? Controller.Local ?? new Controller() : null;
            Controller.Local?.Tick(p);
        }
    }

    public class Sim
    {
        public enum LoadKind { Light, Medium, Heavy }
        public LoadKind Load = LoadKind.Medium;
    }

    public class Controller
    {
        public static Controller Local;
        public Sim Sim { get; } = new Sim();

        // Eldenheim's moves own the body: an emote (a sit too) ends
        public void Tick(Player p) => p.m_sitting = false;

        /// <summary>The Elden Ring class a weapon plays, by its type.</summary>
        public static string ClassOf(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            switch (item.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords: return "Longsword";
                case Skills.SkillType.Knives: return "Dagger";
                case Skills.SkillType.Clubs: return "Morning Star";
                case Skills.SkillType.Axes: return "Hand Axe";
                case Skills.SkillType.Polearms: return "Halberd";
                case Skills.SkillType.Spears: return "Smithscript Spear";
                case Skills.SkillType.Unarmed: return "Claw";
                default: return null;
            }
        }
    }

    public static class Settings
    {
        public static int MovesetVersion;
        public static ConfigEntry<bool> Enabled;
    }
}
