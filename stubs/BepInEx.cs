// A small working replacement of the BepInEx mod loader's library: the plug-in attributes, the
// config folder, the plug-in base class with its logger, and a settings file that reads
// "[Section]" and "Key = Value" lines and saves every bound setting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string guid)
        {
            DependencyGUID = guid;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of settings files, set by the loader.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        /// <summary>
        /// Without a BepInPlugin attribute this falls back to the type name for the logger, whereas
        /// BepInEx refuses to create such a plug-in and throws.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        public void LogInfo(object data)
        {
            // This writes straight to standard output; BepInEx passes the message to its log
            // listeners, which also write the log file.
            Console.WriteLine("[Info   :" + _source + "] " + data);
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
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        internal override string Text
        {
            get { return ConfigFile.Format(Value); }
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly bool _saveOnBind;
        // The file's values by "section\nkey", as read when the file was opened.
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _bound = new List<ConfigEntryBase>();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            _saveOnBind = saveOnInit;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                    _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The file's value where it parses, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            string text;
            if (_read.TryGetValue(section + "\n" + key, out text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    // A value that doesn't parse leaves the default.
                }
            }
            _bound.Add(entry);
            if (_saveOnBind)
                Save();
            return entry;
        }

        /// <summary>
        /// Only the description and "Key = Value" are written for each setting; a file saved by
        /// BepInEx also carries each setting's type and default value as comment lines.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in _bound)
                if (!sections.Contains(e.Section))
                    sections.Add(e.Section);
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in _bound.FindAll(b => b.Section == section))
                {
                    lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + e.Text);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }

        internal static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
