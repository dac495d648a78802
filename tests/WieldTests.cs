/*
 * Exercises weapon handling in a booted world by driving the player's own inputs: key presses with
 * a tick on each side, SetControls for attack and block, and mouse movement for lock-on. Swing
 * spawns a wolf 1.5 m ahead and holds the chosen control for 50 ticks, and Dealt reads the damage
 * back as lost health, so two swings can be compared. Most tests run in full mode and again with
 * the combat-only config text. A style change in the middle of a test checks that the off-hand
 * state is undone.
 */
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>Dual wielding, the Y weapon toggle and lock-on; guard break, proc kills and attack stamina.</summary>
    public class WieldTests
    {
        /// <summary>
        /// Config text that boots the plug-in in combat-only mode; it is a const so that InlineData
        /// can take it.
        /// </summary>
        const string CombatOnly = "[Systems]\nSouls Combat Only = true\n";

        static Player Start(string cfg = null)
        {
            Host.Boot(cfg);
            return Host.World();
        }

        static Character Spawn(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        static ItemDrop.ItemData Give(Player p, string prefab) => p.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "");
        static void Use(Player p, ItemDrop.ItemData item) => p.UseItem(p.GetInventory(), item, true);

        /// <summary>
        /// Press, tick, release, tick: the key is seen held on one frame and let go on the next.
        /// </summary>
        static void Key(KeyCode k)
        {
            Input.Press(k);
            Host.Tick();
            Input.Release(k);
            Host.Tick();
        }

        /// <summary>
        /// The same flag fills both the press and the hold argument of SetControls for attack and
        /// for block; everything else, including movement, stays off.
        /// </summary>
        static void Controls(Player p, bool attack = false, bool block = false) =>
            p.SetControls(Vector3.zero, attack, attack, false, false, block, block, false, false, false, false, false);

        /// <summary>A wolf in reach takes one swing (Attack, or Guard).</summary>
        static Character Swing(Player p, bool guard)
        {
            var wolf = Spawn("Wolf", p.transform.position + p.transform.forward * 1.5f);
            Controls(p, attack: !guard, block: guard);
            Host.Tick(50);
            return wolf;
        }

        /// <summary>
        /// Assumes the character started at full health.
        /// </summary>
        static float Dealt(Character c) => c.GetMaxHealth() - c.GetHealth();

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheModifierPutsASecondSwordInTheLeftHandAndGuardSwingsIt(bool combatOnly)
        {
            var p = Start(combatOnly ? CombatOnly : null);
            ItemDrop.ItemData iron = Give(p, "SwordIron"), bronze = Give(p, "SwordBronze");
            Use(p, bronze);
            // Baseline: what the bronze sword deals from the main hand.
            float own = Dealt(Swing(p, false));
            Use(p, iron);
            Input.Press(KeyCode.E);   // Use: the two-hand modifier's default binding
            // Using bronze while the modifier is held sends it to the left hand and leaves iron in
            // the main hand.
            Use(p, bronze);
            Input.Release(KeyCode.E);
            Assert.Same(bronze, DualWield.LeftWeapon(p));
            Assert.Same(iron, p.GetCurrentWeapon());
            // The guard control swings the left sword, which deals bronze's own damage to three
            // decimals.
            Assert.Equal(own, Dealt(Swing(p, true)), 3);
            if (combatOnly) return;   // there the style setting doesn't apply
            // Changing the style drops the left weapon but keeps the main one.
            Host.Set("Combat", "Combat style", "GoosCombatOverhaul");
            Assert.Null(DualWield.LeftWeapon(p));
            Assert.Same(iron, p.GetCurrentWeapon());
        }

        [Theory]
        [InlineData(null)]
        [InlineData(CombatOnly)]
        [InlineData("[Combat]\nStyle revision = 1\nCombat style = GoosCombatOverhaul\n")]
        public void YSwitchesBetweenTwoSwordsAndSaysWhenThereIsNoOther(string cfg)
        {
            var p = Start(cfg);
            ItemDrop.ItemData iron = Give(p, "SwordIron"), bronze = Give(p, "SwordBronze");
            Use(p, iron);
            // Bronze is in the bag but has never been wielded, so Y finds no other weapon: it
            // toggles to a weapon held before, not to anything in the bag.
            Key(KeyCode.Y);
            Assert.Equal("No other weapon to switch to", MessageHud.instance.m_lastMessage);
            Use(p, bronze);
            Key(KeyCode.Y);
            Assert.Same(iron, p.GetCurrentWeapon());
            Key(KeyCode.Y);
            Assert.Same(bronze, p.GetCurrentWeapon());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LockOnTakesTheFoeAheadSwitchesAndMovesOnOrEndsWithTheKill(bool auto)
        {
            var p = Start();
            // Auto lock-on decides below whether a kill hands the lock to the next foe or ends it.
            Host.Set(ErEngine.Settings.CONTROLS, "ToggleAutoLock-On", auto.ToString());
            // One wolf is 5 m straight ahead; the other is 4 m to the right and 8 m ahead.
            var ahead = Spawn("Wolf", p.transform.position + new Vector3(0f, 0f, 5f));
            var right = Spawn("Wolf", p.transform.position + new Vector3(4f, 0f, 8f));
            Key(KeyCode.CapsLock);
            Assert.Same(ahead, LockOn.Target);
            // Moving the mouse right switches the lock to the right-hand wolf and turns the player
            // to face it within 1 degree.
            Input.MoveMouse(new Vector2(100f, 0f));
            Host.Tick();
            Assert.Same(right, LockOn.Target);
            Assert.True(Vector3.Angle(p.transform.forward, right.transform.position - p.transform.position) < 1f);
            // With auto lock-on the kill moves the lock to the wolf that is left; without it the
            // lock ends and CapsLock has to pick that wolf again.
            right.Damage(CombatTests.Hit(p, 1000f));
            Host.Tick();
            Assert.Same(auto ? ahead : null, LockOn.Target);
            if (!auto) Key(KeyCode.CapsLock);
            Assert.Same(ahead, LockOn.Target);
            p.transform.position -= new Vector3(0f, 0f, 41f);   // 46 m off, past 1.5 x the 30 m range
            Host.Tick();
            Assert.Null(LockOn.Target);
        }

        [Fact]
        public void ABleedProcThatKillsPaysItsRunes()
        {
            var p = Start();
            // A buildup of 1000 per hit makes one hit enough to proc, and a bleed of 100% of max
            // health makes the proc lethal.
            Host.Set("Status buildup", "Affinity buildup per hit", "1000");
            Host.Set("Status buildup", "Bleed % of max health", "100");
            Host.Set("Difficulty", "Difficulty", "Hard");   // enemy health x1.5, which a proc skips
            Use(p, Give(p, "KnifeFlint"));
            // The command gives the flint knife the blood affinity.
            Console.instance.TryRunCommand("affinity blood");
            var wolf = Swing(p, false);
            Assert.True(wolf.IsDead());
            // A kill made by the proc still awards runes.
            Assert.True(SoulsData.Runes > 0);
        }

        [Fact]
        public void ABlockWithoutStaminaBreaksAndTheFrozenDrakeHeartCutsALowStaminaSwing()
        {
            var p = Start();
            Use(p, Give(p, "SwordIron"));
            var wolf = Spawn("Wolf", p.transform.position + Vector3.forward * 1.5f);
            // Baseline damage from the wolf's hit while not blocking.
            float open = CombatTests.Taken(p, CombatTests.Hit(wolf, 5f));
            // With all stamina drained, the block breaks: the hit lands at full damage and the
            // player staggers.
            p.UseStamina(p.GetStamina());
            Controls(p, block: true);
            Assert.Equal(open, CombatTests.Taken(p, CombatTests.Hit(wolf, 5f)), 3);
            Assert.True(p.IsStaggering());

            // The talisman is learned by reading its scroll and then worn in slot 0.
            Use(p, Give(p, TalismanScrolls.IdFor(Talismans.Find(Talismans.FrozenDrakeHeart))));
            Talismans.Equip(p, 0, Talismans.FrozenDrakeHeart);
            // Lets go of block and lets 60 ticks pass before the stamina is set.
            Controls(p);
            Host.Tick(60);
            // Adds the difference, which may be negative, so stamina ends at exactly 25% of max.
            p.AddStamina(p.GetMaxStamina() * 0.25f - p.GetStamina());
            float before = p.GetStamina();
            Controls(p, attack: true);
            // At that stamina the attack costs exactly 7.
            Assert.Equal(7f, before - p.GetStamina(), 3);
        }
    }
}
