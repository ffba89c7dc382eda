namespace MelveDex.Core
{
    public interface IKeyValueStoreService
    {
        bool AddOrUpdateString(string key, string value);
        string GetString(string key, string defaultValue);
    }

    /// <summary>Values that a plug-in keeps between transactions and restarts (tokens, the last receipt number, ...).</summary>
    public class KeyValueStoreService : IKeyValueStoreService
    {
        private readonly Store _store;

        public KeyValueStoreService(string storeName)
        {
            _store = new Store(storeName, "values");
        }

        public bool AddOrUpdateString(string key, string value)
        {
            _store.Write(key, value);
            return true;
        }

        public string GetString(string key, string defaultValue) =>
            _store.Read().TryGetValue(key, out string value) ? value : defaultValue;

        /// <summary>The value as a number; 0 where there is none.</summary>
        public int GetInt(string key) => int.TryParse(GetString(key, null), out int value) ? value : 0;
    }
}
