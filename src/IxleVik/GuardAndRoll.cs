using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Chip damage (Elden Ring): a blocked hit still lets a configurable share of the blocked damage
    /// through, by what blocks it (tower shield, buckler, any other shield or a weapon). With too little
    /// stamina the guard breaks instead.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class GuardPatch
    {
        /// <summary>
        /// The pre-block damage is cloned so the postfix can measure how much the block removed. It
        /// stays default for anyone but the local player.
        /// </summary>
        private static void Prefix(Humanoid __instance, HitData hit, out HitData.DamageTypes __state)
        {
            __state = default;
            if (__instance == Player.m_localPlayer && hit != null) __state = hit.m_damage.Clone();
        }

        private static void Postfix(Humanoid __instance, HitData hit, bool __result, HitData.DamageTypes __state)
        {
            try
            {
                // A false result means nothing was blocked, so there is no chip or guard break.
                if (!__result || __instance != Player.m_localPlayer || hit == null) return;
                var p = (Player)__instance;
                // Guard break: out of stamina, the block staggers you.
                if (CombatConfig.GuardBreak.Value && !EldenheimCompat.Active && !p.HaveStamina() && !p.IsStaggering())
                {
                    // The !IsStaggering check above keeps a stagger from being restarted.
                    // Returning here skips the chip step for a broken guard.
                    p.Stagger(hit.m_dir);
                    DamageText.instance?.ShowText(DamageText.TextType.Weak, hit.m_point + Vector3.up * 0.5f, "Guard broken", false);
                    return;
                }
                // Called through reflection. With no blocker the name is empty and the shield chip
                // applies.
                var blocker = Blocker.Invoke(__instance, null) as ItemDrop.ItemData;
                string name = blocker != null && blocker.m_dropPrefab != null ? blocker.m_dropPrefab.name : "";
                // Matched on the prefab name, with "Tower" tested before "Buckler". Weapons and
                // other shields take ShieldChip.
                float chip = name.Contains("Tower") ? CombatConfig.TowerChip.Value
                           : name.Contains("Buckler") ? CombatConfig.BucklerChip.Value
                           : CombatConfig.ShieldChip.Value;
                if (chip <= 0f) return;                      // blocked in full
                float before = __state.GetTotalDamage();
                float after = hit.m_damage.GetTotalDamage();
                // Example: 100 before, 20 after and chip 0.05 give 80 × 0.05 = 4 extra.
                float chipDamage = (before - after) * chip; // damage still dealt through the guard
                if (chipDamage <= 0.01f) return;              // nothing to add
                // Scaling by (after + chipDamage) / after keeps the mix of types that is left: 24 /
                // 20 = 1.2. If the block left nothing, the pre-block damage is restored and scaled
                // by chip, e.g. 100 × 0.05 = 5.
                if (after > 0.01f) hit.m_damage.Modify((after + chipDamage) / after);
                else { hit.m_damage = __state; hit.m_damage.Modify(chip); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Guard: " + e.Message); }
        }

        /// <summary>
        /// Resolved once. Humanoid.GetCurrentBlocker is not public.
        /// </summary>
        private static readonly MethodInfo Blocker =
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        /// <summary>A weapon (no shield) blocks with more power than vanilla, by the weapon guard boost.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), new Type[] { typeof(int), typeof(float) })]
        private static class WeaponGuardBoost
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                var t = __instance.m_shared.m_itemType;
                // Only weapon item types are boosted. Shields keep vanilla block power.
                if (t != ItemDrop.ItemData.ItemType.OneHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
                    t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return;
                // Clamped at 1, so a setting below 1 never weakens a guard. Example: 60 × 1.5 =
                // 90.
                __result *= Mathf.Max(1f, CombatConfig.WeaponGuard.Value);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class ControlsPatch
    {
        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer) return;
            try
            {
                // Returns before the feint check, so a charge cannot be cancelled while drinking.
                if (CombatConfig.FlaskLock.Value && Flask.Drinking)
                {
                    // Only attack, block and roll inputs are cleared; movement input is untouched.
                    attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = dodge = false;
                    return;
                }
                if (CombatConfig.Feint.Value && AttackState.Charging && (block || dodge))
                    CancelCharge(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Controls: " + e.Message); }
        }

        /// <summary>
        /// Feint: cut the charged attack short on block or roll.
        /// The attack is stopped, the animation speed reset and the animator faded back to the last
        /// locomotion state, so the character doesn't stay stuck in the pull-back pose.
        /// </summary>
        private static void CancelCharge(Player p)
        {
            AttackState.Charging = false;
            var attack = CurrentAttack(p);
            // The field is cleared too, so Humanoid no longer holds the stopped attack.
            if (attack != null) { attack.Stop(); CurrentAttack(p) = null; }
            // The synced animation speed and the local Animator speed are both reset, since a
            // charge may have changed them.
            ZAnim(p)?.SetSpeed(1f);
            var anim = Anim(p);
            if (anim != null)
            {
                anim.speed = 1f;
                // A hash of 0 means no locomotion state has been seen yet, so there is nothing to
                // fade back to.
                if (Locomotion.Hash != 0) anim.CrossFadeInFixedTime(Locomotion.Hash, 0.12f);
            }
            DamageText.instance?.ShowText(DamageText.TextType.Normal, p.GetTopPoint(), "Feint", false);
        }

        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Character, Animator> Anim =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    }

    /// <summary>
    /// Locomotion tracking: remembers the walk or run state the local player is in, read from the Animator
    /// right after CharacterAnimEvent.CustomFixedUpdate, so a cancelled attack can go back to it.
    /// </summary>
    internal static class Locomotion
    {
        public static int Hash;                   // 0 until the character has walk or run state

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Char =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> Anim =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class Track
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                // Only plain ground walking or running is recorded, so a cancel never returns into
                // an attack, roll, stagger, crouch or seat.
                if (!(Char(__instance) is Player p) || p != Player.m_localPlayer) return;
                var anim = Anim(__instance);
                if (anim == null || p.InAttack() || p.InDodge() || p.IsStaggering() ||
                    !p.IsOnGround() || p.IsCrouching() || p.IsSitting() || p.IsAttached()) return;
                if (anim.IsInTransition(0)) return; // the walk-run state that is leaving is not the one the body keeps
                Hash = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            }
        }
    }

    /// <summary>No roll while a menu is open (keyboard and mouse only; a gamepad may still roll).</summary>
    [HarmonyPatch(typeof(Player), "Dodge")]
    internal static class NoMenuDodge
    {
        private static bool Prefix(Player __instance)
        {
            // Returning false skips the vanilla Dodge. Gamepad rolls are never blocked here.
            return !(__instance == Player.m_localPlayer && !ZInput.IsGamepadActive() &&
                (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()));
        }
    }

    [HarmonyPatch(typeof(Player), "Dodge")]
    internal static class BackstepPatch
    {
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");
        public static float Until;

        private static void Prefix(Player __instance, ref Vector3 dodgeDir)
        {
            if (__instance != Player.m_localPlayer || !CombatConfig.Backstep.Value) return;
            // Any movement input keeps the vanilla roll direction.
            if (MoveDir(__instance).magnitude >= 0.1f) return; // vanilla direction rules apply
            var back = -LookDir(__instance);
            back.y = 0f;
            // With the look direction nearly vertical, the flattened vector is too short to
            // normalize, so vanilla applies.
            if (back.sqrMagnitude < 0.01f) return;
            dodgeDir = back.normalized;
            Until = Time.time + 0.6f; // the stamina postfix reads this window
        }

        [HarmonyPatch(typeof(Player), "GetDodgeStaminaUse")]
        private static class StaminaPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                // Any stamina query within 0.6 s of a backstep is scaled. Example: 0.6 × the roll
                // cost.
                if (__instance == Player.m_localPlayer && Time.time < Until)
                    __result *= CombatConfig.BackstepStamina.Value;
            }
        }
    }

    /// <summary>
    /// Roll out of attacks (Elden Ring): a roll queued late in a swing stops the swing at once and goes
    /// back to locomotion, so the queued roll starts now instead of after the recovery.
    /// Where each swing really ends is learned per animator state from swings that ran out uncut;
    /// until then an assumed end is used.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class DodgeCancelPatch
    {
        private static readonly AccessTools.FieldRef<Player, float> Queued =
            AccessTools.FieldRefAccess<Player, float>("m_queuedDodgeTimer");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Character, Animator> Anim =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
        /// <summary>
        /// Learned end of each swing in normalized time, keyed by animator state fullPathHash.
        /// </summary>
        private static readonly Dictionary<int, float> swingEnd = new Dictionary<int, float>();

        /// <summary>
        /// Used until a swing of that state has run to its end uncut.
        /// </summary>
        private const float AssumedEnd = 0.77f;
        private static int lastSwing;
        private static float lastSwingAt;
        private static bool cut;

        private static void Learn(Player p, Animator anim)
        {
            bool attacking = p.InAttack();
            var state = anim.GetCurrentAnimatorStateInfo(0);
            if (attacking && state.tagHash == AttackTag && !anim.IsInTransition(0))
            {
                // A new swing state starts with no cut recorded.
                if (state.fullPathHash != lastSwing) cut = false;
                lastSwing = state.fullPathHash;
                // Taken modulo 1 so a looping state still gives a position within one cycle.
                lastSwingAt = state.normalizedTime % 1f;
                return;
            }
            if (!attacking && lastSwing != 0)
            {
                // The last position seen before the attack ended is where the swing stops. Cut
                // swings, and those leaving before 0.3, would record too early an end.
                if (!cut && lastSwingAt > 0.3f) swingEnd[lastSwing] = lastSwingAt; // how far the uncut swing ran
                lastSwing = 0;
                cut = false;
            }
        }

        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !CombatConfig.DodgeCancel.Value) return;
            try
            {
                var anim = Anim(__instance);
                if (anim == null) return;
                // Learn runs every update, even when no roll is queued, so swing ends keep being
                // measured.
                Learn(__instance, anim);
                if (Queued(__instance) <= 0f || !__instance.InAttack() || __instance.InDodge() ||
                    !__instance.IsOnGround() || __instance.IsStaggering()) return;
                // A charge is left to the feint. With no known locomotion state there is nowhere
                // to return.
                if (AttackState.Charging || Locomotion.Hash == 0) return;
                var state = anim.GetCurrentAnimatorStateInfo(0);
                // A transition into another attack-tagged state is a combo chaining on, so it is
                // not cut.
                if (anim.IsInTransition(0) && anim.GetNextAnimatorStateInfo(0).tagHash == AttackTag) return; // going into the next swing
                if (state.tagHash != AttackTag) return;
                float end = swingEnd.TryGetValue(state.fullPathHash, out float learned) ? learned : AssumedEnd;
                if (state.normalizedTime % 1f < end * CombatConfig.DodgeCancelFrom.Value) return;
                // Marks the swing as cut so Learn does not record its cut point as its end.
                cut = true;
                var attack = CurrentAttack(__instance);
                if (attack != null) { attack.Stop(); CurrentAttack(__instance) = null; }
                ZAnim(__instance)?.SetSpeed(1f);
                anim.speed = 1f;
                // Jumps straight into the remembered locomotion state with no fade, so the queued
                // roll can start at once.
                anim.Play(Locomotion.Hash, 0, 0f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Roll out of attack: " + e.Message); }
        }
    }
}
