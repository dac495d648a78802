// Stand-in for the game's trees, logs, rocks, pickables, fish and creature drops (the game can't be had here): a
// tree, log or rock takes the chop or pickaxe damage of a hard enough tool and drops its table when it is done (a
// felled tree leaves its log), a pickable gives its item once, a fish goes into the hands that take it, a creature
// drops its loot where it dies.
using System.Collections.Generic;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

// What trees, logs and rocks share: health kept in the object's data, the tool tier rule, and the drops when it is done.
public static class Destructibles
{
    // True when this hit is the one that finishes it.
    public static bool Hit(Component target, ZNetView nview, float maxHealth, int minToolTier, float damage, HitData hit, DropTable drops)
    {
        float health = nview.GetZDO().GetFloat("health", maxHealth);
        if (health <= 0f || damage <= 0f) return false;
        if (hit.m_toolTier < minToolTier)
        {
            if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.TooHard, hit.m_point, "$msg_toohard");
            return false;
        }
        nview.GetZDO().Set("health", health - damage);
        if (health - damage > 0f) return false;
        foreach (GameObject prefab in drops.GetDropList())
            Object.Instantiate(prefab, target.transform.position + new Vector3(Random.Range(-0.5f, 0.5f), 0.5f, Random.Range(-0.5f, 0.5f)), Quaternion.identity);
        Object.Destroy(target.gameObject);
        return true;
    }
}

// A tree: chop from a hard enough axe fells it, and it leaves its trunk, a log, where it stood.
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_trunkPrefab;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (Destructibles.Hit(this, m_nview, m_health, m_minToolTier, hit.m_damage.m_chop, hit, m_dropWhenDestroyed) && m_trunkPrefab != null)
            Object.Instantiate(m_trunkPrefab, transform.position, transform.rotation);
    }
}

// A felled tree's log: chop splits it into its wood.
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit) =>
        Destructibles.Hit(this, m_nview, m_health, m_minToolTier, hit.m_damage.m_chop, hit, m_dropWhenDestroyed);
}

// A rock or ore deposit: pickaxe damage mines it out.
public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit) =>
        Destructibles.Hit(this, m_nview, m_health, m_minToolTier, hit.m_damage.m_pickaxe, hit, m_dropItems);
}

// A berry bush, mushroom or crop: its item once, then it stays picked.
public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private bool m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked) return false;
        RPC_Pick(0L, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        Drop(m_itemPrefab, 0, m_amount + bonus);
        m_picked = true;
    }

    private void Drop(GameObject prefab, int offset, int stack)
    {
        var drop = Object.Instantiate(prefab, transform.position + Vector3.up * (0.2f + 0.1f * offset), Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = stack;
    }
}

// A fish out of the water: taking it puts it in the inventory as its item.
public class Fish : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        var drop = GetComponent<ItemDrop>();
        if (repeat || drop == null || !character.GetInventory().AddItem(drop.m_itemData.Clone())) return false;
        Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    // Called by the character's death: the loot lands where it fell.
    public void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f);

    // Each drop by its chance, its amount times the stars when it says so.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (drop.m_levelMultiplier ? level : 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops)
        {
            var at = centerPos + new Vector3(Random.Range(-dropArea, dropArea), 0f, Random.Range(-dropArea, dropArea));
            Object.Instantiate(drop.Key, at, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = drop.Value;
        }
    }
}
