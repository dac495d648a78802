/*
 * These tests check that each bought craft skill, the Dexterity and Arcane stats, the vanilla
 * skill lock and the drink slow change numbers the game itself reports. Per-point percentages are
 * set through Host.Set to 100 or 0, so each chance effect is either certain or absent after one
 * point. Points are bought on the level screen with Buy. The tests then act through the
 * CraftRuneTests helpers and read back inventories, drops on the ground, stamina, food time, noise
 * and velocity.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static IxleVik.Tests.CraftRuneTests;
using Object = UnityEngine.Object;

namespace IxleVik.Tests
{
    /// <summary>Craft skills, Dexterity and Arcane, the vanilla skill lock and the drink slow act in the game.</summary>
    public class CraftSkillTests
    {
        /// <summary>
        /// Spawned copies carry the prefab name followed by a parenthesis, so this match leaves out
        /// other prefabs whose names only begin with the same text; the stacks of all matching
        /// drops are summed.
        /// </summary>
        private static int Dropped(string prefab) =>
            Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith(prefab + "(")).Sum(d => d.m_itemData.m_stack);

        private static int Held(Player p, string name) => p.GetInventory().CountItems(name);

        /// <summary>
        /// Runs a console command that grants runes, opens the level screen, switches page if one
        /// is given, and presses + once for each listed row (a row listed twice gets two points),
        /// then confirms.
        /// </summary>
        private static void Buy(string runes, string page, params int[] rows)
        {
            CharacterTests.Run(runes);
            LevelScreen.Open();
            if (page != null) CharacterTests.Click(page);
            foreach (int row in rows) CharacterTests.Click("+", row);
            CharacterTests.Click("Confirm");
        }

        private static void Kill(Character c, Character by)
        {
            var hit = new HitData { m_damage = { m_slash = 1000f } };
            hit.SetAttacker(by);
            c.Damage(hit);
        }

        [Fact]
        public void EachCraftSkillChangesItsNumberInTheGame()
        {
            var p = Start();
            foreach (var k in new[] { "Crafting: refund chance", "Crafting: speed", "Building: refund chance", "Hunting: extra loot chance", "Cooking: double cook chance", "Farming: extra harvest chance" })
                Host.Set("Craft skills", k + " % per point", "100");
            // Luck is 0 here so the first drop counts are not raised by it; it is turned up later
            // for the blueberry check alone.
            Host.Set("Craft skills", "Luck: extra drop chance % per point", "0");
            // Rows 0 to 6 get one point each, which at 100% per point makes every chance skill
            // certain.
            Buy("craftrunes 5000", "Craft Skills", 0, 1, 2, 3, 4, 5, 6);
            Assert.Equal(305f, p.GetMaxCarryWeight());

            Give(p, "Raspberry", 8);
            Give(p, "Blueberries", 6);
            Spawn<CraftingStation>("piece_cauldron").Interact(p, false, false);
            InventoryGui.instance.SetRecipe(0, false);
            InventoryGui.instance.OnCraftPressed();
            Host.Tick(55);                                                  // twice as fast: 1 s
            // The player holds eight jams where the recipe makes four, and still has every berry:
            // all eight raspberries and six blueberries came back.
            Assert.Equal((8, 8, 6), (Held(p, "$item_queensjam"), Held(p, "$item_raspberries"), Held(p, "$item_blueberries")));
            p.ConsumeItem(p.GetInventory(), p.GetInventory().GetItem("$item_queensjam"));
            // The jam eaten lasts 1200 s × 1.01, one percent longer.
            Assert.Equal(1200f * 1.01f, p.m_foods[0].m_time, 2);

            p.m_staminaRegen = 0f;                                          // only the uses count
            float stamina = p.GetStamina();
            Place(p, "Hoe", "path");
            Give(p, "Wood", 2);
            Place(p, "Hammer", "woodwall");
            Assert.Equal(2 * 5f * 0.99f, stamina - p.GetStamina(), 3);      // hoe and hammer, 1% less each
            Assert.Equal(2, Held(p, "$item_wood"));                         // the wall's wood came back

            stamina = p.GetStamina();
            // Only the run flag is set, with forward movement, for 50 ticks.
            p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
            Host.Tick(50);
            Assert.Equal(10f * 0.992f, stamina - p.GetStamina(), 2);        // a second's run
            // The noise range is 30 lowered by one percent.
            Assert.Equal(30f * 0.99f, p.GetNoiseRange(), 3);

            Kill(Spawn<Character>("Boar"), p);
            Spawn<Pickable>("RaspberryBush").Interact(p, false, false);
            // The boar's meat and scraps and the bush's raspberries each come to 2, from the
            // hunting and farming chances.
            Assert.Equal((2, 2, 2), (Dropped("RawMeat"), Dropped("LeatherScraps"), Dropped("Raspberry")));
            Host.Set("Craft skills", "Luck: extra drop chance % per point", "100");
            Spawn<Pickable>("BlueberryBush").Interact(p, false, false);
            Assert.Equal(4, Dropped("Blueberries"));                        // one more, then twice
        }

        [Fact]
        public void DexterityQuickensItsWeaponsAndArcaneAddsLootToKills()
        {
            var p = Start();
            Host.Set("Stats", "Dexterity: attack speed % per point", "100");
            Host.Set("Stats", "Arcane: extra loot chance % per point", "100");
            // Row 4 and row 6 of the stats page each get one point.
            Buy("runes 1000", null, 4, 6);
            foreach (var (weapon, swinging) in new[] { ("SwordBronze", false), ("Club", true), (SoulsWeapons.GraftedGreatsword, false) })
            {
                p.EquipItem(Give(p, weapon));
                p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false, false);
                // After 26 ticks, about half a second, the bronze sword and the greatsword have
                // finished their swing while the club is still in it.
                Host.Tick(26);
                Assert.Equal(swinging, p.InAttack());                       // Dexterity 11 at 100% a point: done in half a second
                // The extra ticks let any attack still running end before the next weapon is
                // equipped.
                Host.Tick(30);
            }
            Kill(Spawn<Character>("Greydwarf"), p);
            Kill(Spawn<Character>("Greydwarf", 3f), Spawn<Character>("Wolf", 5f));
            // The Greydwarf the player kills drops 2 resin and the one the wolf kills drops 1, so
            // the Arcane extra applies only to the player's kills.
            Assert.Equal(2 + 1, Dropped("Resin"));
        }

        [Fact]
        public void ASwingRefusedForWantOfStaminaLeavesTheAnimationAt1()
        {
            var p = Start();
            Buy("runes 1000", null, 4);
            p.EquipItem(Give(p, "SwordBronze"));
            // Stamina is emptied first, so the attack input is refused.
            p.UseStamina(p.GetStamina());
            p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false, false);
            Assert.False(p.InAttack());
            // After a refused swing the animator speed is left at its normal 1, not at an
            // attack-speed value.
            Assert.Equal(1f, p.m_zanim.m_speed);
        }

        [Fact]
        public void DisabledVanillaSkillsStayLockedThroughHitsAndDeath()
        {
            var p = Start();
            var skills = p.GetSkills();
            var foe = Spawn<Character>("Greydwarf");
            foe.SetMaxHealth(1000f);
            foe.SetHealth(1000f);
            p.EquipItem(Give(p, "SwordBronze"));
            Host.Set("Vanilla skills", "Disable vanilla skills", "false");
            Swing(p);
            // With the skills enabled, a swing leaves Swords at level 1.
            Assert.Equal(1f, skills.GetSkillLevel(Skills.SkillType.Swords));
            Host.Set("Vanilla skills", "Disable vanilla skills", "true");
            Host.Set("Vanilla skills", "Locked skill level", "30");
            // The inventory is shown again so the skills button reflects the new setting before it
            // is checked.
            InventoryGui.instance.Show(null);
            Assert.False(InventoryGui.instance.m_skillsButton.gameObject.activeSelf);
            Swing(p);
            Swing(p);
            Kill(p, foe);
            // While locked, the level reads as the lock value, 30, through hits and the player's
            // death.
            Assert.Equal(30f, skills.GetSkillLevel(Skills.SkillType.Swords));
            Host.Set("Vanilla skills", "Disable vanilla skills", "false");
            Assert.Equal(1f, skills.GetSkillLevel(Skills.SkillType.Swords));   // no XP and no loss while locked
            InventoryGui.instance.Show(null);
            Assert.True(InventoryGui.instance.m_skillsButton.gameObject.activeSelf);
        }

        [Fact]
        public void DrinkingSlowsThePlayerUntilTheDrinkLands()
        {
            var p = Start();
            Host.Set("Flasks", "Flask system", "true");
            // The player moves at 10 before drinking, 5 during the drink and 10 again after 35
            // ticks, when Flask.Drinking is false.
            p.m_moveDir = Vector3.forward;
            Host.Tick();
            Assert.Equal(10f, p.GetVelocity().magnitude, 3);
            // The Mouse4 press is held for one tick, long enough to start a drink.
            Input.Press(KeyCode.Mouse4);
            Host.Tick();
            Input.Release(KeyCode.Mouse4);
            Assert.Equal(5f, p.GetVelocity().magnitude, 3);
            Host.Tick(35);
            Assert.False(Flask.Drinking);
            Assert.Equal(10f, p.GetVelocity().magnitude, 3);
        }
    }
}
