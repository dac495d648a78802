/*
 * Checks spirit summoning, talisman pouches and slots, and overflow drops by driving the plug-in
 * through a booted world. Each test boots fresh through Start. Purchases go through a trader
 * prefab instantiated on the spot, and the bought item is then used through CombatTests.Use, whose
 * result says whether the item was consumed. Chat text is read back through Hint, and level-screen
 * buttons are pressed with Click and checked with Shows, all brought in from CharacterTests by the
 * static using. The bell test moves Time.time forward by hand to step through a spirit's life and
 * then its cooldown.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static IxleVik.Tests.CharacterTests;

namespace IxleVik.Tests
{
    /// <summary>Spirits called with the Calling Bell, spirits and Talisman Pouches from traders, the level
    /// screen's slips, gifts that don't fit.</summary>
    public class SpiritsTests
    {
        /// <summary>
        /// Boots, builds the world and ticks once before anything goes into the bag; coins are
        /// added only for a positive amount, so the default leaves the purse empty.
        /// </summary>
        private static Player Start(int coins = 0)
        {
            Host.Boot();
            var p = Host.World();
            Host.Tick();
            if (coins > 0) p.GetInventory().AddItem("Coins", coins, 1, 0, 0L, "");
            return p;
        }

        /// <summary>Buys one from the trader and uses it; true when it was used up.</summary>
        private static bool BuyAndUse(Player p, string trader, string prefab)
        {
            // A new trader is made on every call, so each purchase sees the stock as the current
            // global keys and settings shape it.
            var store = Object.Instantiate(ZNetScene.instance.GetPrefab(trader)).GetComponent<Trader>();
            // First throws when the trader doesn't list the prefab, so a passing purchase also
            // proves the item is on sale.
            Assert.True(store.BuyItem(p, store.GetAvailableItems().First(t => t.m_prefab.name == prefab)));
            return CombatTests.Use(p, prefab);
        }

        /// <summary>Learns the first four talismans the way a player does: their scrolls, read.</summary>
        private static List<string> LearnFour(Player p)
        {
            // The command fills the bag with scrolls; the first four talismans that have a biome
            // pool are then read in the order Talismans.All gives, and the slot tests compare
            // against that order.
            Run("talisman all");
            var four = Talismans.All.Where(d => d.Pool != Heightmap.Biome.None).Take(4).ToList();
            foreach (var d in four) CombatTests.Use(p, TalismanScrolls.IdFor(d));
            return four.Select(d => d.Id).ToList();
        }

        /// <summary>
        /// The wolves spirit must bring three tamed allies and the mimic one, each named as the
        /// matching character.
        /// </summary>
        [Theory]
        [InlineData("Haldor", "wolves", "$enemy_wolf", 3)]
        [InlineData("Hildir", "mimic", "Mimic", 1)]
        public void BoughtSpiritAnswersTheBellForItsEitrLifeAndCooldown(string trader, string id, string name, int count)
        {
            var p = Start(9000);
            var def = Spirits.Find(id);
            ZoneSystem.instance.SetGlobalKey("hildir3");   // Hildir's three chests are back
            Assert.True(BuyAndUse(p, trader, "RS_Spirit_" + id));
            // A second copy is still bought, since BuyItem is asserted true, but using it is
            // refused and nothing is consumed.
            Assert.False(BuyAndUse(p, trader, "RS_Spirit_" + id));
            Assert.Equal("You already have the " + def.Name, Hint);
            p.GetInventory().AddItem(Spirits.Bell, 1, 1, 0, 0L, "");
            // The iron sword is wielded so that a summoned Humanoid can be checked for a copy of
            // it further down.
            p.EquipItem(p.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, ""));
            CombatTests.Use(p, Spirits.Bell);
            // Owning a spirit is not enough: until one is worn, the bell only reports that none
            // is.
            Assert.StartsWith("You wear no spirit", Hint);
            // Equipment page, Spirits tab, + to step to the owned spirit, then Confirm to keep it;
            // closing without Confirm would drop it, as a later test shows.
            LevelScreen.Open();
            Click("Equipment");
            Click("Spirits");
            Click("+");
            Click("Confirm");
            LevelScreen.Close();
            CombatTests.Use(p, Spirits.Bell);
            // With the spirit worn but no eitr to spend, the bell refuses on cost.
            Assert.StartsWith("Not enough eitr", Hint);

            // The tick lets the new base eitr take effect before the bar is topped up by 100.
            Host.Set("Stats", "Base eitr", "100");
            Host.Tick();
            p.AddEitr(100f);
            Assert.False(CombatTests.Use(p, Spirits.Bell));   // the bell stays
            var allies = Character.GetAllCharacters().Where(c => c.m_name == name).ToList();
            // Only tamed characters that are not hostile to the player count, and their number
            // must match the case's count.
            Assert.Equal(count, allies.Count(c => c.IsTamed() && !BaseAI.IsEnemy(p, c)));
            // The summon costs the spirit's Eitr value; with a cost of 30 the bar would read 70.
            Assert.Equal(100f - def.Eitr, p.GetEitr(), 0);
            // The pattern match applies only when the first ally is a Humanoid, and then it must
            // carry the iron sword the player holds.
            if (allies[0] is Humanoid mimic) Assert.Equal("$item_sword_iron", mimic.GetCurrentWeapon().m_shared.m_name);
            // The player jumps 20 m forward; after 150 ticks every ally must stand between 2.9 and
            // 3.5 m away, so they followed.
            p.TeleportTo(p.transform.position + Vector3.forward * 20f, p.transform.rotation, false);
            Host.Tick(150);
            Assert.All(allies, a => Assert.InRange(Vector3.Distance(a.transform.position, p.transform.position), 2.9f, 3.5f));

            float eitr = p.GetEitr();
            // Ringing again during the cooldown gives the countdown hint and takes no eitr.
            CombatTests.Use(p, Spirits.Bell);
            Assert.StartsWith("The " + def.Name + " answers again in", Hint);
            Assert.Equal(eitr, p.GetEitr());
            // Once the spirit's Life has passed, the next tick removes every summoned character of
            // that name.
            Time.time += def.Life;
            Host.Tick();
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.m_name == name);
            // Advances the rest of the cooldown, so the total elapsed time equals Cooldown; with a
            // life of 60 and a cooldown of 120 this adds 60.
            Time.time += def.Cooldown - def.Life;
            // The first summon spent eitr, so the bar is refilled before the bell is rung again.
            p.AddEitr(100f);
            CombatTests.Use(p, Spirits.Bell);
            Assert.Equal("The " + def.Name + " answers the bell", Hint);
        }

        [Fact]
        public void TradersHoldTheMimicBackUntilHildirsChestsAndSpiritsWhileSummonsAreOff()
        {
            Start();
            // Makes a new trader for every check, so each answer reflects the keys and settings as
            // they stand at that moment.
            bool Sells(string trader, string prefab) => Object.Instantiate(ZNetScene.instance.GetPrefab(trader)).GetComponent<Trader>()
                .GetAvailableItems().Any(t => t.m_prefab.name == prefab);
            Assert.True(Sells("Haldor", "RS_Spirit_wolves"));
            Assert.False(Sells("Hildir", "RS_Spirit_mimic"));
            ZoneSystem.instance.SetGlobalKey("hildir3");
            Assert.True(Sells("Hildir", "RS_Spirit_mimic"));
            // Turning summons off takes both spirits out of stock, while the pouch is still sold.
            Host.Set("Spirits", "Summons", "false");
            Assert.False(Sells("Haldor", "RS_Spirit_wolves") || Sells("Hildir", "RS_Spirit_mimic"));
            Assert.True(Sells("Hildir", "RS_TalismanPouch"));
        }

        [Fact]
        public void PouchesOpenSlotsTwoToFourThatTakeTalismans()
        {
            var p = Start(5000);
            // One pouch from each of three traders opens slots two to four; a fourth pouch is
            // refused because every slot is already open.
            foreach (var trader in new[] { "Haldor", "Hildir", "BogWitch" }) Assert.True(BuyAndUse(p, trader, "RS_TalismanPouch"));
            Assert.False(BuyAndUse(p, "Haldor", "RS_TalismanPouch"));
            Assert.Equal("All four talisman slots are open", Hint);
            var four = LearnFour(p);
            LevelScreen.Open();
            Click("Equipment");
            Assert.True(Shows("4 of 4 slots open"));
            // One + on each of the four slots and then Confirm must leave slot s holding the s-th
            // learned talisman.
            for (int s = 0; s < 4; s++) Click("+", s);
            Click("Confirm");
            Assert.Equal(four, Enumerable.Range(0, 4).Select(Talismans.InSlot));
        }

        [Fact]
        public void PlusAndMinusStepThroughEveryOwnedTalisman()
        {
            var p = Start();
            var four = LearnFour(p);
            LevelScreen.Open();
            Click("Equipment");
            // Select is lazy, so the five clicks only run when ToList is called in the assertion;
            // + steps through the four owned talismans and then to the empty slot.
            var up = Enumerable.Range(0, 5).Select(_ => { Click("+", 0); return LevelScreen.ShownInSlot(0); });
            Assert.Equal(four.Append(""), up.ToList());
            // Runs after the upward pass has finished at the empty slot, so - wraps to the last
            // owned talisman, walks back to the first and ends empty again.
            var down = Enumerable.Range(0, 5).Select(_ => { Click("-", 0); return LevelScreen.ShownInSlot(0); });
            Assert.Equal(Enumerable.Reverse(four).Append(""), down.ToList());
        }

        [Fact]
        public void ScreenForgetsAnUnconfirmedSpiritAndLeavesSpiritsWhenTheyreOff()
        {
            Start();
            // The command gives the player a spirit without buying one, so the Spirits tab has
            // something to step to.
            Run("mimic");
            LevelScreen.Open();
            Click("Equipment");
            Click("Spirits");
            Click("+");
            Assert.Equal("mimic", LevelScreen.ShownSpirit);
            LevelScreen.Close();
            LevelScreen.Open();
            // The + choice was never confirmed, so reopening the screen shows no spirit.
            Assert.True(Shows("Spirit: none"));
            LevelScreen.Close();
            Host.Set("Spirits", "Summons", "false");
            LevelScreen.Open();
            // With summons off, the screen opens on the level-up page rather than the spirit view.
            Assert.True(Shows("LEVEL UP"));
        }

        [Fact]
        public void TalismanAllLeavesWhatTheBagCantHoldAtThePlayersFeet()
        {
            var p = Start();
            // The list is reset before the Harmony postfix on ItemDrop.DropItem starts recording
            // every drop into it.
            CombatTests.dropped = new List<ItemDrop>();
            new Harmony("tests").Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.DropItem)),
                postfix: new HarmonyMethod(typeof(CombatTests), nameof(CombatTests.Dropped)));
            Run("talisman all");
            var inv = p.GetInventory();
            // The bag is full: every cell holds one item.
            Assert.Equal(inv.m_width * inv.m_height, inv.GetAllItems().Count);
            // Every talisman that has a biome pool is either in the bag or on the ground, so none
            // goes missing.
            Assert.Equal(Talismans.All.Count(d => d.Pool != Heightmap.Biome.None), inv.GetAllItems().Count + CombatTests.dropped.Count);
            // Each overflow drop lands exactly at the player's position.
            Assert.All(CombatTests.dropped, d => Assert.Equal(p.transform.position, d.transform.position));
        }
    }
}
