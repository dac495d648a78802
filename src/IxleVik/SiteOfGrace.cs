using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /// <summary>The Site of Grace piece: built with the hammer, rested at with the use key.</summary>
    public static class SiteOfGrace
    {
        public const string PrefabName = "RS_SiteOfGrace";
        private static GameObject prefab;

        public static void Register()
        {
            prefab = new GameObject(PrefabName);
            // A prefab, not a grace standing in the world: its components stay asleep.
            prefab.SetActive(false);
            // The world keeps each grace as a saved object. The view comes first, so a grace's ZDO is there by its
            // Awake and gone by its OnDestroy when they count the world's graces.
            prefab.AddComponent<ZNetView>();
            var piece = prefab.AddComponent<Piece>();
            piece.m_name = "Site of Grace";
            piece.m_description = "Rest here to refill your flasks, level up and travel between graces.";
            prefab.AddComponent<Grace>();
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new[] { new RequirementConfig { Item = "Stone", Amount = 10 } }
            }));
            Plugin.GraceBuildLimit.SettingChanged += (s, e) => UpdateBuildable();
            UpdateBuildable();
        }

        /// <summary>The hammer offers the grace while the world may have another: no limit without the grace
        /// system, none at all on Nightmare, else Built graces per world (-1 = unlimited).</summary>
        public static void UpdateBuildable()
        {
            // The grace system's handler can fire while the config binds, before the piece exists.
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            int limit = Difficulty.Setting.Value == Difficulty.Tier.Nightmare ? 0 : Plugin.GraceBuildLimit.Value;
            piece.m_enabled = !Plugin.GraceSystem.Value || limit < 0 || Grace.Built < limit;
        }

        /// <summary>A grace standing in the world.</summary>
        public class Grace : MonoBehaviour, Interactable
        {
            /// <summary>Every grace the world holds, near a player or far away and unloaded.</summary>
            internal static int Built
            {
                get
                {
                    var all = new List<ZDO>();
                    int index = 0;
                    // The game hands the world's objects over a few sectors a call.
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, all, ref index)) { }
                    return all.Count;
                }
            }

            private void Awake() => UpdateBuildable();

            private void OnDestroy() => UpdateBuildable();

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                if (hold || user != Player.m_localPlayer) return false;
                GraceRest.Begin(Player.m_localPlayer, transform.position);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        }
    }

    /// <summary>Resting at a grace: sit, refill, discover, respawn here, save, and the level screen.</summary>
    public static class GraceRest
    {
        private static Player resting;

        internal static void Begin(Player p, Vector3 grace)
        {
            // Sit Sit distance away on the side the player came from, facing the grace.
            var away = p.transform.position - grace;
            away.y = 0f;
            var spot = grace + away.normalized * Plugin.SitDistance.Value;
            p.transform.position = spot;
            p.transform.rotation = Quaternion.LookRotation(-away);
            p.m_sitting = true;
            resting = p;
            Flask.Refill();
            SoulsData.DiscoverGrace(grace);
            if (Plugin.EldenRingMode.Value) Game.instance?.GetPlayerProfile().SetCustomSpawnPoint(spot);
            SoulsSave.Soon();
            LevelScreen.Open(true);
        }

        public static void End()
        {
            if (resting == null) return;
            resting.m_sitting = false;
            resting = null;
        }
    }

    /// <summary>The level screen's Travel tab.</summary>
    public static class GraceTravel
    {
        public static void Begin() => LevelScreen.ShowTravel();
    }
}
