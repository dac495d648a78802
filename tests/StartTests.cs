/*
 * Checks plug-in start-up. Full mode must write its config sections, register its status effect
 * and console commands, log its load line and apply Harmony patches, including the combat prefix
 * owned by Plugin.Guid + ".combat". Other tests make one patch class fail through a prefix on
 * Harmony's PatchClassProcessor.Patch, boot in combat-only mode from config text or from another
 * plug-in's presence, switch the combat style at run time, and run config migrations. Host.Boot
 * takes optional config text, a before callback that runs ahead of loading, and keep, which boots
 * again on the config file as it stands.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The plug-in loads in the stand-in host.</summary>
    public class StartTests
    {
        [Fact]
        public void FullModeBindsRegistersAndPatches()
        {
            Host.Boot();
            var cfg = File.ReadAllText(Host.ConfigPath);
            // Every section header must appear in the written config file.
            foreach (var section in new[] { "[Flask]", "[Status buildup]", "[Combat]", "[Systems]", "[Combat (Elden Ring) 2]", "[1 - General]", "[Difficulty]" })
                Assert.Contains(section, cfg);
            Assert.Contains(Jotunn.Managers.ItemManager.Instance.StatusEffects, e => e.StatusEffect.name == "SE_IxleVik");
            // The names are sorted before the comparison, so the order in which commands are
            // registered doesn't matter.
            Assert.Equal(new[] { "affinity", "craftrunes", "graces", "mimic", "runes", "spirit", "talisman" },
                Jotunn.Managers.CommandManager.Instance.CustomCommands.Select(c => c.Name).OrderBy(n => n));
            Assert.Contains("IxleVik 0.45.1 loaded.", Host.Log);
            Assert.Contains(Host.Log, l => l.StartsWith("Combat style: IxleVik (Elden Ring engine waiting for its data)"));
            // No patch may report a failure during a normal start.
            Assert.DoesNotContain(Host.Log, l => l.StartsWith("Patch ") && l.Contains("failed"));
            // a plain patch (ThrownSpears) and a combat one (EldenDamage's armour rule) are on
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemDrop), "DropItem")));
            // The combat prefix is recognised by its owner id, which sets it apart from the
            // plug-in's other patches.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor))).Prefixes, p => p.owner == Plugin.Guid + ".combat");
        }

        [Fact]
        public void ABrokenPatchIsLoggedAndSkipped()
        {
            // Harmony's own class processor throws for one patch class, as a missing target would.
            Host.Boot(before: () => new Harmony("tests").Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                prefix: new HarmonyMethod(typeof(StartTests), nameof(Break))));
            // The log names the nested patch class and says it was skipped.
            Assert.Contains(Host.Log, l => l.StartsWith("Patch IxleVik.ThrownSpears+DropPatch failed and was skipped"));
            // GetPatchInfo gives null for a method that has no patches, so the empty-array
            // fallback keeps Assert.Empty usable either way.
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemDrop), "DropItem"))?.Postfixes ?? (System.Collections.Generic.IEnumerable<Patch>)new Patch[0]);
            // Another patch on ItemDrop is still applied, so loading went on past the failed
            // class.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemDrop), "Awake")));
            Assert.Contains("IxleVik 0.45.1 loaded.", Host.Log);
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameter from the processor's containerType field;
        /// only the class named DropPatch throws, and every other class patches normally.
        /// </summary>
        private static void Break(System.Type ___containerType)
        {
            if (___containerType.Name == "DropPatch") throw new System.InvalidOperationException("no target");
        }

        [Fact]
        public void CombatOnlyTakesTheShortPath()
        {
            // Config text alone turns combat-only mode on for this boot.
            Host.Boot("[Systems]\nSouls Combat Only = true\n");
            Assert.Contains("IxleVik 0.45.1 loaded (Souls Combat Only).", Host.Log);
            // Combat-only mode registers no console commands and adds no combat prefix to the
            // armour step.
            Assert.Empty(Jotunn.Managers.CommandManager.Instance.CustomCommands);
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor)))?.Prefixes ?? (System.Collections.Generic.IEnumerable<Patch>)new Patch[0]);
        }

        [Fact]
        public void PathOfValheimanTurnsCombatOnlyOnOnce()
        {
            // Registers a plug-in entry with CombatOnly.PovGuid in the Chainloader's table, so the
            // plug-in sees it as installed.
            void Pov() => BepInEx.Bootstrap.Chainloader.PluginInfos[CombatOnly.PovGuid] =
                new BepInEx.PluginInfo { Metadata = new BepInEx.BepInPlugin(CombatOnly.PovGuid, "Path of Valheiman", "1.0") };
            Host.Boot(before: Pov);
            // That plug-in's presence alone switches combat-only mode on.
            Assert.True(CombatOnly.Active);
            Assert.Contains("IxleVik 0.45.1 loaded (Souls Combat Only).", Host.Log);
            // the user turns it off again: the next start keeps it off
            File.WriteAllText(Host.ConfigPath, File.ReadAllText(Host.ConfigPath).Replace("Souls Combat Only = true", "Souls Combat Only = false"));
            // The same plug-in is present again, but the user's false survives, so the automatic
            // switch happens only once.
            Host.Boot(keep: true, before: Pov);
            Assert.False(CombatOnly.Active);
            Assert.Contains("IxleVik 0.45.1 loaded.", Host.Log);
        }

        [Fact]
        public void StyleChangeRepatchesLive()
        {
            Host.Boot();
            var player = Host.World();
            // a hit's path: Character.Damage, then the armour step inside it
            var path = new[] { AccessTools.Method(typeof(Character), nameof(Character.Damage)), AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor)) };
            // Counts how many of the two hit methods carry a combat-owned prefix; the result is 0
            // or 2, never partial, in this test.
            int Combat() => path.Count(m => Harmony.GetPatchInfo(m)?.Prefixes.Any(p => p.owner == Plugin.Guid + ".combat") == true);
            // A lock-on target is set first so that the clearing caused by the style change can be
            // seen.
            LockOn.Target = player;
            // The change applies at once: both combat prefixes are removed and the lock-on target
            // is cleared.
            Host.Set("Combat", "Combat style", "GoosCombatOverhaul");
            Assert.Equal(0, Combat());
            Assert.Null(LockOn.Target);
            Assert.Contains(Host.Log, l => l.StartsWith("Combat style: Goo's Combat Overhaul"));
            // Switching back patches both methods again while the game runs.
            Host.Set("Combat", "Combat style", "EldenRing");
            Assert.Equal(2, Combat());
        }

        [Fact]
        public void MigrationsRunOncePerFileAndOrphansCarryOver()
        {
            // Old-style config: the former combat flag, a chip value of 0.07, an input section and
            // a visuals section that the current build no longer defines.
            Host.Boot("[Combat]\nRuneheim combat = false\n\n[Combat (Elden Ring) 2]\nChip damage: shields = 0.07\n\n" +
                      "[Input - Keyboard & Mouse]\nJump = <Keyboard>/space\n\n[8 - Visuals]\nSprintLean = 0.5\n");
            // The old combat flag set to false migrates to the other combat style.
            Assert.Equal(CombatStyle.GoosCombatOverhaul, Plugin.Combat.Value);
            // The migration replaces the old 0.07 chip value with 0.05.
            Assert.Equal(0.05f, CombatConfig.ShieldChip.Value);
            // The orphaned key binding is carried into the engine's keyboard settings.
            Assert.Equal("<Keyboard>/space", ErEngine.Settings.Keyboard["Jump"].Value);
            // The fractional 0.5 lean becomes 50 in the new setting.
            Assert.Equal(50, ErEngine.Settings.SprintLean.Value);
            // the revisions are written: a second start leaves values the user sets afterwards alone
            Host.Set("Combat", "Combat style", "IxleVik");
            Host.Set("Combat (Elden Ring) 2", "Chip damage: shields", "0.07");
            // The migrations already ran once for this file, so the values set after them survive
            // the second boot.
            Host.Boot(keep: true);
            Assert.Equal(CombatStyle.IxleVik, Plugin.Combat.Value);
            Assert.Equal(0.07f, CombatConfig.ShieldChip.Value);
        }
    }
}
