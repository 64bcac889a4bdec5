// Stand-in for the BepInEx mod loader, not the loader: plug-in metadata and the table of loaded
// plug-ins, the BepInEx folder, .cfg config files and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    /// <summary>The BepInEx folder is under the current directory, as in a game folder.</summary>
    public static class Paths
    {
        static string Root => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string PluginPath => Path.Combine(Root, "plugins");
        public static string ConfigPath => Path.Combine(Root, "config");
    }

    /// <summary>
    /// Made by the loader after it entered the plug-in's PluginInfo in Chainloader.PluginInfos.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = Chainloader.PluginInfos[meta.GUID];
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of [Section] headers, "## description" comments and "Key = Value" lines. A
    /// missing entry is written with its default, so the user can change it there.
    /// </summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly List<string> _lines;

        public ConfigFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            int header = -1;
            for (int i = 0; i < _lines.Count; i++)
            {
                string line = _lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                if (current != section) continue;
                if (header < 0) header = i;
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith("#") && line.Substring(0, eq).Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            if (header < 0)
            {
                _lines.Add("[" + section + "]");
                header = _lines.Count - 1;
            }
            _lines.InsertRange(header + 1, new[] { "", "## " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture) });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value) { Value = value; }

        public T Value { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level: Source] message" lines to the console.</summary>
    public class ManualLogSource
    {
        readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object message) => Log("Info", message);
        public void LogWarning(object message) => Log("Warning", message);
        public void LogError(object message) => Log("Error", message);

        void Log(string level, object message) => Console.WriteLine("[" + level + ": " + _source + "] " + message);
    }
}
