/*
 * Binds the second combat section of the config: whether guards can break, the share of a blocked
 * hit that leaks through each shield class, the weapon block boost, and the flask lock, feint,
 * backstep and roll-out-of-attack switches with their numbers. BindGuard runs from
 * CombatConfig.Bind after BindDamage, and every entry here stays null until then. It also holds a
 * one-time migration keyed on a hidden revision entry, so an old 0.07 shield chip is already moved
 * to 0.05 when Bind returns.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// These entries are null until Bind runs, and the patches read them on every hit.
    /// </summary>
    public static partial class CombatConfig
    {
        /// <summary>
        /// The switches turn each rule on or off, and the floats give the numbers those rules use.
        /// </summary>
        public static ConfigEntry<bool> GuardBreak;
        public static ConfigEntry<bool> FlaskLock;
        public static ConfigEntry<bool> Feint;
        public static ConfigEntry<bool> Backstep;
        public static ConfigEntry<bool> DodgeCancel;
        public static ConfigEntry<float> BucklerChip;
        public static ConfigEntry<float> ShieldChip;
        public static ConfigEntry<float> TowerChip;
        public static ConfigEntry<float> WeaponGuard;
        public static ConfigEntry<float> BackstepStamina;
        public static ConfigEntry<float> DodgeCancelFrom;

        private static void BindGuard(ConfigFile c)
        {
            GuardBreak = c.Bind("Combat (Elden Ring) 2", "Guard break", true,
                "Blocking a hit with too little stamina breaks your guard: you stagger and the hit gets through.");
            // Bucklers leak the most by default: 0.15, against 0.05 for shields and weapons and 0
            // for tower shields, so a tower shield blocks the whole hit unless this is edited.
            BucklerChip = c.Bind("Combat (Elden Ring) 2", "Chip damage: bucklers", 0.15f,
                new ConfigDescription("Share of a blocked hit that still gets through a buckler."));
            ShieldChip = c.Bind("Combat (Elden Ring) 2", "Chip damage: shields", 0.05f,
                new ConfigDescription("Share of a blocked hit that still gets through a normal shield or a weapon."));
            TowerChip = c.Bind("Combat (Elden Ring) 2", "Chip damage: tower shields", 0f,
                new ConfigDescription("Share of a blocked hit that still gets through a tower shield."));
            // Hidden revision counter. It moves old 0.07 shield chip values to 0.05 just once. Any
            // other value the user set is kept.
            var rev = c.Bind("Combat (Elden Ring) 2", "Chip defaults revision", 0,
                new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (rev.Value < 1) // one-time: the old 7% shield chip default becomes 5%
            {
                // Compared with a tolerance, since a float read back from the config may not equal
                // 0.07 exactly.
                if (Mathf.Abs(ShieldChip.Value - 0.07f) < 0.0001f) ShieldChip.Value = 0.05f;
                // This is set even when the value was not 0.07. A user who later picks 0.07 on
                // purpose therefore never has it rewritten on a later launch.
                rev.Value = 1;
            }
            // Block power is multiplied by this, so 1.0 gives vanilla weapon blocking and the
            // default 1.5 adds half again.
            WeaponGuard = c.Bind("Combat (Elden Ring) 2", "Weapon guard boost", 1.5f,
                "Blocking with a weapon (no shield) uses this much more block power than vanilla, like Elden Ring weapons that guard decently (user: hits went almost straight through a sword).");

            FlaskLock = c.Bind("Combat (Elden Ring) 2", "Locked flask drinking", true,
                "While drinking a flask you can't attack, block or roll (the walking slow-down is the flask setting).");
            Feint = c.Bind("Combat (Elden Ring) 2", "Charged attack feint", true,
                "Block or roll while charging a heavy attack to cancel it.");

            Backstep = c.Bind("Combat (Elden Ring) 2", "Backstep", true,
                "Rolling with no direction held hops you backwards (cheaper than a roll).");
            // Example: at 0.6, a roll that costs 20 stamina makes a backstep cost 12.
            BackstepStamina = c.Bind("Combat (Elden Ring) 2", "Backstep stamina", 0.6f,
                "Stamina of a backstep, as a share of a roll.");

            DodgeCancel = c.Bind("Combat (Elden Ring) 2", "Roll out of attacks", true,
                "A roll pressed near the end of an attack cuts the attack's recovery short (user: swings are long).");
            // DodgeCancelPatch multiplies this by the learned swing end. Example: 0.77 × 0.65 ≈
            // 0.50 of normalized time.
            DodgeCancelFrom = c.Bind("Combat (Elden Ring) 2", "Roll out of attacks from", 0.65f,
                new ConfigDescription("How far through a swing a roll may cut it, measured to where the swing really ends (0.65: about the last quarter of the swing in time, as the hit pause stretches the start; user, 2026-10-21).", new AcceptableValueRange<float>(0.3f, 1f)));
        }
    }
}
