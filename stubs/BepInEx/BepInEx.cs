// Stand-in for BepInEx: the plug-in base class, its attribute, the config file and the logger,
// written from the mod's calls only. PluginLoader (below) does BepInEx's loading step.
using System;
using System.Collections;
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

        /// <summary>
        /// Version is kept as the string given; BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public class PluginInfo
    {
        /// <summary>Full path of the plug-in's DLL.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        /// <summary>
        /// Takes the config file, logger and location that the loader prepared for this plug-in.
        /// </summary>
        protected BaseUnityPlugin()
        {
            // A plug-in created outside PluginLoader.LoadAll keeps a null Config, Logger and Info
            // in this stub. BepInEx instead builds them itself from the class's [BepInPlugin]
            // attribute, and throws when that attribute is missing.
            BoplModKit.Stubs.PluginLoader.Pending pending = BoplModKit.Stubs.PluginLoader.Current;
            if (pending == null) return;
            Config = pending.Config;
            Logger = pending.Logger;
            Info = new PluginInfo { Location = pending.Location };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(string message) { Write("Info   ", message); }
        public void LogWarning(string message) { Write("Warning", message); }
        public void LogError(string message) { Write("Error  ", message); }

        private void Write(string level, string message)
        {
            // Each line goes straight to the console and PluginLoader.Log here, not through
            // BepInEx's registered log listeners. Only string messages are taken, where BepInEx
            // accepts any object.
            string line = "[" + level + ":" + SourceName + "] " + message;
            BoplModKit.Stubs.PluginLoader.Log.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }
        protected readonly ConfigFile File;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, string description)
        {
            File = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() { return Serialize(BoxedValue); }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case IFormattable n: return n.ToString(null, CultureInfo.InvariantCulture);
                default: return value == null ? "" : value.ToString();
            }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            // Enum settings are not converted here, since Convert.ChangeType gives an
            // InvalidCastException for them, while BepInEx's converter reads enums by name.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, T value, string description)
            : base(file, definition, defaultValue, description)
        {
            this.value = value;
        }

        /// <summary>Setting the value saves the config file.</summary>
        public T Value
        {
            get { return value; }
            // In this stub every assignment saves the file, even one that leaves the value
            // unchanged, and no SettingChanged event is raised. BepInEx skips equal values, raises
            // SettingChanged, and saves only while the file's SaveOnConfigSet is on.
            set
            {
                this.value = value;
                File.Save();
            }
        }

        public override object BoxedValue { get { return value; } }
    }

    /// <summary>
    /// An ini-style file of sections and keys. Values saved in the file are kept when their key is
    /// bound; new keys are written with their defaults and descriptions.
    /// </summary>
    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        public string ConfigFilePath { get; }
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file whose keys are not bound yet, by "section\nkey".</summary>
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            T value = defaultValue;
            if (saved.Remove(section + "\n" + key, out string text))
            {
                try { value = (T)ConfigEntryBase.Parse(text, typeof(T)); }
                catch (FormatException) { value = defaultValue; }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            List<string> lines = new List<string>();
            var sections = entries.Select(e => e.Definition.Section)
                .Concat(saved.Keys.Select(k => k.Substring(0, k.IndexOf('\n')))).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in entries.Where(e => e.Definition.Section == section))
                {
                    // The file written here has no plug-in header and no "# Setting type" or
                    // acceptable-values lines, which BepInEx writes for each plug-in and setting.
                    lines.Add("## " + e.Description);
                    lines.Add("# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue));
                    lines.Add(e.Definition.Key + " = " + e.GetSerializedValue());
                    lines.Add("");
                }
                foreach (var kv in saved.Where(kv => kv.Key.StartsWith(section + "\n")))
                {
                    lines.Add(kv.Key.Substring(section.Length + 1) + " = " + kv.Value);
                    lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace BoplModKit.Stubs
{
    /// <summary>
    /// BepInEx's loading step: finds the [BepInPlugin] classes in the DLLs of a plug-in folder,
    /// gives each its config file (named after its GUID) and logger, and creates it on a new
    /// GameObject, which runs its Awake.
    /// </summary>
    public static class PluginLoader
    {
        public sealed class Pending
        {
            public string Location;
            public ConfigFile Config;
            public ManualLogSource Logger;
        }

        internal static Pending Current;
        /// <summary>Every line any plug-in logged, in order.</summary>
        public static readonly List<string> Log = new List<string>();

        public static List<BepInEx.BaseUnityPlugin> LoadAll(string pluginDir, string configDir)
        {
            List<BepInEx.BaseUnityPlugin> loaded = new List<BepInEx.BaseUnityPlugin>();
            foreach (string dll in Directory.GetFiles(pluginDir, "*.dll"))
            {
                AssemblyName name = AssemblyName.GetAssemblyName(dll);
                // An assembly already in the process (the host references it) is used as it is.
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                    ?? Assembly.LoadFrom(dll);
                foreach (Type type in asm.GetTypes().Where(t => typeof(BepInEx.BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInEx.BepInPlugin meta = type.GetCustomAttribute<BepInEx.BepInPlugin>();
                    if (meta == null) continue;
                    Current = new Pending
                    {
                        Location = Path.GetFullPath(dll),
                        Config = new ConfigFile(Path.Combine(configDir, meta.GUID + ".cfg")),
                        Logger = new ManualLogSource(meta.Name)
                    };
                    try
                    {
                        // Each plug-in gets its own GameObject here, while BepInEx's Chainloader
                        // adds every plug-in component to one shared manager object. Dependency
                        // ordering and incompatibility checks are also left out.
                        GameObject host = new GameObject(meta.GUID);
                        UnityEngine.Object.DontDestroyOnLoad(host);
                        loaded.Add((BepInEx.BaseUnityPlugin)host.AddComponent(type));
                    }
                    finally { Current = null; }
                }
            }
            return loaded;
        }
    }
}
