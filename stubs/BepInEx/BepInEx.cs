// Stand-in for BepInEx (not BepInEx): the plugin base and attributes, the log and a real .cfg
// settings file (read at the start, written on every change, SettingChanged raised).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGUID) { }
    }

    public static class Paths
    {
        /// <summary>Where the plugins' .cfg files are; the host sets it.</summary>
        public static string ConfigPath = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads each plugin of an assembly onto the manager object: constructed, then awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            // Plugins are added in GetTypes order, with no dependency sorting (BepInDependency
            // drops its GUID here) and no duplicate-GUID check, unlike BepInEx's chainloader.
            return assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Where every line logged goes; the host shows them.</summary>
        public static Action<string> Logged = Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) => Logged?.Invoke($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub takes any pair, unlike BepInEx, which throws when the minimum is not below the
        /// maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }

        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));
        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            // A key name that is not a KeyCode throws here, while BepInEx logs the error and gives
            // KeyboardShortcut.Empty.
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    /// <summary>
    /// These args have no ChangedSetting, unlike BepInEx's, so a handler cannot tell which entry
    /// changed.
    /// </summary>
    public class SettingChangedEventArgs : EventArgs { }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        protected object value;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = value = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public object BoxedValue
        {
            get => value;
            set
            {
                value = Description.AcceptableValues?.Clamp(value) ?? value;
                if (Equals(value, this.value)) return;
                this.value = value;
                ConfigFile.Changed();
            }
        }

        /// <summary>
        /// Booleans are written as True or False in this stub, while BepInEx writes them in lower
        /// case.
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string text) =>
            BoxedValue = SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { }

        public T Value { get => (T)value; set => BoxedValue = value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // values read from the file for settings not bound yet
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                    orphans[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public IEnumerable<ConfigEntryBase> Entries => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a section and key that are already bound adds a second entry, and both are
            // saved; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            if (orphans.Remove((section, key), out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException) { }
            }
            Save();
            return entry;
        }

        internal void Changed()
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            w.WriteLine($"## Settings file was created by plugin {owner?.Name} v{owner?.Version}\n## Plugin GUID: {owner?.GUID}");
            foreach (var group in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                w.WriteLine($"\n[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                    w.WriteLine($"\n## {e.Description.Description}\n# Setting type: {e.SettingType.Name}\n" +
                        $"# Default value: {Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)}\n{e.Definition.Key} = {e.GetSerializedValue()}");
            }
            // Each unbound value gets its own section header after all the bound sections, so a
            // section can appear twice; BepInEx writes unbound values under their section together
            // with the bound ones.
            foreach (var orphan in orphans) w.WriteLine($"\n[{orphan.Key.Item1}]\n{orphan.Key.Item2} = {orphan.Value}");
        }
    }
}
