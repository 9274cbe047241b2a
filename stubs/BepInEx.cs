/*
 * Stand-in for the BepInEx 6 IL2CPP loader, not BepInEx itself: the plug-in base class, its log
 * (each line to the console), its settings file (written on Bind and on each change, read back by
 * Reload) and the chain loader's list of plug-ins. Also HarmonyX's Harmony.PatchAll(Type), which
 * the served Lib.Harmony lacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// BepInEx parses the Version argument into a version object. This stub keeps it as the
        /// string it was given.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx sets its path properties once at start-up and gives them private setters. Here
        /// the root is a plain field that the host assigns, and ConfigPath is worked out from it on
        /// each read.
        /// </summary>
        public static string BepInExRootPath;
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public object Instance;
    }
}

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin>
    {
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>Every line written, for the host to read back.</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// BepInEx hands each line to its registered log listeners, which write to the console and
        /// disk. This stub writes the line straight to Console and to Lines.
        /// </summary>
        void Log(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// BepInEx's constructor rejects section and key names that hold characters the file format
        /// reserves. This stub accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        { ConfigFile = file; Definition = definition; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        /// <summary>
        /// A bool is written as True or False here, because bool is not IFormattable. BepInEx
        /// writes it in lower case.
        /// </summary>
        public string GetSerializedValue() => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";
        /// <summary>Reads a value as written in the file; one that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            // BepInEx logs a warning when a value does not parse. This stub drops the failure
            // silently and uses Convert.ChangeType instead of BepInEx's own type converters.
            try
            {
                var t = SettingType;
                BoxedValue = t == typeof(string) ? text : t.IsEnum ? Enum.Parse(t, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) { value = defaultValue; }
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => value;
            // BepInEx first clamps the new value through the description's AcceptableValues, so a
            // value outside an AcceptableValueList becomes the list's first value. This stub
            // stores any value.
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A plug-in's .cfg file: [Section] headers, "# " descriptions and Key = Value lines.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var had)) return (ConfigEntry<T>)had;
            var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = e;
            if (orphans.TryGetValue(def, out var text)) { e.SetSerializedValue(text); orphans.Remove(def); }
            if (SaveOnConfigSet) Save();
            return e;
        }

        /// <summary>Reads the file again; each bound value that differs raises SettingChanged.</summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(text);
                else orphans[def] = text;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var g in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (var e in g)
                {
                    // BepInEx also writes a header naming the plug-in and a "# Default value" line
                    // for each entry. This stub writes neither.
                    sb.Append("## ").Append(e.Description?.Description?.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            foreach (var o in orphans) sb.Append('[').Append(o.Key.Section).Append("]\n").Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static GameObject manager;

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        /// <summary>Puts a new component of T in the frame loop, made through its IntPtr constructor.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            // BepInEx first registers T with Il2CppInterop's class injector when it is not yet
            // registered. This stub only adds the component.
            manager ??= new GameObject("BepInEx_Manager");
            return manager.AddComponent<T>();
        }
    }

    public class IL2CPPChainloader : BepInEx.Bootstrap.BaseChainloader<BasePlugin>
    {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();

        /// <summary>The loader's part: creates the plug-in, lists it and calls its Load.</summary>
        public BasePlugin Load(Type pluginType)
        {
            // BepInEx finds plug-ins by scanning its plug-in folder and checks dependencies before
            // loading. This stub creates and loads just the type it is given.
            var meta = pluginType.GetCustomAttribute<BepInPlugin>();
            var p = (BasePlugin)Activator.CreateInstance(pluginType);
            Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = p };
            p.Load();
            return p;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyPatchAllType
    {
        /// <summary>HarmonyX's PatchAll(Type): patches one class, also one whose [HarmonyPatch] attributes stand on its methods only.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
