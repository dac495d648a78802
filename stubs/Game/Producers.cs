// Stand-in for the game's beehive and sap collector (the game can't be had here): honey or sap builds up over time,
// up to what it holds, and is taken out into the player's inventory.
using UnityEngine;

// What the two share: the time of the last take-out, kept in the object's data, and a unit made per so many seconds since.
public static class Producers
{
    public static void Start(ZNetView nview)
    {
        if (nview.GetZDO().GetFloat("lastTime", -1f) < 0f) nview.GetZDO().Set("lastTime", Time.time);
    }

    // All that is made goes into the inventory at once; with nothing made, the taker is told so.
    public static bool TakeOut(ZNetView nview, Humanoid user, ItemDrop item, float secPerUnit, int max, string empty)
    {
        int level = Mathf.Min(max, Mathf.FloorToInt((Time.time - nview.GetZDO().GetFloat("lastTime")) / secPerUnit));
        if (level <= 0)
        {
            user.Message(MessageHud.MessageType.Center, empty);
            return false;
        }
        if (user.GetInventory().AddItem(item.gameObject.name, level, 1, 0, 0L, "") == null) return false;
        nview.GetZDO().Set("lastTime", Time.time);
        return true;
    }
}

// A beehive: a honey per m_secPerUnit, up to m_maxHoney.
public class Beehive : MonoBehaviour, Interactable
{
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public ItemDrop m_honeyItem;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Producers.Start(m_nview);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt) =>
        !repeat && Producers.TakeOut(m_nview, character, m_honeyItem, m_secPerUnit, m_maxHoney, "$piece_beehive_empty");

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// A sap collector: a sap per m_secPerUnit, up to m_maxLevel.
public class SapCollector : MonoBehaviour, Interactable
{
    public int m_maxLevel = 10;
    public float m_secPerUnit = 600f;
    public ItemDrop m_spawnItem;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Producers.Start(m_nview);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt) =>
        !repeat && Producers.TakeOut(m_nview, character, m_spawnItem, m_secPerUnit, m_maxLevel, "$piece_sapcollector_empty");

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
