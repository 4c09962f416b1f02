/*
 * Stand-in for the mod loader (BepInEx), its Harmony fork's UnpatchSelf and the settings menu's
 * registry. ConfigFile keeps its entries in a .cfg file and reads them back at Bind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    public sealed class BepInPlugin : Attribute {
        /// <summary>
        /// The GUID, name and version are dropped here, while BepInEx's attribute keeps them for
        /// the loader to read.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { }
    }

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
        public void LogInfo(object data) => Console.WriteLine($"[Info:{name}] {data}");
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

    public sealed record ConfigDescription(string Description, AcceptableValueBase AcceptableValues = null);

    public abstract record ConfigEntryBase(ConfigFile File, string Section, string Key, ConfigDescription Description) {
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string text);
    }

    public sealed record ConfigEntry<T>(ConfigFile File, string Section, string Key, ConfigDescription Description) : ConfigEntryBase(File, Section, Key, Description) {
        private T value;
        public T Value {
            get => value;
            set {
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                File.Save();
            }
        }
        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);
        public override void SetSerializedValue(string text) => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile(string path) {
        private readonly List<ConfigEntryBase> entries = [];
        private readonly string[] saved = File.Exists(path) ? File.ReadAllLines(path) : [];

        public ConfigEntryBase this[string section, string key] => entries.Single(e => e.Section == section && e.Key == key);

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, after which the
        /// indexer's Single throws. BepInEx's Bind returns the entry already bound instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T value, ConfigDescription description) {
            var entry = new ConfigEntry<T>(this, section, key, description) { Value = value };
            var text = saved.SkipWhile(l => l != $"[{section}]").Skip(1).TakeWhile(l => !l.StartsWith('[')).FirstOrDefault(l => l.StartsWith(key + " = "));
            if (text != null) entry.SetSerializedValue(text[(key.Length + 3)..]);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save() => File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g => g.SelectMany(e => new[] {
            "## " + e.Description.Description, e.Description.AcceptableValues?.ToDescriptionString() ?? "#", e.Key + " = " + e.GetSerializedValue(), ""
        }).Prepend($"[{g.Key}]")));
    }
}

namespace HarmonyLib {
    public static class HarmonyForkExtensions {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace ModSettingsMenu.Api {
    public sealed record ModSettingsModOptions {
        public string Name, Description, Version;
    }

    public static class ModSettingsRegistry {
        public static readonly Dictionary<string, ModSettingsModOptions> Mods = [];
        public static void Register(string id, ModSettingsModOptions options) => Mods[id] = options;
        public static void Unregister(string id) => Mods.Remove(id);
    }
}
