/*
 * These tests check the handover between IxleVik and the Eldenheim plugin. Boot loads Eldenheim's
 * plugin ahead of IxleVik's own boot. The tests then check which side's patches, lock-on and
 * backstep are live, and which "Combat style:" log line each change writes. They also check that
 * Eldenheim's weapon classes and roll load follow IxleVik's settings. At run time, switching
 * Eldenheim's Enabled setting or IxleVik's combat style must flip EldenheimCompat.Active exactly
 * once and clear the states only the other side owns.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>With Eldenheim present, IxleVik hands it the combat it covers.</summary>
    public class EldenheimTests
    {
        /// <summary>
        /// Config text that turns on Souls Combat Only, used to show that the off hand is handed
        /// over in that mode too.
        /// </summary>
        private const string CombatOnly = "[Systems]\nSouls Combat Only = true\n";

        /// <summary>Eldenheim loaded before IxleVik, as the chain loader orders a soft dependency.</summary>
        private static void Boot(string cfg = null)
        {
            // Clears the controller kept from an earlier test, so Controller.Local is only set
            // again once World creates a player, which the roll-load test then reads.
            Eldenheim.Controller.Local = null;
            // The before callback runs ahead of IxleVik's start, so IxleVik sees Eldenheim already
            // loaded when it decides its combat.
            Host.Boot(cfg, before: () => Chainloader.Load(typeof(Eldenheim.Plugin), new GameObject("Eldenheim")));
        }

        // Runeheim's backstep is an overlap patch: on the game's roll only while Eldenheim isn't running.
        private static bool Backstep() => Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Dodge"))?.Prefixes
            .Any(p => p.PatchMethod.DeclaringType.Name == "BackstepPatch") == true;

        /// <summary>
        /// Builds a bare Swords item of the given type. A new GameObject with the prefab name
        /// stands as its drop prefab, so name-based class lookups see it; null leaves the item with
        /// no prefab.
        /// </summary>
        private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, string prefab = null, string anim = "swing_longsword")
        {
            var i = new ItemDrop.ItemData { m_dropPrefab = prefab != null ? new GameObject(prefab) : null };
            i.m_shared.m_itemType = type;
            i.m_shared.m_skillType = Skills.SkillType.Swords;
            i.m_shared.m_attack.m_attackAnimation = anim;
            return i;
        }

        [Fact]
        public void EldenheimTakesTheCombatItCovers()
        {
            Boot();
            Assert.True(EldenheimCompat.Installed);
            Assert.True(EldenheimCompat.Active);
            Assert.Contains("Combat style: Elden Ring (plus the Runeheim combat it does not cover)", Host.Log);
            // While Eldenheim runs, IxleVik's lock-on is refused and its backstep prefix is absent
            // from Dodge.
            Assert.False(LockOn.Allowed);
            Assert.False(Backstep());
            // what it doesn't cover stays: Elden Ring damage's armour rule
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor))).Prefixes, p => p.owner == Plugin.Guid + ".combat");
            // The style's display name is tagged with Eldenheim only while it is active.
            Assert.Equal("Elden Ring (Eldenheim)", EldenheimCompat.Pretty(CombatStyle.EldenRing));
        }

        [Fact]
        public void WithoutEldenheimNothingOfItRuns()
        {
            Host.Boot();
            Host.World();
            Host.Tick(2);
            Assert.False(EldenheimCompat.Installed);
            Assert.False(EldenheimCompat.Active);
            // No log line may mention Eldenheim or a failure when the plugin is absent.
            Assert.DoesNotContain(Host.Log, l => l.Contains("Eldenheim") || l.Contains("failed"));
            Assert.True(LockOn.Allowed);
            Assert.True(Backstep());
            Assert.Equal("Elden Ring", EldenheimCompat.Pretty(CombatStyle.EldenRing));
        }

        [Fact]
        public void EachListedWeaponPlaysItsChosenMoveset()
        {
            Boot();
            Host.World();
            var sword = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, "SwordIron");
            // the shown name maps to Eldenheim's; Default keeps Eldenheim's class for the type
            Assert.Equal("Inseparable Sword", Eldenheim.Controller.ClassOf(Item(ItemDrop.ItemData.ItemType.TwoHandedWeapon, "THSwordGold")));
            Assert.Equal("Longsword", Eldenheim.Controller.ClassOf(sword));
            // The Iron Sword row on the moveset page is the setting under test. SetI(3) picks its
            // fourth option, which changes the class and raises MovesetVersion by one. Reset
            // returns the row to Default, so Eldenheim's own class for the type comes back.
            var row = RhSettings.Pages["rs_eldenheim_movesets"].Rows.First(r => r.Title == "Iron Sword");
            int version = Eldenheim.Settings.MovesetVersion;
            row.SetI(3);
            Assert.Equal("Carian Knight's Sword", Eldenheim.Controller.ClassOf(sword));
            Assert.Equal(version + 1, Eldenheim.Settings.MovesetVersion);
            row.Reset();
            Assert.Equal("Longsword", Eldenheim.Controller.ClassOf(sword));
            // another mod's weapon with its own attack animation keeps it until "Other mods weapons" is on
            var modded = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, "ModBlade", "modblade_slash");
            // Null means Eldenheim gives this weapon no class, so it keeps its own attack
            // animation.
            Assert.Null(Eldenheim.Controller.ClassOf(modded));
            Host.Set("Eldenheim movesets", "Other mods weapons", "true");
            Assert.Equal("Longsword", Eldenheim.Controller.ClassOf(modded));
            // torches and items without a prefab keep Eldenheim's answer
            Assert.Equal("Longsword", Eldenheim.Controller.ClassOf(Item(ItemDrop.ItemData.ItemType.Torch, "THSwordGold")));
            Assert.Equal("Longsword", Eldenheim.Controller.ClassOf(Item(ItemDrop.ItemData.ItemType.TwoHandedWeapon)));
        }

        [Theory]
        [InlineData(0.1f, Eldenheim.Sim.LoadKind.Light, "Light")]
        [InlineData(0.5f, Eldenheim.Sim.LoadKind.Medium, "Medium")]
        [InlineData(1.5f, Eldenheim.Sim.LoadKind.Heavy, "Overloaded")]
        public void RollLoadFollowsTheEquipLoadClass(float share, Eldenheim.Sim.LoadKind want, string name)
        {
            Boot();
            var p = Host.World();
            var armour = Item(ItemDrop.ItemData.ItemType.Chest);
            // The armour's weight is the given share of the maximum carry weight: 0.1, 0.5 or 1.5
            // of it.
            armour.m_shared.m_weight = p.GetMaxCarryWeight() * share;
            armour.m_equipped = true;
            p.GetInventory().AddItem(armour);
            Host.Tick();
            var sim = Eldenheim.Controller.Local.Sim;
            // Load is first set to a different kind, so the assert after the tick proves the tick
            // wrote the class and that it was not already there.
            sim.Load = want == Eldenheim.Sim.LoadKind.Medium ? Eldenheim.Sim.LoadKind.Light : Eldenheim.Sim.LoadKind.Medium;
            Host.Tick();
            Assert.Equal(want, sim.Load);
            Assert.Contains("Eldenheim roll load: " + name, Host.Log);
            // Eldenheim's step would end the sit of a grace rest; the emote patch holds it
            p.m_sitting = true;
            Host.Tick();
            Assert.True(p.IsSitting());
        }

        [Fact]
        public void EldenheimStoppingGivesTheCombatBack()
        {
            Boot();
            var p = Host.World();
            // The log is cleared so the count of style lines below covers only the stop and the
            // restart.
            Host.Log.Clear();
            Eldenheim.Settings.Enabled.Value = false; // Eldenheim's own switch
            Assert.False(EldenheimCompat.Active);
            Assert.Contains("Combat style: IxleVik (Elden Ring engine waiting for its data)", Host.Log);
            Assert.True(LockOn.Allowed);
            Assert.True(Backstep());
            // coming back ends the Runeheim side's states: lock-on target and off-hand weapon
            LockOn.Target = p;
            var off = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            p.m_leftItem = off;
            Eldenheim.Settings.Enabled.Value = true;
            Assert.Null(LockOn.Target);
            Assert.Null(p.m_leftItem);
            Assert.False(Backstep());
            // Exactly two style lines are written: one when Eldenheim stops and one when it comes
            // back.
            Assert.Equal(2, Host.Log.Count(l => l.StartsWith("Combat style: ")));
        }

        [Fact]
        public void CombatOnlyHandsOverTheOffHandToo()
        {
            Boot(CombatOnly);
            var p = Host.World();
            Assert.True(EldenheimCompat.Active);
            Eldenheim.Settings.Enabled.Value = false;
            Assert.False(EldenheimCompat.Active);
            p.m_leftItem = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Eldenheim.Settings.Enabled.Value = true;
            // Even in combat-only mode, the off-hand weapon is taken away when Eldenheim resumes.
            Assert.Null(p.m_leftItem);
        }

        [Theory]
        [InlineData("EldenRing", true)]
        [InlineData("IxleVik", false)]
        [InlineData("GoosCombatOverhaul", false)]
        public void OnlyTheEldenRingStyleRunsEldenheim(string style, bool runs)
        {
            // The config sets the combat style at boot, so Active and Eldenheim's Enabled value
            // must match it from the start.
            Boot("[Combat]\nStyle revision = 1\nCombat style = " + style + "\n");
            Assert.Equal(runs, EldenheimCompat.Active);
            Assert.Equal(runs, Eldenheim.Settings.Enabled.Value);
            // a live switch hands the new style over once, without a second re-patch from Changed
            Host.Log.Clear();
            // Switches to the opposite style while running; only one style line may follow.
            Host.Set("Combat", "Combat style", runs ? "IxleVik" : "EldenRing");
            Assert.Equal(!runs, EldenheimCompat.Active);
            Assert.Equal(!runs, Eldenheim.Settings.Enabled.Value);
            Assert.Single(Host.Log, l => l.StartsWith("Combat style: "));
            Assert.Contains("Eldenheim " + (runs ? "stands down (IxleVik)." : "runs the combat (Elden Ring (Eldenheim))."), Host.Log);
        }
    }
}
