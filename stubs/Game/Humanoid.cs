// Stand-in for the game's Humanoid class (the game can't be had here): equipped items, attacks and blocking.
using UnityEngine;

public class Humanoid : Character
{
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    public float m_blockTimer;               // counts up while blocking; a fresh block starts it at 0
    public bool m_blocking;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop m_unarmedWeapon;         // what swings with no weapon in hand
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected float m_attackEnd;
    protected float m_attackHit = -1f;       // when the current swing lands; -1 once it has

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        return m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null;
    }

    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    public override bool InAttack() => m_currentAttack != null;

    // A swing of the weapon in hand (with none, the unarmed weapon's) lasts a second at the animation's speed, and lands halfway.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_currentAttack != null || InDodge() || IsStaggering()) return false;
        var weapon = GetCurrentWeapon() ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);
        var source = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        var swing = source?.Clone();
        if (swing == null) return false;
        swing.m_character = this;
        swing.m_weapon = weapon;
        if (!HaveStamina(swing.GetAttackStamina())) return false;
        m_currentAttack = swing;
        m_currentAttackIsSecondary = secondaryAttack;
        UseStamina(swing.GetAttackStamina());   // spent once the swing is under way
        float speed = m_zanim != null ? m_zanim.m_speed : 1f;
        m_attackEnd = Time.time + 1f / speed;
        m_attackHit = Time.time + 0.5f / speed;
        return true;
    }
    public override bool IsBlocking() => m_blocking;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item.m_equipped);

    // Equipped armour pieces in the inventory add up.
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var item in m_inventory.GetAllItems()) if (item.m_equipped) armor += item.m_shared.m_armor;
        return armor;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        var type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
        {
            if (m_leftItem != null) UnequipItem(m_leftItem, false);
            if (type != ItemDrop.ItemData.ItemType.Shield && m_rightItem != null) UnequipItem(m_rightItem, false);
            m_leftItem = item;
        }
        else if (item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Tool)
        {
            if (m_rightItem != null) UnequipItem(m_rightItem, false);
            // Two hands leave nothing for the left.
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon && m_leftItem != null) UnequipItem(m_leftItem, false);
            m_rightItem = item;
        }
        else
        {
            // Armour and the like: one of a kind at a time.
            foreach (var other in m_inventory.GetAllItems())
                if (other != item && other.m_equipped && other.m_shared.m_itemType == type) other.m_equipped = false;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (this is Player player) player.ConsumeItem(inventory ?? m_inventory, item);
        }
        else if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
        }
    }

    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = m_blockTimer < 0.25f;
        float blockPower = blocker.GetBlockPower(blocker.m_quality, 1f);
        if (parry) blockPower *= 2f;   // a timed block holds twice as much
        float blockable = hit.GetTotalBlockableDamage();
        float drain = this is Player player ? player.m_blockStaminaDrain : 0f;
        UseStamina(drain * Mathf.Clamp01(blockPower > 0f ? blockable / blockPower : 1f));
        if (!HaveStamina()) return true;   // no stamina left: the guard holds nothing and the hit gets through
        hit.BlockDamage(blockPower);
        return true;
    }
}
