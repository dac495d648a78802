// Stand-in for RuneheimCore (the companion mod can't be had here): translations, settings pages, server and player hooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Configuration;

namespace RuneheimCore
{
    public class RhLoc
    {
        public static Dictionary<string, string> Strings { get; } = new Dictionary<string, string>();

        // Reads a folder's *.json ({"key":"text"}) and *.txt (key=text lines) files, if the folder is there.
        public static void AddFolder(string path)
        {
            if (!Directory.Exists(path)) return;
            foreach (string file in Directory.GetFiles(path).OrderBy(f => f, StringComparer.Ordinal))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                try
                {
                    if (ext == ".json")
                        foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))) Strings[kv.Key] = kv.Value;
                    else if (ext == ".txt")
                        foreach (string line in File.ReadAllLines(file))
                        {
                            int eq = line.IndexOf('=');
                            if (eq > 0 && !line.TrimStart().StartsWith("#")) Strings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                        }
                }
                catch (Exception e) when (e is JsonException || e is IOException)
                {
                    System.Console.WriteLine("[RhLoc] skipped " + file + ": " + e.Message);
                }
            }
        }
    }

    public class RhServer
    {
        public static List<ConfigFile> Watched { get; } = new List<ConfigFile>();

        // A local game: the player is its own server's admin.
        public static bool IsAdmin { get; set; } = true;

        public static void Watch(ConfigFile config)
        {
            if (!Watched.Contains(config)) Watched.Add(config);
        }
    }

    public class RhPlayers
    {
        public static Func<int> LocalLevel { get; set; }
    }

    public class RhSettings
    {
        public enum Kind { Info, Section, Bool, Toggle, Slider, Options, Choice, Button, Spacer }

        public static Dictionary<string, Page> Pages { get; } = new Dictionary<string, Page>();

        // A page id added again gives the page already there, so its rows go on.
        public static Page AddPage(string id, string title, string group, int order)
        {
            if (!Pages.TryGetValue(id, out Page page)) Pages[id] = page = new Page { Id = id, Title = title, Group = group, Order = order };
            return page;
        }

        public class Page
        {
            public string Id;
            public string Title;
            public string Group;
            public int Order;
            public List<Row> Rows = new List<Row>();

            public Row Add(Row row)
            {
                Rows.Add(row);
                return row;
            }

            public Row Info(string text) => Add(new Row { Kind = Kind.Info, Title = text });
            public Row Info(Func<string> text) => Add(new Row { Kind = Kind.Info, DynamicTitle = text });
            public Row Section(string title) => Add(new Row { Kind = Kind.Section, Title = title });

            public Row Toggle(ConfigEntry<bool> entry, string title, string desc) => Add(new Row
            {
                Kind = Kind.Toggle, Title = title, Desc = desc,
                Get = () => entry.Value, Set = v => entry.Value = v,
                IsDefault = () => entry.Value == (bool)entry.DefaultValue, Reset = () => entry.Value = (bool)entry.DefaultValue,
            });

            // T is int or float; an int slider moves in whole steps.
            public Row Slider<T>(ConfigEntry<T> entry, string title, string desc, float min, float max,
                Func<float, string> format = null, Func<bool> enabled = null, bool server = false) where T : struct, IConvertible
            {
                bool whole = typeof(T) == typeof(int);
                return Add(new Row
                {
                    Kind = Kind.Slider, Title = title, Desc = desc, Min = min, Max = max, Whole = whole, Server = server,
                    Fmt = format, Active = enabled,
                    GetF = () => Convert.ToSingle(entry.Value),
                    SetF = v => entry.Value = (T)Convert.ChangeType(whole ? (object)(int)Math.Round(v) : v, typeof(T)),
                    IsDefault = () => entry.Value.Equals(entry.DefaultValue), Reset = () => entry.Value = (T)entry.DefaultValue,
                });
            }

            public Row Choice<T>(ConfigEntry<T> entry, string title, string desc, Func<T, string> label, Func<T, string> tip) where T : struct, Enum
            {
                T[] values = Enum.GetValues<T>();
                return Add(new Row
                {
                    Kind = Kind.Choice, Title = title, Desc = desc,
                    Options = values.Select(v => label?.Invoke(v) ?? v.ToString()).ToArray(),
                    Tips = tip == null ? null : values.Select(tip).ToArray(),
                    GetI = () => Array.IndexOf(values, entry.Value), SetI = i => entry.Value = values[i],
                    IsDefault = () => entry.Value.Equals(entry.DefaultValue), Reset = () => entry.Value = (T)entry.DefaultValue,
                });
            }

            public Row Button(string title, string desc, string buttonLabel, Action onClick) =>
                Add(new Row { Kind = Kind.Button, Title = title, Desc = desc, ButtonLabel = buttonLabel, OnClick = onClick });
        }

        // One line of a settings page; the UI reads and writes the setting through these hooks.
        public class Row
        {
            public Kind Kind;
            public string Title, Desc, ButtonLabel;
            public Func<string> DynamicTitle;
            public Func<bool> Get, Active, IsDefault;
            public Action<bool> Set;
            public Func<float> GetF;
            public Action<float> SetF;
            public Func<int> GetI;
            public Action<int> SetI;
            public string[] Options, Tips;
            public float Min, Max;
            public bool Whole, Server, Indent;
            public Func<float, string> Fmt;
            public Action Reset, OnClick;
        }
    }
}
