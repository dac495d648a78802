using Jotunn.Entities;

namespace IxleVik
{
    public class RunesCommand : ConsoleCommand
    {
        public override string Name => "runes";
        public override string Help => "runes <n>: add runes";
        public override void Run(string[] args) { }
    }

    public class CraftRunesCommand : ConsoleCommand
    {
        public override string Name => "craftrunes";
        public override string Help => "craftrunes <n>: add craft runes";
        public override void Run(string[] args) { }
    }

    public class SpiritCommand : ConsoleCommand
    {
        public override string Name => "spirit";
        public override string Help => "spirit <id>: unlock a spirit (no id: list them)";
        public override void Run(string[] args) { }
    }

    public class MimicCommand : ConsoleCommand
    {
        public override string Name => "mimic";
        public override string Help => "mimic: unlock the Mimic Veil";
        public override void Run(string[] args) { }
    }
}
