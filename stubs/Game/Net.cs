// Stand-in for the game's network layer (the game can't be had here): a local server, per-object key/value stores, synced animation and input mode.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;           // a local game is its own server

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
    }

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
    public int m_prefab;                     // the prefab name's stable hash
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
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
    public static ZDO m_initZDO;             // set by ZNetScene while it makes an object again for its saved ZDO
    private static uint s_lastID;
    private ZDO m_zdo;

    // A new object gets its ZDO in the world's store; an object made before any world, a loose one.
    private void Awake()
    {
        if (m_initZDO != null) m_zdo = m_initZDO;
        else if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
        else m_zdo = new ZDO(new ZDOID(1L, ++s_lastID));
        m_initZDO = null;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    // Unloading resets the ZDO first, so the world keeps it; any other end of the object (a kill, a pick-up, a
    // removal) ends its ZDO too, as the game's ZNetScene.Destroy does.
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances.Remove(m_zdo);
        if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
    }

    public void ResetZDO() => m_zdo = null;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => true;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();   // the world's non-item prefabs (pieces)
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();   // the loaded objects
    public float m_activeRange = 200f;       // metres around the local player within which the world's objects are loaded

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) =>
        m_prefabs.Find(p => p != null && p.name == name) ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null);

    public GameObject GetPrefab(int hash) =>
        m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash) ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null);

    // Objects farther than the active range from the local player are unloaded (their ZDOs stay in the world); saved
    // ones within it are made again from their prefabs.
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || ZDOMan.instance == null) return;
        Vector3 here = player.transform.position;
        foreach (var loaded in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZDO zdo = loaded.Key;
            zdo.m_position = loaded.Value.transform.position;   // as the game's ZSyncTransform keeps it
            zdo.m_rotation = loaded.Value.transform.rotation;
            if (Vector3.Distance(zdo.m_position, here) <= m_activeRange) continue;
            m_instances.Remove(zdo);
            loaded.Value.ResetZDO();
            Destroy(loaded.Value.gameObject);
        }
        foreach (ZDO zdo in ZDOMan.instance.GetZDOs())
        {
            GameObject prefab = GetPrefab(zdo.m_prefab);
            if (m_instances.ContainsKey(zdo) || prefab == null || Vector3.Distance(zdo.m_position, here) > m_activeRange) continue;
            ZNetView.m_initZDO = zdo;
            Instantiate(prefab, zdo.m_position, zdo.m_rotation);
        }
    }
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
    public static Vector2 GetMouseDelta() => Input.s_mouseDelta;   // the mouse's movement this frame, in pixels

    // The game's buttons on their default keys.
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1, ["Jump"] = KeyCode.Space,
        ["Run"] = KeyCode.LeftShift, ["Crouch"] = KeyCode.LeftControl, ["ToggleWalk"] = KeyCode.C, ["Use"] = KeyCode.E,
        ["Remove"] = KeyCode.Mouse2,
    };

    public static bool GetButton(string name) => !s_gamepad && s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => !s_gamepad && s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k);
}
