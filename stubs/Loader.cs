// Stand-in for the BepInEx loader (IL2CPP edition): plug-in metadata, the chainloader's plug-in list,
// the config file (read and written as [Section] and Key = Value lines), logging to the console, the
// folders a host chooses, and the native detour registry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, object instance) { Metadata = metadata; Instance = instance; }
        public BepInPlugin Metadata { get; }
        public object Instance { get; set; }
    }

    /// <summary>The folders the loader works in; a host points them at a folder of its choosing.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");

        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            ConfigPath = Path.Combine(root, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin>
    {
        /// <summary>Loaded plug-ins by GUID; the host fills it as it loads them.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public class IL2CPPChainloader : Bootstrap.BaseChainloader<BasePlugin>
    {
        public static IL2CPPChainloader Instance { get; } = new();
    }

    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        static UnityEngine.GameObject manager;

        /// <summary>Adds the component to the loader's own object, which stays for the whole run.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            if (manager == null) manager = new UnityEngine.GameObject("BepInEx_Manager");
            // This stub registers nothing with IL2CPP, unlike the loader, which injects T into
            // IL2CPP through ClassInjector before it adds the component.
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>The plug-in imports this namespace but calls nothing in it.</summary>
    public static class CollectionExtensions { }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    /// <summary>
    /// Detours on native code. Calls through a native function pointer in the stand-in game go
    /// through Registered, so an applied detour runs in place of the function.
    /// </summary>
    public interface INativeDetour : IDisposable
    {
        static readonly Dictionary<IntPtr, Delegate> Registered = new();

        public static INativeDetour CreateAndApply<T>(IntPtr from, T to, out T original) where T : Delegate
        {
            original = As<T>(Marshal.GetDelegateForFunctionPointer(from, typeof(T)));
            Registered[from] = to;
            return new Detour(from);
        }

        /// <summary>The function a call through this pointer reaches: the detour if one is applied.</summary>
        public static T Resolve<T>(IntPtr from) where T : Delegate =>
            As<T>(Registered.TryGetValue(from, out var d) ? d : Marshal.GetDelegateForFunctionPointer(from, typeof(T)));

        /// <summary>The same function under another delegate type of the same signature.</summary>
        static T As<T>(Delegate d) where T : Delegate =>
            d as T ?? (T)Delegate.CreateDelegate(typeof(T), d, d.GetType().GetMethod("Invoke"));

        sealed class Detour(IntPtr from) : INativeDetour
        {
            public void Dispose() => Registered.Remove(from);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty list is accepted here, and Clamp then throws IndexOutOfRangeException on any
        /// value outside it. BepInEx throws ArgumentException in the constructor when no acceptable
        /// value is given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// minValue greater than maxValue is accepted here, unlike BepInEx, which throws
        /// ArgumentException in the constructor.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            value is not T v ? MinValue : v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal abstract void SetRaw(object value);
        internal object Hold(object value) => Description?.AcceptableValues?.Clamp(value) ?? value;

        internal string Text => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var o => o?.ToString() ?? "",
        };

        internal static object Parse(Type t, string text)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = (T)Hold(defaultValue); }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var held = (T)Hold(value);
                if (Equals(this.value, held)) return;
                this.value = held;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        /// <summary>
        /// Reload and Bind set values read from the file through this setter, so SettingChanged is
        /// not raised. BepInEx applies file values through BoxedValue, which does raise it.
        /// </summary>
        internal override void SetRaw(object v) => value = (T)v;
    }

    /// <summary>A plug-in's settings file: [Section] headers and Key = Value lines.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> stored = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public void Reload()
        {
            stored.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                stored[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var e in entries.Values)
                if (stored.TryGetValue(e.Definition, out var text)) Load(e, text);
        }

        static void Load(ConfigEntryBase e, string text)
        {
            try { e.SetRaw(e.Hold(ConfigEntryBase.Parse(e.SettingType, text))); }
            catch (FormatException) { }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var lines = new List<string>();
            var all = stored.Keys.Union(entries.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in all)
            {
                lines.Add("[" + g.Key + "]");
                foreach (var d in g)
                {
                    if (entries.TryGetValue(d, out var e))
                    {
                        if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description.Replace("\n", "\n## "));
                        lines.Add("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                        lines.Add(d.Key + " = " + e.Text);
                    }
                    else lines.Add(d.Key + " = " + stored[d]);
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var d = new ConfigDefinition(section, key);
            if (entries.TryGetValue(d, out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, d, defaultValue, configDescription);
            entries[d] = e;
            if (stored.TryGetValue(d, out var text)) Load(e, text);
            if (SaveOnConfigSet) Save();
            return e;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace HarmonyLib
{
    public static class HarmonyPatchAllType
    {
        /// <summary>Applies the patches declared in one class, as HarmonyX's PatchAll(Type) does.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
