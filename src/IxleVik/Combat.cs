using UnityEngine;

namespace IxleVik
{
    /// <summary>Equip load classes by the share of max carry weight worn.</summary>
    public enum LoadClass { Light, Medium, Heavy, Overloaded }

    public static class EquipLoad
    {
        public static LoadClass Class(Player p) => LoadClass.Medium;
        public static string Name(LoadClass c) => c.ToString();
    }

    /// <summary>The charged heavy attack.</summary>
    public static class AttackState
    {
        public static bool Charging;
    }

    public static class DualWield
    {
        public static ItemDrop.ItemData LeftWeapon(Player p) => null;
    }

    public static class Greases
    {
        public static void Register() { }
    }

    public static class SacredSeals
    {
        public static void Register() { }
    }

    /// <summary>Runeheim's own lock-on camera.</summary>
    public class LockOn : MonoBehaviour
    {
        public static bool Allowed;
        public static Character Target;
    }

    public static class WeaponSlots
    {
        public class Input : MonoBehaviour { }
    }
}
