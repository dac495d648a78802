// Stand-in for the game's HitData (the game can't be had here): a hit's damage by type, armour and blocking.
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact,
        Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() => this;

        // Chop and pickaxe only hurt trees and rocks.
        public float GetTotalDamage() => m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalStaggerDamage() => GetTotalPhysicalDamage() + m_lightning;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    public HitType m_hitType;
    public ZDOID m_attacker;
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker() => m_attackerCharacter;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.m_damage + m_damage.GetTotalPhysicalDamage() + m_damage.GetTotalElementalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();

    // Armour takes less off a big hit than off a small one: each type keeps dmg² / (dmg + ac).
    public void ApplyArmor(float ac)
    {
        if (ac <= 0f) return;
        m_damage.m_damage = Armored(m_damage.m_damage, ac);
        m_damage.m_blunt = Armored(m_damage.m_blunt, ac);
        m_damage.m_slash = Armored(m_damage.m_slash, ac);
        m_damage.m_pierce = Armored(m_damage.m_pierce, ac);
        m_damage.m_fire = Armored(m_damage.m_fire, ac);
        m_damage.m_frost = Armored(m_damage.m_frost, ac);
        m_damage.m_lightning = Armored(m_damage.m_lightning, ac);
        m_damage.m_poison = Armored(m_damage.m_poison, ac);
        m_damage.m_spirit = Armored(m_damage.m_spirit, ac);
    }

    /// <summary>
    /// The game uses another rule: when the armour is below half the hit, the hit loses the
    /// armour's value (dmg − ac), and otherwise it keeps dmg²/(4·ac). For example, 10 damage
    /// against 10 armour keeps 100/20 = 5 here but 100/40 = 2.5 in the game.
    /// </summary>
    private static float Armored(float dmg, float ac) => dmg <= 0f ? dmg : dmg * dmg / (dmg + ac);

    // A block takes up to `damage` off the blockable types, sharing it by their part of the total.
    public void BlockDamage(float damage)
    {
        float blockable = GetTotalBlockableDamage();
        if (blockable <= 0f) return;
        float keep = Mathf.Max(0f, blockable - damage) / blockable;
        m_damage.m_damage *= keep; m_damage.m_blunt *= keep; m_damage.m_slash *= keep; m_damage.m_pierce *= keep;
        m_damage.m_fire *= keep; m_damage.m_frost *= keep; m_damage.m_lightning *= keep;
    }
}
