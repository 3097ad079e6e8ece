// Stand-in for the BepInEx 5 mod loader (BepInEx.dll): only the members that LobbyName's plug-in
// calls. A plug-in gets its Logger, which writes to the console, and its Config, kept in
// BepInEx/config/<GUID>.cfg under the working folder.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here; BepInEx's attribute parses it and keeps it as the
        /// plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string configPath) { _path = configPath; }

        /// <summary>Reads the entry from the file; a file without it gets it written with the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            foreach (var raw in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                else if (current == section && !line.StartsWith("#") && eq > 0 && line.Substring(0, eq).Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            string value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (defaultValue is bool) value = value.ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.AppendAllText(_path, $"[{section}]\n\n## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {value}\n{key} = {value}\n\n");
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Read-only here; BepInEx's ConfigEntry lets Value be set, and by default setting it saves
        /// the config file.
        /// </summary>
        public T Value { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        /// <summary>
        /// Printed straight to the console; BepInEx passes each entry to its registered log
        /// listeners instead.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{_name}] {data}");
    }
}
