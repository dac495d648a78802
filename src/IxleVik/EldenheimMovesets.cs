/*
 * Gives each listed weapon prefab its own Eldenheim moveset, and makes Controller.ClassOf return
 * null for modded weapons that have their own attack animations. Init binds one option setting per
 * weapon, limited to Default plus its category's movesets, then patches ClassOf with a postfix
 * that looks the weapon up by prefab name in byPrefab. Vanilla item names and attack animations
 * are gathered twice: in a prefix on ObjectDB.Awake and when Jotunn reports vanilla prefabs
 * available. OwnAnimations compares items against those sets. Any setting change calls Remap, and
 * Page builds a settings page whose rows read and write the same config entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RuneheimCore;
using UnityEngine;

namespace IxleVik;

/// <summary>
/// Eldenheim picks a weapon's Elden Ring moveset from its category, one default per category. This gives each listed weapon its own moveset, chosen from its category's movesets.
///
/// Eldenheim's Controller.ClassOf is patched to return the chosen moveset; with the setting for other mods' weapons off, modded weapons that have their own attack animations get none. A change bumps Eldenheim's moveset version so the new choice is picked up.
/// </summary>
internal static class EldenheimMovesets
{
    // Valheim's own items and attack animations. A modded weapon whose attack animation is none of these keeps it, and Eldenheim leaves it alone unless the setting says otherwise.
    private static readonly HashSet<string> vanillaItems = new HashSet<string>(), vanillaAnims = new HashSet<string>();
    /// <summary>
    /// SnapshotVanilla adds these before reading ObjectDB, so they count as vanilla even when no
    /// current item uses them or ObjectDB.instance is null.
    /// </summary>
    private static readonly string[] KnownVanillaAnims =
    {
        "swing_longsword", "sword_secondary", "swing_axe", "axe_secondary", "swing_sledge", "swing_pickaxe",
        "swing_hammer", "mace_secondary", "atgeir_attack", "atgeir_secondary", "spear_poke", "spear_throw",
        "knife_stab", "knife_secondary", "battleaxe_attack", "battleaxe_secondary", "greatsword", "greatsword_secondary",
        "dual_knives", "dual_knives_secondary", "dualaxes", "dualaxes_secondary", "unarmed_attack", "unarmed_kick",
        "bow_fire", "crossbow_fire", "throw_bomb",
    };

    /// <summary>
    /// Priority.First runs this prefix ahead of lower-priority prefixes on ObjectDB.Awake, so
    /// m_items is read before those prefixes run.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyPriority(Priority.First)]
    private static class VanillaDb
    {
        /// <summary>
        /// Skips null entries and items without ItemDrop shared data, and records each prefab name
        /// plus every non-empty primary and secondary attack animation. An exception stops the scan
        /// but keeps whatever was already added.
        /// </summary>
        private static void Prefix(ObjectDB __instance)
        {
            try
            {
                foreach (var go in __instance.m_items)
                {
                    if (go == null) continue;
                    vanillaItems.Add(go.name);
                    var sh = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (sh == null) continue;
                    if (!string.IsNullOrEmpty(sh.m_attack?.m_attackAnimation)) vanillaAnims.Add(sh.m_attack.m_attackAnimation);
                    if (!string.IsNullOrEmpty(sh.m_secondaryAttack?.m_attackAnimation)) vanillaAnims.Add(sh.m_secondaryAttack.m_attackAnimation);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Hooked to Jotunn's OnVanillaPrefabsAvailable in Init. The HashSets ignore duplicates, so
    /// names already taken by the Awake prefix are simply added again without effect.
    /// </summary>
    private static void SnapshotVanilla()
    {
        try
        {
            foreach (var a in KnownVanillaAnims) vanillaAnims.Add(a);
            // With no ObjectDB instance, only the fixed animation list is added and no counts are
            // logged.
            if (ObjectDB.instance == null) return;
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                vanillaItems.Add(go.name);
                var sh = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (sh == null) continue;
                if (!string.IsNullOrEmpty(sh.m_attack?.m_attackAnimation)) vanillaAnims.Add(sh.m_attack.m_attackAnimation);
                if (!string.IsNullOrEmpty(sh.m_secondaryAttack?.m_attackAnimation)) vanillaAnims.Add(sh.m_secondaryAttack.m_attackAnimation);
            }
            Plugin.Log.LogInfo($"Eldenheim movesets: {vanillaItems.Count} vanilla items, {vanillaAnims.Count} vanilla attack animations.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Eldenheim movesets: vanilla item list: " + e.Message); }
    }

    /// <summary>
    /// Returns true only for a prefab that is neither in byPrefab nor among the vanilla items, and
    /// whose primary or secondary attack animation is non-empty and not vanilla. A modded sword
    /// using "swing_longsword" returns false, while one with an animation name outside vanillaAnims
    /// returns true.
    /// </summary>
    private static bool OwnAnimations(ItemDrop.ItemData item)
    {
        // A null attack or an empty animation name never counts as custom.
        bool Custom(Attack a) => !string.IsNullOrEmpty(a?.m_attackAnimation) && !vanillaAnims.Contains(a.m_attackAnimation);
        var prefab = item.m_dropPrefab.name;
        // While vanillaAnims is empty there is nothing to compare against, so every item returns
        // false instead of every modded item returning true.
        if (byPrefab.ContainsKey(prefab) || vanillaItems.Contains(prefab) || vanillaAnims.Count == 0) return false;
        var sh = item.m_shared;
        return Custom(sh.m_attack) || Custom(sh.m_secondaryAttack);
    }

    // One setting per weapon; its moveset choices come from its category.
    private const string Section = "Eldenheim movesets";
    /// <summary>
    /// Stored value meaning that Eldenheim's own result is kept. It is also the first option in
    /// every weapon's list.
    /// </summary>
    public const string Default = "Default";
    // The categories, their titles, and the movesets a weapon of that category can use.
    private static readonly (string type, string title, string[] moves)[] Types =
    {
        ("OneHandedSwords", "One-handed swords", new[] { "Longsword", "Warhawk's Talon", "Carian Knight's Sword" }),
        ("TwoHandedSwords", "Two-handed swords", new[] { "Claymore", "Knight's Greatsword" }),
        ("Knives", "Knives", new[] { "Dagger", "Erdsteel Dagger" }),
        ("OneHandedClubs", "Maces", new[] { "Morning Star", "Club", "Stone Club" }),
        ("TwoHandedClubs", "Sledges", new[] { "Great Hammer", "Smithscript Hammer" }),
        ("OneHandedAxes", "One-handed axes", new[] { "Hand Axe", "Battle Axe", "Warped Axe", "Smithscript Axe" }),
        ("TwoHandedAxes", "Battleaxes", new[] { "Greataxe", "Crescent Moon Axe" }),
        ("Polearms", "Atgeirs", new[] { "Halberd", "Banished Knight's Halberd", "Guardian's Swordspear" }),
        ("Spears", "Spears", new[] { "Smithscript Spear", "Short Spear", "Cross-Naginata" }),
        ("Knuckles", "Knuckles and claws", new[] { "Claw", "Raptor Talons" }),
    };
    // Each weapon: its category, prefab name, shown name and default moveset.
    private static readonly (string type, string prefab, string title, string def)[] Weapons =
    {
        // Swords.
        ("OneHandedSwords", "SwordGold_FrostFire", "Frostfire Sword", "Carian Knight's Sword"),
        ("OneHandedSwords", "SwordGold_BloodLightning", "Thunderblood Sword", "Carian Knight's Sword"),
        ("OneHandedSwords", "SwordGold", "Nord Sword", "Carian Knight's Sword"),
        ("OneHandedSwords", "SwordDyrnwyn", "Dyrnwyn", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordNiedhoggLightning", "Nidhögg the Thundering", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordNiedhoggNature", "Nidhögg the Primal", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordNiedhogg", "Nidhögg", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordNiedhoggBlood", "Nidhögg the Bleeding", "Warhawk's Talon"),
        ("OneHandedSwords", "SwordMistwalker", "Mistwalker", "Default"),
        ("OneHandedSwords", "SwordSilver", "Silver Sword", "Default"),
        ("OneHandedSwords", "SwordBlackmetal", "Black Metal Sword", "Default"),
        ("OneHandedSwords", "SwordIron", "Iron Sword", "Default"),
        ("OneHandedSwords", "SwordBronze", "Bronze Sword", "Default"),
        ("TwoHandedSwords", "THSwordGold_FrostFire", "Frostfire Greatsword", "Knight's Greatsword"),
        ("TwoHandedSwords", "THSwordGold_BloodLightning", "Thunderblood Greatsword", "Knight's Greatsword"),
        ("TwoHandedSwords", "THSwordGold", "Nord Greatsword", "Knight's Greatsword"),
        ("TwoHandedSwords", "THSwordSlayerLightning", "Scourging Slayer", "Default"),
        ("TwoHandedSwords", "THSwordSlayerNature", "Primal Slayer", "Default"),
        ("TwoHandedSwords", "THSwordSlayer", "Slayer", "Default"),
        ("TwoHandedSwords", "THSwordSlayerBlood", "Brutal Slayer", "Default"),
        ("TwoHandedSwords", "THSwordKrom", "Krom", "Default"),
        ("Knives", "KnifeGold_FrostFire", "Frostfire Dagger", "Erdsteel Dagger"),
        ("Knives", "KnifeGold_BloodLightning", "Thunderblood Dagger", "Erdsteel Dagger"),
        ("Knives", "KnifeGold", "Nord Dagger", "Erdsteel Dagger"),
        ("Knives", "KnifeBlackMetal", "Black Metal Knife", "Default"),
        ("Knives", "KnifeSilver", "Silver Knife", "Default"),
        ("Knives", "KnifeChitin", "Abyssal Razor", "Default"),
        ("Knives", "KnifeCopper", "Copper Knife", "Default"),
        ("Knives", "KnifeFlint", "Flint Knife", "Default"),
        // Maces and hammers.
        ("OneHandedClubs", "MaceGold_FrostFire", "Frostfire Mace", "Stone Club"),
        ("OneHandedClubs", "MaceGold_BloodLightning", "Thunderblood Mace", "Stone Club"),
        ("OneHandedClubs", "MaceGold", "Nord Mace", "Stone Club"),
        ("OneHandedClubs", "MaceEldnerLightning", "Storm Star", "Club"),
        ("OneHandedClubs", "MaceEldnerNature", "Klossen", "Club"),
        ("OneHandedClubs", "MaceEldner", "Flametal Mace", "Club"),
        ("OneHandedClubs", "MaceEldnerBlood", "Bloodgeon", "Club"),
        ("OneHandedClubs", "MaceNeedle", "Porcupine", "Default"),
        ("OneHandedClubs", "MaceSilver", "Frostner", "Default"),
        ("OneHandedClubs", "MaceIron", "Iron Mace", "Default"),
        ("OneHandedClubs", "MaceBronze", "Bronze Mace", "Default"),
        ("TwoHandedClubs", "SledgeGold_FrostFire", "Frostfire Sledge", "Smithscript Hammer"),
        ("TwoHandedClubs", "SledgeGold_BloodLightning", "Thunderblood Sledge", "Smithscript Hammer"),
        ("TwoHandedClubs", "SledgeGold", "Nord Sledge", "Smithscript Hammer"),
        ("TwoHandedClubs", "SledgeDemolisher", "Demolisher", "Default"),
        ("TwoHandedClubs", "SledgeIron", "Iron Sledge", "Default"),
        ("TwoHandedClubs", "SledgeStagbreaker", "Stagbreaker", "Default"),
        // Axes.
        ("OneHandedAxes", "AxeGold_FrostFire", "Frostfire Axe", "Warped Axe"),
        ("OneHandedAxes", "AxeGold_BloodLightning", "Thunderblood Axe", "Warped Axe"),
        ("OneHandedAxes", "AxeGold", "Nord Axe", "Warped Axe"),
        ("OneHandedAxes", "AxeJotunBane", "Jotun Bane", "Battle Axe"),
        ("OneHandedAxes", "AxeBlackMetal", "Black Metal Axe", "Default"),
        ("OneHandedAxes", "AxeIron", "Iron Axe", "Default"),
        ("OneHandedAxes", "AxeBronze", "Bronze Axe", "Default"),
        ("OneHandedAxes", "AxeFlint", "Flint Axe", "Default"),
        ("TwoHandedAxes", "BattleaxeGold_FrostFire", "Frostfire Greataxe", "Crescent Moon Axe"),
        ("TwoHandedAxes", "BattleaxeGold_BloodLightning", "Thunderblood Greataxe", "Crescent Moon Axe"),
        ("TwoHandedAxes", "BattleaxeGold", "Nord Greataxe", "Crescent Moon Axe"),
        ("TwoHandedAxes", "BattleaxeSkullSplittur", "Skull Splittur", "Default"),
        ("TwoHandedAxes", "BattleaxeCrystal", "Crystal Battleaxe", "Default"),
        ("TwoHandedAxes", "BattleaxeBlackmetal", "Black Metal Battleaxe", "Default"),
        ("TwoHandedAxes", "Battleaxe", "Battleaxe", "Default"),
        ("TwoHandedAxes", "AxeEarly", "Early Axes", "Default"),
        // Polearms.
        ("Polearms", "AtgeirGold_FrostFire", "Frostfire Atgeir", "Banished Knight's Halberd"),
        ("Polearms", "AtgeirGold_BloodLightning", "Thunderblood Atgeir", "Banished Knight's Halberd"),
        ("Polearms", "AtgeirGold", "Nord Atgeir", "Banished Knight's Halberd"),
        ("Polearms", "AtgeirHimminAfl", "Himminafl", "Guardian's Swordspear"),
        ("Polearms", "AtgeirBlackmetal", "Black Metal Atgeir", "Default"),
        ("Polearms", "AtgeirIron", "Iron Atgeir", "Default"),
        ("Polearms", "AtgeirBronze", "Bronze Atgeir", "Default"),
        ("Spears", "SpearGold_FrostFire", "Frostfire Spear", "Cross-Naginata"),
        ("Spears", "SpearGold_BloodLightning", "Thunderblood Spear", "Cross-Naginata"),
        ("Spears", "SpearGold", "Nord Spear", "Cross-Naginata"),
        ("Spears", "SpearSplitner_Lightning", "Splitnir the Storming", "Default"),
        ("Spears", "SpearSplitner_Nature", "Splitnir the Primal", "Default"),
        ("Spears", "SpearSplitner", "Splitnir", "Default"),
        ("Spears", "SpearSplitner_Blood", "Splitnir the Bleeding", "Default"),
        ("Spears", "SpearCarapace", "Carapace Spear", "Default"),
        ("Spears", "SpearWolfFang", "Fang Spear", "Default"),
        ("Spears", "SpearElderbark", "Ancient Bark Spear", "Default"),
        ("Spears", "SpearBronze", "Bronze Spear", "Default"),
        ("Spears", "SpearFlint", "Flint Spear", "Default"),
        ("Spears", "SpearChitin", "Abyssal Harpoon", "Default"),
        // Fists and claws.
        ("Knuckles", "FistGold_FrostFire", "Frostfire Knucklechains", "Raptor Talons"),
        ("Knuckles", "FistGold_BloodLightning", "Thunderblood Knucklechains", "Raptor Talons"),
        ("Knuckles", "FistGold", "Nord Knucklechains", "Raptor Talons"),
        ("Knuckles", "FistBjornUndeadClaw", "Vilebone Maulclaws", "Default"),
        ("Knuckles", "FistFenrirClaw", "Flesh Rippers", "Default"),
        ("Knuckles", "FistBjornClaw", "Paws of the Bear", "Default"),
    };

    /// <summary>
    /// Read unguarded in ClassOfPostfix. Init binds it before the patch is applied.
    /// </summary>
    private static ConfigEntry<bool> modWeapons;
    // Each weapon's moveset setting, by prefab name.
    private static readonly Dictionary<string, ConfigEntry<string>> byPrefab = new Dictionary<string, ConfigEntry<string>>();

    /// <summary>
    /// Does nothing without Eldenheim. If ClassOf is missing, no setting is bound and no patch is
    /// made. Page must run after the binding loop because it indexes byPrefab for every weapon, and
    /// the patch comes after the loop so the postfix finds modWeapons and byPrefab filled.
    /// </summary>
    public static void Init(Harmony harmony, ConfigFile cfg)
    {
        if (!EldenheimCompat.Installed) return;
        try
        {
            var classOf = AccessTools.Method(EldenheimCompat.Type("Controller"), "ClassOf");
            if (classOf == null)
            {
                Plugin.Log.LogWarning("Eldenheim movesets: Eldenheim.Controller.ClassOf not found (Eldenheim changed?), per-weapon movesets are off.");
                return;
            }
            // Can be null if Settings or its field is absent. Remap checks for null, so that case
            // only disables the version bump.
            movesetVersion = AccessTools.Field(EldenheimCompat.Type("Settings"), "MovesetVersion");
            PrefabManager.OnVanillaPrefabsAvailable += SnapshotVanilla;
            modWeapons = cfg.Bind(Section, "Other mods weapons", false,
                "Off: weapons from other mods that have their own attack animations keep them (and Valheim's combat); modded weapons using Valheim's animations play Eldenheim like vanilla ones. On: Eldenheim plays every weapon by type, as it does by itself.");
            // The toggle changes which weapons get null from ClassOf, so it bumps the version like
            // the per-weapon settings do.
            modWeapons.SettingChanged += (s, a) => Remap();
            foreach (var w in Weapons)
            {
                // First throws if a category were missing from Types. The outer handler would then
                // leave later weapons unbound and ClassOf unpatched. Every category used in
                // Weapons appears in Types.
                var moves = Types.First(t => t.type == w.type).moves;
                // Keyed by prefab name with w.def as its default, so SwordDyrnwyn starts at
                // "Warhawk's Talon" and SwordIron at Default. The value list allows Default plus
                // that category's movesets; for Knives that is Default, Dagger and Erdsteel
                // Dagger.
                var e = cfg.Bind(Section, w.prefab, w.def,
                    new ConfigDescription(w.title + ": Eldenheim moveset. Default = Eldenheim's choice for its type.",
                        new AcceptableValueList<string>(new[] { Default }.Concat(moves).ToArray())));
                e.SettingChanged += (s, a) => Remap();
                // The indexer overwrites, so a prefab listed twice would keep only its last entry.
                byPrefab[w.prefab] = e;
            }
            harmony.Patch(classOf, postfix: new HarmonyMethod(typeof(EldenheimMovesets), nameof(ClassOfPostfix)));
            Page();
            Plugin.Log.LogInfo($"Eldenheim movesets: {byPrefab.Count} weapons.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Eldenheim movesets: " + e.Message); }
    }

    /// <summary>
    /// Harmony postfix. Harmony binds item by ClassOf's parameter name and passes ClassOf's return
    /// value in __result. Exceptions are swallowed, leaving __result as it stands at that point.
    /// </summary>
    private static void ClassOfPostfix(ItemDrop.ItemData item, ref string __result)
    {
        try
        {
            // A null result stays null, so a weapon Eldenheim gives no moveset never gains one
            // here. Torches also pass through unchanged.
            if (__result == null || item?.m_dropPrefab == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return;
            // With the toggle off, modded weapons with non-vanilla animations get null. Prefabs
            // listed in byPrefab never reach true here because OwnAnimations excludes them.
            if (!modWeapons.Value && OwnAnimations(item)) { __result = null; return; }
            // Unlisted prefabs and those set to Default keep Eldenheim's category-based result.
            if (!byPrefab.TryGetValue(item.m_dropPrefab.name, out var e) || e.Value == Default) return;
            // THSwordGold defaults to "Knight's Greatsword", which DataName maps, so ClassOf
            // returns "Inseparable Sword". "Longsword" is absent from DataName and is returned as
            // is.
            __result = DataName.TryGetValue(e.Value, out var n) ? n : e.Value;
        }
        catch { }
    }

    // Eldenheim's names where the shown moveset name differs from the one Eldenheim uses.
    private static readonly Dictionary<string, string> DataName = new Dictionary<string, string> { ["Knight's Greatsword"] = "Inseparable Sword" };

    // Eldenheim's moveset version number.
    private static FieldInfo movesetVersion;

    // Bumps Eldenheim's moveset version so every weapon's moveset is picked up again.
    private static void Remap()
    {
        // Unboxes the static field as int and writes back one more. A failure, such as a field of
        // another type, is ignored and the version stays unchanged.
        try { if (movesetVersion != null) movesetVersion.SetValue(null, (int)movesetVersion.GetValue(null) + 1); } catch { }
    }

    // Every weapon's moveset, with a reset each.
    private static void Page()
    {
        var page = RhSettings.AddPage("rs_eldenheim_movesets", Section, "Mods", 101);
        page.Info("The Elden Ring moveset each weapon plays with Eldenheim, always from its own weapon category. Type default follows Eldenheim's choice for that type (Eldenheim page > Movesets).");
        page.Toggle(modWeapons, "Other mods' weapons", "Off: weapons from other mods with their own attack animations keep them; modded weapons using Valheim's animations play Eldenheim like vanilla ones. On: Eldenheim plays every weapon by its type, custom animations or not.");
        // Each category from Types becomes a section in Types order, holding its weapons in
        // Weapons order.
        foreach (var t in Types)
        {
            page.Section(t.title);
            foreach (var w in Weapons.Where(x => x.type == t.type))
            {
                var e = byPrefab[w.prefab];
                // Built the same way as the AcceptableValueList bound in Init, so row indexes line
                // up with the allowed values. Default is displayed as "Type default".
                var options = new[] { Default }.Concat(t.moves).ToArray();
                // GetI maps the stored value to its index, and Math.Max turns IndexOf's -1 for an
                // unlisted value into 0, the type default. SetI writes the chosen option into the
                // config entry, which raises SettingChanged and so calls Remap when the value
                // differs. IsDefault and Reset use the entry's bound default, for example "Raptor
                // Talons" for FistGold.
                page.Add(new RhSettings.Row
                {
                    Kind = RhSettings.Kind.Options, Title = w.title, Desc = "Moveset for the " + w.title + " (" + w.prefab + ").",
                    Options = options.Select(o => o == Default ? "Type default" : o).ToArray(),
                    GetI = () => Math.Max(0, Array.IndexOf(options, e.Value)),
                    SetI = i => e.Value = options[i],
                    IsDefault = () => e.Value == (string)e.DefaultValue,
                    Reset = () => e.Value = (string)e.DefaultValue,
                });
            }
        }
    }
}
