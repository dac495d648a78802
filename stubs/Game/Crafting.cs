// Stand-in for the game's inventory window, smelters and cooking stations (the game can't be had here): the window
// crafts the chosen recipe of the station in use once its time has run, a smelter takes ore through its switch and a
// cooking station cooks raw food in its slots.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool s_visible;            // stand-in: a driver may hold the window open
    public float m_craftDuration = 2f;
    public Button m_skillsButton;            // the player panel's Skills tab
    public List<KeyValuePair<Recipe, ItemDrop.ItemData>> m_availableRecipes = new List<KeyValuePair<Recipe, ItemDrop.ItemData>>();

    private bool m_visible;
    private bool m_upgradeTab;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private float m_craftTimer = -1f;        // -1 while nothing is being crafted

    private void Awake()
    {
        instance = this;
        var tab = new GameObject("Skills");
        tab.transform.SetParent(transform, false);
        m_skillsButton = tab.AddComponent<Button>();
    }

    public static bool IsVisible() => s_visible || instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_upgradeTab = false;
        m_skillsButton.gameObject.SetActive(true);
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_upgradeTab = true;
        UpdateCraftingPanel();
    }

    // The station's recipes; on the upgrade tab, the inventory's items they can still raise.
    private void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_craftingStation == null || recipe.m_craftingStation.m_name != station.m_name) continue;
            if (!m_upgradeTab) { m_availableRecipes.Add(new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, null)); continue; }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    m_availableRecipes.Add(new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, item));
        }
    }

    public void SetRecipe(int index, bool center)
    {
        m_craftRecipe = m_availableRecipes[index].Key;
        m_craftUpgradeItem = m_availableRecipes[index].Value;
    }

    private int CraftQuality() => m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;

    // Starts the chosen recipe; it is made when the craft time has run.
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_craftRecipe == null) return;
        if (!player.HaveRequirements(m_craftRecipe.m_resources, CraftQuality()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        m_craftTimer = 0f;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_visible && player != null && m_craftTimer >= 0f) UpdateRecipe(player, Time.deltaTime);
    }

    private void UpdateRecipe(Player player, float dt)
    {
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    // Makes the item, or raises the upgraded one's quality, and takes the materials.
    private void DoCrafting(Player player)
    {
        int quality = CraftQuality();
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe.m_resources, quality)) return;
        if (m_craftUpgradeItem != null)
        {
            if (!player.GetInventory().ContainsItem(m_craftUpgradeItem)) return;
            m_craftUpgradeItem.m_quality = quality;
        }
        else if (player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, 1, 0,
                     player.GetPlayerID(), player.GetPlayerName()) == null) return;
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        UpdateCraftingPanel();
    }
}

// A button on a piece: hands its use to whoever listens.
public class Switch : MonoBehaviour, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

// Smelters, kilns, furnaces, windmills, spinning wheels and refineries: ore goes into the queue through the switch.
public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public Switch m_addOreSwitch;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private readonly List<string> m_queue = new List<string>();

    private void Awake()
    {
        if (m_addOreSwitch != null) m_addOreSwitch.m_onUse = OnAddOre;
    }

    private ItemConversion GetConversion(string itemName) => m_conversion.Find(c => c.m_from.gameObject.name == itemName);

    // One of the given item, or of the first the inventory holds that this smelter takes.
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && GetConversion(i.m_dropPrefab.name) != null);
        if (item == null || item.m_dropPrefab == null || GetConversion(item.m_dropPrefab.name) == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (m_queue.Count >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_queue.Add(item.m_dropPrefab.name);
        return true;
    }
}

// Raw food cooks in the slots; a done one is handed out when used.
public class CookingStation : MonoBehaviour, Interactable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public int m_slots = 4;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private string[] m_slotItem;
    private float[] m_slotTime;

    private void Awake()
    {
        m_slotItem = new string[m_slots];
        m_slotTime = new float[m_slots];
    }

    private bool IsDone(int slot) => m_slotItem[slot] != null && m_conversion.Exists(c => c.m_to.gameObject.name == m_slotItem[slot]);

    // A done food comes out first; else a raw one from the inventory goes on a free slot.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        for (int i = 0; i < m_slots; i++)
        {
            if (!IsDone(i)) continue;
            string done = m_slotItem[i];
            m_slotItem[i] = null;
            SpawnItem(done, i, user.transform.position);
            return true;
        }
        var raw = user.GetInventory().GetAllItems().Find(item => item.m_dropPrefab != null && m_conversion.Exists(c => c.m_from.gameObject.name == item.m_dropPrefab.name));
        int free = System.Array.IndexOf(m_slotItem, null);
        if (raw == null || free < 0)
        {
            user.Message(MessageHud.MessageType.Center, raw == null ? "$msg_nocookitems" : "$msg_cookingstation_full");
            return false;
        }
        user.GetInventory().RemoveOneItem(raw);
        m_slotItem[free] = raw.m_dropPrefab.name;
        m_slotTime[free] = 0f;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void Update()
    {
        for (int i = 0; i < m_slots; i++)
        {
            var cooking = m_slotItem[i] == null ? null : m_conversion.Find(c => c.m_from.gameObject.name == m_slotItem[i]);
            if (cooking == null) continue;
            m_slotTime[i] += Time.deltaTime;
            if (m_slotTime[i] >= cooking.m_cookTime) m_slotItem[i] = cooking.m_to.gameObject.name;
        }
    }

    // The food lands beside the station, as an item in the world.
    private void SpawnItem(string name, int slot, Vector3 userPoint)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        Vector3 toUser = (userPoint - transform.position).normalized;
        Object.Instantiate(prefab, transform.position + Vector3.up + toUser * 0.5f, Quaternion.identity);
    }
}
