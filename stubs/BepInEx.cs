/*
 * Stand-in for the BepInEx mod loader: the plugin attribute, BaseUnityPlugin with its Logger and
 * Config, a console log source and a config file. Only the members that the plugin calls are here.
 * The config file is BepInEx/config/<GUID>.cfg under the current folder, with "[Section]" and
 * "Key = Value" lines; Bind takes the value found there, else the default, and every bind and every
 * change of a Value writes the file again with all bound entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Logger and Config are made in the constructor, so they are ready before the plugin's Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level}: {SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile File { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
            : base(file, section, key, description)
        {
            this.value = value;
        }

        /// <summary>
        /// Setting it writes the config file again.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                File.Save();
            }
        }

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    public class ConfigFile
    {
        private readonly string path;
        /// <summary>
        /// The values read from the file, by "section/key".
        /// </summary>
        private readonly Dictionary<string, string> found = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (line.StartsWith('#') || eq < 0) continue;
                found[section + "/" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            return Bind(section, key, defaultValue, description.Description);
        }

        /// <summary>
        /// A value in the file that does not parse as T is replaced by the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (found.TryGetValue(section + "/" + key, out string? text))
            {
                try
                {
                    value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                }
            }
            ConfigEntry<T> entry = new(this, section, key, value, description);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder text = new();
            string? section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append('[').Append(section).Append("]\n\n");
                }
                text.Append("## ").Append(entry.Description).Append('\n');
                text.Append(entry.Key).Append(" = ").Append(entry.Text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            System.IO.File.WriteAllText(path, text.ToString());
        }
    }
}
