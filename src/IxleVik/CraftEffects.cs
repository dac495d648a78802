/*
 * Turns the local character's craft-skill points, Dexterity and Arcane into game effects through
 * Harmony patches on vanilla methods. Each effect is a skill's points times a per-point config
 * value. That value is used as a chance rolled with Unity's random, as a multiplier on a time,
 * stamina or noise amount, or as a flat add. Some patches act only while Acting.Now names the
 * matching action, and others only when CraftEarning.Local accepts the character. The skill lock
 * forces the vanilla level, blocks XP and death loss, and hides the skills tab.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>What the local character's craft skills, Dexterity and Arcane do in the game, by the per-point
    /// settings; the vanilla skill lock. Chances are rolled with the game's random.</summary>
    public static class CraftEffects
    {
        /// <summary>
        /// Reads a dying character's private last-hit record, so KillPatch can tell who landed the
        /// killing blow.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>
        /// The skill's enum value indexes SoulsData.CraftValues directly, so the enum order must
        /// match that array.
        /// </summary>
        private static int Points(CraftSkill skill) => SoulsData.CraftValues[(int)skill];

        /// <summary>The skill's points times its per-point setting, as a share (1 = 100%).</summary>
        public static float Share(CraftSkill skill, ConfigEntry<float> perPoint) => Points(skill) * perPoint.Value / 100f;

        /// <summary>
        /// Zero or negative chances fail without touching the random; a chance of 0.25 succeeds
        /// about one roll in four.
        /// </summary>
        private static bool Roll(float chance) => chance > 0f && UnityEngine.Random.value < chance;

        /// <summary>Luck: a drop comes twice.</summary>
        public static bool Lucky() => Roll(Share(CraftSkill.Luck, Plugin.LuckPerPoint));

        /// <summary>Cooking: a station's or cauldron's food comes twice.</summary>
        public static bool CookTwice() => Roll(Share(CraftSkill.Cooking, Plugin.CookingDoublePerPoint));

        /// <summary>
        /// Scales the amount by one minus the share, floored at zero: share 0.3 turns 10 into 7,
        /// and share 1.2 gives 0 rather than a negative amount.
        /// </summary>
        private static float Less(float amount, CraftSkill skill, ConfigEntry<float> perPoint) => amount * Mathf.Max(0f, 1f - Share(skill, perPoint));

        // Crafting and building may hand each material back.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class RefundPatch
        {
            /// <summary>
            /// Runs after the cost is taken, so a refund is added back to the inventory and does
            /// not skip the consumption.
            /// </summary>
            private static void Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel)
            {
                // Any other action leaves the chance at 0, which Roll always refuses, so consuming
                // outside crafting or building refunds nothing.
                float chance = Acting.Now == Acting.Kind.Craft ? Share(CraftSkill.Crafting, Plugin.CraftingRefundPerPoint)
                    : Acting.Now == Acting.Kind.Build ? Share(CraftSkill.Building, Plugin.BuildingRefundPerPoint) : 0f;
                // Each requirement rolls on its own and returns its full amount for the quality
                // level; requirements without an item are skipped.
                foreach (var req in requirements)
                    if (req.m_resItem != null && Roll(chance)) __instance.GetInventory().AddItem(req.m_resItem.name, req.GetAmount(qualityLevel), 1, 0, 0L, "");
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class CraftSpeedPatch
        {
            private static void Prefix(Player player, ref float dt)
            {
                // dt is stretched by one plus the share: share 0.5 makes each frame count as 1.5
                // frames for the recipe update.
                if (CraftEarning.Local(player)) dt *= 1f + Share(CraftSkill.Crafting, Plugin.CraftingSpeedPerPoint);
            }
        }

        // The hammer's and the farming tools' swings cost less.
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        private static class ToolStaminaPatch
        {
            private static void Prefix(ref float v)
            {
                // Only stamina spent during build or farm actions is reduced; any other use passes
                // unchanged.
                if (Acting.Now == Acting.Kind.Build) v = Less(v, CraftSkill.Building, Plugin.BuildingStaminaPerPoint);
                else if (Acting.Now == Acting.Kind.Farm) v = Less(v, CraftSkill.Farming, Plugin.FarmingStaminaPerPoint);
            }
        }

        // Running and swimming drain by the time spent, so less time is counted.
        [HarmonyPatch(typeof(Player), "CheckRun")]
        private static class RunPatch
        {
            private static void Prefix(Player __instance, ref float dt)
            {
                // Shrinking dt lowers what this step drains: share 0.25 counts 0.016 s as 0.012 s.
                if (CraftEarning.Local(__instance)) dt = Less(dt, CraftSkill.Exploring, Plugin.ExploringStaminaPerPoint);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSwimming")]
        private static class SwimPatch
        {
            private static void Prefix(Player __instance, ref float dt)
            {
                if (CraftEarning.Local(__instance)) dt = Less(dt, CraftSkill.Exploring, Plugin.ExploringStaminaPerPoint);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.AddNoise))]
        private static class NoisePatch
        {
            private static void Prefix(Character __instance, ref float range)
            {
                // Hunting shrinks the noise radius, and at a share of 1 or more the radius becomes
                // 0.
                if (CraftEarning.Local(__instance)) range = Less(range, CraftSkill.Hunting, Plugin.HuntingNoisePerPoint);
            }
        }

        [HarmonyPatch(typeof(Player), "EatFood")]
        private static class FoodPatch
        {
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                // Only a meal that succeeded counts; the eaten food is matched by its shared name
                // in the active list, or null if none matches.
                var food = __result && CraftEarning.Local(__instance) ? __instance.m_foods.Find(f => f.m_name == item.m_shared.m_name) : null;
                // Extends the food's time: share 0.2 turns 1200 into 1440.
                if (food != null) food.m_time *= 1f + Share(CraftSkill.Cooking, Plugin.CookingDurationPerPoint);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class CarryPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                // A flat add, not a share: 10 Exploring points at 5 per point raise the limit by
                // 50.
                if (CraftEarning.Local(__instance)) __result += Points(CraftSkill.Exploring) * Plugin.ExploringCarryPerPoint.Value;
            }
        }

        [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
        private static class CookPatch
        {
            private static void Postfix(CookingStation __instance, string name)
            {
                // The extra copy spawns one unit above the station, beside whatever the game
                // itself spawned.
                if (Acting.Now == Acting.Kind.Cook && CookTwice())
                    Object.Instantiate(ObjectDB.instance.GetItemPrefab(name), __instance.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        // A crop, berry, mushroom or vine may give one more; any pick may come twice.
        [HarmonyPatch(typeof(Pickable), "Drop")]
        private static class PickPatch
        {
            private static void Prefix(GameObject prefab, ref int stack)
            {
                // Calls to Drop made outside picking pass untouched.
                if (Acting.Now != Acting.Kind.Pick) return;
                // The harvest bonus comes before the Luck doubling, so a stack of 1 can become 2
                // and then 4.
                if (CraftEarning.IsHarvest(prefab) && Roll(Share(CraftSkill.Farming, Plugin.FarmingHarvestPerPoint))) stack++;
                if (Lucky()) stack *= 2;
            }
        }

        // Trees and rocks felled or mined out by the local player.
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList))]
        private static class GatherPatch
        {
            private static void Postfix(List<GameObject> __result)
            {
                if (Acting.Now != Acting.Kind.Gather) return;
                // Looping over a copy lets duplicates be appended while iterating, so each
                // original drop rolls once and added ones never roll.
                foreach (var drop in __result.ToArray())
                    if (Lucky()) __result.Add(drop);
            }
        }

        // The local player's kills: an animal's stacks may give one more (Hunting), any kill's too (Arcane), and come twice (Luck).
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class KillPatch
        {
            private static void Postfix(Character ___m_character, List<KeyValuePair<GameObject, int>> __result)
            {
                // With no character or no recorded hit there is no attacker to check, so the list
                // stays as it is.
                var hit = ___m_character != null ? LastHit(___m_character) : null;
                if (hit == null || !CraftEarning.Local(hit.GetAttacker())) return;
                // Hunting applies to animals only, while Arcane's chance from the stats applies to
                // every kill.
                float hunt = CraftEarning.IsAnimal(___m_character) ? Share(CraftSkill.Hunting, Plugin.HuntingLootPerPoint) : 0f;
                float arcane = Stats.LootChance(SoulsData.StatValues);
                for (int i = 0; i < __result.Count; i++)
                {
                    // Each stack gains up to one from each roll: a stack of 3 with both rolls
                    // becomes 5.
                    int n = __result[i].Value + (Roll(hunt) ? 1 : 0) + (Roll(arcane) ? 1 : 0);
                    // KeyValuePair is immutable, so the entry is replaced; Luck then doubles it,
                    // turning 5 into 10.
                    __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, Lucky() ? n * 2 : n);
                }
            }
        }

        // Dexterity weapons swing faster: the animation runs at the bonus speed for the swing, then back at 1.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class AttackSpeedPatch
        {
            private static void Prefix(Humanoid __instance, ZSyncAnimation ___m_zanim)
            {
                var w = __instance.GetCurrentWeapon();
                // Speed is set before the game decides whether the swing starts, which is why the
                // postfix may have to undo it.
                if (CraftEarning.Local(__instance) && ___m_zanim != null && w != null) ___m_zanim.SetSpeed(1f + Stats.AttackSpeedBonus(w, SoulsData.StatValues));
            }

            // A swing the game refused (no stamina, dodging, staggered) leaves the animation at 1; one under way keeps its speed.
            private static void Postfix(Humanoid __instance, ZSyncAnimation ___m_zanim, bool __result)
            {
                // InAttack keeps a running attack at its speed even when this call returned false.
                if (!__result && !__instance.InAttack() && CraftEarning.Local(__instance) && ___m_zanim != null) ___m_zanim.SetSpeed(1f);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
        private static class AttackEndPatch
        {
            private static void Postfix(Humanoid ___m_character)
            {
                // Each ended attack of the local character restores normal speed, closing what
                // StartAttack opened.
                if (CraftEarning.Local(___m_character) && ___m_character.m_zanim != null) ___m_character.m_zanim.SetSpeed(1f);
            }
        }

        /// <summary>Vanilla skills of the local player, while disabled: the locked level, no XP, no loss on death.</summary>
        private static bool Locked(Skills skills) => Plugin.DisableVanillaSkills.Value && CraftEarning.Local(skills.GetComponent<Player>());

        [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
        private static class LevelPatch
        {
            private static void Postfix(Skills __instance, ref float __result)
            {
                // Replaces whatever level the game computed with the configured locked level.
                if (Locked(__instance)) __result = Plugin.LockedSkillLevel.Value;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static class RaisePatch
        {
            /// <summary>
            /// Returning false skips the vanilla method, so no XP is added while locked.
            /// </summary>
            private static bool Prefix(Skills __instance) => !Locked(__instance);
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
        private static class DeathPatch
        {
            /// <summary>
            /// Skipped the same way, so death costs no skill levels while locked.
            /// </summary>
            private static bool Prefix(Skills __instance) => !Locked(__instance);
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class SkillsTabPatch
        {
            /// <summary>
            /// The setting is read on each open, so a change takes effect the next time the
            /// inventory shows.
            /// </summary>
            private static void Postfix(InventoryGui __instance) => __instance.m_skillsButton.gameObject.SetActive(!Plugin.DisableVanillaSkills.Value);
        }
    }
}
