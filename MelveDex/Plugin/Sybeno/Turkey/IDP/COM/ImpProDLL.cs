/*
 * Declares the native library's exports for P/Invoke, each using the cdecl convention and loaded
 * from one fixed path, and wraps the unique-ID export so callers receive a string. IMP_Tools
 * converts between .NET strings and the zero-terminated UTF-8 byte arrays that the exports read
 * and write.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    /// <summary>
    /// The plain (non-JSON) entry points of the native ImpProDLL that the plug-in calls.
    /// </summary>
    class ImpProDLL
    {
        /// <summary>
        /// DllImport needs a constant, so the library is looked up only at this absolute path;
        /// moving the DLL means changing this value and rebuilding.
        /// </summary>
        const string ImpProDLLPath = @"C:\MelveDex\Sybeno\ImpProDLL.dll";

        [DllImport(ImpProDLLPath, EntryPoint = "Imp_GetInterfaceHandleList", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Imp_GetInterfaceHandleList(uint[] phInt, uint MaxCount);

        [DllImport(ImpProDLLPath, EntryPoint = "Imp_GetInterfaceID", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Imp_GetInterfaceID(uint hInt, byte[] szID, uint MaxLen);

        [DllImport(ImpProDLLPath, EntryPoint = "Imp_GetErrorMessage", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Imp_GetErrorMessage(uint ErrorCode, byte[] szMessage);

        [DllImport(ImpProDLLPath, EntryPoint = "Imp_GenerateUniqueID", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Imp_GenerateUniqueID(byte[] szUniqueID);

        public static uint Imp_GenerateUniqueID(ref string szUniqueID)
        {
            // The native call receives no length, so the ID and its terminating zero have to fit
            // in these 64 bytes.
            byte[] buffer = new byte[64];
            uint ret = Imp_GenerateUniqueID(buffer);
            szUniqueID = IMP_Tools.GetStringFromBytes(buffer);
            return ret;
        }
    }

    /// <summary>
    /// Conversions between .NET strings and the zero-terminated UTF-8 buffers of the native library.
    /// </summary>
    class IMP_Tools
    {
        public static byte[] GetBytesFromString(string str)
        {
            return Encoding.UTF8.GetBytes((str ?? "") + "\0");
        }

        public static string GetStringFromBytes(byte[] bytes)
        {
            // Stops at the first zero byte, or takes the whole array if there is none: {0x41,
            // 0x42, 0, 0x43} gives "AB".
            int len = System.Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, len < 0 ? bytes.Length : len);
        }
    }
}
