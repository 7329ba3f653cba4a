// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap,
// BepInEx.Logging), which runs only inside the game. It holds the members that the plug-in calls:
// plug-in attributes, a base class that makes each plug-in's settings and log, a settings file
// read from BepInEx/config/<GUID>.cfg, and the table of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>A plug-in: made from its BepInPlugin attribute, it gets its settings and log and is listed by GUID.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Instance = this };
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

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>Keeps a value between MinValue and MaxValue.</summary>
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigDescription description;
        T value;
        internal ConfigEntry(ConfigDescription description, T value) { this.description = description; Value = value; }
        public T Value
        {
            get => value;
            // Clamps as BepInEx does, but unlike BepInEx this stub raises no SettingChanged event
            // and saves nothing.
            set => this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }
    }

    /// <summary>Settings bound in memory. Each entry takes its value from the file, when the file holds one.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();
        readonly Dictionary<(string, string), string> file = new Dictionary<(string, string), string>();
        /// <summary>
        /// Only reads the file. BepInEx also writes bound settings back to it with their defaults
        /// and descriptions, which this stub never does.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is int at && at > 0) file[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var value = file.TryGetValue((section, key), out var text) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text) : defaultValue;
            var entry = new ConfigEntry<T>(configDescription, value);
            entries[(section, key)] = entry;
            return entry;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        { entry = entries.TryGetValue((section, key), out var bound) ? bound as ConfigEntry<T> : null; return entry != null; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A plug-in's log, written to the console.</summary>
    public sealed class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, where BepInEx instead passes each entry to its log
        /// listeners, such as the log file.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + ":" + sourceName + "] " + data);
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
    }
}
