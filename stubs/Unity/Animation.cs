// Stand-in for UnityEngine (Unity can't be had here): an Animator that only keeps the state the tests set.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public AnimatorStateInfo(int fullPathHash, int tagHash, float normalizedTime)
        {
            this.fullPathHash = fullPathHash; this.tagHash = tagHash; this.normalizedTime = normalizedTime;
        }
        public int fullPathHash { get; }
        public int tagHash { get; }
        public float normalizedTime { get; }
    }

    public class Animator : Behaviour
    {
        // Stand-in state (layer 0 only): what the state machine would report.
        public AnimatorStateInfo Current, Next;
        public bool InTransition;
        readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        public readonly HashSet<int> Triggers = new HashSet<int>();

        public float speed { get; set; } = 1f;

        // Deterministic name hash (FNV-1a) so string and int parameter ids meet.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) { h ^= c; h *= 16777619; }
            return (int)h;
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f)
        {
            Current = new AnimatorStateInfo(stateNameHash, 0, normalizedTime);
            InTransition = false;
        }
        /// <summary>
        /// The state switches at once, with no blend over fixedTransitionDuration, and
        /// IsInTransition stays false. Unity fades over that time and reports a transition
        /// meanwhile.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => Play(stateHashName, 0, 0f);
        public bool IsInTransition(int layerIndex) => InTransition;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => Next;

        public void SetFloat(int id, float value) => m_floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        /// <summary>
        /// A trigger stays in Triggers until a test removes it, whereas Unity resets a trigger once
        /// a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => Triggers.Add(StringToHash(name));
    }
}
