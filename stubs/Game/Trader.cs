// Stand-in for the game's traders and their store window (the game can't be had here): a trader's stock, what of it the
// world's keys let it show, and buying with coins.
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";   // shown only once the world has this key
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        var keys = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
        foreach (var item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || keys.Contains(item.m_requiredGlobalKey)) list.Add(item);
        return list;
    }

    // The store window's Buy: an item the trader shows, paid in coins, given as its stack; nothing changes hands when
    // the buyer can't pay or carry it.
    public bool BuyItem(Humanoid buyer, TradeItem item)
    {
        var inventory = buyer.GetInventory();
        var coins = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        if (!GetAvailableItems().Contains(item) || inventory.CountItems(coins) < item.m_price) return false;
        if (inventory.AddItem(item.m_prefab.name, item.m_stack, 1, 0, 0L, "") == null) return false;
        inventory.RemoveItem(coins, item.m_price);
        return true;
    }
}
