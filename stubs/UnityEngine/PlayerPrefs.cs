// Stand-in for Unity's PlayerPrefs: typed int/float/string values kept in `prefs.json` in the folder
// named by OBRIREN_PREFS_DIR (default ~/.obriren); read on first use, written on every change.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly object _lock = new();
        private static Dictionary<string, object> _values;
        private static string _loadedFrom;

        static PlayerPrefs() { Engine.Resetting += () => { lock (_lock) _values = null; }; }

        /// <summary>The folder of the prefs file: $OBRIREN_PREFS_DIR, or ~/.obriren.</summary>
        internal static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("OBRIREN_PREFS_DIR");
                return string.IsNullOrWhiteSpace(dir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".obriren") : dir;
            }
        }

        private static string FilePath => Path.Combine(Folder, "prefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                var file = FilePath;
                if (_values != null && _loadedFrom == file) return _values;
                _loadedFrom = file;
                _values = new Dictionary<string, object>();
                if (!File.Exists(file)) return _values;
                try
                {
                    foreach (var p in JObject.Parse(File.ReadAllText(file)).Properties())
                    {
                        if (!(p.Value is JObject v)) continue;
                        if (v["int"] != null) _values[p.Name] = (int)v["int"];
                        else if (v["float"] != null) _values[p.Name] = (float)v["float"];
                        else if (v["string"] != null) _values[p.Name] = (string)v["string"];
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[PlayerPrefs] {file} unreadable, starting empty: {e.Message}");
                }
                return _values;
            }
        }

        private static void Write()
        {
            var json = new JObject();
            foreach (var (key, value) in _values)
            {
                json[key] = value switch
                {
                    int i => new JObject { ["int"] = i },
                    float f => new JObject { ["float"] = f },
                    _ => new JObject { ["string"] = (string)value },
                };
            }
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json.ToString());
            File.Move(tmp, FilePath, true);
        }

        private static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (_lock) { Values[key] = value; Write(); }
        }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (_lock) return key != null && Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static int GetInt(string key) => Get(key, 0);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => Get(key, 0f);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");

        public static bool HasKey(string key) { lock (_lock) return key != null && Values.ContainsKey(key); }

        public static void DeleteKey(string key)
        {
            lock (_lock) { if (key != null && Values.Remove(key)) Write(); }
        }

        public static void DeleteAll()
        {
            lock (_lock) { Values.Clear(); Write(); }
        }

        public static void Save()
        {
            lock (_lock) { _ = Values; Write(); }
        }
    }
}
