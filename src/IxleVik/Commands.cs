/*
 * Console commands: two add to a rune count through one shared helper, and two unlock spirits by
 * id, with mimic always unlocking the fixed id "mimic". Each checks SoulsData.Ensure first and
 * only prints "No character loaded." when that fails.
 */
using System.Globalization;
using Jotunn.Entities;

namespace IxleVik
{
    public class RunesCommand : ConsoleCommand
    {
        public override string Name => "runes";
        public override string Help => "runes <n>: add runes";
        /// <summary>
        /// The delegates keep Add the same for both rune kinds: add changes the count, and held
        /// reads the total back for the message.
        /// </summary>
        public override void Run(string[] args) => Add(args, Help, "Runes", SoulsData.AddRunes, () => SoulsData.Runes);

        // Shared by runes and craftrunes: dev helpers, so a negative n takes runes away.
        internal static void Add(string[] args, string help, string what, System.Action<long> add, System.Func<long> held)
        {
            if (!SoulsData.Ensure()) { Console.instance.Print("No character loaded."); return; }
            // Parsing uses the invariant culture and the plain integer style, so "1,000" or "1e3"
            // fails and prints the help. Any words after the first are ignored.
            if (args.Length < 1 || !long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
            {
                Console.instance.Print(help);
                return;
            }
            add(n);
            // N0 in the invariant culture prints 3500 as "3,500".
            Console.instance.Print($"{what}: {held().ToString("N0", CultureInfo.InvariantCulture)}");
        }
    }

    public class CraftRunesCommand : ConsoleCommand
    {
        public override string Name => "craftrunes";
        public override string Help => "craftrunes <n>: add craft runes";
        public override void Run(string[] args) => RunesCommand.Add(args, Help, "Craft runes", SoulsData.AddCraftRunes, () => SoulsData.CraftRunes);
    }

    public class SpiritCommand : ConsoleCommand
    {
        public override string Name => "spirit";
        public override string Help => "spirit <id>: unlock a spirit (no id: list them)";

        public override void Run(string[] args)
        {
            if (!SoulsData.Ensure()) { Console.instance.Print("No character loaded."); return; }
            if (args.Length == 0)
            {
                // The marks come from Spirits.Owns and Spirits.Worn separately, so one line may
                // show both.
                foreach (var d in Spirits.All)
                    Console.instance.Print($"{d.Id} - {d.Name}{(Spirits.Owns(d.Id) ? " (owned)" : "")}{(Spirits.Worn == d.Id ? " (worn)" : "")}");
                return;
            }
            Unlock(args[0]);
        }

        internal static void Unlock(string id)
        {
            var def = Spirits.Find(id);
            // An unknown id returns here, so Spirits.Unlock only ever gets an id that Find
            // resolved.
            if (def == null) { Console.instance.Print("Unknown spirit: " + id); return; }
            Spirits.Unlock(id);
            Console.instance.Print(def.Name + " unlocked.");
        }
    }

    public class MimicCommand : ConsoleCommand
    {
        public override string Name => "mimic";
        public override string Help => "mimic: unlock the Mimic Veil";
        public override void Run(string[] args)
        {
            if (!SoulsData.Ensure()) { Console.instance.Print("No character loaded."); return; }
            SpiritCommand.Unlock("mimic");
        }
    }
}
