// Stand-in for BepInEx (not its code): the plug-in attributes, a loader that starts the plug-ins it is
// given in dependency order, config files under BepInEx/config with clamped ranges, and log sources
// that print.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Start takes the plug-in types as arguments; BepInEx's own Chainloader finds plug-ins by
    /// scanning the assemblies in its plugins folder.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Starts each plug-in after those it depends on; one whose hard dependency is missing is refused.</summary>
        public static void Start(params Type[] plugins)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var meta = plugins.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var done = new HashSet<string>();
            void Load(string guid)
            {
                if (!done.Add(guid)) return;
                Type t = meta[guid];
                var deps = t.GetCustomAttributes<BepInDependency>().ToList();
                foreach (BepInDependency d in deps.Where(d => meta.ContainsKey(d.DependencyGUID))) Load(d.DependencyGUID);
                string[] missing = deps.Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{guid}] because it has missing dependencies: {string.Join(", ", missing)}");
                    return;
                }
                var info = new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[guid] = info;
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                manager.AddComponent(t);
            }
            foreach (string guid in meta.Keys) Load(guid);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Prints straight to the console, whereas BepInEx passes each message to its registered
        /// log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {Text(MinValue)} to {Text(MaxValue)}";
        internal static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;

        /// <summary>Clamped into the entry's range, then saved.</summary>
        public T Value
        {
            get => _value;
            // Unlike BepInEx's ConfigEntry, no SettingChanged event is raised when the value is
            // set.
            set
            {
                object v = Description?.AcceptableValues?.Clamp(value) ?? value;
                _value = (T)v;
                File?.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored here; in BepInEx it makes a new file be written at once when none
        /// exists.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call adds a fresh entry, even for a section and key already bound, whereas BepInEx
        /// returns the existing entry for a repeated key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            _entries.Add(e);
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            e.Value = value;
            e.File = this;
            Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using var w = new StreamWriter(_path);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (ConfigEntryBase e in group)
                {
                    w.WriteLine("## " + e.Description.Description);
                    w.WriteLine($"# Setting type: {e.DefaultValue.GetType().Name}");
                    w.WriteLine($"# Default value: {AcceptableValueRange<int>.Text(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    w.WriteLine($"{e.Key} = {AcceptableValueRange<int>.Text(e.BoxedValue)}");
                    w.WriteLine();
                }
            }
        }
    }
}
