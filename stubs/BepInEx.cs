// Stand-in for BepInEx, the plug-in loader that loads ConsoleFix into Valheim: only what the plug-in uses.
// Settings are kept in memory; log lines go to standard output as BepInEx's console shows them.
using System;
using System.Collections.Generic;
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
        /// This stub keeps only the name and drops guid and version, while BepInEx's own attribute
        /// also exposes them as GUID and Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }

        protected ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info   ", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => System.Console.WriteLine($"[{level}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// The description is ignored and nothing is written to disk, unlike BepInEx, which saves
        /// bound entries to a config file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue((section, key), out object entry))
            {
                entry = new ConfigEntry<T> { Value = defaultValue };
                entries[(section, key)] = entry;
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
