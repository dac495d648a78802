/*
 * Checks Sites of Grace, the Systems mode switch, difficulty tiers, settings pages, fall damage,
 * enemy scaling, regeneration and mead removal in a booted world. Start turns the mode on by
 * default, and Hammer and Place build a grace the way a player does: select it in the hammer's
 * piece table, then click. The level screen and the Travel page are read back through Unity UI
 * objects under GUIManager.CustomGUIFront, found by name. Settings pages are edited through
 * RhSettings rows, as a player would. Host.Set writes a config entry directly, and the tests
 * expect each change to apply at once.
 */
using System.Linq;
using Jotunn.Managers;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Sites of Grace, the world rules and the settings pages.</summary>
    public class WorldTests
    {
        internal static Player Start(bool eldenRing = true)
        {
            Host.Boot();
            var p = Host.World();
            // Passing false leaves the mode off, so the tests can compare the world with and
            // without it.
            if (eldenRing) Host.Set("Systems", "Elden Ring mode", "true");
            return p;
        }

        // The hammer in hand, with stone for five graces.
        internal static PieceTable Hammer(Player p)
        {
            p.GetInventory().AddItem("Stone", 50, 1, 0, 0L, "");
            var hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "");
            p.EquipItem(hammer);
            return hammer.m_shared.m_buildPieces;
        }

        // Picks the grace from the hammer's menu and places it in front of the player.
        internal static SiteOfGrace.Grace Place(PieceTable hammer)
        {
            // Single throws if the menu lacks the grace or lists it twice.
            hammer.SetSelected(hammer.GetAvailablePieces().Single(x => x.name == SiteOfGrace.PrefabName));
            // Mouse0 is held for one tick to place the piece, then released.
            Input.Press(KeyCode.Mouse0);
            Host.Tick();
            Input.Release(KeyCode.Mouse0);
            // The newest entry in Piece.s_allPieces is the grace just placed.
            return Piece.s_allPieces.Last().GetComponent<SiteOfGrace.Grace>();
        }

        private static Piece GracePiece => PrefabManager.Instance.GetPrefab(SiteOfGrace.PrefabName).GetComponent<Piece>();

        private static Button[] Buttons(string label) =>
            GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Where(b => b.name == label).ToArray();

        /// <summary>
        /// The Travel page is the object named Travel that has no Button, which sets it apart from
        /// the buttons that share the name.
        /// </summary>
        private static GameObject TravelPage => GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>()
            .First(t => t.name == "Travel" && t.GetComponent<Button>() == null).gameObject;

        // The Travel page's own labels in order: name, info per shown row, then the page counter.
        private static string[] TravelTexts => TravelPage.GetComponentsInChildren<Text>()
            .Where(t => t.transform.parent == TravelPage.transform).Select(t => t.text).ToArray();

        /// <summary>
        /// Section headers can share a title with a setting row, so they are skipped.
        /// </summary>
        private static RhSettings.Row Row(string page, string title) => RhSettings.Pages[page].Rows.First(r => r.Title == title && r.Kind != RhSettings.Kind.Section);

        private static string LastMessage => MessageHud.instance.m_lastMessage;

        [Fact]
        public void TheHammerBuildsAGraceAndRestingThereRefillsDiscoversPinsAndOpensTheScreen()
        {
            var p = Start();
            SoulsData.SetInt("FlaskLeft", 0);
            var grace = Place(Hammer(p));
            // Placing one grace takes 10 of the 50 stone.
            Assert.Equal(40, p.GetInventory().CountItems("$item_stone"));

            Assert.True(grace.Interact(p, false, false));

            Assert.True(LevelScreen.IsOpen);
            var panel = (RectTransform)GUIManager.CustomGUIFront.GetComponentsInChildren<Image>().First(i => i.name == "Woodpanel").transform;
            // The panel's left edge is anchored at 74% of the screen width.
            Assert.Equal(0.74f, panel.anchorMin.x);
            // Resting refills the empty flask, records the grace, seats the player at SitDistance
            // and sets the respawn point to where the player sits.
            Assert.Equal(Flask.MaxCharges, Flask.Charges);
            Assert.Equal(new[] { grace.transform.position }, SoulsData.DiscoveredGraces());
            Assert.True(p.IsSitting());
            Assert.Equal(Plugin.SitDistance.Value, Vector3.Distance(p.transform.position, grace.transform.position), 3);
            Assert.Equal(p.transform.position, Game.instance.GetPlayerProfile().GetCustomSpawnPoint());
            Buttons("Travel")[0].onClick.Invoke();
            // With one grace known, the page shows its name, "You are here" and the page counter.
            Assert.Equal(new[] { "Site of Grace", "You are here", "Page 1 / 1" }, TravelTexts);

            LevelScreen.Close();
            // Closing the screen stands the player up, and the next tick adds the map pin.
            Assert.False(p.IsSitting());
            Host.Tick();
            Assert.Equal("Site of Grace", Minimap.instance.m_pins.Single().m_name);
            Host.Set("Site of Grace", "Map names", "HoverOnly");
            Host.Tick();
            // With HoverOnly, the biome name is added to the pin's name.
            Assert.Equal("Site of Grace, Meadows", Minimap.instance.m_pins.Single().m_name);
        }

        [Fact]
        public void RestingOutsideEldenRingModeKeepsTheBedRespawn()
        {
            var p = Start(false);
            Place(Hammer(p)).Interact(p, false, false);
            Assert.True(LevelScreen.IsOpen);
            // With the mode off, resting still opens the screen but sets no custom spawn point, so
            // the bed respawn stays.
            Assert.False(Game.instance.GetPlayerProfile().HaveCustomSpawnPoint());
        }

        [Fact]
        public void TravelListsNearestFirstEightAPageAndTeleports()
        {
            var p = Start();
            // Ten graces along the x axis in mixed order; with the player at the origin, each
            // distance equals its d.
            foreach (int d in new[] { 700, 100, 900, 300, 1000, 200, 600, 400, 800, 500 })
                SoulsData.DiscoverGrace(new Vector3(d, 30f, 0f));
            LevelScreen.Open(true);
            Buttons("Travel")[0].onClick.Invoke();

            var texts = TravelTexts;
            // Eight rows of name and distance plus the counter make 17 labels; the distances sit
            // at the odd indices 1 to 15 and come out nearest first.
            Assert.Equal(17, texts.Length);
            Assert.Equal(new[] { "100 m away", "200 m away", "300 m away", "400 m away", "500 m away", "600 m away", "700 m away", "800 m away" },
                Enumerable.Range(0, 8).Select(i => texts[i * 2 + 1]));
            Assert.Equal("Page 1 / 2", texts[16]);
            Buttons("Next >")[0].onClick.Invoke();
            // Page two holds the last two graces, and 1000 m is shown as 1.0 km.
            Assert.Equal(new[] { "Site of Grace", "900 m away", "Site of Grace", "1.0 km away", "Page 2 / 2" }, TravelTexts);
            Buttons("< Prev")[0].onClick.Invoke();

            // Index 0 is the button that opens the page; index 1 is the first row on page one, the
            // grace 100 m away.
            Buttons("Travel")[1].onClick.Invoke();
            Assert.False(LevelScreen.IsOpen);
            Assert.InRange(Vector3.Distance(p.transform.position, new Vector3(100f, 30f, 0f)), 1.5f, 2.5f);

            Console.instance.TryRunCommand("graces");
            // The console lists all ten graces; the nearest, the one just reached, is about 2 m
            // away.
            Assert.StartsWith("Site of Grace: 2 m", Console.instance.m_lines.First(l => l.StartsWith("Site of Grace")));
            Assert.Equal(10, Console.instance.m_lines.Count(l => l.StartsWith("Site of Grace")));
        }

        [Fact]
        public void TravelRefusesWhileCarryingOre()
        {
            var p = Start();
            SoulsData.DiscoverGrace(new Vector3(300f, 30f, 0f));
            p.GetInventory().AddItem("CopperOre", 1, 1, 0, 0L, "");
            LevelScreen.Open(true);
            Buttons("Travel")[0].onClick.Invoke();
            // Carrying ore makes the row button non-interactable and shows the reason on the page.
            Assert.False(Buttons("Travel")[1].interactable);
            Assert.True(CharacterTests.Shows("You can't travel while carrying ore or metals"));

            // Clicking anyway is still refused: the player stays put, the message is shown and the
            // screen stays open.
            Buttons("Travel")[1].onClick.Invoke();

            Assert.Equal(new Vector3(0f, 30f, 0f), p.transform.position);
            Assert.Equal("You can't travel while carrying ore or metals", LastMessage);
            Assert.True(LevelScreen.IsOpen);
        }

        [Fact]
        public void EldenRingModeSwitchesGracesFlasksPortalsAndTheBuildLimit()
        {
            var p = Start(false);
            var hammer = Hammer(p);
            Place(hammer);
            var portalPrefab = ZNetScene.instance.GetPrefab("portal_wood");
            var portal = Object.Instantiate(portalPrefab).GetComponent<TeleportWorld>();
            portal.m_target = Object.Instantiate(portalPrefab, new Vector3(100f, 30f, 0f), Quaternion.identity).GetComponent<TeleportWorld>();
            var seed = ObjectDB.instance.GetItemPrefab("RS_GoldenSeed");
            p.GetInventory().AddItem("RS_GoldenSeed", 2, 1, 0, 0L, "");
            // Three pieces are offered with the mode off.
            Assert.Equal(3, hammer.GetAvailablePieces().Count);

            // Turning the mode on turns on graces and the flask at the same moment.
            Host.Set("Systems", "Elden Ring mode", "true");
            Assert.True(Plugin.GraceSystem.Value);
            Assert.True(Flask.Enabled);
            Assert.Equal("woodwall", hammer.GetAvailablePieces().Single().name);   // no portal, and the one grace allowed is built
            // The portal refuses with a message and the two seeds stay in the bag.
            portal.Teleport(p);
            Assert.Equal(new Vector3(0f, 30f, 0f), p.transform.position);
            Assert.StartsWith("Portals don't work", LastMessage);
            Assert.Equal(2, p.GetInventory().CountItems(seed.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));

            // Turning the mode off takes the seeds out of the bag and gives back the full piece
            // list.
            Host.Set("Systems", "Elden Ring mode", "false");
            Assert.False(Plugin.GraceSystem.Value);
            Assert.False(Flask.Enabled);
            Assert.Equal(3, hammer.GetAvailablePieces().Count);
            Assert.Equal(0, p.GetInventory().CountItems(seed.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            portal.Teleport(p);
            // The portal now works and lands the player within 2 m of its target.
            Assert.True(Vector3.Distance(p.transform.position, new Vector3(100f, 30f, 0f)) < 2f);
        }

        [Theory]
        [InlineData(Difficulty.Tier.Story, 0.75f, 0.5f, 1.5f, 1f, 0.5f, false, false, false)]
        [InlineData(Difficulty.Tier.Nightmare, 2f, 1.75f, 0.7f, 1.2f, 2f, true, true, true)]
        public void DifficultyTiersSetTheRatesAndRules(Difficulty.Tier tier, float health, float enemy, float player, float speed,
            float stars, bool noRegen, bool noEitr, bool noMeads)
        {
            Start();
            Host.Set("Systems", "Built graces per world", "-1");
            // The tier is set through the settings row, the way a player changes it.
            Row("rs_difficulty", "Difficulty").SetI((int)tier);

            Assert.Equal(health, Difficulty.EnemyHealth);
            Assert.Equal(new[] { enemy, player, speed, stars },
                new[] { Game.m_enemyDamageRate, Game.m_playerDamageRate, Game.m_enemySpeedSize, Game.m_enemyLevelUpRate });
            Assert.Equal(new[] { noRegen, noEitr, noMeads }, new[] { Difficulty.NoHealthRegen, Difficulty.NoEitrRegen, Difficulty.NoMeads });
            // Only Nightmare disables building the grace.
            Assert.Equal(tier != Difficulty.Tier.Nightmare, GracePiece.m_enabled);
            // The row shows the enemy damage rate as a percent: 1.75 reads 175.
            Assert.Equal(enemy * 100f, Row("rs_difficulty", "Enemy damage").GetF());
        }

        [Fact]
        public void CustomLetsAnAdminSetEachRowAndOffLeavesTheWorldsOwn()
        {
            Start();
            var damage = Row("rs_difficulty", "Enemy damage");
            // Outside the Custom tier, editing the row leaves the rate at 1.
            damage.SetF(200f);
            Assert.Equal(1f, Game.m_enemyDamageRate);

            Row("rs_difficulty", "Difficulty").SetI((int)Difficulty.Tier.Custom);
            // In Custom, 200% gives a rate of 2 and 300% enemy health gives 3; turning Health
            // regen on clears NoHealthRegen, while NoEitrRegen stays set.
            damage.SetF(200f);
            Row("rs_difficulty", "Enemy health").SetF(300f);
            Row("rs_difficulty", "Health regen").Set(true);
            Assert.Equal(2f, Game.m_enemyDamageRate);
            Assert.Equal(3f, Difficulty.EnemyHealth);
            Assert.False(Difficulty.NoHealthRegen);
            Assert.True(Difficulty.NoEitrRegen);

            RhServer.IsAdmin = false;
            // An edit from a player who is not an admin is ignored.
            damage.SetF(100f);
            RhServer.IsAdmin = true;
            Assert.Equal(2f, Game.m_enemyDamageRate);

            // Off restores the world's own rates and regen and enables the grace again.
            Row("rs_difficulty", "Difficulty").SetI((int)Difficulty.Tier.Off);
            Assert.Equal(1f, Game.m_enemyDamageRate);
            Assert.Equal(1f, Difficulty.EnemyHealth);
            Assert.False(Difficulty.NoHealthRegen);
            Assert.True(GracePiece.m_enabled);
        }

        [Fact]
        public void SettingsPagesReadAndWriteTheirEntries()
        {
            Start(false);
            Assert.Equal("Difficulty", RhSettings.Pages["rs_difficulty"].Title);
            var fall = Row("rs_systems", "Fall damage");
            // The page writes the setting and reads the same value back.
            fall.SetF(40f);
            Assert.Equal(40f, FallDamage.Percent.Value);
            Assert.Equal(40f, fall.GetF());
            Row("rs_systems", "Elden Ring mode").Set(true);
            Assert.True(Plugin.EldenRingMode.Value);
            // Turning Players nearby off makes its dependent row inactive.
            Row("rs_difficulty", "Players nearby").Set(false);
            Assert.False(EnemyScaling.Players.Value);
            Assert.False(Row("rs_difficulty", "Health per extra player").Active());
            // The entry holds whole days, so 7.4 is stored as 7.
            Row("rs_systems", "Days between respawns").SetF(7.4f);
            Assert.Equal(7, DungeonRespawn.Days.Value);

            var only = Row("rs_systems", "Souls Combat Only");
            var warning = RhSettings.Pages["rs_systems"].Rows[RhSettings.Pages["rs_systems"].Rows.IndexOf(only) + 1];
            // Setting the row only stages the change: Get reports true while the config value
            // stays false, and the row below shows a warning.
            only.Set(true);
            Assert.True(only.Get());
            Assert.False(CombatOnly.Setting.Value);
            Assert.Contains("turns OFF everything", warning.DynamicTitle());
            // Cancel drops the staged value and clears the warning.
            Row("rs_systems", "Cancel").OnClick();
            Assert.False(only.Get());
            Assert.Equal("", warning.DynamicTitle());

            only.Set(true);
            // Confirm writes the config value, but the mode stays inactive until a restart, and
            // the warning says so.
            Row("rs_systems", "Confirm").OnClick();
            Assert.True(CombatOnly.Setting.Value);
            Assert.False(CombatOnly.Active);
            Assert.Contains("Restart the game", warning.DynamicTitle());
        }

        [Fact]
        public void CombatOnlyBuildsOnlyTheReducedPage()
        {
            // Combat-only mode builds no difficulty page, and its systems page leaves out the mode
            // switch.
            Host.Boot("[Systems]\nSouls Combat Only = true\n");
            Assert.False(RhSettings.Pages.ContainsKey("rs_difficulty"));
            var titles = RhSettings.Pages["rs_systems"].Rows.Select(r => r.Title).ToList();
            Assert.Contains("Souls Combat Only", titles);
            Assert.Contains("Build Elden Ring data", titles);
            Assert.DoesNotContain("Elden Ring mode", titles);
        }

        [Fact]
        public void FallDamageFollowsItsShare()
        {
            var p = Start(false);
            // 30% of a 10-point fall is 3.
            Host.Set("Player", "Fall damage %", "30");
            float before = p.GetHealth();
            var hit = new HitData { m_hitType = HitData.HitType.Fall };
            hit.m_damage.m_damage = 10f;
            p.Damage(hit);
            Assert.Equal(3f, before - p.GetHealth(), 3);
        }

        [Theory]
        [InlineData(true, true, true, 100f, 60f)]
        [InlineData(false, true, true, 100f, 30f)]
        [InlineData(true, false, true, 100f, 40f)]
        [InlineData(true, true, false, 100f, 50f)]
        [InlineData(true, true, true, 5f, 45f)]
        [InlineData(false, false, false, 100f, 0f)]
        public void EnemiesScaleWithPlayersLevelAndBosses(bool players, bool level, bool bosses, float cap, float bonusPct)
        {
            Start(false);
            Host.Set("Enemy scaling", "Players nearby", players.ToString());
            Host.Set("Enemy scaling", "Player level", level.ToString());
            Host.Set("Enemy scaling", "Bosses defeated", bosses.ToString());
            Host.Set("Enemy scaling", "Level bonus cap %", cap.ToString(System.Globalization.CultureInfo.InvariantCulture));
            SoulsData.SetStats(new[] { 30, 10, 10, 10, 10, 10, 10 });   // level 21: +20 levels
            var kill = new HitData();
            kill.m_damage.m_damage = 1e6f;
            // Killing a boss makes one boss count as defeated.
            Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr")).GetComponent<Character>().Damage(kill);
            // A second player 50 m away counts as one extra player nearby.
            var other = new GameObject("Friend").AddComponent<Player>();
            other.transform.position = new Vector3(0f, 30f, 50f);
            var foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(5f, 30f, 0f), Quaternion.identity).GetComponent<Character>();
            foe.SetMaxHealth(1000f);
            foe.SetHealth(1000f);

            var hit = new HitData();
            hit.m_damage.m_damage = 100f;
            foe.Damage(hit);
            // The foe's health bonus divides incoming damage; from the cases, players add 30%,
            // bosses 10% and levels 20% unless capped, so with everything on 100 becomes 62.5.
            Assert.Equal(100f / (1f + bonusPct / 100f), 1000f - foe.GetHealth(), 2);

            // Damage: 4% per extra player, 0.5% per level (capped), 5% per boss.
            float dmgBonus = (players ? 4f : 0f) + (level ? Mathf.Min(10f, cap) : 0f) + (bosses ? 5f : 0f);
            float before = other.GetHealth();
            var bite = new HitData();
            bite.m_damage.m_damage = 10f;
            bite.SetAttacker(foe);
            other.Damage(bite);
            // With everything on and a cap of 100, the bonus is 4 + 10 + 5 = 19, so the bite deals
            // 11.9; a cap of 5 brings it down to 11.4.
            Assert.Equal(10f * (1f + dmgBonus / 100f), before - other.GetHealth(), 2);
        }

        [Fact]
        public void RegenFollowsTheFlaskSystemAndDifficulty()
        {
            var p = Start();
            // Eating the meat gives a food buff whose regen the later steps depend on.
            p.ConsumeItem(p.GetInventory(), p.GetInventory().AddItem("CookedMeat", 1, 1, 0, 0L, ""));
            Host.Tick();
            p.SetHealth(20f);
            p.UseEitr(30f);
            float eitr = p.GetEitr();
            Host.Tick(510);
            // With the mode on at the default difficulty, 510 ticks restore neither health nor
            // eitr.
            Assert.Equal(20f, p.GetHealth());
            Assert.Equal(eitr, p.GetEitr());

            Host.Set("Difficulty", "Difficulty", "Easy");
            Host.Tick(510);
            // On Easy, eitr regenerates while health still doesn't.
            Assert.Equal(20f, p.GetHealth());
            Assert.True(p.GetEitr() > eitr);

            Host.Set("Difficulty", "Difficulty", "Story");
            Host.Tick(510);
            Assert.Equal(22f, p.GetHealth(), 3);            // the meat's 2 every 10 s

            Host.Set("Difficulty", "Difficulty", "Normal");
            Host.Set("Systems", "Elden Ring mode", "false");
            Host.Tick(510);
            // Back on Normal with the mode off, health regenerates again past the meat-only level.
            Assert.True(p.GetHealth() > 22f);
        }

        [Fact]
        public void RemovedMeadsCantBeMadeOrDrunk()
        {
            // The mode is already on in the config when the world boots.
            Host.Boot("[Systems]\nElden Ring mode = true\nMode revision = 1\n");
            var inv = Host.World().GetInventory();
            var mead = inv.AddItem("MeadHealthMinor", 1, 1, 0, 0L, "");
            var recipe = ObjectDB.instance.GetRecipe(mead);

            // The mead's recipe is disabled and drinking it is refused, so the mead stays in the
            // bag.
            Assert.False(recipe.m_enabled);
            Assert.False(Player.m_localPlayer.ConsumeItem(inv, mead));
            Assert.Equal(1, inv.CountItems("$item_mead_hp_minor"));

            Host.Set("Difficulty", "Difficulty", "Story");
            ItemManager.InvokeOnItemsRegistered();   // the next world load
            // On Story, the recipe and the drink come back once items are registered again.
            Assert.True(recipe.m_enabled);
            Assert.True(Player.m_localPlayer.ConsumeItem(inv, mead));
            Assert.Equal(0, inv.CountItems("$item_mead_hp_minor"));
        }
    }
}
