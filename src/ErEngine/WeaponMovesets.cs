using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace ErEngine
{
    /// <summary>
    /// Which Elden Ring moveset each weapon of this game gets -- on a server, the server's choice,
    /// for everyone.
    ///
    /// Two keys, most specific first: the prefab itself, then its type. The list is TEXT
    /// ("FistFenrirClaw=Raptor Talons; @Knuckles=Claw"), shown as per-weapon pickers.
    /// Players CAN choose (PlayersChoose): the list they use is then their own.
    /// </summary>
    public static class WeaponMovesets
    {
        public const string SECTION = "5 - Weapon movesets (server)";
        public static ConfigEntry<bool> PlayersChoose;   // server: may players use their own lists
        public static ConfigEntry<string> ServerList;    // the server's list
        public static ConfigEntry<string> MyList;        // yours, in your own config: used only where the server allows

        public static void Bind(ConfigFile c)
        {
            // Defaults from the unique weapons and the per-type settings.
            var d = new Dictionary<string, string>();
            // Prefab keys and "@" type keys never collide. A prefab listed twice keeps its later
            // class.
            foreach (var t in Unique) foreach (var p in t.prefabs) d[p] = t.erClass;
            // Type defaults are read from Settings.Moveset now, so only entries it already holds
            // reach the defaults.
            foreach (var kv in Settings.Moveset) d["@" + kv.Key] = kv.Value.Value;
            string defaults = Write(d);

            PlayersChoose = c.Bind(SECTION, "PlayersChoose", false, "Server: players pick their own weapon movesets (their own list). Off (default): everyone uses the server's list. Single player: you are the server.");
            ServerList = c.Bind(SECTION, "WeaponMovesets", defaults, new ConfigDescription(
                "The weapon movesets in use (edit them in the Runeheim settings, F8 > Weapon movesets): Prefab=Elden Ring class; @Type=the type's default. On a server, the server's list.",
                null, new object[] { new ConfigurationManagerAttributes { Browsable = false } }));
            // Your list lives in its own section but starts from the same defaults as the
            // server's.
            MyList = c.Bind(Settings.MOVESETS, "MyWeaponMovesets", defaults, new ConfigDescription(
                "Your own weapon movesets, used on servers that let players choose. Edit them in F8 > Weapon movesets.",
                null, new object[] { new ConfigurationManagerAttributes { Browsable = false } }));

            // Changed from anywhere -- file, config GUI, console -- the resolution must move with it.
            foreach (ConfigEntryBase e in new ConfigEntryBase[] { PlayersChoose, ServerList, MyList })
                c.SettingChanged += (_, a) => { if (ReferenceEquals(a.ChangedSetting, e)) Settings.MovesetVersion++; };
        }

        /// <summary>
        /// False with no ZNet, as in the main menu, and on the host itself, so those always use and
        /// edit ServerList.
        /// </summary>
        private static bool Client => ZNet.instance != null && !ZNet.instance.IsServer();
        /// <summary>On someone else's server, and letting players choose: your answer, used for you.</summary>
        public static bool UsingOwn => Client && PlayersChoose != null && PlayersChoose.Value;
        /// <summary>Editable here: your own game, or a server's that lets its players choose.</summary>
        public static bool CanEdit => !Client || UsingOwn;
        private static ConfigEntry<string> InUse => UsingOwn ? MyList : ServerList;

        public static string Status => Client
            ? (UsingOwn ? "This server lets players choose: these are your own." : "Set by the server (read only here).")
            : "Your weapon movesets. On a server you host, every player uses these unless you let players choose.";

        /// <summary>The value a key has in the list's default text, or null.</summary>
        public static string Starting(string key) => Read((string)InUse.DefaultValue).TryGetValue(key, out string v) ? v : null;

        /// <summary>
        /// Every Elden Ring class this game's blades could take after, in the menu's families.
        /// </summary>
        public static readonly Dictionary<string, string[]> Families = new Dictionary<string, string[]>
        {
            { "OneHandedSwords", new[]{ "Longsword", "Warhawk's Talon", "Carian Knight's Sword", "Rapier", "Curved Sword", "Shamshir", "Uchigatana", "Serpentbone Blade", "Meteoric Ore Blade" } },
            { "TwoHandedSwords", new[]{ "Claymore", "Knight's Greatsword", "Milady", "Colossal Sword", "Heavy Thrusting Sword", "Great Épée", "Curved Greatsword", "Zamor Curved Sword", "Great Katana", "Rakshasa's Great Katana" } },
            { "Knives", new[]{ "Dagger", "Erdsteel Dagger", "Smithscript Dagger" } },
            { "OneHandedClubs", new[]{ "Morning Star", "Club", "Stone Club", "Flail" } },
            { "TwoHandedClubs", new[]{ "Great Hammer", "Smithscript Hammer", "Colossal Weapon" } },
            { "OneHandedAxes", new[]{ "Hand Axe", "Battle Axe", "Warped Axe", "Smithscript Axe" } },
            { "TwoHandedAxes", new[]{ "Greataxe", "Crescent Moon Axe" } },
            { "Polearms", new[]{ "Halberd", "Banished Knight's Halberd", "Guardian's Swordspear", "Reaper", "Great Spear", "Cross-Naginata" } },
            { "Spears", new[]{ "Smithscript Spear", "Short Spear", "Cross-Naginata", "Great Spear", "Halberd", "Banished Knight's Halberd", "Guardian's Swordspear" } },
            { "Knuckles", new[]{ "Claw", "Raptor Talons", "Beast Claw", "Fist", "Dryleaf Arts", "Dane's Footwork" } },
        };
        /// <summary>
        /// The keys match Families; these are only the names shown for each type.
        /// </summary>
        public static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
        {
            { "OneHandedSwords", "One-handed swords" }, { "TwoHandedSwords", "Two-handed swords" }, { "Knives", "Knives" },
            { "OneHandedClubs", "Maces and clubs" }, { "TwoHandedClubs", "Sledges" },
            { "OneHandedAxes", "Axes" }, { "TwoHandedAxes", "Battleaxes" },
            { "Polearms", "Atgeirs" }, { "Spears", "Spears" },
            { "Knuckles", "Knuckles and claws" },
        };

        /// <summary>
        /// The game's unique weapons and their variants, each with the class it gets by default.
        /// </summary>
        private static readonly (string[] prefabs, string erClass)[] Unique =
        {
            (new[]{ "SpearSplitner", "SpearSplitner_Blood", "SpearSplitner_Lightning", "SpearSplitner_Nature" }, "Cross-Naginata"),
            (new[]{ "SpearGold", "SpearGold_BloodLightning", "SpearGold_FrostFire" }, "Guardian's Swordspear"),
            (new[]{ "AtgeirHimminAfl" }, "Guardian's Swordspear"),
            (new[]{ "AtgeirGold", "AtgeirGold_BloodLightning", "AtgeirGold_FrostFire" }, "Banished Knight's Halberd"),
            (new[]{ "SwordMistwalker" }, "Carian Knight's Sword"),
            (new[]{ "SwordDyrnwyn" }, "Warhawk's Talon"),
            (new[]{ "SwordNiedhogg", "SwordNiedhoggBlood", "SwordNiedhoggLightning", "SwordNiedhoggNature" }, "Shamshir"),
            (new[]{ "SwordGold", "SwordGold_BloodLightning", "SwordGold_FrostFire" }, "Meteoric Ore Blade"),
            (new[]{ "THSwordKrom" }, "Knight's Greatsword"),
            (new[]{ "THSwordSlayer", "THSwordSlayerBlood", "THSwordSlayerLightning", "THSwordSlayerNature" }, "Zamor Curved Sword"),
            (new[]{ "THSwordGold", "THSwordGold_BloodLightning", "THSwordGold_FrostFire" }, "Rakshasa's Great Katana"),
            (new[]{ "MaceSilver" }, "Club"),
            (new[]{ "MaceNeedle" }, "Stone Club"), (new[]{ "MaceGold", "MaceGold_BloodLightning", "MaceGold_FrostFire" }, "Stone Club"),
            (new[]{ "SledgeDemolisher" }, "Smithscript Hammer"),
            (new[]{ "SledgeGold", "SledgeGold_BloodLightning", "SledgeGold_FrostFire" }, "Colossal Weapon"),
            (new[]{ "AxeJotunBane" }, "Warped Axe"),
            (new[]{ "AxeGold", "AxeGold_BloodLightning", "AxeGold_FrostFire" }, "Battle Axe"),
            (new[]{ "BattleaxeSkullSplittur", "BattleaxeGold", "BattleaxeGold_BloodLightning", "BattleaxeGold_FrostFire" }, "Crescent Moon Axe"),
            (new[]{ "KnifeChitin", "KnifeGold", "KnifeGold_BloodLightning", "KnifeGold_FrostFire" }, "Erdsteel Dagger"),
            (new[]{ "FistFenrirClaw" }, "Raptor Talons"),
            (new[]{ "FistBjornUndeadClaw" }, "Beast Claw"),
            (new[]{ "FistGold", "FistGold_BloodLightning", "FistGold_FrostFire" }, "Fist"),
        };

        // The parse of the text, cached against the text: it runs per weapon looked up.
        private static string parsedText;
        private static Dictionary<string, string> parsed = new Dictionary<string, string>();
        private static Dictionary<string, string> Map()
        {
            string text = InUse != null ? InUse.Value : "";
            // String == compares contents, so equal text reuses the parse. parsedText starts null,
            // so even "" is parsed once.
            if (text == parsedText) return parsed;
            parsedText = text;
            // The cached dictionary is shared; callers that change it must copy it first, as Set
            // does.
            return parsed = Read(text);
        }

        private static Dictionary<string, string> Read(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (string entry in (text ?? "").Split(';'))
            {
                int eq = entry.IndexOf('=');
                // A missing '=' or nothing before it drops the entry. Example: "A=B; =C; D" reads
                // as {A=B}. A repeated key keeps its last value.
                if (eq <= 0) continue;
                string k = entry.Substring(0, eq).Trim(), v = entry.Substring(eq + 1).Trim();
                // "X=" with an empty class sets nothing, so the key falls back to its type.
                if (k.Length > 0 && v.Length > 0) d[k] = v;
            }
            return d;
        }
        private static string Write(Dictionary<string, string> d)
        {
            var sb = new StringBuilder();
            // Type keys come first, then prefabs, each sorted by key. Example: {SwordGold=X,
            // @Knives=Dagger} writes "@Knives=Dagger; SwordGold=X".
            foreach (var kv in d.OrderBy(k => k.Key.StartsWith("@") ? 0 : 1).ThenBy(k => k.Key))
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        public static string TypeDefault(string type) =>
            Map().TryGetValue("@" + type, out string v) ? v
            : Settings.Moveset.TryGetValue(type, out ConfigEntry<string> e) ? e.Value : null;
        public static string Own(string prefab) => prefab != null && Map().TryGetValue(prefab, out string v) ? v : null;

        /// <summary>
        /// The Elden Ring class to animate this weapon with, by its data name -- or null: none is set
        /// for the weapon or its type.
        /// </summary>
        public static string For(ItemDrop.ItemData item, string type)
        {
            if (type == null) return null;
            // A prefab's own entry beats its type's. A null item or drop prefab goes straight to
            // the type.
            string menu = Own(item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null) ?? TypeDefault(type);
            return menu != null ? Settings.DataName(menu) : null;
        }

        /// <summary>
        /// Your own change (or its removal). Only where the list is yours to change.
        /// </summary>
        public static void Set(string key, string menuClass)
        {
            if (!CanEdit || InUse == null) return;
            // This copies so the cached parse is untouched. Writing Value changes the text, so the
            // next Map reparses.
            var d = new Dictionary<string, string>(Map());
            // A null or empty class removes the key instead of storing an empty one.
            if (string.IsNullOrEmpty(menuClass)) d.Remove(key); else d[key] = menuClass;
            InUse.Value = Write(d);
        }

        /// <summary>
        /// The classes offered for a type, and at least the one in use: a valid string never locks a
        /// choice out of its own editor.
        /// </summary>
        public static string[] Options(string type, string current)
        {
            var list = Families.TryGetValue(type, out string[] family) ? family.ToList() : new List<string>();
            // A class outside the family is appended after it, keeping the family's order.
            if (current != null && !list.Contains(current)) list.Add(current);
            return list.ToArray();
        }
    }
}
