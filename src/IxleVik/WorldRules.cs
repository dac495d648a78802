using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Portals follow Elden Ring mode: none to build and built ones don't teleport while it's on.</summary>
    public static class Portals
    {
        public static void Apply()
        {
            if (ZNetScene.instance == null) return;
            foreach (var p in ZNetScene.instance.m_prefabs)
                if (p != null && p.GetComponent<TeleportWorld>() != null && p.GetComponent<Piece>() is Piece piece)
                    piece.m_enabled = !Plugin.EldenRingMode.Value;
        }

        public static void Changed() => Apply();

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        private static class TeleportPatch
        {
            private static bool Prefix(Player player)
            {
                if (!Plugin.EldenRingMode.Value) return true;
                player.Message(MessageHud.MessageType.Center, "Portals don't work in Elden Ring mode: travel from a Site of Grace");
                return false;
            }
        }
    }

    /// <summary>No health or eitr regen with the flask system on, as the difficulty says.</summary>
    public static class RegenRules
    {
        // The regen hooks run every frame, so the rule is worked out only when a setting changes.
        private static bool noHealth, noEitr;

        public static void Init()
        {
            Plugin.Instance.Config.SettingChanged += (s, e) => Sync();
            Sync();
        }

        private static void Sync()
        {
            noHealth = Flask.Enabled && Difficulty.NoHealthRegen;
            noEitr = Flask.Enabled && Difficulty.NoEitrRegen;
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static class HealthPatch
        {
            private static void Postfix(Character ___m_character, ref float regenMultiplier)
            {
                if (noHealth && ___m_character == Player.m_localPlayer) regenMultiplier = 0f;
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        private static class EitrPatch
        {
            private static void Postfix(Character ___m_character, ref float eitrMultiplier)
            {
                if (noEitr && ___m_character == Player.m_localPlayer) eitrMultiplier = 0f;
            }
        }
    }

    /// <summary>The vanilla meads go with the flask system, as the difficulty says: their recipes are off from
    /// the next world load, and they can't be drunk.</summary>
    public static class MeadRemoval
    {
        private static bool Active => Flask.Enabled && Difficulty.NoMeads;

        public static void Init() => ItemManager.OnItemsRegistered += Apply;

        private static bool Listed(ItemDrop.ItemData item) => Plugin.RemovedMeads.Value.Split(',').Select(s => s.Trim())
            .Any(s => s == item.m_shared.m_name || item.m_dropPrefab != null && s == item.m_dropPrefab.name);

        private static void Apply()
        {
            foreach (var r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_item != null && Listed(r.m_item.m_itemData)) r.m_enabled = !Active;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class DrinkPatch
        {
            private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || !Active || !Listed(item)) return true;
                __instance.Message(MessageHud.MessageType.Center, "Meads don't work here: heal with your flasks");
                __result = false;
                return false;
            }
        }
    }

    /// <summary>With the flask system gone, the flask upgrade items have no use: they leave the local
    /// player's inventory when the mode changes.</summary>
    public static class FlaskUpgradePurge
    {
        private static readonly string[] Upgrades = { "RS_GoldenSeed", "RS_SacredTear" };

        public static void PurgeLocal()
        {
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv == null || Flask.Enabled) return;
            foreach (var item in inv.GetAllItems().ToList())
                if (item.m_dropPrefab != null && Upgrades.Contains(item.m_dropPrefab.name)) inv.RemoveItem(item);
        }
    }

    public static class FallDamage
    {
        public static ConfigEntry<float> Percent;

        public static void Bind(ConfigFile c)
        {
            Percent = c.Bind("Player", "Fall damage %", 100f, "How much fall damage you take, as a share of the game's.");
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class FallPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == Player.m_localPlayer && hit.m_hitType == HitData.HitType.Fall) hit.m_damage.Modify(Percent.Value / 100f);
            }
        }
    }

    /// <summary>Enemies get tougher with the players near a fight, the strongest level and the bosses defeated.
    /// Health works as the game's own player scaling does: hits on an enemy are divided by it.</summary>
    public static class EnemyScaling
    {
        public static ConfigEntry<bool> Players, Level, Bosses;
        public static ConfigEntry<float> PlayerHealth, PlayerDamage, LevelHealth, LevelDamage, LevelCap, BossHealth, BossDamage;

        public static void Bind(ConfigFile c)
        {
            const string s = "Enemy scaling";
            Players = c.Bind(s, "Players nearby", true, "Each extra player within 100 m of a fight makes enemies tougher (replaces the game's own player-count scaling).");
            PlayerHealth = c.Bind(s, "Health per extra player %", 30f, "Extra enemy health for each player after the first (the game's own: 30%).");
            PlayerDamage = c.Bind(s, "Damage per extra player %", 4f, "Extra enemy damage for each player after the first (the game's own: 4%).");
            Level = c.Bind(s, "Player level", true, "Enemies get tougher as the Runeheim level of the strongest player nearby rises.");
            LevelHealth = c.Bind(s, "Health per level %", 1f, "Extra enemy health per level above 1.");
            LevelDamage = c.Bind(s, "Damage per level %", 0.5f, "Extra enemy damage per level above 1.");
            LevelCap = c.Bind(s, "Level bonus cap %", 100f, "The most health or damage the level can add.");
            Bosses = c.Bind(s, "Bosses defeated", true, "Every boss defeated in the world makes all enemies tougher.");
            BossHealth = c.Bind(s, "Health per boss %", 10f, "Extra enemy health per boss defeated.");
            BossDamage = c.Bind(s, "Damage per boss %", 5f, "Extra enemy damage per boss defeated.");
        }

        /// <summary>The extra share (1 = +100%) for this enemy. Each client knows only its own level, so the
        /// local player's stands for the strongest nearby.</summary>
        internal static float Bonus(Character enemy, float perPlayer, float perLevel, float perBoss)
        {
            float percent = 0f;
            if (Players.Value)
                percent += Mathf.Max(0, Player.s_players.Count(p => Vector3.Distance(p.transform.position, enemy.transform.position) < 100f) - 1) * perPlayer;
            if (Level.Value)
                percent += Mathf.Min((RhPlayers.LocalLevel() - 1) * perLevel, LevelCap.Value);
            if (Bosses.Value)
                percent += ZoneSystem.instance.GetGlobalKeys().Count(k => k.StartsWith("defeated_")) * perBoss;
            return percent / 100f;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class HitPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (StatusBuildup.ProcHit) return;   // a proc is a share of max health, as it is
                var attacker = hit.GetAttacker();
                if (!__instance.IsPlayer())
                    hit.m_damage.Modify(1f / (Difficulty.EnemyHealth + Bonus(__instance, PlayerHealth.Value, LevelHealth.Value, BossHealth.Value)));
                else if (attacker != null && !attacker.IsPlayer())
                    hit.m_damage.Modify(1f + Bonus(attacker, PlayerDamage.Value, LevelDamage.Value, BossDamage.Value));
            }
        }
    }
}
