using System.Collections.Generic;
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

    public static class DualWield
    {
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        /// <summary>A one-handed weapon in the left hand; shields and bows are the game's own left items.</summary>
        public static ItemDrop.ItemData LeftWeapon(Player p)
        {
            var l = Left(p);
            return l != null && l.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? l : null;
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

        private class Strike { public Player P; public Character Target; public float At; public HitData.DamageTypes Damage; }
        private static readonly List<Strike> pending = new List<Strike>();
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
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
            pending.Add(new Strike { P = p, Target = target, At = Time.time + Plugin.SealFireTime.Value, Damage = dmg });
            TalismanEffects.OnSpellCast();
        }

        private static void Land(Strike s)
        {
            if (s.Target == null || s.Target.IsDead() || s.P == null) return;
            var hit = new HitData { m_damage = s.Damage, m_skill = Skills.SkillType.ElementalMagic, m_point = s.Target.GetCenterPoint() };
            hit.m_dir = (s.Target.transform.position - s.P.transform.position).normalized;
            hit.SetAttacker(s.P);
            s.Target.Damage(hit);
            TalismanEffects.OnSpellHit(s.P, s.Target);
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

    // Plain stand-in: the lock-on camera is a renderer's job; this holds the state the combat switch sets.
    /// <summary>Runeheim's own lock-on camera.</summary>
    public class LockOn : MonoBehaviour
    {
        public static bool Allowed;
        public static Character Target;
    }

    public static class WeaponSlots
    {
        // Plain stand-in: the Y weapon toggle's input and its slot display belong to the game's HUD.
        public class Input : MonoBehaviour { }
    }
}
