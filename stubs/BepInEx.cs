// Stand-in for the BepInEx mod loader, which cannot be had here. A plugin component reads its
// [BepInPlugin] metadata when it is added, and gets an Info, an in-memory Config and a log source
// named after it; log events reach every listener in Logger.Listeners. Nothing is loaded from disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Runs as the component is created, before Awake, and enters the plugin under its GUID.
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            // Kept in memory only; BepInEx binds a plugin's config to a file named after its GUID
            // in the config folder and saves it whenever a value is set.
            Config = new ConfigFile();
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        // The mod loader's folder, which the host sets.
        public static string BepInExRootPath { get; set; }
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
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            // The acceptable values are dropped here; BepInEx keeps them as AcceptableValues and
            // clamps every value that is set.
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), description)
        {
            _value = defaultValue;
        }

        // Raised by every assignment of Value or BoxedValue.
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // BepInEx returns without storing or raising anything when the new value equals
                // the current one; here the event fires even then.
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // One entry per section and key, kept in memory in the order bound.
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> _entries = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();

        // A second bind of the same section and key gives the entry bound first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            var existing = _entries.FirstOrDefault(p => p.Key.Equals(definition)).Value;
            if (existing != null)
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            _entries.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(definition, entry));
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.RemoveAll(p => p.Key.Equals(key)) > 0;

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Warning = 4,
        Info = 16
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }

        public void LogWarning(object data) { Log(LogLevel.Warning, data); }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (var listener in Logger.Listeners.ToArray())
                listener.LogEvent(this, args);
        }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        /// <summary>
        /// Here the source is not added to Logger.Sources, as BepInEx does, yet it still reaches
        /// every listener; in BepInEx only sources in that collection are heard.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
