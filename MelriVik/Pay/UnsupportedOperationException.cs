/*
 * Exception reporting that the configured payment provider does not support an operation, with the
 * operation name placed at the front of the message.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace MelriVik.Pay
{
    class UnsupportedOperationException : Exception
    {
        /// <summary>
        /// CallerMemberName fills in the calling method's name, so throwing it with no argument
        /// names the unsupported operation.
        /// </summary>
        public UnsupportedOperationException([CallerMemberName] string caller = "")
            : base(caller + " is not supported by the specified EFT provider")
        {
        }

        public UnsupportedOperationException(string operation, Exception innerException)
            : base(operation + " is not supported by the specified EFT provider", innerException)
        {
        }

        protected UnsupportedOperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
