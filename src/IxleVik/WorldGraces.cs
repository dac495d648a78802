using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Graces across the world. The spawner is a plain stand-in: placing graces on every island, every
    /// Spacing metres and beside each trader needs the game's whole world generation, which isn't here, so
    /// this component spawns nothing. NameFor and the graces' map pins are real.
    /// </summary>
    public class WorldGraces : MonoBehaviour
    {
        private readonly List<Minimap.PinData> pins = new List<Minimap.PinData>();
        private Minimap pinnedOn;
        private string pinnedGraces;
        private GraceMapNames pinnedNames;

        /// <summary>Each discovered grace has a pin on the big map named as Map names says: made again when a grace
        /// is discovered, the setting changes or another character or world comes.</summary>
        private void Update()
        {
            var map = Minimap.instance;
            string graces = SoulsData.GetString("Graces");
            if (map == null || map == pinnedOn && graces == pinnedGraces && Plugin.MapNames.Value == pinnedNames) return;
            if (map == pinnedOn) foreach (var pin in pins) map.RemovePin(pin);
            pins.Clear();
            foreach (var g in SoulsData.DiscoveredGraces()) pins.Add(map.AddPin(g, Minimap.PinType.Icon4, NameFor(g), false, false));
            pinnedOn = map;
            pinnedGraces = graces;
            pinnedNames = Plugin.MapNames.Value;
        }

        /// <summary>A grace's shown name: its land, unless Map names hides names (graces can't be renamed
        /// here, so RenamedOnly shows none).</summary>
        public static string NameFor(Vector3 gracePos)
        {
            if (Plugin.MapNames.Value != GraceMapNames.HoverOnly || WorldGenerator.instance == null) return "Site of Grace";
            var biome = WorldGenerator.instance.GetBiome(gracePos.x, gracePos.z);
            return "Site of Grace, " + Regex.Replace(biome.ToString(), "(\\B[A-Z])", " $1");
        }
    }

    public class GracesCommand : ConsoleCommand
    {
        public override string Name => "graces";
        public override string Help => "graces: list the graces you discovered";

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var here = p.transform.position;
            var all = SoulsData.DiscoveredGraces().OrderBy(g => (g - here).sqrMagnitude).ToList();
            if (all.Count == 0) Console.instance.Print("No graces discovered yet");
            foreach (var g in all) Console.instance.Print($"{WorldGraces.NameFor(g)}: {Vector3.Distance(g, here):0} m ({g.x:0}, {g.z:0})");
        }
    }
}
