using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using IxleVik.ErPort;

namespace IxleVik
{
    /// <summary>Builds the Elden Ring engine's data from the player's own Elden Ring install, and starts the
    /// engine on the local player once it is there.</summary>
    public static class ErBuild
    {
        public static ConfigEntry<string> InstallPath;
        /// <summary>The baked animations the engine loads.</summary>
        public static string DataFile => Path.Combine(Paths.ConfigPath, "IxleVik", "eldenring.ehan");
        public static bool Ready { get; private set; }
        private static volatile bool building;
        private static volatile string status;

        public static void Bind(ConfigFile c)
        {
            InstallPath = c.Bind("Elden Ring", "Install folder", "",
                "Your Elden Ring folder (the one holding Game), read by Build Elden Ring data. Empty: the usual Steam places are searched.");
            ErEngine.Settings.Bind(c);
            Ready = File.Exists(DataFile);
            status = null;
        }

        /// <summary>The patch sweeps leave the engine out, and Combat Only runs it too: both modes patch it here, with the others.</summary>
        public static void Patch(Harmony harmony)
        {
            harmony.CreateClassProcessor(typeof(ErEngine.Controller.JoinPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ErEngine.Controller.HitPatch)).Patch();
        }

        /// <summary>The Elden Ring engine runs: its master switch is on, its style is chosen, Eldenheim doesn't run the
        /// combat, and its data is built.</summary>
        public static bool Runs => ErEngine.Settings.Enabled.Value && Plugin.CombatNow == CombatStyle.EldenRing && !EldenheimCompat.Active && Ready;

        public static string StatusLine() => status ?? (Ready ? "Elden Ring data: built." : "Elden Ring data: not built. Press Build with Elden Ring installed.");
        public static bool CanBuild => !building;

        public static void Rebuild()
        {
            if (building) return;
            building = true;
            string folder = InstallPath.Value;
            status = "Building Elden Ring data: looking for Elden Ring...";
            Task.Run(() =>
            {
                try { Build(folder); }
                catch (Exception e) { status = "Elden Ring data: the build failed: " + e.Message; Plugin.Log.LogWarning(status); }
                finally { building = false; }
            });
        }

        private static void Build(string folder)
        {
            string game = Find(folder);
            if (game == null)
            {
                status = "Elden Ring not found" + (folder != "" ? " in " + folder : " in the usual Steam places") + ": set its folder in the config (Elden Ring / Install folder).";
                return;
            }
            var files = new Dictionary<string, byte[]>();
            foreach (var archive in ErArchives.Keys)
            {
                string bhd = archive.Key == "sd" ? Path.Combine(game, "sd", "sd.bhd") : Path.Combine(game, archive.Key + ".bhd");
                if (!File.Exists(bhd)) continue;
                status = "Building Elden Ring data: reading " + archive.Key + "...";
                foreach (var f in ErArchives.Extract(ErExtract.Files, bhd, Path.ChangeExtension(bhd, ".bdt"), archive.Value, true, null)) files[f.Key] = f.Value;
            }
            var src = new ErExtract.Source(files);
            var names = ErBake.ClipNames(src, (new List<ErExtract.WeaponInfo>(), new List<ErExtract.Attack>(), new List<ErExtract.Air>()));
            status = "Building Elden Ring data: baking " + names.Count + " animations...";
            Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
            // Written aside and moved in, so a failed bake leaves the last good file.
            using (var s = File.Create(DataFile + ".tmp")) ErBake.WriteLean(src, names, s, l => Plugin.Log.LogInfo(l));
            File.Move(DataFile + ".tmp", DataFile, true);
            Ready = true;
            status = "Elden Ring data: built (" + names.Count + " animations).";
            Plugin.Log.LogInfo(status);
        }

        /// <summary>The install's Game folder (it holds Data0.bhd), from the setting or the usual Steam places.</summary>
        private static string Find(string folder)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] places = folder != "" ? new[] { folder } : new[]
            {
                Path.Combine(Paths.GameRootPath, "..", "ELDEN RING"), // beside this game in its Steam library
                @"C:\Program Files (x86)\Steam\steamapps\common\ELDEN RING",
                Path.Combine(home, ".steam", "steam", "steamapps", "common", "ELDEN RING"),
                Path.Combine(home, ".local", "share", "Steam", "steamapps", "common", "ELDEN RING"),
            };
            foreach (string place in places)
                foreach (string game in new[] { Path.Combine(place, "Game"), place })
                    if (File.Exists(Path.Combine(game, "Data0.bhd"))) return game;
            return null;
        }
    }
}
