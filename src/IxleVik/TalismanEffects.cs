/*
 * Applies talisman bonuses in combat. Player state comes from an ErEngine simulation when a local
 * controller is active, and from the base game's own character checks otherwise. The simulation
 * calls the public static hooks to adjust stamina costs, poise, knockdown and invulnerability
 * frames. Harmony patches on Player.Update, Character.Damage, BlockAttack, SetHealth, OnDeath and
 * others track state changes and weigh hits. All state sits in static fields shared by these
 * parts. The per-frame tick records when rolls, attacks and feints start, and blocks, hits taken
 * and kills arm one-shot bonuses that the dealt-hit prefix later spends.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Game effects of the talismans. Every hook checks its talisman and is a no-op while CombatOnly
    /// is active. Hits are weighed here rather than rewritten.</summary>
    [HarmonyPatch]
    public static class TalismanEffects
    {
        /// <summary>
        /// Reads the humanoid's private flag for whether its current attack is the secondary one.
        /// HeavyAttack uses it as the heavy-attack test when no simulation is running.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryAttack = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        /// <summary>
        /// Null before a local player exists, so helpers that use it either test it or take it as a
        /// nullable argument.
        /// </summary>
        static Player Me => Player.m_localPlayer;
        // No talisman counts while CombatOnly is active, so every hook that checks one is a no-op then.
        static bool Has(string id) => !CombatOnly.Active && Talismans.Has(id);

        /// <summary>
        /// Yields SkillType.None when there is no player or no weapon in hand, so skill comparisons
        /// fail instead of throwing.
        /// </summary>
        static Skills.SkillType WeaponSkill(Player p)
        {
            ItemDrop.ItemData w = p != null ? p.GetCurrentWeapon() : null;
            return w == null ? Skills.SkillType.None : w.m_shared.m_skillType;
        }

        /// <summary>The engine's local sim; null in pure Valheim.</summary>
        static ErEngine.Sim.Player Sim
        {
            // Only an existing, active local controller supplies a simulation. With none, the
            // helpers below fall back to the base game's Player checks.
            get { ErEngine.Controller c = ErEngine.Controller.Local; return c != null && c.Active ? c.Sim : null; }
        }
        static bool InAttack(ErEngine.Sim.Player s, out ErEngine.Sim.AttackKind k)
        {
            // k is preset so the out parameter is always assigned. When false is returned it holds
            // Light1, which is why callers test the return value before trusting k.
            k = ErEngine.Sim.AttackKind.Light1;
            if (s == null || s.State != ErEngine.Sim.StateKind.Act || !s.Act.Id.IsAttack) return false;
            k = s.Act.Id.Kind;
            return true;
        }
        static bool Jumping(ErEngine.Sim.Player s)
        {
            ErEngine.Sim.AttackKind k;
            // Counts as jumping while an air attack is in progress or while one of the six landing
            // attack kinds plays, so a hit landed on touchdown still gets jump bonuses.
            return s != null && (s.AirAttackState != null || (InAttack(s, out k) &&
                (k == ErEngine.Sim.AttackKind.JumpLightLand || k == ErEngine.Sim.AttackKind.JumpLightLandShort ||
                 k == ErEngine.Sim.AttackKind.JumpHeavyLand || k == ErEngine.Sim.AttackKind.JumpHeavyLandShort ||
                 k == ErEngine.Sim.AttackKind.PairedJumpLand || k == ErEngine.Sim.AttackKind.PairedJumpLandShort)));
        }
        static bool Running(ErEngine.Sim.AttackKind k) =>
            k == ErEngine.Sim.AttackKind.RunLight || k == ErEngine.Sim.AttackKind.RunHeavy || k == ErEngine.Sim.AttackKind.PairedRun;
        static bool RollAttack(ErEngine.Sim.AttackKind k) =>
            k == ErEngine.Sim.AttackKind.RollAttack || k == ErEngine.Sim.AttackKind.PairedRoll;
        /// <summary>
        /// Relies on enum order: every kind from PairedQuick1 through PairedBackstep counts as
        /// paired.
        /// </summary>
        static bool Paired(ErEngine.Sim.AttackKind k) => k >= ErEngine.Sim.AttackKind.PairedQuick1 && k <= ErEngine.Sim.AttackKind.PairedBackstep;
        /// <summary>
        /// Also relies on enum order: every kind up to Quick3, plus the three greatsword quick
        /// kinds, counts as light.
        /// </summary>
        static bool Light(ErEngine.Sim.AttackKind k) => (k <= ErEngine.Sim.AttackKind.Quick3) || (k >= ErEngine.Sim.AttackKind.GreatswordQuick1 && k <= ErEngine.Sim.AttackKind.GreatswordQuick3);
        /// <summary>
        /// A charge or heavy-release action counts as charged only once held for at least 0.25.
        /// Charging, below, needs no hold time and excludes the release kinds.
        /// </summary>
        static bool Charged(ErEngine.Sim.Player s) =>
            s != null && s.State == ErEngine.Sim.StateKind.Act &&
            (ErEngine.Sim.Player.IsChargeKind(s.Act.Id) || ErEngine.Sim.Player.IsHeavyRelease(s.Act.Id)) && s.Act.Held >= 0.25f;
        static bool Charging(ErEngine.Sim.Player s) =>
            s != null && s.State == ErEngine.Sim.StateKind.Act && ErEngine.Sim.Player.IsChargeKind(s.Act.Id);
        static bool Poisoned(Player p)
        {
            // True if the poison buildup meter is above half or the game's poison status effect is
            // active. p must not be null, since its SEMan is read.
            return StatusBuildup.PlayerMeter.Value[StatusBuildup.Poison] > 0.5f ||
                (p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
        }
        static bool Crouching(Player p)
        {
            ErEngine.Sim.Player s = Sim;
            return s != null ? s.Crouching : (p != null && p.IsCrouching());
        }
        static bool Guarding(Player p)
        {
            ErEngine.Sim.Player s = Sim;
            return s != null ? s.Guarding : (p != null && p.IsBlocking());
        }
        /// <summary>
        /// With a simulation, any grip other than Off is power stance. Without one, holding a
        /// two-handed weapon in either hand counts.
        /// </summary>
        static bool PowerStance(Player p)
        {
            ErEngine.Sim.Player s = Sim;
            if (s != null) return s.Grip != ErEngine.Sim.GripKind.Off;
            ItemDrop.ItemData w = p != null ? p.GetCurrentWeapon() : null;
            return w != null && (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
        }
        /// <summary>
        /// With a simulation, heavy means an attack that is a charge, a heavy release or a running
        /// heavy. Without one, it is the game's secondary attack, and p must not be null.
        /// </summary>
        static bool HeavyAttack(Player p, ErEngine.Sim.Player s, bool attack, ErEngine.Sim.AttackKind k)
        {
            return s == null ? (p.InAttack() && SecondaryAttack(p)) :
                (attack && (ErEngine.Sim.Player.IsChargeKind(s.Act.Id) || ErEngine.Sim.Player.IsHeavyRelease(s.Act.Id) || k == ErEngine.Sim.AttackKind.RunHeavy));
        }
        static bool Rolling(Player p)
        {
            ErEngine.Sim.Player s = Sim;
            // Backsteps count as rolls here, so in TickPatch they also set rollStart and arm the
            // roll-based effects.
            if (s != null)
                return s.State == ErEngine.Sim.StateKind.Act && (s.Act.Id.IsRollLike || s.Act.Id.Tag == ErEngine.Sim.ActionTag.Backstep);
            return p != null && p.InDodge();
        }

        /// <summary>
        /// Shared factor for the three 30% discounts: low stamina, sneaking and power-stance
        /// blocking.
        /// </summary>
        const float Discount = 0.7f;
        /// <summary>
        /// Time stamps default to -10 so the short windows tested against them read as expired at
        /// start-up.
        /// </summary>
        static float lastAttack = -10f;
        static bool wasRolling;
        static float rollStart = -10f;
        static float ghostUntil = -10f;
        static float blindUntil = -10f;
        static bool wasFeint;
        /// <summary>
        /// Each stack counter is paired with the time of its last hit, and is reset or restarted
        /// when the gap since that time grows too long.
        /// </summary>
        static int clawStacks; static float clawLast = -10f;
        static int shivStacks; static float shivLast = -10f;
        static int eliteHits; static float eliteLast = -10f;
        static int knuckleHits; static float knuckleLast = -10f;
        static int emberStacks; static float emberLast = -10f;
        static float bloodbagAt = -10f;
        /// <summary>
        /// Cooldowns hold the earliest time the effect may fire again. Starting at 0, they are
        /// ready at once.
        /// </summary>
        static float shrugReady;
        static float wishboneReady;
        /// <summary>
        /// Remembers which roll, by its start time, already had its dodge cost refunded, so WRAITH
        /// STEP pays out once per roll.
        /// </summary>
        static float refundedRoll = -1f;
        /// <summary>
        /// Last dodge cost after DEER HIDE. Written by DodgeCost and refunded by OnDodged, so
        /// DodgeCost must run before OnDodged for a roll.
        /// </summary>
        static float lastDodgeCost;
        /// <summary>
        /// Maps a character's instance id to the time its last attack ended. Filled by
        /// AttackEndPatch and read for ULV FANG.
        /// </summary>
        static readonly Dictionary<int, float> attackEnded = new Dictionary<int, float>();
        static bool wasAttacking;
        /// <summary>
        /// Sampled on each frame without an attack, so on a swing's first frame it holds the crouch
        /// state from just before the swing.
        /// </summary>
        static bool crouchedBeforeAttack;
        static bool veilAttack;
        static float scaleLast = -10f;
        static int scaleStacks;
        static float fenringClawLast = -10f;
        static int fenringClawHits;
        static float hurtAt = -10f;
        /// <summary>
        /// Starts as used, so CULTIST HAND grants nothing until the wearer has been hit.
        /// </summary>
        static bool hurtUsed = true;
        static float crystalReady, crystalUntil = -10f;
        static bool swordArmed;
        /// <summary>
        /// Highest height reached since leaving the ground. TickPatch resets it to the current
        /// height while standing, and MODER WING reads it.
        /// </summary>
        static float peakY = float.MinValue;
        static bool haldorStance;
        static float exultUntil = -10f;
        static float pactHealAt = -10f;
        static int twinTarget;
        static float twinAt = -10f;
        static bool brennaArmed;
        static bool brandArmed;
        /// <summary>
        /// Amount banked by TROLL SPITE while charging, spent by the next charged hit.
        /// </summary>
        static float spiteBonus;
        static int oathStacks;
        /// <summary>
        /// Maps a target's instance id to the time of its last RANCID REMAINS refund.
        /// </summary>
        static readonly Dictionary<int, float> refunded = new Dictionary<int, float>();

        static float rootbindAt = -10f;
        static void Rootbind(Player p)
        {
            // Runs at most once every 1.5s. Each living enemy within 3m of the player gets
            // Slow.Apply with 0.75, 2s and the Rooted label.
            if (Time.time - rootbindAt < 1.5f) return;
            rootbindAt = Time.time;
            foreach (Character c in Character.GetAllCharacters())
                if (c != p && !c.IsDead() && BaseAI.IsEnemy(p, c) &&
                    Vector3.Distance(c.transform.position, p.transform.position) < 3f)
                    Slow.Apply(c, 0.75f, 2f, "Rooted");
        }

        /// <summary>Every monster within 20m that targets the player drops it, and all of them are kept
        /// from sensing the player for 2s (see BlindPatch).</summary>
        static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        static void Vanish(Player p)
        {
            // Does nothing while the previous window is still open, so repeated triggers neither
            // extend it nor clear targets again.
            if (Time.time < blindUntil) return;
            blindUntil = Time.time + 2f;
            foreach (Character c in Character.GetAllCharacters())
            {
                MonsterAI ai = c != null ? c.GetBaseAI() as MonsterAI : null;
                if (ai == null || Vector3.Distance(c.transform.position, p.transform.position) > 20f) continue;
                // Only MonsterAI targets are cleared. Other AI types in range keep their target,
                // though BlindPatch still applies to them.
                if (TargetCreature(ai) == p) TargetCreature(ai) = null;
            }
        }
        static bool Side(Character target, Character attacker)
        {
            // Measured on the ground plane. More than 60 degrees off the target's facing counts as
            // a side, and that includes the back, so callers exclude Behind separately.
            Vector3 d = attacker.transform.position - target.transform.position; d.y = 0f;
            return d.sqrMagnitude > 0.01f && Vector3.Angle(target.transform.forward, d) > 60f;
        }
        static int Hunters(Player p, float range)
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead()) continue;
                BaseAI ai = c.GetBaseAI();
                if (ai != null && ai.GetTargetCreature() == p && Vector3.Distance(c.transform.position, p.transform.position) <= range) n++;
            }
            return n;
        }
        static int EnemiesNear(Player p, float range)
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
                Vector3 d = c.transform.position - p.transform.position; d.y = 0f;
                if (d.magnitude <= range + c.GetRadius() && Vector3.Angle(p.transform.forward, d) < 100f) n++;
            }
            return n;
        }

        /// <summary>CULTIST HOOD: a spell hit that leaves its target dead restores 1 eitr.</summary>
        public static void OnSpellHit(Player p, Character target)
        {
            // Only the local player's hits count. A target that is dead or at zero health yields 1
            // eitr.
            if (p == null || p != Me || target == null || !Has("RS_Tal_CultistHood")) return;
            if (target.IsDead() || target.GetHealth() <= 0f) p.AddEitr(1f);
        }

        /// <summary>CAVE BAT: guard regeneration never falls below 0.5.</summary>
        public static float GuardRegen(float regen)
        {
            // Raises values below 0.5 to 0.5 and leaves higher ones alone.
            return !Has("RS_Tal_CaveBat") ? regen : Mathf.Max(regen, 0.5f);
        }

        /// <summary>FROZEN DRAKE HEART: below 30% stamina, attacks cost 30% less.</summary>
        static float LowStaminaDiscount()
        {
            // Discount is 0.7, so a 10-stamina attack costs 7 here.
            return Me != null && Has("RS_Tal_FrozenDrakeHeart") && Me.GetStaminaPercentage() < 0.3f ? Discount : 1f;
        }

        static bool Behind(Character target, Character attacker)
        {
            Vector3 toAttacker = attacker.transform.position - target.transform.position;
            toAttacker.y = 0f;
            Vector3 forward = target.transform.forward;
            forward.y = 0f;
            // The angle is between the target's flat forward and the flat direction to the
            // attacker. With a configured BackstabAngle of 60, the attacker must be more than 120
            // degrees off the target's facing. Attackers within 0.1m horizontally never count.
            return toAttacker.sqrMagnitude > 0.01f && Vector3.Angle(forward, toAttacker) > 180f - CombatConfig.BackstabAngle.Value;
        }

        // ---- Sim hooks ----
        public static float DodgeCost(float cost)
        {
            // DEER HIDE trims dodges by 12%, and the result is kept so WRAITH STEP can refund
            // exactly what was paid.
            if (Has("RS_Tal_DeerHide")) cost *= 0.88f;
            lastDodgeCost = cost;
            return cost;
        }

        public static float AttackHitCost(ErEngine.Sim.ActionId id, float cost)
        {
            // Example: a guard counter costing 20, with WITHERED BONE and FROZEN DRAKE HEART below
            // 30% stamina, costs 20 × 0.8 × 0.7 = 11.2.
            if (CombatOnly.Active || !id.IsAttack) return cost;
            if (id.Kind == ErEngine.Sim.AttackKind.GuardCounter && Has("RS_Tal_WitheredBone")) cost *= 0.8f;
            cost *= LowStaminaDiscount();
            // BRENNA EMBER: a rolling attack straight out of a swing is free for 2s after the roll starts.
            if (RollAttack(id.Kind) && brennaArmed && Has("RS_Tal_BrennaEmber") && Time.time - rollStart < 2f) return 0f;
            return cost;
        }

        public static void OnDodged()
        {
            if (CombatOnly.Active) return;
            // Every dodge opens or refreshes the 3s GHOST LIGHT window read in HitPatch.
            if (Has("RS_Tal_GhostLight")) ghostUntil = Time.time + 3f;
            // The refund is keyed to rollStart, so a second dodge reported during the same roll is
            // not refunded again.
            if (Has("RS_Tal_WraithStep") && refundedRoll != rollStart && Me != null)
            {
                refundedRoll = rollStart;
                Me.AddStamina(lastDodgeCost);
            }
        }

        public static float KnockdownScale(ErEngine.Sim.Player s, float lost)
        {
            if (CombatOnly.Active) return 1f;
            // For 0.3s after a CRYSTAL GOLEM proc, knockdown is ignored entirely.
            if (Time.time < crystalUntil) return 0f;
            // TROLL SPITE banks 30% of the poise lost during a charge instead of knocking down.
            // For example, losing 20 while charging banks 6.
            if (Charging(s) && Has("RS_Tal_TrollSpite"))
            {
                spiteBonus += lost * 0.3f;
                return 0f;
            }
            return PoiseMult(Charging(s));
        }

        public static float PoiseMult(bool charging)
        {
            if (CombatOnly.Active) return 1f;
            // The factors multiply: BOAR TUSK, BLOB JELLY while guarding and TROLL HIDE while
            // charging give 1.15 × 1.2 × 2 = 2.76.
            float mult = Has("RS_Tal_BoarTusk") ? 1.15f : 1f;
            if (Has("RS_Tal_BlobJelly") && Guarding(Me)) mult *= 1.2f;
            if (charging && Has("RS_Tal_TrollHide")) mult *= 2f;
            return mult;
        }

        public static float ExtraIframes(ErEngine.Sim.Player s)
        {
            ErEngine.Controller c = ErEngine.Controller.Local;
            // Only the local controller's simulation gets extra frames.
            if (CombatOnly.Active || c == null || c.Sim != s || Me == null) return 0f;
            // HILDIR STITCH adds 6 while health is below a quarter of max.
            float extra = Has("RS_Tal_HildirStitch") && Me.GetHealth() < Me.GetMaxHealth() * 0.25f ? 6f : 0f;
            bool backstep = s.State == ErEngine.Sim.StateKind.Act && s.Act.Id.Tag == ErEngine.Sim.ActionTag.Backstep;
            if (backstep && Has("RS_Tal_BatWing")) extra += 4f;
            // exultUntil is the kill time plus 3. Take a kill at 10 (exultUntil 13): a roll that
            // started at or after 10 gets its normal dodge frames again while the time is under
            // 14. Backsteps are excluded.
            if (!backstep && Time.time < exultUntil + 1f && rollStart >= exultUntil - 3f && Has("RS_Tal_ModerExultation"))
                extra += s.DodgeIframes;
            return extra;
        }

        public static bool TakeFullCharge(ErEngine.Sim.Player s)
        {
            ErEngine.Controller c = ErEngine.Controller.Local;
            // brandArmed is set by a parry in GuardPatch and cleared here, so this returns true
            // once per parry.
            if (!brandArmed || c == null || c.Sim != s || !Has("RS_Tal_ElderBrand")) return false;
            brandArmed = false;
            return true;
        }

        public static float ChargeHoldExtra => 0f;

        public static void AttackStamina(ref float use)
        {
            Player p = Me;
            if (p == null) return;
            // FLETCHER trims stamina by 15% while a bow is being drawn. The low-stamina discount
            // applies during any attack.
            if (WeaponSkill(p) == Skills.SkillType.Bows && p.IsDrawingBow() && Has("RS_Tal_Fletcher")) use *= 0.85f;
            if (p.InAttack()) use *= LowStaminaDiscount();
        }

        public static float BleedMult(ItemDrop.ItemData w) => 1f;

        public static float OnStanceBreak(Character target) => 0f;

        /// <summary>
        /// The bonus holds only while the last cast is under 10s old. Four stacks give 1.2.
        /// </summary>
        public static float HolyMult =>
            Has("RS_Tal_SurtlingEmber") && Time.time - emberLast < 10f ? 1f + 0.05f * emberStacks : 1f;

        public static void OnSpellCast()
        {
            // A cast within 10s of the previous one adds a stack, up to four; a longer gap
            // restarts at one. Three quick casts give HolyMult 1 + 0.05 × 3 = 1.15.
            emberStacks = Time.time - emberLast < 10f ? Mathf.Min(4, emberStacks + 1) : 1;
            emberLast = Time.time;
        }

        public static void JumpStamina(ref float use)
        {
            if (Has("RS_Tal_GuckSac")) use *= 0.85f;
        }

        public static void SneakStamina(ref float use)
        {
            if (Has("RS_Tal_TurnipSeed")) use *= Discount;
        }

        public static void BlockStamina(ref float use)
        {
            // Power stance comes from the simulation's grip, or from a two-handed weapon without
            // one.
            if (Has("RS_Tal_AbominationGrip") && PowerStance(Me)) use *= Discount;
        }

        public static void Buildup(float[] add)
        {
            // The length check keeps a short buildup array from being indexed past its end.
            if (Has("RS_Tal_Ooze") && add.Length > StatusBuildup.Poison) add[StatusBuildup.Poison] *= 1.15f;
        }

        // ---- State tracking ----
        [HarmonyPatch(typeof(Player), "Update")]
        static class TickPatch
        {
            static void Postfix(Player __instance)
            {
                // Runs every frame for the local player. The checks below compare against the
                // previous frame, so their order within a frame matters.
                if (__instance != Me || CombatOnly.Active) return;
                ErEngine.Sim.Player s = Sim;
                bool rolling = Rolling(__instance);
                // On the first rolling frame this stamps the roll start. It arms BRENNA EMBER if
                // an attack was active within the last second, and zeroes the BJORN CLAW and IRON
                // KNUCKLE counts.
                if (rolling && !wasRolling) { rollStart = Time.time; brennaArmed = Time.time - lastAttack < 1f; clawStacks = 0; knuckleHits = 0; }
                wasRolling = rolling;

                ErEngine.Sim.AttackKind ak;
                // Without a simulation, the game's own attack flag is used.
                bool attacking = InAttack(s, out ak) || (s == null && __instance.InAttack());
                if (attacking) lastAttack = Time.time;
                if (attacking && !wasAttacking)
                {
                    // WRAITH VEIL: a swing begun from a crouch is banked as a double-damage hit.
                    veilAttack = crouchedBeforeAttack && Has("RS_Tal_WraithVeil");
                }
                // Sampled only while not attacking, so crouchedBeforeAttack stays fixed for the
                // whole swing. An unspent veilAttack is dropped once the swing ends.
                if (!attacking) { veilAttack = false; crouchedBeforeAttack = Crouching(__instance); }
                wasAttacking = attacking;

                // HALDOR DICE: a feint gives back 10 stamina and readies a heavier-staggering light strike.
                bool feint = s != null && attacking && (ak == ErEngine.Sim.AttackKind.Feint1 || ak == ErEngine.Sim.AttackKind.Feint2);
                // Fires on the rising edge only, so one feint pays its 10 stamina once.
                if (feint && !wasFeint && Has("RS_Tal_HaldorDice")) { __instance.AddStamina(10f); haldorStance = true; }
                wasFeint = feint;

                // peakY follows the current height while grounded and not in a jump or landing
                // attack, and keeps the highest height otherwise.
                if (__instance.IsOnGround() && !Jumping(s)) peakY = __instance.transform.position.y;
                else peakY = Mathf.Max(peakY, __instance.transform.position.y);

                // TROLL SPITE: the banked bonus is lost once no charged attack follows.
                if (spiteBonus > 0f && !Charging(s) && !Charged(s) && Time.time - lastAttack > 0.5f) spiteBonus = 0f;
            }
        }

        // ---- Dealt ----
        [HarmonyPatch(typeof(Character), "Damage")]
        static class HitPatch
        {
            static void Prefix(Character __instance, HitData hit)
            {
                Player p = Player.m_localPlayer;
                // Only hits the local player deals to others are weighed, and SoulsData.Ensure
                // must return true.
                if (p == null || hit == null || __instance == p || hit.GetAttacker() != p || CombatOnly.Active || !SoulsData.Ensure()) return;
                try
                {
                    ErEngine.Sim.Player s = Sim;
                    Skills.SkillType skill = hit.m_skill;
                    bool staggering = __instance.IsStaggering();
                    bool behind = Behind(__instance, p);
                    ErEngine.Sim.AttackKind k; bool attack = InAttack(s, out k);
                    // dmg and stag start at 1, build up across every talisman, and are applied to
                    // the hit once at the end. An addition made after a multiplication is not
                    // scaled by it, so the order of these blocks shapes the result.
                    float dmg = 1f, stag = 1f;

                    if (attack && Running(k) && Has("RS_Tal_GreydwarfPebble")) dmg += 0.10f;
                    if (attack && k == ErEngine.Sim.AttackKind.GuardCounter && Has("RS_Tal_NeckScale")) dmg += 0.10f;
                    if (Jumping(s) && Has("RS_Tal_EikthyrAntler")) dmg += 0.15f;
                    if (skill == Skills.SkillType.Clubs && Charged(s) && Has("RS_Tal_TrollKnuckle")) dmg += 0.15f;
                    // HUGIN FEATHER: rolling attacks.
                    if (attack && RollAttack(k) && Has("RS_Tal_HuginFeather")) dmg += 0.15f;
                    // CORE WOOD: axe hits in power stance.
                    if (skill == Skills.SkillType.Axes && s != null && s.Grip != ErEngine.Sim.GripKind.Off && Has("RS_Tal_CoreWood")) dmg += 0.12f;
                    // GREYDWARF BRUTE: paired attacks.
                    if (attack && Paired(k) && Has("RS_Tal_GreydwarfBrute")) dmg += 0.10f;
                    // GHOST LIGHT: for 3s after a dodge.
                    if (Time.time < ghostUntil) dmg += 0.10f;
                    // The bonus uses the stacks from before this hit. The first unarmed hit gets
                    // +0, the second +3%, and the sixth onward +15%. A gap over 3s clears the
                    // stacks.
                    if (skill == Skills.SkillType.Unarmed && Has("RS_Tal_BjornClaw"))
                    {
                        if (Time.time - clawLast > 3f) clawStacks = 0;
                        dmg += 0.03f * clawStacks;
                        clawStacks = Mathf.Min(5, clawStacks + 1);
                        clawLast = Time.time;
                    }

                    // HALDOR DICE: a feint-following light strike staggers heavier. Stance clears.
                    if (attack && Light(k) && haldorStance) { stag += 0.15f; haldorStance = false; }
                    // RANCID REMAINS: a knife hit on a staggered or turned target refunds the attack's stamina.
                    if (skill == Skills.SkillType.Knives && (staggering || behind) && Has("RS_Tal_RancidRemains"))
                    {
                        dmg += 0.15f;
                        // Refunds at most once per target per second. The table is cleared once it
                        // passes 100 entries, to keep it small.
                        int targetId = __instance.GetInstanceID();
                        if (!refunded.TryGetValue(targetId, out float at) || Time.time - at > 1f)
                        {
                            refunded[targetId] = Time.time;
                            if (refunded.Count > 100) refunded.Clear();
                            ItemDrop.ItemData w = p.GetCurrentWeapon();
                            // The refund is the held weapon's primary attack stamina.
                            if (w != null) p.AddStamina(w.m_shared.m_attack.m_attackStamina);
                        }
                    }

                    // TROLL SPITE: the next charged attack adds the banked bonus, sized against the hit's
                    // total damage.
                    if (spiteBonus > 0f && Charged(s))
                    {
                        // Example: 6 banked against a 60-damage hit multiplies dmg by 1.1. A hit
                        // with zero total still clears the bank.
                        float total = hit.GetTotalDamage();
                        if (total > 0f) dmg *= 1f + spiteBonus / total;
                        spiteBonus = 0f;
                    }

                    // SKELETON ARCHER: bow hits on a staggered target; DRAUGR ARCHER: bow hits from 20m or more.
                    if (skill == Skills.SkillType.Bows && staggering && Has("RS_Tal_SkeletonArcher")) dmg *= 1.25f;
                    float now = Time.time;
                    // The distance is measured between player and target at the moment of the hit.
                    if (skill == Skills.SkillType.Bows && Has("RS_Tal_DraugrArcher") && Vector3.Distance(p.transform.position, __instance.transform.position) >= 20f) dmg += 0.08f;

                    if (attack)
                        if (k == ErEngine.Sim.AttackKind.BackstepAttack || k == ErEngine.Sim.AttackKind.PairedBackstep)
                            if (Has("RS_Tal_LeechFang")) dmg += 0.12f;

                    // Only the first two quick kinds of either moveset count for DRAUGR BLADE.
                    if (skill == Skills.SkillType.Swords && attack)
                        if ((k >= ErEngine.Sim.AttackKind.Quick1 && k <= ErEngine.Sim.AttackKind.Quick2) || (k >= ErEngine.Sim.AttackKind.GreatswordQuick1 && k <= ErEngine.Sim.AttackKind.GreatswordQuick2))
                            if (Has("RS_Tal_DraugrBlade")) dmg += 0.12f;
                    // IRON MAUL: club jump attacks stagger harder.
                    if (skill == Skills.SkillType.Clubs && Jumping(s) && Has("RS_Tal_IronMaul")) stag += 0.20f;
                    // SUNKEN CRYPT adds 20% while the target's AI is not alerted. Characters
                    // without AI get nothing.
                    if (Has("RS_Tal_SunkenCrypt"))
                    {
                        BaseAI ai = __instance.GetBaseAI();
                        if (ai != null && !ai.IsAlerted()) dmg += 0.20f;
                    }
                    // ABOMINATION ROOT: a heavy polearm attack roots whoever it hits.
                    if (skill == Skills.SkillType.Polearms && Has("RS_Tal_AbominationRoot") && HeavyAttack(p, s, attack, k)) Slow.Apply(__instance, 0.6f, 1.5f, "Rooted");

                    // BLOODBAG: a hit on a target whose first meter is past half heals 1%, once a second.
                    if (Has("RS_Tal_Bloodbag") && now - bloodbagAt >= 1f && StatusBuildup.Meters.TryGetValue(__instance, out StatusBuildup.Meter meter) && meter.Value[StatusBuildup.Bleed] > 0.5f)
                    {
                        bloodbagAt = now;
                        p.Heal(p.GetMaxHealth() * 0.01f, true);
                    }

                    // DRAUGR SHIV: knife hits from behind stack +5% each, up to four stacks.
                    if (skill == Skills.SkillType.Knives && behind && !staggering && Has("RS_Tal_DraugrShiv"))
                    {
                        // The first qualifying hit gets +0. The fifth and later, each within 10s
                        // of the last, get +20%.
                        if (now - shivLast > 10f) shivStacks = 0;
                        dmg += 0.05f * shivStacks;
                        shivStacks = Mathf.Min(4, shivStacks + 1);
                        shivLast = now;
                    }

                    // DRAUGR ELITE: every fourth paired hit in a row staggers harder.
                    if (attack && Paired(k) && Has("RS_Tal_DraugrElite"))
                    {
                        // Hits more than 2s apart restart the count at 1. The 4th, 8th, 12th
                        // paired hit of a chain each add 0.25 stagger.
                        eliteHits = now - eliteLast < 2f ? eliteHits + 1 : 1;
                        eliteLast = now;
                        if (eliteHits % 4 == 0) stag += 0.25f;
                    }

                    // IRON KNUCKLE: every fourth unarmed hit in a row staggers harder.
                    if (skill == Skills.SkillType.Unarmed && Has("RS_Tal_IronKnuckle"))
                    {
                        // Same scheme with a 3s gap for unarmed hits. A new roll also zeroes this
                        // count in TickPatch.
                        knuckleHits = now - knuckleLast < 3f ? knuckleHits + 1 : 1;
                        knuckleLast = now;
                        if (knuckleHits % 4 == 0) stag += 0.30f;
                    }

                    // BONEMASS EXULTATION adds 20% while the player is poisoned.
                    if (Has("RS_Tal_BonemassExultation") && Poisoned(p)) dmg += 0.20f;
                    // ULV FANG needs the target to have ended an attack within the last second and
                    // not be attacking now.
                    if (Has("RS_Tal_UlvFang") && attackEnded.TryGetValue(__instance.GetInstanceID(), out float end) && now - end <= 1f && !__instance.InAttack()) dmg += 0.15f;
                    // WOLF PELT counts side hits only. Side also covers the back, hence the
                    // !behind test.
                    if (Has("RS_Tal_WolfPelt") && !behind && Side(__instance, p)) dmg += 0.12f;
                    if (attack && k == ErEngine.Sim.AttackKind.GuardCounter && Has("RS_Tal_SilverOre")) stag += 0.20f;
                    // GOLEM KNUCKLE: a charged club hit on a blocking humanoid adds 1.5 to
                    // stagger.
                    if (skill == Skills.SkillType.Clubs && Charged(s) && Has("RS_Tal_GolemKnuckle") && __instance is Humanoid humanoid && humanoid.IsBlocking()) stag += 1.50f;

                    if (skill == Skills.SkillType.Unarmed && Has("RS_Tal_FenringClaw"))
                    {
                        // Every fifth unarmed hit, each under 3s after the last, heals 2% of max
                        // health.
                        fenringClawHits = now - fenringClawLast < 3f ? fenringClawHits + 1 : 1;
                        fenringClawLast = now;
                        if (fenringClawHits % 5 == 0) p.Heal(p.GetMaxHealth() * 0.02f, true);
                    }

                    // CULTIST HAND: the strike within 2s of being hit lands 20% harder.
                    if (!hurtUsed && now - hurtAt <= 2f && Has("RS_Tal_CultistHand")) { dmg += 0.20f; hurtUsed = true; }

                    // MODER EGGSHELL: a thrown spear hits a staggered target harder and refunds the throw's stamina.
                    if (skill == Skills.SkillType.Spears && hit.m_ranged && Has("RS_Tal_ModerEggshell"))
                    {
                        // Staggered targets take 1.25 times as much. The refund is the held
                        // spear's secondary attack stamina, or 15 if no spear is in hand.
                        if (staggering) dmg *= 1.25f;
                        p.AddStamina((p.GetCurrentWeapon() != null && p.GetCurrentWeapon().m_shared.m_skillType == Skills.SkillType.Spears)
                            ? p.GetCurrentWeapon().m_shared.m_secondaryAttack.m_attackStamina : 15f);
                    }

                    // ULV PACK: +5% dealt per creature hunting the player within 8m, up to +20%.
                    if (Has("RS_Tal_UlvPack")) dmg += 0.05f * Mathf.Min(4, Hunters(p, 8f));

                    // SILVER SWORD: a sword guard counter arms the next light sword hit.
                    if (skill == Skills.SkillType.Swords && attack && Light(k) && swordArmed && Has("RS_Tal_SilverSword"))
                    {
                        dmg *= 1.3f;
                        swordArmed = false;
                    }
                    // Arming runs after the consume check above, so the counter arms a later light
                    // hit rather than itself.
                    if (attack && k == ErEngine.Sim.AttackKind.GuardCounter && skill == Skills.SkillType.Swords) swordArmed = true;

                    // MODER WING: +10% per metre fallen from the jump's peak, cap 30%.
                    if (Jumping(s) && Has("RS_Tal_ModerWing")) dmg += Mathf.Clamp(Mathf.Max(0f, peakY - p.transform.position.y) / 0.1f * 0.01f, 0f, 0.30f);

                    // FENRING TWIN: the pair's second strike, on the same target shortly after the first.
                    if (attack && Paired(k) && Has("RS_Tal_FenringTwin"))
                    {
                        int tid = __instance.GetInstanceID();
                        // A second paired hit on the same target within 0.5s adds 0.25 stagger and
                        // resets twinAt, so a third cannot chain. Any other paired hit starts a
                        // new pair.
                        if (tid == twinTarget && now - twinAt <= 0.5f) { stag += 0.25f; twinAt = -10f; }
                        else { twinTarget = tid; twinAt = now; }
                    }

                    // SILVER WOLF: a heavy polearm hit with 3+ enemies in front.
                    if (skill == Skills.SkillType.Polearms && HeavyAttack(p, s, attack, k) && Has("RS_Tal_SilverWolf") && EnemiesNear(p, 3.5f) >= 3) dmg += 0.20f;

                    // FENRING PACT: at night, +20% on hits from behind or on a staggered target, and a 10%
                    // heal at most once a second.
                    if ((behind || staggering) && Has("RS_Tal_FenringPact") && EnvMan.IsNight())
                    {
                        dmg += 0.20f;
                        // The heal is held to once a second, even when the damage bonus applies
                        // more often.
                        if (now - pactHealAt > 1f) { pactHealAt = now; p.Heal(p.GetMaxHealth() * 0.10f, true); }
                    }

                    // GOLEM OATH: damage banked by blocks taken standing still (see the guard patch).
                    if (oathStacks > 0 && Has("RS_Tal_GolemOath"))
                    {
                        dmg += 0.05f * oathStacks;
                        oathStacks = 0;
                    }

                    if (veilAttack) { dmg *= 2f; veilAttack = false; }             // WRAITH VEIL, banked at swing start

                    // ELDER ROOTBIND: a jump hit roots the enemies around the player, throttled
                    // inside Rootbind.
                    if (Jumping(s) && Has("RS_Tal_ElderRootbind")) Rootbind(p);

                    // HUGIN MUNIN PACT: a hit from behind on an unstaggered target triggers
                    // Vanish.
                    if (behind && !staggering && Has("RS_Tal_HuginMuninPact")) Vanish(p);

                    if (dmg != 1f) hit.m_damage.Modify(dmg);
                    // A stagger multiplier of 0 stays at 0 rather than being scaled.
                    if (stag != 1f && hit.m_staggerMultiplier > 0f) hit.m_staggerMultiplier *= stag;

                    // Heals 3% of the hit's total after the damage factor has been applied.
                    if (Charged(s) && Has("RS_Tal_LeechThirst"))
                        p.Heal(hit.GetTotalDamage() * 0.03f, true);
                }
                catch (Exception ex)
                {
                    // An exception skips the final modify, so the hit lands unchanged. Refunds,
                    // heals and counter changes already made stay in place.
                    Plugin.Log.LogWarning("Talisman hit: " + ex.Message);
                }
            }
        }

        // Monsters cannot sense the player while Vanish holds, nor a crouching WRAITH VEIL wearer beyond 10m.
        [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", new Type[] { typeof(Character) })]
        static class BlindPatch
        {
            static bool Prefix(BaseAI __instance, Character target, ref bool __result)
            {
                // Only sensing of the local player is affected. Every other case runs the original
                // method.
                if (target == null || target != Me) return true;
                bool blind = Time.time < blindUntil;
                // WRAITH VEIL hides a crouching wearer from any AI farther than 10m, with or
                // without a Vanish window.
                if (!blind && Has("RS_Tal_WraithVeil") && Crouching(Me) &&
                    Vector3.Distance(__instance.transform.position, target.transform.position) > 10f)
                    blind = true;
                if (!blind) return true;
                // Reports the target as not sensed and skips the original.
                __result = false;
                return false;
            }
        }

        // ---- Taken ----
        [HarmonyPatch(typeof(Character), "Damage")]
        static class IncomingPatch
        {
            /// <summary>
            /// High priority runs this ahead of lower-priority prefixes on the same method.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static void Prefix(Character __instance, HitData hit)
            {
                Player p = Me;
                // Only hits on the local player from someone else are weighed.
                if (p == null || hit == null || __instance != p || hit.GetAttacker() == p || CombatOnly.Active || !SoulsData.Ensure()) return;
                try
                {
                    float now = Time.time;
                    float taken = 1f;

                    // DRAKE SCALE: each hit within 5s of the last is 4% lighter per stack, up to five.
                    if (Has("RS_Tal_DrakeScale"))
                    {
                        // Stacks are read before the increment. The first hit of a chain is
                        // unreduced, the second 4% lighter, the sixth and later 20% lighter. A 5s
                        // gap resets them.
                        if (now - scaleLast > 5f) scaleStacks = 0;
                        taken *= 1f - 0.04f * scaleStacks;
                        scaleStacks = Mathf.Min(5, scaleStacks + 1);
                        scaleLast = now;
                    }
                    // FROZEN DRAKE HEART: the low-stamina discount is paid for with 10% more damage taken.
                    if (Has("RS_Tal_FrozenDrakeHeart") && p.GetStaminaPercentage() < 0.3f) taken *= 1.1f;
                    if (taken != 1f) hit.m_damage.Modify(taken);

                    // Each hit taken opens the CULTIST HAND window that HitPatch spends.
                    if (Has("RS_Tal_CultistHand")) { hurtAt = now; hurtUsed = false; }

                    // CRYSTAL GOLEM: once every 20s a hit neither staggers nor pushes.
                    if (Has("RS_Tal_CrystalGolem") && now >= crystalReady)
                    {
                        // crystalUntil also makes KnockdownScale return 0 for the next 0.3s.
                        crystalReady = now + 20f;
                        crystalUntil = now + 0.3f;
                        hit.m_staggerMultiplier = 0f;
                        hit.m_pushForce = 0f;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Talisman hit taken: " + ex.Message);
                }
            }
        }

        // When another character's attack ends, for ULV FANG.
        [HarmonyPatch(typeof(Attack), "Stop")]
        static class AttackEndPatch
        {
            /// <summary>
            /// Reads the attack's private owner through a field reference.
            /// </summary>
            static readonly AccessTools.FieldRef<Attack, Humanoid> Owner = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

            static void Postfix(Attack __instance)
            {
                Humanoid owner = Owner(__instance);
                if (owner == null || owner == Me) return;
                // Only other characters' attacks are recorded. The table is cleared once it passes
                // 200 entries.
                attackEnded[owner.GetInstanceID()] = Time.time;
                if (attackEnded.Count > 200) attackEnded.Clear();
            }
        }

        // DRAKE TROPHY: arrows loosed in the air hit 25% harder.
        [HarmonyPatch(typeof(Projectile), "Setup")]
        static class ArrowPatch
        {
            static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                if (owner == null || owner != Me || CombatOnly.Active || item == null || item.m_shared.m_skillType != Skills.SkillType.Bows) return;
                // Checked when the projectile is set up, so the player must be off the ground at
                // launch.
                if (!Me.IsOnGround() && Has("RS_Tal_DrakeTrophy")) __instance.m_damage.Modify(1.25f);
            }
        }

        // MODER EXULTATION: a kill refills stamina and opens a 3s window of longer dodges.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        static class KillPatch
        {
            /// <summary>
            /// The dying character's last hit decides whether the local player made the kill.
            /// </summary>
            static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

            static void Prefix(Character __instance)
            {
                Player p = Me;
                if (p == null || __instance == p || CombatOnly.Active) return;
                HitData hit = LastHit(__instance);
                if (hit == null || hit.GetAttacker() != p || !Has("RS_Tal_ModerExultation")) return;
                // Adds a whole bar's worth, which refills stamina.
                p.AddStamina(p.GetMaxStamina());
                exultUntil = Time.time + 3f;
            }
        }

        // ---- Blocking ----
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        static class GuardPatch
        {
            /// <summary>
            /// Private fields and methods reached by reflection. The two MethodInfos are
            /// null-checked before they are invoked.
            /// </summary>
            static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
            static readonly AccessTools.FieldRef<Character, float> Stagger = AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");
            static readonly MethodInfo AddStagger = AccessTools.Method(typeof(Character), "AddStaggerDamage");
            static readonly MethodInfo StaggerThreshold = AccessTools.Method(typeof(Character), "GetStaggerTreshold");

            [HarmonyPriority(Priority.Low)]
            static void Prefix(Humanoid __instance, out float __state)
            {
                // Low priority lets other prefixes run first, then records the player's block
                // timer at the moment of blocking. -1 marks any other character.
                __state = __instance == Me ? BlockTimer(__instance) : -1f;
            }

            /// <summary>
            /// High priority runs this ahead of other postfixes. Only a successful block by the
            /// local player continues.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static void Postfix(Humanoid __instance, bool __result, float __state, HitData hit, Character attacker)
            {
                if (__instance != Me || !__result || CombatOnly.Active) return;

                // GOLEM OATH: a block taken standing still clears stagger, tops stamina up to 10 and banks a stack.
                if (Has("RS_Tal_GolemOath") && __instance.GetVelocity().magnitude < 0.5f)
                {
                    Stagger(__instance) = 0f;
                    // Example: at 4 stamina the player gains 6 and ends at 10. At 10 or more,
                    // nothing is added.
                    if (Me.GetStamina() < 10f) Me.AddStamina(10f - Me.GetStamina());
                    oathStacks = Mathf.Min(8, oathStacks + 1);
                }

                // Parries only from here.
                if (__state < 0f || __state >= 0.25f) return;

                // A block with the recorded timer under 0.25 counts as a parry and arms ELDER
                // BRAND for TakeFullCharge.
                if (Has("RS_Tal_ElderBrand")) brandArmed = true;

                // GOLEM HEART: a shield parry refunds the block's stamina and staggers the attacker.
                ItemDrop.ItemData left = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem")(Me);
                // Only a shield in the left hand qualifies for GOLEM HEART.
                if (left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && Has("RS_Tal_GolemHeart"))
                {
                    // Gives back the player's per-block stamina drain value.
                    Me.AddStamina(Me.m_blockStaminaDrain);
                    try
                    {
                        if (attacker != null && !attacker.IsDead() && AddStagger != null && StaggerThreshold != null)
                        {
                            // Adds 30% of the attacker's own stagger threshold, directed away from
                            // the player, and passes the blocked hit along.
                            float threshold = (float)StaggerThreshold.Invoke(attacker, null);
                            AddStagger.Invoke(attacker, new object[] { threshold * 0.3f, (attacker.transform.position - Me.transform.position).normalized, hit });
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Stone Golem Heart: " + ex.Message);
                    }
                }
            }
        }

        // WISHBONE HEIRLOOM: a killing blow leaves 1 health instead, once every 120s.
        [HarmonyPatch(typeof(Character), "SetHealth")]
        static class WishbonePatch
        {
            static void Prefix(Character __instance, ref float health)
            {
                // Only a set to zero or below on the living local player is intercepted.
                if (health > 0f || __instance != Me || CombatOnly.Active || Me.GetHealth() <= 0f || Me.IsDead()) return;
                if (!Has("RS_Tal_WishboneHeirloom") || Time.time < wishboneReady) return;
                // Starts the 120s cooldown, then rewrites the value to 1 for the original method
                // to apply.
                wishboneReady = Time.time + 120f;
                health = 1f;
                Me.Message(MessageHud.MessageType.Center, "<color=#e6bc4c>The Wishbone holds</color>");
            }
        }

        // ---- BOG WITCH: one shrug every 30s ----
        public static bool ShrugOff()
        {
            // Returns true and starts a 30s cooldown when BOG WITCH is worn and ready. The callers
            // decide what a shrug does.
            if (!Has("RS_Tal_BogWitch") || Time.time < shrugReady) return false;
            shrugReady = Time.time + 30f;
            return true;
        }
        /// <summary>
        /// Returns 0 rather than 2 within 1.7s of a roll start while BURIAL CANDLE is worn.
        /// </summary>
        public static float SealEitr => Has("RS_Tal_BurialCandle") && Time.time - rollStart < 1.7f ? 0f : 2f;
        public static float SealRange => 20f;
    }
}
