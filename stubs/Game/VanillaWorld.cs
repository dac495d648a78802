// Stand-in for the game's own content (the game can't be had here): the makers of the vanilla materials, foods,
// stations, recipes, trees, rocks, pickables and chests that Vanilla.Load lists.
using System.Collections.Generic;
using UnityEngine;

public static partial class Vanilla
{
    /// <summary>A stackable item: a material, or with food values a food (regen: the health it heals every 10 s).</summary>
    public static ItemDrop Stack(ObjectDB db, string prefab, string name, float hp = 0f, float stamina = 0f, float burn = 0f,
        float regen = 0f, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        var drop = Item(db, prefab, name, hp > 0f ? ItemDrop.ItemData.ItemType.Consumable : type, 0.5f, 50);
        var s = drop.m_itemData.m_shared;
        s.m_food = hp;
        s.m_foodStamina = stamina;
        s.m_foodBurnTime = burn;
        s.m_foodRegen = regen;
        return drop;
    }

    public static ItemDrop Find(ObjectDB db, string prefab) => db.GetItemPrefab(prefab).GetComponent<ItemDrop>();

    /// <summary>A build tool and its pieces (each a scene prefab, with what it costs).</summary>
    public static void Tool(ObjectDB db, ZNetScene scene, string prefab, string name, float stamina, params (string piece, string name, (string, int)[] cost)[] pieces)
    {
        var s = Item(db, prefab, name, ItemDrop.ItemData.ItemType.Tool, 2f).m_itemData.m_shared;
        s.m_attack.m_attackStamina = stamina;
        var table = new GameObject("_" + prefab + "PieceTable");
        table.SetActive(false);
        s.m_buildPieces = table.AddComponent<PieceTable>();
        foreach (var p in pieces)
        {
            var piece = Prefab<Piece>(scene, p.piece);
            piece.m_name = p.name;
            piece.m_resources = Needs(db, p.cost);
            s.m_buildPieces.m_pieces.Add(piece.gameObject);
        }
    }

    /// <summary>A world object prefab in the scene's prefabs: its network view and the component.</summary>
    public static T Prefab<T>(ZNetScene scene, string prefab) where T : Component
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        scene.m_prefabs.Add(go);
        return go.AddComponent<T>();
    }

    public static Piece.Requirement[] Needs(ObjectDB db, params (string item, int amount)[] cost)
    {
        var list = new List<Piece.Requirement>();
        foreach (var c in cost)
            list.Add(new Piece.Requirement { m_resItem = Find(db, c.item), m_amount = c.amount, m_amountPerLevel = (c.amount + 1) / 2 });
        return list.ToArray();
    }

    public static void Recipe(ObjectDB db, ZNetScene scene, string item, string station, int amount, params (string, int)[] cost)
    {
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = Find(db, item);
        r.m_amount = amount;
        r.m_craftingStation = scene.GetPrefab(station).GetComponent<CraftingStation>();
        r.m_resources = Needs(db, cost);
        db.m_recipes.Add(r);
    }

    /// <summary>One stack of the item per drop.</summary>
    public static DropTable Drops(ObjectDB db, string item, int stack)
    {
        var table = new DropTable();
        table.m_drops.Add(new DropTable.DropData { m_item = db.GetItemPrefab(item), m_stackMin = stack, m_stackMax = stack });
        return table;
    }

    public static void Loot(ObjectDB db, ZNetScene scene, string creature, params (string item, int amount)[] items)
    {
        var drop = scene.GetPrefab(creature).AddComponent<CharacterDrop>();
        foreach (var i in items) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = db.GetItemPrefab(i.item), m_amountMin = i.amount, m_amountMax = i.amount });
    }
}
