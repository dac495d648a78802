// Stand-in for the game's item classes (the game can't be had here): items, attacks, skills, inventories, the item database and chests.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages;
            public float m_armor;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_toolTier;
            public bool m_teleportable = true;
            public StatusEffect m_consumeStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public Sprite[] m_icons = new Sprite[0];
            public float m_movementModifier;
            public PieceTable m_buildPieces;  // a building tool's pieces
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // The shared data stays shared, as the game's item copies do.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon ||
                   t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return IsWeapon() || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs ||
                   t == ItemType.Hands || t == ItemType.Shoulder || t == ItemType.Utility || t == ItemType.Tool ||
                   t == ItemType.Ammo || t == ItemType.Trinket;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        /// <summary>
        /// Here the skill factor multiplies the whole power, so a factor of 0 blocks nothing. The
        /// game instead gives base + base × factor × 0.5, which keeps the base power at factor 0
        /// and gives 1.5 times it at factor 1.
        /// </summary>
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        // Each quality level above the first adds its share; the skill factor scales the lot (1 = full power).
        public float GetBlockPower(int quality, float skillFactor) =>
            (m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel) * skillFactor;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab != null) return;
        string prefabName = gameObject.name.Replace("(Clone)", "").Trim();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        m_itemData.m_dropPrefab = prefab != null ? prefab : gameObject;
    }

    // A new item object in the world carrying a copy of the item (amount 0 = the whole stack).
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // The new object carries only a ZNetView and an ItemDrop, with no model, collider or
        // physics body, whereas the game instantiates the item's drop prefab at the spot.
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        GameObject prefab = drop.m_itemData.m_dropPrefab;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        if (drop.m_itemData.m_dropPrefab == null) drop.m_itemData.m_dropPrefab = prefab;
        return drop;
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public float m_attackStamina = 10f;
    public string m_attackAnimation = "";
    public Humanoid m_character;
    public AttackType m_attackType;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_damageMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();
    public float GetAttackStamina() => m_attackStamina;

    // The swing's hit, where the game's animation event calls it: every foe within reach in the swing's arc takes
    // the weapon's damage once.
    public void OnAttackTrigger()
    {
        // Projectile attacks do nothing here, where the game fires the weapon's projectile. Melee
        // targets are found by flat distance and angle rather than by the game's physics checks
        // against colliders, so height and obstacles play no part.
        if (m_character == null || m_weapon == null || m_attackType == AttackType.Projectile) return;
        DoMeleeAttack();
    }

    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        bool landed = false;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            Vector3 to = c.transform.position - t.position;
            to.y = 0f;
            if (c.IsDead() || !BaseAI.IsEnemy(m_character, c) || to.magnitude > m_attackRange + c.GetRadius() ||
                Vector3.Angle(t.forward, to) > m_attackAngle / 2f) continue;
            var hit = new HitData
            {
                m_damage = m_weapon.m_shared.m_damages.Clone(), m_skill = m_weapon.m_shared.m_skillType, m_point = c.GetCenterPoint(),
                m_dir = to.normalized, m_blockable = true, m_dodgeable = true,
                m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
            };
            // Only the attack's multiplier scales the damage here; unlike the game, the attacker's
            // weapon skill does not.
            hit.m_damage.Modify(m_damageMultiplier);
            hit.SetAttacker(m_character);
            c.Damage(hit);
            landed = true;
        }
        if (landed) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        // Trees and rocks in reach take the tool's hit too.
        foreach (MonoBehaviour target in Object.FindObjectsOfType<MonoBehaviour>())
        {
            Vector3 to = target.transform.position - t.position;
            to.y = 0f;
            if (!(target is IDestructible destructible) || to.magnitude > m_attackRange + 0.5f || Vector3.Angle(t.forward, to) > m_attackAngle / 2f) continue;
            var hit = new HitData
            {
                m_damage = m_weapon.m_shared.m_damages.Clone(), m_toolTier = (short)m_weapon.m_shared.m_toolTier, m_point = target.transform.position,
                m_dir = to.normalized, m_skill = m_weapon.m_shared.m_skillType
            };
            hit.SetAttacker(m_character);
            destructible.Damage(hit);
        }
    }

    public void Stop()
    {
        if (m_character != null && m_character.m_currentAttack == this) m_character.m_currentAttack = null;
    }
}

// A character's skills: each rises with use, a level at a time, and loses a share on death.
public class Skills : MonoBehaviour
{
    public class Skill
    {
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
    }

    public float m_DeathLowerFactor = 0.25f;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType).m_level;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        var skill = GetSkill(skillType);
        if (skill.m_level >= 100f) return;
        skill.m_accumulator += factor;
        if (skill.m_accumulator < skill.GetNextLevelRequirement()) return;
        skill.m_level += 1f;
        skill.m_accumulator = 0f;
    }

    public void OnDeath() => LowerAllSkills(m_DeathLowerFactor);

    private void LowerAllSkills(float factor)
    {
        foreach (var skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }

    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100,
        Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108,
        Ride = 110, All = 999
    }
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    // Tops up stacks of the same item first, then takes new slots; all or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (var other in m_inventory) if (Stacks(other, item)) room += Mathf.Max(0, max - other.m_stack);
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (var other in m_inventory)
        {
            if (left <= 0) break;
            if (!Stacks(other, item)) continue;
            int move = Mathf.Min(left, max - other.m_stack);
            if (move > 0) { other.m_stack += move; left -= move; }
        }
        while (left > 0)
        {
            var part = left == item.m_stack && left <= max ? item : item.Clone();
            part.m_stack = Mathf.Min(left, max);
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        return true;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    /// <summary>
    /// crafterID, crafterName and pickedUp are ignored here, while the game records the crafter on
    /// the new item.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        return AddItem(item) ? item : null;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(i => i.m_shared.m_name == name);
    public bool HaveItem(string name, bool matchWorldLevel = true) => GetItem(name) != null;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }

    public bool IsTeleportable() => m_inventory.TrueForAll(i => i.m_shared.m_teleportable);

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (var item in m_inventory) w += item.GetWeight();
        return w;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // Takes in what the plug-ins registered through Jotunn before the database existed.
    private void Awake()
    {
        instance = this;
        Vanilla.Load(this);
        foreach (var custom in Jotunn.Managers.ItemManager.Instance.Items)
            if (custom.ItemPrefab != null && !m_items.Contains(custom.ItemPrefab)) m_items.Add(custom.ItemPrefab);
        foreach (var custom in Jotunn.Managers.ItemManager.Instance.StatusEffects)
            if (custom.StatusEffect != null && !m_StatusEffects.Contains(custom.StatusEffect)) m_StatusEffects.Add(custom.StatusEffect);
        foreach (var custom in Jotunn.Managers.ItemManager.Instance.Recipes)
            if (custom.Recipe != null && !m_recipes.Contains(custom.Recipe)) m_recipes.Add(custom.Recipe);
        Jotunn.Managers.ItemManager.InvokeOnItemsRegistered();
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(go => go != null && go.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(go => go != null && go.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class DropTable
{
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    // One entry per unit dropped: a number of weighted picks, each with its own stack size.
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        float total = 0f;
        foreach (var d in m_drops) total += d.m_weight;
        int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks; i++)
        {
            float roll = UnityEngine.Random.Range(0f, total);
            DropData pick = m_drops[m_drops.Count - 1];
            foreach (var d in m_drops) { if (roll < d.m_weight) { pick = d; break; } roll -= d.m_weight; }
            int stack = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1);
            for (int s = 0; s < stack; s++) list.Add(pick.m_item);
        }
        return list;
    }
}

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public Inventory m_inventory;
    public DropTable m_defaultItems = new DropTable();
    private ZDO m_zdo;

    // A chest the world placed with contents fills itself when it first appears, once: the mark on its saved object
    // keeps it from filling again each time it is loaded. What it holds is taken back from its saved object.
    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        var view = GetComponent<ZNetView>();
        m_zdo = view != null ? view.GetZDO() : null;
        if (m_zdo == null) return;
        // Contents are kept as name:stack:quality text under "items", but the game stores a packed
        // inventory record under that key, so this text and the game's data are not
        // interchangeable.
        foreach (var saved in m_zdo.GetString("items").Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var f = saved.Split(':');
            m_inventory.AddItem(f[0], int.Parse(f[1]), int.Parse(f[2]), 0, 0L, "");
        }
        if (m_defaultItems.m_drops.Count == 0 || m_zdo.GetBool("addedDefaultItems")) return;
        AddDefaultItems();
        m_zdo.Set("addedDefaultItems", true);
    }

    // What it holds stays on its saved object when it is unloaded (the game saves it there on each change).
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        var items = new List<string>();
        foreach (var item in m_inventory.GetAllItems())
        {
            if (item.m_dropPrefab != null) items.Add(item.m_dropPrefab.name + ":" + item.m_stack + ":" + item.m_quality);
        }
        m_zdo.Set("items", string.Join(";", items));
    }

    public Inventory GetInventory() => m_inventory;

    // Opening the chest shows what it holds.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Any character opens the chest at once here. The game first refuses when another player
        // has it open or, for a guarded or private chest, when the user lacks access.
        if (hold) return false;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void AddDefaultItems()
    {
        foreach (var prefab in m_defaultItems.GetDropList())
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            m_inventory.AddItem(item);
        }
    }
}
