// Stand-in for the plugin loader BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), which
// cannot be had here, with the UnpatchSelf that its build of Harmony adds to Lib.Harmony: the plugin
// base class with its logger, location and config file, and a config file that reads, clamps and
// saves its entries. Only what the plugin, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public static class Paths
    {
        /// <summary>The config folder, BepInEx/config under the current folder unless the host sets another.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to the console, as the loader's console shows a plugin's log.</summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + sourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A file of [section] headers and "key = value" lines. Values already in the file are read
    /// when an entry is bound; Save writes every bound entry.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Returns the entry already bound to the section and key, if any.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                try { entry.SetWithoutEvent((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException || e is OverflowException) { } // a value that cannot be read leaves the default
            }
            entries.Add((section, key), entry);
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.Values.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                    text.Append("## ").Append(entry.Description?.Description).Append('\n').Append(entry.Key).Append(" = ").Append(entry.SerializedValue).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string SerializedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            SetWithoutEvent(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Kept inside the acceptable values; a change fires SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                T old = this.value;
                SetWithoutEvent(value);
                if (EqualityComparer<T>.Default.Equals(old, this.value)) return;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        internal void SetWithoutEvent(T newValue) =>
            value = Description?.AcceptableValues == null ? newValue : (T)Description.AcceptableValues.Clamp(newValue);

        internal override string SerializedValue => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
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
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    /// <summary>A value not in the list falls back to the first one.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues) => values = acceptableValues;

        public override object Clamp(object value) => values.Contains((T)value) ? value : values[0];
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony build has UnpatchSelf; Lib.Harmony has UnpatchAll by id.</summary>
    public static class HarmonyUnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
