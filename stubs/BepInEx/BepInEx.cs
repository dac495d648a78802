// Stand-in for BepInEx (the mod loader can't be had here): paths, plug-in attributes, BaseUnityPlugin and the chain loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }

        static Paths() { Point(Directory.GetCurrentDirectory()); }

        /// <summary>
        /// The game root and the BepInEx root are the same folder here. In BepInEx, the BepInEx
        /// root is a BepInEx folder inside the game root.
        /// </summary>
        static void Point(string folder)
        {
            // The folder stands for BepInEx's own: config/ and plugins/ sit right under it.
            GameRootPath = BepInExRootPath = Path.GetFullPath(folder);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }

        // Stand-in: makes the given folder BepInEx's and creates its config and plugins folders.
        public static void SetRoot(string folder)
        {
            Point(folder);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        internal static PluginInfo For(Type type)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))
                ?? throw new ArgumentException(type.FullName + " has no [BepInPlugin]");
            return new PluginInfo
            {
                Metadata = meta,
                Location = type.Assembly.Location,
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
            };
        }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A type without [BepInPlugin] ends in PluginInfo.For's ArgumentException here,
            // whereas BepInEx throws an InvalidOperationException.
            if (meta == null || !Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)) info = PluginInfo.For(GetType());
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), false, info.Metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in loader: registers the plug-in's info, then adds it to the host object (its Awake runs there).
        public static BaseUnityPlugin Load(Type pluginType, GameObject host)
        {
            PluginInfo info = PluginInfo.For(pluginType);
            PluginInfos[info.Metadata.GUID] = info;
            // Unlike BepInEx's chain loader, this checks no [BepInDependency] entries before
            // adding the plug-in.
            return (BaseUnityPlugin)host.AddComponent(pluginType);
        }

        public static void Reset() => PluginInfos.Clear();
    }
}
