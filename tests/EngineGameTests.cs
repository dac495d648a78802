/*
 * Integration tests that boot the host with baked animation data, spawn the local player and drive
 * it frame by frame with simulated keys. They check that the engine's Controller follows its
 * master setting and toggle key, takes the moveset from a per-item entry or the item's type, lands
 * a swing once, and hands control back to the game for the hammer, a bow or, when configured,
 * empty hands. Start, Hold and Tap are the shared steps: Start boots with the data hook, Hold
 * equips and ticks once so the change is seen, and Tap presses, releases and waits.
 */
using System.Linq;
using ErEngine;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Elden Ring engine in the game: its master switch, the held weapon's moveset, swings
    /// that land, ground in the start.</summary>
    public class EngineGameTests
    {
        /// <summary>
        /// cfg is raw config text handed to Boot; the before hook writes the baked data file so it
        /// exists when the world loads, and the two ticks give the Controller its first frames
        /// before the test looks for it.
        /// </summary>
        static Player Start(string cfg = null)
        {
            Host.Boot(cfg, before: EngineTests.WriteData);
            var player = Host.World();
            Host.Tick(2);
            return player;
        }

        static void Hold(Player player, string prefab)
        {
            // Adds one of the prefab to the inventory under the player's id and name and equips
            // what comes back; the single tick lets the engine notice the new weapon before the
            // caller asserts on its moveset.
            player.EquipItem(player.GetInventory().AddItem(prefab, 1, 1, 0, player.GetPlayerID(), player.GetPlayerName()));
            Host.Tick(1);
        }

        static void Tap(KeyCode key, int frames = 60)
        {
            // Holding for two frames makes the press register; frames then runs the action on, so
            // the default 60 lets a swing or roll finish, while a short value stops partway
            // through one.
            Input.Press(key); Host.Tick(2); Input.Release(key); Host.Tick(frames);
        }

        [Fact]
        public void TheStartsPlayerStandsOnTheGround()
        {
            var player = Start();
            Host.Tick(100);
            Assert.True(player.GetComponent<Controller>().Active);
            // After 100 frames the player must still be active and resting at y 30 within three
            // decimals, neither falling through nor floating.
            Assert.Equal(30f, player.transform.position.y, 3);
        }

        [Fact]
        public void TheMasterSwitchAndItsKey()
        {
            // Disabled in config with F7 as the toggle: no Controller is added, and although
            // moveDir points forward z stays at 0.
            var player = Start("[1 - General]\nEnabled = false\nToggleKey = F7\n");
            player.m_moveDir = Vector3.forward;
            Host.Tick(10);
            Assert.Null(player.GetComponent<Controller>());
            Assert.Equal(0f, player.transform.position.z);

            // The first press turns the setting on; within ten frames a Controller exists, is
            // active, and carries the player past 0.3 m along z.
            Tap(KeyCode.F7, 10);
            var c = player.GetComponent<Controller>();
            Assert.True(Settings.Enabled.Value && c.Active && player.transform.position.z > 0.3f);
            // A second press, checked after one frame, turns both the setting and the Controller
            // off and drops its Sim.
            Tap(KeyCode.F7, 1);
            Assert.False(Settings.Enabled.Value || c.Active);
            Assert.Null(c.Sim);
        }

        [Fact]
        public void TheHeldWeaponsMovesetGoesToTheSim()
        {
            var player = Start();
            var c = player.GetComponent<Controller>();
            Hold(player, "THSwordKrom");
            Assert.Equal("Inseparable Sword", c.Sim.Moveset); // the list's own Knight's Greatsword
            // A per-prefab entry in the moveset list takes precedence over the item type's
            // moveset.
            Host.Set(WeaponMovesets.SECTION, "WeaponMovesets", "SpearFlint=Cross-Naginata");
            Hold(player, "SpearFlint");
            Assert.Equal("Cross-Naginata", c.Sim.Moveset);
            Hold(player, "SwordIron");
            Assert.Equal("Longsword", c.Sim.Moveset); // its type's
            // Changing the list while the sword is still held must reach the Sim within one tick,
            // with no re-equip.
            Host.Set(WeaponMovesets.SECTION, "WeaponMovesets", "SpearFlint=Cross-Naginata; SwordIron=Claymore");
            Host.Tick(1);
            Assert.Equal("Claymore", c.Sim.Moveset);

            // the Claymore's light attack is its clip's 4 frames long, not the plain 30
            Tap(KeyCode.Mouse0, 8);
            Assert.Equal(ErEngine.Sim.StateKind.Ground, c.Sim.State);
        }

        [Fact]
        public void TheSimsSwingHitsTheFoeInFrontOnce()
        {
            var player = Start();
            Hold(player, "KnifeFlint");
            // A boar one metre ahead at the player's height, its health set to 100 so damage reads
            // straight off.
            var boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(0f, 30f, 1f), Quaternion.identity).GetComponent<Character>();
            boar.SetMaxHealth(100f);
            boar.SetHealth(100f);

            Tap(KeyCode.Mouse0);
            // The knife swing takes 12, from 100 to 88, exactly once; a second hit in the same
            // swing would leave less.
            Assert.Equal(88f, boar.GetHealth(), 3);
            // a backstep: halfway through it the boar is in reach in front, and nothing lands
            Tap(KeyCode.LeftShift);
            // Shift here yields a backstep, and its frames must leave the boar's health at 88.
            Assert.Equal(ErEngine.Sim.ActionTag.Backstep, player.GetComponent<Controller>().Sim.Act.Id.Tag);
            Assert.Equal(88f, boar.GetHealth(), 3);
        }

        [Fact]
        public void TheHammerIsTheGamesOwnAndAWeaponTakesOver()
        {
            var player = Start();
            var c = player.GetComponent<Controller>();
            // With regeneration off, the stamina difference counts only what is spent.
            player.m_staminaRegen = 0f;
            CraftRuneTests.Give(player, "Wood", 2);
            float stamina = player.GetStamina();
            CraftRuneTests.Place(player, "Hammer", "woodwall");
            Host.Tick(60);
            Assert.False(c.Active);
            // Exactly one placed piece exists, the wall the hammer built.
            Assert.Equal("woodwall(Clone)", Piece.s_allPieces.Single().name);
            Assert.Equal(5f, stamina - player.GetStamina(), 3);            // the Hammer's, and no engine swing
            Hold(player, "KnifeFlint");
            // A melee weapon brings the engine back; the bow hands control back to the game.
            Assert.True(c.Active);
            Hold(player, "Bow");
            Assert.False(c.Active);
        }

        [Fact]
        public void EmptyHandsMoveAsTheGamesOrSwingTheEnginesFists()
        {
            // With the empty-handed setting on, bare hands leave movement to the game and the
            // engine stays inactive.
            var player = Start("[2 - Controls]\nValheimEmptyHanded = true\n");
            var c = player.GetComponent<Controller>();
            player.m_moveDir = Vector3.forward;
            Host.Tick(10);
            Assert.False(c.Active);
            // The tuple checks z and speed together: no displacement yet, while the velocity
            // already reads 10.
            Assert.Equal((0f, 10f), (player.transform.position.z, player.GetVelocity().magnitude));

            player.m_moveDir = Vector3.zero;
            // With the setting off, bare hands become the engine's fists, and the tap that follows
            // both activates the engine and lands one hit.
            Host.Set(Settings.CONTROLS, "ValheimEmptyHanded", "false");
            var boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(0f, 30f, 1f), Quaternion.identity).GetComponent<Character>();
            boar.SetMaxHealth(100f);
            boar.SetHealth(100f);
            Tap(KeyCode.Mouse0);
            Assert.True(c.Active);
            Assert.Equal(94f, boar.GetHealth(), 3);                         // the unarmed weapon's 6, once
        }
    }
}
