using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Craft runes earned in play, by the "Craft runes earned" settings, for the local player: crafting,
    /// upgrading, cooking, building, smelting, harvesting, fishing, chopping and mining, treasure, hunting and exploring.</summary>
    public static class CraftEarning
    {
        private const string TiersFile = "IxleVik.MaterialTiers.txt";
        private const string FoundKey = "IxleVik.TreasureFound";
        private static Dictionary<string, int> tiers;

        private static readonly Dictionary<Heightmap.Biome, int> BiomeTiers = new Dictionary<Heightmap.Biome, int>
        {
            { Heightmap.Biome.Meadows, 0 }, { Heightmap.Biome.BlackForest, 1 }, { Heightmap.Biome.Swamp, 2 }, { Heightmap.Biome.Ocean, 2 },
            { Heightmap.Biome.Mountain, 3 }, { Heightmap.Biome.Plains, 4 }, { Heightmap.Biome.Mistlands, 5 }, { Heightmap.Biome.AshLands, 6 },
            { Heightmap.Biome.DeepNorth, 7 },
        };

        // The fish tiers the Fish bonus setting lists, by the word in the fish's name, for fish the file leaves out.
        private static readonly (string word, int tier)[] FishTiers =
        {
            ("perch", 0), ("pike", 1), ("tuna", 2), ("trollfish", 2), ("herring", 2), ("coralcod", 2), ("pufferfish", 2), ("tetra", 3),
            ("grouper", 4), ("anglerfish", 5), ("magmafish", 6), ("northernsalmon", 7),
        };

        // Crops that aren't eaten as they come; every edible pickable is a harvest too.
        private static readonly string[] FieldCrops = { "Barley", "Flax" };

        /// <summary>Material, crop and fish tiers by prefab name, one "prefab=tier" a line, from the file beside the plug-in.</summary>
        public static Dictionary<string, int> Tiers => tiers ??= Read(Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), TiersFile));

        private static Dictionary<string, int> Read(string path)
        {
            var read = new Dictionary<string, int>();
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning(TiersFile + " not found beside the plug-in: every material counts as the biome you are in.");
                return read;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var kv = line.Split('=');
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier)) read[kv[0].Trim()] = tier;
            }
            return read;
        }

        /// <summary>The tier of the biome at a place: Meadows 0 ... Deep North 7.</summary>
        public static int BiomeTier(Vector3 pos) =>
            WorldGenerator.instance != null && BiomeTiers.TryGetValue(WorldGenerator.instance.GetBiome(pos.x, pos.z), out int t) ? t : 0;

        /// <summary>The listed tier, else the biome's where the local player is.</summary>
        public static int Tier(string prefab) =>
            prefab != null && Tiers.TryGetValue(prefab, out int t) ? t : BiomeTier(Player.m_localPlayer.transform.position);

        /// <summary>A fish's listed tier, else the one the Fish bonus setting gives its kind.</summary>
        public static int FishTier(ItemDrop.ItemData fish) =>
            fish.m_dropPrefab != null && Tiers.TryGetValue(fish.m_dropPrefab.name, out int t) ? t
                : FishTiers.FirstOrDefault(f => fish.m_shared.m_name.ToLowerInvariant().Contains(f.word)).tier;

        /// <summary>Crafting, upgrading and building: x (1 + bonus x the richest material's tier).</summary>
        public static float MaterialBonus(Piece.Requirement[] resources) =>
            1f + Plugin.EarnMaterialTier.Value * resources.Where(r => r.m_resItem != null).Select(r => Tier(r.m_resItem.name)).DefaultIfEmpty(0).Max();

        /// <summary>True for anything eaten for health, stamina or eitr.</summary>
        public static bool IsFood(ItemDrop.ItemData.SharedData s) => s.m_food + s.m_foodStamina + s.m_foodEitr > 0f;

        /// <summary>Cooking: x (health + stamina + eitr) / the reference, never below x1; a reference of 0 doesn't scale.</summary>
        public static float FoodScale(ItemDrop.ItemData.SharedData food)
        {
            float reference = Plugin.EarnFoodReference.Value;
            return reference <= 0f ? 1f : Mathf.Max(1f, (food.m_food + food.m_foodStamina + food.m_foodEitr) / reference);
        }

        /// <summary>Exploring: the extra share (1 = +100%) at this distance from the world centre, up to the cap.</summary>
        public static float DistanceBonus(Vector3 pos) =>
            Mathf.Min(new Vector2(pos.x, pos.z).magnitude / 1000f * Plugin.EarnDistancePer1000.Value, Plugin.EarnDistanceMax.Value) / 100f;

        /// <summary>Newly explored map pixels: a craft rune per ExplorePixelsPerRune, with the distance bonus; what is
        /// left over waits for the next pixels.</summary>
        public static void Explored(int pixels, Vector3 pos)
        {
            int per = Plugin.ExplorePixelsPerRune.Value * 100;
            if (per <= 0) return;
            // Kept in hundredths of a pixel, so the bonus carries over exactly.
            int carry = SoulsData.GetInt("ExplorePixels") + pixels * Mathf.RoundToInt(100f * (1f + DistanceBonus(pos)));
            SoulsData.SetInt("ExplorePixels", carry % per);
            Pay(carry / per);
        }

        private static void Pay(float runes)
        {
            if (runes > 0f) SoulsData.AddCraftRunes(Mathf.RoundToInt(runes));
        }

        /// <summary>The local player, with its character data there.</summary>
        internal static bool Local(Character c) => c != null && c == Player.m_localPlayer && SoulsData.Ensure();

        /// <summary>Hoes and cultivators place farm work, not build pieces.</summary>
        public static bool IsFarmTool(ItemDrop.ItemData tool) =>
            tool != null && (tool.m_shared.m_name == "$item_hoe" || tool.m_shared.m_name == "$item_cultivator");

        /// <summary>A crop, berry, mushroom or vine item, as a pickable gives it.</summary>
        public static bool IsHarvest(GameObject item)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop != null && (IsFood(drop.m_itemData.m_shared) || FieldCrops.Contains(item.name));
        }

        // Crafting or upgrading pays by the richest material; a food, as at the cauldron, pays as cooking, per food made.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CraftPatch
        {
            private static void Prefix(Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, out int __state) =>
                __state = Made(player, ___m_craftRecipe, ___m_craftUpgradeItem);

            private static void Postfix(Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, int __state)
            {
                if (!Local(player) || Made(player, ___m_craftRecipe, ___m_craftUpgradeItem) <= __state) return;
                var made = ___m_craftRecipe.m_item.m_itemData.m_shared;
                if (IsFood(made))
                {
                    Pay(Plugin.EarnCook.Value * FoodScale(made) * ___m_craftRecipe.m_amount);
                    if (CraftEffects.CookTwice()) player.GetInventory().AddItem(___m_craftRecipe.m_item.gameObject.name, ___m_craftRecipe.m_amount, 1, 0, 0L, "");
                }
                else Pay((___m_craftUpgradeItem != null ? Plugin.EarnUpgrade.Value : Plugin.EarnCraft.Value) * MaterialBonus(___m_craftRecipe.m_resources));
            }

            // The upgraded item's quality, or how many of the recipe's item the inventory holds: it rises when a craft is made.
            private static int Made(Player player, Recipe recipe, ItemDrop.ItemData upgrade) =>
                recipe == null ? 0 : upgrade != null ? upgrade.m_quality : player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name);
        }

        [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
        private static class CookPatch
        {
            private static void Postfix(string name)
            {
                if (Acting.Now == Acting.Kind.Cook) Pay(Plugin.EarnCook.Value * FoodScale(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared));
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class BuildPatch
        {
            private static void Postfix(Player __instance, Piece piece, bool __result)
            {
                if (__result && Local(__instance) && !IsFarmTool(__instance.GetCurrentWeapon())) Pay(Plugin.EarnBuild.Value * MaterialBonus(piece.m_resources));
            }
        }

        // x (1 + the tier of what the added item turns into).
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static class SmeltPatch
        {
            private static void Postfix(Smelter __instance, Humanoid user, bool __result, List<string> ___m_queue)
            {
                var conversion = __result && Local(user) ? __instance.m_conversion.Find(c => c.m_from.name == ___m_queue.Last()) : null;
                if (conversion != null) Pay(Plugin.EarnSmelt.Value * (1 + Tier(conversion.m_to.name)));
            }
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static class HarvestPatch
        {
            private static void Postfix(Pickable __instance, Humanoid character, bool __result)
            {
                if (__result && Local(character) && IsHarvest(__instance.m_itemPrefab))
                    Pay(Plugin.EarnHarvest.Value * (1f + Plugin.EarnForageBiome.Value * Tier(__instance.m_itemPrefab.name)));
            }
        }

        /// <summary>Honey or sap taken out pays as a harvest of the biome where the player is.</summary>
        private static void TookOut(Humanoid character, bool taken)
        {
            if (taken && Local(character)) Pay(Plugin.EarnHarvest.Value * (1f + Plugin.EarnForageBiome.Value * BiomeTier(character.transform.position)));
        }

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
        private static class HoneyPatch
        {
            private static void Postfix(Humanoid character, bool __result) => TookOut(character, __result);
        }

        [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.Interact))]
        private static class SapPatch
        {
            private static void Postfix(Humanoid character, bool __result) => TookOut(character, __result);
        }

        [HarmonyPatch(typeof(Fish), nameof(Fish.Interact))]
        private static class FishPatch
        {
            // The fish's item is read before the catch takes the fish out of the world.
            private static void Prefix(Fish __instance, out ItemDrop.ItemData __state) => __state = __instance.GetComponent<ItemDrop>()?.m_itemData;

            private static void Postfix(Humanoid character, bool __result, ItemDrop.ItemData __state)
            {
                if (__result && Local(character) && __state != null) Pay(Plugin.EarnFish.Value * (1f + Plugin.EarnFishTier.Value * FishTier(__state)));
            }
        }

        /// <summary>The health before a hit; a local hitter's drops count as gathered.</summary>
        private static float Hitting(HitData hit, ZNetView nview, float max)
        {
            Acting.Begin(hit.GetAttacker(), Acting.Kind.Gather);
            return nview.GetZDO().GetFloat("health", max);
        }

        /// <summary>A local hit that took health off pays per hit, and once more when the tree, log or rock is done.</summary>
        private static void Gathered(HitData hit, float before, ZNetView nview, float max, int toolTier)
        {
            float after = nview.GetZDO().GetFloat("health", max);
            if (!Local(hit.GetAttacker()) || after >= before) return;
            float mult = 1f + Plugin.EarnGatherTier.Value * toolTier;
            Pay(Plugin.EarnGatherHit.Value * mult);
            if (after <= 0f) Pay(Plugin.EarnGatherDone.Value * mult);
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class TreePatch
        {
            private static void Prefix(TreeBase __instance, HitData hit, ZNetView ___m_nview, out float __state) => __state = Hitting(hit, ___m_nview, __instance.m_health);
            private static void Postfix(TreeBase __instance, HitData hit, ZNetView ___m_nview, float __state) => Gathered(hit, __state, ___m_nview, __instance.m_health, __instance.m_minToolTier);
            private static void Finalizer() => Acting.End();
        }

        // A felled tree's log pays as the tree: per hit, and when it splits.
        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        private static class LogPatch
        {
            private static void Prefix(TreeLog __instance, HitData hit, ZNetView ___m_nview, out float __state) => __state = Hitting(hit, ___m_nview, __instance.m_health);
            private static void Postfix(TreeLog __instance, HitData hit, ZNetView ___m_nview, float __state) => Gathered(hit, __state, ___m_nview, __instance.m_health, __instance.m_minToolTier);
            private static void Finalizer() => Acting.End();
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Damage")]
        private static class RockPatch
        {
            private static void Prefix(MineRock __instance, HitData hit, ZNetView ___m_nview, out float __state) => __state = Hitting(hit, ___m_nview, __instance.m_health);
            private static void Postfix(MineRock __instance, HitData hit, ZNetView ___m_nview, float __state) => Gathered(hit, __state, ___m_nview, __instance.m_health, __instance.m_minToolTier);
            private static void Finalizer() => Acting.End();
        }

        // A chest the world filled pays the first time it is opened; the chest remembers it was found.
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class TreasurePatch
        {
            private static void Postfix(Container __instance, Humanoid character, bool __result)
            {
                var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (!__result || !Local(character) || zdo == null || __instance.m_defaultItems.m_drops.Count == 0 || zdo.GetBool(FoundKey)) return;
                zdo.Set(FoundKey, true);
                Pay(Plugin.EarnTreasure.Value * (1f + Plugin.EarnTreasureBiome.Value * BiomeTier(__instance.transform.position)));
                foreach (var item in __instance.GetInventory().GetAllItems().ToArray())
                    if (CraftEffects.Lucky()) __instance.GetInventory().AddItem(item.Clone());
            }
        }

        /// <summary>True for animals (the creatures that don't fight), not for monsters.</summary>
        public static bool IsAnimal(Character c) => c.m_faction == Character.Faction.AnimalsVeg;

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class HuntPatch
        {
            private static void Prefix(Character __instance, HitData ___m_lastHit)
            {
                if (___m_lastHit != null && Local(___m_lastHit.GetAttacker()) && IsAnimal(__instance))
                    Pay(__instance.GetMaxHealth() * Plugin.EarnHuntPerHealth.Value);
            }
        }

        [HarmonyPatch(typeof(Minimap), "Explore")]
        private static class ExplorePatch
        {
            private static void Postfix(bool __result)
            {
                var p = Player.m_localPlayer;
                if (__result && p != null && SoulsData.Ensure()) Explored(1, p.transform.position);
            }
        }
    }

    /// <summary>What the local player is doing, for the game methods inside it that don't say who acts.</summary>
    internal static class Acting
    {
        public enum Kind { None, Cook, Craft, Build, Farm, Pick, Gather }

        [ThreadStatic] public static Kind Now;

        /// <summary>The kind of act, while the one acting is the local player.</summary>
        public static void Begin(Character who, Kind kind)
        {
            if (who != null && who == Player.m_localPlayer) Now = kind;
        }

        public static void End() => Now = Kind.None;

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Interact))]
        private static class CookScope
        {
            private static void Prefix(Humanoid user) => Begin(user, Kind.Cook);
            private static void Finalizer() => End();
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CraftScope
        {
            private static void Prefix(Player player) => Begin(player, Kind.Craft);
            private static void Finalizer() => End();
        }

        // The hammer builds; the hoe and cultivator farm.
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlaceScope
        {
            private static void Prefix(Player __instance) => Begin(__instance, CraftEarning.IsFarmTool(__instance.GetCurrentWeapon()) ? Kind.Farm : Kind.Build);
            private static void Finalizer() => End();
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static class PickScope
        {
            private static void Prefix(Humanoid character) => Begin(character, Kind.Pick);
            private static void Finalizer() => End();
        }
    }
}
