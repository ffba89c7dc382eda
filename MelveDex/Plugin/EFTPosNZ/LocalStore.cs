/*
 * Persists the last transaction id and type through a key-value store scoped by the plugin id, so
 * EFT can replay or verify the last transaction later.
 */
using MelveDex.Domain;
using MelveDex.Core;

namespace MelveDex.Plugin.EFTPosNZ
{
    public class LocalStore
    {
        private readonly IKeyValueStoreService keyValueStoreService;

        public LocalStore(string pluginId)
        {
            keyValueStoreService = new KeyValueStoreService(pluginId);
        }

        /// <summary>
        /// Writes the id and then the type as two separate store updates; there is no combined
        /// write.
        /// </summary>
        public void SaveLastTransaction(string id, string transType)
        {
            LastTransactionId = id;
            LastTransactionType = transType;
        }

        public string LastTransactionId
        {
            get
            {
                // Reads the store on every access and returns an empty string when no value has
                // been saved.
                return keyValueStoreService.GetString("LastSessionId", "");
            }
            set
            {
                keyValueStoreService.AddOrUpdateString("LastSessionId", value);
            }
        }

        public string LastTransactionType
        {
            get
            {
                return keyValueStoreService.GetString("LastTransType", "");
            }
            set
            {
                keyValueStoreService.AddOrUpdateString("LastTransType", value);
            }
        }
    }
}
