/*
 * Keeps string values for each working directory in runstore.json, using the directory's full path
 * as the outer key. The single Instance loads the file once through JsonFileStore, and StoreValue
 * rewrites the whole file after each change.
 */
using System.Collections.Generic;
using System.IO;

namespace roustabout {
    /// <summary>
    /// Values kept per working directory, keyed by its full path, outside the repository.
    /// </summary>
    public class RunStore {
        public static RunStore Instance { get; } = new RunStore();

        readonly JsonFileStore<Dictionary<string, string>> store = new JsonFileStore<Dictionary<string, string>>("runstore.json");

        Dictionary<string, string> Current {
            get {
                var dir = Directory.GetCurrentDirectory();
                // A first read from a new directory adds an empty entry in memory only; it reaches
                // the file on the next StoreValue.
                if (!store.Values.TryGetValue(dir, out var values)) {
                    store.Values[dir] = values = new Dictionary<string, string>();
                }
                return values;
            }
        }

        public string GetValueOrDefault(string key, string defaultValue) {
            return Current.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public void StoreValue(string key, string value) {
            Current[key] = value;
            store.Save();
        }
    }
}
