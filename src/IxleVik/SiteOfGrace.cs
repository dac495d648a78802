namespace IxleVik
{
    /// <summary>The Site of Grace piece.</summary>
    public static class SiteOfGrace
    {
        public static void Register() { }
        public static void UpdateBuildable() { }
    }

    /// <summary>Resting at a grace.</summary>
    public static class GraceRest
    {
        public static void End() { }
    }

    /// <summary>Travel between discovered graces.</summary>
    public static class GraceTravel
    {
        public static void Begin() { }
    }
}
