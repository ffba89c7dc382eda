/*
 * Builds the relative paths for login, token refresh and terminal transaction calls from three
 * settings read once at construction. Every getter first checks that the transaction endpoint, the
 * terminal guid and the auth endpoint are all non-empty, so even a login path needs the terminal
 * guid to be set. The paths start with a slash, and FixUrl drops it when the endpoint already ends
 * in one.
 */
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;


namespace MelveDex.Plugin.LorsaDex.PAX
{
    internal class RequestUrl
    {
        private readonly string endpoint;
        private readonly string terminalGuid;
        private readonly string authEndpoint;

        private readonly string loginUrl = "/api/login";
        private readonly string refreshUrl = "/api/jwt/refresh";

        private const string TERMINALS = "terminals";
        private const string TRANSACTIONS = "transactions";
        private const string STATE = "state";

        public RequestUrl(ISettingsService settingsService)
        {
            endpoint = settingsService.GetValueString(SettingType.Endpoint);
            authEndpoint = settingsService.GetValueString(SettingType.AuthenticatingEndpoint);
            terminalGuid = settingsService.GetValueString(SettingType.TerminalGuid);
        }

        public string AuthEndpoint
        {
            get
            {
                CheckSettings();
                return authEndpoint;
            }
        }

        public string Endpoint
        {
            get
            {
                CheckSettings();
                return endpoint;
            }
        }

        public string Login
        {
            get
            {
                CheckSettings();
                return FixUrl(loginUrl);
            }
        }
        
        public string RefreshToken
        {
            get
            {
                CheckSettings();
                return FixUrl(refreshUrl);
            }
        }
        
        public string StartTransaction
        {
            get
            {
                CheckSettings();
                // For a terminal guid G this gives /terminals/G/transactions, the POST target for
                // new transactions.
                string command = "/" + TERMINALS + "/" + terminalGuid + "/" + TRANSACTIONS;
                
                return FixUrl(command);
            }
        }

        public string TransactionState(int transactionId)
        {
            CheckSettings();
            // For example, transaction 42 gives /terminals/G/transactions/42/state.
            string command = "/" + TERMINALS + "/" + terminalGuid + "/" + TRANSACTIONS + "/" + transactionId + "/" + STATE;

            return FixUrl(command);
        }

        public string Reverse(int transactionId, string state)
        {
            CheckSettings();
            // The state goes into the query string as given, e.g. Reverse(42, "Reversing") gives
            // /terminals/G/transactions/42/state?state=Reversing.
            string command = "/" + TERMINALS + "/" + terminalGuid + "/" + TRANSACTIONS + "/" + transactionId + "/" + STATE +
                             "?state=" + state;

            return FixUrl(command);
        }
        
        public string TransactionDetails(int transactionId)
        {
            CheckSettings();
            string command = "/" + TERMINALS + "/" + terminalGuid + "/" + TRANSACTIONS + "/" + transactionId;

            return FixUrl(command);
        }
        
        /// <summary>
        /// Checks the endpoint, the terminal guid and the auth endpoint in that order; the first
        /// empty one throws EAConfiguration.
        /// </summary>
        private void CheckSettings()
        {
            if (string.IsNullOrEmpty(endpoint))
            {
                throw new EAException(EAException.EAErrorCode.EAConfiguration, "API endpoint is empty, please check settings");
            }
            if (string.IsNullOrEmpty(terminalGuid))
            {
                throw new EAException(EAException.EAErrorCode.EAConfiguration, "ApplicationID is empty, please check settings");
            }
            if (string.IsNullOrEmpty(authEndpoint))
            {
                throw new EAException(EAException.EAErrorCode.EAConfiguration, "Authenticating endpoint is empty, please check settings");
            }
        }

        /// <summary>
        /// Decided by the transaction endpoint alone: when it ends in "/", the leading "/" of the
        /// path is removed, e.g. "/api/login" becomes "api/login"; otherwise the path is returned
        /// unchanged.
        /// </summary>
        private string FixUrl(string url)
        {
            if (endpoint.EndsWith("/"))
            {
                return url.Remove(0, 1);
            }
            
            return url;
        }
    }
}
