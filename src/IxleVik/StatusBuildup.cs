using System.Collections.Generic;
using BepInEx.Configuration;

namespace IxleVik
{
    /// <summary>Elden Ring status meters on creatures and the player.</summary>
    public static class StatusBuildup
    {
        public class Meter
        {
            public float[] Value = new float[6];
        }

        public static Meter PlayerMeter = new Meter();
        public static readonly Dictionary<Character, Meter> Meters = new Dictionary<Character, Meter>();
        public static void BindNew(ConfigFile c) { }
    }

    /// <summary>A timed speed factor.</summary>
    public static class Slow
    {
        public static void Apply(Character target, float speedMult, float seconds, string label) { }
    }
}
