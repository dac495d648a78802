using System.Collections.Generic;
using IxleVik;
using IxleVik.ErPort;
using UnityEngine;

// Plain stand-in for the engine's simulated character: Elden Ring's moves come from its extracted tables and
// would outgrow every caller. It keeps the fields the plug-in reads and a tick that walks over ILevel, starts
// rolls, backsteps, jumps and attacks with frame counters (an attack lasts its moveset's clip where the data holds
// it, and lands halfway), and calls the talisman hooks where it spends stamina, dodges, charges and takes
// knockdown. Its numbers (ErData) are plain stand-in values.
namespace ErEngine.Sim
{
    public enum StateKind { Ground, Act, Air, Dead }
    // The first three are the dodges (Steps counts on it).
    public enum ActionTag : byte { Roll, RollHeavy, Backstep, Jump, Attack, Hurt }
    public enum GripKind { Off, TwoHandRight, TwoHandLeft }

    // TalismanEffects counts on this order: the light kinds up to Quick3, the greatsword quick ones together, the paired ones last.
    public enum AttackKind
    {
        Light1, Quick1, Quick2, Quick3,
        GreatswordQuick1, GreatswordQuick2, GreatswordQuick3,
        Heavy, HeavyCharge, RunLight, RunHeavy, RollAttack, BackstepAttack, GuardCounter, Feint1, Feint2,
        JumpLightLand, JumpLightLandShort, JumpHeavyLand, JumpHeavyLandShort,
        PairedQuick1, PairedRun, PairedRoll, PairedJumpLand, PairedJumpLandShort, PairedBackstep,
    }

    public struct Vec3
    {
        public float X, Y, Z;
        public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vec3 operator *(Vec3 v, float k) => new Vec3(v.X * k, v.Y * k, v.Z * k);
    }

    public struct ActionId : System.IEquatable<ActionId>
    {
        public ActionTag Tag;
        public AttackKind Kind;
        public bool IsAttack => Tag == ActionTag.Attack;
        public bool IsRollLike => Tag == ActionTag.Roll || Tag == ActionTag.RollHeavy;
        public bool Equals(ActionId o) => Tag == o.Tag && Kind == o.Kind;
    }

    /// <summary>The action under way: F counts its 30 fps frames, Held how long a charge was held (s).</summary>
    public struct ActState
    {
        public ActionId Id;
        public float F, Held;
    }

    public class AirAttack { }

    /// <summary>One tick's buttons: Move in sim space (length up to 1), the rest pressed (edges) or held.</summary>
    public struct Controls
    {
        public Vec3 Move;
        public bool Dodge, Jump, Light, Heavy, Guard, Sprint, Crouch;
    }

    public static class ErData
    {
        public const float WALK_SPEED = 1.6f, RUN_SPEED = 4.5f, SPRINT_SPEED = 6.4f, ROLL_SPEED = 5.5f, BACKSTEP_SPEED = 4f;
        public const float JUMP_SPEED = 5f, GRAVITY = 16f, STEP_DOWN = 0.3f;
        public const float DODGE_STAMINA = 10f, LIGHT_STAMINA = 10f, HEAVY_STAMINA = 16f, SPRINT_STAMINA = 8f;
        public const float ROLL_FRAMES = 24f, BACKSTEP_FRAMES = 18f, ROLL_IFRAMES = 13f, BACKSTEP_IFRAMES = 7f;
        public const float ATTACK_FRAMES = 30f, HURT_FRAMES = 40f, TAKEOFF_FRAMES = 4f, CHARGE_MAX = 1.2f;

        /// <summary>The anim file of a moveset's attacks, for the classes whose style the moveset settings name (by the
        /// name WeaponMovesets.For gives).</summary>
        public static readonly Dictionary<string, string> Styles = new Dictionary<string, string>
        {
            ["Claymore"] = "a125", ["Inseparable Sword"] = "a128", ["Hand Axe"] = "a170", ["Banished Knight's Halberd"] = "a210", ["Raptor Talons"] = "a227",
        };

        /// <summary>The clip of each attack the sim swings, in its style's file.</summary>
        public static int AttackClip(AttackKind kind) => kind == AttackKind.Light1 ? 32500 : kind == AttackKind.RunLight ? 32505 : 32510;
    }

    public class ActionDef
    {
        /// <summary>A Speed table's rows are (from frame, speed); the last row begun by the frame wins, 1 before any.</summary>
        public static float SpeedAt(float[][] table, float frame)
        {
            float speed = 1f;
            if (table != null) foreach (float[] row in table) if (frame >= row[0]) speed = row[1];
            return speed;
        }
    }

    /// <summary>The simulated character, ticked at 60 Hz.</summary>
    public class Player
    {
        public const float DT = 1f / 60f;

        public StateKind State;
        public ActState Act;
        public AirAttack AirAttackState;
        public bool Crouching, Guarding, Sprinting;
        public GripKind Grip;
        public float DodgeIframes;
        public Vec3 Pos;
        public float Yaw, VelY, Stamina;
        public float Speed; // the gait's speed this tick (m/s)
        public string Moveset; // the held weapon's Elden Ring class (WeaponMovesets.For); null for none
        public Anim.Clips Data; // the baked clips: a moveset's attacks last as long as its clips
        public bool Struck; // this tick the attack's hit came
        private Vec3 _carry; // horizontal velocity kept in the air

        public bool Airborne() => State == StateKind.Air;
        public static bool IsChargeKind(ActionId id) => id.IsAttack && id.Kind == AttackKind.HeavyCharge;
        public static bool IsHeavyRelease(ActionId id) => id.IsAttack && id.Kind == AttackKind.Heavy;

        private static Vec3 Dir(float yaw) => new Vec3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));

        /// <summary>One tick of actions and gait; returns the horizontal move it asks of the level.</summary>
        public Vec3 Tick(Controls c)
        {
            Sprinting = Struck = false;
            if (State == StateKind.Dead) return default;
            if (State == StateKind.Air) return _carry * DT;
            if (State == StateKind.Act)
            {
                if (Acting(c)) return ActMove();
                State = StateKind.Ground;
            }
            Guarding = c.Guard;
            if (c.Crouch) Crouching = !Crouching;
            float m = Mathf.Min(1f, Mathf.Sqrt(c.Move.X * c.Move.X + c.Move.Z * c.Move.Z));
            if (m > 0.1f) Yaw = Mathf.Atan2(c.Move.X, c.Move.Z);
            Sprinting = m > 0.1f && c.Sprint && !Crouching;
            Speed = m <= 0.1f ? 0f : Sprinting ? ErData.SPRINT_SPEED : Crouching || m < 0.5f ? ErData.WALK_SPEED : ErData.RUN_SPEED;
            // Any action but the jump needs some stamina left, whatever it costs.
            bool hasStamina = Stamina > 0f;
            if (c.Jump) Start(ActionTag.Jump, AttackKind.Light1);
            else if (hasStamina && c.Dodge)
            {
                Start(m > 0.1f ? ActionTag.Roll : ActionTag.Backstep, AttackKind.Light1);
                Stamina -= TalismanEffects.DodgeCost(ErData.DODGE_STAMINA);
                DodgeIframes = m > 0.1f ? ErData.ROLL_IFRAMES : ErData.BACKSTEP_IFRAMES;
                DodgeIframes += TalismanEffects.ExtraIframes(this);
            }
            else if (hasStamina && c.Light) Attack(c.Sprint && m > 0.1f ? AttackKind.RunLight : AttackKind.Light1, ErData.LIGHT_STAMINA);
            else if (hasStamina && c.Heavy)
            {
                Attack(AttackKind.HeavyCharge, ErData.HEAVY_STAMINA);
                // A parry's Elder Brand: this charge starts full.
                if (TalismanEffects.TakeFullCharge(this)) Act.Held = ErData.CHARGE_MAX;
            }
            if (State == StateKind.Act) return ActMove();
            if (Sprinting) Stamina -= ErData.SPRINT_STAMINA * DT;
            return Dir(Yaw) * (Speed * DT);
        }

        /// <summary>After the level moved the body: stand on the ground under it, or fall.</summary>
        public void Settle(ILevel level)
        {
            float ground = level.Height(Pos.X, Pos.Z);
            if (State != StateKind.Air && Pos.Y - ground <= ErData.STEP_DOWN) { Pos.Y = ground; VelY = 0f; return; }
            if (State != StateKind.Air) { _carry = Dir(Yaw) * Speed; State = StateKind.Air; }
            VelY -= ErData.GRAVITY * DT;
            Pos.Y += VelY * DT;
            if (Pos.Y <= ground) { Pos.Y = ground; VelY = 0f; State = StateKind.Ground; }
        }

        /// <summary>A hit of this share of max health: false when a dodge's i-frames let it pass.</summary>
        public bool Hit(float share)
        {
            if (State == StateKind.Act && Act.Id.Tag <= ActionTag.Backstep && Act.F <= DodgeIframes) { TalismanEffects.OnDodged(); return false; }
            float k = TalismanEffects.KnockdownScale(this, share);
            // 0 cancels the knockdown; above 1 the hit must take that much more.
            if (k > 0f && share >= Settings.KnockdownPercent.Value / 100f * k) Start(ActionTag.Hurt, AttackKind.Light1);
            return true;
        }

        private void Start(ActionTag tag, AttackKind kind)
        {
            State = StateKind.Act;
            Act = new ActState { Id = new ActionId { Tag = tag, Kind = kind } };
        }

        private void Attack(AttackKind kind, float cost)
        {
            Start(ActionTag.Attack, kind);
            Stamina -= TalismanEffects.AttackHitCost(Act.Id, cost);
        }

        /// <summary>Advances the action by one tick (half a 30 fps frame); false once it is over.</summary>
        private bool Acting(Controls c)
        {
            Act.F += 0.5f;
            switch (Act.Id.Tag)
            {
                case ActionTag.Jump:
                    if (Act.F < (Settings.InstantJump.Value ? 0.5f : ErData.TAKEOFF_FRAMES)) return true;
                    _carry = Dir(Yaw) * Speed;
                    State = StateKind.Air;
                    VelY = ErData.JUMP_SPEED;
                    return true;
                case ActionTag.Roll: case ActionTag.RollHeavy: case ActionTag.Backstep:
                    return Act.F < (Act.Id.Tag == ActionTag.Backstep ? ErData.BACKSTEP_FRAMES : ErData.ROLL_FRAMES);
                case ActionTag.Hurt:
                    return Act.F < ErData.HURT_FRAMES;
            }
            if (IsChargeKind(Act.Id))
            {
                if (c.Heavy && Act.Held < ErData.CHARGE_MAX) { Act.Held += DT; return true; }
                // Let go, or fully charged: the swing, keeping how long it was held.
                Act.Id.Kind = AttackKind.Heavy;
                Act.F = 0f;
            }
            float frames = AttackFrames();
            // It lands once, halfway through, as the game's own swing does.
            Struck = Act.F >= frames / 2f && Act.F - 0.5f < frames / 2f;
            return Act.F < frames;
        }

        /// <summary>The attack's length: its moveset's clip where the data holds it.</summary>
        private float AttackFrames()
        {
            if (Data == null || Moveset == null || !ErData.Styles.TryGetValue(Moveset, out string style)) return ErData.ATTACK_FRAMES;
            return Data.ByName.TryGetValue(ErExtract.ClipName(style, ErData.AttackClip(Act.Id.Kind)), out Anim.Clips.Clip clip) && clip.Frames > 1
                ? clip.Frames - 1 : ErData.ATTACK_FRAMES;
        }

        private Vec3 ActMove()
        {
            if (State == StateKind.Air) return _carry * DT;
            if (Act.Id.Tag == ActionTag.Jump) return Dir(Yaw) * (Speed * DT); // the run-up
            Speed = 0f;
            if (Act.Id.Tag == ActionTag.Backstep) return Dir(Yaw) * (-ErData.BACKSTEP_SPEED * DT);
            return Act.Id.IsRollLike ? Dir(Yaw) * (ErData.ROLL_SPEED * DT) : default;
        }
    }
}
