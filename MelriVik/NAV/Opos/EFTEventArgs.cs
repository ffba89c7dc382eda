/*
 * Event data wrapping one message string, fixed at construction.
 */
using System;

namespace MelriVik.NAV.Opos
{
    public class EFTEventArgs : EventArgs
    {
        public string Message { get; }

        public EFTEventArgs(string message)
        {
            Message = message;
        }
    }

}
