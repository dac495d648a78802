// Stand-in for the game's own content (the game can't be had here): the vanilla prefabs the plug-in acts on, made as
// the game loads them when a world starts. Prefabs are inactive: only their copies (Object.Instantiate) wake.
using UnityEngine;

public static partial class Vanilla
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
        // The weapons held in both hands: a greatsword, a battleaxe, a sledge, an atgeir and claws.
        foreach (var w in new[] { Weapon(db, "THSwordKrom", "$item_thswordkrom", Skills.SkillType.Swords, slash: 120f),
            Weapon(db, "Battleaxe", "$item_battleaxe", Skills.SkillType.Axes, slash: 70f, chop: 40f),
            Weapon(db, "SledgeStagbreaker", "$item_sledge_stagbreaker", Skills.SkillType.Clubs, blunt: 20f),
            Weapon(db, "AtgeirBronze", "$item_atgeir_bronze", Skills.SkillType.Polearms, pierce: 55f),
            Weapon(db, "FistFenrirClaw", "$item_fist_fenrirclaw", Skills.SkillType.Unarmed, slash: 85f) })
            w.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        // The bow shoots: its attack is no swing.
        var bow = Weapon(db, "Bow", "$item_bow", Skills.SkillType.Bows, pierce: 22f).m_itemData.m_shared;
        bow.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        bow.m_attack.m_attackType = Attack.AttackType.Projectile;
        Item(db, "ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 0.1f, 100).m_itemData.m_shared.m_damages.m_pierce = 22f;
        // Shields by their block power, and the bronze armour by its armour and weight.
        foreach (var (prefab, name, block, weight) in new[] { ("ShieldWood", "$item_shield_wood", 10f, 4f),
            ("ShieldBronzeBuckler", "$item_shield_bronzebuckler", 28f, 3f), ("ShieldWoodTower", "$item_shield_woodtower", 23f, 10f) })
            Item(db, prefab, name, ItemDrop.ItemData.ItemType.Shield, weight).m_itemData.m_shared.m_blockPower = block;
        foreach (var (prefab, name, type, weight) in new[] { ("HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet, 10f),
            ("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest, 15f), ("ArmorBronzeLegs", "$item_legs_bronze", ItemDrop.ItemData.ItemType.Legs, 15f) })
            Item(db, prefab, name, type, weight).m_itemData.m_shared.m_armor = 8f;

        Creature<Character>(scene, "Boar", "$enemy_boar", 10f, Character.Faction.AnimalsVeg);
        Creature<Character>(scene, "Deer", "$enemy_deer", 10f, Character.Faction.AnimalsVeg);
        Creature<Humanoid>(scene, "Greydwarf", "$enemy_greydwarf", 40f, Character.Faction.ForestMonsters);
        Creature<Character>(scene, "Wolf", "$enemy_wolf", 80f, Character.Faction.MountainMonsters);
        var eikthyr = Creature<Character>(scene, "Eikthyr", "$enemy_eikthyr", 500f, Character.Faction.Boss);
        eikthyr.m_boss = true;
        eikthyr.m_defeatSetGlobalKey = "defeated_eikthyr";

        // Materials, crops, foods and fish.
        foreach (var (prefab, name) in new[] { ("Wood", "$item_wood"), ("Stone", "$item_stone"), ("Resin", "$item_resin"), ("LeatherScraps", "$item_leatherscraps"),
            ("DeerHide", "$item_deerhide"), ("RawMeat", "$item_boar_meat"), ("CopperOre", "$item_copperore"), ("Copper", "$item_copper"), ("TinOre", "$item_tinore"),
            ("Tin", "$item_tin"), ("Bronze", "$item_bronze"), ("Coal", "$item_coal"), ("Barley", "$item_barley"), ("Flax", "$item_flax"),
            ("RoundLog", "$item_roundlog"), ("FineWood", "$item_finewood"), ("GreydwarfEye", "$item_greydwarfeye"), ("SurtlingCore", "$item_surtlingcore") })
            Stack(db, prefab, name);
        // Ores and metals stay behind when you travel.
        foreach (var metal in new[] { "CopperOre", "TinOre", "Copper", "Tin", "Bronze" })
            Find(db, metal).m_itemData.m_shared.m_teleportable = false;
        Item(db, "Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 0.01f, 999);
        Stack(db, "Raspberry", "$item_raspberries", 7f, 20f, 600f, 1f);
        Stack(db, "Blueberries", "$item_blueberries", 8f, 25f, 600f, 1f);
        Stack(db, "CookedMeat", "$item_boar_meat_cooked", 30f, 10f, 1200f, 2f);
        Stack(db, "QueensJam", "$item_queensjam", 14f, 40f, 1200f, 2f);
        foreach (var (prefab, name) in new[] { ("Fish1", "$animal_perch"), ("Fish2", "$animal_pike") })
            Stack(db, prefab, name, type: ItemDrop.ItemData.ItemType.Fish).gameObject.AddComponent<Fish>();
        // Stations, recipes and build tools (the hammer builds the portal).
        Prefab<CraftingStation>(scene, "forge").m_name = "$piece_forge";
        Prefab<CraftingStation>(scene, "piece_cauldron").m_name = "$piece_cauldron";
        Prefab<CookingStation>(scene, "piece_cookingstation").m_conversion.Add(
            new CookingStation.ItemConversion { m_from = Find(db, "RawMeat"), m_to = Find(db, "CookedMeat"), m_cookTime = 25f });
        foreach (var (prefab, from, to) in new[] { ("smelter", "CopperOre", "Copper"), ("smelter", "TinOre", "Tin"), ("charcoal_kiln", "Wood", "Coal") })
        {
            var smelter = scene.GetPrefab(prefab)?.GetComponent<Smelter>();
            if (smelter == null)
            {
                smelter = Prefab<Smelter>(scene, prefab);
                var add = new GameObject("add_ore");
                add.transform.SetParent(smelter.transform, false);
                smelter.m_addOreSwitch = add.AddComponent<Switch>();
            }
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Find(db, from), m_to = Find(db, to) });
        }
        Recipe(db, scene, "SwordBronze", "forge", 1, ("Bronze", 8), ("Wood", 2));
        Recipe(db, scene, "QueensJam", "piece_cauldron", 4, ("Raspberry", 8), ("Blueberries", 6));
        Tool(db, scene, "Hammer", "$item_hammer", 5f, ("woodwall", "$piece_woodwall", new[] { ("Wood", 2) }),
            ("portal_wood", "$piece_portal", new[] { ("FineWood", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2) }));
        scene.GetPrefab("portal_wood").AddComponent<TeleportWorld>();
        Tool(db, scene, "Hoe", "$item_hoe", 5f, ("path", "$piece_path", new (string, int)[0]));
        db.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_toolTier = 2;
        var pickaxe = Weapon(db, "PickaxeAntler", "$item_pickaxe_antler", Skills.SkillType.Pickaxes, pierce: 5f);
        pickaxe.m_itemData.m_shared.m_damages.m_pickaxe = 20f;
        pickaxe.m_itemData.m_shared.m_toolTier = 2;
        // The player's fists: the weapon swung with empty hands.
        Weapon(db, "PlayerUnarmed", "$item_unarmed", Skills.SkillType.Unarmed, blunt: 6f);
        // Trees, rocks, pickables and chests.
        var beech = Prefab<TreeBase>(scene, "Beech1");
        beech.m_health = 60f;
        var log = Prefab<TreeLog>(scene, "Beech_log");
        log.m_dropWhenDestroyed = Drops(db, "Wood", 10);
        beech.m_trunkPrefab = log.gameObject;
        var copper = Prefab<MineRock>(scene, "rock4_copper");
        copper.m_minToolTier = 2;
        copper.m_health = 40f;
        copper.m_dropItems = Drops(db, "CopperOre", 5);
        foreach (var (prefab, item, amount) in new[] { ("RaspberryBush", "Raspberry", 1), ("BlueberryBush", "Blueberries", 1), ("Pickable_Barley", "Barley", 2) })
        {
            var pick = Prefab<Pickable>(scene, prefab);
            pick.m_itemPrefab = db.GetItemPrefab(item);
            pick.m_amount = amount;
        }
        var chest = Prefab<Container>(scene, "TreasureChest_meadows");
        chest.m_name = "$piece_chesttreasure";
        chest.m_defaultItems = Drops(db, "Coins", 10);
        // Animals' and monsters' loot.
        Loot(db, scene, "Boar", ("RawMeat", 1), ("LeatherScraps", 1));
        Loot(db, scene, "Deer", ("DeerHide", 1));
        Loot(db, scene, "Greydwarf", ("Resin", 1));

        // The beehive and the sap collector, and the honey and sap they make.
        Prefab<Beehive>(scene, "Beehive").m_honeyItem = Stack(db, "Honey", "$item_honey", 8f, 35f, 900f, 1f);
        Prefab<SapCollector>(scene, "piece_sapcollector").m_spawnItem = Stack(db, "Sap", "$item_sap");

        // The meads and their recipes at the cauldron.
        foreach (var (prefab, name) in new[] { ("MeadHealthMinor", "$item_mead_hp_minor"), ("MeadEitrMinor", "$item_mead_eitr_minor") })
        {
            Item(db, prefab, name, ItemDrop.ItemData.ItemType.Consumable, 1f, 10);
            // The cauldron recipe here yields six of the mead itself, straight from raspberries
            // and blueberries. In the game the cauldron makes a mead base, and a fermenter turns
            // that base into the mead.
            Recipe(db, scene, prefab, "piece_cauldron", 6, ("Raspberry", 10), ("Blueberries", 10));
        }

        // The traders (Haldor, Hildir, the Bog Witch); what the plug-ins sell goes beside their own stock.
        var haldor = Prefab<Trader>(scene, "Haldor");
        haldor.m_name = "$npc_haldor";
        haldor.m_items.Add(new Trader.TradeItem
            { m_prefab = Item(db, "YmirRemains", "$item_ymirremains", ItemDrop.ItemData.ItemType.Material, 0.3f, 50), m_price = 120 });
        // Hildir and the Bog Witch get only a name here, with no stock, and Haldor's list holds
        // only the one item added above. In the game each of these traders has a stock of its own
        // wares.
        Prefab<Trader>(scene, "Hildir").m_name = "$npc_hildir";
        Prefab<Trader>(scene, "BogWitch").m_name = "$npc_bogwitch";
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

    /// <summary>A creature prefab in the scene's prefabs: its network view, body and AI.</summary>
    public static T Creature<T>(ZNetScene scene, string prefab, string name, float health, Character.Faction faction) where T : Character
    {
        var c = Prefab<T>(scene, prefab);
        c.m_name = name;
        c.m_health = health;
        c.m_faction = faction;
        c.gameObject.AddComponent<MonsterAI>();
        return c;
    }
}
