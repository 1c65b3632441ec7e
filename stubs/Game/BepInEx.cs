/*
 * Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), written from what
 * src/ calls: the plug-in attributes, a base plug-in class that hands out a logger and a settings
 * file, a settings file that is read when made and written with every bound setting, and a log
 * source that prints each line to standard output. The loader ships its own Harmony build, whose
 * UnpatchSelf the served Lib.Harmony package lacks, so that one member stands in here too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>Read by the loader's load order, which is not part of this stand-in.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    /// <summary>
    /// Gives a plug-in a logger named after it and its settings file, BepInEx/config/GUID.cfg
    /// under the working directory.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch applied under this Harmony instance's own id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        internal override object BoxedValue => Value;
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads the saved settings from the file when it exists, else writes an empty one when asked.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>Returns the saved value for the section and key when the file holds one, else the default, and writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (saved.TryGetValue(section + "\n" + key, out string text))
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in section)
                {
                    object value = entry.BoxedValue;
                    lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + (value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)));
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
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

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
