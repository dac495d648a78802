/*
 * Lets talisman effects scale the local player's stamina costs and guard regeneration through
 * Harmony patches. Attack costs are changed on the result of GetAttackStamina. Jumps, sneaking and
 * blocks are told apart by a thread-static scope that their prefixes set and their finalizers
 * clear, so the UseStamina prefix knows which kind of spend it is adjusting. A spend made outside
 * these scopes passes through unchanged.
 */
using System;
using HarmonyLib;

namespace IxleVik
{
    /// <summary>The talisman stamina hooks, called where the game spends or regains the local player's stamina.
    /// Jumps, sneaking and blocks spend through UseStamina, so each marks its scope for the spend inside it.</summary>
    internal static class StaminaHooks
    {
        private enum Use { None, Jump, Sneak, Block }
        /// <summary>
        /// ThreadStatic keeps a scope set on one thread hidden from UseStamina on another. A
        /// finalizer always resets the scope to None rather than to any outer scope.
        /// </summary>
        [ThreadStatic] private static Use scope;

        private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<SEMan, Character> SeOwner = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        private static class AttackPatch
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                // Both checks are needed: if the owner and the local player were both null, the
                // first comparison alone would match.
                if (Owner(__instance) == Player.m_localPlayer && Player.m_localPlayer != null) TalismanEffects.AttackStamina(ref __result);
            }
        }

        [HarmonyPatch(typeof(Character), "Jump")]
        private static class JumpPatch
        {
            private static void Prefix() => scope = Use.Jump;
            /// <summary>
            /// A finalizer runs even if Jump throws, so the scope cannot stay set and tag later
            /// spends.
            /// </summary>
            private static void Finalizer() => scope = Use.None;
        }

        [HarmonyPatch(typeof(Player), "OnSneaking")]
        private static class SneakPatch
        {
            private static void Prefix() => scope = Use.Sneak;
            private static void Finalizer() => scope = Use.None;
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockPatch
        {
            private static void Prefix() => scope = Use.Block;
            private static void Finalizer() => scope = Use.None;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        private static class SpendPatch
        {
            private static void Prefix(Player __instance, ref float v)
            {
                if (__instance != Player.m_localPlayer) return;
                if (scope == Use.Jump) TalismanEffects.JumpStamina(ref v);
                else if (scope == Use.Sneak) TalismanEffects.SneakStamina(ref v);
                else if (scope == Use.Block) TalismanEffects.BlockStamina(ref v);
            }
        }

        /// <summary>The stamina regeneration the local player keeps while guarding.</summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        private static class GuardRegenPatch
        {
            private static void Postfix(SEMan __instance, ref float staminaMultiplier)
            {
                var c = SeOwner(__instance);
                if (c != null && c == Player.m_localPlayer && c.IsBlocking()) staminaMultiplier = TalismanEffects.GuardRegen(staminaMultiplier);
            }
        }
    }
}
