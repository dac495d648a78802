// Stand-in for BepInEx.Configuration (the mod loader can't be had here): entries, descriptions, value limits, text conversion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Only null is refused here. BepInEx also throws ArgumentException for names
            // containing characters such as =, newline, quotes or brackets, or with leading or
            // trailing spaces.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text here, where BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(Type settingType, ConfigFile configFile, ConfigDefinition definition, ConfigDescription description, object defaultValue)
        {
            SettingType = settingType;
            ConfigFile = configFile;
            Definition = definition;
            // BepInEx throws ArgumentException when the acceptable values' type does not match the
            // setting type; this stub has no such check.
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value) => Load(value, true);

        // A value that won't parse leaves the setting as it was.
        internal void Load(string raw, bool notify)
        {
            object v;
            // BepInEx logs a warning for a value that won't parse; this stub drops it silently.
            try { v = TomlTypeConverter.ConvertToValue(raw, SettingType); }
            catch (Exception) { return; }
            Assign(v, notify);
        }

        internal abstract void Assign(object value, bool notify);

        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);

        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Split('\n')) sb.AppendLine("## " + line.TrimEnd('\r'));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For [Flags] enums, BepInEx adds a line saying several values may be joined with
            // commas; this stub does not.
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T current;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(typeof(T), configFile, definition, description, defaultValue)
        {
            current = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => current;
            set => Assign(value, true);
        }

        public override object BoxedValue
        {
            get => current;
            set => Value = (T)value;
        }

        internal override void Assign(object newValue, bool notify)
        {
            T v = (T)ClampValue(newValue);
            if (EqualityComparer<T>.Default.Equals(v, current)) return;
            current = v;
            if (!notify) return;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one value is needed");
            AcceptableValues = acceptableValues;
        }

        // A value not in the list becomes the first one.
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => TomlTypeConverter.ConvertToString(a, typeof(T))));
    }

    // Turns setting values into the text after "Key = " and back.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these types and enums convert here. BepInEx also handles the other integer types,
        /// decimal and more Unity types, and lets plug-ins add converters.
        /// </summary>
        static readonly Type[] Plain = { typeof(bool), typeof(int), typeof(long), typeof(float), typeof(double), typeof(string),
            typeof(KeyboardShortcut), typeof(Vector2), typeof(Vector3) };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool CanConvert(Type type) => type.IsEnum || Plain.Contains(type);

        public static string ConvertToString(object value, Type type)
        {
            if (type.IsEnum) return value.ToString();
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case int i: return i.ToString(Inv);
                case long l: return l.ToString(Inv);
                case float f: return f.ToString(Inv);
                case double d: return d.ToString(Inv);
                case string s: return Escape(s);
                case KeyboardShortcut k: return k.Serialize();
                case Vector2 v: return "{\"x\":" + Num(v.x) + ",\"y\":" + Num(v.y) + "}";
                case Vector3 v: return "{\"x\":" + Num(v.x) + ",\"y\":" + Num(v.y) + ",\"z\":" + Num(v.z) + "}";
                case null: return type == typeof(string) ? "" : throw new ArgumentNullException(nameof(value));
            }
            throw new InvalidOperationException("Can't convert " + type);
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, Inv);
            if (type == typeof(long)) return long.Parse(text, NumberStyles.Integer, Inv);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, Inv);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, Inv);
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Vector2)) return new Vector2(Field(text, "x"), Field(text, "y"));
            if (type == typeof(Vector3)) return new Vector3(Field(text, "x"), Field(text, "y"), Field(text, "z"));
            throw new InvalidOperationException("Can't convert " + type);
        }

        // Floats in the vector objects always show a decimal point, as {"x":-40.0,"y":40.0}.
        static string Num(float f)
        {
            string s = f.ToString(Inv);
            return s.Contains('.') || s.Contains('E') || s.Contains('N') || s.Contains('I') ? s : s + ".0";
        }

        static float Field(string json, string name)
        {
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*([-+0-9.eE]+)");
            if (!m.Success) throw new FormatException("No " + name + " in " + json);
            return float.Parse(m.Groups[1].Value, NumberStyles.Float, Inv);
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        /// <summary>
        /// This only checks that the listed modifiers are held. In BepInEx, a shortcut also fails
        /// while an unlisted modifier key such as Shift, Control or Alt is down.
        /// </summary>
        bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        // The main key went down this frame and every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        // Main key first, then the modifiers: "Mouse4", "A + LeftControl"; an empty shortcut is "None".
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public override string ToString() => Serialize();

        // Text that doesn't name keys gives the empty shortcut.
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = new List<KeyCode>();
            foreach (string part in (str ?? "").Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                if (!Enum.TryParse(part, true, out KeyCode k) || int.TryParse(part, out _)) return Empty;
                keys.Add(k);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut o && o.MainKey == MainKey && o.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => HashCode.Combine(MainKey, Modifiers.Count());
    }
}
