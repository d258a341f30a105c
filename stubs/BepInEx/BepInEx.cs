// Stand-in for BepInEx, the plugin loader: plugin attributes, the plugin base class, its logger and config file.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are discarded here, so no dependency is checked. BepInEx records the GUID
        /// and flags and will not load a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // The loader's part: metadata from the attribute, the DLL's path, config under ./BepInEx/config.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the path is rooted at the current working directory. In BepInEx, the config folder
        /// lies under the BepInEx folder in the game's directory.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object m) => StandIn.EngineHost.Print("Info", SourceName, m);
        public void LogWarning(object m) => StandIn.EngineHost.Print("Warning", SourceName, m);
        public void LogError(object m) => StandIn.EngineHost.Print("Error", SourceName, m);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal ConfigFile File;
        internal abstract object Boxed { get; set; }
        internal object Default;

        public string GetSerializedValue() => ConfigFile.Write(Boxed);
        /// <summary>
        /// Here a value that fails to parse throws. BepInEx's SetSerializedValue catches that
        /// failure and logs a warning instead.
        /// </summary>
        public void SetSerializedValue(string text) { Boxed = ConfigFile.Read(text, Default.GetType()); File.Save(); }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        internal override object Boxed { get => Value; set => Value = (T)value; }
    }

    // The user's file: "[Section]", "## description", "# Default value: ...", "Key = value"; invariant culture.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> saved = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    saved[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
                }
            }
        }

        /// <summary>
        /// Here a section and key that were never bound make First throw InvalidOperationException.
        /// BepInEx's indexer throws KeyNotFoundException instead.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries.First(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var old = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, File = this, Value = defaultValue, Default = defaultValue };
            if (saved.TryGetValue((section, key), out var text))
                try { entry.Value = (T)Read(text, typeof(T)); } catch (Exception) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static object Read(string text, Type t) =>
            t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        internal static string Write(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description);
                    lines.Add("# Setting type: " + e.Default.GetType().Name);
                    lines.Add("# Default value: " + Write(e.Default));
                    lines.Add(e.Key + " = " + e.GetSerializedValue());
                    lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(path, lines);
        }
    }
}
