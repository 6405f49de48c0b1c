// Stand-in for BepInEx 5 (the plug-in loader), which can't be had here: only the members that the plug-in uses.
// ConfigFile does the real work: bind (taking the value already in the file), set (raising SettingChanged, saving when
// SaveOnConfigSet), remove and save, in the [Section] / Key = Value / # comment layout, sections and keys in
// alphabetical order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The Version argument is dropped in this stub, while BepInEx parses it into the
        /// attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute { public BepInProcess(string ProcessName) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored here, while BepInEx stores them as DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }
    /// <summary>
    /// Anyone can set ConfigPath in this stub, while BepInEx sets it itself through a private
    /// setter.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
    public class PluginInfo { public BaseUnityPlugin Instance { get; set; } }

    /// <summary>A plug-in: its Config is Paths.ConfigPath/GUID.cfg, and its Logger writes to the console.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID; the host fills it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console here, while BepInEx passes each entry to its registered
        /// log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet; saving keeps them.</summary>
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) { if (saveOnInit) Save(); return; }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim(); int equal = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equal > 0) orphans[(section, line.Substring(0, equal).Trim())] = line.Substring(equal + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>Binds a setting; its value is the one in the file when there is one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (orphans.TryGetValue((section, key), out string text)) { value = (T)Parse(text, typeof(T)); orphans.Remove((section, key)); }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), configDescription, value);
            entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public bool Remove(ConfigDefinition key) => entries.Remove((key.Section, key.Key));
        /// <summary>
        /// Each entry is written only as its description, its acceptable values and its key line,
        /// while BepInEx also writes a file header and each setting's type and default value.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            var items = entries.Select(e => (e.Key, Text: e.Value.Describe())).Concat(orphans.Select(o => (o.Key, Text: o.Key.Item2 + " = " + o.Value)));
            foreach (var section in items.GroupBy(i => i.Key.Item1).OrderBy(s => s.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]"); lines.Add("");
                foreach (var item in section.OrderBy(i => i.Key.Item2, StringComparer.Ordinal)) { lines.Add(item.Text); lines.Add(""); }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
        static object Parse(string text, Type type) => type == typeof(KeyboardShortcut)
            ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text))
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }
    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    /// <summary>A value outside the list falls back to the list's first choice.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        public event EventHandler SettingChanged;
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description) { ConfigFile = file; Definition = definition; Description = description; }
        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
        internal string Describe()
            => (string.IsNullOrEmpty(Description?.Description) ? "" : "## " + Description.Description + Environment.NewLine)
            + (Description?.AcceptableValues == null ? "" : Description.AcceptableValues.ToDescriptionString() + Environment.NewLine)
            + Definition.Key + " = " + Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T current;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, ConfigDescription description, T value) : base(file, definition, description) => current = Clamp(value);
        /// <summary>Setting a different value raises SettingChanged.</summary>
        public T Value
        {
            get => current;
            set { value = Clamp(value); if (Equals(current, value)) return; current = value; OnSettingChanged(); }
        }
        public override object BoxedValue => Value;
        T Clamp(T value) => Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>
    /// Holds only a main key, while the BepInEx shortcut also has modifier keys and reads and
    /// writes them.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        public override string ToString() => MainKey.ToString();
    }
}
