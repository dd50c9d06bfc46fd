// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging). A plug-in is loaded
// by adding it to a GameObject, so its Awake runs; its settings are read from `Key = value` lines of
// <GUID>.cfg in the folder the start runs in, when there is one; its log goes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // Settings come from the working folder in this stub, unlike BepInEx, which keeps each
            // plug-in's .cfg in its own config folder.
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();

        /// <summary>
        /// This stub only reads the file and never writes it, unlike BepInEx, which saves bound
        /// settings to it.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) m_read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] { get { return m_entries[section + "." + key]; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string name = section + "." + key;
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription.AcceptableValues);
            entry.Value = defaultValue;
            // Only a bare KeyCode name is read for a KeyboardShortcut here, unlike BepInEx, which
            // also reads modifier keys.
            if (m_read.TryGetValue(name, out string text))
            {
                // A value that cannot be read keeps the default, as the loader does.
                try { entry.BoxedValue = typeof(T) == typeof(KeyboardShortcut) ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true)) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { Console.WriteLine("[Warning:BepInEx] " + name + ": cannot read '" + text + "'"); }
            }
            // Binding the same key twice replaces the entry in this stub, unlike BepInEx, which
            // returns the entry already bound.
            m_entries[name] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly AcceptableValueBase m_acceptable;
        private T m_value;

        internal ConfigEntry(AcceptableValueBase acceptable) { m_acceptable = acceptable; }

        public T Value
        {
            get { return m_value; }
            set { m_value = m_acceptable == null ? value : (T)m_acceptable.Clamp(value); }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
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
        /// No check here that the minimum lies below the maximum, unlike BepInEx, which throws.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }

        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        public bool IsDown() { return Input.GetKeyDown(MainKey); }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}
