namespace IxleVik
{
    /// <summary>The Flasks of Crimson and Cerulean Tears: one pool of charges split between them.</summary>
    public static class Flask
    {
        public static bool Enabled => Plugin.FlaskSystem.Value;
        public static bool Drinking { get; private set; }
        public static int TotalCharges => Plugin.FlaskBaseCharges.Value;
        public static int EitrShare => UnityEngine.Mathf.Clamp(SoulsData.FlaskEitrShare, 0, TotalCharges);
        public static int MaxCharges => TotalCharges - EitrShare;
        public static int MaxEitrCharges => EitrShare;
        public static void Refill() { }
        public static float HealFraction(int potencyUps, int[] stats) => 0f;
        public static float EitrFraction(int potencyUps) => 0f;
    }
}
