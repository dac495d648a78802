using System.Collections.Generic;
using System.Linq;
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
        public static readonly List<Def> All = new List<Def>
        {
            new Def { Id = "wolves", Name = "Lone Wolf Ashes", Blurb = "Three spirit wolves hunt beside you.", Eitr = 30f, Life = 60f, Cooldown = 600f },
            new Def { Id = "mimic", Name = "Mimic Veil", Blurb = "A mimic of you, in your gear, fights as you do.", Eitr = 60f, Life = 90f, Cooldown = 900f },
        };
        public static string Worn => SoulsData.GetString("Spirit") ?? "";
        public static bool Owns(string id) => Owned().Contains(id);
        public static Def Find(string id) => All.Find(d => d.Id == id);
        public static List<string> Owned() => (SoulsData.GetString("Spirits") ?? "").Split(',').Where(s => s != "").ToList();
        public static void Wear(string id) => SoulsData.SetString("Spirit", id);

        public static void Unlock(string id)
        {
            var owned = Owned();
            if (!owned.Contains(id)) SoulsData.SetString("Spirits", string.Join(",", owned.Append(id)));
        }

        // Plain: the Calling Bell item and the traders' spirit stock are prefab work with models the stand-in
        // host doesn't have.
        public static void Register() { }

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Spirits", "Summons", true, "Spirits and the Calling Bell.");
        }
    }
}
