/*
 * Keeps named string settings in settings.json in the .roustabout folder of the user profile. The
 * file is loaded once, when the class is first used, and each StoreValue rewrites it whole.
 * JsonFileStore does the file work for both this class and RunStore: its constructor reads the
 * file if it exists, and Save serializes the entire dictionary.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace roustabout {
    /// <summary>
    /// The user's settings and credentials: one JSON file in ~/.roustabout, written through at once.
    /// </summary>
    public static class SecureLocalStore {
        static readonly JsonFileStore<string> store = new JsonFileStore<string>("settings.json");

        public static void Init() {
            // Saves even when nothing is stored, so the folder and the file exist after the first
            // run.
            store.Save();
        }

        public static string GetValueOrDefault(string key, string defaultValue) {
            return store.Values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void StoreValue(string key, string value) {
            store.Values[key] = value;
            store.Save();
        }
    }

    class JsonFileStore<T> {
        readonly string path;

        public JsonFileStore(string name) {
            // DoNotVerify returns the profile path without checking that the folder exists; the
            // folder is created only in Save.
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".roustabout", name);
            Values = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, T>>(File.ReadAllText(path)) : new Dictionary<string, T>();
        }

        public Dictionary<string, T> Values { get; }

        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }
    }
}
