// Stand-in for the Unity engine: player preferences, kept in a file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Small settings by key. They live in memory, are read from PlayerPrefs.json under
    /// Application.persistentDataPath on first use, and are written there by Save() and when the
    /// run ends, as Unity writes its preferences on quit.
    /// </summary>
    public class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";

        /// <summary>Values by key: an int, a float or a string, one kind per key as in Unity.</summary>
        private static Dictionary<string, object> values;
        private static bool changed;

        public static int GetInt(string key, int defaultValue)
        {
            return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Set(key, value);
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, value);
        }

        public static void SetString(string key, string value)
        {
            Set(key, value ?? "");
        }

        /// <summary>Writes the preferences to their file.</summary>
        public static void Save()
        {
            if (values == null)
                return;
            var file = new Dictionary<string, Dictionary<string, object>>
            {
                ["ints"] = new Dictionary<string, object>(),
                ["floats"] = new Dictionary<string, object>(),
                ["strings"] = new Dictionary<string, object>()
            };
            foreach (KeyValuePair<string, object> entry in values)
            {
                string kind = entry.Value is int ? "ints" : entry.Value is float ? "floats" : "strings";
                file[kind][entry.Key] = entry.Value;
            }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
            changed = false;
        }

        /// <summary>Called by the host when the run ends: unsaved changes are written, as Unity does on quit.</summary>
        internal static void SaveIfChanged()
        {
            if (changed)
                Save();
        }

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, FileName); }
        }

        private static void Set(string key, object value)
        {
            Values[key] = value;
            changed = true;
        }

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                    values = Read();
                return values;
            }
        }

        /// <summary>Reads the file; a missing or broken one gives empty preferences.</summary>
        private static Dictionary<string, object> Read()
        {
            var read = new Dictionary<string, object>();
            try
            {
                if (!File.Exists(FilePath))
                    return read;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                foreach (JsonProperty kind in doc.RootElement.EnumerateObject())
                {
                    foreach (JsonProperty entry in kind.Value.EnumerateObject())
                    {
                        if (kind.Name == "ints")
                            read[entry.Name] = entry.Value.GetInt32();
                        else if (kind.Name == "floats")
                            read[entry.Name] = entry.Value.GetSingle();
                        else
                            read[entry.Name] = entry.Value.GetString();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is InvalidOperationException || e is FormatException)
            {
                read.Clear();
            }
            return read;
        }
    }
}
