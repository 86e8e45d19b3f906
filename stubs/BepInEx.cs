// Stand-in for the plug-in loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Bootstrap):
// plug-in attributes and metadata, the config file, the logger and the loaded plug-in table.
// Written from the mod's callers; the loading itself is RoR2.StandIn.LoadPlugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        static string configPath;
        /// <summary>BepInEx/config under the working directory unless the host sets it; created when missing.</summary>
        public static string ConfigPath
        {
            get { var path = configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); Directory.CreateDirectory(path); return path; }
            internal set => configPath = value;
        }
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   : " + SourceName + "] " + data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it: the file is not saved and no change event is raised.
        /// In BepInEx, setting a value saves the file by default and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(T value) { Value = value; }
        internal string Text => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A .cfg file of [Section] headers and "Key = value" lines. A bound entry takes the value already
    /// in the file, else its default, and the file is written back with every bound entry.
    /// </summary>
    public sealed class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description, Func<string> text)> entries = new List<(string, string, string, Func<string>)>();
        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            var entry = new ConfigEntry<T>(value);
            // Binding the same section and key again here makes a fresh entry from the value read
            // when the file was opened. BepInEx instead returns the entry already bound.
            entries.RemoveAll(e => e.section == section && e.key == key);
            entries.Add((section, key, description, () => entry.Text));
            Save();
            return entry;
        }
        public void Save()
        {
            // Only section headers, descriptions and key = value lines are written here; BepInEx
            // also writes type and default-value lines for each setting.
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.description)) lines.Add("## " + e.description);
                    lines.Add(e.key + " = " + e.text());
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
