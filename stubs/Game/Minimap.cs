// Stand-in for the game's map (the game can't be had here): whether the big map is open, the pins on it, and every
// explore interval the map pixels within the explore radius of the local player become explored.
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
    public static bool s_open;               // stand-in: a driver sets it
    public List<PinData> m_pins = new List<PinData>();

    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreInterval = 2f;
    public float m_exploreRadius = 100f;
    private bool[] m_explored;
    private float m_exploreTimer;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
    }

    public static bool IsOpen() => s_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateExplore(Time.deltaTime, Player.m_localPlayer);
    }

    private void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < m_exploreInterval) return;
        m_exploreTimer = 0f;
        Vector3 p = player.transform.position;
        int px = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2);
        int py = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2);
        int r = Mathf.CeilToInt(m_exploreRadius / m_pixelSize);
        for (int y = py - r; y <= py + r; y++)
            for (int x = px - r; x <= px + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && new Vector2(x - px, y - py).magnitude <= r) Explore(x, y);
    }

    // False when the pixel was already explored.
    private bool Explore(int x, int y)
    {
        if (m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        return true;
    }
}
