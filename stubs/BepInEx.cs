// 插件加载器 (BepInEx) 的小型替代实现：按插件自己的调用写成，只含插件和宿主用到的成员。
// 配置文件格式：[Section]，描述作 "## " 注释行，然后 "Key = value"。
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
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }

        public BepInProcess(string processName)
        {
            ProcessName = processName;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>配置文件夹；宿主在创建插件之前设置。</summary>
        public static string ConfigFolder = Path.Combine("BepInEx", "config");

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(ConfigFolder, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        // 文件里已有的值，键为 "Section\nKey"。
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Unlike BepInEx, binding the same section and key twice adds a second entry instead of
        /// returning the first. Binding also never saves here, while BepInEx saves after each new
        /// binding by default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (fileValues.TryGetValue(section + "\n" + key, out string text) && TryParse(typeof(T), text, out object parsed))
                value = (T)parsed;
            var entry = new ConfigEntry<T>(this, section, key, description, value);
            entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, with one description line each. BepInEx also keeps file
        /// values that were never bound and writes setting-type and default-value comment lines.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase entry in group)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + Format(entry.BoxedValue));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Only bool, int, float and KeyboardShortcut are read; any other type keeps its default,
        /// while BepInEx converts many more types.
        /// </summary>
        private static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Parse(text);
            return value != null;
        }

        private static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is float f) return f.ToString(CultureInfo.InvariantCulture);
            return value.ToString();
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract object BoxedValue { get; }

        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
            : base(section, key, description)
        {
            this.file = file;
            this.value = value;
        }

        /// <summary>赋值后立即写回配置文件。</summary>
        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }

        internal override object BoxedValue => value;
    }

    public sealed class KeyboardShortcut
    {
        // cfg 描述里给出的写法：Ctrl 即控制键，\ 即 Backslash。
        private static readonly Dictionary<string, KeyCode> Aliases = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
        {
            { "Ctrl", KeyCode.LeftControl },
            { "\\", KeyCode.Backslash },
        };

        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        /// <summary>主键在这一帧按下且所有修饰键都按住时为 true。</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>
        /// Modifiers are written first and Parse takes the last key as the main key. BepInEx writes
        /// the main key first, and on an unknown key name it gives an empty shortcut instead of
        /// null.
        /// </summary>
        public override string ToString() => string.Join(" + ", Modifiers.Concat(new[] { MainKey }));

        /// <summary>解析 ToString 的写法（"LeftControl + K"、"Ctrl+K"）；有不认识的键名时返回 null。</summary>
        public static KeyboardShortcut Parse(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string name in text.Split('+').Select(s => s.Trim()))
            {
                if (Aliases.TryGetValue(name, out KeyCode alias)) keys.Add(alias);
                else if (Enum.TryParse(name, true, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key) && key != KeyCode.None) keys.Add(key);
                else return null;
            }
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Count - 1).ToArray());
        }
    }
}
