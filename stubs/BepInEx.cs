// Stand-in for the BepInEx mod loader's plug-in API: the plug-in attributes, BaseUnityPlugin with its
// Logger, Config and Info, the plain config file under BepInEx/config, and log sources that print each
// line with its level and source. The host program fills Chainloader.PluginInfos and Paths.ConfigPath
// before it adds a plug-in, as the loader does. Not BepInEx: no patching, preloader or console.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value in this stub only stores it; in BepInEx the setter raises SettingChanged
        /// and, with SaveOnConfigSet on by default, writes the file.
        /// </summary>
        public T Value { get; set; }
        internal string Description;
    }

    // A [Section] line, then "Key = value" lines, each after its description as a comment.
    public sealed class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, Func<string> value, string description)> _bound = new List<(string, string, Func<string>, string)>();

        /// <summary>
        /// saveOnInit is ignored in this stub, and a missing file is written only when a Bind finds
        /// no stored value; BepInEx saves at construction when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    _read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice makes a second, separate entry in this stub,
        /// unlike BepInEx, which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue, Description = description };
            bool found = _read.TryGetValue((section, key), out string text);
            if (found)
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            _bound.Add((section, key, () => entry.Value is bool b ? (b ? "true" : "false") : Convert.ToString(entry.Value, CultureInfo.InvariantCulture), description));
            if (!found) Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            foreach (var group in _bound.GroupBy(b => b.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var b in group) lines.AddRange(new[] { "", "## " + b.description, b.key + " = " + b.value(), "" });
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
