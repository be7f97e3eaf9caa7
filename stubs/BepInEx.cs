// Stand-in for the plugin loader: the plugin attribute, the base class that gives a plugin its
// logger and its settings file, and the settings file itself. Not the loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// Version is ignored in this stub, unlike BepInEx, which parses it and keeps it on the
        /// attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info: " + source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value)
        {
            return min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        }
    }

    public sealed class ConfigDescription
    {
        internal readonly string Description;
        internal readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither clamps nor saves, unlike BepInEx, whose setter clamps to the
        /// acceptable values and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        // "[section]key" to the text the file holds.
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly List<(string section, string text)> bound = new List<(string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var parts = line.Split('=');
                if (line.StartsWith("[")) section = line.Trim();
                else if (parts.Length == 2 && !line.StartsWith("#")) values[section + parts[0].Trim()] = parts[1].Trim();
            }
        }

        // Takes the file's value when it has one, keeps it in range, and writes back all that is bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice gives a new entry and writes the key twice in
            // this stub, unlike BepInEx, which returns the entry already bound.
            object value = values.TryGetValue("[" + section + "]" + key, out var text) ? Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            value = description.AcceptableValues?.Clamp(value) ?? value;
            bound.Add((section, "## " + description.Description + "\n" + key + " = " + Convert.ToString(value, CultureInfo.InvariantCulture) + "\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, bound.GroupBy(entry => entry.section).Select(group => "[" + group.Key + "]\n\n" + string.Join("\n", group.Select(entry => entry.text))));
            return new ConfigEntry<T> { Value = (T)value };
        }
    }
}
