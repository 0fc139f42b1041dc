// Stand-in for BepInEx, the plug-in loader: the plug-in base class, its attribute, a settings file
// (ConfigFile with Bind and ConfigEntry) saved as plain text, and a log source writing to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
        public object Instance;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>Where the host puts this plug-in's settings file and log name before Awake.</summary>
        public static string NextConfigPath;

        /// <summary>
        /// BepInEx throws when a plug-in class lacks the BepInPlugin attribute; here the type's
        /// name is used for the missing name and GUID instead.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(NextConfigPath ?? Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
            if (meta != null) Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here this is a writable field that defaults to a temporary folder; in BepInEx plug-ins
        /// can only read this path, which points at the loader's config folder.
        /// </summary>
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line logged by any source, for the host and tests to read.</summary>
        public static event Action<LogLevel, string, string> Logged;
        public static bool Quiet;
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data)
        {
            Logged?.Invoke(level, SourceName, data?.ToString());
            if (!Quiet) System.Console.Error.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
        public void LogInfo(object d) => Log(LogLevel.Info, d);
        public void LogWarning(object d) => Log(LogLevel.Warning, d);
        public void LogError(object d) => Log(LogLevel.Error, d);
        public void LogMessage(object d) => Log(LogLevel.Message, d);
        public void LogDebug(object d) => Log(LogLevel.Debug, d);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type t) { ValueType = t; }
        public abstract object Clamp(object value);
    }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check here that min is below max; BepInEx throws an ArgumentException when
        /// it is not.
        /// </summary>
        public AcceptableValueRange(T min, T max) : base(typeof(T)) { MinValue = min; MaxValue = max; }
        public override object Clamp(object v) => ((T)v).CompareTo(MinValue) < 0 ? MinValue : ((T)v).CompareTo(MaxValue) > 0 ? MaxValue : v;
    }
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) : base(typeof(T)) { AcceptableValues = values; }
        public override object Clamp(object v) => AcceptableValues.Contains((T)v) ? v : AcceptableValues[0];
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string s, string k) { Section = s; Key = k; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        /// <summary>
        /// A null description stays null here; BepInEx replaces it with an empty description.
        /// </summary>
        protected ConfigEntryBase(ConfigFile f, ConfigDefinition d, ConfigDescription desc, object dflt) { ConfigFile = f; Definition = d; Description = desc; DefaultValue = dflt; }
        internal string Text => Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
        internal void SetText(string s)
        {
            var t = DefaultValue.GetType();
            BoxedValue = t.IsEnum ? Enum.Parse(t, s) : Convert.ChangeType(s, t, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile f, ConfigDefinition d, T dflt, ConfigDescription desc) : base(f, d, desc, dflt) { m_value = dflt; }
        public T Value
        {
            get => m_value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.OnChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A settings file of "[Section]" headers and "Key = value" lines.</summary>
    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();
        readonly Dictionary<string, string> m_orphans = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            string id = section + "." + key;
            if (m_entries.TryGetValue(id, out var had)) return (ConfigEntry<T>)had;
            var e = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            m_entries[id] = e;
            // A stored value that fails to parse is dropped silently here, while BepInEx logs a
            // warning that names the setting.
            if (m_orphans.TryGetValue(id, out var text)) { try { e.SetText(text); } catch { } m_orphans.Remove(id); }
            OnChanged();
            return e;
        }

        internal void OnChanged() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var l = raw.Trim();
                if (l.StartsWith("#") || l.Length == 0) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { section = l.Substring(1, l.Length - 2); continue; }
                int eq = l.IndexOf('=');
                if (eq <= 0) continue;
                string id = section + "." + l.Substring(0, eq).Trim(), val = l.Substring(eq + 1).Trim();
                if (m_entries.TryGetValue(id, out var e)) { try { e.SetText(val); } catch { } }
                else m_orphans[id] = val;
            }
        }

        /// <summary>
        /// Only the description line is written here. BepInEx also writes a plug-in header and each
        /// setting's type, default and acceptable values. It sorts the sections and puts unbound
        /// lines under them, where here each unbound line gets its own header.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var g in m_entries.Values.GroupBy(e => e.Definition.Section))
            {
                w.WriteLine("[" + g.Key + "]");
                foreach (var e in g)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) w.WriteLine("## " + e.Description.Description.Replace("\n", " "));
                    w.WriteLine(e.Definition.Key + " = " + e.Text);
                }
                w.WriteLine();
            }
            foreach (var kv in m_orphans)
            {
                int dot = kv.Key.IndexOf('.');
                w.WriteLine("[" + kv.Key.Substring(0, dot) + "]");
                w.WriteLine(kv.Key.Substring(dot + 1) + " = " + kv.Value);
            }
        }
    }
}
