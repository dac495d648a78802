// Stand-in for the game's network layer (the game can't be had here): a local server, per-object key/value stores, synced animation and input mode.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;           // a local game is its own server

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
}

public struct ZDOID
{
    public static readonly ZDOID None = default;

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

// An object's networked data: a plain dictionary here.
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO(ZDOID uid) => m_uid = uid;

    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;

    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out var v) && v is long l ? l : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => m_values.TryGetValue(name, out var v) && v is Vector3 p ? p : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private static uint s_lastID;
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO(new ZDOID(1L, ++s_lastID));

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => true;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();   // the world's non-item prefabs (pieces)

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) =>
        m_prefabs.Find(p => p != null && p.name == name) ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null);
}

// Animator parameters as the game syncs them; kept here and handed on to an Animator when there is one.
public class ZSyncAnimation : MonoBehaviour
{
    public float m_speed = 1f;
    public string m_lastTrigger = "";
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetFloat(int hash, float value)
    {
        m_floats[hash] = value;
        if (m_animator != null) m_animator.SetFloat(hash, value);
    }

    public void SetFloat(string name, float value) => SetFloat(GetHash(name), value);
    public float GetFloat(int hash) => m_floats.TryGetValue(hash, out float v) ? v : 0f;
    public float GetFloat(string name) => GetFloat(GetHash(name));

    public void SetBool(int hash, bool value)
    {
        m_bools[hash] = value;
        if (m_animator != null) m_animator.SetBool(hash, value);
    }

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);
    public bool GetBool(int hash) => m_bools.TryGetValue(hash, out bool v) && v;

    public void SetTrigger(string name)
    {
        m_lastTrigger = name;
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetSpeed(float speed)
    {
        m_speed = speed;
        if (m_animator != null) m_animator.speed = speed;
    }
}

public static class ZInput
{
    public static bool s_gamepad;            // stand-in: true while a gamepad is the input

    public static bool IsGamepadActive() => s_gamepad;

    // The game's buttons on their default keys.
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1, ["Jump"] = KeyCode.Space,
        ["Run"] = KeyCode.LeftShift, ["Crouch"] = KeyCode.LeftControl, ["ToggleWalk"] = KeyCode.C, ["Use"] = KeyCode.E,
    };

    public static bool GetButton(string name) => !s_gamepad && s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => !s_gamepad && s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k);
}
