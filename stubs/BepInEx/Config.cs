// Stand-in for BepInEx 5's configuration: ConfigFile, ConfigEntry<T>, ConfigDescription,
// AcceptableValueRange<T> and KeyboardShortcut. A small working replacement written from
// NeonHUD's calls: the .cfg file is written on Bind, read back on the next start, kept within
// range, saved when a value is set and re-read by Reload().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        public string ConfigFilePath { get; }

        /// <summary>Raised when a setting's value changes at run time.</summary>
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>The value from the file where it is there and parses, else the default; the file is written at once.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice makes a second, separate entry in this stub,
            // and Save then writes that key twice; BepInEx instead returns the entry already bound
            // for that key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (_stored.TryGetValue(Id(section, key), out text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again into the bound entries.</summary>
        public void Reload()
        {
            Read();
            foreach (var e in _entries)
            {
                string text;
                if (_stored.TryGetValue(Id(e.Section, e.Key), out text)) e.Load(text);
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.Select(e => e.Section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        foreach (var line in e.Description.Description.Split('\n')) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigText.Write(e.DefaultValue)).Append('\n');
                    var range = e.Description.AcceptableValues;
                    if (range != null) sb.Append("# Acceptable value range: ").Append(range.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigText.Write(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged()
        {
            Save();
            if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
        }

        private static string Id(string section, string key) { return section + "\n" + key; }

        private void Read()
        {
            _stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _stored[Id(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        /// <summary>Takes a value from the file's text; text that does not parse leaves the value as it was.</summary>
        internal abstract void Load(string text);

        protected object Clamp(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        /// <summary>Setting it keeps it in range; a change saves the file and raises ConfigFile.SettingChanged.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                var v = (T)Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnSettingChanged();
            }
        }

        public override Type SettingType { get { return typeof(T); } }
        public override object BoxedValue { get { return _value; } }

        internal override void Load(string text)
        {
            object v;
            if (ConfigText.TryRead(text, typeof(T), out v)) _value = (T)Clamp(v);
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The stub drops the tags and has no Tags property; BepInEx's ConfigDescription keeps them
        /// in its Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The stub does not check the bounds; BepInEx throws an ArgumentException when minValue is
        /// not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() { return "From " + ConfigText.Write(MinValue) + " to " + ConfigText.Write(MaxValue); }
    }

    /// <summary>A main key and the modifier keys held with it, written "F7" or "F7 + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        /// <summary>The main key went down this frame and every modifier is held.</summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut && ToString() == obj.ToString();
        }

        public override int GetHashCode() { return ToString().GetHashCode(); }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());
        }
    }

    /// <summary>Values as the .cfg file writes them: invariant numbers, enums and keys by name.</summary>
    internal static class ConfigText
    {
        public static string Write(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            var f = value as IFormattable;
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
