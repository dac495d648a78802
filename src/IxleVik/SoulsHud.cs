using UnityEngine;

namespace IxleVik
{
    /// <summary>The rune counter and level on the HUD.</summary>
    public class SoulsHud : MonoBehaviour
    {
    }
}
