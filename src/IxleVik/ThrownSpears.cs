using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// A thrown spear of your own stays the same spear in the world: its ZDO carries the thrower, and only the thrower picks it up by itself.
    /// </summary>
    public static class ThrownSpears
    {
        private const string Key = "RS_ThrownBy";

        /// <summary>
        /// Nonzero only between the Prefix and Postfix of SpawnOnHit, so only drops spawned by that
        /// hit get tagged. 0 means no tag.
        /// </summary>
        private static long pendingThrower; // the thrower while SpawnOnHit runs

        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        private static class SpawnPatch
        {
            private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Projectile __instance)
            {
                var p = Player.m_localPlayer;
                // Set only for the local player's own projectile that carries a spawn item.
                pendingThrower = p != null && __instance.m_spawnItem != null && Owner(__instance) == p ? p.GetPlayerID() : 0L;
            }

            /// <summary>
            /// Cleared after the call so later drops stay untagged.
            /// </summary>
            private static void Postfix() => pendingThrower = 0L;
        }

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        private static class DropPatch
        {
            private static void Postfix(ItemDrop __result)
            {
                if (pendingThrower == 0L || __result == null) return; // not a throw of your own weapon
                var zn = __result.GetComponent<ZNetView>();
                // The tag lives on the item's ZDO, so other clients that load it read the same
                // thrower id.
                if (zn != null && zn.IsValid()) zn.GetZDO().Set(Key, pendingThrower);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(ItemDrop __instance)
            {
                try
                {
                    var zn = __instance.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid()) return;
                    var owner = zn.GetZDO().GetLong(Key, 0L); // co-op: another player's throw is not picked up by itself
                    // Untagged items and the local player's own keep auto-pickup. Exceptions are
                    // swallowed so a failure here never breaks item loading.
                    if (owner != 0L && Player.m_localPlayer != null && owner != Player.m_localPlayer.GetPlayerID())
                        __instance.m_autoPickup = false;
                }
                catch { /* the pickup path fails soft */ }
            }
        }
    }
}
