// Stand-in for the BepInEx mod loader, which cannot be had here: the plugin attributes, the
// plugin base that registers itself and opens its .cfg, the .cfg itself and the console log.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    // The loader orders plugins by these; here the host adds them in order itself.
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            // The .cfg path here is relative to the working directory, while BepInEx places it
            // under the config folder from its own path settings.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Instance = this, Metadata = metadata };
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// This is a plain property in this stub: setting Value neither saves the .cfg nor raises
        /// an event. In BepInEx, the ConfigEntry setter raises SettingChanged and saves the file
        /// when saving on set is on.
        /// </summary>
        public T Value { get; set; }
    }

    // A .cfg of [Section]s with "Key = Value" lines, each under its description as a comment.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> inFile = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, System.Func<object> value)> bound =
            new List<(string, string, string, System.Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    inFile[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        // The file's value where it parses, else the default; then the file is written anew.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            // Binding the same section and key twice makes a second entry here, and both are
            // written by Save; BepInEx hands back the entry already bound.
            if (inFile.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (System.Exception)
                {
                    // not a value of this setting: the default stays
                }
            }
            bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in bound.GroupBy(b => b.section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var setting in group)
                {
                    lines.Add("## " + setting.description);
                    lines.Add($"{setting.key} = {setting.value()}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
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

        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            System.Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
        }
    }
}
