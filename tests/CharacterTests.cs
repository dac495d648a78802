/*
 * Exercises runes, levels, craft skills, flasks, spirits, death drops and weapon scaling by
 * booting the game through Host and spawning a player. Each test then drives things as a player
 * would: console commands, key presses, direct hits and clicks on level-screen buttons found by
 * their label. Results are read back from SoulsData, Flask, Stats, the hint line and the HUD
 * texts. Host.Set changes config entries mid-test to switch features off or shorten timers.
 * Host.Tick advances frames, so effects that land later (stat maxima, saves, rune pickup) are only
 * checked after a tick.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Character data, leveling and the level-up screen.</summary>
    public class CharacterTests
    {
        /// <summary>
        /// Boots, spawns the player with Host.World and runs one tick before the test acts. The
        /// player is returned because several tests damage it or equip it directly.
        /// </summary>
        private static Player Start()
        {
            Host.Boot();
            var p = Host.World();
            Host.Tick();
            return p;
        }

        /// <summary>
        /// The level screen is looked up by its object name under the custom GUI root on every
        /// call, so LevelScreen.Open must have built it before the helpers below are used.
        /// </summary>
        private static GameObject Screen => GUIManager.CustomGUIFront.transform.Find("IxleVik_LevelScreen").gameObject;
        /// <summary>
        /// Buttons are matched on the exact text of their first child Text. Pages reuse "+" and
        /// "-", so nth counts matches in hierarchy order: Click("+", 2) is the third plus on the
        /// page. Hidden buttons are skipped unless inactive is true, which the tests use to check
        /// that a tab button is switched off. ElementAt throws when fewer than nth + 1 match.
        /// </summary>
        private static Button Find(string label, int nth = 0, bool inactive = false) => Screen.GetComponentsInChildren<Button>(inactive)
            .Where(b => b.GetComponentInChildren<Text>(true).text == label).ElementAt(nth);
        /// <summary>
        /// Invokes onClick directly, so a click here bypasses the button's interactable flag.
        /// </summary>
        internal static void Click(string label, int nth = 0) => Find(label, nth).onClick.Invoke();
        /// <summary>
        /// Substring test over the active Text components only, so text on hidden pages never
        /// counts.
        /// </summary>
        internal static bool Shows(string s) => Screen.GetComponentsInChildren<Text>().Any(t => t.text.Contains(s));
        internal static string Hint => MessageHud.instance.m_lastMessage;
        /// <summary>
        /// Returns the last console line, which for the commands used here is the command's own
        /// reply.
        /// </summary>
        internal static string Run(string line)
        {
            Console.instance.TryRunCommand(line);
            return Console.instance.m_lines.Last();
        }

        /// <summary>
        /// Current and max health are both set so the creature starts full. Level 3 is the two-star
        /// troll of the first test.
        /// </summary>
        private static Character Creature(Vector3 at, float health, int level = 1)
        {
            var go = new GameObject("Troll");
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Character>();
            c.m_health = health;
            c.SetMaxHealth(health);
            c.SetHealth(health);
            c.SetLevel(level);
            go.transform.position = at;
            return c;
        }

        /// <summary>
        /// Health lost is measured around Damage, so it reflects every hook the hit passes through
        /// rather than the raw slash value.
        /// </summary>
        private static float Hit(Character target, Character attacker, float slash)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(attacker);
            float before = target.GetHealth();
            target.Damage(hit);
            return before - target.GetHealth();
        }

        /// <summary>
        /// Only item type, skill and slash are filled in, which is all these tests need for grades
        /// and requirements.
        /// </summary>
        private static ItemDrop.ItemData Weapon(Skills.SkillType skill, float damage)
        {
            var w = new ItemDrop.ItemData();
            w.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            w.m_shared.m_skillType = skill;
            w.m_shared.m_damages.m_slash = damage;
            return w;
        }

        [Fact]
        public void KillsPayRunesTheCounterShowsThemAndTheyAreSaved()
        {
            var p = Start();
            // 200 health, 2 stars (x3), in the Plains (x18): 10800, the config's own example
            Hit(Creature(new Vector3(4500f, 30f, 0f), 200f, 3), p, 1000f);
            Assert.Equal(10800, SoulsData.Runes);
            // The command adds to the 10,800 already earned and replies with the new total,
            // written with a thousands separator.
            Assert.Equal("Runes: 15,800", Run("runes 5000"));
            Host.Tick();
            var hud = GUIManager.CustomGUIFront.transform.Find("IxleVik_Runes").GetComponent<Text>();
            Assert.Equal("Runes 15,800   Level 1", hud.text);
            Assert.Equal(new Vector2(-40f, 40f), ((RectTransform)hud.transform).anchoredPosition);
            Host.Set("HUD", "Show runes and level", "false");
            Host.Tick();
            Assert.False(hud.gameObject.activeSelf);
            // the autosave writes the changed data; a new start reads it back
            Host.Set("Saving", "Save every (minutes)", "0.01");
            Host.Tick(40);
            Assert.False(SoulsData.Dirty);
            // keep: true boots again over the same save files, which is what lets the rune total
            // come back.
            Host.Boot(keep: true);
            Host.World();
            Assert.Equal(15800, SoulsData.Runes);
        }

        [Fact]
        public void LevelUpPaysRunesRaisesStatsAndMaxima()
        {
            var p = Start();
            SoulsData.AddRunes(1000);
            LevelScreen.Open(true);
            Assert.True(Shows("LEVEL UP") && Shows("Level 1") && Shows("Runes held   1,000") && Shows("Next point costs"));
            Click("+", 0);
            Assert.True(Shows("Runes to pay   100"));
            // The pending point is only a preview: closing without Confirm leaves runes and level
            // untouched.
            LevelScreen.Close();
            Assert.Equal(1000, SoulsData.Runes);
            Assert.Equal(1, SoulsData.Level);

            LevelScreen.Open(true);
            Assert.True(Shows("Next point costs"));
            // The second "-" with nothing pending is refused with a hint.
            Click("-", 1);
            Assert.StartsWith("Nothing to take back", Hint);
            Click("+", 0);
            Click("+", 1);
            Click("+", 2);
            Assert.True(Shows("Runes to pay   903")); // 100 + 283 + 520
            Click("+", 3);
            // The fourth point would cost 800 more (1,703 - 903). The message quotes the running
            // total against the runes held, not the single point's price.
            Assert.Equal("Not enough runes: the next point costs 1,703 in total, you have 1,000.", Hint);
            // Taking back the third pending point drops its 520, leaving 100 + 283 = 383.
            Click("-", 2);
            Assert.True(Shows("Runes to pay   383"));
            Click("+", 2);
            Click("Confirm");
            // Re-adding it brings the bill back to 903, so 1,000 - 903 = 97 runes are left and
            // three points lift level 1 to 4.
            Assert.Equal(97, SoulsData.Runes);
            Assert.Equal(4, SoulsData.Level);
            // Each of the first three stats rose by one from the starting 10.
            Assert.Equal(new[] { 11, 11, 11, 10, 10, 10, 10 }, SoulsData.StatValues);
            // Two ticks let the new stats reach the player before the maxima are read. On the
            // bases of 25, 75 and 20, the three points add 3 health, 2 stamina and 2 eitr.
            Host.Tick(2);
            Assert.Equal(25f + 3f, p.GetMaxHealth());
            Assert.Equal(75f + 2f, p.GetMaxStamina());
            Assert.Equal(20f + 2f, p.GetMaxEitr());
            // Confirm asked for a save, which the next frame wrote
            Assert.Contains("\"IxleVik.Stats\": \"11,11,11,10,10,10,10\"", File.ReadAllText(Path.Combine(Host.Dir, "characters", "player.json")));
        }

        [Fact]
        public void CraftSkillsUseCraftRunesAndStopAtTheMaximum()
        {
            Start();
            // With a cap of one point per skill, a second point on the same skill must be refused.
            Host.Set("Craft skills", "Max points per skill", "1");
            Assert.Equal("Craft runes: 200", Run("craftrunes 200"));
            LevelScreen.Open();
            Click("Craft Skills");
            Assert.True(Shows("CRAFT SKILLS") && Shows("Craft runes held   200") && Shows("Next point costs"));
            Click("+", 0);
            Assert.True(Shows("+1% refund chance, +1% crafting speed"));
            Click("+", 0);
            Assert.Equal("Already at the maximum.", Hint);
            // This is the second pending point, and the bill of 182 is 50 (Cost(0)) plus 132. So
            // craft prices rise with the total of points bought, not with the skill's own level.
            Click("+", 5);
            Assert.True(Shows("Craft runes to pay   182") && Shows("+5 carry weight, -0.8% travel stamina"));
            // A third point would lift the bill to 415, above the 200 held, so it is refused and
            // the bill stays at 182.
            Click("+", 2);
            Assert.StartsWith("Not enough craft runes: the next point costs 415", Hint);
            Click("Confirm");
            // 200 - 182 = 18 craft runes are left, and craft level 2 counts the two points now
            // held.
            Assert.Equal(18, SoulsData.CraftRunes);
            Assert.Equal(new[] { 1, 0, 0, 0, 0, 1, 0 }, SoulsData.CraftValues);
            Assert.Equal("Craft level 2", Hint);
        }

        [Fact]
        public void FlasksSplitRefillAndDrinkWhileLockingTheControls()
        {
            var p = Start();
            LevelScreen.Open();
            // With the flask system off, the Flasks tab exists but is hidden, and the drink key
            // (Mouse4) does nothing.
            Assert.False(Find("Flasks", inactive: true).gameObject.activeSelf);
            Input.Press(KeyCode.Mouse4);
            Host.Tick();
            Assert.False(Flask.Drinking);
            Input.Release(KeyCode.Mouse4);

            Host.Set("Flasks", "Flask system", "true");
            LevelScreen.Open();
            Click("Flasks");
            Assert.True(Shows("FLASKS") && Shows("(4 charges)"));
            // Moving a charge back from eitr fails while there are no eitr charges.
            Click("-", 1);
            Assert.Equal("No eitr charges left to move.", Hint);
            // Moving one of the four charges to eitr gives a 3 + 1 split, and after Confirm both
            // are full.
            Click("+", 1);
            Click("Confirm");
            Assert.Equal((3, 1, 3, 1), (Flask.MaxCharges, Flask.MaxEitrCharges, Flask.Charges, Flask.EitrCharges));
            LevelScreen.Close();

            var sword = Weapon(Skills.SkillType.Swords, 20f);
            p.EquipItem(sword);
            // Health is dropped to 5 so the heal shows. One press of the drink key spends a health
            // charge, taking 3 to 2.
            p.SetHealth(5f);
            Input.Press(KeyCode.Mouse4);
            Host.Tick();
            Input.Release(KeyCode.Mouse4);
            Assert.True(Flask.Drinking);
            Assert.Equal(2, Flask.Charges);
            // Attack, block and dodge are all asked for while drinking, and none of them may
            // start.
            p.SetControls(Vector3.zero, true, true, false, false, true, true, false, false, false, false, true);
            Assert.False(p.InAttack() || p.IsBlocking() || p.m_queuedDodgeTimer > 0f);
            // The heal is withheld for the first 25 ticks and lands only once the drink ends.
            Host.Tick(25);
            Assert.Equal(5f, p.GetHealth());
            Host.Tick(10);
            Assert.False(Flask.Drinking);
            // 40% of the 25 max health, so 5 + 10 = 15.
            Assert.Equal(5f + 25f * 0.4f, p.GetHealth(), 3);
        }

        [Fact]
        public void FooterAndHitsFollowTheWeaponsBonusLessItsPenalty()
        {
            var p = Start();
            SoulsData.SetStats(new[] { 10, 10, 10, 10, 12, 10, 10 });
            // Dexterity, the fifth stat, is set to 12. The unarmed hit is the baseline.
            float bare = Hit(Creature(new Vector3(10f, 30f, 0f), 1000f), p, 100f);
            // Dexterity C: 2 x 2% x 0.45 = 1.8%; needs 10 + (35 - 20) / 4, rounded up 14: 2 short, -8%
            p.EquipItem(p.GetInventory().AddItem("SwordBronze", 1, 1, 0, 0L, ""));
            LevelScreen.Open();
            // The screen rounds +1.8% - 8% = -6.2% to -6%, while the hit is scaled by the
            // unrounded 0.938.
            Assert.True(Shows("Bronze Sword: damage -6%"));
            Assert.Equal(bare * (1f + 0.018f - 0.08f), Hit(Creature(new Vector3(10f, 30f, 0f), 1000f), p, 100f), 3);
        }

        [Fact]
        public void SpiritsUnlockCycleAndWear()
        {
            Start();
            Assert.Equal("Unknown spirit: bogus", Run("spirit bogus"));
            // The mimic command unlocks the spirit and replies. An unknown id is named back
            // instead.
            Assert.Equal("Mimic Veil unlocked.", Run("mimic"));
            Run("spirit");
            Assert.Contains("mimic - Mimic Veil (owned)", Console.instance.m_lines);
            LevelScreen.Open();
            Click("Equipment");
            Click("Spirits");
            Assert.True(Shows("SPIRITS") && Shows("1 spirit unlocked") && Shows("Spirit: none"));
            // "+" cycles through the unlocked spirits. With one unlocked it moves from none to
            // Mimic Veil, and only Confirm wears it.
            Click("+");
            Assert.True(Shows("Spirit: Mimic Veil"));
            Click("Confirm");
            Assert.Equal("mimic", Spirits.Worn);
            Assert.Equal("Mimic Veil worn", Hint);
            // Turning Summons off hides the Spirits button on the Equipment page, though the
            // button still exists.
            Host.Set("Spirits", "Summons", "false");
            Click("Equipment");
            Assert.False(Find("Spirits", inactive: true).gameObject.activeSelf);
        }

        [Fact]
        public void DeathLeavesRunesWhereYouFellUntilTouchedOrLost()
        {
            var p = Start();
            var troll = Creature(new Vector3(0f, 30f, 5f), 100f);
            // Kills the given player with a hit far above its health, then spawns a new player at
            // respawn and returns it for the test to use from then on.
            Player Die(Player who, Vector3 respawn)
            {
                Hit(who, troll, 10000f);
                var next = Game.instance.SpawnPlayer(respawn);
                Host.Tick();
                return next;
            }
            SoulsData.AddRunes(1000);
            // An empty flask shows that death also refills charges.
            SoulsData.SetInt("FlaskLeft", 0);
            // The 1,000 runes are left where the player fell near the origin, so the runes carried
            // drop to 0.
            p = Die(p, new Vector3(50f, 30f, 0f));
            Assert.Equal(0, SoulsData.Runes);
            Assert.Equal(Flask.MaxCharges, Flask.Charges);
            // Coming back within reach of that spot returns them with a hint.
            p.transform.position = new Vector3(2f, 30f, 0f);
            Host.Tick();
            Assert.Equal(1000, SoulsData.Runes);
            Assert.Equal("Recovered 1,000 runes", Hint);

            // Dying again leaves 1,000 near the origin. The third death, at (50, 30, 0), leaves
            // the 300 there and replaces the older pile. The first spot then gives nothing and the
            // second gives back 300.
            p = Die(p, new Vector3(50f, 30f, 0f));
            Run("runes 300");
            p = Die(p, new Vector3(100f, 30f, 0f));
            p.transform.position = new Vector3(2f, 30f, 0f);
            Host.Tick();
            Assert.Equal(0, SoulsData.Runes);
            p.transform.position = new Vector3(50f, 30f, 0f);
            Host.Tick();
            Assert.Equal(300, SoulsData.Runes);
        }

        [Theory]
        [InlineData(10, 0f)]
        [InlineData(40, 90f)]    // 30 full points
        [InlineData(50, 105f)]   // + 10 half points past 40
        [InlineData(70, 127.5f)] // + 20 half points, + 10 quarter points past 60
        public void SoftCapsHalveThenQuarterAPoint(int vigor, float health)
        {
            Host.Boot();
            // Vigor, the first stat, is worth 3 health a point up to 40, 1.5 to 60 and 0.75
            // beyond, so 70 gives 90 + 30 + 7.5.
            Assert.Equal(health, Stats.BonusHealth(new[] { vigor, 10, 10, 10, 10, 10, 10 }), 3);
        }

        [Fact]
        public void CostsFollowTheConfigExamples()
        {
            Host.Boot();
            Assert.Equal(3162, Stats.Cost(10));
            Assert.Equal(50, CraftSkills.Cost(0));
            Assert.Equal(1256, CraftSkills.Cost(9));
        }

        [Theory]
        [InlineData(Skills.SkillType.Swords, 60f, null, 10, 30, 0.18f, 0f)]              // Dex C, requirement met
        [InlineData(Skills.SkillType.Clubs, 60f, null, 15, 30, 0.045f, 0.20f)]           // Str C, 5 short
        [InlineData(Skills.SkillType.None, 0f, SoulsWeapons.GraftedGreatsword, 20, 20, 0.18f, 0.40f)] // Str B + Dex D, 20 short of 40: capped
        [InlineData(Skills.SkillType.Pickaxes, 60f, null, 30, 30, 0f, 0f)]              // no scaling
        public void GradesAndRequirements(Skills.SkillType skill, float damage, string prefab, int str, int dex, float bonus, float penalty)
        {
            Start();
            // A null prefab builds a bare weapon from skill and damage. Otherwise the real item's
            // data comes from ObjectDB, so its own grades apply.
            var w = prefab == null ? Weapon(skill, damage) : ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
            // Strength is the fourth stat and Dexterity the fifth. Dex 30 on swords gives 20 x 2%
            // x 0.45 = 0.18. Str 15 against a 60-damage requirement of 10 + 40 / 4 = 20 is 5
            // short, and 5 x 4% = 0.20.
            var stats = new[] { 10, 10, 10, str, dex, 10, 10 };
            Assert.Equal(bonus, Stats.DamageBonus(w, stats), 4);
            Assert.Equal(penalty, Stats.RequirementPenalty(w, stats), 4);
            Host.Set("Requirements", "Enabled", "false");
            // With requirements off the penalty is 0 whatever the stats.
            Assert.Equal(0f, Stats.RequirementPenalty(w, stats));
        }

        [Fact]
        public void FlaskChargesAndSplitStayInBounds()
        {
            Start();
            SoulsData.SetInt("GoldenSeeds", 3);
            // Four base charges plus 3 seeds make 7. 20 seeds stop at the cap of 14.
            Assert.Equal(7, Flask.TotalCharges);
            SoulsData.SetInt("GoldenSeeds", 20);
            Assert.Equal(14, Flask.TotalCharges);
            // The eitr share is clamped to 0 through the total, so 99 moves all 14 charges and -3
            // moves none.
            SoulsData.SetFlaskEitrShare(99);
            Assert.Equal((0, 14), (Flask.MaxCharges, Flask.MaxEitrCharges));
            SoulsData.SetFlaskEitrShare(-3);
            Assert.Equal((14, 0), (Flask.MaxCharges, Flask.MaxEitrCharges));
            // 40% + 2 potency ups x 5% + Faith 20: 10 points x 1%
            Assert.Equal(0.6f, Flask.HealFraction(2, new[] { 10, 10, 10, 10, 10, 20, 10 }), 4);
            Assert.Equal(0.5f, Flask.EitrFraction(2), 4);
        }
    }
}
