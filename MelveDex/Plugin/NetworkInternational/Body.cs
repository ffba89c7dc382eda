namespace MelveDex.Plugin.NetworkInternational
{
    /// <summary>
    /// This class represents all request messages that the plugin uses.
    /// </summary>
    public class Body
    {
        #region request messages

        /// <summary>
        /// Start message with all request messages identified by their type that contain an amount
        /// </summary>
        public class StartTransaction
        {
            /// <summary>
            /// These names stay lower-case because Newtonsoft.Json serializes them as-is, and they
            /// become the JSON keys of the request body.
            /// </summary>
            public string sourceid { get; set; }

            public string amount { get; set; }

            /// <summary>
            /// The operation name, such as eposSale or eposAlipayRefund. ResponseHandler maps these
            /// same strings back to tender and transaction types, so the two sides must match.
            /// </summary>
            public string type { get; set; }
        }

        /// <summary>
        /// Start refund message
        /// </summary>
        public class StartRefund : StartTransaction
        {
            public string refundApprovalCode { get; set; }
        }



        public class StartVoid : StartTransaction
        {
            public string voidOriginalId { get; set; }
        }

        /// <summary>
        /// Parameters for sending parameter values back to the NIGPAS server, eg. signature confirmation 
        /// </summary>
        public class UpdateTransaction
        {
            public string parameter { get; set; }

            public string parameterValue { get; set; }
        }

        #endregion

        #region response messages
        // Response message, in the case of failure
        public class Error
        {
            /// <summary>
            /// ResponseHandler.CreateErrorAndThrow reads this status code to choose the exception.
            /// </summary>
            public string message { get; set; }
            public int status { get; set; }
        }

        #endregion

    }
}
