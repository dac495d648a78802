/*
 * Turns a world position into a talisman scroll id, and when a scroll is read it either teaches a
 * talisman or turns into Rune Arcs. Biomes come from WorldGenerator, with DeepNorth folded into
 * AshLands, and a biome without talismans borrows the pool of an earlier biome in Order. Learned
 * ids are stored as one comma-joined string in SoulsData under FoundKey. Found rebuilds that set
 * on every call, and MarkFound writes it back only when an id is new. A talisman counts as owned
 * if it is in that set or Talismans.Has reports it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IxleVik
{
    public static class TalismanScrolls
    {
        private const string FoundKey = "TalismansFound";
        /// <summary>
        /// Fallbacks walk this array backwards, so Meadows is the last resort and biomes missing
        /// from it get no pool at all.
        /// </summary>
        public static readonly Heightmap.Biome[] Order =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands
        };

        public static string BiomeName(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.Mountain: return "Mountains";
                case Heightmap.Biome.AshLands: return "Ashlands";
                default: return b.ToString();
            }
        }

        public static string IdFor(Heightmap.Biome b) => "RS_TalismanScroll_" + b;
        /// <summary>
        /// Strips the seven-character "RS_Tal_" prefix, so "RS_Tal_X" gives "RS_Scroll_X"; other
        /// ids are appended whole.
        /// </summary>
        public static string IdFor(Talismans.Def d) => "RS_Scroll_" + (d.Id.StartsWith("RS_Tal_") ? d.Id.Substring(7) : d.Id);
        public static string NameFor(Talismans.Def d) => d.Name + " Scroll";
        public static string PickAt(Vector3 pos)
        {
            var pool = PoolFor(BiomeAt(pos));
            if (pool.Count == 0) return null;
            // The roll from 0 to 99 is walked against cumulative TierOdds. With odds {60,30,10}
            // and a roll of 75, acc reaches 60 (no match) and then 90, so the tier is 1.
            var roll = Random.Range(0, 100);
            var tier = 0;
            var acc = 0;
            while (tier < Talismans.TierOdds.Length) { acc += Talismans.TierOdds[tier]; if (roll < acc) break; tier++; }
            // If TierOdds sums to less than the roll, the loop leaves tier equal to the array
            // length, and this pulls it back to the top tier.
            tier = Mathf.Min(tier, Talismans.TierOdds.Length - 1);
            // Searches the rolled tier first, then lower tiers, then higher ones. A roll of 2 with
            // four tiers tries 2, 1, 0, 3.
            foreach (var t in TierSearch(tier))
            {
                var candidates = pool.Where(d => (int)d.Tier == t).ToList();
                if (candidates.Count > 0) return IdFor(candidates[Random.Range(0, candidates.Count)]);
            }
            // Reached only when no def's tier lies inside the TierOdds range.
            return IdFor(pool[Random.Range(0, pool.Count)]);
        }
        private static IEnumerable<int> TierSearch(int t)
        {
            for (var i = t; i >= 0; i--) yield return i;
            for (var i = t + 1; i < Talismans.TierOdds.Length; i++) yield return i;
        }
        private static Heightmap.Biome BiomeAt(Vector3 pos)
        {
            // Without a WorldGenerator instance, the position counts as Meadows.
            var b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos.x, pos.z) : Heightmap.Biome.Meadows;
            return b == Heightmap.Biome.DeepNorth ? Heightmap.Biome.AshLands : b;
        }
        // A biome with no talismans of its own takes the pool of the nearest biome before it in Order.
        public static List<Talismans.Def> PoolFor(Heightmap.Biome b)
        {
            // A biome not in Order gives -1, so the loop is skipped and the list is empty.
            var i = System.Array.IndexOf(Order, b);
            while (i >= 0) { var pool = Pool(Order[i]).ToList(); if (pool.Count > 0) return pool; i--; }
            return new List<Talismans.Def>();
        }
        public static string ReadNamed(Player p, string talismanId, out string caption, out string name, out string effect)
        {
            var d = Talismans.Find(talismanId);
            if (d == null)
            {
                caption = "Faded scroll"; name = "Unreadable"; effect = "";
                return "The scroll is unreadable.";
            }
            name = d.Name; effect = d.Full;
            // An owned talisman is not marked again. Instead the scroll pays TierArcs for its
            // tier, giving one Rune Arc per call.
            if (Owned(p, d.Id, Found()))
            {
                var arcs = Talismans.TierArcs[(int)d.Tier];
                for (var k = 0; k < arcs; k++) SoulsItems.Give(p, SoulsItems.RuneArc, 1);
                Plugin.Log.LogInfo($"Talisman Scroll: {d.Name} already owned, gave {arcs} Rune Arc(s)");
                var what = arcs == 1 ? "a Rune Arc" : $"{arcs} Rune Arcs";
                caption = "Talisman already owned"; name = d.ColoredName; effect = $"The scroll crumbles into {what}.";
                return $"Talisman already owned: {d.ColoredName}\n<size=70%>The scroll crumbles into {what}.</size>";
            }
            MarkFound(d.Id);
            Plugin.Log.LogInfo($"Talisman Scroll: learned {d.Name} ({d.TierName})");
            caption = Talismans.Colored(d.Tier, d.TierName) + " talisman learned"; name = d.ColoredName;
            return $"You learned {d.ColoredName}\n<size=70%>{d.Full}</size>";
        }
        public static string IdAt(Vector3 pos)
        {
            var b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos.x, pos.z) : Heightmap.Biome.Meadows;
            if (b == Heightmap.Biome.DeepNorth) b = Heightmap.Biome.AshLands;
            // Unlike PoolFor, which returns an empty pool, any biome outside Order maps to the
            // Meadows scroll here.
            if (System.Array.IndexOf(Order, b) < 0) b = Heightmap.Biome.Meadows;
            return IdFor(b);
        }
        public static IEnumerable<Talismans.Def> Pool(Heightmap.Biome b) => Talismans.All.Where(d => d.Pool == b);
        public static bool HasPool(Vector3 pos) => PoolFor(BiomeAt(pos)).Count > 0;
        public static HashSet<string> Found()
        {
            var stored = SoulsData.GetString(FoundKey);
            // A missing or empty store gives an empty set, and repeated ids collapse.
            return new HashSet<string>(string.IsNullOrEmpty(stored) ? new string[0] : stored.Split(','));
        }
        public static void MarkFound(string id)
        {
            var found = Found();
            // Writes only when the id is new. The joined order follows the set's enumeration.
            if (found.Add(id)) SoulsData.SetString(FoundKey, string.Join(",", found));
        }
        private static bool Owned(Player p, string id, HashSet<string> found)
            => found.Contains(id) || Talismans.Has(id);
        public static string Read(Player p, Heightmap.Biome b)
            => Read(p, b, out _, out _, out _);
        /// <summary>
        /// Biome scrolls pick a random unowned talisman from the biome's pool, falling back to
        /// earlier biomes in Order. All three out values are set on both paths.
        /// </summary>
        public static string Read(Player p, Heightmap.Biome b, out string caption, out string name, out string effect)
        {
            var found = Found();
            // A biome not in Order gives -1, which skips the loop and goes straight to the Rune
            // Arc.
            var start = System.Array.IndexOf(Order, b);
            for (var i = start; i >= 0; i--)
            {
                var pool = Pool(Order[i]).Where(d => !Owned(p, d.Id, found)).ToList();
                if (pool.Count == 0) continue;
                var pick = pool[Random.Range(0, pool.Count)];
                MarkFound(pick.Id);
                Plugin.Log.LogInfo($"Talisman Scroll ({BiomeName(b)}): {pick.Name}{(i != start ? $" (from the {BiomeName(Order[i])} pool)" : "")}");
                caption = "Talisman learned"; name = pick.ColoredName; effect = pick.Full;
                return $"You learned {pick.ColoredName}\n<size=70%>{pick.Full}</size>";
            }
            // When everything reachable is owned, the scroll always pays a single Rune Arc
            // regardless of tier.
            SoulsItems.Give(p, SoulsItems.RuneArc, 1);
            Plugin.Log.LogInfo($"Talisman Scroll ({BiomeName(b)}): every talisman found, gave a Rune Arc");
            caption = "Every talisman found"; name = "Rune Arc"; effect = "The scroll crumbles into a Rune Arc.";
            return "You've found every talisman this scroll could hold.\nIt crumbles into a Rune Arc.";
        }
        public static void DevGiveAll()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Gives one per-talisman scroll for each talisman that has a pool.
            foreach (var d in Talismans.All) if (d.Pool != Heightmap.Biome.None) SoulsItems.Give(p, IdFor(d), 1);
        }
        /// <summary>
        /// Clears only the stored set. Talismans that Talismans.Has reports still count as owned.
        /// </summary>
        public static void DevResetFound() => SoulsData.SetString(FoundKey, "");
    }
}
