using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /// <summary>IxleVik's own items: Rune Arc, Golden Seed, Sacred Tear, the talisman scrolls, the Talisman Pouch and the
    /// Grafted Greatsword.</summary>
    public static class SoulsItems
    {
        public const string RuneArc = "RS_RuneArc";

        /// <summary>What using each of our consumables does; true when one is used up.</summary>
        private static readonly Dictionary<string, Func<Player, bool>> uses = new Dictionary<string, Func<Player, bool>>();

        // The items have no settings of their own: their drop chances are the "Drops" entries Plugin binds.
        public static void BindConfig(ConfigFile c) { }

        public static void Register()
        {
            var arc = AddItem(RuneArc, "Rune Arc", "Grants the Rune Blessing: +10% max health and +25% runes from kills until you die.", p =>
            {
                RuneBlessing.Set(true);
                RuneBlessing.SyncIcon(p);
                p.Message(MessageHud.MessageType.Center, "The Rune Blessing is upon you");
                return true;
            });
            // The blessing wears the Rune Arc's picture.
            RuneBlessing.SetIcon(Icon(arc, Talismans.Png("rune_arc")));
            AddItem("RS_GoldenSeed", "Golden Seed", "Adds a flask charge.", p => Raise(p, "GoldenSeeds",
                Plugin.FlaskMaxCharges.Value - Plugin.FlaskBaseCharges.Value, "Flask charges +1", "Your flasks hold all the charges they can"));
            AddItem("RS_SacredTear", "Sacred Tear", "Makes your flasks restore more.", p => Raise(p, "FlaskPotencyUps",
                Plugin.FlaskPotencyMax.Value, "Flask potency +1", "Your flasks are as potent as they get"));
            foreach (var biome in TalismanScrolls.Order)
            {
                AddItem(TalismanScrolls.IdFor(biome), TalismanScrolls.BiomeName(biome) + " Talisman Scroll",
                    "Teaches a talisman of the " + TalismanScrolls.BiomeName(biome) + " or an earlier land.", p => Read(p, TalismanScrolls.Read(p, biome)));
            }
            foreach (var d in Talismans.All.Where(d => d.Pool != Heightmap.Biome.None))
            {
                var id = d.Id;
                var scroll = AddItem(TalismanScrolls.IdFor(d), TalismanScrolls.NameFor(d), "Teaches " + d.Name + ".",
                    p => Read(p, TalismanScrolls.ReadNamed(p, id, out _, out _, out _)));
                // A talisman's scroll shows the talisman, or without its picture its tier's scroll.
                Icon(scroll, Talismans.Icon(id) ?? Talismans.TierScrollIcon(d.Tier));
            }
            var pouch = AddItem("RS_TalismanPouch", "Talisman Pouch", "Opens one more talisman slot, up to four.", OpenSlot);
            foreach (var trader in new[] { "Haldor", "Hildir", "BogWitch" })
            {
                Sell(trader, pouch, 1000);
            }
            // A two-handed sword; its scaling and requirement are SoulsWeapons'.
            var s = MakeItem(SoulsWeapons.GraftedGreatsword, "Grafted Greatsword", "A heavy greatsword that scales with Strength (B) and Dexterity (D).", 1).m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            s.m_skillType = Skills.SkillType.Swords;
            s.m_damages.m_slash = 110f;
            s.m_weight = 4f;
        }

        /// <summary>Gives the player our items; what doesn't fit lands at their feet, as a full inventory's
        /// pickups do.</summary>
        public static void Give(Player p, string prefabName, int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                if (p.GetInventory().AddItem(prefabName, 1, 1, 0, 0L, "") != null) continue;
                var drop = ObjectDB.instance.GetItemPrefab(prefabName).GetComponent<ItemDrop>();
                ItemDrop.DropItem(drop.m_itemData, amount - i, p.transform.position, Quaternion.identity);
                return;
            }
        }

        /// <summary>Puts one of our items in a trader's stock; key is the world key it waits for ("" for none).
        /// Combat Only keeps no character data, so nothing of ours is sold there.</summary>
        internal static void Sell(string trader, ItemDrop item, int price, string key = "")
        {
            var store = ZNetScene.instance.GetPrefab(trader)?.GetComponent<Trader>();
            if (store == null || CombatOnly.Active) return;
            store.m_items.Add(new Trader.TradeItem { m_prefab = item, m_price = price, m_requiredGlobalKey = key });
        }

        internal static ItemDrop MakeItem(string prefab, string name, string description, int stack)
        {
            var go = new GameObject(prefab);
            var drop = go.AddComponent<ItemDrop>();
            var s = drop.m_itemData.m_shared;
            s.m_name = name;
            s.m_description = description;
            s.m_maxStackSize = stack;
            s.m_weight = 0.1f;
            drop.m_itemData.m_dropPrefab = go;
            ItemManager.Instance.AddItem(new CustomItem(go, false));
            return drop;
        }

        internal static ItemDrop AddItem(string prefab, string name, string description, Func<Player, bool> use)
        {
            var drop = MakeItem(prefab, name, description, 20);
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            uses[prefab] = use;
            return drop;
        }

        private static bool Read(Player p, string text)
        {
            p.Message(MessageHud.MessageType.Center, text);
            return true;
        }

        /// <summary>An item's picture from the icons folder; missing art leaves the item's blank placeholder.</summary>
        private static Sprite Icon(ItemDrop d, Sprite icon)
        {
            if (icon != null) d.m_itemData.m_shared.m_icons = new[] { icon };
            return icon;
        }

        /// <summary>One more of a counter in the character data, up to its maximum (then the item is kept).</summary>
        private static bool Raise(Player p, string key, int max, string done, string full)
        {
            int n = SoulsData.GetInt(key);
            if (n >= max) { p.Message(MessageHud.MessageType.Center, full); return false; }
            SoulsData.SetInt(key, n + 1);
            p.Message(MessageHud.MessageType.Center, done);
            return true;
        }

        /// <summary>A Talisman Pouch: one more talisman slot, kept at the maximum.</summary>
        private static bool OpenSlot(Player p)
        {
            if (Talismans.Slots >= Talismans.MaxSlots)
            {
                p.Message(MessageHud.MessageType.Center, "All four talisman slots are open");
                return false;
            }
            Talismans.Slots++;
            p.Message(MessageHud.MessageType.Center, "Talisman slot " + Talismans.Slots + " opened");
            return true;
        }

        private static bool Roll(ConfigEntry<float> percent) => UnityEngine.Random.value * 100f < percent.Value;

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class UsePatch
        {
            private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
            {
                if (item?.m_dropPrefab == null || !uses.TryGetValue(item.m_dropPrefab.name, out var use)) return true;
                __result = use(__instance);
                if (__result) inventory?.RemoveOneItem(item);
                return false;
            }
        }

        /// <summary>Chests the world fills: a Rune Arc by its chance; in a biome with talismans, a scroll by the
        /// tier odds and maybe a second one of the biome.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
        private static class ChestPatch
        {
            private static void Postfix(Container __instance)
            {
                var inv = __instance.GetInventory();
                var pos = __instance.transform.position;
                if (Roll(Plugin.ChestRuneArcChance)) inv.AddItem(RuneArc, 1, 1, 0, 0L, "");
                if (!TalismanScrolls.HasPool(pos) || !Roll(Plugin.ChestTalismanChance)) return;
                inv.AddItem(TalismanScrolls.PickAt(pos), 1, 1, 0, 0L, "");
                if (Roll(Plugin.ChestSecondScrollChance)) inv.AddItem(TalismanScrolls.IdAt(pos), 1, 1, 0, 0L, "");
            }
        }

        /// <summary>A boss drops its Rune Arcs; the local player's death ends the Rune Blessing.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Character __instance)
            {
                if (__instance.IsBoss())
                {
                    var arc = ObjectDB.instance?.GetItemPrefab(RuneArc)?.GetComponent<ItemDrop>();
                    int n = UnityEngine.Random.Range(Plugin.BossRuneArcsMin.Value, Plugin.BossRuneArcsMax.Value + 1);
                    if (arc != null && n > 0) ItemDrop.DropItem(arc.m_itemData, n, __instance.transform.position + Vector3.up, Quaternion.identity);
                }
                if (__instance == Player.m_localPlayer && RuneBlessing.Active)
                {
                    RuneBlessing.Set(false);
                    RuneBlessing.SyncIcon(Player.m_localPlayer);
                }
            }
        }
    }

    public class TalismanCommand : ConsoleCommand
    {
        public override string Name => "talisman";
        public override string Help => "talisman [all|reset]: list, give every scroll, or forget learned talismans";

        public override void Run(string[] args)
        {
            string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (arg == "all") { TalismanScrolls.DevGiveAll(); Console.instance.Print("Gave every talisman scroll"); return; }
            if (arg == "reset") { TalismanScrolls.DevResetFound(); Console.instance.Print("Learned talismans forgotten"); return; }
            string Names(IEnumerable<string> ids) => string.Join(", ", ids.Select(id => Talismans.Find(id)?.Name ?? id).DefaultIfEmpty("none"));
            Console.instance.Print("Learned: " + Names(TalismanScrolls.Found()));
            Console.instance.Print("Worn: " + Names(Enumerable.Range(0, Talismans.Slots).Select(Talismans.InSlot).Where(id => id != "")));
        }
    }

    public class AffinityCommand : ConsoleCommand
    {
        public override string Name => "affinity";
        public override string Help => "affinity <blood|cold|poison|rot|none>: the held weapon's affinity";

        public override void Run(string[] args)
        {
            string affinity = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            var weapon = Player.m_localPlayer?.GetCurrentWeapon();
            if (affinity != "none" && Array.IndexOf(StatusBuildup.Affinities, affinity) < 0) { Console.instance.Print(Help); return; }
            if (weapon == null) { Console.instance.Print("Hold a weapon first"); return; }
            StatusBuildup.SetAffinity(weapon, affinity);
            Console.instance.Print(weapon.m_shared.m_name + ": affinity " + affinity);
        }
    }
}
