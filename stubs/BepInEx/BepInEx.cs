// Stand-in for the BepInEx plug-in loader: plug-in base class and attribute, config file, log
// source, and the loader's part (find the plug-in class and create it on a GameObject).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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

    public static class Paths
    {
        /// <summary>
        /// This stub points at Application.persistentDataPath, whereas BepInEx's GameRootPath is
        /// the folder holding the game's executable. As a result, ConfigPath here ends up under the
        /// persistent data folder.
        /// </summary>
        public static string GameRootPath => Application.persistentDataPath;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            /// <summary>Creates every plug-in class of the assemblies on one kept GameObject, so each Awake runs now.</summary>
            public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
            {
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                return assemblies.SelectMany(a => a.GetTypes())
                    .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)))
                    .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
            }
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
        /// This stub writes straight to the console. In BepInEx, a log source raises an event that
        /// the registered log listeners pick up.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value in this stub only stores it. In BepInEx the setter raises SettingChanged
        /// and, with SaveOnConfigSet on by default, saves the file.
        /// </summary>
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue => Value;
    }

    /// <summary>Reads "[Section]" / "Key = value" lines; writes the file back with every bound key and its description.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (fileValues.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { new ManualLogSource("BepInEx").LogWarning("Config value of " + key + " is invalid: " + text); }
            }
            entries.Add(entry);
            if (!fileValues.ContainsKey((section, key))) Save();
            return entry;
        }

        static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            sb.AppendLine("## Plugin GUID: " + owner.GUID);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    sb.AppendLine().AppendLine("## " + e.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + Format(e.DefaultValue));
                    // For a key read from the file, this stub writes the file's text back rather
                    // than the current Value. BepInEx writes each entry's current value.
                    sb.AppendLine(e.Key + " = " + (fileValues.TryGetValue((e.Section, e.Key), out string v) ? v : Format(e.BoxedValue)));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
