// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the config file with its
// entries, keyboard shortcuts, the log source, and a chainloader that loads plug-ins as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            /// <summary>Adds every plug-in class of the assembly to one manager object, which calls its Awake.</summary>
            public static GameObject Start(Assembly assembly)
            {
                var manager = new GameObject("BepInEx_Manager");
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract
                             && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    manager.AddComponent(type);
                }

                return manager;
            }
        }
    }

    namespace Logging
    {
        public class ManualLogSource
        {
            public ManualLogSource(string sourceName) => SourceName = sourceName;

            public string SourceName { get; }

            public void LogInfo(object data) => Write("Info", data);
            public void LogWarning(object data) => Write("Warning", data);
            public void LogError(object data) => Write("Error", data);
            public void LogDebug(object data) => Write("Debug", data);

            void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
        }
    }

    namespace Configuration
    {
        /// <summary>Reads `[Section]` and `Key = Value` lines; a missing file leaves every default.</summary>
        public class ConfigFile
        {
            readonly Dictionary<string, string> _values = new Dictionary<string, string>();

            public ConfigFile(string path)
            {
                if (!File.Exists(path))
                {
                    return;
                }

                var section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        var at = line.IndexOf('=');
                        _values[section + "." + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                    }
                }
            }

            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
                Bind(section, key, defaultValue, new ConfigDescription(description));

            /// <summary>
            /// Binding the same section and key twice gives two separate entries here, whereas
            /// BepInEx returns the entry already bound.
            /// </summary>
            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
            {
                var entry = new ConfigEntry<T>(configDescription.AcceptableValues) { Value = defaultValue };
                if (_values.TryGetValue(section + "." + key, out var text))
                {
                    try
                    {
                        entry.Value = (T)Parse(typeof(T), text);
                    }
                    catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                    {
                        // An unreadable value keeps the default, as BepInEx does.
                    }
                }

                return entry;
            }

            static object Parse(Type type, string text)
            {
                if (type.IsEnum)
                {
                    return Enum.Parse(type, text, true);
                }

                if (type == typeof(KeyboardShortcut))
                {
                    return KeyboardShortcut.Deserialize(text);
                }

                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
        }

        public sealed class ConfigEntry<T>
        {
            readonly AcceptableValueBase _acceptable;
            T _value;

            internal ConfigEntry(AcceptableValueBase acceptable) => _acceptable = acceptable;

            public T Value
            {
                get => _value;
                set => _value = _acceptable != null ? (T)_acceptable.Clamp(value) : value;
            }
        }

        public sealed class ConfigDescription
        {
            public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
            {
                Description = description;
                AcceptableValues = acceptableValues;
            }

            public string Description { get; }
            public AcceptableValueBase AcceptableValues { get; }
        }

        public abstract class AcceptableValueBase
        {
            public abstract object Clamp(object value);
        }

        public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
        {
            public AcceptableValueRange(T minValue, T maxValue)
            {
                MinValue = minValue;
                MaxValue = maxValue;
            }

            public T MinValue { get; }
            public T MaxValue { get; }

            public override object Clamp(object value)
            {
                if (MinValue.CompareTo(value) > 0)
                {
                    return MinValue;
                }

                return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
            }
        }

        /// <summary>A main key with optional modifiers, written as "F8" or "F8 + LeftControl".</summary>
        public struct KeyboardShortcut
        {
            readonly KeyCode[] _keys;

            public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => _keys = new[] { mainKey }.Concat(modifiers).ToArray();

            public KeyCode MainKey => _keys?[0] ?? KeyCode.None;

            /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
            public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && _keys.Skip(1).All(Input.GetKey);

            public static KeyboardShortcut Deserialize(string text)
            {
                var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }

            public override string ToString() => _keys == null ? "Not set" : string.Join(" + ", _keys);
        }
    }
}
