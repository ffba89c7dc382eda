/*
 * Wraps a native library whose exports exchange JSON text in byte arrays, so callers can work with
 * typed structures instead of raw buffers. Each public wrapper serializes its input structure with
 * Json.NET, turns the string into bytes with IMP_Tools, and calls the matching native export.
 * Methods that expect output allocate a fixed-size buffer and pass its length so the native side
 * knows the capacity. When the status is anything other than 0xF025, the buffer is converted back
 * to a string and deserialized into the caller's ref argument. The status code is then returned
 * unchanged.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    /// <summary>
    /// Holds no state. Every member is static, and each call allocates its own buffers, so no data
    /// carries over from one call to the next.
    /// </summary>
    class Json_ImpProDLL
    {
        #region DLL Imports
        /// <summary>
        /// The library is loaded from this absolute path at the first call to any import. If the
        /// file is not there, that call throws DllNotFoundException instead of returning a status
        /// code.
        /// </summary>
        const string ImpProDLLPath = @"C:\MelveDex\Sybeno\ImpProDLL.dll";

        /// <summary>
        /// Every import declares Cdecl, so the native exports must use that convention or the stack
        /// will be unbalanced after the call. Strings cross the boundary only as byte arrays that
        /// the wrappers build, not as marshalled .NET strings.
        /// </summary>
        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_CreateInterface", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Json_Imp_CreateInterface(ref uint phInt,
                                                        byte[] szID,
                                                        byte IsDefault,
                                                        byte[] szJsonXmlData);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_GetInterfaceXmlDataByID", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Json_Imp_GetInterfaceXmlDataByID(byte[] szID,
                                                                   byte[] szJsonInterfaceXmlData,
                                                                   uint JsonMaxLen);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_GetInterfaceXmlDataByHandle", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Json_Imp_GetInterfaceXmlDataByHandle(uint hInt,
                                                                       byte[] pstInterfaceXmlData,
                                                                       int JsonMaxLen);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_UpdateInterfaceXmlDataByID", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Json_Imp_UpdateInterfaceXmlDataByID(byte[] szID,
                                                                      byte[] pstInterfaceXmlData);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_UpdateInterfaceXmlDataByHandle", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Json_Imp_UpdateInterfaceXmlDataByHandle(uint hInt,
                                                                          byte[] pstInterfaceXmlData);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_GetGlobalXmlData", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Json_Imp_GetGlobalXmlData(byte[] pstGlobalXmlData,
                                                            int JsonMaxLen);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_UpdateGlobalXmlData", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Json_Imp_UpdateGlobalXmlData(byte[] pstGlobalXmlData);

        /// <summary>
        /// These imports are private, so the wrappers below are the only path to them. The public
        /// imports above, by contrast, can be called directly with raw byte arrays.
        /// </summary>
        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_GetBankList", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_Imp_GetBankList(uint hInt,
                                                            byte[] szJsonBankList_Out,
                                                            uint szJsonBankListLen_Out,
                                                            uint TimeoutInMiliseconds);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_GetBankInfo", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_Imp_GetBankInfo(uint hInt,
                                                        ushort BankBkmID,
                                                        byte[] szJsonBankInfo_Out,
                                                        uint szJsonBankInfoLen_Out,
                                                        uint TimeoutInMiliseconds);

        /// <summary>
        /// The uint length argument tells the native side how much room the output array has. It
        /// must match the size of the array that is passed in.
        /// </summary>
        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_ExecuteTransactionStep", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_Imp_ExecuteTransactionStep(uint hInt,
                                                                       byte[] szJsonTrans,
                                                                       byte[] szJsonTrans_Out,
                                                                       uint szJsonTransLen_Out,
                                                                       uint TimeoutInMiliseconds);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_LastTransactionLookup", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_Imp_LastTransactionLookup(uint hInt,                         
                                                                      byte[] szJsonTrans,
                                                                      byte[] szJsonTrans_Out,
                                                                      uint szJsonTransLen_Out,
                                                                      uint TimeoutInMiliseconds);

        [DllImport(ImpProDLLPath, EntryPoint = "Json_Imp_ReverseTransaction", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_Imp_ReverseTransaction(uint hInt,
                                                                byte[] szTransUniqueID,
                                                                byte[] szJsonReverseTransactionInfo,
                                                                byte[] szJsonReverseTransactionInfo_Out,
                                                                uint szJsonReverseTransactionInfoLen_Out,
                                                                uint TimeoutInMiliseconds);
        #endregion

        /// <summary>
        /// Returns the native status as is. Unlike the other wrappers, it does not parse any output
        /// back into stXmlData, so the structure is read but never changed.
        /// </summary>
        public static uint Imp_CreateInterface(ref uint phInt, byte[] szID, byte IsDefault, ref ST_INTERFACE_XML_DATA stXmlData)
        {
            // The whole structure is serialized to JSON before the call, so any field Json.NET
            // includes ends up in the native input text.
            byte[] JsonByteArr = IMP_Tools.GetBytesFromString(JsonConvert.SerializeObject(stXmlData));
            // phInt is passed by reference so the native call can write a value into the caller's
            // variable.
            uint ret = Json_Imp_CreateInterface(ref phInt, szID, IsDefault, JsonByteArr);
            return ret;
        }

        public static uint Imp_GetInterfaceXmlDataByID(byte[] szID, ref ST_INTERFACE_XML_DATA stXmlData)
        {

            // The output buffer is capped at 50000 bytes, and that capacity is passed as the third
            // argument. Any reply longer than this has to be handled by the native side within
            // that limit.
            byte[] JsonOut = new byte[50000];
            uint ret = Json_Imp_GetInterfaceXmlDataByID(szID, JsonOut, (uint)JsonOut.Length);
            // Only the status 0xF025 skips parsing. For that status, stXmlData keeps whatever the
            // caller passed in. Any other status, including nonzero ones, leads to deserializing
            // the buffer.
            if (ret != 0xF025u)
            {
                string strJsonOut = IMP_Tools.GetStringFromBytes(JsonOut);
                // If the text is not valid JSON for this type, JsonConvert throws, and the status
                // code is not returned to the caller.
                stXmlData = JsonConvert.DeserializeObject<ST_INTERFACE_XML_DATA>(strJsonOut);
            }

            return ret;
        }

        public static uint Imp_GetInterfaceXmlDataByHandle(uint hInt, ref ST_INTERFACE_XML_DATA stXmlData)
        {
            byte[] JsonOut = new byte[50000];
            // This import takes the length as int rather than uint, so JsonOut.Length is passed
            // without conversion.
            uint ret = Json_Imp_GetInterfaceXmlDataByHandle(hInt, JsonOut, JsonOut.Length);
            if (ret != 0xF025u)
            {
                string strJsonOut = IMP_Tools.GetStringFromBytes(JsonOut);
                stXmlData = JsonConvert.DeserializeObject<ST_INTERFACE_XML_DATA>(strJsonOut);
            }

            return ret;
        }

        /// <summary>
        /// The same ST_TRANS value serves as both request and reply. On any status except 0xF025 it
        /// is replaced by the deserialized output.
        /// </summary>
        public static uint Imp_ExecuteTransactionStep(uint hInt, ref ST_TRANS pstTrans, uint TimeoutInMiliseconds)
        {
            byte[] JsonIn = IMP_Tools.GetBytesFromString(JsonConvert.SerializeObject(pstTrans));
            // This reply buffer is 500000 bytes, ten times the 50000 used by the other wrappers.
            // That gives more room for transaction output.
            byte[] JsonOut = new byte[500000];
            // Convert.ToUInt32 turns the array length into the native uint argument. For a length
            // of 500000 the value passes through unchanged.
            uint ret = Json_Imp_ExecuteTransactionStep(hInt, JsonIn, JsonOut, Convert.ToUInt32(JsonOut.Length), TimeoutInMiliseconds);
            if (ret != 0xF025u)
            {
                string strJsonOut = IMP_Tools.GetStringFromBytes(JsonOut);
                pstTrans = JsonConvert.DeserializeObject<ST_TRANS>(strJsonOut);
            }

            return ret;
        }

        /// <summary>
        /// Follows the same request-and-reply pattern as Imp_ExecuteTransactionStep, with a
        /// 50000-byte reply buffer. The serialized pstTrans is sent as input, and the result
        /// overwrites it.
        /// </summary>
        public static uint Imp_LastTransactionLookup(uint hInt, ref ST_TRANS pstTrans, uint TimeoutInMiliseconds)
        {
            byte[] JsonIn = IMP_Tools.GetBytesFromString(JsonConvert.SerializeObject(pstTrans));
            byte[] JsonOut = new byte[50000];
            uint ret = Json_Imp_LastTransactionLookup(hInt, JsonIn, JsonOut, Convert.ToUInt32(JsonOut.Length), TimeoutInMiliseconds);
            if (ret != 0xF025u)
            {
                string strJsonOut = IMP_Tools.GetStringFromBytes(JsonOut);
                pstTrans = JsonConvert.DeserializeObject<ST_TRANS>(strJsonOut);
            }

            return ret;
        }
 
        /// <summary>
        /// Sends two inputs: the unique ID as plain bytes and the reverse-transaction info as JSON.
        /// The info argument is replaced by the reply unless the status is 0xF025.
        /// </summary>
        public static uint Imp_ReverseTransaction(uint hInt, string szTransUniqueID, ref ST_REVERSE_TRANSACTION_INFO pstReverseTransactionInfo, uint TimeoutInMiliseconds)
        {
            // The ID string is converted to bytes directly and is not serialized as JSON. Wrapping
            // it in JSON would add quote characters to the text the native side receives.
            byte[] JsonUniqueId = IMP_Tools.GetBytesFromString(szTransUniqueID);
            byte[] JsonIn = IMP_Tools.GetBytesFromString(JsonConvert.SerializeObject(pstReverseTransactionInfo));
            byte[] JsonOut = new byte[50000];
            uint ret = Json_Imp_ReverseTransaction(hInt, JsonUniqueId, JsonIn, JsonOut, Convert.ToUInt32(JsonOut.Length), TimeoutInMiliseconds);
            if (ret != 0xF025u)
            {
                string strJsonOut = IMP_Tools.GetStringFromBytes(JsonOut);
                pstReverseTransactionInfo = JsonConvert.DeserializeObject<ST_REVERSE_TRANSACTION_INFO>(strJsonOut);
            }

            return ret;
        }

        /// <summary>
        /// Sends no input structure. Only the handle, buffer, capacity and timeout go to the native
        /// call, and pstBankList is filled from the reply.
        /// </summary>
        public static uint Imp_GetBankList(uint hInt, ref ST_BANK_LIST pstBankList, uint TimeoutInMiliseconds)
        {
            byte[] JsonOut = new byte[50000];
            uint ret = Json_Imp_GetBankList(hInt, JsonOut, Convert.ToUInt32(JsonOut.Length), TimeoutInMiliseconds);
            if (ret != 0xF025u)
            {
                string strJsonOut = IMP_Tools.GetStringFromBytes(JsonOut);
                pstBankList = JsonConvert.DeserializeObject<ST_BANK_LIST>(strJsonOut);
            }

            return ret;
        }


        /// <summary>
        /// BankBkmID is passed straight through as a ushort, which limits it to the range 0 to
        /// 65535. The parsed reply replaces pstBankInfo unless the status is 0xF025.
        /// </summary>
        public static uint Imp_GetBankInfo(uint hInt, ushort BankBkmID, ref ST_BANK_INFO pstBankInfo, uint TimeoutInMiliseconds)
        {
            byte[] JsonOut = new byte[50000];
            uint ret = Json_Imp_GetBankInfo(hInt, BankBkmID, JsonOut, Convert.ToUInt32(JsonOut.Length), TimeoutInMiliseconds);
            if (ret != 0xF025u)
            {
                string strJsonOut = IMP_Tools.GetStringFromBytes(JsonOut);
                pstBankInfo = JsonConvert.DeserializeObject<ST_BANK_INFO>(strJsonOut);
            }

            return ret;
        }
    }
}
