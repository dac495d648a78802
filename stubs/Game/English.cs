// Stand-in for the game's English translation (the game can't be had here): the names of the vanilla content Vanilla.Load holds.
public partial class Localization
{
    private static readonly string[] English =
    {
        "item_sword_iron", "Iron Sword", "item_sword_bronze", "Bronze Sword", "item_knife_flint", "Flint Knife",
        "item_spear_flint", "Flint Spear", "item_axe_bronze", "Bronze Axe", "item_club", "Club", "item_mace_iron", "Iron Mace",
        "item_thswordkrom", "Krom", "item_battleaxe", "Battleaxe", "item_sledge_stagbreaker", "Stagbreaker",
        "item_atgeir_bronze", "Bronze Atgeir", "item_fist_fenrirclaw", "Flesh Rippers", "item_bow", "Crude Bow",
        "item_arrow_wood", "Wood Arrow", "item_shield_wood", "Wood Shield", "item_shield_bronzebuckler", "Bronze Buckler",
        "item_shield_woodtower", "Wood Tower Shield", "item_helmet_bronze", "Bronze Helmet", "item_chest_bronze", "Bronze Plate Cuirass",
        "item_legs_bronze", "Bronze Plate Leggings", "item_pickaxe_antler", "Antler Pickaxe", "item_hammer", "Hammer", "item_hoe", "Hoe",
        "item_wood", "Wood", "item_stone", "Stone", "item_resin", "Resin", "item_leatherscraps", "Leather Scraps", "item_deerhide", "Deer Hide",
        "item_boar_meat", "Boar Meat", "item_copperore", "Copper Ore", "item_copper", "Copper", "item_tinore", "Tin Ore", "item_tin", "Tin",
        "item_bronze", "Bronze", "item_coal", "Coal", "item_barley", "Barley", "item_flax", "Flax", "item_roundlog", "Core Wood",
        "item_finewood", "Fine Wood", "item_greydwarfeye", "Greydwarf Eye", "item_surtlingcore", "Surtling Core", "item_coins", "Coins",
        "item_raspberries", "Raspberries", "item_blueberries", "Blueberries", "item_boar_meat_cooked", "Cooked Boar Meat",
        "item_queensjam", "Queens Jam", "item_mead_hp_minor", "Minor Healing Mead", "item_mead_eitr_minor", "Minor Eitr Mead",
        "item_ymirremains", "Ymir Flesh", "item_honey", "Honey", "item_sap", "Sap",
        "animal_perch", "Perch", "animal_pike", "Pike", "enemy_boar", "Boar", "enemy_deer", "Deer",
        "enemy_greydwarf", "Greydwarf", "enemy_wolf", "Wolf", "enemy_eikthyr", "Eikthyr", "npc_haldor", "Haldor", "npc_hildir", "Hildir",
        "npc_bogwitch", "Bog Witch", "piece_forge", "Forge", "piece_cauldron", "Cauldron", "piece_woodwall", "Wood Wall",
        "piece_portal", "Portal", "piece_path", "Path", "piece_chesttreasure", "Treasure Chest",
    };

    // The game starts with its English words.
    private Localization()
    {
        // Only these English words exist here, whatever language is chosen, while the game reads
        // its words for the selected language from its translation data.
        for (int i = 0; i < English.Length; i += 2) AddWord(English[i], English[i + 1]);
    }
}
