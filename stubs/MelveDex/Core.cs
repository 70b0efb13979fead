// Stands in for the host's library MelveDex.Core: only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MelveDex.Core
{
    public interface IKeyValueStoreService
    {
        string GetString(string key, string defaultValue);

        void AddOrUpdateString(string key, string value);

        int GetInt(string key, int defaultValue);

        void AddOrUpdateInt(string key, int value);
    }

    /// <summary>
    /// Keeps a store's keys and values in one JSON file named after the store, in the user's local
    /// application data folder. Every call reads the file again, so instances with the same name
    /// see each other's writes, and the values survive a restart.
    /// </summary>
    public class KeyValueStoreService : IKeyValueStoreService
    {
        private readonly string path;

        public KeyValueStoreService(string name)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            path = Path.Combine(folder, name + ".json");
        }

        public string GetString(string key, string defaultValue)
        {
            return Read().TryGetValue(key, out string value) ? value : defaultValue;
        }

        public void AddOrUpdateString(string key, string value)
        {
            Dictionary<string, string> values = Read();
            values[key] = value;
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }

        public int GetInt(string key, int defaultValue)
        {
            return int.TryParse(GetString(key, null), out int value) ? value : defaultValue;
        }

        public void AddOrUpdateInt(string key, int value)
        {
            AddOrUpdateString(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private Dictionary<string, string> Read()
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }
    }
}
