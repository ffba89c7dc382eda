/*
 * Signals a second attempt to create a singleton; the one-string constructor inserts its argument
 * as the singleton's name inside a fixed sentence, while the two-argument form uses the message
 * verbatim.
 */
using System;

namespace MelriVik.NAV.Exceptions
{
    public class SingletonInstanceException : Exception
    {
        public SingletonInstanceException() : base("The singleton has already been instantiated. It can not be instantiated again.")
        {
        }

        public SingletonInstanceException(string message) : base("The " + message + " singleton has already been instantiated. It can not be instantiated again.")
        {
        }

        public SingletonInstanceException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
