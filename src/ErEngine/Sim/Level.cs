/*
 * Declares the ground-height contract the sim queries, and plain data holders for weapons,
 * weapon-change clips, hits and air attacks, which carry fields and at most a small derived value.
 */
namespace ErEngine.Sim
{
    /// <summary>Static collision: the ground the sim stands on.</summary>
    public interface ILevel
    {
        /// <summary>The ground's height under (x, z).</summary>
        float Height(float x, float z);
    }

    public class WeaponInfo
    {
        public string Name;
        public byte Category;
        public float Attack;
        public float Weight;
        public byte[] Stance;
    }

    /// <summary>One weapon-change clip.</summary>
    public class SwapDef
    {
        public string Start, End;
        public float StartLen, EndLen, Apply;
        public float FreeFrom;

        /// <summary>
        /// The whole clip's length is the start part plus the end part: StartLen 10 and EndLen 8
        /// give 18.
        /// </summary>
        public float Total => StartLen + EndLen;

    }

    public class Hit
    {
        public float From, To, Mv;   // frames, damage multiplier
        public float GuardDamage, Stamina;
        public float Stop;
        public float Radius;
        public float[][] Blade;
        public byte Throw;
    }

    public class AirAttackDef
    {
        public float From, To;
        public float Stamina;
        public string Source;
        public float Radius;
        public float[][] Blade;
        public float[][] Speed;
        public byte Throw;
        /// <summary>
        /// Passes this attack's Speed table and the given frame to ActionDef.SpeedAt and returns
        /// its answer.
        /// </summary>
        public float SpeedAt(float frame) => ActionDef.SpeedAt(Speed, frame);
    }
}
