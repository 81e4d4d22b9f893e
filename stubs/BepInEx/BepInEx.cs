// Stand-in for BepInEx 5 as the plugin sees it (BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths,
// ConfigFile/ConfigEntry, ManualLogSource): in memory, no files. BaseUnityPlugin reads its [BepInPlugin] into
// Info.Metadata when it is created; Logger writes each line to standard output with its level. Not BepInEx.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public BepInDependency(string DependencyGUID) : this(DependencyGUID, DependencyFlags.HardDependency) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; } = "";
    }

    /// <summary>Paths.PluginPath is a folder under the system temp folder unless a test sets it.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "HostStandIn", "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>(false)
                ?? throw new InvalidOperationException("BaseUnityPlugin " + GetType().FullName + " has no [BepInPlugin]");
            Info = new PluginInfo { Metadata = meta, Dependencies = GetType().GetCustomAttributes<BepInDependency>(true), Instance = this, Location = GetType().Assembly.Location };
            // The path is the bare GUID plus .cfg, whereas BepInEx puts it under its config
            // folder.
            Config = new ConfigFile(meta.GUID + ".cfg", false, meta);
            // The source is created directly, not through Logger.CreateLogSource, so it is not
            // registered with BepInEx's log listeners.
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description; }
    }

    /// <summary>SettingChanged is raised whenever Value is set to a different value.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>In-memory settings; binding the same section and key twice returns the same entry.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        /// <summary>
        /// saveOnInit and the owner metadata are ignored and no file is touched. In BepInEx the
        /// path names a file on disk, and saveOnInit writes it at once.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) { ConfigFilePath = configPath; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase e))
                return e as ConfigEntry<T> ?? throw new InvalidOperationException("Setting " + section + "." + key + " was bound with another type");
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            entries[(section, key)] = entry;
            return entry;
        }
        public IEnumerable<ConfigEntryBase> Entries => entries.Values;
        /// <summary>
        /// Save and Reload do nothing here, while in BepInEx they write the settings file and read
        /// it back.
        /// </summary>
        public void Save() { }
        public void Reload() { }
        /// <summary>
        /// SaveOnConfigSet has no effect here, unlike BepInEx, which saves the file after a change
        /// when it is set.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry) { SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry)); }
    }
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>Writes "[Level  :Source] text" to standard output and keeps every line in Lines.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Stand-in only: every line logged through any source, in order (cleared by StandInFrames.Reset).</summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            // Lines go straight to Lines and, when Echo is set, to the console, rather than being
            // raised as a LogEvent for BepInEx's listeners.
            if (StandInFrames.Echo) Console.Out.WriteLine(line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
