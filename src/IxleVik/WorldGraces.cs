using Jotunn.Entities;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Graces across the world.</summary>
    public class WorldGraces : MonoBehaviour
    {
        public static string NameFor(Vector3 gracePos) => "Site of Grace";
    }

    public class GracesCommand : ConsoleCommand
    {
        public override string Name => "graces";
        public override string Help => "graces: list the graces you discovered";
        public override void Run(string[] args) { }
    }
}
