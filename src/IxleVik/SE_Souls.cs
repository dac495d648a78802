using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>The status effect the local player wears in full mode: the stats on max health, stamina and
    /// eitr and on weapon hits, the flasks, lost runes and the Rune Blessing's icon.</summary>
    public class SE_Souls : StatusEffect
    {
        public const string SEName = "SE_IxleVik";
        private static int Hash => SEName.GetStableHashCode();

        private static bool Worn(Player p) => p != null && p == Player.m_localPlayer && SoulsData.Ensure() && p.GetSEMan().HaveStatusEffect(Hash);

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (!(m_character is Player p) || p != Player.m_localPlayer || !SoulsData.Ensure()) return;
            Flask.Tick(p, dt);
            HardDeath.Tick(p);
            RuneBlessing.SyncIcon(p);
        }

        // The player moves at the drink speed's share while a flask is being drunk.
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (Flask.Drinking) speed *= Plugin.FlaskDrinkSpeed.Value;
        }

        // The game has no hook for putting an effect on a new character, so the local player gets it on its first frame.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class WearPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead() || __instance.GetSEMan().HaveStatusEffect(Hash)) return;
                __instance.GetSEMan().AddStatusEffect(Hash);
                // The level screen is built now, so the first rest doesn't wait for it.
                LevelScreen.Prebuild();
            }
        }

        // Max health, stamina and eitr are worked out from food each frame, so the stat bonuses go on top there.
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class MaxPatch
        {
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!Worn(__instance)) return;
                int[] stats = SoulsData.StatValues;
                hp = (hp + Stats.BonusHealth(stats)) * Talismans.HealthMult * RuneBlessing.HealthMult;
                stamina = (stamina + Stats.BonusStamina(stats)) * Talismans.StaminaMult;
                eitr = (eitr + Plugin.BaseEitr.Value + Stats.BonusEitr(stats)) * Talismans.EitrMult;
            }
        }

        // The held weapon's scaling bonus less its requirement penalty, on the local player's hits.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class WeaponPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                var p = Player.m_localPlayer;
                if (hit == null || __instance == p || hit.GetAttacker() != p || !Worn(p)) return;
                var w = p.GetCurrentWeapon();
                if (w == null) return;
                int[] stats = SoulsData.StatValues;
                hit.m_damage.Modify(1f + Stats.DamageBonus(w, stats) - Stats.RequirementPenalty(w, stats));
            }
        }

        // A kill by the local player pays runes by the Runes settings.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class RunesPatch
        {
            private static void Prefix(Character __instance, HitData ___m_lastHit)
            {
                var p = Player.m_localPlayer;
                if (__instance == p || ___m_lastHit == null || ___m_lastHit.GetAttacker() != p || !Worn(p)) return;
                var pos = __instance.transform.position;
                var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos.x, pos.z) : Heightmap.Biome.None;
                float mult = Plugin.BiomeRuneMult.TryGetValue(biome, out var b) ? b.Value : 1f;
                double runes = (double)__instance.m_health * __instance.GetLevel() * mult * (__instance.IsBoss() ? Plugin.BossMultiplier.Value : 1f)
                    * Plugin.RunesPerHealth.Value * RuneBlessing.RuneMult;
                SoulsData.AddRunes((long)System.Math.Round(runes));
            }
        }
    }
}
