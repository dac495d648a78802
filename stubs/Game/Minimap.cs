// Stand-in for the game's minimap (the game can't be had here): whether the big map is open, and the pins on it.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    public static Minimap instance;
    public static bool s_open;               // stand-in: set by a driver
    public List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    public static bool IsOpen() => s_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
