// Stands in for the BepInEx mod loader: a plugin's attributes, its Logger and Config, BepInEx's paths
// and the plugins it has loaded
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Keeps only GUID and Name and drops the version, unlike BepInEx's attribute, which exposes
    /// Version too.
    /// </summary>
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    public sealed class BepInProcess(string ProcessName) : Attribute;

    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var plugin = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = "";
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // The game's folder, which holds BepInEx/ (the stand-in's own: BepInEx finds it itself)
        public static void SetGamePath(string game) => BepInExRootPath = Path.Combine(Path.GetFullPath(game), "BepInEx");
    }

    public sealed class PluginInfo;
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes only to standard output, while BepInEx also sends log lines to its log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // A plugin's settings, `Key = value` under `[Section]` in its file in BepInEx/config. A setting
    // bound again is the same entry
    public sealed class ConfigFile(string path)
    {
        private readonly Dictionary<(string, string), object> entries = new();

        /// <summary>
        /// Reads the file again for each new binding and never writes it, unlike BepInEx, which
        /// saves the file with defaults and descriptions. The description is ignored.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T> { Value = defaultValue };
            entries[(section, key)] = entry;
            var inSection = false;
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                var text = line.Trim();
                if (text.StartsWith('[')) inSection = text == $"[{section}]";
                else if (inSection && text.Split('=', 2) is [var name, var value] && name.Trim() == key)
                    entry.Value = (T)Convert.ChangeType(value.Trim(), typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; } = default!;
    }
}
