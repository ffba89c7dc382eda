using MelveDex.Core;

namespace MelveDex.Plugin.NetworkInternational
{
    /// <summary>
    /// Keeps the source id of the last approved transaction in the plugin's key-value store, so
    /// GetLastTransactionAsync can ask NGPAS for it later. A missing value reads back as an empty
    /// string.
    /// </summary>
    public class LocalStore
    {
        private readonly IKeyValueStoreService keyValueStoreService;

        public LocalStore(string pluginId)
        {
            keyValueStoreService = new KeyValueStoreService(pluginId);
        }

        public void SaveLastTransaction(string id)
        {
            LastTransactionId = id;
        }

        public string LastTransactionId
        {
            get
            {
                return keyValueStoreService.GetString("LastTransactionId", "");
            }
            set
            {
                keyValueStoreService.AddOrUpdateString("LastTransactionId", value);
            }
        }
    }
}
