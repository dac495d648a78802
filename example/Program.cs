// The start: does the game's part in loading the plug-in, in the stand-in host (stubs/), and no more.
// Usage: dotnet run --project example [folder] [--pov] [--eldenheim]
//   folder       where BepInEx's config and the character save go (default ./run)
//   --pov        a Path of Valheiman plug-in is present
//   --eldenheim  the Eldenheim stand-in plug-in is loaded first
// Then each input line: a console command, `tick N` (N frames of 1/50 s), `set Section/Key value`, or `quit`.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

var folder = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "run";
Paths.SetRoot(folder);
var host = new GameObject("BepInEx_Manager");
if (args.Contains("--pov"))
    Chainloader.PluginInfos[IxleVik.CombatOnly.PovGuid] = new PluginInfo { Metadata = new BepInPlugin(IxleVik.CombatOnly.PovGuid, "Path of Valheiman", "1.0.0") };
if (args.Contains("--eldenheim")) Chainloader.Load(typeof(Eldenheim.Plugin), host);
Chainloader.Load(typeof(IxleVik.Plugin), host);

var game = Game.Create(Path.Combine(folder, "characters", "player.json"));
PrefabManager.InvokeOnVanillaPrefabsAvailable();
game.SpawnPlayer(new Vector3(0f, 30f, 0f));

string line;
while ((line = System.Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line == "quit") break;
    var words = line.Split(' ', 3);
    if (words[0] == "tick")
    {
        int n = words.Length > 1 && int.TryParse(words[1], out int k) ? k : 1;
        for (int i = 0; i < n; i++) PlayerLoop.Frame(0.02f);
    }
    else if (words[0] == "set")
    {
        // Keys have spaces too: the value starts after the longest "Section/Key" that names a setting.
        var rest = line.Substring(4);
        var config = IxleVik.Plugin.Instance.Config;
        ConfigDefinition def = null;
        int at = -1;
        for (int i = rest.IndexOf(' '); i > 0; i = rest.IndexOf(' ', i + 1))
        {
            var key = rest.Substring(0, i).Split('/', 2);
            if (key.Length == 2 && config.ContainsKey(new ConfigDefinition(key[0], key[1]))) { def = new ConfigDefinition(key[0], key[1]); at = i; }
        }
        if (def != null) config[def].SetSerializedValue(rest.Substring(at + 1));
        else System.Console.WriteLine("No setting in: " + rest);
    }
    else Console.instance.TryRunCommand(line);
}
Game.instance.SavePlayerProfile(false);
