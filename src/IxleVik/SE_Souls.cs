namespace IxleVik
{
    /// <summary>The status effect the local player wears in full mode.</summary>
    public class SE_Souls : StatusEffect
    {
    }
}
