namespace IxleVik
{
    /// <summary>Which combat runs. Stored in the config by name.</summary>
    public enum CombatStyle { EldenRing, IxleVik, GoosCombatOverhaul }

    /// <summary>Names of graces on the map.</summary>
    public enum GraceMapNames { RenamedOnly, HoverOnly, Hidden }
}
