/*
 * Replaces vanilla armor reduction on the local player's incoming hits with an Elden Ring style
 * rule, and weights foes' damage by biome. A prefix on Character.RPC_Damage sets a per-thread flag
 * when the target is the local player and the model is enabled. ArmorPatch consumes that flag on
 * the next HitData.ApplyArmor call. It combines a curve over total attack against level-based
 * defense with hyperbolic armor negation. BiomeDamagePatch, on the same RPC, scales the hit by the
 * biome the attacker stands in.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    public static class EldenDamage
    {
        /// <summary>
        /// Set only by Scope and cleared by the first ApplyArmor it gates, so other ApplyArmor
        /// calls keep vanilla behaviour.
        /// </summary>
        [ThreadStatic] private static bool takingDamage;

        // ------------------------------------------------------------------
        // The curve: attack/defence ratio -> share of the hit that gets through.
        // ------------------------------------------------------------------

        public static float Defense()
        {
            int level = SoulsData.Ensure() ? SoulsData.Level : 0;
            // Level is 0 until SoulsData is ready, and level+1 still adds one step at level 0. For
            // example, base 10, per level 2 and level 4 give 10 + 5 × 2 = 20.
            return CombatConfig.DefenseBase.Value + (level + 1) * CombatConfig.DefensePerLevel.Value;
        }

        /// <summary>
        /// The configured MinThrough floors the curve, so no hit is reduced below that share.
        /// </summary>
        public static float Curve(float attack, float defense) =>
            Mathf.Max(RawCurve(attack, defense), CombatConfig.MinThrough.Value);

        private static float RawCurve(float attack, float defense)
        {
            // Clamping defense to at least 0.01 avoids dividing by zero or a negative value.
            float r = attack / Mathf.Max(0.01f, defense);
            if (r > 8f) return 0.90f;
            // The pieces meet without gaps: 0.90 at r = 8, 0.70 at 2.5, 0.40 at 1 and 0.10 at
            // 0.125. For r = 2, t = 0.5 / 1.5 ≈ 0.333, which gives 0.70 − 0.30 × 0.111 ≈ 0.667.
            if (r > 2.5f) { float t = (8f - r) / 5.5f; return 0.90f - 0.20f * t * t; }
            if (r > 1f) { float t = (2.5f - r) / 1.5f; return 0.70f - 0.30f * t * t; }
            if (r > 0.125f) { float t = (1f - r) / 0.875f; return 0.40f - 0.30f * t * t; }
            return 0.10f;
        }

        /// <summary>
        /// Armor equal to PhysicalNegationK negates half, and negation approaches but never reaches
        /// 1.
        /// </summary>
        public static float PhysicalNegation(float armor) =>
            armor <= 0f ? 0f : armor / (armor + CombatConfig.PhysicalNegationK.Value);

        /// <summary>
        /// The same curve is used, with armor scaled by the elemental factor first.
        /// </summary>
        public static float ElementalNegation(float armor) =>
            PhysicalNegation(armor * CombatConfig.ElementalNegationFactor.Value);

        /// <summary>Damage weight of the biome at a position, from the settings.</summary>
        public static float BiomeMultiplier(Vector3 pos)
        {
            var wg = WorldGenerator.instance;
            // Without a world generator, damage stays unweighted.
            if (wg == null) return 1f;
            switch (wg.GetBiome(pos.x, pos.z, 0.02f))
            {
                case Heightmap.Biome.Meadows: return CombatConfig.DmgMeadows.Value;
                case Heightmap.Biome.BlackForest: return CombatConfig.DmgBlackForest.Value;
                case Heightmap.Biome.Swamp: return CombatConfig.DmgSwamp.Value;
                case Heightmap.Biome.Mountain: return CombatConfig.DmgMountain.Value;
                case Heightmap.Biome.Plains: return CombatConfig.DmgPlains.Value;
                case Heightmap.Biome.Mistlands: return CombatConfig.DmgMistlands.Value;
                case Heightmap.Biome.AshLands: return CombatConfig.DmgAshLands.Value;
                case Heightmap.Biome.DeepNorth: return CombatConfig.DmgDeepNorth.Value;
                case Heightmap.Biome.Ocean: return CombatConfig.DmgOcean.Value;
                default: return 1f;
            }
        }

        // ------------------------------------------------------------------
        // Targeting: only the local player's incoming damage goes through the curve.
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Scope
        {
            private static void Prefix(Character __instance) =>
                takingDamage = __instance == Player.m_localPlayer && CombatConfig.EldenDamageModel.Value;

            /// <summary>
            /// Runs even if RPC_Damage throws, so the flag cannot leak into a later, unrelated
            /// ApplyArmor.
            /// </summary>
            private static void Finalizer() => takingDamage = false;
        }

        /// <summary>Biome damage weights: a foe attacking the player hits harder or softer by the biome it stands in.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class BiomeDamagePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (!CombatConfig.BiomeDamage.Value || hit == null || __instance != Player.m_localPlayer) return;
                    var att = hit.GetAttacker();
                    // Players and tamed creatures are skipped. Bosses are skipped unless
                    // BiomeDamageBosses is on.
                    if (att == null || att.IsPlayer() || att.IsTamed() || att.IsBoss() && !CombatConfig.BiomeDamageBosses.Value) return;
                    float w = BiomeMultiplier(att.transform.position);
                    if (Mathf.Approximately(w, 1f)) return;
                    hit.m_damage.m_blunt *= w; hit.m_damage.m_slash *= w; hit.m_damage.m_pierce *= w;
                    hit.m_damage.m_fire *= w; hit.m_damage.m_frost *= w; hit.m_damage.m_lightning *= w;
                    hit.m_damage.m_poison *= w; hit.m_damage.m_spirit *= w;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Biome damage: " + e.Message); }
            }
        }

        /// <summary>ApplyArmor -> the Elden Ring negation rule, for the local player's incoming hits.</summary>
        [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyArmor))]
        private static class ArmorPatch
        {
            private static bool Prefix(HitData __instance, float ac)
            {
                // Clearing the flag first means only one ApplyArmor per hit is rewritten.
                if (!takingDamage) return true;
                takingDamage = false;

                var dmg = __instance.m_damage;
                float total = dmg.m_blunt + dmg.m_slash + dmg.m_pierce + dmg.m_fire + dmg.m_frost +
                              dmg.m_lightning + dmg.m_spirit + dmg.m_poison;
                // Returning false here still skips vanilla armor for a hit that has nothing to
                // reduce.
                if (total <= 0f) return false;

                // One through share is taken from the summed damage of all eight types and applied
                // to each of them.
                float through = Curve(total, Defense());
                float physMul = through * (1f - PhysicalNegation(ac));
                float elemMul = through * (1f - ElementalNegation(ac));

                dmg.m_blunt *= physMul; dmg.m_slash *= physMul; dmg.m_pierce *= physMul;
                dmg.m_fire *= elemMul; dmg.m_frost *= elemMul; dmg.m_lightning *= elemMul;
                dmg.m_spirit *= elemMul;
                // Poison gets only the curve, with no armor negation.
                dmg.m_poison *= through;
                __instance.m_damage = dmg;
                // Skips vanilla ApplyArmor, so armor is not applied twice.
                return false;
            }
        }
    }
}
