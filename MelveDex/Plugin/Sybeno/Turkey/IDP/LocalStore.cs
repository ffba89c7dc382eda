/*
 * Stores the id of the most recent transaction under the fixed key "lastTransactionId" in a
 * key-value store created from the name given to the constructor. EFT writes this id before each
 * purchase, refund or void and reads it back for the last-transaction lookup.
 */
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP
{
    public class LocalStore
    {
        private readonly IKeyValueStoreService keyValueStoreService;

        public LocalStore(string pluginId)
        {
            this.keyValueStoreService = new KeyValueStoreService(pluginId);
        }

        public void SaveLastTransaction(string id)
        {
            LastTransactionId = id;
        }

        public string LastTransactionId
        {
            get { return keyValueStoreService.GetString("lastTransactionId", ""); }
            set { keyValueStoreService.AddOrUpdateString("lastTransactionId", value); }
        }
    }
}
