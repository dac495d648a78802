using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using IxleVik;
using Jotunn.Managers;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxleVik.Tests
{
    /// <summary>
    /// Loads the plug-in in the stand-in host as the example start does, in a fresh folder per boot. The game
    /// loads a plug-in once per process; a test process boots it again and again, so Reset clears what one boot
    /// leaves behind (every Harmony patch, the world, the registries).
    /// </summary>
    public static class Host
    {
        public static string Dir;
        public static readonly List<string> Log = new List<string>();

        static Host()
        {
            BepInEx.Logging.Logger.LogEvent += (level, source, data) => Log.Add(data?.ToString());
        }

        public static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

        public static void Reset()
        {
            new Harmony("tests").UnpatchAll();
            // A new game's clock starts at 0, but statics such as the talismans' cooldowns outlive a boot in a test
            // process: the clock goes on instead, far past any window an earlier boot opened.
            float clock = Time.time;
            PlayerLoop.Reset();
            Time.time = clock + 200f;
            Chainloader.Reset();
            foreach (var e in new[] { (typeof(PrefabManager), nameof(PrefabManager.OnVanillaPrefabsAvailable)), (typeof(ItemManager), nameof(ItemManager.OnItemsRegistered)) })
                e.Item1.GetField(e.Item2, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(EldenheimCompat).GetField(nameof(EldenheimCompat.Changed), BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            CommandManager.Instance.CustomCommands.Clear();
            ItemManager.Instance.Items.Clear();
            ItemManager.Instance.StatusEffects.Clear();
            ItemManager.Instance.Recipes.Clear();
            RuneheimCore.RhSettings.Pages.Clear();
            foreach (var name in new[] { "combatTypes", "overlapTypes" })
                ((List<Type>)typeof(Plugin).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            Player.m_localPlayer = null;
            Log.Clear();
        }

        /// <summary>Starts the plug-in. cfg, when given, is the config file's text before the start; keep
        /// reuses the last folder (a second start of the same install).</summary>
        public static Plugin Boot(string cfg = null, bool keep = false, Action before = null)
        {
            Reset();
            if (!keep || Dir == null) Dir = Path.Combine(Path.GetTempPath(), "ixlevik-tests", Guid.NewGuid().ToString("N"));
            Paths.SetRoot(Dir);
            if (cfg != null) File.WriteAllText(ConfigPath, cfg);
            before?.Invoke();
            var host = new GameObject("BepInEx_Manager");
            return (Plugin)Chainloader.Load(typeof(Plugin), host);
        }

        /// <summary>The world after the start: the game's objects, the vanilla prefabs event, the local player.</summary>
        public static Player World()
        {
            var game = Game.Create(Path.Combine(Dir, "characters", "player.json"));
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            return game.SpawnPlayer(new Vector3(0f, 30f, 0f));
        }

        public static void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Frame(0.02f);
        }

        /// <summary>Sets a setting as the settings menu would.</summary>
        public static void Set(string section, string key, string value) =>
            Plugin.Instance.Config[new BepInEx.Configuration.ConfigDefinition(section, key)].SetSerializedValue(value);
    }
}
