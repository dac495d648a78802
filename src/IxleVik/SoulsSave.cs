namespace IxleVik
{
    /// <summary>The character save store.</summary>
    public static class SoulsSave
    {
        public static void Create() { }
        public static void Soon() { }
    }
}
