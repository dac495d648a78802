// Stand-in for the game's own content (the game can't be had here): the vanilla prefabs the plug-in acts on, made as
// the game loads them when a world starts. Prefabs are inactive: only their copies (Object.Instantiate) wake.
using UnityEngine;

public static class Vanilla
{
    // Called by ObjectDB.Awake, before the plug-ins' own items are taken in.
    public static void Load(ObjectDB db)
    {
        var scene = ZNetScene.instance;
        Weapon(db, "SwordIron", "$item_sword_iron", Skills.SkillType.Swords, slash: 55f);
        Weapon(db, "SwordBronze", "$item_sword_bronze", Skills.SkillType.Swords, slash: 35f);
        Weapon(db, "KnifeFlint", "$item_knife_flint", Skills.SkillType.Knives, slash: 12f);
        Weapon(db, "SpearFlint", "$item_spear_flint", Skills.SkillType.Spears, pierce: 20f);
        Weapon(db, "AxeBronze", "$item_axe_bronze", Skills.SkillType.Axes, slash: 30f, chop: 35f);
        Weapon(db, "Club", "$item_club", Skills.SkillType.Clubs, blunt: 12f);
        Weapon(db, "MaceIron", "$item_mace_iron", Skills.SkillType.Clubs, blunt: 55f);

        Creature<Character>(scene, "Boar", "$enemy_boar", 10f, Character.Faction.AnimalsVeg);
        Creature<Character>(scene, "Deer", "$enemy_deer", 10f, Character.Faction.AnimalsVeg);
        Creature<Humanoid>(scene, "Greydwarf", "$enemy_greydwarf", 40f, Character.Faction.ForestMonsters);
        Creature<Character>(scene, "Wolf", "$enemy_wolf", 80f, Character.Faction.MountainMonsters);
        var eikthyr = Creature<Character>(scene, "Eikthyr", "$enemy_eikthyr", 500f, Character.Faction.Boss);
        eikthyr.m_boss = true;
        eikthyr.m_defeatSetGlobalKey = "defeated_eikthyr";

        // The hammer, its stone and the portal it builds.
        Item(db, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 2f, 50);
        var hammer = Item(db, "Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 2f);
        var table = new GameObject("_HammerPieceTable");
        table.SetActive(false);
        hammer.m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
        BuildPiece(scene, hammer.m_itemData.m_shared.m_buildPieces, "portal_wood", "$piece_portal",
            (Item(db, "FineWood", "$item_finewood", ItemDrop.ItemData.ItemType.Material, 1f, 50), 20),
            (Item(db, "GreydwarfEye", "$item_greydwarfeye", ItemDrop.ItemData.ItemType.Material, 0.1f, 50), 10),
            (Item(db, "SurtlingCore", "$item_surtlingcore", ItemDrop.ItemData.ItemType.Material, 1f, 50), 2))
            .gameObject.AddComponent<TeleportWorld>();

        // The meads and their recipes.
        foreach (var (prefab, name) in new[] { ("MeadHealthMinor", "$item_mead_hp_minor"), ("MeadEitrMinor", "$item_mead_eitr_minor") })
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + prefab;
            recipe.m_item = Item(db, prefab, name, ItemDrop.ItemData.ItemType.Consumable, 1f, 10);
            db.m_recipes.Add(recipe);
        }

        // Coins and the traders (Haldor, Hildir, the Bog Witch); what the plug-ins sell goes beside their own stock.
        Item(db, "Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 0.01f, 999);
        TraderPrefab(scene, "Haldor", "$npc_haldor").m_items.Add(new Trader.TradeItem
            { m_prefab = Item(db, "YmirRemains", "$item_ymirremains", ItemDrop.ItemData.ItemType.Material, 0.3f, 50), m_price = 120 });
        TraderPrefab(scene, "Hildir", "$npc_hildir");
        TraderPrefab(scene, "BogWitch", "$npc_bogwitch");

        // The forge, and the bronze and core wood its recipes take.
        var forge = new GameObject("forge");
        forge.SetActive(false);
        forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
        scene.m_prefabs.Add(forge);
        Item(db, "Bronze", "$item_bronze", ItemDrop.ItemData.ItemType.Material, 1f, 30);
        Item(db, "RoundLog", "$item_roundlog", ItemDrop.ItemData.ItemType.Material, 2f, 50);
    }

    /// <summary>A trader in the scene's prefabs: its network view and its store.</summary>
    public static Trader TraderPrefab(ZNetScene scene, string prefab, string name)
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        var trader = go.AddComponent<Trader>();
        trader.m_name = name;
        scene.m_prefabs.Add(go);
        return trader;
    }

    /// <summary>An item prefab: an inactive object with its ItemDrop, in the item database.</summary>
    public static ItemDrop Item(ObjectDB db, string prefab, string name, ItemDrop.ItemData.ItemType type, float weight = 1f, int stack = 1)
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        var drop = go.AddComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        s.m_name = name;
        s.m_itemType = type;
        s.m_weight = weight;
        s.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        db.m_items.Add(go);
        return drop;
    }

    /// <summary>A one-handed weapon (the type can be changed after) with its damage by type.</summary>
    public static ItemDrop Weapon(ObjectDB db, string prefab, string name, Skills.SkillType skill,
        float slash = 0f, float pierce = 0f, float blunt = 0f, float chop = 0f)
    {
        var drop = Item(db, prefab, name, ItemDrop.ItemData.ItemType.OneHandedWeapon, 2f);
        var s = drop.m_itemData.m_shared;
        s.m_skillType = skill;
        s.m_maxQuality = 4;
        s.m_blockPower = 10f;
        s.m_damages = new HitData.DamageTypes { m_slash = slash, m_pierce = pierce, m_blunt = blunt, m_chop = chop };
        return drop;
    }

    /// <summary>A building piece prefab in the scene's prefabs and on its tool's table, with its cost.</summary>
    public static Piece BuildPiece(ZNetScene scene, PieceTable table, string prefab, string name, params (ItemDrop item, int amount)[] cost)
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_resources = System.Array.ConvertAll(cost, c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount });
        scene.m_prefabs.Add(go);
        table.m_pieces.Add(go);
        return piece;
    }

    /// <summary>A creature prefab in the scene's prefabs: its network view, body and AI.</summary>
    public static T Creature<T>(ZNetScene scene, string prefab, string name, float health, Character.Faction faction) where T : Character
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        var c = go.AddComponent<T>();
        c.m_name = name;
        c.m_health = health;
        c.m_faction = faction;
        go.AddComponent<MonsterAI>();
        scene.m_prefabs.Add(go);
        return c;
    }
}
