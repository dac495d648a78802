using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Equip load classes by the share of max carry weight worn.</summary>
    public enum LoadClass { Light, Medium, Heavy, Overloaded }

    public static class EquipLoad
    {
        /// <summary>Elden Ring's bands: under 30% light, under 70% medium, up to 100% heavy, past it overloaded.</summary>
        public static LoadClass Class(Player p)
        {
            float worn = 0f;
            foreach (var i in p.GetInventory().GetAllItems()) if (i.m_equipped) worn += i.GetWeight();
            float r = worn / Mathf.Max(1f, p.GetMaxCarryWeight());
            return r < 0.3f ? LoadClass.Light : r < 0.7f ? LoadClass.Medium : r <= 1f ? LoadClass.Heavy : LoadClass.Overloaded;
        }

        public static string Name(LoadClass c) => c.ToString();
    }

    /// <summary>The local player's attacks: the charged heavy attack, and the foes they hit (for StanceBreak's window).</summary>
    public static class AttackState
    {
        public static bool Charging;

        internal static readonly AccessTools.FieldRef<Humanoid, bool> Secondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        /// <summary>A charge lasts while the secondary attack runs and its button stays held.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class HoldPatch
        {
            private static void Postfix(Player __instance, bool secondaryAttackHold)
            {
                if (__instance != Player.m_localPlayer) return;
                Charging = secondaryAttackHold && __instance.InAttack() && Secondary(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class HitPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit != null && __instance != Player.m_localPlayer && hit.GetAttacker() == Player.m_localPlayer) StanceBreak.NoteHit(__instance);
            }
        }
    }

    /// <summary>Dual wielding: held while equipping, the two-hand modifier puts a one-handed weapon into the left hand
    /// beside the right-hand one, and with a weapon there Guard is the left-hand attack. Its patches join the style
    /// switch and Combat Only, and yield to Eldenheim.</summary>
    public static class DualWield
    {
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Right =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> Current =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Swung =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        // On a gamepad the modifier is the Use button that equips, so it counts only once held this long.
        private const float PadHold = 0.3f;
        private static float modifierHeldFor;
        [System.ThreadStatic] private static bool leftSwing;

        /// <summary>A one-handed weapon in the left hand; shields and bows are the game's own left items.</summary>
        public static ItemDrop.ItemData LeftWeapon(Player p)
        {
            var l = Left(p);
            return l != null && l.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? l : null;
        }

        private static bool OneHanded(ItemDrop.ItemData i) => i != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;

        private static bool Modifier() => ErEngine.Controller.Held("TwoHandModifier") && (!ZInput.IsGamepadActive() || modifierHeldFor >= PadHold);

        [HarmonyPatch(typeof(Player), "Update")]
        private static class HoldPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) modifierHeldFor = ErEngine.Controller.Held("TwoHandModifier") ? modifierHeldFor + Time.deltaTime : 0f;
            }
        }

        /// <summary>With the modifier held, a one-handed weapon equipped beside a one-handed right-hand weapon goes to
        /// the left hand, in place of whatever was there.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class EquipPatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                var right = Right(__instance);
                if (__instance != Player.m_localPlayer || item == right || !OneHanded(item) || !OneHanded(right) || !Modifier()) return true;
                if (Left(__instance) != null) __instance.UnequipItem(Left(__instance), false);
                Left(__instance) = item;
                item.m_equipped = true;
                __result = true;
                return false;
            }
        }

        /// <summary>With a weapon in the left hand, Guard is its attack: a press swings it, and it never guards.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class SwingPatch
        {
            private static void Prefix(Player __instance, ref bool attack, ref bool block, ref bool blockHold)
            {
                if (__instance != Player.m_localPlayer || LeftWeapon(__instance) == null) return;
                leftSwing = block && !__instance.InAttack();
                attack |= leftSwing;
                block = blockHold = false;
            }

            private static void Finalizer() => leftSwing = false;
        }

        /// <summary>While the left swing starts and runs, the weapon in use is the left one: the game's attack swings
        /// it, and the hit's damage, bonuses and buildup are its own.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentWeapon))]
        private static class WeaponPatch
        {
            private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                if (__instance != Player.m_localPlayer) return;
                var left = LeftWeapon((Player)__instance);
                var swing = Current(__instance);
                if (left != null && (leftSwing || swing != null && Swung(swing) == left)) __result = left;
            }
        }
    }

    /// <summary>Greases: using one gives the held weapon its affinity, as the affinity command does.</summary>
    public static class Greases
    {
        private static readonly string[] Names = { "Blood Grease", "Freezing Grease", "Poison Grease", "Rot Grease" };

        public static void Register()
        {
            for (int i = 0; i < Names.Length; i++)
            {
                string affinity = StatusBuildup.Affinities[i], name = Names[i];
                SoulsItems.AddItem("RS_Grease_" + Names[i].Split(' ')[0], name,
                    "Coats the weapon in your hand: its hits build " + affinity + " buildup.", p =>
                    {
                        var w = p.GetCurrentWeapon();
                        if (w == null) { p.Message(MessageHud.MessageType.Center, "Hold a weapon to grease it"); return false; }
                        StatusBuildup.SetAffinity(w, affinity);
                        p.Message(MessageHud.MessageType.Center, name + " applied");
                        return true;
                    });
            }
        }
    }

    /// <summary>Sacred seals: the Wooden Cross casts at the foe nearest the crosshair; the strike lands after the fire time.</summary>
    public static class SacredSeals
    {
        public const string Seal = "RS_WoodenCross";

        private class Strike { public Player Caster; public Character Target; public float At; public HitData.DamageTypes Damage; }
        private static readonly List<Strike> pending = new List<Strike>();
        internal static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");

        public static void Register()
        {
            var d = SoulsItems.MakeItem(Seal, "Wooden Cross", "A sacred seal: casts a holy strike at the foe you aim at.", 1);
            var s = d.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            s.m_skillType = Skills.SkillType.ElementalMagic;
            s.m_damages.m_spirit = 30f;
            s.m_weight = 1f;
        }

        /// <summary>The living foe nearest the look ray, within the aim radius of it and the seal's range.</summary>
        private static Character Aim(Player p)
        {
            Vector3 eye = p.GetCenterPoint(), dir = LookDir(p).normalized;
            Character best = null;
            float bestOff = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
                Vector3 to = c.GetCenterPoint() - eye;
                float along = Vector3.Dot(to, dir);
                if (along <= 0f || to.magnitude > TalismanEffects.SealRange) continue;
                float off = Mathf.Max(0f, (to - dir * along).magnitude - c.GetRadius());
                if (off > Plugin.SealAimRadius.Value || off >= bestOff) continue;
                best = c;
                bestOff = off;
            }
            return best;
        }

        private static void Cast(Player p)
        {
            var target = Aim(p);
            if (target == null) { p.Message(MessageHud.MessageType.Center, "No foe in reach"); return; }
            float cost = TalismanEffects.SealEitr;
            if (p.GetEitr() < cost) { p.Message(MessageHud.MessageType.Center, "Not enough eitr"); return; }
            p.UseEitr(cost);
            // The holy bonus is the one in force when the seal is raised, before this cast counts.
            var dmg = p.GetCurrentWeapon().m_shared.m_damages.Clone();
            dmg.Modify(TalismanEffects.HolyMult);
            pending.Add(new Strike { Caster = p, Target = target, At = Time.time + Plugin.SealFireTime.Value, Damage = dmg });
            TalismanEffects.OnSpellCast();
        }

        private static void Land(Strike s)
        {
            if (s.Target == null || s.Target.IsDead() || s.Caster == null) return;
            var hit = new HitData { m_damage = s.Damage, m_skill = Skills.SkillType.ElementalMagic, m_point = s.Target.GetCenterPoint() };
            hit.m_dir = (s.Target.transform.position - s.Caster.transform.position).normalized;
            hit.SetAttacker(s.Caster);
            s.Target.Damage(hit);
            TalismanEffects.OnSpellHit(s.Caster, s.Target);
        }

        private static bool Held(Player p) => p.GetCurrentWeapon()?.m_dropPrefab?.name == Seal;

        /// <summary>An attack with the seal in hand casts instead of swinging.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class CastPatch
        {
            private static void Prefix(Player __instance, ref bool attack, ref bool secondaryAttack)
            {
                if (__instance != Player.m_localPlayer || !(attack || secondaryAttack) || __instance.InAttack() || !Held(__instance)) return;
                attack = secondaryAttack = false;
                Cast(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class FirePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || pending.Count == 0) return;
                foreach (var s in pending.ToArray())
                {
                    if (Time.time < s.At) continue;
                    pending.Remove(s);
                    Land(s);
                }
            }
        }
    }

    // Plain stand-in for the camera: the lock-on camera's view is the renderer's; the targeting and the turning are real.
    /// <summary>Runeheim's own lock-on: the LockOn binding locks on to the foe nearest the crosshair within LockOnRange
    /// and again releases, and the locked player faces the target. Off while Eldenheim runs (Allowed).</summary>
    public class LockOn : MonoBehaviour
    {
        public static bool Allowed;
        public static Character Target;

        private const float BreakAt = 1.5f;      // a lock breaks at half as far again as it can be taken
        private const float FlickTime = 0.2f;    // a flick is the mouse's sideways movement within this long
        private const float AssistRange = 6f;    // UnlockedAimAssist's reach
        private bool held;
        private float flick, flickFrom = -1f;

        private static float Range => ErEngine.Settings.LockOnRange.Value;

        private void Update()
        {
            var p = Player.m_localPlayer;
            bool now = Allowed && p != null && ErEngine.Controller.Held("LockOn"), pressed = now && !held;
            held = now;
            if (!Allowed || p == null || p.IsDead()) { Target = null; return; }
            if (pressed) Press(p);
            if (Target is null) return;
            // The target died: the lock moves on with auto lock-on, else it ends.
            if (!Target || Target.IsDead()) Target = ErEngine.Settings.AutoLockOn.Value ? Nearest(p) : null;
            else if (Vector3.Distance(p.transform.position, Target.transform.position) > Range * BreakAt) Target = null;
            else Flick(p);
        }

        private static void Press(Player p)
        {
            if (!(Target is null)) { Target = null; return; }
            Target = Nearest(p);
            // Nothing to lock onto: recentre the camera behind the player, unless NoLockOnRecentre.
            if (Target == null && !ErEngine.Settings.NoLockOnRecentre.Value) SacredSeals.LookDir(p) = p.transform.forward;
        }

        /// <summary>A sideways mouse flick of LockOnSwitchFlick pixels switches to the next foe that way.</summary>
        private void Flick(Player p)
        {
            float dx = ZInput.GetMouseDelta().x;
            if (dx != 0f && Time.time - flickFrom > FlickTime) { flickFrom = Time.time; flick = 0f; }
            flick += dx;
            if (Mathf.Abs(flick) < ErEngine.Settings.LockSwitchFlick.Value) return;
            Target = Next(p, Mathf.Sign(flick)) ?? Target;
            flick = 0f;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        private static List<Character> Foes(Player p, float range) =>
            Character.GetAllCharacters().FindAll(c => !c.IsDead() && BaseAI.IsEnemy(p, c) && Vector3.Distance(p.transform.position, c.transform.position) <= range);

        /// <summary>The living foe within range nearest the crosshair (the look direction), in front.</summary>
        private static Character Nearest(Player p)
        {
            Character best = null;
            float bestAngle = 90f;
            foreach (var c in Foes(p, Range))
            {
                float angle = Vector3.Angle(Flat(SacredSeals.LookDir(p)), Flat(c.transform.position - p.transform.position));
                if (angle < bestAngle) { best = c; bestAngle = angle; }
            }
            return best;
        }

        /// <summary>The foe in range next to the target the given way (1 right, -1 left), as the player sees them.</summary>
        private static Character Next(Player p, float way)
        {
            Vector3 at = Flat(Target.transform.position - p.transform.position);
            Character best = null;
            float bestTurn = 180f;
            foreach (var c in Foes(p, Range))
            {
                Vector3 to = Flat(c.transform.position - p.transform.position);
                float turn = Vector3.Angle(at, to) * Mathf.Sign(Vector3.Cross(at, to).y) * way;
                if (c != Target && turn > 0f && turn < bestTurn) { best = c; bestTurn = turn; }
            }
            return best;
        }

        private static void Face(Player p, Character c)
        {
            Vector3 to = Flat(c.transform.position - p.transform.position);
            if (to.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(to);
        }

        /// <summary>While locked on, the player faces the target and looks at it.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class FacePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !Target || Target.IsDead()) return;
                Face(__instance, Target);
                SacredSeals.LookDir(__instance) = __instance.transform.forward;
            }
        }

        /// <summary>UnlockedAimAssist: an attack with no lock turns toward the nearest foe within 6 m the way pushed
        /// (or faced), without locking on.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class AimPatch
        {
            private static void Prefix(Player __instance, Vector3 movedir, bool attack, bool secondaryAttack)
            {
                if (__instance != Player.m_localPlayer || !(attack || secondaryAttack) || __instance.InAttack() || !(Target is null) ||
                    !ErEngine.Settings.AutoTarget.Value) return;
                Vector3 way = Flat(movedir.sqrMagnitude > 0.01f ? movedir : __instance.transform.forward);
                Character best = null;
                float bestDist = AssistRange;
                foreach (var c in Foes(__instance, AssistRange))
                {
                    Vector3 to = Flat(c.transform.position - __instance.transform.position);
                    if (Vector3.Angle(way, to) <= 90f && to.magnitude <= bestDist) { best = c; bestDist = to.magnitude; }
                }
                if (best != null) Face(__instance, best);
            }
        }
    }

    /// <summary>The Elden Ring weapon slots: the right hand keeps the other weapon last held there, and the Y key
    /// switches between the two. Patched once and never switched: it runs under every style and under Combat Only.</summary>
    public static class WeaponSlots
    {
        private const string Key = "<Keyboard>/y";   // the Y toggle, an input path as the bindings are
        // The other weapon, kept on each character.
        private static readonly ConditionalWeakTable<Humanoid, ItemDrop.ItemData> other = new ConditionalWeakTable<Humanoid, ItemDrop.ItemData>();

        /// <summary>Switches the right hand to the other weapon (the one in it becomes the other); with none, says so.</summary>
        public static void Toggle(Player p)
        {
            if (!other.TryGetValue(p, out var w) || p.IsItemEquiped(w) || !p.GetInventory().ContainsItem(w))
            {
                p.Message(MessageHud.MessageType.Center, "No other weapon to switch to");
                return;
            }
            p.EquipItem(w);
        }

        // The weapon leaving the right hand is the other one from then on.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class SlotPatch
        {
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (item != null && item == DualWield.Right(__instance) && item.IsWeapon()) other.AddOrUpdate(__instance, item);
            }
        }

        /// <summary>The Y key toggles the local player's right-hand weapon.</summary>
        public class Input : MonoBehaviour
        {
            private bool held;

            private void Update()
            {
                var p = Player.m_localPlayer;
                bool now = p != null && !p.IsDead() && ErEngine.Controller.HeldPath(Key);
                if (now && !held) Toggle(p);
                held = now;
            }
        }
    }
}
