// Stand-in for Unity's UnityEngine.Application, Debug (console lines), PlayerPrefs (one JSON file under
// persistentDataPath), SystemInfo, Caching and the small enums that go with them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Application, Debug, PlayerPrefs, SystemInfo, Caching and GUIUtility rebuilt on .NET,
    /// with the console, environment variables, assembly attributes and a JSON file taking the
    /// place of the engine.
    /// </summary>
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum SystemLanguage { English = 10, Unknown = 43 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Application
    {
        private static string persistentPath;
        private static string versionText;
        private static string product;

        public static bool isPlaying { get; internal set; }
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// Always WindowsPlayer in this stub, whatever the machine, unlike Unity, which reports the
        /// platform the player runs on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.WindowsPlayer; } }
        public static SystemLanguage systemLanguage
        {
            // Only English or Unknown here, taken from the UI culture's two-letter code; Unity
            // also names the other languages.
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? SystemLanguage.English : SystemLanguage.Unknown; }
        }

        // The entry assembly's product name unless set.
        public static string productName
        {
            get
            {
                if (product == null)
                {
                    Assembly entry = Assembly.GetEntryAssembly();
                    AssemblyProductAttribute a = entry?.GetCustomAttribute<AssemblyProductAttribute>();
                    product = a != null ? a.Product : entry?.GetName().Name ?? "Player";
                }
                return product;
            }
            set { product = value; }
        }

        // The entry assembly's informational version unless set.
        public static string version
        {
            get
            {
                if (versionText == null)
                {
                    Assembly entry = Assembly.GetEntryAssembly();
                    AssemblyInformationalVersionAttribute a = entry?.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                    versionText = a != null ? a.InformationalVersion.Split('+')[0] : entry?.GetName().Version?.ToString() ?? "";
                }
                return versionText;
            }
            set { versionText = value; }
        }

        // UNITY_PERSISTENT_DATA_PATH if set, else a folder under the user's local application data; settable by the start.
        public static string persistentDataPath
        {
            get
            {
                if (persistentPath == null)
                {
                    string env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    persistentPath = !string.IsNullOrEmpty(env) ? env
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), productName);
                    Directory.CreateDirectory(persistentPath);
                }
                return persistentPath;
            }
            // Unity's persistentDataPath is read-only; this stub also lets it be set, and creates
            // the folder when it is.
            set
            {
                persistentPath = value;
                Directory.CreateDirectory(value);
            }
        }

        public static void Quit() { PlayerLoop.RequestQuit(); }

        /// <summary>
        /// Prints the URL instead of opening it, unlike Unity, which hands it to the system's
        /// browser or handler.
        /// </summary>
        public static void OpenURL(string url) { Console.Out.WriteLine("OpenURL: " + url); }

    }

    public static class Debug
    {
        private static readonly object consoleLock = new object();

        private static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (consoleLock)
            {
                Console.Out.WriteLine(prefix + " " + text.Replace("\r", "").Replace("\n", "\n    "));
                Console.Out.Flush();
            }
        }

        public static void Log(object message) { Write("[Log]", message); }
        public static void Log(object message, Object context) { Write("[Log]", message); }
        public static void LogWarning(object message) { Write("[Warning]", message); }
        public static void LogWarning(object message, Object context) { Write("[Warning]", message); }
        public static void LogError(object message) { Write("[Error]", message); }
        public static void LogError(object message, Object context) { Write("[Error]", message); }
        public static void LogException(Exception exception) { Write("[Exception]", exception); }
        public static void LogException(Exception exception, Object context) { Write("[Exception]", exception); }

    }

    // Kept in memory, read lazily from and saved to persistentDataPath/PlayerPrefs.json.
    public static class PlayerPrefs
    {
        private class Stored
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        private static Dictionary<string, object> values;
        private static readonly object gate = new object();

        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, object>();
                    if (File.Exists(FilePath))
                    {
                        Stored read = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
                        foreach (KeyValuePair<string, int> p in read.ints)
                        {
                            values[p.Key] = p.Value;
                        }
                        foreach (KeyValuePair<string, float> p in read.floats)
                        {
                            values[p.Key] = p.Value;
                        }
                        foreach (KeyValuePair<string, string> p in read.strings)
                        {
                            values[p.Key] = p.Value;
                        }
                    }
                }
                return values;
            }
        }

        private static void Set(string key, object value)
        {
            lock (gate)
            {
                Values[key] = value;
            }
        }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (gate)
            {
                object v;
                return Values.TryGetValue(key, out v) && v is T ? (T)v : defaultValue;
            }
        }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value); }
        public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
        public static float GetFloat(string key, float defaultValue = 0f) { return Get(key, defaultValue); }
        public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }

        public static bool HasKey(string key)
        {
            lock (gate)
            {
                return Values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                Values.Remove(key);
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                Stored stored = new Stored();
                foreach (KeyValuePair<string, object> p in Values)
                {
                    if (p.Value is int)
                    {
                        stored.ints[p.Key] = (int)p.Value;
                    }
                    else if (p.Value is float)
                    {
                        stored.floats[p.Key] = (float)p.Value;
                    }
                    else
                    {
                        stored.strings[p.Key] = (string)p.Value;
                    }
                }
                File.WriteAllText(FilePath, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
            }
        }

        internal static void SaveIfLoaded()
        {
            if (values != null)
            {
                Save();
            }
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Unity gives the processor's name; this stub gives PROCESSOR_IDENTIFIER or, when that is
        /// unset, the process architecture.
        /// </summary>
        public static string processorType { get { return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } }
    }

    // The asset-bundle download cache: the bundles kept under persistentDataPath by the code itself.
    public static class Caching
    {
        public static bool compressionEnabled { get; set; } = true;
        /// <summary>
        /// Clears nothing and always reports success, unlike Unity, which deletes the cached
        /// bundles.
        /// </summary>
        public static bool ClearCache() { return true; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Kept in memory only, unlike Unity, whose systemCopyBuffer reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
