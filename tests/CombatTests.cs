/*
 * Checks talismans, scrolls, consumables and the combat rules by booting the game through Host,
 * spawning a fed player and building foes, weapons and hits by hand. Damage is measured as health
 * lost around Character.Damage, so each assertion covers every hook a hit passes through. Config
 * entries are flipped with Host.Set to isolate one rule at a time. Some tests patch game methods
 * with Harmony postfixes that record into static fields. Static tables such as Talismans.TierOdds
 * are restored in finally blocks, because patches and statics outlive a single test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Talismans, scrolls, items and the combat rules, through the stand-in game.</summary>
    public class CombatTests
    {
        /// <summary>
        /// Foes and chests take their biome from the x coordinate: 1500 is Black Forest, 2500
        /// Swamp, 4500 Plains and the origin Meadows.
        /// </summary>
        static readonly Vector3 BlackForest = new Vector3(1500f, 30f, 0f), Swamp = new Vector3(2500f, 30f, 0f);

        /// <summary>
        /// The food raises the maxima before health, stamina and eitr are topped up, so hits and
        /// costs measured later start from full bars.
        /// </summary>
        static Player Start(string cfg = null)
        {
            Host.Boot(cfg);
            var p = Host.World();
            p.m_foods.Add(new Player.Food { m_name = "stew", m_health = 200f, m_stamina = 100f, m_eitr = 50f });
            p.UpdateFood(0f, true);
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(1000f);
            p.AddEitr(1000f);
            return p;
        }

        /// <summary>
        /// Unlike Creature in CharacterTests, level and m_health are left alone; only max and
        /// current health are set.
        /// </summary>
        static T Foe<T>(Vector3 pos, float hp = 100f, string name = "Greydwarf") where T : Character
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<T>();
            c.SetMaxHealth(hp);
            c.SetHealth(hp);
            return c;
        }

        /// <summary>
        /// Only builds the hit. Callers apply it through Damage or Taken.
        /// </summary>
        internal static HitData Hit(Character attacker, float slash = 0f, float frost = 0f, Skills.SkillType skill = Skills.SkillType.Swords)
        {
            var hit = new HitData { m_skill = skill, m_dir = Vector3.forward };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_frost = frost;
            hit.SetAttacker(attacker);
            return hit;
        }

        internal static float Taken(Character c, HitData hit)
        {
            float before = c.GetHealth();
            c.Damage(hit);
            return before - c.GetHealth();
        }

        /// <summary>
        /// A block power of 20 is what the weapon guard rule turns into 30. The named drop prefab
        /// lets Use and Count find the item.
        /// </summary>
        static ItemDrop.ItemData Weapon(Player p, string prefab = "SwordIron")
        {
            var w = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
            w.m_shared.m_name = prefab;
            w.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            w.m_shared.m_blockPower = 20f;
            p.GetInventory().AddItem(w);
            p.EquipItem(w);
            return w;
        }

        /// <summary>
        /// True when the use consumed something (the stack shrank or the item left the inventory),
        /// false when the game refused it.
        /// </summary>
        internal static bool Use(Player p, string prefab)
        {
            var item = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);
            int before = item.m_stack;
            p.UseItem(p.GetInventory(), item, true);
            return item.m_stack < before || !p.GetInventory().ContainsItem(item);
        }

        /// <summary>
        /// Items without a drop prefab are skipped rather than throwing.
        /// </summary>
        static int Count(Player p, string prefab) => p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);
        static string Said => MessageHud.instance.m_lastMessage;
        /// <summary>
        /// The slot count is set to the number of ids so each has an open slot. Each id is marked
        /// found before it is equipped into its own slot.
        /// </summary>
        static void Wear(params string[] ids)
        {
            Talismans.Slots = ids.Length;
            for (int s = 0; s < ids.Length; s++) { TalismanScrolls.MarkFound(ids[s]); Talismans.Equip(Player.m_localPlayer, s, ids[s]); }
        }
        /// <summary>
        /// Attack and its hold share one flag, as do block and its hold. Crouch, run and auto-run
        /// are always off.
        /// </summary>
        static void Controls(Player p, bool secondary = false, bool hold = false, bool block = false, bool dodge = false, bool attack = false,
            bool jump = false, Vector3 move = default) =>
            p.SetControls(move, attack, attack, secondary, hold, block, block, jump, false, false, false, dodge);

        // ---- 1. Scrolls and items ----

        [Fact]
        public void ScrollsTeachOrPayRuneArcs()
        {
            var p = Start();
            // The talisman a Swamp scroll teaches may come from the Swamp or the Black Forest
            // pool.
            SoulsItems.Give(p, TalismanScrolls.IdFor(Heightmap.Biome.Swamp), 1);
            Assert.True(Use(p, TalismanScrolls.IdFor(Heightmap.Biome.Swamp)));
            var learned = Assert.Single(TalismanScrolls.Found());
            Assert.Contains(Talismans.Find(learned).Pool, new[] { Heightmap.Biome.Swamp, Heightmap.Biome.BlackForest });
            Assert.StartsWith("You learned", Said);
            // a scroll of an owned talisman crumbles into its tier's Rune Arcs
            var epic = Talismans.All.First(d => d.Tier == Talismans.Tier.Epic);
            TalismanScrolls.MarkFound(epic.Id);
            SoulsItems.Give(p, TalismanScrolls.IdFor(epic), 1);
            Assert.True(Use(p, TalismanScrolls.IdFor(epic)));
            // An Epic scroll of an owned talisman yields two Rune Arcs.
            Assert.Equal(2, Count(p, SoulsItems.RuneArc));
            // a Meadows scroll has no talisman left to teach: a Rune Arc
            SoulsItems.Give(p, TalismanScrolls.IdFor(Heightmap.Biome.Meadows), 1);
            Use(p, TalismanScrolls.IdFor(Heightmap.Biome.Meadows));
            Assert.Equal(3, Count(p, SoulsItems.RuneArc));
        }

        [Fact]
        public void RuneArcBlessesUntilDeathAndSeedsAndTearsStopAtTheirMaximum()
        {
            var p = Start();
            SoulsItems.Give(p, SoulsItems.RuneArc, 1);
            Assert.True(Use(p, SoulsItems.RuneArc));
            Assert.True(RuneBlessing.Active);
            Assert.True(p.GetSEMan().HaveStatusEffect(RuneBlessing.Hash));
            // A 5000 slash kills the player, which ends the blessing along with its status effect.
            p.Damage(Hit(Foe<Character>(BlackForest), 5000f));
            Assert.False(RuneBlessing.Active);
            Assert.False(p.GetSEMan().HaveStatusEffect(RuneBlessing.Hash));

            // A second Start gives a fresh player for the seed and tear checks.
            var q = Start();
            // Seeds are capped at max charges minus base charges. Starting one short, the first
            // seed is taken; the second is refused and stays in the inventory.
            int seeds = Plugin.FlaskMaxCharges.Value - Plugin.FlaskBaseCharges.Value;
            SoulsData.SetInt("GoldenSeeds", seeds - 1);
            SoulsData.SetInt("FlaskPotencyUps", Plugin.FlaskPotencyMax.Value);
            SoulsItems.Give(q, "RS_GoldenSeed", 2);
            SoulsItems.Give(q, "RS_SacredTear", 1);
            Assert.True(Use(q, "RS_GoldenSeed"));
            Assert.Equal(seeds, SoulsData.GoldenSeeds);
            Assert.False(Use(q, "RS_GoldenSeed"));
            // Tears stop at FlaskPotencyMax. After a reset to 0, one is taken again.
            Assert.False(Use(q, "RS_SacredTear"));
            Assert.Equal(Plugin.FlaskPotencyMax.Value, SoulsData.FlaskPotencyUps);
            SoulsData.SetInt("FlaskPotencyUps", 0);
            Assert.True(Use(q, "RS_SacredTear"));
            Assert.Equal(1, SoulsData.FlaskPotencyUps);
        }

        [Fact]
        public void ChestsHoldScrollsOfTalismanBiomesAndBossesDropRuneArcs()
        {
            Start();
            // All three chances at 100% make every roll succeed, so the contents are fixed.
            foreach (var k in new[] { "Dungeon chest Rune Arc chance %", "Dungeon chest scroll chance %", "Dungeon chest second scroll chance %" })
                Host.Set("Drops", k, "100");
            // AddDefaultItems fills the chest, extra drops included, by the biome of its position.
            Inventory Chest(Vector3 at)
            {
                var go = new GameObject("Chest");
                go.transform.position = at;
                var c = go.AddComponent<Container>();
                c.AddDefaultItems();
                return c.GetInventory();
            }
            var names = Chest(BlackForest).GetAllItems().Select(i => i.m_dropPrefab.name).ToList();
            Assert.Contains(SoulsItems.RuneArc, names);
            Assert.Contains(TalismanScrolls.IdFor(Heightmap.Biome.BlackForest), names);
            Assert.Contains(names, n => n.StartsWith("RS_Scroll_"));
            Assert.Equal(new[] { SoulsItems.RuneArc }, Chest(Vector3.zero).GetAllItems().Select(i => i.m_dropPrefab.name));   // Meadows: no talismans

            var drops = new List<ItemDrop>();
            // The postfix stays patched for the rest of the run. dropped is pointed at this test's
            // list only after patching.
            new Harmony("tests").Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.DropItem)),
                postfix: new HarmonyMethod(typeof(CombatTests), nameof(Dropped)));
            dropped = drops;
            var boss = Foe<Character>(BlackForest, 50f, "Eikthyr");
            boss.m_boss = true;
            // The local player kills the boss, and exactly one stack drops: Rune Arcs within the
            // configured range.
            boss.Damage(Hit(Player.m_localPlayer, 5000f));
            var arcs = Assert.Single(drops).m_itemData;
            Assert.InRange(arcs.m_stack, Plugin.BossRuneArcsMin.Value, Plugin.BossRuneArcsMax.Value);
            Assert.Equal(SoulsItems.RuneArc, arcs.m_dropPrefab.name);
        }

        [Fact]
        public void ALootedChestKeepsWhatIsLeftAfterWalkingAwayAndBack()
        {
            var p = Start();
            Host.Set("Drops", "Dungeon chest Rune Arc chance %", "100");
            var inv = CraftRuneTests.Spawn<Container>("TreasureChest_meadows").GetInventory();
            Assert.Equal(new[] { "Coins", SoulsItems.RuneArc }, inv.GetAllItems().Select(i => i.m_dropPrefab.name));
            var coins = inv.GetAllItems()[0];
            // Moving the coins into the player and out of the chest leaves only the arc.
            p.GetInventory().AddItem(coins);
            inv.RemoveItem(coins);
            // Walking 500 m away and back gives the chest a new inventory. It still holds only the
            // Rune Arc: what was taken stays taken and nothing is rolled again.
            p.transform.position = new Vector3(0f, 30f, 500f);
            Host.Tick();
            p.transform.position = new Vector3(0f, 30f, 0f);
            Host.Tick();
            var back = Object.FindObjectsOfType<Container>().Single();
            Assert.NotSame(inv, back.GetInventory());
            Assert.Equal(new[] { SoulsItems.RuneArc }, back.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name));
        }

        /// <summary>
        /// Filled by the DropItem postfix. It is null until a test sets it, hence the ?. in
        /// Dropped.
        /// </summary>
        internal static List<ItemDrop> dropped;
        /// <summary>
        /// Harmony passes DropItem's return value into this parameter because it is named __result.
        /// </summary>
        internal static void Dropped(ItemDrop __result) => dropped?.Add(__result);

        [Fact]
        public void TalismanCommandGivesForgetsAndLists()
        {
            var p = Start();
            // Ten rows give room for one scroll per talisman.
            p.GetInventory().m_height = 10;
            Console.instance.TryRunCommand("talisman all");
            // "all" gives a scroll for every talisman that has a biome pool. Those with Pool None
            // are left out.
            Assert.Equal(Talismans.All.Count(d => d.Pool != Heightmap.Biome.None), p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab.name.StartsWith("RS_Scroll_")));
            Wear(Talismans.DeerHide);
            Console.instance.TryRunCommand("talisman");
            Assert.Contains("Worn: Deer Hide Talisman", Console.instance.m_lines);
            // "reset" forgets every found talisman.
            Console.instance.TryRunCommand("talisman reset");
            Assert.Empty(TalismanScrolls.Found());
        }

        [Theory]
        [InlineData(new[] { 0, 0, 0, 100, 0 }, Heightmap.Biome.BlackForest, Talismans.Tier.Epic)]
        [InlineData(new[] { 0, 0, 0, 0, 0 }, Heightmap.Biome.Swamp, Talismans.Tier.Legendary)]     // odds short of the roll: the last tier
        [InlineData(new[] { 100, 0, 0, 0, 0 }, Heightmap.Biome.Plains, Talismans.Tier.Common)]     // Plains falls back to the Mountains pool
        public void ScrollPicksFollowTierOddsAndFallBack(int[] odds, Heightmap.Biome biome, Talismans.Tier tier)
        {
            Start();
            // TierOdds is a shared static array, so it is copied aside and written back in finally
            // for later tests.
            var keep = Talismans.TierOdds.ToArray();
            var at = new Vector3(biome == Heightmap.Biome.BlackForest ? 1500f : biome == Heightmap.Biome.Swamp ? 2500f : 4500f, 30f, 0f);
            try
            {
                odds.CopyTo(Talismans.TierOdds, 0);
                var pool = TalismanScrolls.PoolFor(biome);
                // Twenty draws guard against a lucky pick: with all odds in one tier, every draw
                // must land there. Single also throws unless the id comes from the biome's own
                // pool.
                for (int i = 0; i < 20; i++)
                {
                    var id = TalismanScrolls.PickAt(at);
                    Assert.Equal(tier, pool.Single(d => TalismanScrolls.IdFor(d) == id).Tier);
                }
            }
            finally { keep.CopyTo(Talismans.TierOdds, 0); }
        }

        // ---- 2. Talismans on the Equipment tab ----

        [Fact]
        public void EquipmentTabCyclesOwnedTalismansLocksSlotsAndConfirmEquips()
        {
            var p = Start();
            TalismanScrolls.MarkFound(Talismans.DeerHide);
            TalismanScrolls.MarkFound(Talismans.BoarTusk);
            Talismans.Slots = 1;
            LevelScreen.Open(true);
            // The private static instance and its fields talisman and confirmButton are reached by
            // reflection, so renaming them breaks this test.
            var screen = typeof(LevelScreen).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object F(string name) => screen.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
            Button Named(GameObject root, string label) => root.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<Text>(true).text == label);
            Named(GUIRoot(), "Equipment").onClick.Invoke();
            var page = (GameObject)F("talisman").GetType().GetField("Root").GetValue(F("talisman"));
            var plus = page.GetComponentsInChildren<Button>(true).Where(b => b.GetComponentInChildren<Text>(true).text == "+").ToList();
            // The second "+" belongs to slot 2, which is locked while Slots is 1.
            plus[1].onClick.Invoke();
            Assert.StartsWith("This slot is locked", Said);
            // Two presses cycle slot 1 past the first owned talisman, and nothing is equipped
            // until Confirm.
            plus[0].onClick.Invoke();
            plus[0].onClick.Invoke();
            Assert.False(Talismans.Has(Talismans.BoarTusk));
            ((Button)F("confirmButton")).onClick.Invoke();
            Assert.True(Talismans.Has(Talismans.BoarTusk));   // the second owned one, in list order
            Assert.Equal("Talismans equipped", Said);
            LevelScreen.Close();
        }

        static GameObject GUIRoot() => Jotunn.Managers.GUIManager.CustomGUIFront;

        [Fact]
        public void SlotsStayWithinOneToFourAndOnlyOpenSlotsCount()
        {
            Start();
            // Slots are clamped to 1 through 4.
            Talismans.Slots = 0;
            Assert.Equal(1, Talismans.Slots);
            Talismans.Slots = 9;
            Assert.Equal(4, Talismans.Slots);
            Wear(Talismans.DeerHide, Talismans.BoarTusk);
            // Shrinking to one slot drops what was worn in slot 2.
            Talismans.Slots = 1;
            Assert.True(Talismans.Has(Talismans.DeerHide));
            Assert.False(Talismans.Has(Talismans.BoarTusk));
        }

        // ---- 3. Talisman effects ----

        [Fact]
        public void WornTalismansChangeHitsTakenAndDealt()
        {
            var p = Start();
            var foe = Foe<Character>(BlackForest, 1000f);
            foe.gameObject.AddComponent<MonsterAI>();
            float plain = Taken(foe, Hit(p, 10f));
            Wear(Talismans.SunkenCrypt, Talismans.DrakeScale, Talismans.WishboneHeirloom);
            Host.Set("Combat (Elden Ring)", "Elden Ring damage", "false");   // keep the taken side linear
            Assert.Equal(plain * 1.2f, Taken(foe, Hit(p, 10f)), 3);   // unalerted foe: +20%
            float first = Taken(p, Hit(foe, 10f));
            Assert.Equal(first * 0.96f, Taken(p, Hit(foe, 10f)), 3);  // drake scale stacks
            // A hit far above max health leaves the player on 1 health instead of killing it.
            p.Damage(Hit(foe, 100000f));
            Assert.Equal(1f, p.GetHealth());
            Assert.False(p.IsDead());
        }

        [Fact]
        public void StaminaHooksCutJumpSneakBlockAttackAndKeepGuardRegen()
        {
            var p = Start();
            var bow = CraftRuneTests.Give(p, "Bow");
            p.EquipItem(bow);
            p.m_drawingBow = true;
            // Refills stamina, runs the action and returns what it cost.
            float Spent(System.Action a) { p.m_stamina = p.GetMaxStamina(); a(); return p.GetMaxStamina() - p.GetStamina(); }
            // Clearing m_currentAttack lets the next swing start at once.
            void Swing() { Controls(p, attack: true); p.m_currentAttack = null; }
            // A guarded hit is what costs block stamina. The flag is cleared afterwards so later
            // steps are not blocking.
            void Block() { p.m_blocking = true; p.m_blockTimer = 1f; p.Damage(Hit(Foe<Character>(BlackForest), 10f)); p.m_blocking = false; }
            void Sneak() { p.m_crouchToggled = true; p.m_moveDir = Vector3.forward; Host.Tick(); p.m_crouchToggled = false; }
            // Baselines for jump, sneak and a drawn bow swing, taken before any talisman is worn.
            float[] before = { Spent(() => Controls(p, jump: true)), Spent(Sneak), Spent(Swing) };
            // Block cost is measured with the two-handed Krom equipped.
            p.EquipItem(CraftRuneTests.Give(p, "THSwordKrom"));
            float block = Spent(Block);
            p.m_staminaRegenDelay = 0f;
            // Stamina starts at 0 and the player guards for two ticks. Without talismans nothing
            // is regained while guarding.
            float Regen() { p.m_stamina = 0f; p.m_blocking = true; Host.Tick(2); p.m_blocking = false; return p.GetStamina(); }
            Assert.Equal(0f, Regen());
            // With the four worn, jump costs 15% less, sneak 30% less and block 30% less, and
            // stamina now regenerates while guarding.
            Wear(Talismans.GuckSac, Talismans.TurnipSeed, Talismans.AbominationGrip, Talismans.CaveBat);
            Assert.Equal(before[0] * 0.85f, Spent(() => Controls(p, jump: true)), 3);
            Assert.Equal(before[1] * 0.7f, Spent(Sneak), 3);
            Assert.Equal(block * 0.7f, Spent(Block), 3);
            Assert.True(Regen() > 0f);
            p.EquipItem(bow);
            // Back on the bow, wearing only Fletcher cuts the bow swing by 15%.
            Wear(Talismans.Fletcher);
            Assert.Equal(before[2] * 0.85f, Spent(Swing), 3);
        }

        // ---- 4. Elden Ring damage ----

        [Theory]
        [InlineData(1f, 80f, 0.10f)]
        [InlineData(10f, 20f, 0.3020f)]     // r = 0.5
        [InlineData(50f, 20f, 0.70f)]
        [InlineData(100f, 20f, 0.8405f)]    // r = 5
        [InlineData(500f, 20f, 0.90f)]
        public void CurveSegmentsMeet(float attack, float defence, float through)
        {
            Start();
            // Attack over defence picks the segment, and the rows sit at and between segment ends:
            // attack 10 against 20 is r = 0.5.
            Assert.Equal(through, EldenDamage.Curve(attack, defence), 3);
            // The floor lifts every row below 0.5 to 0.5 and leaves higher ones alone.
            Host.Set("Combat (Elden Ring)", "Least damage through", "0.5");
            Assert.Equal(Mathf.Max(0.5f, through), EldenDamage.Curve(attack, defence), 3);
        }

        [Fact]
        public void HitsOnThePlayerFollowTheCurveAndBiomeWeightsInEveryStyle()
        {
            var p = Start();
            var foe = Foe<Character>(BlackForest);
            // d is the 20 slash after the enemy damage rate. The curve weighs it against the
            // player's defence.
            float rate = Game.m_enemyDamageRate, d = 20f * rate;
            Assert.Equal(d * EldenDamage.Curve(d, EldenDamage.Defense()), Taken(p, Hit(foe, 20f)), 3);
            p.EquipItem(CraftRuneTests.Give(p, "ArmorBronzeChest"));
            // Bronze chest armour adds its negation for 8 on top of the curve.
            Assert.Equal(d * EldenDamage.Curve(d, EldenDamage.Defense()) * (1f - EldenDamage.PhysicalNegation(8f)), Taken(p, Hit(foe, 20f)), 3);
            p.UnequipItem(p.GetInventory().GetItem("$item_chest_bronze"));
            // A biome weight of 2 doubles the attack before the curve, so the curve is read at 2d
            // too.
            Host.Set("Combat (Elden Ring)", "Biome damage Swamp", "2");
            var swampFoe = Foe<Character>(Swamp);
            Assert.Equal(2f * d * EldenDamage.Curve(2f * d, EldenDamage.Defense()), Taken(p, Hit(swampFoe, 20f)), 3);
            // In this combat style the curve is skipped, but the biome weight still applies.
            Host.Set("Combat", "Combat style", "GoosCombatOverhaul");
            Assert.Equal(d, Taken(p, Hit(foe, 20f)), 3);
            Assert.Equal(2f * d, Taken(p, Hit(swampFoe, 20f)), 3);
        }

        // ---- 5. Guard ----

        [Theory]
        [InlineData("ShieldBronzeBuckler", 0.15f)]
        [InlineData("ShieldWood", 0.05f)]
        [InlineData("ShieldWoodTower", 0f)]
        public void BlockedHitsLetChipThroughByShieldKind(string shield, float chip)
        {
            var p = Start();
            p.EquipItem(CraftRuneTests.Give(p, shield));
            p.m_blocking = true;
            p.m_blockTimer = 1f;
            // The curve is off so the blocked remainder is a plain fraction of d.
            Host.Set("Combat (Elden Ring)", "Elden Ring damage", "false");
            float d = 8f * Game.m_enemyDamageRate;          // within the wood shield's block power
            // A buckler lets 15% through, a wood shield 5% and a tower shield none.
            Assert.Equal(d * chip, Taken(p, Hit(Foe<Character>(BlackForest), 8f)), 2);
        }

        [Fact]
        public void GuardBreaksWithoutStaminaAndWeaponsGuardHarder()
        {
            var p = Start();
            var sword = Weapon(p);
            Assert.Equal(30f, sword.GetBlockPower(1, 1f), 3);   // 20 x 1.5
            p.m_blocking = true;
            p.m_blockTimer = 1f;
            // One stamina cannot pay for a 50 slash, so the guard breaks into a stagger with its
            // own text.
            p.m_stamina = 1f;
            p.Damage(Hit(Foe<Character>(BlackForest), 50f));
            Assert.True(p.IsStaggering());
            Assert.Equal("Guard broken", DamageText.instance.m_lastText);
        }

        // ---- 6. Controls ----

        [Fact]
        public void FeintBackstepAndMenuRules()
        {
            var p = Start();
            Weapon(p);
            // Holding the secondary attack starts a charge.
            Controls(p, secondary: true, hold: true);
            Assert.True(AttackState.Charging);
            // Blocking during the charge cancels it without an attack: a feint.
            Controls(p, hold: true, block: true);
            Assert.False(AttackState.Charging);
            Assert.False(p.InAttack());
            Assert.Equal("Feint", DamageText.instance.m_lastText);

            // A dodge with no move input rolls backwards and turns the player to face back, for
            // 60% of the usual dodge stamina.
            p.m_lookDir = Vector3.forward;
            p.m_stamina = p.GetMaxStamina();
            Controls(p, dodge: true);
            Host.Tick();
            Assert.True(p.InDodge());
            Assert.Equal(p.GetMaxStamina() - p.m_dodgeStaminaUsage * 0.6f, p.GetStamina(), 1);
            Assert.True(Vector3.Dot(p.transform.forward, Vector3.back) > 0.99f);

            // Fifty ticks let the backstep end. With the inventory open a dodge is ignored, and
            // the static flag is reset in finally.
            Host.Tick(50);
            InventoryGui.s_visible = true;
            try { Controls(p, dodge: true, move: Vector3.left); Host.Tick(); Assert.False(p.InDodge()); }
            finally { InventoryGui.s_visible = false; }
        }

        [Fact]
        public void ALateRollCutsTheSwingAnEarlyOneWaits()
        {
            var p = Start();
            Weapon(p);
            // A child object carries the Animator and the animation events that the roll rule
            // reads.
            var rig = new GameObject("Visual");
            rig.transform.SetParent(p.transform);
            p.m_animator = rig.AddComponent<Animator>();
            var ev = rig.AddComponent<CharacterAnimEvent>();
            int walk = Animator.StringToHash("walk"), swing = Animator.StringToHash("swing"), tag = ZSyncAnimation.GetHash("attack");
            p.m_animator.Play(walk);
            ev.CustomFixedUpdate(0.02f);   // the locomotion state to go back to
            Controls(p, attack: true);
            // 0.3 of the swing is before 0.77 x 0.65 = 0.5, so the roll waits and the attack goes
            // on.
            p.m_animator.Current = new AnimatorStateInfo(swing, tag, 0.3f);
            Controls(p, dodge: true, move: Vector3.forward);
            Host.Tick();
            Assert.True(p.InAttack());
            p.m_animator.Current = new AnimatorStateInfo(swing, tag, 0.6f);   // past 0.77 x 0.65 of the swing
            Host.Tick();
            Assert.False(p.InAttack());
            Assert.True(p.InDodge());
            // Cutting the swing plays the locomotion state recorded before the attack.
            Assert.Equal(walk, p.m_animator.Current.fullPathHash);
        }

        [Fact]
        public void StaggerRulesAndFreshStanceBreaks()
        {
            var p = Start();
            var foe = Foe<Character>(BlackForest, 100f);
            // Elemental magic hits build no stagger.
            foe.Damage(Hit(p, 20f, skill: Skills.SkillType.ElementalMagic));
            Assert.Equal(0f, foe.m_staggerDamage);
            Host.Set("Combat (Elden Ring)", "Enemy stagger resistance", "2");
            foe.Damage(Hit(p, 20f));
            // A stagger resistance of 2 halves the stagger from a plain slash.
            Assert.Equal(20f * Game.m_playerDamageRate / 2f, foe.m_staggerDamage, 2);
            breaks = 0;
            // The postfix counts OnStanceBreak calls and stays patched for the rest of the run.
            new Harmony("tests").Patch(AccessTools.Method(typeof(TalismanEffects), nameof(TalismanEffects.OnStanceBreak)),
                postfix: new HarmonyMethod(typeof(CombatTests), nameof(Broke)));
            foe.Damage(Hit(p, 200f));
            // A 200 slash breaks stance once.
            Assert.True(foe.IsStaggering());
            Assert.Equal(1, breaks);
            foe.Damage(Hit(p, 200f));   // already staggering: not fresh
            Assert.Equal(1, breaks);
        }

        static int breaks;
        static void Broke() => breaks++;

        // ---- 7. Status buildup ----

        [Fact]
        public void AffinityHitsFillTheMeterProcBleedGrowAndDrain()
        {
            var p = Start();
            Weapon(p);
            // Sets the blood affinity through the console.
            Console.instance.TryRunCommand("affinity blood");
            var foe = Foe<Character>(new Vector3(0f, 30f, 5f), 1000f);   // near: it stays loaded through the ticks
            float plain = Taken(foe, Hit(p, 1f));
            var m = StatusBuildup.Meters[foe];
            Assert.Equal(25f / 180f, m.Value[StatusBuildup.Bleed], 3);   // 100 + 1000 x 0.08
            // Seven hits of 25 make 175 of 180.
            for (int i = 0; i < 6; i++) foe.Damage(Hit(p, 1f));
            Assert.Equal(plain + 150f, Taken(foe, Hit(p, 1f)), 2);      // the 8th hit fills it: 15% of max health
            // After the proc the meter restarts, and its size is now 1.5 x 180 = 270.
            foe.Damage(Hit(p, 1f));
            Assert.Equal(25f / 270f, m.Value[StatusBuildup.Bleed], 3);   // grown by 1.5
            Host.Tick(90);
            Assert.Equal(25f / 270f, m.Value[StatusBuildup.Bleed], 3);   // no drain within the delay
            Host.Tick(60);
            Assert.InRange(m.Value[StatusBuildup.Bleed], 0.005f, 0.02f); // then 8% a second
            Host.Tick(1500);
            foe.Damage(Hit(p, 1f));
            Assert.Equal(25f / 180f, m.Value[StatusBuildup.Bleed], 3);   // growth reset after 30 s
            // Skeletons get no meter at all.
            var skeleton = Foe<Character>(BlackForest, 1000f, "Skeleton");
            skeleton.Damage(Hit(p, 1f));
            Assert.False(StatusBuildup.Meters.ContainsKey(skeleton));
        }

        [Fact]
        public void FrostbiteWeakensPoisonTicksAndTheBogWitchShrugsOff()
        {
            var p = Start();
            var foe = Foe<Character>(new Vector3(0f, 30f, 5f), 1000f);   // near: it stays loaded through the ticks
            float plain = Taken(foe, Hit(p, 10f));
            for (int i = 0; i < 3; i++) foe.Damage(Hit(p, frost: 100f));   // 60 of 180 each
            // Three hits fill the meter into frostbite, and hits taken rise by 20%.
            Assert.Equal(plain * 1.2f, Taken(foe, Hit(p, 10f)), 3);
            float hp = foe.GetHealth();
            // Poison fills the meter, and over 550 ticks its ticking costs 8% of 1000.
            StatusBuildup.Add(foe, new[] { 0f, 0f, 500f, 0f, 0f, 0f });
            Host.Tick(550);
            Assert.Equal(hp - 80f, foe.GetHealth(), 1);                  // 8% over 10 s
            // With the third stat at 20, the player's poison meter is 190 and meter 4 is 170.
            SoulsData.SetStats(new[] { 10, 10, 20, 10, 10, 10, 10 });
            Assert.Equal(190f, StatusBuildup.Size(p, StatusBuildup.PlayerMeter, StatusBuildup.Poison));
            Assert.Equal(170f, StatusBuildup.Size(p, StatusBuildup.PlayerMeter, 4));
            // Bog Witch shrugs off the buildup: the meter is emptied and no health is lost.
            Wear(Talismans.BogWitch);
            hp = p.GetHealth();
            StatusBuildup.Add(p, new[] { 0f, 0f, 500f, 0f, 0f, 0f });
            Assert.Equal("Shrugged off", Said);
            Host.Tick(100);
            Assert.Equal(0f, StatusBuildup.PlayerMeter.Value[StatusBuildup.Poison]);
            Assert.True(p.GetHealth() >= hp);
        }

        // ---- 8. Thrown spears ----

        [Fact]
        public void OwnThrownSpearsAreTaggedAndOnlyTheThrowerPicksThemUp()
        {
            var p = Start();
            var spear = Weapon(p, prefab: "SpearFlint");
            dropped = new List<ItemDrop>();
            new Harmony("tests").Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.DropItem)),
                postfix: new HarmonyMethod(typeof(CombatTests), nameof(Dropped)));
            // Setup takes the spear as the thrown item, and OnHit with no collider lands it and
            // drops the spear.
            var proj = new GameObject("projectile").AddComponent<Projectile>();
            proj.Setup(p, Vector3.forward * 20f, 0f, new HitData(), spear, null);
            proj.OnHit(null, Vector3.zero, false, Vector3.up);
            var drop = Assert.Single(dropped);
            // The drop's ZDO carries the thrower's player id under RS_ThrownBy, and auto-pickup is
            // on for it.
            Assert.Equal(p.GetPlayerID(), drop.GetComponent<ZNetView>().GetZDO().GetLong("RS_ThrownBy"));
            Assert.True(drop.m_autoPickup);
            // A spear tagged with a different id is someone else's, so auto-pickup is off when its
            // ItemDrop is added.
            var theirs = new GameObject("SpearFlint");
            theirs.AddComponent<ZNetView>().GetZDO().Set("RS_ThrownBy", p.GetPlayerID() + 1);
            Assert.False(theirs.AddComponent<ItemDrop>().m_autoPickup);
        }

        // ---- 9. Greases and seals ----

        [Fact]
        public void GreasesSetTheAffinityAndSealsStrikeAFoeInReach()
        {
            var p = Start();
            var sword = Weapon(p);
            SoulsItems.Give(p, "RS_Grease_Rot", 1);
            // Rot grease sets the weapon's affinity to rot.
            Assert.True(Use(p, "RS_Grease_Rot"));
            Assert.Equal(StatusBuildup.Rot, StatusBuildup.Affinity(sword));
            SoulsItems.Give(p, SacredSeals.Seal, 1);
            p.EquipItem(p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == SacredSeals.Seal));
            p.m_lookDir = Vector3.forward;
            float eitr = p.GetEitr();
            // A seal cast with no foe in reach is refused and costs no eitr.
            Controls(p, attack: true);
            Assert.Equal("No foe in reach", Said);
            Assert.Equal(eitr, p.GetEitr());
            Foe<Character>(p.transform.position + new Vector3(0.9f, 0f, 10f));          // 0.4 m off the crosshair
            var foe = Foe<Character>(p.transform.position + new Vector3(0.7f, 0f, 15f), 1000f);
            // With foes placed ahead the seal casts, costing 2 eitr.
            Controls(p, attack: true);
            Assert.Equal(eitr - 2f, p.GetEitr(), 2);
            // The strike lands later: no damage after 45 ticks, and 20 to 60 after 55.
            Host.Tick(45);
            Assert.Equal(1000f, foe.GetHealth());
            Host.Tick(10);
            Assert.InRange(1000f - foe.GetHealth(), 20f, 60f);
        }
    }
}
