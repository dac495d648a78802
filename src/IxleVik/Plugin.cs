/*
 * Entry point that binds every setting, registers prefab hooks, status effects, HUD components and
 * console commands, and splits Harmony patching into a fixed set and a switchable combat set.
 * Awake binds CombatOnly's settings first and branches on CombatOnly.Active. That branch sets up
 * only weapon slots, dual wielding and the shared item hooks, then returns early. Otherwise the
 * full setup runs and ends in PatchAll. PatchAll patches most types once on the main Harmony
 * instance and sets aside combat-root and overlap types. ApplyCombat strips and re-applies those
 * on the second instance, and it runs again whenever Combat changes or EldenheimCompat raises
 * Changed.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// IxleVik: Dark Souls inspired stat and leveling system.
    /// Killing creatures gives runes (base max health x level). Runes spend on leveling.
    /// Leveling gives points for each stat (Vigor, Mind, Endurance, Strength, Dexterity, Faith, Arcane).
    /// Vigor/Mind/Endurance add max health/eitr/stamina; Str/Dex/Arcane add weapon damage % by weapon scaling grade.
    /// Soft caps reduce the value of points past 40 and 60.
    /// Server config syncs to clients; each client has its own character save.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("welnelix.runeheimcore")]
    [BepInDependency("com.gargantua.eldenheim", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("pathmodder.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id of the main instance; the combat instance appends ".combat", so
        /// UnpatchSelf on it removes only the switchable patches and leaves the main ones in place.
        /// </summary>
        public const string Guid = "welnelix.ixlevik";
        public const string ModName = "IxleVik";
        public const string Version = "0.45.1";

        /// <summary>
        /// Assigned at the very start of Awake; stays null until the plugin has awoken.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Set in Awake from the plugin's own logger, so static code elsewhere can log once Awake
        /// has run.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// These entries are assigned in BindConfig, which runs in both Awake branches, so they are
        /// bound under Combat Only too.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> FlaskKey;
        public static ConfigEntry<KeyboardShortcut> EitrFlaskKey;
        public static ConfigEntry<int> FlaskBaseCharges;
        public static ConfigEntry<int> FlaskMaxCharges;
        public static ConfigEntry<int> FlaskPotencyMax;
        public static ConfigEntry<float> AutoSaveMinutes;
        public static ConfigEntry<int> ClassMaxPerStat;
        public static ConfigEntry<float> SealCastSpeed;
        public static ConfigEntry<float> SealEffectSpeed;
        public static ConfigEntry<float> SealFireTime;
        public static ConfigEntry<float> SealAimRadius;
        public static ConfigEntry<float> SealModelSize;
        public static ConfigEntry<Vector3> SealModelOffset;
        public static ConfigEntry<Vector3> SealModelRotation;
        public static ConfigEntry<bool> SealTuningKeys;
        public static ConfigEntry<float> FlaskHealPercent;
        public static ConfigEntry<float> EitrFlaskPercent;
        public static ConfigEntry<float> FlaskPotencyPerUp;
        public static ConfigEntry<float> FlaskDrinkTime;
        public static ConfigEntry<float> FlaskDrinkSpeed;
        public static ConfigEntry<string> RemovedMeads;

        /// <summary>
        /// Bound in the "Status buildup" section of BindConfig; the descriptions there give how
        /// each value enters the meter and proc maths.
        /// </summary>
        public static ConfigEntry<float> FrostPerDamage, PoisonPerDamage, AffinityBuildup,
            PowerAttackBuildup, ResistBase, ResistPerHealth, BossResistMult, ResistGrowth,
            ResistResetTime, DecayDelay, DecayPerSecond, BleedPercent, BleedBossPercent,
            FrostbitePercent, FrostbiteDamageTaken, FrostbiteDuration, PoisonPercent,
            RotPercent, PlayerResist;
        /// <summary>
        /// A comma-separated list of name fragments; by its description, any creature whose prefab
        /// name contains one of them cannot bleed.
        /// </summary>
        public static ConfigEntry<string> BleedImmune;

        /// <summary>
        /// Bound in the "Drops" section; by their descriptions, these give the fewest and most Rune
        /// Arcs per boss.
        /// </summary>
        public static ConfigEntry<int> BossRuneArcsMin, BossRuneArcsMax;
        /// <summary>
        /// Percent chances from 0 to 100 by their defaults and descriptions; the second-scroll
        /// chance applies only after a chest already holds one scroll.
        /// </summary>
        public static ConfigEntry<float> ChestRuneArcChance, ChestTalismanChance, ChestSecondScrollChance;
        public static ConfigEntry<bool> DisableVanillaSkills;
        /// <summary>
        /// Clamped by BepInEx to 0..100 through the AcceptableValueRange given at bind time.
        /// </summary>
        public static ConfigEntry<float> LockedSkillLevel;

        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<Vector2> HudPosition;

        public static ConfigEntry<float> RunesPerHealth;
        public static ConfigEntry<float> BossMultiplier;
        public static ConfigEntry<float> PickupRange;
        /// <summary>
        /// Filled in BindConfig with one entry per listed biome, keyed by the enum value; biomes
        /// outside that list get no key.
        /// </summary>
        public static readonly Dictionary<Heightmap.Biome, ConfigEntry<float>> BiomeRuneMult =
            new Dictionary<Heightmap.Biome, ConfigEntry<float>>();

        public static ConfigEntry<bool> WorldGracesEnabled;
        public static ConfigEntry<bool> GraceSystem;
        public static ConfigEntry<bool> SmithingStones;
        public static ConfigEntry<CombatStyle> Combat;
        /// <summary>
        /// Bound only so BindConfig can read its stored value once and migrate it into Combat;
        /// hidden from the settings UI.
        /// </summary>
        private static ConfigEntry<bool> OldRuneheimCombat; // old: migrated to Combat style
        /// <summary>
        /// Read together with OldRuneheimCombat during the one-time style migration; not read
        /// anywhere else in this class.
        /// </summary>
        private static ConfigEntry<bool> OldEldenRingCombat; // old: migrated to Combat style
        public static ConfigEntry<bool> FlaskSystem;
        public static ConfigEntry<bool> EldenRingMode;
        public static ConfigEntry<int> GraceBuildLimit;
        public static ConfigEntry<GraceMapNames> MapNames;
        /// <summary>
        /// World-grace placement settings in metres, bound in the "World graces" section.
        /// </summary>
        public static ConfigEntry<float> MinIslandSize, GraceSpacing, TraderGraceDistance, BridgeWater;
        public static ConfigEntry<float> SitDistance, CameraDistance, CameraHeight, GraceModelSize, GraceSink,
            GraceHeartHeight, GraceGuideRange, GraceGuideSpeed, GraceGuideLifetime;

        /// <summary>
        /// Runes for the next level follow CostBase x level ^ CostExponent by the description; with
        /// the defaults, level 4 costs 100 x 4^1.5 = 800.
        /// </summary>
        public static ConfigEntry<float> CostBase, CostExponent;
        /// <summary>
        /// SoftCap1 must sit below SoftCap2 for the half-value and quarter-value bands in their
        /// descriptions to be in order.
        /// </summary>
        public static ConfigEntry<int> SoftCap1, SoftCap2;
        public static ConfigEntry<float> BaseEitr, HealthPerPoint, EitrPerPoint, StaminaPerPoint,
            DamagePerPoint, AttackSpeedPerPoint, FlaskFaithPerPoint, ArcaneBuildupPerPoint,
            LootPerPoint;
        /// <summary>
        /// Highest value a craft skill can reach, by its description.
        /// </summary>
        public static ConfigEntry<int> CraftSkillMax;
        public static ConfigEntry<int> ExplorePixelsPerRune;
        public static ConfigEntry<float> CraftCostBase, CraftCostExponent;
        public static ConfigEntry<int> EarnCraft, EarnUpgrade, EarnCook, EarnBuild, EarnHarvest, EarnFish,
            EarnTreasure, EarnGatherHit, EarnGatherDone, EarnSmelt;
        public static ConfigEntry<float> EarnGatherTier, EarnMaterialTier, EarnFoodReference,
            EarnForageBiome, EarnTreasureBiome, EarnFishTier, EarnDistancePer1000, EarnDistanceMax,
            EarnHuntPerHealth;
        public static ConfigEntry<float> CraftingRefundPerPoint, CraftingSpeedPerPoint, BuildingRefundPerPoint,
            BuildingStaminaPerPoint, HuntingLootPerPoint, HuntingNoisePerPoint,
            CookingDurationPerPoint, CookingDoublePerPoint, FarmingHarvestPerPoint, FarmingStaminaPerPoint,
            ExploringCarryPerPoint, ExploringStaminaPerPoint;
        public static ConfigEntry<float> LuckPerPoint;
        public static ConfigEntry<bool> UseRequirements;
        public static ConfigEntry<float> RequirementDamageStep, PenaltyPerPoint, PenaltyCap;

        /// <summary>
        /// Created in PatchAll or PatchCombatOnly. Main holds patches applied once. Combat holds
        /// only the patches that ApplyCombat or ApplyCombatOnly strip and re-apply.
        /// </summary>
        private static Harmony main, combat;

        /// <summary>True while Runeheim combat is the active combat.</summary>
        public static bool RuneheimCombat => Combat.Value != CombatStyle.GoosCombatOverhaul;

        /// <summary>
        /// Runs once at plugin load. Each branch binds settings before it patches, because the
        /// patch step reads Combat and EldenheimCompat state.
        /// </summary>
        private void Awake()
        {
            // Set first so that anything called later in Awake can use Instance and Log.
            Instance = this;
            Log = Logger;
            // Info.Location is the plugin assembly's path, so the translations folder is looked up
            // next to the DLL.
            RuneheimCore.RhLoc.AddFolder(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "translations"));
            // Must come before reading CombatOnly.Active, which the next line checks.
            CombatOnly.Bind(Config);
            // Combat Only path. It skips the save, the SE_Souls effect, portals, rune blessing,
            // HUD components and console commands, and registers the reduced settings page.
            if (CombatOnly.Active)
            {
                BindConfig();
                CombatConfig.Bind(Config);
                StatusBuildup.Bind(Config);
                SoulsSettings.RegisterCombatOnly();
                // These subscribe callbacks that Jotunn raises once vanilla prefabs exist; nothing
                // is registered yet at this point.
                PrefabManager.OnVanillaPrefabsAvailable += SiteOfGrace.Register;
                PrefabManager.OnVanillaPrefabsAvailable += SoulsItems.Register;
                PrefabManager.OnVanillaPrefabsAvailable += SacredSeals.Register;
                PrefabManager.OnVanillaPrefabsAvailable += Spirits.Register;
                PrefabManager.OnVanillaPrefabsAvailable += Greases.Register;
                // Patches only WeaponSlots and DualWield types; the return skips the full setup
                // below.
                PatchCombatOnly();
                Log.LogInfo(ModName + " " + Version + " loaded (Souls Combat Only).");
                return;
            }
            // The full path starts with the save before any setting or patch.
            SoulsSave.Create();
            BindConfig();
            CombatConfig.Bind(Config);
            StatusBuildup.Bind(Config);

            // Builds the SE_Souls status effect at runtime. Its object name is set to
            // SE_Souls.SEName so it can be found by name, and it is handed to Jotunn's
            // ItemManager.
            var se = ScriptableObject.CreateInstance<SE_Souls>();
            se.name = SE_Souls.SEName;
            se.m_name = ModName;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));

            // Same prefab hooks as the Combat Only path, plus Portals.Apply.
            PrefabManager.OnVanillaPrefabsAvailable += SiteOfGrace.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Portals.Apply;
            RuneBlessing.Register();
            PrefabManager.OnVanillaPrefabsAvailable += SoulsItems.Register;
            PrefabManager.OnVanillaPrefabsAvailable += SacredSeals.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Spirits.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Greases.Register;
            // RegenRules and MeadRemoval are set up here, after BindConfig, so the flask and mead
            // settings they may read are already bound.
            RegenRules.Init();
            MeadRemoval.Init();
            // These components live on the plugin's own GameObject, so they exist for as long as
            // the plugin does.
            gameObject.AddComponent<SoulsHud>();
            gameObject.AddComponent<StatusHud>();
            gameObject.AddComponent<WorldGraces>();
            gameObject.AddComponent<GraceGuide>();
            gameObject.AddComponent<LockOn>();
            // Console commands exist only on the full path, never under Combat Only.
            CommandManager.Instance.AddConsoleCommand(new AffinityCommand());
            CommandManager.Instance.AddConsoleCommand(new GracesCommand());
            CommandManager.Instance.AddConsoleCommand(new RunesCommand());
            CommandManager.Instance.AddConsoleCommand(new CraftRunesCommand());
            CommandManager.Instance.AddConsoleCommand(new TalismanCommand());
            CommandManager.Instance.AddConsoleCommand(new MimicCommand());
            CommandManager.Instance.AddConsoleCommand(new SpiritCommand());
            SoulsSettings.Register();
            // Patching comes last because ApplyCombat reads Combat.Value, which BindConfig has to
            // bind first.
            PatchAll();
            Log.LogInfo(ModName + " " + Version + " loaded.");
        }

        /// <summary>True if the type sits under a Runeheim combat root (directly or nested). BiomeDamagePatch,
        /// nested in DualWield, isn't combat.</summary>
        private static bool IsCombat(System.Type t)
        {
            // Walks outward from the type through its enclosing types. It stops at the first
            // match, so the BiomeDamagePatch check wins over any combat root that encloses it.
            // Example: DualWield+BiomeDamagePatch returns false at the first step, while
            // DualWield+SomePatch returns true when the walk reaches DualWield.
            for (var x = t; x != null; x = x.DeclaringType)
            {
                // Anything nested inside BiomeDamagePatch also returns false here, before the walk
                // can reach DualWield.
                if (x.Name == "BiomeDamagePatch") return false;
                // Matches by simple name, so any class named like a root counts, wherever it is
                // nested.
                if (CombatRoots.Contains(x.Name)) return true;
            }
            return false;
        }

        /// <summary>True if the type is under LockOn.</summary>
        private static bool IsLockOn(System.Type t)
        {
            // Compares the Type itself rather than its name, so only the real LockOn and the types
            // nested in it match.
            for (var x = t; x != null; x = x.DeclaringType)
                if (x == typeof(LockOn)) return true;
            return false;
        }

        /// <summary>True if the type is under a Runeheim patch that covers an area Eldenheim's
        /// own patch also covers (EldenheimCompat.Overlap).</summary>
        private static bool InOverlap(System.Type t)
        {
            // Overlap holds simple class names; a type matches if it or any enclosing type has one
            // of those names.
            for (var x = t; x != null; x = x.DeclaringType)
                if (EldenheimCompat.Overlap.Contains(x.Name)) return true;
            return false;
        }

        /// <summary>
        /// Sorts every type in the assembly into three groups. One group is patched now on main and
        /// stays. The other two are kept in combatTypes or overlapTypes for ApplyCombat.
        /// </summary>
        private void PatchAll()
        {
            // before patching, so the patch can pick this mod's handler path
            EldenheimCompat.Init();
            // Both instances are recreated here; the switch code later relies on combat holding
            // nothing but the switchable patches.
            main = new Harmony(Guid);
            combat = new Harmony(Guid + ".combat");
            foreach (var t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // ER port and Eldenheim patches never belong to the switch: they must not
                // be swept into the Runeheim side by an ancestor named like a combat class
                if (t.Namespace != null && (t.Namespace.StartsWith("ErEngine") || t.Namespace.StartsWith("IxleVik.ErPort"))) continue;
                // InOverlap is tested first in the ternary. A type that is both under a combat
                // root and in the overlap list therefore lands only in overlapTypes, so it yields
                // to EldenheimCompat like the other overlap patches.
                if (IsCombat(t) || InOverlap(t))
                {
                    (InOverlap(t) ? overlapTypes : combatTypes).Add(t);
                    // Set-aside types are never patched on main; ApplyCombat alone decides whether
                    // they run.
                    continue;
                }
                try
                {
                    // Applies the Harmony attributes declared on this class; a type with no such
                    // attributes adds no patches.
                    main.CreateClassProcessor(t).Patch();
                }
                catch (System.Exception e)
                {
                    // one broken patch can't take every other Runeheim feature down with it
                    Log.LogError("Patch " + t.FullName + " failed and was skipped: " + (e.InnerException?.Message ?? e.Message));
                }
            }
            // Must follow the loop, since combatTypes and overlapTypes are only filled there.
            ApplyCombat();
            // These take the main instance, so their patches survive every style switch;
            // combat.UnpatchSelf never touches them.
            EldenheimMovesets.Init(main, Config);
            EldenheimTwoHand.Init(main, Config);
            EldenheimDefaults.Apply(Config);
            EldenheimCompat.PatchEmotes(main);
            ErBuild.Patch(main);
            EldenheimLoad.Init(gameObject);
            // the Elden Ring weapon slots run under either combat style
            gameObject.AddComponent<WeaponSlots.Input>();
            gameObject.AddComponent<TitleLogo>();
            // On a style change, the old style's lock-on target and off-hand weapon are cleared
            // first. Then EldenheimCompat applies the style, and the combat patches are rebuilt
            // for the new value.
            Combat.SettingChanged += (s, e) =>
            {
                EndCombatStates();
                EldenheimCompat.ApplyStyle(true);
                ApplyCombat();
            };
            // Eldenheim appearing or going also changes who owns the combat
            EldenheimCompat.Changed += () =>
            {
                // States are ended only when EldenheimCompat has just become active; when it goes
                // away, the patches are simply rebuilt.
                if (EldenheimCompat.Active) EndCombatStates();
                ApplyCombat();
            };
        }

        /// <summary>The combat behind the Runeheim patches: the client's own when it runs under Combat Only.</summary>
        public static CombatStyle CombatNow => CombatOnly.Active ? CombatStyle.EldenRing : Combat.Value;

        /// <summary>Combat Only: dual wielding plus the Elden Ring movesets (EldenheimMovesets,
        /// EldenheimTwoHand). Weapon Slots patches apply once and stay; the dual-wield
        /// patches are re-applied when Eldenheim appears or goes.</summary>
        private void PatchCombatOnly()
        {
            // before patching, so the dual-wield patch can pick this mod's weapon path
            EldenheimCompat.Init();
            // Same two Harmony ids as PatchAll. Only one of the two setup paths runs per Awake, so
            // they are created only once.
            main = new Harmony(Guid);
            combat = new Harmony(Guid + ".combat");
            foreach (var t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Same namespace exclusion as in PatchAll.
                if (t.Namespace != null && (t.Namespace.StartsWith("ErEngine") || t.Namespace.StartsWith("IxleVik.ErPort"))) continue;
                // WeaponSlots is checked first. A type that is under both WeaponSlots and
                // DualWield is patched once on main and never added to combatTypes.
                if (Within(t, "WeaponSlots"))
                {
                    main.CreateClassProcessor(t).Patch();
                    continue;
                }
                // Types under neither root are not patched at all in Combat Only.
                if (Within(t, "DualWield"))
                    combatTypes.Add(t);
            }
            // combatTypes now holds only DualWield types, so this applies just the dual-wield
            // patches.
            ApplyCombatOnly();
            EldenheimMovesets.Init(main, Config);
            EldenheimTwoHand.Init(main, Config);
            EldenheimDefaults.Apply(Config);
            EldenheimCompat.PatchEmotes(main);
            ErBuild.Patch(main);
            gameObject.AddComponent<WeaponSlots.Input>();
            // a later switch of who owns the weapon details (Eldenheim turning on)
            // must put the dual-wield patch on the right path
            EldenheimCompat.Changed += () =>
            {
                // Same rule as in PatchAll: states end only when EldenheimCompat turns active,
                // then the dual-wield patches are rebuilt.
                if (EldenheimCompat.Active) EndCombatStates();
                ApplyCombatOnly();
            };
        }

        /// <summary>
        /// Name-based walk that also checks the type itself, so the root class and every class
        /// nested at any depth inside it match.
        /// </summary>
        private static bool Within(System.Type t, string root)
        {
            for (var x = t; x != null; x = x.DeclaringType)
                if (x.Name == root) return true;
            return false;
        }

        /// <summary>The classes that belong to the Runeheim side: the switch patches
        /// or unpatches exactly these on a style change.</summary>
        private static readonly HashSet<string> CombatRoots = new HashSet<string>
        {
            "EquipLoad", "PoisePatch", "AttackState", "CritPatch", "ParryPatch", "StanceBreak",
            "GuardPatch", "ControlsPatch", "Locomotion", "BackstepPatch", "DodgeCancelPatch", "DualWield", "EldenDamage",
        };

        /// <summary>Every class of the Runeheim side, whatever style it runs under:
        /// remembered once at startup. Style switches re-patch the ones the style owns.</summary>
        private static readonly List<System.Type> combatTypes = new List<System.Type>();

        /// <summary>Runeheim patches on areas Eldenheim's own patch also covers:
        /// they yield to Eldenheim when it's active.</summary>
        private static readonly List<System.Type> overlapTypes = new List<System.Type>();

        /// <summary>Lock-on is Runeheim's own combat free camera: off while Eldenheim runs.</summary>
        private static void ApplyCombat()
        {
            // Rebuilds the combat instance from nothing on each call. UnpatchSelf first removes
            // every patch it holds, so repeat calls never stack duplicate patches.
            try
            {
                // Removes only patches owned by the combat id; patches on main stay put.
                combat.UnpatchSelf();
                // Lock-on, and the overlap patches below, run only while Eldenheim is not
                // active.
                var noEldenheim = !EldenheimCompat.Active;
                // Set under every style, including the GoosCombatOverhaul style, so lock-on
                // depends only on whether EldenheimCompat is active.
                LockOn.Allowed = noEldenheim;
                // Both Elden Ring and IxleVik count as Runeheim combat. Only Goo's Combat
                // Overhaul skips this block.
                if (RuneheimCombat)
                {
                    // All combat-root types run under both the EldenRing and IxleVik styles; only
                    // the style choice, not EldenheimCompat, gates them.
                    foreach (var t in combatTypes) combat.CreateClassProcessor(t).Patch();
                    // the overlapping patches yield to Eldenheim while it's active
                    if (noEldenheim)
                        foreach (var t in overlapTypes)
                            if (!IsLockOn(t)) combat.CreateClassProcessor(t).Patch();
                    // With Eldenheim absent, the Elden Ring style reports "waiting for its data"
                    // and the IxleVik style reports "off".
                    Log.LogInfo("Combat style: " + (noEldenheim ? "IxleVik (Elden Ring engine " + (Combat.Value == CombatStyle.EldenRing ? "waiting for its data" : "off") + ")" : "Elden Ring (plus the Runeheim combat it does not cover)"));
                }
                else Log.LogInfo("Combat style: Goo's Combat Overhaul (Runeheim combat and the Elden Ring engine off)");
                // Runs after the style block. LockOn's overlap types are therefore patched
                // whenever EldenheimCompat is inactive, even under the GoosCombatOverhaul style.
                if (noEldenheim) // kept patched even with the Runeheim combat off
                    foreach (var t in overlapTypes)
                        if (IsLockOn(t)) combat.CreateClassProcessor(t).Patch();
            }
            catch (System.Exception e) { Log.LogWarning("Runeheim combat switch: " + e.Message); }
        }

        /// <summary>Ends the states of the combat being switched away from: clears the lock-on
        /// target and unequips the off-hand weapon of the local player.</summary>
        internal static void EndCombatStates()
        {
            // Cleared before the player check, so the target is reset even when there is no local
            // player, for example before a world is loaded.
            LockOn.Target = null; // never mid-lock-on through the other style
            var player = Player.m_localPlayer;
            // Nothing more to end without a local player.
            if (player == null) return;
            try
            {
                // Only the off-hand weapon reported by DualWield is unequipped; the main hand
                // stays equipped.
                var off = DualWield.LeftWeapon(player);
                if (off != null) player.UnequipItem(off, true);
            }
            catch (System.Exception e) { Log.LogWarning("Runeheim combat off: " + e.Message); }
        }

        /// <summary>
        /// Binds every setting the plugin reads, and also lets other classes bind their own
        /// sections into the same Config. It then runs three one-time revision migrations and makes
        /// the grace and flask systems follow EldenRingMode.
        /// </summary>
        private void BindConfig()
        {
            // Spirits binds its own section before the flask settings.
            Spirits.Bind(Config);
            // Default keys are the mouse side buttons: Mouse4 for health and Mouse3 for eitr.
            FlaskKey = Config.Bind("Flask", "Health flask key", new KeyboardShortcut(KeyCode.Mouse4),
                "Drink from the Flask of Crimson Tears (health). Mouse3/Mouse4 are the mouse side buttons.");
            EitrFlaskKey = Config.Bind("Flask", "Eitr flask key", new KeyboardShortcut(KeyCode.Mouse3),
                "Drink from the Flask of Cerulean Tears (eitr).");
            // By the descriptions, charges start here and each Golden Seed adds one until the max.
            FlaskBaseCharges = Config.Bind("Flask", "Starting charges", 4,
                "Charges before any upgrades (shared between the health and eitr flasks).");
            FlaskMaxCharges = Config.Bind("Flask", "Max charges", 14,
                "Most charges the flasks can have (each Golden Seed adds one).");
            FlaskHealPercent = Config.Bind("Flask", "Heal % of max health", 40f,
                "How much one drink heals before upgrades and Faith.");
            EitrFlaskPercent = Config.Bind("Flask", "Eitr restore % of max eitr", 40f,
                "How much one eitr flask drink restores before upgrades.");
            // By the description, the restore rises by this percent per upgrade. With the
            // defaults, 12 upgrades x 5 = +60 on top of the 40 % base.
            FlaskPotencyPerUp = Config.Bind("Flask", "Potency % per upgrade", 5f,
                "Extra restore % (health and eitr flasks) per potency upgrade.");
            FlaskPotencyMax = Config.Bind("Flask", "Max potency upgrades", 12,
                "Most potency upgrades (each Sacred Tear adds one).");
            FlaskDrinkTime = Config.Bind("Flask", "Drink time", 0.6f,
                "Seconds from pressing the key until the heal lands.");
            FlaskDrinkSpeed = Config.Bind("Flask", "Move speed while drinking", 0.5f,
                "Movement speed multiplier while drinking.");
            // SoulsItems binds its own entries between the flask keys and the removed-meads list.
            SoulsItems.BindConfig(Config);
            // The default holds item name tokens starting with "$"; by its description, prefab
            // names may be listed too, separated by commas.
            RemovedMeads = Config.Bind("Flask", "Removed meads", "$item_mead_hp_minor,$item_mead_hp_medium,$item_mead_hp_major,$item_mead_hp_lingering,$item_mead_eitr_minor,$item_mead_eitr_lingering,$item_meadbasehealth,$item_meadbasehealth_medium,$item_meadbasehealth_major,$item_meadbasehealth_lingering,$item_meadbaseeitr,$item_meadbaseeitr_lingering",
                "Items removed by the setting above: item name tokens or prefab names, comma separated. Add other mods' healing or eitr potions here.");
            FrostPerDamage = Config.Bind("Status buildup", "Frostbite buildup per frost damage", 0.6f, "Frost damage builds Frostbite at this rate.");
            PoisonPerDamage = Config.Bind("Status buildup", "Poison buildup per poison damage", 0.4f, "Poison damage builds Poison at this rate.");
            AffinityBuildup = Config.Bind("Status buildup", "Affinity buildup per hit", 25f, "Buildup per hit from a Blood / Cold / Poison / Rot affinity.");
            PowerAttackBuildup = Config.Bind("Status buildup", "Power attack buildup multiplier", 1.5f, "Power (secondary) attacks build this much more.");
            // By the descriptions, meter size = base + max health x per-health. A 500-health
            // creature gets 100 + 500 x 0.08 = 140, and a boss twice that.
            ResistBase = Config.Bind("Status buildup", "Resistance base", 100f, "A creature's meter size = this + max health x Resistance per health.");
            ResistPerHealth = Config.Bind("Status buildup", "Resistance per health", 0.08f, "Extra meter size per point of the creature's max health.");
            BossResistMult = Config.Bind("Status buildup", "Boss resistance multiplier", 2f, "Bosses' meters are this much bigger.");
            // By the description, each proc multiplies the next meter by 1.5, so a 140 meter
            // becomes 210 and then 315, until 30 s pass with no proc.
            ResistGrowth = Config.Bind("Status buildup", "Resistance growth per proc", 1.5f, "After a proc, that status needs this much more buildup on the same target.");
            ResistResetTime = Config.Bind("Status buildup", "Resistance reset time", 30f, "Seconds without procs before resistance growth resets.");
            DecayDelay = Config.Bind("Status buildup", "Decay delay", 2f, "Seconds after the last hit before a meter starts draining.");
            DecayPerSecond = Config.Bind("Status buildup", "Decay % per second", 8f, "How fast meters drain (% of the meter per second).");
            BleedPercent = Config.Bind("Status buildup", "Bleed % of max health", 15f, "Bleed proc damage.");
            BleedBossPercent = Config.Bind("Status buildup", "Bleed % of max health (bosses)", 7f, "Bleed proc damage on bosses.");
            FrostbitePercent = Config.Bind("Status buildup", "Frostbite % of max health", 8f, "Frostbite proc damage.");
            FrostbiteDamageTaken = Config.Bind("Status buildup", "Frostbite extra damage taken %", 20f, "Frostbitten targets take this much more damage.");
            FrostbiteDuration = Config.Bind("Status buildup", "Frostbite duration", 30f, "Seconds the frostbite weakness lasts.");
            PoisonPercent = Config.Bind("Status buildup", "Poison % of max health", 8f, "Poison proc: this much poison damage over time.");
            RotPercent = Config.Bind("Status buildup", "Scarlet Rot % of max health", 20f, "Scarlet Rot proc: this much damage over time.");
            // By the description, a player with 20 Endurance has a 150 + 2 x 20 = 190 bleed meter.
            PlayerResist = Config.Bind("Status buildup", "Player resistance", 150f, "Your meter size, plus 2 per Endurance point (bleed, frostbite, poison, scarlet rot) or per Mind point (the other statuses).");
            // Matched by substring on the prefab name, by its description.
            BleedImmune = Config.Bind("Status buildup", "Bleed immune creatures", "golem,ghost,wraith,blob,oozer,skeleton,draugr,gjall,tick,seeker,charred,morgen",
                "Creatures whose prefab name contains any of these can't bleed (undead can't either).");
            BossRuneArcsMin = Config.Bind("Drops", "Boss Rune Arcs min", 1, "Fewest Rune Arcs a boss drops.");
            // Min must not exceed max for the boss drop range to make sense.
            BossRuneArcsMax = Config.Bind("Drops", "Boss Rune Arcs max", 2, "Most Rune Arcs a boss drops.");
            ChestRuneArcChance = Config.Bind("Drops", "Dungeon chest Rune Arc chance %", 5f, "Chance a dungeon chest holds a Rune Arc.");
            ChestTalismanChance = Config.Bind("Drops", "Dungeon chest scroll chance %", 50f, "Chance a dungeon chest holds a Talisman Scroll of its biome (biomes with talismans only).");
            ChestSecondScrollChance = Config.Bind("Drops", "Dungeon chest second scroll chance %", 25f, "When a chest has a scroll, the chance it holds a second one.");
            // Defaults to true, so vanilla skills are locked unless a player turns this off.
            DisableVanillaSkills = Config.Bind("Vanilla skills", "Disable vanilla skills", true,
                "Vanilla skills are locked at a fixed level, never gain XP, are not lowered on death, and the Skills tab is hidden.");
            LockedSkillLevel = Config.Bind("Vanilla skills", "Locked skill level", 0f,
                new ConfigDescription("Level every vanilla skill counts as while disabled. At 0, weapons roll 25-55% of their listed damage; at 100, always full damage.",
                    new AcceptableValueRange<float>(0f, 100f)));
            ShowHud = Config.Bind("HUD", "Show runes and level", true, "Show the rune counter and level on the HUD.");
            // Offset from the bottom-right corner, so negative x moves left and positive y moves
            // up.
            HudPosition = Config.Bind("HUD", "Position", new Vector2(-40f, 40f),
                "Offset of the rune counter from the bottom-right corner of the screen.");
            // By the description, a 2-star creature with 100 base health killed in the Plains pays
            // 100 x 3 x 18 x 1 = 5400 runes.
            RunesPerHealth = Config.Bind("Runes", "Runes per creature health", 1f,
                "Runes for a kill = the creature's base max health x its level (1 star x2, 2 stars x3) x the biome multiplier x this.");
            BossMultiplier = Config.Bind("Runes", "Boss multiplier", 1f,
                "Bosses give this many times more runes (on top of the biome multiplier).");
            // Each biome gets its own entry named "Biome multiplier " plus the enum name. The
            // dictionary is filled by key, so the same biome always maps to the same entry.
            foreach (var kv in new[] {
                    (Heightmap.Biome.Meadows, 3f), (Heightmap.Biome.BlackForest, 5f),
                    (Heightmap.Biome.Swamp, 8f), (Heightmap.Biome.Ocean, 8f),
                    (Heightmap.Biome.Mountain, 12f), (Heightmap.Biome.Plains, 18f),
                    (Heightmap.Biome.Mistlands, 25f), (Heightmap.Biome.AshLands, 15f),
                    (Heightmap.Biome.DeepNorth, 15f) })
                BiomeRuneMult[kv.Item1] = Config.Bind("Runes", "Biome multiplier " + kv.Item1,
                    kv.Item2, "Kills in the " + kv.Item1 + " pay this many times more runes.");
            // Distance in metres within which lost runes can be picked up.
            PickupRange = Config.Bind("Runes", "Recovery range", 2.5f, "How close (meters) you must get to your lost runes to pick them up.");
            MapNames = Config.Bind("Site of Grace", "Map names", GraceMapNames.RenamedOnly,
                "Names of graces on the map. RenamedOnly = only graces you renamed show a name; " +
                "HoverOnly = a grace's name shows while you hover its pin on the big map; Hidden = never.");
            // Hidden from the settings UI and admin-only. FollowEldenRingMode overwrites it from
            // EldenRingMode, so its stored value does not stay independent.
            GraceSystem = Config.Bind("Site of Grace", "Grace system", false,
                new ConfigDescription("Follows Systems / Elden Ring mode. Server: the Site of Grace system. On = graces spawn across the world and building them is limited " +
                "(by the difficulty). Off = no new world graces and no build limit: build as many as you like and travel between them. Resting, levels and respawn work either way. " +
                "Portals follow Elden Ring mode.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
            // Subscribed before FollowEldenRingMode runs below, so a value change made there
            // already triggers UpdateBuildable.
            GraceSystem.SettingChanged += (s, e) => SiteOfGrace.UpdateBuildable();
            // Like GraceSystem, hidden and driven by EldenRingMode through FollowEldenRingMode.
            FlaskSystem = Config.Bind("Flasks", "Flask system", false,
                new ConfigDescription("Follows Systems / Elden Ring mode. Server: Runeheim's flasks. On = heal with flasks, no health/eitr regen, health and eitr meads removed. " +
                "Off = no flasks; regeneration and meads work as normal (fully applied the next time a world loads).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
            // A hidden counter stored in the file. On a file that lacks it, the value reads 0, so
            // the block below forces the flask default once. Later loads see 1 and leave
            // FlaskSystem alone.
            var flaskRevision = Config.Bind("Flasks", "Defaults revision", 0,
                new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (flaskRevision.Value < 1) // move existing installs to the new flask default (off) once
            {
                FlaskSystem.Value = false;
                flaskRevision.Value = 1;
            }
            // Default off. Turning it on enables the grace system and flasks together through
            // FollowEldenRingMode.
            EldenRingMode = Config.Bind("Systems", "Elden Ring mode", false,
                new ConfigDescription("EXPERIMENTAL, not recommended. Only switch it before starting a world, not in a world you've already played. Server: Elden Ring mode turns on the Site of Grace system, the flasks and the portal ban together. On: no portals (none to build, built ones don't teleport; travel between graces); graces spawn across the world; you heal with the Flask of Crimson Tears and refill eitr with the Flask of Cerulean Tears, and the difficulty decides health/eitr regen and the vanilla meads. Off (default): no new world graces, no travel between graces, no flasks, normal potions and regeneration (fully after the next world load). Off also means portals work as in vanilla, and you respawn at your bed as in vanilla. On: you respawn at the last Site of Grace you rested at (or a bed you slept in after it). Resting at graces and levels work either way.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Limited to -1..20. By the description, -1 means unlimited and 0 means none.
            GraceBuildLimit = Config.Bind("Systems", "Built graces per world", 1,
                new ConfigDescription("Server, Elden Ring mode only: how many Sites of Grace can be built with the hammer per world, shared by everyone " +
                "(-1 = unlimited, 0 = none). Off Elden Ring mode, building them is never limited.",
                    new AcceptableValueRange<int>(-1, 20), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Same one-time pattern as the flask revision, applied to EldenRingMode.
            var modeRevision = Config.Bind("Systems", "Mode revision", 0,
                new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (modeRevision.Value < 1) // move existing installs to the new mode default (off) once
            {
                EldenRingMode.Value = false;
                modeRevision.Value = 1;
            }
            // Runs after the revision reset, so GraceSystem and FlaskSystem match the mode as it
            // now stands.
            FollowEldenRingMode();
            // On a mode change, grace and flask follow first. UpdateBuildable can then run twice:
            // once through GraceSystem's own handler and once here.
            EldenRingMode.SettingChanged += (s, e) => { FollowEldenRingMode(); Portals.Changed(); FlaskUpgradePurge.PurgeLocal(); SiteOfGrace.UpdateBuildable(); };
            // Default EldenRing. PatchAll hooks SettingChanged later, so live edits rebuild the
            // combat patches.
            Combat = Config.Bind("Combat", "Combat style", CombatStyle.EldenRing,
                new ConfigDescription("Server: which combat runs. Elden Ring: Elden Ring's own moves, rolls and animations (Eldenheim if installed, else " +
                "IxleVik' built-in copy, built once from YOUR Elden Ring install), plus the Runeheim combat it doesn't cover (criticals, parries, " +
                "stance, Elden Ring damage, status buildup). IxleVik: Runeheim's own combat (equip load rolls, poise, guard, attack extras, " +
                "dual wielding, lock-on). Goo's Combat Overhaul: Runeheim combat off so Goo's mod can run. Levels, stats, flasks and graces stay in every " +
                "style. Switches live.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // One hidden-attribute object is shared by the three internal entries below.
            var hidden = new ConfigurationManagerAttributes { Browsable = false };
            // The two old entries sit in different sections ("Combat" and "Elden Ring"), matching
            // where they were stored.
            OldRuneheimCombat = Config.Bind("Combat", "Runeheim combat", true,
                new ConfigDescription("Old setting: replaced by Combat style.", null, hidden));
            OldEldenRingCombat = Config.Bind("Elden Ring", "Elden Ring combat", true,
                new ConfigDescription("Old setting: replaced by Combat / Combat style.", null, hidden));
            var combatRevision = Config.Bind("Combat", "Style revision", 0,
                new ConfigDescription("Internal: don't change.", null, hidden));
            if (combatRevision.Value < 1) // existing installs keep their combat
            {
                // The old settings map to a style as follows. Runeheim combat off means Goo's,
                // whatever the other one says. Both on means Elden Ring. Runeheim combat alone
                // means IxleVik. Both old defaults are true, so a fresh file ends up with
                // Elden Ring, the same as the default.
                Combat.Value = OldRuneheimCombat.Value
                    ? (OldEldenRingCombat.Value ? CombatStyle.EldenRing : CombatStyle.IxleVik)
                    : CombatStyle.GoosCombatOverhaul;
                // Combat is written before PatchAll hooks SettingChanged, so this migration does
                // not trigger ApplyCombat. The revision then keeps later style choices from being
                // overwritten.
                combatRevision.Value = 1;
            }
            // These classes bind their own sections into the same config file.
            ErBuild.Bind(Config);
            HardDeath.Bind(Config);
            TitleLogo.Bind(Config);
            BuildupFx.Bind(Config);
            DungeonRespawn.Bind(Config);
            // By its own description, this setting has no effect yet.
            SmithingStones = Config.Bind("Smithing Stones", "Enabled", true,
                new ConfigDescription("Server: Souls-style weapon upgrades with Smithing Stones. Not in the game yet: this setting has no effect until the feature is added.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            EnemyScaling.Bind(Config);
            FallDamage.Bind(Config);
            Difficulty.Bind(Config);
            // By its description, world graces go on every island, about every 1000 m, and at each
            // trader.
            WorldGracesEnabled = Config.Bind("World graces", "Enabled", true,
                "Spawn Sites of Grace across the world (every island, about every 1000 m, and at each trader).");
            MinIslandSize = Config.Bind("World graces", "Minimum island size", 150f, "Islands smaller than this many metres across get no grace.");
            GraceSpacing = Config.Bind("World graces", "Spacing", 1500f, "Roughly how far apart world graces are (metres).");
            // Water narrower than this joins the land on both sides into one island, by the
            // description.
            BridgeWater = Config.Bind("World graces", "Bridge water narrower than", 250f,
                "Land split by rivers or straits narrower than this (metres) counts as one island.");
            TraderGraceDistance = Config.Bind("World graces", "Distance beside trader", 2.5f, "Trader graces stand this many metres to the trader's right.");
            SitDistance = Config.Bind("Site of Grace", "Sit distance", 1.3f, "How far from the grace (meters) you sit when resting.");
            CameraDistance = Config.Bind("Site of Grace", "Camera distance", 4.5f, "How far the resting camera pulls out (meters).");
            GraceHeartHeight = Config.Bind("Site of Grace", "Light height", 0.5f, "Where the heart light and rising motes sit, as a fraction of the model's height (restart to apply).");
            GraceGuideRange = Config.Bind("Site of Grace", "Guidance range", 500f, "Within this many meters, the grace's light motes drift toward you.");
            GraceGuideSpeed = Config.Bind("Site of Grace", "Guidance speed", 5f, "How fast (m/s) the motes glide toward you.");
            // By the description, lifetime x speed sets how far the motes stream: the defaults
            // give 16 x 5.
            GraceGuideLifetime = Config.Bind("Site of Grace", "Guidance mote lifetime", 16f,
                "How long (s) guiding motes live; with the speed this sets how far they stream (16 s x 5 m/s = about 60-90 m).");
            GraceModelSize = Config.Bind("Site of Grace", "Model size", 1.44f, "Scale of the custom Site of Grace model (restart to apply).");
            GraceSink = Config.Bind("Site of Grace", "Sink into ground", 0.04f,
                "Metres the grace sits into the ground, so its uneven stone base doesn't float (only its lowest stone touched the floor). Restart to apply.");
            CameraHeight = Config.Bind("Site of Grace", "Camera height", 1.2f, "How high above you the resting camera sits (meters).");
            // Worked with the defaults: level 9 costs 100 x 9^1.5 = 100 x 27 = 2700 runes.
            CostBase = Config.Bind("Leveling", "Cost base", 100f, "Runes for the next level = Cost base x level ^ Cost exponent.");
            CostExponent = Config.Bind("Leveling", "Cost exponent", 1.5f, "How fast level costs grow.");
            // By the descriptions, points past SoftCap1 count half and points past SoftCap2 count
            // a quarter.
            SoftCap1 = Config.Bind("Stats", "Soft cap 1", 40,
                "Stat value after which each point gives half value.");
            SoftCap2 = Config.Bind("Stats", "Soft cap 2", 60,
                "Stat value after which each point gives a quarter value.");
            BaseEitr = Config.Bind("Stats", "Base eitr", 20f,
                "Max eitr every player has without eitr food (Mind and food add on top).");
            // These three apply per point above 10, by their descriptions.
            HealthPerPoint = Config.Bind("Stats", "Vigor: health per point", 3f, "Max health per Vigor point above 10.");
            EitrPerPoint = Config.Bind("Stats", "Mind: eitr per point", 2f, "Max eitr per Mind point above 10.");
            StaminaPerPoint = Config.Bind("Stats", "Endurance: stamina per point", 2f, "Max stamina per Endurance point above 10.");
            // By the description, the grade factors give 2 % per point at S, 1.6 at A, 1.2 at B,
            // 0.9 at C, 0.6 at D and 0.3 at E with the default.
            DamagePerPoint = Config.Bind("Stats", "Damage % per point", 2f,
                "Weapon damage % per point in a scaling stat at grade S (A 80%, B 60%, C 45%, D 30%, E 15% of this).");
            AttackSpeedPerPoint = Config.Bind("Stats", "Dexterity: attack speed % per point", 0.3f,
                "Attack speed % per Dexterity point, for weapons that scale with Dexterity.");
            FlaskFaithPerPoint = Config.Bind("Stats", "Faith: flask healing % per point", 1f,
                "Extra flask healing % per Faith point above 10.");
            ArcaneBuildupPerPoint = Config.Bind("Stats", "Arcane: bleed and poison buildup % per point", 2f,
                "Extra bleed, poison and scarlet rot buildup % per Arcane point above 10.");
            LootPerPoint = Config.Bind("Stats", "Arcane: extra loot chance % per point", 0.5f,
                "Chance % per Arcane point that each drop stack from your kills gives one extra.");
            CraftSkillMax = Config.Bind("Craft skills", "Max points per skill", 50, "Highest a craft skill can go.");
            // By the description, the first craft point (level 0) costs 50 x 1^1.4 = 50 and the
            // second costs 50 x 2^1.4, about 132.
            CraftCostBase = Config.Bind("Craft skills", "Cost base", 50f,
                "Craft runes for the next point = Cost base x (craft level + 1) ^ Cost exponent.");
            CraftCostExponent = Config.Bind("Craft skills", "Cost exponent", 1.4f, "How fast craft point costs grow.");
            CraftingRefundPerPoint = Config.Bind("Craft skills", "Crafting: refund chance % per point", 1f,
                "Chance per material to get it back when crafting.");
            CraftingSpeedPerPoint = Config.Bind("Craft skills", "Crafting: speed % per point", 1f,
                "Faster crafting at stations.");
            BuildingRefundPerPoint = Config.Bind("Craft skills", "Building: refund chance % per point", 1f,
                "Chance per material to get it back when building.");
            BuildingStaminaPerPoint = Config.Bind("Craft skills", "Building: hammer stamina % per point", 1f,
                "Less stamina used by the hammer.");
            HuntingLootPerPoint = Config.Bind("Craft skills", "Hunting: extra loot chance % per point", 1.5f,
                "Chance per drop stack from animals to give one extra.");
            HuntingNoisePerPoint = Config.Bind("Craft skills", "Hunting: noise % per point", 1f,
                "Quieter movement.");
            CookingDurationPerPoint = Config.Bind("Craft skills", "Cooking: food duration % per point", 1f,
                "Food you eat lasts longer.");
            CookingDoublePerPoint = Config.Bind("Craft skills", "Cooking: double cook chance % per point", 1f,
                "Chance to get double food from cooking stations and cauldrons.");
            FarmingHarvestPerPoint = Config.Bind("Craft skills", "Farming: extra harvest chance % per point", 1.5f,
                "Chance of one extra crop, berry, mushroom or vine item.");
            FarmingStaminaPerPoint = Config.Bind("Craft skills", "Farming: tool stamina % per point", 1f,
                "Less stamina used by the hoe and cultivator.");
            ExploringCarryPerPoint = Config.Bind("Craft skills", "Exploring: carry weight per point", 5f,
                "Extra carry weight.");
            ExploringStaminaPerPoint = Config.Bind("Craft skills", "Exploring: travel stamina % per point", 0.8f,
                "Less stamina used running and swimming.");
            // Luck applies per drop across kills, rocks, trees, chests and pickables, by its
            // description.
            LuckPerPoint = Config.Bind("Craft skills", "Luck: extra drop chance % per point", 0.6f,
                "Chance for each drop (kills, rocks, trees, chests, pickables) to come twice.");
            EarnCraft = Config.Bind("Craft runes earned", "Per item crafted", 9, "Craft runes per crafted item.");
            EarnUpgrade = Config.Bind("Craft runes earned", "Per upgrade", 15, "Craft runes per item upgrade.");
            EarnCook = Config.Bind("Craft runes earned", "Per food cooked", 6, "Craft runes per food from a cooking station or cauldron.");
            EarnBuild = Config.Bind("Craft runes earned", "Per piece built", 3, "Craft runes per build piece placed.");
            // By the description, smelting an item whose output is tier 2 pays 3 x (1 + 2) = 9
            // craft runes.
            EarnSmelt = Config.Bind("Craft runes earned", "Per item smelted or processed", 3,
                "Craft runes per item put into a smelter, kiln, blast furnace, windmill, spinning wheel or eitr refinery, x (1 + the tier of what comes out).");
            // Developer tuning; off by default.
            SealTuningKeys = Config.Bind("Faith", "Seal tuning keys", false,
                "Dev: numpad keys move, turn and size the seal model in your hand (see the log for the values). Turn off when done.");
            SealModelOffset = Config.Bind("Faith", "Seal model offset", new Vector3(0f, 0f, -0.02f),
                "Where the seal model sits in the hand, in metres (x, y, z). Needs a game restart.");
            SealModelRotation = Config.Bind("Faith", "Seal model rotation", new Vector3(0f, -165f, 0f),
                "How the seal model is turned in the hand, in degrees (x, y, z). Needs a game restart.");
            SealModelSize = Config.Bind("Faith", "Seal model size", 0.783f,
                "Size of the seal model (1 = 45 cm tall). Needs a game restart.");
            SealEffectSpeed = Config.Bind("Faith", "Explosion speed", 1f,
                "How fast Valkyrie's Strike's explosion plays (1 = as made). Needs a game restart.");
            SealFireTime = Config.Bind("Faith", "Fire time", 1f,
                "Seconds the magic fire burns on the target before it explodes and the strike lands. Needs a game restart.");
            // Distance in metres from the crosshair to an enemy; 0 means the crosshair must be
            // exactly on it.
            SealAimRadius = Config.Bind("Faith", "Aim forgiveness", 0.3f,
                "How close (in metres) the crosshair must be to an enemy for a seal to cast at it. 0 = exactly on it.");
            SealCastSpeed = Config.Bind("Faith", "Seal cast speed", 0.8f,
                "Animation speed of a sacred seal's cast (1 = the Staff of Embers' own speed).");
            // By the description, a class stat of 18 gives only 10 + 5 = 15 with the default.
            ClassMaxPerStat = Config.Bind("Classes", "Max class points per stat", 5,
                "A starting class gives its Elden Ring stats above 10, but never more than this in one stat.");
            // 0 leaves only the event saves listed in the description.
            AutoSaveMinutes = Config.Bind("Saving", "Save every (minutes)", 5f,
                "Also save the character this often if IxleVik data changed (vanilla saves only every 30 minutes; a crash loses the rest). Grace rests, level-ups and respawns save too. 0 = only those.");
            EarnHarvest = Config.Bind("Craft runes earned", "Per harvest", 3,
                "Craft runes per crop, berry, mushroom, vine, honey or sap harvest.");
            EarnFish = Config.Bind("Craft runes earned", "Per fish caught", 15, "Craft runes per fish.");
            EarnGatherHit = Config.Bind("Craft runes earned", "Per chop or mining hit", 3,
                "Craft runes per axe hit on a tree or log, and per pickaxe hit on rock or ore.");
            EarnGatherDone = Config.Bind("Craft runes earned", "Per tree felled or rock mined out", 15,
                "Craft runes when a tree falls, a log is split, or a rock or ore deposit is mined out.");
            // By the description, a pickaxe hit on rock needing tool tier 2 pays 3 x (1 + 1 x 2) =
            // 9 craft runes.
            EarnGatherTier = Config.Bind("Craft runes earned", "Chop and mine bonus per tool tier", 1f,
                "Harder materials give more: craft runes x (1 + this x the tool tier the tree or rock needs). Beech and stone are tier 0, oak and copper 1-2, ancient trees and silver higher.");
            EarnMaterialTier = Config.Bind("Craft runes earned", "Craft and build bonus per material tier", 1f,
                "Crafting, upgrading and building give craft runes x (1 + this x the richest material's tier). Tiers by biome (Meadows 0 ... Ashlands 6) in IxleVik.MaterialTiers.txt.");
            EarnForageBiome = Config.Bind("Craft runes earned", "Foraging bonus per biome", 1f,
                "Harvesting gives craft runes x (1 + this x the crop's tier) from IxleVik.MaterialTiers.txt (barley and flax are Plains crops wherever they grow). Things not listed there, and honey and sap, use the biome where you are: Meadows 0, Black Forest 1, Swamp and ocean 2, Mountains 3, Plains 4, Mistlands 5, Ashlands 6, Deep North 7.");
            EarnTreasureBiome = Config.Bind("Craft runes earned", "Treasure bonus per biome", 1f,
                "Treasure gives craft runes x (1 + this x the biome's tier where it's found).");
            EarnFishTier = Config.Bind("Craft runes earned", "Fish bonus per tier", 1f,
                "Fish give craft runes x (1 + this x the fish's tier): perch 0, pike 1, tuna, trollfish, herring, coral cod and pufferfish 2, tetra 3, grouper 4, anglerfish 5, magmafish 6, northern salmon 7.");
            EarnDistancePer1000 = Config.Bind("Craft runes earned", "Distance bonus % per 1000 m", 10f,
                "Exploring only: craft runes from revealing the map get this much more per 1000 m you are from the world centre.");
            EarnDistanceMax = Config.Bind("Craft runes earned", "Distance bonus max %", 100f,
                "Most the distance bonus can add.");
            // By the description, a food with 60 total health, stamina and eitr pays x1.5, and one
            // with 20 still pays x1.
            EarnFoodReference = Config.Bind("Craft runes earned", "Cooking: food value for x1", 40f,
                "Cooking gives craft runes x (health + stamina + eitr of the food / this), never below x1. 0 = no scaling.");
            EarnTreasure = Config.Bind("Craft runes earned", "Per treasure found", 30,
                "Craft runes per buried treasure, dungeon chest or location treasure.");
            // By the description, a 200-health animal pays 200 x 0.6 = 120 craft runes.
            EarnHuntPerHealth = Config.Bind("Craft runes earned", "Hunting: per animal health", 0.6f,
                "Craft runes for an animal kill = its max health x this.");
            // By the description, 200 newly revealed pixels give 10 craft runes.
            ExplorePixelsPerRune = Config.Bind("Craft runes earned", "Exploring: map pixels per rune", 20,
                "Newly revealed map pixels needed for one craft rune.");
            UseRequirements = Config.Bind("Requirements", "Enabled", true,
                "Weapons have a requirement on their main stat. Missing it lowers damage; nothing is locked.");
            // By the description, a weapon with base damage 60 needs 10 + (60 - 20) / 4 = 20 in
            // its main stat.
            RequirementDamageStep = Config.Bind("Requirements", "Damage per requirement point", 4f,
                "Requirement = 10 + (weapon base damage - 20) / this.");
            // By the descriptions, missing 5 points costs 5 x 4 = 20 % damage, and missing 12
            // points stops at the 40 % cap.
            PenaltyPerPoint = Config.Bind("Requirements", "Penalty % per missing point", 4f,
                "Damage lost per point below the requirement.");
            PenaltyCap = Config.Bind("Requirements", "Max penalty %", 40f, "Most damage you can lose from missing a requirement.");
        }

        /// <summary>Combat Only: re-patches the dual-wield classes, unless Eldenheim is active.</summary>
        internal static void ApplyCombatOnly() { try {
                // Clears the combat instance first. With EldenheimCompat active, no dual-wield
                // patches are applied at all.
                combat.UnpatchSelf();
                        if (!EldenheimCompat.Active)
                        foreach (var t in combatTypes) combat.CreateClassProcessor(t).Patch();
            }
            catch (System.Exception e) { Log.LogWarning("Combat Only dual wielding: " + e.Message); }}

        // the grace and flask systems follow Elden Ring mode
        internal static void FollowEldenRingMode() { if (GraceSystem.Value != EldenRingMode.Value) GraceSystem.Value = EldenRingMode.Value;
        // Copies EldenRingMode into both systems, writing only when they differ. A change to
        // GraceSystem fires its SettingChanged handler and so updates the grace build state.
        if (FlaskSystem.Value != EldenRingMode.Value) FlaskSystem.Value = EldenRingMode.Value; }

    }
}
