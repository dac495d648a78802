// Stand-in for the game's Player class (the game can't be had here): food, stamina, eitr, controls and the dodge.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks one player's food, stamina and eitr, and turns its own input into running, sneaking,
/// swimming, blocking, dodging and building. Update runs only for the living local player. Eaten
/// food sets the maximum health, stamina and eitr, so Awake calls UpdateFood before it fills the
/// pools.
/// </summary>
public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public float m_regen;
        public float m_time;                 // seconds left; 0 = never burns out
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    private static long s_lastID;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();   // the character save
    public float m_baseHP = 25f;
    public float m_baseStamina = 75f;
    public List<Food> m_foods = new List<Food>();
    public float m_stamina;
    public float m_maxStamina;
    public float m_eitr;
    public float m_maxEitr;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public float m_healthRegenTimer;
    public float m_blockStaminaDrain = 10f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_maxCarryWeight = 300f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 5f;
    public float m_queuedDodgeTimer;
    public Vector3 m_queuedDodgeDir;
    public bool m_inDodge;
    public float m_dodgeEnd;
    public EffectList m_dodgeEffects = new EffectList();
    public bool m_drawingBow;                // stand-in flag
    public long m_playerID;
    public string m_playerName = "Stranger";

    private CraftingStation m_currentStation;
    private float m_staminaRegenTimer;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_playerID = ++s_lastID;
        s_players.Add(this);
        UpdateFood(0f, true);
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;
    public void SetMaxStamina(float stamina) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);

    public override void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void SetMaxEitr(float eitr) { m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, eitr); }
    public bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    public override void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);

    public bool IsDrawingBow() => m_drawingBow;
    public bool IsTeleportable() => m_inventory.IsTeleportable();
    public override bool InDodge() => m_inDodge;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Only the local player acts.
    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        float dt = Time.deltaTime;
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateDodge(dt);
        if (IsCrouching() && m_moveDir.magnitude > 0.1f) OnSneaking(dt);
        CheckRun(m_moveDir, dt);
        if (IsSwimming()) OnSwimming(m_moveDir, dt);
        if (m_blocking) m_blockTimer += dt;
        if (m_currentAttack != null && m_attackHit >= 0f && Time.time >= m_attackHit)
        {
            m_attackHit = -1f;
            m_currentAttack.OnAttackTrigger();
        }
        if (m_currentAttack != null && Time.time >= m_attackEnd) m_currentAttack.Stop();
        UpdatePlacement();
    }

    // With a building tool in hand (the hammer, the hoe) the attack key places the piece picked from its menu and
    // the remove key takes down the nearest piece within reach.
    private void UpdatePlacement()
    {
        var pieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (pieces == null) return;
        if (ZInput.GetButtonDown("Attack")) PlacePiece(pieces.GetSelectedPiece());
        else if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    // Two metres ahead, paid from the inventory, a swing of the tool's stamina; without the materials nothing is placed.
    private bool PlacePiece(Piece piece)
    {
        if (piece == null) return false;
        foreach (var r in piece.m_resources)
            if (m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
            {
                Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
        ConsumeResources(piece.m_resources, 0);
        // The piece appears two metres straight ahead, with no placement ghost and no check on the
        // spot, unlike the game, which places a piece where its ghost aims.
        Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        UseStamina(m_rightItem.m_shared.m_attack.m_attackStamina);
        return true;
    }

    private bool RemovePiece()
    {
        Piece nearest = null;
        foreach (var piece in Piece.s_allPieces)
        {
            float d = Vector3.Distance(piece.transform.position, transform.position);
            if (d < 5f && (nearest == null || d < Vector3.Distance(nearest.transform.position, transform.position))) nearest = piece;
        }
        if (nearest == null) return false;
        Destroy(nearest.gameObject);
        return true;
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        // Each food counts at full value until it runs out here, whereas in the game its health
        // and stamina shrink as it burns down.
        foreach (var food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }

    public void UpdateFood(float dt, bool forceUpdate)
    {
        bool changed = forceUpdate;
        foreach (var food in m_foods.ToArray())
        {
            if (food.m_time <= 0f) continue;
            food.m_time -= dt;
            if (food.m_time <= 0f) { m_foods.Remove(food); changed = true; }
        }
        if (changed || dt > 0f)
        {
            GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            SetMaxHealth(hp);
            SetMaxStamina(stamina);
            SetMaxEitr(eitr);
        }
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer < 10f) return;
        m_healthRegenTimer = 0f;
        float regen = 0f;
        foreach (var food in m_foods) regen += food.m_regen;
        float mult = 1f;
        m_seman.ModifyHealthRegen(ref mult);
        if (regen * mult > 0f && GetHealth() < GetMaxHealth()) Heal(regen * mult, true);
    }

    public void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina)
        {
            float mult = IsBlocking() ? 0f : 1f;   // a held guard holds the regeneration
            m_seman.ModifyStaminaRegen(ref mult);
            AddStamina(m_staminaRegen * mult * dt);
        }
        if (m_eitr < m_maxEitr)
        {
            float mult = 1f;
            m_seman.ModifyEitrRegen(ref mult);
            AddEitr(m_eitrRegen * mult * dt);
        }
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_running = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
        bool blocking = (block || blockHold) && m_currentAttack == null;
        if (blocking && !m_blocking) m_blockTimer = 0f;
        m_blocking = blocking;
        if (jump) Jump();
        if (dodge) Dodge(movedir);
    }

    private void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    private void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_inDodge && Time.time >= m_dodgeEnd) m_inDodge = false;
        if (m_queuedDodgeTimer <= 0f || m_inDodge || InAttack() || IsStaggering() || !IsOnGround()) return;
        float use = GetDodgeStaminaUse();
        if (!HaveStamina(use)) return;
        m_queuedDodgeTimer = 0f;
        UseStamina(use);
        m_inDodge = true;
        m_dodgeEnd = Time.time + 0.7f;
        if (m_queuedDodgeDir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(m_queuedDodgeDir);
        m_dodgeEffects.Create(transform.position, Quaternion.identity, transform, 1f, -1, GetZDOID());
    }

    /// <summary>
    /// A fixed cost here, while the game lowers dodge stamina with skill and changes it with
    /// equipment.
    /// </summary>
    private float GetDodgeStaminaUse() => m_dodgeStaminaUsage;

    /// <summary>
    /// Status effects never change this here, unlike the game, where some effects raise the carry
    /// limit.
    /// </summary>
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public bool HaveRequirements(Piece.Requirement[] resources, int qualityLevel)
    {
        foreach (var req in resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (var req in requirements)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel), itemQuality);
    }

    private void OnSneaking(float dt) => UseStamina(dt * m_sneakStaminaDrain);

    // Running spends stamina while moving; with none left the run stops.
    private bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_running || moveDir.magnitude < 0.1f || IsSwimming()) return false;
        if (!HaveStamina()) { m_running = false; return false; }
        UseStamina(dt * m_runStaminaDrain);
        return true;
    }

    private void OnSwimming(Vector3 targetVel, float dt)
    {
        if (targetVel.magnitude > 0.1f) UseStamina(dt * m_swimStaminaDrain);
    }

    public Skills GetSkills() => GetComponent<Skills>();

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        var skills = GetSkills();
        if (skills != null) skills.RaiseSkill(skill, value);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null) return false;
        var shared = item.m_shared;
        if ((shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f) && !EatFood(item)) return false;
        if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        inventory?.RemoveOneItem(item);
        return true;
    }

    private bool EatFood(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        // A food already eaten is refreshed at any time here, while the game refuses it until it
        // has partly burned down.
        var eaten = m_foods.Find(f => f.m_name == shared.m_name);
        if (eaten == null && m_foods.Count >= 3) { Message(MessageHud.MessageType.Center, "You can't eat more"); return false; }
        if (eaten != null) eaten.m_time = shared.m_foodBurnTime;   // eating it again only refreshes it
        else m_foods.Add(new Food { m_name = shared.m_name, m_health = shared.m_food, m_stamina = shared.m_foodStamina,
            m_eitr = shared.m_foodEitr, m_regen = shared.m_foodRegen, m_time = shared.m_foodBurnTime });
        UpdateFood(0f, true);
        return true;
    }
}
