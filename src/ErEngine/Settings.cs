/*
 * Declares the mod's configuration entries and binds them all to a BepInEx ConfigFile in a single
 * call, Bind(ConfigFile); until it runs, every ConfigEntry field is null and the three
 * dictionaries are empty. Before binding, it reads the file's orphaned entries through Harmony's
 * Traverse and rewrites them in place. Values kept under old sections move to their new sections,
 * old moveset class names and an old sprint-lean fraction are converted, and obsolete keys are
 * dropped, so the Bind calls that follow pick up the converted values. Keyboard, gamepad and
 * moveset entries are generated from the Actions and Movesets tables, and a moveset change both
 * bumps MovesetVersion and is passed to WeaponMovesets.Set. DataName and ClassFor turn stored
 * class names into the names that are shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;

namespace ErEngine
{
    /// <summary>
    /// The mod's options, shown to the player in BepInEx Configuration Manager: general switches, controls,
    /// keyboard and gamepad bindings, movesets, combat and stamina balance, visuals, sound and debugging.
    /// Settings that older versions kept in other sections are carried over when bound.
    /// </summary>
    public static class Settings
    {
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Parsed by BepInEx as a KeyboardShortcut. The default constructed here has no key, so
        /// nothing flips Enabled until the player sets one.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        public static ConfigEntry<bool> SeparateSprint;
        /// <summary>
        /// Bound under the config key "DodgeTrigger", not "Dodge". Several fields below also differ
        /// from their keys: LockSwitchFlick is "LockOnSwitchFlick", AutoLockOn is
        /// "ToggleAutoLock-On", AutoTarget is "UnlockedAimAssist" and PoiseScale is "StaggerScale".
        /// </summary>
        public static ConfigEntry<DodgeTrigger> Dodge;
        /// <summary>
        /// Keyed by an action name from the first column of Actions. Each value is a binding
        /// string: either "Valheim:Name", or an input path such as &lt;Keyboard&gt;/capsLock.
        /// Gamepad below has the same keys and may also hold an empty string for no binding.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<string>> Keyboard = new Dictionary<string, ConfigEntry<string>>();
        public static readonly Dictionary<string, ConfigEntry<string>> Gamepad = new Dictionary<string, ConfigEntry<string>>();
        public static ConfigEntry<bool> EmptyHandGuard;
        public static ConfigEntry<bool> ValheimEmptyHanded;
        public static ConfigEntry<bool> GuardTowardCamera;
        public static ConfigEntry<int> FreeAimVertical;
        public static ConfigEntry<bool> InstantJump;
        public static ConfigEntry<bool> LeftJoystickInventory;
        public static ConfigEntry<bool> DodgeInInventory;
        public static ConfigEntry<int> LockSwitchFlick;
        public static ConfigEntry<int> LockOnRange;
        public static ConfigEntry<bool> NoLockOnRecentre;
        public static ConfigEntry<bool> CameraAutoRotation;
        public static ConfigEntry<bool> AutoLockOn;
        public static ConfigEntry<bool> AutoTarget;
        public static ConfigEntry<bool> LockOnDot;
        public static ConfigEntry<float> DamageScale;
        public static ConfigEntry<float> PoiseScale;
        public static ConfigEntry<bool> SwingTrails;
        public static ConfigEntry<bool> HitStop;
        public static ConfigEntry<int> KnockdownPercent;
        public static ConfigEntry<bool> GearPenalties;
        public static ConfigEntry<int> GuardBlowPercent;
        public static ConfigEntry<bool> ValheimIframes;
        public static ConfigEntry<bool> RemoveBlockForce;
        public static ConfigEntry<float> WeaponKnockbackScale;
        public static ConfigEntry<bool> ParrySound;
        /// <summary>
        /// Bound to the key "ParryVolumePercent". GuardCounterVolume and GuardBreakVolume likewise
        /// use their names with "Percent" appended, because the older keys without it are removed.
        /// </summary>
        public static ConfigEntry<int> ParryVolume;
        public static ConfigEntry<bool> IframeDebug;
        public static ConfigEntry<bool> GuardCounterSound;
        public static ConfigEntry<int> GuardCounterVolume;
        public static ConfigEntry<int> GuardBreakVolume;
        public static ConfigEntry<bool> CombatLog;
        public static ConfigEntry<bool> EventLog;
        public static ConfigEntry<bool> HitboxDebug;
        /// <summary>
        /// Keyed by a moveset group name from the first column of Movesets, such as "Knives". Each
        /// value is one of the ErClasses names as stored, not as shown.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<string>> Moveset = new Dictionary<string, ConfigEntry<string>>();
        public static ConfigEntry<bool> ThrowSpears;
        public static ConfigEntry<bool> NegativeStamina;
        public static ConfigEntry<int> StaminaRegenRate;
        public static ConfigEntry<bool> SneakStamina;
        public static ConfigEntry<int> SprintLean;

        /// <summary>
        /// Each row is: action name (used as the config key in both the keyboard and gamepad
        /// sections), keyboard default, gamepad default, and the description text that starts both
        /// entries' descriptions. An empty gamepad default, as for Walk, leaves that action unbound
        /// on a gamepad.
        /// </summary>
        static readonly string[][] Actions =
        {
            new[] { "Dodge", "Valheim:Run", "<Gamepad>/buttonEast", "Roll or backstep (and, with SeparateSprint off, hold to sprint)." },
            new[] { "Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress", "Hold to sprint. Only used when SeparateSprint is on." },
            new[] { "Jump", "Valheim:Jump", "<Gamepad>/buttonSouth", "Jump." },
            new[] { "LightAttack", "Valheim:Attack", "<Gamepad>/rightShoulder", "Light attack." },
            new[] { "HeavyAttack", "Valheim:SecondaryAttack", "<Gamepad>/rightTrigger", "Heavy attack; hold to charge." },
            new[] { "Guard", "Valheim:Block", "<Gamepad>/leftShoulder", "Guard, or the left-hand attack." },
            new[] { "Crouch", "Valheim:Crouch", "<Gamepad>/leftStickPress", "Crouch (toggle)." },
            new[] { "Walk", "Valheim:ToggleWalk", "", "Walk (toggle)." },
            new[] { "LockOn", "<Keyboard>/capsLock", "<Gamepad>/rightStickPress", "Lock on; with nothing to lock onto, recentre the camera (unless NoLockOnRecentre)." },
            new[]
            {
                "TwoHandModifier",
                "Valheim:Use",
                "Valheim:JoyUse",
                "Hold, then attack (right) or guard (left) to two-hand; held while equipping, the item goes to the left hand. On a gamepad it counts for equipping once held a moment, so the Use tap that equips in the inventory goes to the right hand."
            },
        };

        /// <summary>
        /// The only values a moveset setting accepts, enforced by the AcceptableValueList built in
        /// Bind. The entries are stored names; three of them are shown differently through Shown.
        /// </summary>
        public static readonly string[] ErClasses =
        {
            "Dagger", "Erdsteel Dagger", "Smithscript Dagger",
            "Longsword", "Warhawk's Talon", "Carian Knight's Sword", "Milady", "Claymore", "Knight's Greatsword",
            "Colossal Sword", "Rapier", "Heavy Thrusting Sword", "Great Épée", "Curved Sword", "Shamshir",
            "Curved Greatsword", "Zamor Curved Sword", "Uchigatana", "Serpentbone Blade", "Meteoric Ore Blade",
            "Great Katana", "Rakshasa's Great Katana", "Twinblade", "Godskin Peeler",
            "Battle Axe", "Hand Axe", "Warped Axe", "Smithscript Axe", "Greataxe", "Crescent Moon Axe", "Club",
            "Morning Star", "Stone Club", "Flail", "Great Hammer", "Smithscript Hammer", "Colossal Weapon",
            "Short Spear", "Smithscript Spear", "Cross-Naginata", "Great Spear", "Halberd",
            "Banished Knight's Halberd", "Guardian's Swordspear", "Reaper", "Whip",
            "Fist",
            "Dryleaf Arts", "Dane's Footwork",
            "Claw", "Raptor Talons", "Beast Claw",
            "Torch",
        };

        /// <summary>
        /// Each row is: config key, default class (which must be one of ErClasses), and
        /// description. The rows' order here becomes their listing order, because Bind gives the
        /// first row the highest Order.
        /// </summary>
        static readonly string[][] Movesets =
        {
            new[] { "BareHands", "Fist", "Nothing in the hands. Fist: Elden Ring's fists (the Caestus's moveset). Dryleaf Arts, Dane's Footwork: the hand-to-hand arts, punching and kicking (held in both hands, as knuckles are; Dane's Footwork kicks more)." },
            new[] { "OneHandedSwords", "Longsword", "Valheim's one-handed swords. Longsword: Elden Ring's straight swords. Shamshir: its curved sword's style (sweeping slashes). Warhawk's Talon, Carian Knight's Sword: straight swords of their own styles." },
            new[] { "TwoHandedSwords", "Claymore", "Valheim's two-handed swords (the Krom...). Claymore: Elden Ring's greatsword (style 125). Knight's Greatsword: that family and the Inseparable Sword (style 128). Milady: a light greatsword. Zamor Curved Sword: a curved greatsword of its own style." },
            new[] { "Knives", "Dagger", "Valheim's knives, Skoll and Hati included (a pair plays the class's power stance). Smithscript Dagger: every attack throws the knife, which reforms in the hand." },
            new[] { "OneHandedClubs", "Morning Star", "Valheim's one-handed clubs and maces. Morning Star: the hammer category's own heavies. Club: the earlier moveset (the Mace's style). Stone Club: its own style." },
            new[] { "TwoHandedClubs", "Great Hammer", "Valheim's sledges. Smithscript Hammer: its heavies spin and throw the sledge, which slams (its area blow) where it lands and reforms in the hand." },
            new[] { "OneHandedAxes", "Hand Axe", "Valheim's one-handed axes, and the dual axes (as a power stance). Hand Axe: its style (a170). Battle Axe: the earlier moveset (the axe category's own). Warped Axe: its own style. Smithscript Axe: its heavies throw the axe, which reforms in the hand." },
            new[] { "TwoHandedAxes", "Greataxe", "Valheim's battleaxes." },
            new[] { "Polearms", "Halberd", "Valheim's atgeirs. Halberd: the category's own moveset. Banished Knight's Halberd: its style (a210, swung like a great spear). Guardian's Swordspear: its own style." },
            new[] { "Spears", "Smithscript Spear", "Valheim's spears. Smithscript Spear: its heavy attacks throw the spear, which reforms in the hand (with ThrowSpears it flies off for good); any other class swings it. Cross-Naginata: a spear of its own style." },
            new[] { "Knuckles", "Claw", "Valheim's knuckles and claws, held two-handed. Claw: the claw category's moveset (the Hookclaws'). Raptor Talons: its style (a227). Beast Claw: Shadow of the Erdtree's beast claws. Fist: the earlier moveset (the Caestus)." },
        };

        // Bumped whenever a moveset setting changes.
        public static int MovesetVersion;

        /// <summary>
        /// A plain static flag that starts true; it is not a config entry, and Bind never reads or
        /// writes it.
        /// </summary>
        public static bool ArmsOutOfTorso = true;

        // Section names, numbered so the config manager lists them in this order.
        public const string GENERAL = "1 - General";
        public const string CONTROLS = "2 - Controls";
        public const string KEYBOARD = "3 - Keyboard & Mouse";
        public const string GAMEPAD = "4 - Gamepad";
        public const string MOVESETS = "5 - Movesets";
        public const string COMBAT = "6 - Combat (server)";
        public const string STAMINA = "7 - Stamina & Movement (server)";
        public const string VISUALS = "8 - Visuals";
        public const string SOUND = "9 - Sound";
        /// <summary>
        /// Unlike the sections above, DEBUG carries no number prefix.
        /// </summary>
        public const string DEBUG = "Debug";
        // The config file's entries that no setting is bound to (yet).
        static Dictionary<ConfigDefinition, string> _orphans;

        /// <summary>
        /// Stored class name mapped to the name DataName and ClassFor return. Any name missing from
        /// this table is returned unchanged.
        /// </summary>
        static readonly Dictionary<string, string> Shown = new Dictionary<string, string>
        {
            { "Colossal Sword", "Greatsword" },
            { "Great Épée", "Great Epee" },   // ER's accented spelling is not plain ASCII
            { "Knight's Greatsword", "Inseparable Sword" },
        };

        // Names the config file may still hold from older versions.
        static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>
        {
            { "InseparableSword", "Knight's Greatsword" },
            { "Inseparable Sword", "Knight's Greatsword" },
            { "Greatsword", "Colossal Sword" },
        };

        /// <summary>A value's shown name, whatever ER calls it.</summary>
        public static string DataName(string menu)
        {
            // A null name returns null without a lookup. For example, "Great Épée" becomes "Great
            // Epee", while "Longsword" comes back as it is.
            return menu != null && Shown.TryGetValue(menu, out string show) ? show : menu;
        }

        /// <summary>
        /// The ER class a moveset setting names, under its shown name; null for an unknown moveset.
        /// </summary>
        public static string ClassFor(string key)
        {
            // Moveset is filled only by Bind(ConfigFile), so before that every key gives null.
            if (!Moveset.TryGetValue(key, out ConfigEntry<string> moveset))
                return null;
            // Applies the same mapping as DataName to the entry's current value. For example,
            // TwoHandedSwords set to "Knight's Greatsword" returns "Inseparable Sword".
            return Shown.TryGetValue(moveset.Value, out string shown) ? shown : moveset.Value;
        }

        /// <summary>
        /// Bind one setting, first moving its value over from any of the sections an older version put it in.
        /// </summary>
        static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value, ConfigDescription description, params string[] was)
        {
            // Each name in was is an older section. A value found there is re-filed under the new
            // section with the same key, so the c.Bind call below finds it as an orphan of the new
            // definition. If several old sections hold the key, the last one in was wins.
            foreach (string s in was)
            {
                // When _orphans is null, nothing is carried over and the default or the file's
                // current-section value applies.
                if (_orphans != null && _orphans.TryGetValue(new ConfigDefinition(s, key), out string raw))
                {
                    // For example, Enabled with was = "General" moves the raw text from
                    // ("General", "Enabled") to ("1 - General", "Enabled"). Any orphan already
                    // under the new definition is overwritten.
                    _orphans[new ConfigDefinition(section, key)] = raw;
                    _orphans.Remove(new ConfigDefinition(s, key));
                }
            }
            // Runs after the move, so the carried value is in place before BepInEx looks for it.
            return c.Bind(section, key, value, description);
        }

        /// <summary>
        /// Wraps plain text in a ConfigDescription that has no acceptable-value range and no tags.
        /// </summary>
        static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value, string description, params string[] was)
        {
            return Bind(c, section, key, value, new ConfigDescription(description), was);
        }

        /// <summary>
        /// The order of steps matters. Orphans are read first, and each migration of an orphan must
        /// come before the Bind of the setting it feeds, or that setting would take its default.
        /// Removing an orphan means no later Bind can pick it up.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // The file's old settings the renamed sections below carry (Bind above); obsolete ones are dropped.
            _orphans = Traverse.Create(c).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            // Drops settings that no current entry replaces. The null-conditional calls cope with
            // Traverse returning no orphan table.
            _orphans?.Remove(new ConfigDefinition("Balance", "KnockdownShare"));
            _orphans?.Remove(new ConfigDefinition("Balance", "GuardBlowAt"));
            _orphans?.Remove(new ConfigDefinition(CONTROLS, "Auto-Target"));

            // Each trailing string argument names the old section whose value is carried over.
            Enabled = Bind(c, GENERAL, "Enabled", true, "Master switch. Off, Valheim's own combat is untouched.", "General");
            ToggleKey = Bind(c, GENERAL, "ToggleKey", new KeyboardShortcut(), "Optional key that flips Enabled. Unbound by default.", "General");
            // ConfigurationManager lists a higher Order higher, so counting down from 100 keeps
            // the controls in the order they are bound here. controlsDesc reads and lowers this counter on
            // each call.
            int order = 100;          // all the descriptions of the ordering group below count down together
            // The Order values come from controlsDesc and run 100 for SeparateSprint, 99 for
            // DodgeTrigger, 98 for EmptyHandGuard and so on, down to 86 for DodgeInInventory.
            SeparateSprint = Bind(c, CONTROLS, "SeparateSprint", false, controlsDesc("Off: one button, tap to dodge and hold to sprint (Elden Ring). On: Dodge only dodges and Sprint sprints.", null), "Input - Behaviour");
            Dodge = Bind(c, CONTROLS, "DodgeTrigger", DodgeTrigger.Release, controlsDesc("Release (Elden Ring): the dodge comes out when the button is let go. Press: as soon as it goes down. With SeparateSprint on, the dodge always comes out on press. With SeparateSprint off, Press leaves no way to sprint on that button.", null), "Input - Behaviour");
            EmptyHandGuard = Bind(c, CONTROLS, "EmptyHandGuard", true, controlsDesc("On (default): with nothing in the left hand, the guard button guards with the right-hand weapon, held in both hands. Off (Elden Ring): it throws a left punch instead.", null), "Input - Behaviour");
            // Switches EmptyHandGuard on once per install.
            var guardRevision = c.Bind<int>("Z - Internal", "EmptyHandGuard revision", 0, new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // The hidden revision entry is saved as 1 after the first run. From then on a player
            // who turns EmptyHandGuard off keeps that choice.
            if (guardRevision.Value < 1)
            {
                EmptyHandGuard.Value = true;
                guardRevision.Value = 1;
            }
            // No old section is passed here, so nothing is carried over; the same holds for every
            // Bind that ends without section names.
            ValheimEmptyHanded = Bind(c, CONTROLS, "ValheimEmptyHanded", false, controlsDesc("On: with nothing in either hand, Valheim's own movement, jumping, physics and animations take over (as with a tool or a bow). Off: bare hands are Elden Ring's fists (the BareHands moveset)."));
            GuardTowardCamera = Bind(c, CONTROLS, "GuardTowardCamera", false, controlsDesc("Off (Elden Ring): guarding unlocked, the player turns the way it moves. On (Valheim-like): while guarding it faces the crosshair (the camera's way) and moves sideways and back as when locked on. Also for EmptyHandGuard's guard."));
            // The range holds the value between 0 and 30, and 0 switches the feature off.
            FreeAimVertical = Bind(c, CONTROLS, "FreeAimVertical", 10, controlsDesc("Unlocked, attacks aim up or down the way the camera looks, as in Elden Ring, by up to this many degrees either way (the swing's reach and the upper body tilt about the hips). 0 = off.", new AcceptableValueRange<int>(0, 30)));
            InstantJump = Bind(c, CONTROLS, "InstantJump", true, controlsDesc("Off (Elden Ring): a jump crouches before it leaves the ground. On (Valheim-like): it leaves the ground at once.", null));
            LockOnRange = Bind(c, CONTROLS, "LockOnRange", 30, controlsDesc("How far away (metres) an enemy can be locked on to; a lock breaks at half as far again. Elden Ring's sandbox used 15.", new AcceptableValueRange<int>(10, 60)));
            NoLockOnRecentre = Bind(c, CONTROLS, "NoLockOnRecentre", true, controlsDesc("On: the lock-on button does nothing when there is nothing to lock onto. Off (Elden Ring): it recentres the camera behind the player.", null));
            CameraAutoRotation = Bind(c, CONTROLS, "CameraAutoRotation", true, controlsDesc("On (Elden Ring): with a gamepad and no lock-on, the camera gently turns to follow the way the player moves (not while the right stick turns it, nor for 3 seconds after). Off: the camera turns only by the right stick.", null));
            // Carried over from the old "Input - Behaviour" section, like SeparateSprint,
            // DodgeTrigger and EmptyHandGuard.
            LockSwitchFlick = Bind(c, CONTROLS, "LockOnSwitchFlick", 45, controlsDesc("Locked on, flick the mouse this far (pixels, within about a fifth of a second) left or right to switch to the next target that way; the right stick switches when pushed over. Higher: a bigger flick.", new AcceptableValueRange<int>(10, 400)), "Input - Behaviour");
            AutoLockOn = Bind(c, CONTROLS, "ToggleAutoLock-On", true, controlsDesc("Set auto lock-on to new target when former target dies: the lock moves to the enemy nearest the crosshair, as Elden Ring's Auto Lock-On. Off: the lock ends with the target."));
            AutoTarget = Bind(c, CONTROLS, "UnlockedAimAssist", false, controlsDesc("Automatically target an enemy when attacking with no lock, as Elden Ring's Auto Target: an attack turns toward the nearest enemy within 6 m in the direction pushed (or faced), as far as the attack can turn, without locking on."));
            LeftJoystickInventory = Bind(c, CONTROLS, "LeftJoystickInventory", true, controlsDesc("Gamepad, inventory open. Off (Valheim): the left stick and the D-pad move the selection and the player stands still. On: the left stick walks and only the D-pad moves the selection."));
            DodgeInInventory = Bind(c, CONTROLS, "DodgeInInventory", true, controlsDesc("Gamepad, inventory open. Off (Valheim): B closes the inventory. On: B dodges and sprints as usual (with LeftJoystickInventory, in the stick's direction) and only Y closes the inventory. B still closes the dialogs opened from it (split, skills...)."));

            // Every action gets one keyboard entry and one gamepad entry under the same key, each
            // with its own carry-over section. Neither gets an Order; the descriptions carry the
            // InputDrawer tags instead.
            foreach (string[] action in Actions)
            {
                // The per-section explanation of the accepted formats is appended to the action's
                // own text from the table.
                Keyboard[action[0]] = Bind(c, KEYBOARD, action[0], action[1], new ConfigDescription(action[3] + " Set, then press the key or mouse button. 'Valheim:Name' follows Valheim's own binding for that button; otherwise an input path such as <Keyboard>/capsLock.", null, InputDrawer.For(false)), "Input - Keyboard & Mouse");
                Gamepad[action[0]] = Bind(c, GAMEPAD, action[0], action[2], new ConfigDescription(action[3] + " Set, then press the gamepad button; 'Valheim:Name' follows Valheim's own binding (JoyUse: its Use button); or an input path such as <Gamepad>/buttonEast, empty for none.", null, InputDrawer.For(true)), "Input - Gamepad");
            }

            // An earlier default, replaced by Valheim's own gamepad Use binding.
            if (Gamepad["TwoHandModifier"].Value == "<Gamepad>/buttonNorth")
                Gamepad["TwoHandModifier"].Value = "Valheim:JoyUse";

            // Starts at the row count, 11, and falls by one per row, so BareHands gets Order 11
            // and Knuckles gets 1.
            var position = Movesets.Length;
            foreach (string[] moveset in Movesets)
            {
                // Old class names left in the file are mapped to their current names first.
                foreach (string section in new[] { "Weapons", MOVESETS })
                {
                    // For example, a TwoHandedSwords orphan holding "Greatsword" becomes "Colossal
                    // Sword". A stored value missing from Renamed is left as it is.
                    if (_orphans != null && _orphans.TryGetValue(new ConfigDefinition(section, moveset[0]), out string prior) &&
                        Renamed.TryGetValue(prior, out string now))
                    {
                        _orphans[new ConfigDefinition(section, moveset[0])] = now;
                    }
                }
                // The AcceptableValueList limits the setting to ErClasses, and position-- hands
                // out the listing order.
                ConfigEntry<string> setting = Bind(c, MOVESETS, moveset[0], moveset[1], new ConfigDescription(moveset[2] + " Any Elden Ring class can be picked.", new AcceptableValueList<string>(ErClasses), new ConfigurationManagerAttributes { Order = position-- }), "Weapons");
                // Subscribed before the WeaponMovesets.Set handler below, so on a change the
                // version is bumped first.
                setting.SettingChanged += (_, __) => MovesetVersion++;
                Moveset[moveset[0]] = setting;
            }

            // Called once every moveset entry has been bound and stored in Moveset.
            WeaponMovesets.Bind(c);
            foreach (var pair in Moveset)
            {
                // Copied into per-iteration locals, so each handler forwards its own key (with "@"
                // prefixed) and its own entry's value.
                string key = pair.Key;
                ConfigEntry<string> setting = pair.Value;
                setting.SettingChanged += (_, __) => WeaponMovesets.Set("@" + key, setting.Value);
            }

            // Formerly under Weapons.
            ThrowSpears = Bind(c, MOVESETS, "ThrowSpears", false, "Off (Elden Ring's Smithscript Spear): the spear heavy throws a spear and the one in your hand stays. On (Valheim): the spear itself flies, leaves your inventory and lands where it hits, to be picked up.", "Weapons");

            // combatDesc counts this down the same way: DamageScale gets 100, GuardBlowPercent 99 and
            // HitStop 98.
            int combatOrder = 100;          // and the combat ones below
            // No range is given, so any float is accepted here. combatDesc supplies the Order.
            DamageScale = Bind(c, COMBAT, "DamageScale", 1f, combatDesc("Multiplies the damage of every Eldenheim swing (1 = the weapon's own damage on a first light attack).", null), "Balance");
            GuardBlowPercent = Bind(c, COMBAT, "GuardBlowPercent", 85, combatDesc("A blocked blow that alone fills at least this percent of Valheim's block meter, without filling it, throws the player back in Elden Ring's back roll. A full meter is a guard break instead, so 100 = never.", new AcceptableValueRange<int>(0, 100)), "Balance");
            // Bound in COMBAT but carried over from the old "Visuals" section.
            HitStop = Bind(c, COMBAT, "HitStop", false, combatDesc("Elden Ring's hit-stop: the attacker's swing and the target freeze for a moment when a hit lands. Off: swings carry straight through.", null), "Visuals");
            // At 0, any hit that does damage reaches the threshold; at 100, only a hit of at least
            // the whole maximum health does.
            KnockdownPercent = Bind(c, COMBAT, "KnockdownPercent", 50, combatDesc("A single hit taking at least this percent of maximum health (after armour) knocks the player down, as Elden Ring's knockdown; smaller hits don't stagger.", new AcceptableValueRange<int>(0, 100)), "Balance");
            RemoveBlockForce = Bind(c, COMBAT, "RemoveBlockForce", true, combatDesc("On (Elden Ring): blocking a melee blow doesn't push the attacker back. Off (Valheim): the guarding item's Block Force shoves it away."));
            WeaponKnockbackScale = Bind(c, COMBAT, "WeaponKnockbackScale", 1f, combatDesc("Multiplies how far Eldenheim's hits push what they strike (Valheim's weapon knockback, its Attack Force). 1 = Valheim's; lower it for weapons such as maces that shove enemies far away, 0 = no push.", new AcceptableValueRange<float>(0f, 2f)));

            // Setting the value inside the handler raises SettingChanged again. For example, 0.73
            // is rewritten as 0.7, and the second call finds 0.7 already rounded and writes
            // nothing.
            WeaponKnockbackScale.SettingChanged += (_, __) =>
            {
                // Kept to one decimal; the write is skipped when equal, so no cascade.
                float rounded = (float)Math.Round(WeaponKnockbackScale.Value, 1);
                if (WeaponKnockbackScale.Value != rounded) WeaponKnockbackScale.Value = rounded;
            };
            // Takes Order 94 from combatDesc, after KnockdownPercent (97), RemoveBlockForce (96)
            // and WeaponKnockbackScale (95). ValheimIframes follows at 93.
            PoiseScale = Bind(c, COMBAT, "StaggerScale", 1f, combatDesc("Multiplies how much each swing staggers.", null), "Balance");
            ValheimIframes = Bind(c, COMBAT, "ValheimIframes", false, combatDesc("Off (Elden Ring): rolls are invincible for frames 0-13 at 30 per second (0.43 s; 0-12 when heavily loaded), the backstep for 0-7 (0.23 s). On (Valheim): every roll and backstep is invincible from its start for as long as Valheim's own dodge is (up to its dodge clip's DodgeMortal event, read from the game; the log line \"Valheim's dodge\" gives it)."));
            // The stamina entries use plain descriptions, not combatDesc, so they carry no Order.
            NegativeStamina = Bind(c, STAMINA, "NegativeStamina", true, "On (Elden Ring): any attack can start while there is stamina left, whatever it costs. One that runs the bar dry leaves it empty (flashing red) until that attack is over, so no chain goes on and the next press is a first attack; then it refills as usual. Off (Valheim): an attack needs its whole cost.", "Balance");
            // Limited to 25–400 percent, with 100 as the default.
            StaminaRegenRate = Bind(c, STAMINA, "StaminaRegenRate", 100, new ConfigDescription("Stamina regeneration, in percent: Valheim's own world setting (setkey staminaregenrate), applied while Eldenheim is enabled. 100 = vanilla.", new AcceptableValueRange<int>(25, 400)), "Balance");
            SneakStamina = Bind(c, STAMINA, "SneakStamina", true, "On: sneaking (crouched and moving) drains stamina as in Valheim. Off (Elden Ring): crouching is free. Sneak skill is raised either way.", "Balance");
            GearPenalties = Bind(c, STAMINA, "GearPenalties", false, "Valheim's movement penalties from gear (heavy armour, tower shields, big weapons): on, walking and running pay the items' movement modifier, sprinting 1.5 times it, and running and jumping cost more stamina, as in Valheim. Off: gear never slows the player or adds to those costs; its bonuses (Fenris armour) still count.", "Balance");

            LockOnDot = Bind(c, VISUALS, "LockOnDot", true, "A dot on the locked-on target, as in Elden Ring.", "Visuals");
            SwingTrails = Bind(c, VISUALS, "SwingTrails", true, "The weapon's white swing trail over each hit's active frames.", "Visuals");
            // An older SprintLean setting held a fraction; it carries over as a percentage.
            if (_orphans != null && _orphans.TryGetValue(new ConfigDefinition(VISUALS, "SprintLean"), out string leanFrac) &&
                float.TryParse(leanFrac, NumberStyles.Float, CultureInfo.InvariantCulture, out float lean))
            {
                _orphans.Remove(new ConfigDefinition(VISUALS, "SprintLean"));
                // Any value already stored under SprintLeanPercent is replaced by the converted
                // one.
                _orphans[new ConfigDefinition(VISUALS, "SprintLeanPercent")] = ((int)Math.Round(lean * 100)).ToString();
            }
            SprintLean = Bind(c, VISUALS, "SprintLeanPercent", 65, new ConfigDescription("How much of Elden Ring's forward lean the sprint keeps, in percent (Valheim's character already stoops; 100 = all of it).", new AcceptableValueRange<int>(0, 100)), "Visuals");
            // Carried over from the old "Sound" section, whose name differs from SOUND's numbered
            // form.
            GuardCounterSound = Bind(c, SOUND, "GuardCounterSound", true, "The guard counter's own Elden Ring sound, on top of Valheim's swing (needs the sandbox's baked sounds; see README).", "Sound");
            // Older volume settings are dropped.
            foreach (string n in new[] { "GuardCounterVolume", "GuardBreakVolume", "ParryVolume" })
            {
                _orphans?.Remove(new ConfigDefinition(SOUND, n));
                _orphans?.Remove(new ConfigDefinition("Sound", n));
            }
            GuardCounterVolume = Bind(c, SOUND, "GuardCounterVolumePercent", 30, new ConfigDescription("Its level, in percent of the game's own mix.", new AcceptableValueRange<int>(0, 100)));
            GuardBreakVolume = Bind(c, SOUND, "GuardBreakVolumePercent", 40, new ConfigDescription("Elden Ring's guard-break sound when the block meter fills, at this level (percent of the game's own mix), on top of Valheim's block sound (Valheim has none of its own). Needs the sandbox's baked sounds (see README). 0 = off.", new AcceptableValueRange<int>(0, 100)));
            // Only that exact pair is swapped, and any other combination is left as set. This
            // check runs after both entries are bound, so it sees their stored values.
            if (GuardCounterVolume.Value == 40 && GuardBreakVolume.Value == 30)   // the first defaults: the two swapped since
            {
                GuardCounterVolume.Value = 30;
                GuardBreakVolume.Value = 40;
            }
            ParrySound = Bind(c, SOUND, "ParrySound", true, "On: a parry (Valheim's perfect block) rings with Elden Ring's parry sound instead of Valheim's; its flash stays. Off: Valheim's. Needs the sandbox's baked sounds (see README).");
            ParryVolume = Bind(c, SOUND, "ParryVolumePercent", 40, new ConfigDescription("Its level, in percent of the game's own mix.", new AcceptableValueRange<int>(0, 100)));
            // The debug entries have no old section and no Order.
            IframeDebug = Bind(c, DEBUG, "IframeDebug", false, "Shows invincibility: a pale blue capsule round the player while hits pass through, and at the top of the screen the current action's frame and its i-frame window (Elden Ring's or, with ValheimIframes, Valheim's).");
            HitboxDebug = Bind(c, DEBUG, "HitboxDebug", false, "Draws the weapons' hit capsules: each held item's always (green, red while a hit window is open) and Elden Ring's own blade path during a window (yellow). A hit lands where either touches.");
            CombatLog = Bind(c, DEBUG, "CombatLog", false, "On-screen list of recent stamina use and damage dealt, with totals. Switching it off clears it.");
            // Described as writing to disk on every line, which is why it defaults to off.
            EventLog = Bind(c, DEBUG, "EventLog", false, "Writes every swing, hit, stamina use and reaction to the BepInEx log and results.log. Each line is a disk write, so leave it off when playing.");

            // Each call takes the current order and lowers it, so the descriptions must be built
            // in the order they should be listed. controlsDesc is used only for the controls.
            ConfigDescription controlsDesc(string text, AcceptableValueBase range = null)
            {
                // Reads the current counter, then lowers it; a range of null means no limit is
                // set.
                return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = order-- });
            }

            // This works like controlsDesc but uses the separate combat counter, so each group starts at
            // 100.
            ConfigDescription combatDesc(string text, AcceptableValueBase range = null)
            {
                // Because its counter is separate, adding or removing a control leaves the combat
                // Orders unchanged.
                return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = combatOrder-- });
            }
        }
    }
}
