using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Magic hits from the local player build no stagger on foes.
    /// Runs last among the prefixes so the multiplier stays at zero.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class NoMagicStagger
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only foes hit by the local player are touched, never the player themselves.
            if (hit == null || __instance == Player.m_localPlayer || hit.GetAttacker() != Player.m_localPlayer) return;
            if (IsMagic(hit.m_skill)) hit.m_staggerMultiplier = 0f;
        }

        public static bool IsMagic(Skills.SkillType s) =>
            s == Skills.SkillType.BloodMagic || s == Skills.SkillType.ElementalMagic;
    }

    internal static class StanceBreak
    {
        public static void NoteHit(Character target)
        {
            // Keyed by the Unity instance id. StaggerPatch compares the stored time with the
            // moment of the stagger.
            // The cap keeps the map bounded. Clearing comes first, so the hit just made stays.
            if (lastHitByMe.Count >= 200) lastHitByMe.Clear();
            lastHitByMe[target.GetInstanceID()] = Time.time;
        }
        private static readonly System.Collections.Generic.Dictionary<int, float> lastHitByMe =
            new System.Collections.Generic.Dictionary<int, float>();

        /// <summary>Foes resist stagger buildup by the configured factor.</summary>
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class ResistPatch
        {
            private static void Prefix(Character __instance, ref float damage)
            {
                if (__instance == null || __instance.IsPlayer()) return;
                float resist = CombatConfig.EnemyStaggerResist.Value;
                // A factor of 2 halves the buildup. Zero or negative leaves vanilla buildup and
                // avoids dividing by zero.
                if (resist > 0f) damage /= resist;
            }
        }

        /// <summary>A fresh stagger break on a foe the local player hit within the last half second is passed to the talismans.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Stagger")]
        private static class StaggerPatch
        {
            /// <summary>
            /// Records whether the foe was already staggering before the RPC, so only a new stagger
            /// counts.
            /// </summary>
            private static void Prefix(Character __instance, out bool __state) => __state = __instance.IsStaggering();

            private static void Postfix(Character __instance, bool __state)
            {
                try
                {
                    if (__state || __instance.IsPlayer()) return; // must be a fresh break
                    // Only a stagger within 0.5 s of the local player's last hit on this foe
                    // counts.
                    if (!lastHitByMe.TryGetValue(__instance.GetInstanceID(), out float t) || Time.time - t > 0.5f) return;
                    TalismanEffects.OnStanceBreak(__instance);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("Stance break: " + e.Message); }
            }
        }
    }
}
