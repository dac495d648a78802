/*
 * Builds the mod's in-game settings pages by adding rows to RhSettings pages. Each row holds
 * delegates for its value, active state, default check and reset, and the settings UI calls them
 * later, so rows read the BepInEx config and the game's live rates when shown rather than when
 * built. Register hooks RhServer and the local player level, then builds the Difficulty page and
 * the IxleVik page. RegisterCombatOnly builds a reduced page under the same "rs_systems" id
 * instead. Custom difficulty rows can only be edited by an admin on the Custom tier; on a preset
 * tier they show the effective value the game is using.
 */
using System;
using BepInEx.Configuration;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Builds the settings pages. Register builds the full Difficulty and IxleVik pages, and
    /// RegisterCombatOnly builds only a reduced IxleVik page.
    /// </summary>
    public static class SoulsSettings
    {
        /// <summary>
        /// Added to the description of every row built by Pct and Tog, so a greyed-out row explains
        /// itself.
        /// </summary>
        private const string Note = " Set by the difficulty: choose Custom to change it.";

        public static void Register()
        {
            // Called before either page is built.
            RhServer.Watch(Plugin.Instance.Config);
            // A delegate that is read later, not now: if SoulsData.Ensure() returns false it
            // reports level 1 instead of reading SoulsData.Level.
            RhPlayers.LocalLevel = () => SoulsData.Ensure() ? SoulsData.Level : 1;
            DifficultyPage();
            SystemsPage();
        }

        // Combat only: this page only.
        public static void RegisterCombatOnly()
        {
            // Same id, title, category and order as SystemsPage, so this reduced page takes the
            // place of the full IxleVik page.
            var page = RhSettings.AddPage("rs_systems", "IxleVik", "Mods", 100);
            page.Info("Souls Combat Only is on: only the combat animations, dual wielding and the Y weapon toggle run.");
            CombatOnly.Rows(page);
            page.Section("Elden Ring combat");
            page.Info(ErBuild.StatusLine);
            // Active is re-read by the UI, so the button stays greyed for as long as
            // ErBuild.CanBuild is false; pressing it calls ErBuild.Rebuild.
            page.Button("Build Elden Ring data",
                "Builds the Elden Ring moves, animations and sounds from your own Elden Ring install (about a minute, in the background; the game keeps running). " +
                "Press it once, and again after an Elden Ring update.", "Build", ErBuild.Rebuild)
                .Active = () => ErBuild.CanBuild;
        }

        /// <summary>
        /// Passed to page.Info as a method group rather than as a string, so the line can change if
        /// the player's admin status changes.
        /// </summary>
        private static string AdminLine() =>
            RhServer.IsAdmin ? "You are an admin: changes here apply to every player." : "Set by the server admin (read only).";

        /// <summary>
        /// Rows use this to choose between the stored custom value (Custom) and the live value the
        /// preset produces.
        /// </summary>
        internal static bool IsCustom() => Difficulty.Setting.Value == Difficulty.Tier.Custom;

        // Difficulty page: the presets and how they scale enemies.
        private static void DifficultyPage()
        {
            // Page order 5 under the "Runeheim" category.
            var page = RhSettings.AddPage("rs_difficulty", "Difficulty", "Runeheim", 5);
            page.Info(AdminLine);
            page.Section("Difficulty");
            // Tip supplies the hover text for each tier; the null is where SystemsPage's combat
            // choice passes a name formatter.
            page.Choice(Difficulty.Setting, "Difficulty",
                "How hard the world is: enemy strength, regeneration, meads and how many Sites of Grace you can build.\n" +
                "Hover a difficulty to see what it sets.", null, Tip);
            // Custom numbers: only an admin on the Custom difficulty can edit them.
            bool Editable() => RhServer.IsAdmin && IsCustom();
            // Percent rows bound straight to the config (Value is percent; the game's rate is /100).
            // Preset: greyed out showing the live effective value. Custom: the slider edits the config.
            void Pct(ConfigEntry<float> e, string title, string desc, float min, float max, Func<float> live) =>
                page.Add(new RhSettings.Row
                {
                    Kind = RhSettings.Kind.Slider, Title = title, Desc = desc + Note,
                    Min = min, Max = max, Whole = true, Indent = true, Server = true,
                    Active = Editable,
                    Fmt = v => string.Format("{0}%", Mathf.RoundToInt(v)),
                    GetF = () => IsCustom() ? e.Value : live() * 100f,
                    SetF = v => { if (Editable()) e.Value = Mathf.Round(v); },
                    IsDefault = () => !IsCustom() || Mathf.Abs(e.Value - (float)e.DefaultValue) < 0.5f,
                    Reset = () => { if (Editable()) e.Value = (float)e.DefaultValue; }
                });
            // On a preset tier Get shows liveOn(); on Custom it shows the config value. Get
            // reports on whenever the flask system is off, matching the note that regen and meads
            // are then normal. IsDefault is true on every preset tier, so a row only counts as
            // changed on Custom.
            void Tog(ConfigEntry<bool> e, string title, string desc, Func<bool> liveOn) =>
                page.Add(new RhSettings.Row
                {
                    Kind = RhSettings.Kind.Toggle, Title = title, Desc = desc + Note +
                        " Only with the flask system on (IxleVik page); with it off, regeneration and meads are normal.",
                    Indent = true, Server = true,
                    Active = () => Editable() && Plugin.FlaskSystem.Value,
                    Get = () => !Plugin.FlaskSystem.Value || (IsCustom() ? e.Value : liveOn()),
                    Set = v => { if (Editable()) e.Value = v; },
                    IsDefault = () => !IsCustom() || e.Value == (bool)e.DefaultValue,
                    Reset = () => { if (Editable()) e.Value = (bool)e.DefaultValue; }
                });
            // Pct rows: on a preset tier the row shows live() times 100, so a live rate of 1.5
            // reads 150%. On Custom it shows the config value, which is already in percent. A drag
            // to 123.4 is stored as 123. IsDefault allows up to 0.5 of difference. SetF and Reset
            // check Editable() again, so values are only written by an admin on Custom.
            Pct(Difficulty.CustomEnemyHealth, "Enemy health", "How much health enemies have (the scaling below adds to it).", 25f, 400f, () => Difficulty.EnemyHealth);
            // The live values for these four rows are read straight from the game's own rate
            // fields.
            Pct(Difficulty.CustomEnemyDamage, "Enemy damage", "How hard enemies hit.", 25f, 300f, () => Game.m_enemyDamageRate);
            Pct(Difficulty.CustomPlayerDamage, "Your damage", "How hard players hit.", 25f, 300f, () => Game.m_playerDamageRate);
            Pct(Difficulty.CustomSpeedSize, "Enemy speed and size", "Enemies' movement speed and size.", 80f, 130f, () => Game.m_enemySpeedSize);
            // The only percent row that can go down to 0; the others stop at 25 or 80.
            Pct(Difficulty.CustomStars, "Star chance", "Chance for enemies to spawn with stars.", 0f, 300f, () => Game.m_enemyLevelUpRate);
            // The live callbacks negate the Difficulty No* flags, because the toggles show "on"
            // when regeneration or meads are allowed.
            Tog(Difficulty.CustomHealthRegen, "Health regen", "Health regenerates from food, meads and items. Off: only the flask heals.", () => !Difficulty.NoHealthRegen);
            Tog(Difficulty.CustomEitrRegen, "Eitr regen", "Eitr regenerates. Off: only the eitr flask refills it.", () => !Difficulty.NoEitrRegen);
            Tog(Difficulty.CustomMeads, "Vanilla meads", "The vanilla health and eitr meads can be made and drunk (applies on the next world load).", () => !Difficulty.NoMeads);

            // Shows at most one decimal and a plus sign: 2.5 shows as "+2.5%" and 30 as "+30%".
            string Plus(float v) => string.Format("+{0:0.#}%", v);
            page.Section("Enemy scaling");
            // These rows use plain Toggle and Slider instead of Pct and Tog, so the Custom tier
            // and admin checks above do not apply to them. Each slider passes a delegate that
            // reads its section's toggle.
            page.Toggle(EnemyScaling.Players, "Players nearby", "Each extra player within 100 m of a fight makes enemies tougher (replaces the game's own player-count scaling).");
            page.Slider(EnemyScaling.PlayerHealth, "Health per extra player", "Extra enemy health for each player after the first (the game's own: 30%).", 0f, 200f, Plus, () => EnemyScaling.Players.Value);
            page.Slider(EnemyScaling.PlayerDamage, "Damage per extra player", "Extra enemy damage for each player after the first (the game's own: 4%).", 0f, 100f, Plus, () => EnemyScaling.Players.Value);
            page.Toggle(EnemyScaling.Level, "Player level", "Enemies get tougher as the Runeheim level of the strongest player nearby rises.");
            page.Slider(EnemyScaling.LevelHealth, "Health per level", "Extra enemy health per level above 1.", 0f, 10f, Plus, () => EnemyScaling.Level.Value);
            page.Slider(EnemyScaling.LevelDamage, "Damage per level", "Extra enemy damage per level above 1.", 0f, 10f, Plus, () => EnemyScaling.Level.Value);
            page.Slider(EnemyScaling.LevelCap, "Level bonus cap", "The most health or damage the level can add.", 0f, 500f, Plus, () => EnemyScaling.Level.Value);
            page.Toggle(EnemyScaling.Bosses, "Bosses defeated", "Every boss defeated in the world makes all enemies tougher.");
            page.Slider(EnemyScaling.BossHealth, "Health per boss", "Extra enemy health per boss defeated.", 0f, 100f, Plus, () => EnemyScaling.Bosses.Value);
            page.Slider(EnemyScaling.BossDamage, "Damage per boss", "Extra enemy damage per boss defeated.", 0f, 100f, Plus, () => EnemyScaling.Bosses.Value);
        }

        private static void SystemsPage()
        {
            // Same id as RegisterCombatOnly's page, which is the reduced version of this page.
            var page = RhSettings.AddPage("rs_systems", "IxleVik", "Mods", 100);
            page.Info(AdminLine);
            page.Info("Difficulty and enemy scaling have their own page (Runeheim > Difficulty).");
            page.Section("Systems");
            page.Toggle(Plugin.EldenRingMode, "Elden Ring mode",
                "Experimental, not recommended. Only switch it before starting a world, not in a world you've already played. " +
                "Off by default. On: no portals (travel from graces), the Site of Grace system (graces spawn across the world) and the flasks " +
                "(heal with the Flask of Crimson Tears, refill eitr with the Flask of Cerulean Tears; the difficulty decides regen and the vanilla meads). " +
                "Off: portals work, no new world graces, no grace build limit, no flasks, normal potions and regeneration (fully after reloading the world), " +
                "no travel between graces, and you respawn at your bed. On, you respawn at the last grace you rested at. Resting and levels work either way.");
            // Ranges from -1 to 20, and the label rounds first. For example -0.6 rounds to -1 and
            // shows "Unlimited", 0.4 rounds to 0 and shows "None", and 7 shows "7". The delegate
            // ties the row to Elden Ring mode.
            page.Slider(Plugin.GraceBuildLimit, "Built graces per world",
                "How many Sites of Grace can be built with the hammer per world, shared by everyone (left end: unlimited). Only with Elden Ring mode on; off, building them is never limited.", -1, 20,
                v => Mathf.RoundToInt(v) < 0 ? "Unlimited" : (Mathf.RoundToInt(v) == 0 ? "None" : Mathf.RoundToInt(v).ToString()),
                () => Plugin.EldenRingMode.Value, true);
            // The hover text is picked per style; any style other than IxleVik or EldenRing gets
            // the third description.
            page.Choice(Plugin.Combat, "Combat style", "Which combat runs. Switches live. Levels, stats, flasks and graces stay in every style.", EldenheimCompat.Pretty,
                s => s == CombatStyle.IxleVik ? "Runeheim's own combat: equip load rolls, poise and hyper armor, guard, charged and running attacks, dual wielding and lock-on. Valheim's animations."
                    : s == CombatStyle.EldenRing ? "Elden Ring's own moves, rolls and animations, built when you press Build Elden Ring data, from your own Elden Ring install (or Eldenheim, if installed). Runeheim keeps criticals, parries, stance breaks, Elden Ring damage and status buildup."
                    : "Runeheim combat and the Elden Ring engine both off, so Goo's Combat Overhaul can run. Lock-on stays.");
            // The same status line and build button as the combat-only page, with a longer
            // description.
            page.Info(ErBuild.StatusLine);
            page.Button("Build Elden Ring data", "Builds the Elden Ring moves, animations and sounds from your own Elden Ring install (about a minute, in the background; the game keeps running). " +
                "It never runs by itself: press it once to use the Elden Ring combat style, and again after an Elden Ring update or if Elden Ring combat looks wrong. Only for IxleVik' built-in Elden Ring combat, not for Eldenheim.", "Build",
                ErBuild.Rebuild).Active = () => ErBuild.CanBuild;
            page.Toggle(DungeonRespawn.Enabled, "Respawning dungeons",
                "Off by default. On: every few in-game days a dungeon fills up again: creatures, chests with fresh loot, pots, ore and pickups, and its doors lock again. Never while someone is inside. " +
                "What players built, graves and dropped items stay.");
            // Built as a raw Row so SetF can round to a whole number before storing. IsDefault and
            // Reset use the literal 10, not the config entry's default, so the two must be kept in
            // step by hand.
            page.Add(new RhSettings.Row { Kind = RhSettings.Kind.Slider, Title = "Days between respawns", Desc = "In-game days before a dungeon fills up again.", Indent = true,
                Min = 1f, Max = 30f, Whole = true,
                GetF = () => DungeonRespawn.Days.Value, SetF = v => DungeonRespawn.Days.Value = Mathf.RoundToInt(v), Fmt = v => string.Format("{0:0} days", v),
                Active = () => DungeonRespawn.Enabled.Value,
                IsDefault = () => DungeonRespawn.Days.Value == 10, Reset = () => DungeonRespawn.Days.Value = 10 });
            page.Toggle(Spirits.Enabled, "Summons",
                "On by default. The Calling Bell (crafted at a forge from bronze and core wood) calls the spirit you wear at a Site of Grace. Spirits are sold by traders: " +
                "the Mimic Veil by Hildir once her three chests are returned. Off: the bell does nothing, spirits aren't sold and the grace's Spirits tab is hidden.");
            // The same rows RegisterCombatOnly adds, so they appear in both modes.
            CombatOnly.Rows(page);
            page.Section("More");
            page.Toggle(Plugin.SmithingStones, "Smithing stones", "Not in the game yet: does nothing until smithing stones are added.");
            page.Section("Title screen");
            page.Toggle(TitleLogo.Enabled, "IxleVik logo", "The title screen shows the IxleVik logo in place of Valheim's. Not with Path of Valheiman installed: it has its own.");
            // Glow is stored from 0 to 1 and shown as a percent, so 0.35 shows as "35%".
            page.Slider(TitleLogo.Glow, "Logo glow", "How strongly the logo glows (0 = none).", 0f, 1f, v => string.Format("{0:0}%", v * 100f), () => TitleLogo.Enabled.Value, true);
            page.Section("Status buildup bars");
            page.Toggle(BuildupFx.Ease, "Smooth bars", "Buildup bars glide as they build and drain instead of stepping.");
            page.Toggle(BuildupFx.Glow, "Near-full glow", "A bar above 80% glows in its status colour.");
            page.Toggle(BuildupFx.Burst, "Burst on proc", "When a bar fills, it bursts bright and drains away quickly instead of vanishing.");
            page.Section("Player");
            // Fall damage is stored and shown as a percent from 0 to 100 of the game's value; null
            // means the row is not tied to any other setting.
            page.Slider(FallDamage.Percent, "Fall damage", "How much fall damage you take, as a share of the game's.", 0f, 100f, v => string.Format("{0:0}%", v), null, false);
            // HardDeath adds its own rows at the end of the page.
            HardDeath.Rows(page);
        }

        // Hover text for the difficulty tiers: grey label/value pairs.
        private static string Tip(Difficulty.Tier tier)
        {
            // Each pair begins on a new line, with the label greyed by a Unity rich-text colour
            // tag.
            string L(string label, string value) => "\n<color=#8a8478>" + label + "</color>  " + value;
            switch (tier)
            {
                case Difficulty.Tier.Story:
                    return "For the story and exploring: enemies are weak and you heal on your own.\n"
                        + L("Enemy health", "75%") + L("Enemy damage", "50%") + L("Your damage", "150%") + L("Enemy stars", "half as often")
                        + L("Health regen", "on") + L("Eitr regen", "on") + L("Vanilla meads", "on");
                case Difficulty.Tier.Easy:
                    return "Normal fights, a little forgiveness: eitr refills and meads are allowed.\n"
                        + L("Enemies", "100%") + L("Your damage", "100%")
                        + L("Health regen", "off (flask only)") + L("Eitr regen", "on") + L("Vanilla meads", "on");
                case Difficulty.Tier.Normal:
                    return "The intended Runeheim game: the flasks are your only healing.\n"
                        + L("Enemies", "100%") + L("Your damage", "100%")
                        + L("Health regen", "off") + L("Eitr regen", "off") + L("Vanilla meads", "off");
                case Difficulty.Tier.Hard:
                    return "Enemies are tougher, faster and hit much harder.\n"
                        + L("Enemy health", "150%") + L("Enemy damage", "140%") + L("Your damage", "85%") + L("Enemy speed and size", "+10%")
                        + L("Enemy stars", "1.5x as often")
                        + L("Health regen", "off") + L("Eitr regen", "off") + L("Vanilla meads", "off");
                case Difficulty.Tier.Nightmare:
                    return "Every fight can kill you. No building graces: find them.\n"
                        + L("Enemy health", "200%") + L("Enemy damage", "175%") + L("Your damage", "70%") + L("Enemy speed and size", "+20%")
                        + L("Enemy stars", "2x as often")
                        + L("Health regen", "off") + L("Eitr regen", "off") + L("Vanilla meads", "off");
                case Difficulty.Tier.Custom:
                    return "Set every value yourself with the settings below this row (admins).";
                case Difficulty.Tier.Off:
                    // The Off tier's hover text.
                    return "Runeheim leaves combat to the world's own modifiers (chosen when the world was made).\nRegen, meads and built graces follow the Custom settings.";
                default:
                    // Any tier not listed above gets no hover text.
                    return null;
            }
        }
    }
}
