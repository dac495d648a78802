using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// The local character's IxleVik data, kept in the character save (Player.m_customData) under
    /// "IxleVik.&lt;name&gt;" keys, so it travels with the character and not with the world.
    /// </summary>
    public static class SoulsData
    {
        private const string Prefix = "IxleVik.";
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>Set by every write; the autosave clears it once it has saved.</summary>
        public static bool Dirty;

        private static Dictionary<string, string> Data => Player.m_localPlayer?.m_customData;

        /// <summary>False while there is no local character to read or write.</summary>
        public static bool Ensure() => Data != null;

        public static string GetString(string key) => Data != null && Data.TryGetValue(Prefix + key, out var v) ? v : null;

        public static void SetString(string key, string v)
        {
            var d = Data;
            if (d == null) return;
            d[Prefix + key] = v ?? "";
            Dirty = true;
        }

        public static int GetInt(string key) => int.TryParse(GetString(key), NumberStyles.Integer, Ci, out int v) ? v : 0;
        public static void SetInt(string key, int v) => SetString(key, v.ToString(Ci));
        public static long GetLong(string key) => long.TryParse(GetString(key), NumberStyles.Integer, Ci, out long v) ? v : 0L;
        public static void SetLong(string key, long v) => SetString(key, v.ToString(Ci));

        public static long Runes => GetLong("Runes");
        public static long CraftRunes => GetLong("CraftRunes");
        public static void AddRunes(long n) => SetLong("Runes", System.Math.Max(0L, Runes + n));
        public static void AddCraftRunes(long n) => SetLong("CraftRunes", System.Math.Max(0L, CraftRunes + n));

        public static bool SpendRunes(long cost) => Spend("Runes", cost);
        public static bool SpendCraftRunes(long cost) => Spend("CraftRunes", cost);

        /// <summary>Pays the whole cost or nothing.</summary>
        private static bool Spend(string key, long cost)
        {
            long held = GetLong(key);
            if (!Ensure() || cost < 0 || cost > held) return false;
            SetLong(key, held - cost);
            return true;
        }

        // Stats start at 10 each, craft skills at 0, in Stat / CraftSkill order.
        private static int[] Values(string key, int start)
        {
            var v = Enumerable.Repeat(start, 7).ToArray();
            var s = GetString(key);
            if (string.IsNullOrEmpty(s)) return v;
            var parts = s.Split(',');
            for (int i = 0; i < v.Length && i < parts.Length; i++)
                if (int.TryParse(parts[i], NumberStyles.Integer, Ci, out int n)) v[i] = n;
            return v;
        }

        public static int[] StatValues => Values("Stats", 10);
        public static int[] CraftValues => Values("Craft", 0);
        public static void SetStats(int[] values) => SetString("Stats", string.Join(",", values));
        public static void SetCraftValues(int[] values) => SetString("Craft", string.Join(",", values));

        /// <summary>1 plus every point bought above the starting 10s.</summary>
        public static int Level => 1 + StatValues.Sum(v => Mathf.Max(0, v - 10));
        public static int CraftLevel => CraftValues.Sum();

        public static int FlaskEitrShare => GetInt("FlaskEitrShare");
        public static void SetFlaskEitrShare(int share) => SetInt("FlaskEitrShare", share);
        public static int FlaskPotencyUps => GetInt("FlaskPotencyUps");
        public static int GoldenSeeds => GetInt("GoldenSeeds");

        /// <summary>A place as the data keeps it: "x,y,z".</summary>
        internal static string Text(Vector3 v) => string.Format(Ci, "{0},{1},{2}", v.x, v.y, v.z);

        internal static Vector3? Place(string s)
        {
            var p = (s ?? "").Split(',');
            return p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, Ci, out float x) &&
                float.TryParse(p[1], NumberStyles.Float, Ci, out float y) && float.TryParse(p[2], NumberStyles.Float, Ci, out float z)
                ? new Vector3(x, y, z) : (Vector3?)null;
        }

        /// <summary>Graces rested at or touched, as places joined by ';'.</summary>
        public static IEnumerable<Vector3> DiscoveredGraces()
        {
            var s = GetString("Graces");
            if (string.IsNullOrEmpty(s)) yield break;
            foreach (var g in s.Split(';'))
                if (Place(g) is Vector3 v) yield return v;
        }

        /// <summary>False when a grace within 1 m is already known.</summary>
        public static bool DiscoverGrace(Vector3 pos)
        {
            var all = DiscoveredGraces().ToList();
            if (all.Any(g => Vector3.Distance(g, pos) < 1f)) return false;
            all.Add(pos);
            SetString("Graces", string.Join(";", all.Select(Text)));
            return true;
        }
    }
}
