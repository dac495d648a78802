/*
 * These tests check the craft rune economy from start to end. Each test boots the host and builds
 * a world. Earned then reads SoulsData.CraftRunes before and after a single action, so each
 * assertion sees only what that one action paid. Start, Spawn, Give, Craft, Place and Swing drive
 * the game the way a player would: opening stations, pressing keys and ticking frames. The later
 * theories call CraftEarning's bonus and scale functions directly. Spawn places objects relative
 * to Player.m_localPlayer, so Start must run before it. Settings are changed with Host.Set after
 * booting and before the action they should affect.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace IxleVik.Tests
{
    /// <summary>Craft runes are earned in play.</summary>
    public class CraftRuneTests
    {
        /// <summary>
        /// Boots with an optional config text, creates the world and its player, then ticks once so
        /// the player is in place before anything is spawned near it; calling it again reboots, as
        /// the combat-only case does.
        /// </summary>
        internal static Player Start(string cfg = null)
        {
            Host.Boot(cfg);
            var p = Host.World();
            Host.Tick();
            return p;
        }

        /// <summary>A copy of a vanilla prefab in front of the local player.</summary>
        internal static T Spawn<T>(string prefab, float ahead = 1.5f) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Player.m_localPlayer.transform.position + Vector3.forward * ahead, Quaternion.identity).GetComponent<T>();

        /// <summary>
        /// Adds n items at quality 1 and returns the added item data, so a caller can equip it
        /// straight away, as Place and the axe and pickaxe steps do.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player p, string item, int n = 1) => p.GetInventory().AddItem(item, n, 1, 0, 0L, "");

        /// <summary>
        /// Returns a difference, not the total, so runes paid by earlier steps of the same test do
        /// not count; a spend inside the action would show as a negative result.
        /// </summary>
        internal static long Earned(Action act)
        {
            long before = SoulsData.CraftRunes;
            act();
            return SoulsData.CraftRunes - before;
        }

        /// <summary>
        /// Picks recipe index in the open station's list and presses craft; 105 ticks is a little
        /// over two seconds at the 50 ticks a second the run and swing steps assume, enough for the
        /// craft to finish.
        /// </summary>
        internal static void Craft(int index)
        {
            InventoryGui.instance.SetRecipe(index, false);
            InventoryGui.instance.OnCraftPressed();
            Host.Tick(105);
        }

        /// <summary>The tool in hand, its piece picked from the menu, the attack key.</summary>
        internal static void Place(Player p, string tool, string piece)
        {
            var item = Give(p, tool);
            p.EquipItem(item);
            item.m_shared.m_buildPieces.SetSelected(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>());
            // The button is held for a single tick and then released, so each call places one
            // piece.
            Input.Press(KeyCode.Mouse0);
            Host.Tick();
            Input.Release(KeyCode.Mouse0);
        }

        internal static void Swing(Player p)
        {
            // Zero movement with the first two control flags set, held for 50 ticks so one swing
            // can land and pay before the next call.
            p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false, false);
            Host.Tick(50);
        }

        [Fact]
        public void CraftingUpgradingCookingBuildingAndSmeltingPayAndTheRunesSpend()
        {
            // The rune totals add up: 18 + 30 + 32 + 6 + 3 + 6 + 6 + 6 = 107, the number the level
            // screen must show at the end. The jam line works out to 4 × 6 × 54 / 40 = 32.4, and
            // 32 is paid.
            var p = Start();
            foreach (var (item, n) in new[] { ("Bronze", 12), ("Wood", 5), ("RawMeat", 1), ("Raspberry", 8), ("Blueberries", 6), ("CopperOre", 1) }) Give(p, item, n);
            Spawn<CraftingStation>("forge").Interact(p, false, false);
            Assert.Equal(18, Earned(() => Craft(0)));                       // 9 x (1 + bronze's tier 1)
            InventoryGui.instance.OnTabUpgradePressed();
            Assert.Equal(30, Earned(() => Craft(0)));                       // 15 x 2
            Assert.Equal(2, p.GetInventory().GetItem("$item_sword_bronze").m_quality);
            Spawn<CraftingStation>("piece_cauldron").Interact(p, false, false);
            Assert.Equal(32, Earned(() => Craft(0)));                       // four queen's jams: 4 x 6 x 54 / 40
            var cooking = Spawn<CookingStation>("piece_cookingstation", 3f);
            cooking.Interact(p, false, false);
            // The first Interact puts the raw meat on; 1260 ticks let it cook, so the second
            // Interact takes off cooked meat and is paid for it.
            Host.Tick(1260);
            Assert.Equal(6, Earned(() => cooking.Interact(p, false, false)));   // cooked meat: 40 / 40, x1
            Assert.Equal(3, Earned(() => Place(p, "Hammer", "woodwall")));
            foreach (var (item, n) in new[] { ("FineWood", 40), ("GreydwarfEye", 20), ("SurtlingCore", 4) }) Give(p, item, n);
            Assert.Equal(6, Earned(() => Place(p, "Hammer", "portal_wood")));     // its materials' tier 1, in the Meadows
            // Moved to z 1500 to show that the portal pays the same in another biome, because its
            // materials are listed with a tier.
            p.transform.position = new Vector3(0f, 30f, 1500f);
            Assert.Equal(6, Earned(() => Place(p, "Hammer", "portal_wood")));     // and in the Black Forest
            p.transform.position = Vector3.zero;
            Assert.Equal(6, Earned(() => Spawn<Smelter>("smelter", 5f).m_addOreSwitch.Interact(p, false, false)));   // 3 x (1 + copper's tier 1)

            LevelScreen.Open();
            CharacterTests.Click("Craft Skills");
            Assert.True(CharacterTests.Shows("Craft runes held   107"));
            // One point on row 0 spends 50 runes, taking the 107 held down to 57.
            CharacterTests.Click("+", 0);
            CharacterTests.Click("Confirm");
            Assert.Equal(57, SoulsData.CraftRunes);
        }

        [Fact]
        public void GatheringForagingFishingTreasureHuntingAndExploringPay()
        {
            var p = Start();
            // Five map pixels per rune makes the exploration arithmetic small enough to trace
            // below.
            Host.Set("Craft runes earned", "Exploring: map pixels per rune", "5");
            p.transform.position = new Vector3(0f, 30f, 3000f);
            Assert.Equal(3, Earned(() => Host.Tick(100)));                  // 13 new pixels x 1.3 (3000 m) / 5, 0.38 left over
            p.transform.position = Vector3.zero;
            // 13 pixels × 1.0 / 5 = 2.6, plus the 0.38 carried over, makes 2.98, so 2 runes are
            // paid and 0.98 is kept.
            Assert.Equal(2, Earned(() => Host.Tick(110)));                  // 13 more at the centre, with what was left
            p.EquipItem(Give(p, "AxeBronze"));
            // Every hit on the tree pays 3. The hit that fells it adds 15 for the log, and so does
            // the hit that splits the log.
            Spawn<TreeBase>("Beech1");
            Assert.Equal(3, Earned(() => Swing(p)));
            Assert.Equal(3 + 15, Earned(() => Swing(p)));                   // it falls and leaves its log
            Assert.Equal(3, Earned(() => Swing(p)));
            Assert.Equal(3 + 15, Earned(() => Swing(p)));                   // the log splits
            Spawn<Character>("Boar");
            Assert.Equal(6, Earned(() => Swing(p)));                        // 10 health x 0.6
            Spawn<Character>("Greydwarf").SetHealth(1f);
            Assert.Equal(0, Earned(() => Swing(p)));                        // a monster
            p.EquipItem(Give(p, "PickaxeAntler"));
            // Stamina is topped up so both pickaxe swings go through: at tier 2, each hit pays 3 ×
            // 3 = 9 and the break adds 15 × 3 = 45.
            p.AddStamina(75f);
            Spawn<MineRock>("rock4_copper");
            Assert.Equal(9 + 9 + 45, Earned(() => { Swing(p); Swing(p); })); // tier 2: x3

            var bush = Spawn<Pickable>("RaspberryBush");
            Assert.Equal(3, Earned(() => bush.Interact(p, false, false)));
            // A bush already picked gives nothing, and it pays nothing.
            Assert.Equal(0, Earned(() => bush.Interact(p, false, false)));
            Assert.Equal(15, Earned(() => Spawn<Pickable>("Pickable_Barley").Interact(p, false, false)));   // a Plains crop: 3 x 5
            Assert.Equal(30, Earned(() => Spawn<Fish>("Fish2").Interact(p, false, false)));                 // pike: 15 x 2
            var chest = Spawn<Container>("TreasureChest_meadows");
            Assert.Equal(30, Earned(() => chest.Interact(p, false, false)));
            Assert.Equal(0, Earned(() => chest.Interact(p, false, false)));

            var hive = Spawn<Beehive>("Beehive");
            Assert.Equal(0, Earned(() => hive.Interact(p, false, false)));  // no honey yet
            // Advancing Time.time by 2400 s lets the hive fill, so the next Interact takes honey
            // and is paid.
            Time.time += 2400f;
            Assert.Equal(3, Earned(() => hive.Interact(p, false, false)));
            p.transform.position = new Vector3(0f, 30f, 1500f);
            var sap = Spawn<SapCollector>("piece_sapcollector");
            Time.time += 2400f;
            Assert.Equal(6, Earned(() => sap.Interact(p, false, false)));   // in the Black Forest: 3 x 2
        }

        [Fact]
        public void NothingIsPaidToOthersToCreaturesKillsOrUnderCombatOnly()
        {
            var p = Start();
            // A second Player copy stands for someone other than the local player; picking by it
            // must not pay the local count.
            var other = Object.Instantiate(p);
            // The boar is hurt by a Greydwarf, not by the player, so the creature's damage must
            // not pay.
            var hit = new HitData { m_damage = { m_slash = 100f } };
            hit.SetAttacker(Spawn<Character>("Greydwarf", 5f));
            Assert.Equal(0, Earned(() =>
            {
                Spawn<Pickable>("RaspberryBush").Interact(other, false, false);
                Spawn<Character>("Boar").Damage(hit);
            }));
            Start("[Systems]\nSouls Combat Only = true\n");
            Spawn<Pickable>("RaspberryBush").Interact(Player.m_localPlayer, false, false);
            // The check is on the absolute total, so it also relies on the reboot in Start leaving
            // the count at zero.
            Assert.Equal(0, SoulsData.CraftRunes);
        }

        [Theory]
        [InlineData("Bronze", 0f, 2f)]          // listed: tier 1
        [InlineData("Barley", 0f, 5f)]          // a Plains crop wherever it grows
        [InlineData("QueensJam", 4500f, 5f)]    // not listed: the biome you are in, the Plains
        public void MaterialsCountByTheirTierOrTheBiome(string material, float x, float bonus)
        {
            // The position is set on x because, for a material with no listed tier, the bonus
            // comes from the biome at the player's spot, which is the Plains at x 4500.
            Start().transform.position = new Vector3(x, 30f, 0f);
            var needs = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(material).GetComponent<ItemDrop>() } };
            Assert.Equal(bonus, CraftEarning.MaterialBonus(needs));
        }

        [Fact]
        public void FishOffTheListTakeTheSettingsTiers() =>
            Assert.Equal(7, CraftEarning.FishTier(new ItemDrop.ItemData { m_shared = { m_name = "$animal_northernsalmon" } }));

        [Theory]
        [InlineData(30f, 20f, 40f, 1.25f)]      // the setting's example
        [InlineData(10f, 10f, 40f, 1f)]         // never below x1
        [InlineData(60f, 60f, 0f, 1f)]          // 0: no scaling
        public void FoodScalesFromTheReferenceNeverBelowOne(float hp, float stamina, float reference, float scale)
        {
            Host.Boot();
            // The invariant culture keeps "40" in a form the setting parses whatever the machine's
            // locale.
            Host.Set("Craft runes earned", "Cooking: food value for x1", reference.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // (30 + 20) / 40 = 1.25; in the second case (10 + 10) / 40 = 0.5 is raised to 1; a
            // reference of 0 turns scaling off.
            Assert.Equal(scale, CraftEarning.FoodScale(new ItemDrop.ItemData.SharedData { m_food = hp, m_foodStamina = stamina }), 4);
        }

        [Theory]
        [InlineData(3000f, 0.3f)]
        [InlineData(25000f, 1f)]                // capped at 100%
        public void TheDistanceBonusGrowsToItsCap(float z, float bonus)
        {
            Host.Boot();
            // 3000 m gives 0.3. At that rate 25000 m would give 2.5, so the result shows the cap
            // of 1.
            Assert.Equal(bonus, CraftEarning.DistanceBonus(new Vector3(0f, 0f, z)), 4);
        }

        [Fact]
        public void ExploredPixelsCarryTheirRemainder()
        {
            Start();
            // At the centre, 30 pixels against 20 per rune pays 1 rune and keeps 10; the next 10
            // complete another 20.
            Assert.Equal(1, Earned(() => CraftEarning.Explored(30, Vector3.zero)));
            Assert.Equal(1, Earned(() => CraftEarning.Explored(10, Vector3.zero)));
            Assert.Equal(0, Earned(() => CraftEarning.Explored(12, new Vector3(5000f, 0f, 0f))));   // 12 x 1.5 = 18 of 20
            // 2 × 1.5 = 3 added to the 18 carried makes 21, which pays 1 rune and keeps 1.
            Assert.Equal(1, Earned(() => CraftEarning.Explored(2, new Vector3(5000f, 0f, 0f))));
        }
    }
}
