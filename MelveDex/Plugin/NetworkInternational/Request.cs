namespace MelveDex.Plugin.NetworkInternational
{
    /// <summary>
    /// This class contains all header messages that the plugin uses.
    /// </summary>
    internal class Header
    {
        public Header() { }
        /// <summary>
        /// Headers ending in () are complete requests with no body. startTransaction, getResult,
        /// report and updateTransaction need a JSON body or a parenthesised argument appended.
        /// </summary>
        public static string Connect = "connect()";
        public static string GetServerInfo = "getServerInfo()";
        public static string GetTransactionAndTypes = "getTransactionAndTypes()";
        public static string StartTransaction = "startTransaction";
        public static string CancelTransaction = "cancelTransaction()";
        public static string GetStatus = "getStatus()";
        public static string UpdatePed = "updatePed()";
        public static string GetResult = "getResult";
        public static string Report = "report";
        public static string UpdateTransaction = "updateTransaction";
        /// <summary>
        /// Compared with the leading word of every reply to detect an error response.
        /// </summary>
        public static string Error = "error";
    }

    /// <summary>
    /// This class contains all request messages that the plugin uses.
    /// </summary>
    public class Requests
    {
        /// <summary>
        /// A connect request
        /// </summary>
        public Info Connect = new Info(Header.Connect);
        /// <summary>
        /// A server info request
        /// </summary>
        public Info GetServerInfo = new Info(Header.GetServerInfo);
        /// <summary>
        /// A transaction info request
        /// </summary>
        public Info GetTransactionAndTypes = new Info(Header.GetTransactionAndTypes);
        /// <summary>
        /// A start transaction request
        /// </summary>
        public Info StartTransaction = new Info(Header.StartTransaction);
        /// <summary>
        /// A cancel transaction request
        /// </summary>
        public Info CancelTransaction = new Info(Header.CancelTransaction);
        /// <summary>
        /// A transaction status request
        /// </summary>
        public Info GetStatus = new Info(Header.GetStatus);
        /// <summary>
        /// A transaction result request
        /// </summary>
        public Info GetResult = new Info(Header.GetResult);
        /// <summary>
        /// A report request
        /// </summary>
        public Info Report = new Info(Header.Report);
        /// <summary>
        /// An updatetransaction request.
        /// </summary>
        public Info UpdateTransaction = new Info(Header.UpdateTransaction);
    }

    /// <summary>
    /// This class is a skeleton for a complete message, containing a header and a body string.
    /// </summary>
    public class Info
    {
        /// <summary>
        /// Fixed at construction. Only Body changes, so each message needs its own Requests
        /// instance.
        /// </summary>
        public string Header { get; }
        public string Body { get; set; }

        /// <summary>
        /// Sets up the message header
        /// </summary>
        public Info(string header)
        {
            this.Header = header;
        }

        /// <summary>
        /// Header and body are joined by one space, e.g. "updateTransaction {...}". When Body is
        /// null, the result ends in a trailing space.
        /// </summary>
        public string FullMessage => Header + " " + Body;
    }
}
