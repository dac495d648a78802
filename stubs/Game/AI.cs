// Stand-in for the game's creature AI, projectiles, animation events, steps, effects and building pieces (the game can't be had here).
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public bool m_alerted;
    public Character m_character;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    // Players and tamed creatures are one side; otherwise different factions fight.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayers = a.m_faction == Character.Faction.Players || a.IsTamed();
        bool bPlayers = b.m_faction == Character.Faction.Players || b.IsTamed();
        if (aPlayers || bPlayers) return aPlayers != bPlayers;
        return a.m_faction != b.m_faction;
    }

    public virtual Character GetTargetCreature() => null;
    public bool IsAlerted() => m_alerted;

    public bool CanSenseTarget(Character target) =>
        target != null && !target.IsDead() && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public GameObject m_follow;

    public override Character GetTargetCreature() => m_targetCreature;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    // A follower walks after the one it follows at its speed, stopping a few metres off.
    private void Update()
    {
        if (m_follow == null || m_character == null || m_character.IsDead()) return;
        Vector3 to = m_follow.transform.position - transform.position;
        float gap = to.magnitude - 3f;
        if (gap > 0f) transform.position += to.normalized * Mathf.Min(gap, m_character.m_speed * Time.deltaTime);
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_spawnItem;    // a thrown weapon lands as this item
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public Vector3 m_velocity;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_velocity = velocity;
        if (hitData != null) { m_damage = hitData.m_damage; m_skill = hitData.m_skill; }
        // A bow's arrow is spent; anything else thrown comes back down as itself.
        if (item != null && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) m_spawnItem = item.Clone();
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target != null && target != m_owner)
        {
            var hit = new HitData
            {
                m_damage = m_damage.Clone(), m_skill = m_skill, m_point = hitPoint, m_dir = m_velocity.normalized, m_ranged = true,
                m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
            };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        SpawnOnHit(collider != null ? collider.gameObject : null, collider, normal);
        Destroy(gameObject);
    }

    private void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 0, transform.position, transform.rotation);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    // Runs the animator's clock: the current state plays on at the animator's speed (a state lasts a second).
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_animator == null) return;
        var s = m_animator.Current;
        m_animator.Current = new AnimatorStateInfo(s.fullPathHash, s.tagHash, s.normalizedTime + fixedDeltaTime * m_animator.speed);
    }
}

public class FootStep : MonoBehaviour
{
    public Transform[] m_feet = new Transform[0];
    public int m_steps;
    public Transform m_lastFoot;

    private void OnFoot(Transform foot)
    {
        m_steps++;
        m_lastFoot = foot;
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public static int s_created;             // effect objects made so far

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdo = default)
    {
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            var go = new GameObject(effect.m_prefab.name);
            go.transform.position = basePos;
            go.transform.rotation = baseRot;
            made.Add(go);
            s_created++;
        }
        return made.ToArray();
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        // A craft takes the amount; an upgrade to a quality takes the per-level amount for each level above the first.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);
}

// A portal: takes a player to the portal it is linked to.
public class TeleportWorld : MonoBehaviour
{
    public TeleportWorld m_target;           // stand-in for the link the game keeps in the portal's ZDO

    public void Teleport(Player player)
    {
        if (m_target == null || !player.IsTeleportable()) return;
        player.TeleportTo(m_target.transform.position + m_target.transform.forward * 1.5f, m_target.transform.rotation, true);
    }
}

public class AutoJumpLedge : MonoBehaviour
{
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
