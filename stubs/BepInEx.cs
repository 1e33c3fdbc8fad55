// Stand-in for BepInEx 6 (IL2CPP), the mod loader that loads the plug-in: the attribute, the plug-in base,
// the config file and the log. The config and the log do the real work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes the field. In BepInEx, setting it raises SettingChanged
        /// and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>Fichier .cfg : [Section], "# description", "Key = value".</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new();
        private readonly List<(string Section, string Key, string Description, string Value)> _bound = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _saved[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>
        /// A key bound twice is added twice here, whereas BepInEx returns the entry that is already
        /// bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_saved.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _bound.Add((section, key, description, Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        /// <summary>
        /// Each entry gets only its description and value here; BepInEx also writes the setting's
        /// type and default value.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _bound.GroupBy(b => b.Section).SelectMany(g => g
                .SelectMany(b => new[] { "# " + b.Description, b.Key + " = " + b.Value, "" })
                .Prepend("[" + g.Key + "]")));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) => _source = source;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_source}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
