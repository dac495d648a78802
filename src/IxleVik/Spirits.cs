using System.Collections.Generic;
using BepInEx.Configuration;

namespace IxleVik
{
    /// <summary>Spirits the Calling Bell calls: owned and worn on this character.</summary>
    public static class Spirits
    {
        public class Def
        {
            public string Id, Name, Blurb;
            public float Eitr, Life, Cooldown;
        }

        public static ConfigEntry<bool> Enabled;
        public static bool On => Enabled != null && Enabled.Value;
        public static readonly List<Def> All = new List<Def>();
        public static string Worn => SoulsData.GetString("Spirit") ?? "";
        public static bool Owns(string id) => false;
        public static Def Find(string id) => All.Find(d => d.Id == id);
        public static List<string> Owned() => new List<string>();
        public static void Wear(string id) { }
        public static void Register() { }

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Spirits", "Summons", true, "Spirits and the Calling Bell.");
        }
    }
}
