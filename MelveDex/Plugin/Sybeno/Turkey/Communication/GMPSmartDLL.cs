/*
 * Binds the plain, non-JSON entry points of the native GMPSmartDLL by P/Invoke with the cdecl
 * convention, most of them returning a uint code. FP3_Start takes hTrx by reference, and the calls
 * that take hTrx then act on that transaction under the interface handle hInt.
 */
using System.Runtime.InteropServices;

namespace MelveDex.Plugin.Sybeno.Turkey.Communication
{
    /// <summary>
    /// The plain calls of the native GMPSmartDLL (vendor library, in C:\MelveDex\Sybeno\ beside 006's ImpProDLL).
    /// </summary>
    class GMPSmartDLL
    {
        /// <summary>
        /// DllImport needs a compile-time constant, so the library is loaded from this fixed
        /// absolute path.
        /// </summary>
        const string GMPSmartDLLPath = @"C:\MelveDex\Sybeno\GMPSmartDLL.dll";

        /// <summary>
        /// Only the imports with string arguments set CharSet.Ansi, so those strings are marshalled
        /// as single-byte, null-terminated text.
        /// </summary>
        [DllImport(GMPSmartDLLPath, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetIniFilePath(string path);

        [DllImport(GMPSmartDLLPath, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetXmlFilePath(string path);

        [DllImport(GMPSmartDLLPath, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_RemoveInterfaceByID(string szID);

        /// <summary>
        /// The caller allocates handleList; maxNumberOfHandles tells the native side how many
        /// entries it may fill.
        /// </summary>
        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_GetInterfaceHandleList(uint[] handleList, uint maxNumberOfHandles);

        /// <summary>
        /// Each byte buffer travels with its own length argument because arrays are passed to
        /// native code as bare pointers.
        /// </summary>
        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_Start(uint hInt, ref ulong hTrx, byte isBackground, byte[] uniqueId, int uniqueIdLen,
            byte[] uniqueIdSign, int uniqueIdSignLen, byte[] userData, int userDataLen, int timeoutInMilliseconds);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_OptionFlags(uint hInt, ulong hTrx, ref ulong flagsActive, ulong flagsToBeSet, ulong flagsToBeClear, int timeoutInMilliseconds);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_TicketHeader(uint hInt, ulong hTrx, TTicketType ticketType, int timeoutInMilliseconds);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_PrintMF(uint hInt, ulong hTrx, int timeoutInMilliseconds);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_Close(uint hInt, ulong hTrx, int timeoutInMilliseconds);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_PrintTotalsAndPayments(uint hInt, ulong hTrx, int timeoutInMilliseconds);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_PrintBeforeMF(uint hInt, ulong hTrx, int timeoutInMilliseconds);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FP3_IsGmpPairingDone(uint hInt);
    }

    /// <summary>
    /// Declares no named members, so only cast numbers can be passed as a ticket type.
    /// </summary>
    enum TTicketType
    {
    }

    enum eInterfaceType
    {
        NORMAL_INTERFACE = 0
    }
}
