using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace MelveDex.Core
{
    /// <summary>
    /// A named set of values kept in a JSON file of its own, so that they outlast the program: in MelveDex/ under the
    /// machine's common application data folder, or under MELVEDEX_DATA_DIR where that is set.
    /// </summary>
    internal class Store
    {
        private readonly string _file;
        private readonly object _lock = new object();

        public Store(string storeName, string kind)
        {
            string folder = Environment.GetEnvironmentVariable("MELVEDEX_DATA_DIR")
                            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelveDex");
            string name = new string(storeName.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            _file = Path.Combine(folder, kind, name + ".json");
        }

        public Dictionary<string, string> Read()
        {
            lock (_lock)
                return File.Exists(_file)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_file)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
        }

        public void Write(string key, string value)
        {
            lock (_lock)
            {
                var values = Read();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
        }
    }
}
