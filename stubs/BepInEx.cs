// Stand-in for the BepInEx mod loader: plug-in metadata, config files, log lines and a chainloader that loads the
// plug-in types it is given, in that order.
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

    /// <summary>Declared only: this chainloader loads what it is given and checks no dependency.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the current folder.</summary>
        public static string ConfigPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Records each plug-in's info, then adds it to a new GameObject so that its Awake runs.</summary>
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            foreach (var type in pluginTypes)
            {
                var info = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)) };
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.GUID).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        public ConfigFile(string configPath) { path = configPath; }

        /// <summary>The value written under [section] as "key = value" in the file, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Nothing is ever written here: a missing file or key just leaves the default, unlike
            // BepInEx, which saves each bound entry with its default and description to the file.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (!File.Exists(path)) return entry;
            string current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && equals > 0 && line.Substring(0, equals).Trim() == key)
                    entry.Value = (T)Convert.ChangeType(line.Substring(equals + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T> { public T Value { get; set; } }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Each entry goes straight to the console, unlike BepInEx, which hands entries to its
    /// registered log listeners.
    /// </summary>
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        /// <summary>One line each: [Level:Source] text.</summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ":" + source + "] " + data); }
    }
}
