using BepInEx.Configuration;
using Jotunn.Entities;

namespace IxleVik
{
    /// <summary>IxleVik's own items: Rune Arc, Golden Seed, Sacred Tear and the talisman scrolls.</summary>
    public static class SoulsItems
    {
        public static void BindConfig(ConfigFile c) { }
        public static void Register() { }
        public static void Give(Player p, string prefabName, int amount) { }
    }

    public class TalismanCommand : ConsoleCommand
    {
        public override string Name => "talisman";
        public override string Help => "talisman [all|reset]: list, give every scroll, or forget learned talismans";
        public override void Run(string[] args) { }
    }

    public class AffinityCommand : ConsoleCommand
    {
        public override string Name => "affinity";
        public override string Help => "affinity <blood|cold|poison|rot|none>: the held weapon's affinity";
        public override void Run(string[] args) { }
    }
}
