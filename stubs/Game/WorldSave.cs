// Stand-in for the game's world file (the game can't be had here): the world's global keys, among them its own
// modifiers (such as "enemydamage 200", in percent) and the bosses defeated, as JSON.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public class World
{
    public List<string> GlobalKeys { get; set; } = new List<string>();

    // A world with no file yet is a new one, without modifiers.
    public static World Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<World>(File.ReadAllText(path)) ?? new World() : new World();
}
