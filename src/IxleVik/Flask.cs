using UnityEngine;

namespace IxleVik
{
    /// <summary>The Flasks of Crimson and Cerulean Tears: one pool of charges split between them.</summary>
    public static class Flask
    {
        public static bool Enabled => Plugin.FlaskSystem.Value;
        public static bool Drinking { get; private set; }
        private static bool eitrDrink;
        private static float drinkLeft;

        // Each Golden Seed adds a charge, up to Max charges.
        public static int TotalCharges => Mathf.Min(Plugin.FlaskBaseCharges.Value + SoulsData.GoldenSeeds, Plugin.FlaskMaxCharges.Value);
        public static int EitrShare => Mathf.Clamp(SoulsData.FlaskEitrShare, 0, TotalCharges);
        public static int MaxCharges => TotalCharges - EitrShare;
        public static int MaxEitrCharges => EitrShare;
        public static int Charges => Left("FlaskLeft", MaxCharges);
        public static int EitrCharges => Left("EitrFlaskLeft", MaxEitrCharges);

        // A character that never drank has full flasks.
        private static int Left(string key, int max) => SoulsData.GetString(key) == null ? max : Mathf.Min(SoulsData.GetInt(key), max);

        public static void Refill()
        {
            SoulsData.SetInt("FlaskLeft", MaxCharges);
            SoulsData.SetInt("EitrFlaskLeft", MaxEitrCharges);
        }

        public static float HealFraction(int potencyUps, int[] stats) =>
            (Plugin.FlaskHealPercent.Value + potencyUps * Plugin.FlaskPotencyPerUp.Value) / 100f + Stats.FlaskBonus(stats);
        public static float EitrFraction(int potencyUps) => (Plugin.EitrFlaskPercent.Value + potencyUps * Plugin.FlaskPotencyPerUp.Value) / 100f;

        /// <summary>Per frame for the local player: a flask key starts a drink, which lands after the drink time.</summary>
        public static void Tick(Player p, float dt)
        {
            if (Drinking)
            {
                if ((drinkLeft -= dt) > 0f) return;
                Drinking = false;
                if (eitrDrink) p.AddEitr(p.GetMaxEitr() * EitrFraction(SoulsData.FlaskPotencyUps));
                else p.Heal(p.GetMaxHealth() * HealFraction(SoulsData.FlaskPotencyUps, SoulsData.StatValues));
                return;
            }
            bool eitr = Plugin.EitrFlaskKey.Value.IsDown();
            if (!Enabled || p.IsDead() || !eitr && !Plugin.FlaskKey.Value.IsDown()) return;
            int left = eitr ? EitrCharges : Charges;
            if (left <= 0)
            {
                p.Message(MessageHud.MessageType.Center, eitr ? "Your eitr flask is empty" : "Your flask is empty");
                return;
            }
            // The charge goes when the drink starts, so a drink cut short still costs it.
            SoulsData.SetInt(eitr ? "EitrFlaskLeft" : "FlaskLeft", left - 1);
            Drinking = true;
            eitrDrink = eitr;
            drinkLeft = Plugin.FlaskDrinkTime.Value;
        }
    }
}
