// Stand-in for the game's Character class (the game can't be had here): health, stagger and the plain damage pipeline.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 10f;             // base max health; players work theirs out from food
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";  // a boss's: set in the world when it dies
    public bool m_tamed;
    public Faction m_faction = Faction.ForestMonsters;
    public int m_level = 1;                  // 1 = no star
    public float m_staggerDamageFactor = 0.5f;
    public bool m_running;
    public bool m_walking;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir;
    public HitData m_lastHit;
    public float m_staggerDamage;
    public EffectList m_jumpEffects = new EffectList();
    public float m_jumpStaminaUsage = 10f;
    public bool m_crouchToggled;
    public float m_speed = 10f;
    public float m_runSpeed = 15f;
    public bool m_swimming;                  // stand-in flag a driver sets: deep in water
    public float m_noiseRange;
    public float m_radius = 0.5f;
    public bool m_onGround = true;
    public bool m_sitting;                   // stand-in flags a driver sets
    public bool m_attached;
    public bool m_dead;
    public Vector3 m_currentVel;
    public ZNetView m_nview;
    public SEMan m_seman;

    protected float m_currentHealth;
    protected float m_maxHealth;
    protected float m_staggerUntil = -1f;
    protected CharacterAnimEvent m_animEvent;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_seman = new SEMan(this, m_nview);
        m_maxHealth = m_currentHealth = m_health;
        m_lookDir = transform.forward;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // PlayerLoop calls FixedUpdate before Update.
    protected virtual void FixedUpdate()
    {
        m_seman.Update(Time.deltaTime);
        if (m_animEvent != null) m_animEvent.CustomFixedUpdate(Time.deltaTime);
        UpdateWalking(Time.deltaTime);
    }

    // The velocity the body takes: toward the move direction at the walk or run speed with the status effects' factors.
    // Moving makes noise, which fades when it stops.
    private void UpdateWalking(float dt)
    {
        float speed = m_running ? m_runSpeed : m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        m_currentVel = m_moveDir * speed;
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 4f);
        if (m_moveDir.magnitude > 0.1f) AddNoise(m_running ? 30f : IsCrouching() ? 5f : 15f);
    }

    public float GetNoiseRange() => m_noiseRange;
    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);
    public bool IsSwimming() => m_swimming;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);   // destroyed ones compare equal to null
        return s_characters;
    }

    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f;

    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth > m_maxHealth) m_currentHealth = m_maxHealth;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        float before = GetHealth();
        SetHealth(before + hp);
        if (showText && GetHealth() > before && DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), "+" + (GetHealth() - before).ToString("0"), IsPlayer());
    }

    public bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public bool IsOnGround() => m_onGround;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsBlocking() => false;
    public bool IsCrouching() => m_crouchToggled;
    public bool IsSitting() => m_sitting;
    public bool IsAttached() => m_attached;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public float GetRadius() => m_radius;
    public Vector3 GetVelocity() => m_currentVel;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : default;
    /// <summary>
    /// Here the top point is fixed two units above the pivot, the centre point is fixed one unit
    /// above it, and GetRadius reads a plain field. The game works these out from the character's
    /// collider.
    /// </summary>
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = Mathf.Max(1, level);

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void AddStamina(float v) { }
    public virtual void AddEitr(float v) { }
    public virtual float GetBodyArmor() => 0f;

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        m_currentVel = Vector3.zero;
        return true;
    }

    protected void Jump(bool force = false)
    {
        // A jump here only spends stamina, whereas the game also gives the body an upward velocity
        // and plays m_jumpEffects.
        if (!IsOnGround() || !HaveStamina(m_jumpStaminaUsage)) return;
        UseStamina(m_jumpStaminaUsage);
    }

    /// <summary>
    /// The hit is applied at once on this object, whereas the game sends it as a network call to
    /// the object's owner, which applies it there.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        // The world's difficulty rates: foes hit players by one, players hit the rest by the other.
        Character attacker = hit.GetAttacker();
        if (attacker != null && IsPlayer() && !attacker.IsPlayer()) hit.m_damage.Modify(Game.m_enemyDamageRate);
        else if (attacker != null && !IsPlayer() && attacker.IsPlayer()) hit.m_damage.Modify(Game.m_playerDamageRate);
        if (IsBlocking()) BlockAttack(hit, attacker);   // a block lowers the hit; what is left still lands
        // Armour is the only reduction here besides the difficulty rates and a block. Unlike the
        // game, no dodge, backstab bonus, or damage resistances and weaknesses are applied.
        hit.ApplyArmor(GetBodyArmor());
        if (hit.m_staggerMultiplier > 0f)
            AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage > 0f) SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f && !m_dead) OnDeath();
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    protected bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (damage <= 0f || IsDead()) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    protected float GetStaggerTreshold() => GetMaxHealth() * m_staggerDamageFactor;

    public void Stagger(Vector3 forceDirection) => RPC_Stagger(0L, forceDirection);

    private void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_staggerUntil = Time.time + 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    private void OnDeath()
    {
        m_dead = true;
        if (m_defeatSetGlobalKey != "") ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        if (this is Player player)
        {
            var skills = player.GetSkills();
            if (skills != null) skills.OnDeath();
            if (Game.instance != null) Game.instance.OnPlayerDeath(player);
        }
        else
        {
            var drop = GetComponent<CharacterDrop>();
            if (drop != null) drop.OnDeath();
            Destroy(gameObject);
        }
    }
}
