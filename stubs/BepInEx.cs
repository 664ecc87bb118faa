// Stand-in for BepInEx 5: the plug-in base class, the chainloader's list of plug-ins, an
// in-memory config file, a log source that writes to the console, and the one member of the
// HarmonyX that BepInEx ships which Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            // The chainloader enters each plug-in before its Awake runs.
            Chainloader.PluginInfos[metadata.GUID] = Info;
            Config = new ConfigFile();
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; private set; }
        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } =
            new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is ignored here, so no entry is held to a range or list, unlike
        /// BepInEx, which clamps set values to it.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null,
            params object[] tags)
        {
            Description = description;
            Tags = tags ?? new object[0];
        }

        public string Description { get; private set; }
        public object[] Tags { get; private set; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDescription description)
        {
            Description = description ?? new ConfigDescription("");
        }

        public ConfigDescription Description { get; private set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value, ConfigDescription description)
            : base(description)
        {
            this.file = file;
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                // Only the file's event is raised; a BepInEx entry also raises its own
                // SettingChanged and may save the file.
                file.OnSettingChanged();
            }
        }
    }

    /// <summary>Held in memory only; nothing is read from or written to disk.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries =
            new Dictionary<(string, string), ConfigEntryBase>();

        public event EventHandler SettingChanged;

        /// <summary>
        /// Unlike BepInEx, this Bind takes any type and any section or key text, and never starts
        /// from a saved value.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription configDescription = null)
        {
            ConfigEntryBase entry;
            if (!entries.TryGetValue((section, key), out entry))
            {
                entry = new ConfigEntry<T>(this, defaultValue, configDescription);
                entries.Add((section, key), entry);
            }
            return (ConfigEntry<T>)entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            ConfigEntryBase found;
            entries.TryGetValue((section, key), out found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[{0,-7}:{1}] {2}", level, source, data);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes the patches of this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
