using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Elden Ring status meters on creatures and the player: hits fill them, a full one procs and grows,
    /// and they drain a while after the last hit.</summary>
    public static class StatusBuildup
    {
        // Meter slots: bleed, frostbite, poison, scarlet rot (Endurance resists them on the player), then the
        // two Mind resists.
        public const int Bleed = 0, Frost = 1, Poison = 2, Rot = 3;
        /// <summary>Affinity names in meter-slot order.</summary>
        public static readonly string[] Affinities = { "blood", "cold", "poison", "rot" };
        private const string AffinityKey = "IxleVik.Affinity";
        private static readonly string[] ProcNames = { "Bleed", "Frostbite", "Poisoned", "Scarlet Rot" };

        public class Meter
        {
            public float[] Value = new float[6];   // fill, 0..1
            internal readonly int[] Procs = new int[6];
            internal readonly float[] Dot = new float[6], DotUntil = new float[6];
            internal float LastHit = -100f, LastProc = -100f, FrostUntil = -100f, NextTick;
            internal Character By;   // the local player, once its hits build this meter: a proc kill is its kill
        }

        public static Meter PlayerMeter = new Meter();
        public static readonly Dictionary<Character, Meter> Meters = new Dictionary<Character, Meter>();
        public static ConfigEntry<float> PoisonTime, RotTime;
        [System.ThreadStatic] private static bool procHit;

        /// <summary>True while a proc's damage is being dealt.</summary>
        internal static bool ProcHit => procHit;

        public static void Bind(ConfigFile c)
        {
            PoisonTime = c.Bind("Status buildup", "Poison duration", 10f, "Seconds the poison proc's damage is spread over.");
            RotTime = c.Bind("Status buildup", "Scarlet Rot duration", 20f, "Seconds the scarlet rot proc's damage is spread over.");
        }

        public static int Affinity(ItemDrop.ItemData w) =>
            w != null && w.m_customData.TryGetValue(AffinityKey, out var name) ? System.Array.IndexOf(Affinities, name) : -1;

        /// <summary>"none" (or any other name) takes the affinity off.</summary>
        public static void SetAffinity(ItemDrop.ItemData w, string name)
        {
            if (System.Array.IndexOf(Affinities, name) >= 0) w.m_customData[AffinityKey] = name;
            else w.m_customData.Remove(AffinityKey);
        }

        private static Meter Of(Character c, bool make)
        {
            if (c == Player.m_localPlayer) return PlayerMeter;
            if (!Meters.TryGetValue(c, out var m) && make) Meters[c] = m = new Meter();
            return m;
        }

        /// <summary>Buildup that fills a meter: the creature's size (bosses bigger), or the player's resistance plus
        /// 2 per Endurance or Mind point; each proc within the reset time makes it grow.</summary>
        public static float Size(Character c, Meter m, int slot)
        {
            float size;
            if (c.IsPlayer())
            {
                var stats = SoulsData.Ensure() ? SoulsData.StatValues : new[] { 10, 10, 10, 10, 10, 10, 10 };
                size = Plugin.PlayerResist.Value + 2f * stats[(int)(slot <= Rot ? Stat.Endurance : Stat.Mind)];
            }
            else size = (Plugin.ResistBase.Value + c.GetMaxHealth() * Plugin.ResistPerHealth.Value) * (c.IsBoss() ? Plugin.BossResistMult.Value : 1f);
            return size * Mathf.Pow(Plugin.ResistGrowth.Value, m.Procs[slot]);
        }

        private static bool BleedImmune(Character c)
        {
            if (c.m_faction == Character.Faction.Undead) return true;
            string name = c.gameObject.name.ToLowerInvariant();
            foreach (var t in Plugin.BleedImmune.Value.Split(','))
                if (t.Trim().Length > 0 && name.Contains(t.Trim().ToLowerInvariant())) return true;
            return false;
        }

        /// <summary>What one hit adds to each meter: the weapon's affinity (more for power attacks), frost and poison
        /// damage; the local player's hits gain Arcane's bonus and the talismans'.</summary>
        private static float[] BuildupOf(HitData hit, Character attacker)
        {
            var add = new float[6];
            var h = attacker as Humanoid;
            var w = h?.GetCurrentWeapon();
            int affinity = Affinity(w);
            if (affinity >= 0) add[affinity] = Plugin.AffinityBuildup.Value * (h.InAttack() && AttackState.Secondary(h) ? Plugin.PowerAttackBuildup.Value : 1f);
            add[Frost] += hit.m_damage.m_frost * Plugin.FrostPerDamage.Value;
            add[Poison] += hit.m_damage.m_poison * Plugin.PoisonPerDamage.Value;
            if (attacker == null || attacker != Player.m_localPlayer) return add;
            int arcane = SoulsData.Ensure() ? SoulsData.StatValues[(int)Stat.Arcane] : 10;
            float arcaneMult = 1f + Mathf.Max(0, arcane - 10) * Plugin.ArcaneBuildupPerPoint.Value / 100f;
            add[Bleed] *= arcaneMult * TalismanEffects.BleedMult(w);
            add[Poison] *= arcaneMult;
            add[Rot] *= arcaneMult;
            TalismanEffects.Buildup(add);
            return add;
        }

        /// <summary>Fills the meters; by is the local player when its hit builds them.</summary>
        public static void Add(Character c, float[] add, Character by = null)
        {
            Meter m = null;
            for (int i = 0; i < add.Length; i++)
            {
                if (add[i] <= 0f || i == Bleed && BleedImmune(c)) continue;
                m = m ?? Of(c, true);
                if (by != null) m.By = by;
                m.LastHit = Time.time;
                m.Value[i] += add[i] / Size(c, m, i);
                if (m.Value[i] >= 1f) Proc(c, m, i);
            }
        }

        private static void Proc(Character c, Meter m, int slot)
        {
            m.Value[slot] = 0f;
            if (c == Player.m_localPlayer && TalismanEffects.ShrugOff())
            {
                c.Message(MessageHud.MessageType.Center, "Shrugged off");
                return;
            }
            m.Procs[slot]++;
            m.LastProc = Time.time;
            if (slot > Rot) return;
            DamageText.instance?.ShowText(DamageText.TextType.Weak, c.GetTopPoint(), ProcNames[slot], c.IsPlayer());
            float max = c.GetMaxHealth();
            if (slot == Bleed) Hurt(c, max * (c.IsBoss() ? Plugin.BleedBossPercent.Value : Plugin.BleedPercent.Value) / 100f);
            else if (slot == Frost)
            {
                Hurt(c, max * Plugin.FrostbitePercent.Value / 100f);
                m.FrostUntil = Time.time + Plugin.FrostbiteDuration.Value;
            }
            else
            {
                float time = Mathf.Max(1f, (slot == Poison ? PoisonTime : RotTime).Value);
                m.Dot[slot] = max * (slot == Poison ? Plugin.PoisonPercent : Plugin.RotPercent).Value / 100f / time;
                m.DotUntil[slot] = Time.time + time;
            }
        }

        /// <summary>Proc damage: a plain hit of no type and no attacker, so armour, the curve, enemy scaling and the meters
        /// leave it be (KillPatch credits the kill).</summary>
        private static void Hurt(Character c, float amount)
        {
            var hit = new HitData { m_point = c.GetCenterPoint() };
            hit.m_damage.m_damage = amount;
            procHit = true;
            try { c.Damage(hit); }
            finally { procHit = false; }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class HitPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (procHit || hit == null || __instance.IsDead()) return;
                try
                {
                    var m = Of(__instance, false);
                    if (m != null && Time.time < m.FrostUntil) hit.m_damage.Modify(1f + Plugin.FrostbiteDamageTaken.Value / 100f);
                    var attacker = hit.GetAttacker();
                    Add(__instance, BuildupOf(hit, attacker), attacker == Player.m_localPlayer ? attacker : null);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("Status buildup: " + e.Message); }
            }
        }

        /// <summary>Meters drain after the decay delay, grown resistance resets, and poison and rot tick once a second.</summary>
        [HarmonyPatch(typeof(Character), "FixedUpdate")]
        private static class TickPatch
        {
            private static void Postfix(Character __instance)
            {
                var m = Of(__instance, false);
                if (m == null || __instance.IsDead()) return;
                float now = Time.time;
                if (now - m.LastHit >= Plugin.DecayDelay.Value)
                    for (int i = 0; i < m.Value.Length; i++)
                        m.Value[i] = Mathf.Max(0f, m.Value[i] - Plugin.DecayPerSecond.Value / 100f * Time.deltaTime);
                if (now - m.LastProc > Plugin.ResistResetTime.Value) System.Array.Clear(m.Procs, 0, m.Procs.Length);
                if (now < m.NextTick) return;
                m.NextTick = now + 1f;
                float dot = 0f;
                for (int i = 0; i < m.Dot.Length; i++) if (now < m.DotUntil[i]) dot += m.Dot[i];
                if (dot > 0f) Hurt(__instance, dot);
            }
        }

        /// <summary>A creature dying of a proc the local player's hits built is the player's kill: runes and all.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class KillPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData ___m_lastHit)
            {
                if (procHit && ___m_lastHit != null && Of(__instance, false)?.By is Character by) ___m_lastHit.SetAttacker(by);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            private static void Postfix(Character __instance)
            {
                if (__instance == Player.m_localPlayer) PlayerMeter = new Meter();
                else Meters.Remove(__instance);
            }
        }
    }

    /// <summary>A timed speed factor, as a status effect so it shows and runs out with the others.</summary>
    public static class Slow
    {
        public static void Apply(Character target, float speedMult, float seconds, string label)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "RS_Slow_" + label;
            se.m_name = label;
            se.m_ttl = seconds;
            se.m_speedModifier = speedMult - 1f;
            target.GetSEMan().AddStatusEffect(se, true);
        }
    }
}
