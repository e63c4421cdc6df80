// Stand-in for BepInEx, written from the plug-in's calls: the plug-in base class and attribute,
// the loader that loads a plug-ins folder, the config file and the log. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    // BepInEx/config under the working directory.
    public static class Paths
    {
        /// <summary>
        /// Real BepInEx puts config under its own folder at the game root whatever the working
        /// directory is; this stub follows the working directory, so a host started elsewhere reads
        /// and creates files elsewhere.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads each dll in the folder and creates each [BepInPlugin] type on a GameObject.
        public static void LoadPlugins(string folder)
        {
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    var info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        // Setting a value saves the file.
        public T Value
        {
            get => _value;
            // This stub saves on every set, even of an unchanged value, and raises no change
            // event; BepInEx skips an unchanged value and raises SettingChanged.
            set { _value = value; _file.Save(); }
        }

        internal override string Text
        {
            get => Converter.ConvertToInvariantString(_value);
            set => _value = (T)Converter.ConvertFromInvariantString(value);
        }
    }

    // A plug-in's settings: "[Section]" and "Key = Value" lines.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            Reload();
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub; BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            ApplyRead(entry);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _read = new Dictionary<string, string>();
            if (File.Exists(_path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (eq > 0 && !line.StartsWith("#")) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            foreach (ConfigEntryBase e in _entries) ApplyRead(e);
        }

        // A value the file holds replaces the entry's; one that does not parse is ignored.
        private void ApplyRead(ConfigEntryBase e)
        {
            if (!_read.TryGetValue(e.Section + "." + e.Key, out string text)) return;
            try { e.Text = text; } catch (Exception) { }
        }

        /// <summary>
        /// Keys in the file that no entry binds are lost on save in this stub; BepInEx keeps such
        /// orphaned values.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section) lines.AddRange(new[] { "# " + e.Description, e.Key + " = " + e.Text });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    // Writes the plug-in's log lines to standard output.
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{_name}] {data}");

        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{_name}] {data}");
    }
}
