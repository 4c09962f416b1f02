/*
 * Stand-in for the mod loader (BepInEx for IL2CPP): plugin attributes, BasePlugin, a console log,
 * and a ConfigFile that keeps its entries as "key = value" under [section] in a plain .cfg file and
 * reads them back at Bind. Also stands in for the loader's Harmony fork (UnpatchSelf) and for the
 * mod settings menu's registry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string guid, string name, string version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute {
        public BepInDependency(string guid) { }
    }
}

namespace BepInEx.Unity.IL2CPP {
    public abstract class BasePlugin {
        public ManualLogSource Log { get; init; }
        public ConfigFile Config { get; init; }
        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource(string name) {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
    }
}

namespace BepInEx.Configuration {
    public abstract class AcceptableValueBase {
        protected AcceptableValueBase(Type type) { }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueList<T>(params T[] values) : AcceptableValueBase(typeof(T)) {
        public override object Clamp(object value) => IsValid(value) ? value : values[0];
        public override bool IsValid(object value) => value is T v && values.Contains(v);
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", values);
    }

    public sealed class ConfigDescription(string text, AcceptableValueBase acceptable = null) {
        public string Description => text;
        public AcceptableValueBase AcceptableValues => acceptable;
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description) {
        public string Section => section;
        public string Key => key;
        public ConfigDescription Description => description;
        protected ConfigFile Owner => file;
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description) : base(file, section, key, description) => this.value = Check(value);
        public T Value { get => value; set { this.value = Check(value); Owner.Save(); } }
        private T Check(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);
        public override void SetSerializedValue(string text) => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>The settings of one plugin, kept in the .cfg file at path.</summary>
    public sealed class ConfigFile {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = [];
        private readonly List<ConfigEntryBase> entries = [];

        public ConfigFile(string path) {
            this.path = path;
            string section = null;
            foreach (var line in File.Exists(path) ? File.ReadLines(path) : []) {
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (!line.StartsWith('#') && line.Split(" = ", 2) is [var key, var value]) saved[(section, key)] = value;
            }
        }

        public ConfigEntryBase this[string section, string key] => entries.Single(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T value, ConfigDescription description) {
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            if (saved.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save() => File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g => g.SelectMany(e => new[] {
            "## " + e.Description.Description, e.Description.AcceptableValues?.ToDescriptionString() ?? "#", e.Key + " = " + e.GetSerializedValue(), ""
        }).Prepend("[" + g.Key + "]")));
    }
}

namespace HarmonyLib {
    public static class HarmonyForkExtensions {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace ModSettingsMenu.Api {
    public sealed class ModSettingsModOptions {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
    }

    public static class ModSettingsRegistry {
        public static readonly Dictionary<string, ModSettingsModOptions> Mods = [];
        public static void Register(string id, ModSettingsModOptions options) => Mods[id] = options;
        public static void Unregister(string id) => Mods.Remove(id);
    }
}
