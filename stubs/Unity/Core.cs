// Stand-in for UnityEngine (Unity can't be had here): a plain GameObject/component model and a frame loop.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        // Keyed by reference so MemberwiseClone copies still get their own id.
        static readonly ConditionalWeakTable<Object, object> s_ids = new ConditionalWeakTable<Object, object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => (int)s_ids.GetValue(this, _ => ++s_nextId);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // The engine's "fake null": a destroyed object compares equal to null.
        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object x && this == x;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>Every live component of that type on an active object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in GameObject.s_live.ToArray())
                if (go.activeInHierarchy) list.AddRange(go.GetComponents<T>());
            return list.ToArray();
        }

        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            // Destruction takes effect at once here, OnDestroy included, with no OnDisable first.
            // Unity defers destruction to the end of the current frame, so the object stays usable
            // until then.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform))
            {
                if (c.m_awoken) CallMessage(c, "OnDestroy");
                c.m_destroyed = true;
                c.gameObject?.m_components.Remove(c);
            }
            else obj.m_destroyed = true;
        }

        /// <summary>A copy of a prefab (or of an object in the world) with its children and components, in the world
        /// and awake: the game's prefabs are assets whose components never woke, the copy's do.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Awake runs inside this copy step, before the position and rotation are set, so Awake
            // sees the original's place. Unity's Instantiate places the copy first, so Awake sees
            // the given position.
            T copy = Instantiate(original);
            Transform t = copy is GameObject go ? go.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Only game objects and components are copied");
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(null, map);
            foreach (Object o in map.Values) if (o is Component c && !(c is Transform)) Remap(c, map);
            // The copy's root is always made active here, even from an inactive original. In Unity
            // the copy keeps the original's activeSelf, and an inactive copy does not wake.
            copy.m_active = true;
            if (copy.activeInHierarchy) copy.Wake();
            return (T)map[original];
        }

        // As Unity does: references to objects inside the copied tree point at their copies, and the component's
        // own data (lists, arrays, nested classes) is copied deep; what has a Clone of its own (an item's data) uses it.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Every instance field is carried over here, private and non-serialized ones included,
            // and dictionary contents too. Unity's Instantiate carries over only serialized
            // fields, leaves the rest at their initializer values and does not serialize
            // dictionaries.
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) f.SetValue(c, Copy(f.GetValue(c), map, 0));
        }

        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsValueType || depth > 6) return v;
            if (v is Object o) return map.TryGetValue(o, out Object mine) ? mine : o;
            if (v is Array a)
            {
                var arr = (Array)a.Clone();
                for (int i = 0; i < arr.Length; i++) arr.SetValue(Copy(arr.GetValue(i), map, depth + 1), i);
                return arr;
            }
            Type type = v.GetType();
            if (v is System.Collections.IList list)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (object e in list) copy.Add(Copy(e, map, depth + 1));
                return copy;
            }
            if (v is System.Collections.IDictionary dict) return Activator.CreateInstance(type, dict);
            if (type.GetMethod("Clone", Type.EmptyTypes) is MethodInfo clone && type.IsAssignableFrom(clone.ReturnType)) return clone.Invoke(v, null);
            object mineData = MemberwiseCopyOf(v);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) f.SetValue(mineData, Copy(f.GetValue(mineData), map, depth + 1));
            return mineData;
        }

        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object MemberwiseCopyOf(object v) => s_memberwise.Invoke(v, null);

        // Most-derived parameterless instance method of that name, any access.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out MethodInfo found)) return found;
                MethodInfo m = null;
                for (Type t = type; t != null && m == null && t != typeof(Object); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_messages[(type, name)] = m;
            }
        }

        // Invokes through MethodInfo (so Harmony patches run); an exception is printed, as the engine logs it.
        internal static void CallMessage(Object target, string name)
        {
            MethodInfo m = FindMessage(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine("Exception in " + target.GetType().Name + "." + name + ": " + e.InnerException);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        internal bool m_awoken;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public override string name { get => m_go?.name; set { if (m_go != null) m_go.name = value; } }
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag, so changing it sends no OnEnable or OnDisable, unlike Unity.
        /// PlayerLoop still skips disabled behaviours.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T so = (T)Activator.CreateInstance(typeof(T), true);
            // Only Awake is sent here, while Unity sends OnEnable right after it.
            CallMessage(so, "Awake");
            return so;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.m_go = this;
            m_components.Add(transform);
            s_live.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable is sent here. Unity sends them to enabled behaviours as the
            // object turns on or off.
            m_active = value;
            if (activeInHierarchy) Wake();
        }

        // Runs Awake on every not yet awoken component of this active object and its active children.
        internal void Wake()
        {
            foreach (Component c in m_components.ToArray())
                if (!c.m_awoken && !c.m_destroyed) { c.m_awoken = true; CallMessage(c, "Awake"); }
            for (int i = 0; i < transform.childCount; i++)
                if (transform.GetChild(i).gameObject.activeSelf) transform.GetChild(i).gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            c.m_go = this;
            m_components.Add(c);
            // Unity also sends OnEnable here to an enabled behaviour, but this stub sends only
            // Awake.
            if (activeInHierarchy) { c.m_awoken = true; CallMessage(c, "Awake"); }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(list, includeInactive);
        }

        // A copy of this object and its children, not yet awake; map takes every original to its copy.
        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name) { layer = layer, m_active = parent == null || m_active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            if (parent != null) { copy.transform.m_parent = parent; parent.m_children.Add(copy.transform); }
            foreach (Component c in m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var mine = (Component)MemberwiseCopyOf(c);
                mine.m_go = copy;
                mine.m_awoken = false;
                if (mine is MonoBehaviour mb) mb.m_started = false;
                copy.m_components.Add(mine);
                map[c] = mine;
            }
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.CopyTree(copy.transform, map);
            return copy;
        }

        internal void DestroyTree()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform) && c.m_awoken) CallMessage(c, "OnDestroy"); // only ever-awoken ones, as the engine does
            foreach (Component c in m_components) c.m_destroyed = true;
            m_destroyed = true;
            transform.parent?.m_children.Remove(transform);
            s_live.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        // World values compose with the parent's: position = parent.position + parent.rotation * localPosition.
        public Vector3 position
        {
            // There is no scale here, so children never inherit one. Unity's world position also
            // multiplies by the parent's lossyScale.
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            for (Transform t = newParent; t != null; t = t.m_parent)
                if (t == this) throw new InvalidOperationException("SetParent would make a cycle");
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (gameObject.activeInHierarchy) gameObject.Wake();
        }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }
        // A direct child by name ("a/b" walks down).
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.m_children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    }

    // Stand-in only: drives the per-frame messages the engine would send.
    public static class PlayerLoop
    {
        public static void Frame(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.Advance(dt);
            Time.frameCount++;
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_live.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_components) if (c is MonoBehaviour mb && mb.enabled) list.Add(mb);
            foreach (MonoBehaviour mb in list)
                if (Runs(mb) && !mb.m_started) { mb.m_started = true; Object.CallMessage(mb, "Start"); }
            // FixedUpdate runs exactly once per frame whatever dt is, and no LateUpdate follows
            // Update. Unity runs FixedUpdate zero or more times per frame according to
            // fixedDeltaTime, then LateUpdate.
            foreach (MonoBehaviour mb in list) if (Runs(mb)) Object.CallMessage(mb, "FixedUpdate");
            foreach (MonoBehaviour mb in list) if (Runs(mb)) Object.CallMessage(mb, "Update");
            Input.EndFrame();
        }
        static bool Runs(MonoBehaviour mb) => mb && mb.enabled && mb.gameObject.activeInHierarchy;

        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_live.ToArray()) Object.Destroy(go);
            GameObject.s_live.Clear();
            Time.time = 0f;
            Time.deltaTime = 0.02f;
            Time.frameCount = 0;
            Input.Clear();
        }
    }

    public static class Time
    {
        // Kept in double, as Unity keeps its clock, so many small frames add up without drift.
        static double s_time;
        /// <summary>
        /// The clock is settable here, so tests and Reset can move it. In Unity, time and deltaTime
        /// are read-only.
        /// </summary>
        public static float time { get => (float)s_time; set => s_time = value; }
        internal static void Advance(float dt) => s_time += dt;
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    public static class Random
    {
        static System.Random s_rng = new System.Random();
        public static void InitState(int seed) => s_rng = new System.Random(seed);
        public static int Range(int min, int maxExclusive) => min < maxExclusive ? s_rng.Next(min, maxExclusive) : min;
        /// <summary>
        /// This never returns max, since NextDouble stays below 1, whereas Unity's float Range
        /// includes max. A given seed also yields a different sequence from Unity's generator.
        /// </summary>
        public static float Range(float min, float max) => min + (float)s_rng.NextDouble() * (max - min);
        public static float value => (float)s_rng.NextDouble();
    }

    // Stand-in key state: tests press and release keys; "down"/"up" last until the end of the frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode k) => s_held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => s_up.Contains(k);
        public static void Press(KeyCode k) { if (s_held.Add(k)) s_down.Add(k); }
        public static void Release(KeyCode k) { if (s_held.Remove(k)) s_up.Add(k); }
        // The mouse's movement this frame, in pixels: a driver moves it, the game reads it through ZInput.
        internal static Vector2 s_mouseDelta;
        public static void MoveMouse(Vector2 delta) => s_mouseDelta += delta;
        internal static void EndFrame() { s_down.Clear(); s_up.Clear(); s_mouseDelta = Vector2.zero; }
        internal static void Clear() { s_held.Clear(); EndFrame(); }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, CapsLock,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output with a prefix, while Unity writes them to its own log and
        /// console.
        /// </summary>
        public static void Log(object message) => System.Console.WriteLine("[Debug] " + message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
    }
}
