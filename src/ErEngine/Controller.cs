using UnityEngine;

namespace ErEngine
{
    /// <summary>The local player's engine: owns the sim and ticks it.</summary>
    public class Controller : MonoBehaviour
    {
        public static Controller Local;
        public bool Active { get; private set; }
        public Sim.Player Sim { get; private set; }
    }

    /// <summary>When the dodge comes out.</summary>
    public enum DodgeTrigger { Release, Press }

    /// <summary>The config manager's drawer for input bindings.</summary>
    public static class InputDrawer
    {
        public static object For(bool gamepad) => new ConfigurationManagerAttributes();
    }
}
