// Stand-in for the BepInEx loader (BepInEx 6, IL2CPP): the plugin attributes, the config folder, the
// .cfg config file, the log and the plugin base class. Only the members the plugin calls.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// This stub's constructor discards the dependency GUID and flags, unlike BepInEx, whose
        /// attribute keeps them as properties that the loader reads to order and check plugins.
        /// </summary>
        public BepInDependency(string dependencyGUID, DependencyFlags flags) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; init; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game server's working folder.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg text file of [Section] headers, "## description" comments and "Key = Value" lines. Values
    /// read from the file are taken by Bind; every Bind and every set Value writes the file again.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> values = new();
        private readonly Dictionary<(string Section, string Key), string> comments = new();
        private readonly Dictionary<(string Section, string Key), object> entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            string section = "";
            List<string> comment = [];
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    if (line.StartsWith('[')) section = line.Trim('[', ']');
                    else if (line.StartsWith('#')) comment.Add(line);
                    else if (line.Split('=', 2) is [string key, string value])
                    {
                        values[(section, key.Trim())] = value.Trim();
                        comments[(section, key.Trim())] = string.Join('\n', comment);
                        comment.Clear();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> bound)) return bound;
            comments[(section, key)] = $"## {description}\n# Default value: {Format(defaultValue)}";
            // In this stub a stored value that Convert.ChangeType cannot turn into T throws, and
            // enum settings do not convert at all; BepInEx parses through its own type converters
            // and keeps the default value when a stored one cannot be read.
            T value = values.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            ConfigEntry<T> entry = new(this, section, key, value);
            entries[(section, key)] = entry;
            Set(section, key, value);
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.GetValueOrDefault((section, key)) as ConfigEntry<T>;
            return entry != null;
        }

        public void Clear() => entries.Clear();

        internal void Set<T>(string section, string key, T value)
        {
            values[(section, key)] = Format(value);
            Save();
        }

        private static string Format<T>(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            // This stub writes only each key's description, default and value under its section,
            // while BepInEx also writes a file header and a "# Setting type" line for each
            // setting.
            StringBuilder text = new();
            foreach (var section in values.Keys.GroupBy(k => k.Section))
            {
                text.Append($"[{section.Key}]\n");
                foreach (var key in section) text.Append($"\n{comments.GetValueOrDefault(key)}\n{key.Key} = {values[key]}\n");
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public class ConfigEntry<T>(ConfigFile file, string section, string key, T value)
    {
        private T value = value;

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Set(section, key, value);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>The log and the config file (config/&lt;GUID&gt;.cfg) are named from the BepInPlugin attribute.</summary>
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}
