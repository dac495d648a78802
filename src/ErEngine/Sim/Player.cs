namespace ErEngine.Sim
{
    public enum StateKind { Ground, Act, Air, Dead }
    public enum ActionTag : byte { Roll, RollHeavy, Backstep, Jump, Attack, Hurt }
    public enum GripKind { Off, TwoHandRight, TwoHandLeft }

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

    public struct ActState
    {
        public ActionId Id;
        public float F, Held;
    }

    public class AirAttack { }

    public static class ErData
    {
        public static float WALK_SPEED = 1.6f;
    }

    public class ActionDef
    {
        public static float SpeedAt(float[][] table, float frame) => 1f;
    }

    /// <summary>The simulated character.</summary>
    public class Player
    {
        public StateKind State;
        public ActState Act;
        public AirAttack AirAttackState;
        public bool Crouching, Guarding, Sprinting;
        public GripKind Grip;
        public float DodgeIframes;
        public bool Airborne() => State == StateKind.Air;
        public static bool IsChargeKind(ActionId id) => id.IsAttack && id.Kind == AttackKind.HeavyCharge;
        public static bool IsHeavyRelease(ActionId id) => id.IsAttack && id.Kind == AttackKind.Heavy;
    }
}
