// Stand-in for the BepInEx loader: the plug-in attribute, BaseUnityPlugin with its config file and log,
// and the loader (Chainloader) that finds the [BepInPlugin] class and starts it as the real loader does.
// Also HarmonyX's Harmony.PatchAll(Type), which the plug-in calls and the served Lib.Harmony lacks.
using System;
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        /// <summary>
        /// A class without [BepInPlugin] falls back to its type name for the log source and the
        /// .cfg file name here, whereas BepInEx throws in this constructor when the attribute is
        /// missing.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"));
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the config files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        /// <summary>Finds the [BepInPlugin] classes of the assembly and adds each to a new object, so its Awake runs.</summary>
        public static void LoadPlugins(Assembly asm)
        {
            foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                // Each plug-in gets its own BepInEx_Manager object here, whereas BepInEx adds
                // every plug-in to one shared manager object; this loop also skips the dependency
                // ordering and the process and incompatibility checks BepInEx applies.
                var go = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(go);
                Plugins.Add((BaseUnityPlugin)go.AddComponent(t));
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public static event Action<string> Written;
        public ManualLogSource(string name) { SourceName = name; }
        void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (typeof(ManualLogSource)) { Console.Out.WriteLine(line); Console.Out.Flush(); }
            Written?.Invoke(line);
        }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        public void LogDebug(object data) => Write("Debug  ", data);
        public void LogMessage(object data) => Write("Message", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }
        public abstract Type SettingType { get; }
        internal ConfigFile File;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        readonly T m_default;
        public event EventHandler SettingChanged;
        internal ConfigEntry(T def) { m_default = def; m_value = def; }
        public T Value
        {
            get => m_value;
            set
            {
                // No acceptable-value clamping happens before this check, unlike BepInEx, which
                // clamps the new value first and then compares.
                if (Equals(m_value, value)) return;
                m_value = value; File?.Save(); SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => m_value; set => Value = (T)value; }
        public override object DefaultValue => m_default;
        public override Type SettingType => typeof(T);
    }

    /// <summary>A plain config file: [Section], "## description" and "Key = value" lines; values persist.</summary>
    public class ConfigFile
    {
        readonly string m_path;
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> m_loaded = new Dictionary<(string, string), string>();
        public string ConfigFilePath => m_path;
        public ConfigFile(string path)
        {
            m_path = path;
            if (!System.IO.File.Exists(path)) return;
            string sec = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string l = raw.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) sec = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains('='))
                {
                    int i = l.IndexOf('=');
                    m_loaded[(sec, l.Substring(0, i).Trim())] = l.Substring(i + 1).Trim();
                }
            }
        }
        /// <summary>
        /// A second Bind of the same section and key makes a new entry here, so Save writes that
        /// key twice; BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(defaultValue) { Section = section, Key = key, Description = description };
            if (m_loaded.TryGetValue((section, key), out string s))
            {
                try { e.BoxedValue = Parse(s, typeof(T)); } catch (Exception) { }
            }
            e.File = this;
            m_entries.Add(e);
            Save();
            return e;
        }
        static object Parse(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
        static string Format(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var g in m_entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (var e in g)
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            System.IO.File.WriteAllText(m_path, sb.ToString());
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's PatchAll(Type): patches one class, also one whose HarmonyPatch attributes sit only on its methods.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
