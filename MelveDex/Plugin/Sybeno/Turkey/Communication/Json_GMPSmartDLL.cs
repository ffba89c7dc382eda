/*
 * Reaches the native GMPSmartDLL through its JSON entry points: each wrapper serializes its inputs
 * as a JSON array, calls Json_FP3_Call by function name through Call, and copies chosen keys of
 * the returned JSON object back into its ref parameters. Strings cross the boundary as
 * null-terminated UTF-8 bytes. Output keys that are absent leave the caller's value unchanged,
 * except the counts, which fall back to 0. Calls outside a transaction pass hTrx as 0. The native
 * return code is passed back as is.
 */
using System.Text;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveDex.Plugin.Sybeno.Turkey.Communication
{
    /// <summary>
    /// The JSON calls of the native GMPSmartDLL: each call's arguments go in as a JSON array, its outputs come back
    /// as a JSON object.
    /// </summary>
    class Json_GMPSmartDLL
    {
        const string GMPSmartDLLPath = @"C:\MelveDex\Sybeno\GMPSmartDLL.dll";

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_Call(byte[] szFunction, uint hInt, ulong hTrx, byte[] szJsonIn, byte[] szJsonOut, uint JsonMaxLen);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_CreateInterface(ref uint phInt, byte[] szID, byte interfaceType, byte[] szJsonXmlData);

        [DllImport(GMPSmartDLLPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Json_prepare_ItemSale(byte[] buffer, int bufferLen, byte[] szJsonItem);

        /// <summary>
        /// Appends the null terminator the native side needs to find the end of a C string,
        /// encoding the text as UTF-8.
        /// </summary>
        private static byte[] Z(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        /// <summary>
        /// Serializes args as one JSON array, so argument order must match what the native function
        /// reads, e.g. a request count of 5 goes as [5]. The output is cut at the first zero byte,
        /// or taken whole when the buffer holds none, and empty output becomes an empty JObject so
        /// callers can index it without null checks.
        /// </summary>
        private static uint Call(string function, uint hInt, ulong hTrx, object[] args, out JObject result)
        {
            // Room for the output; its length is passed as JsonMaxLen.
            byte[] jsonOut = new byte[500000];
            uint ret = Json_FP3_Call(Z(function), hInt, hTrx, Z(JsonConvert.SerializeObject(args)), jsonOut, (uint)jsonOut.Length);
            int n = System.Array.IndexOf(jsonOut, (byte)0);
            string s = Encoding.UTF8.GetString(jsonOut, 0, n < 0 ? jsonOut.Length : n);
            // Output that is not valid JSON makes JObject.Parse throw out of Call.
            result = string.IsNullOrEmpty(s) ? new JObject() : JObject.Parse(s);
            return ret;
        }

        /// <summary>
        /// The interface settings go as a JSON object, not an array, and phInt is passed by
        /// reference for the native side to write the handle.
        /// </summary>
        public static uint FP3_CreateInterface(ref uint phInt, string szID, byte interfaceType, ST_INTERFACE_XML_DATA data)
        {
            return Json_FP3_CreateInterface(ref phInt, Z(szID), interfaceType, Z(JsonConvert.SerializeObject(data)));
        }

        /// <summary>
        /// Unlike the calls through Call, this returns the native int directly and item is only
        /// read.
        /// </summary>
        public static int prepare_ItemSale(byte[] buffer, int bufferLen, ref ST_ITEM item)
        {
            return Json_prepare_ItemSale(buffer, bufferLen, Z(JsonConvert.SerializeObject(item)));
        }

        /// <summary>
        /// Only the first bufferLen bytes of buffer are sent, Base64-encoded as the single
        /// argument. retCodeNum is set to the number of codes returned even when retCodes is
        /// shorter; only as many as fit are copied, e.g. 3 codes into a 2-element array give
        /// retCodeNum 3 and fill indexes 0 and 1.
        /// </summary>
        public static uint FP3_MultipleCommand(uint hInt, ref ulong hTrx, ref ST_MULTIPLE_RETURN_CODE[] retCodes, ref ushort retCodeNum, byte[] buffer, ushort bufferLen, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            // Array.Copy throws if bufferLen exceeds the length of buffer.
            byte[] data = new byte[bufferLen];
            System.Array.Copy(buffer, data, bufferLen);
            uint ret = Call("FP3_MultipleCommand", hInt, hTrx, new object[] { System.Convert.ToBase64String(data) }, out r);
            uint[] codes = r["retcodes"]?.ToObject<uint[]>() ?? new uint[0];
            retCodeNum = (ushort)codes.Length;
            // ST_MULTIPLE_RETURN_CODE is a struct, and assigning through the array index writes
            // into the array element itself rather than a copy.
            for (int i = 0; i < codes.Length && i < retCodes.Length; i++) retCodes[i].retcode = codes[i];
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        /// <summary>
        /// Both counts become 0 when their keys are missing, even on a successful return code,
        /// while stTaxRate then keeps its old array.
        /// </summary>
        public static uint FP3_GetTaxRates(uint hInt, ref int nrExisting, ref int nrReturned, ref ST_TAX_RATE[] stTaxRate, int nrRequested)
        {
            JObject r;
            uint ret = Call("FP3_GetTaxRates", hInt, 0, new object[]{nrRequested}, out r);
            if (r["stTaxRate"] != null) stTaxRate = r["stTaxRate"].ToObject<ST_TAX_RATE[]>();
            nrExisting = (int?)r["nrExisting"] ?? 0;
            nrReturned = (int?)r["nrReturned"] ?? 0;
            return ret;
        }

        /// <summary>
        /// Same shape as FP3_GetTaxRates, with the list read from the stDept key.
        /// </summary>
        public static uint FP3_GetDepartments(uint hInt, ref int nrExisting, ref int nrReturned, ref ST_DEPARTMENT[] stDept, int nrRequested)
        {
            JObject r;
            uint ret = Call("FP3_GetDepartments", hInt, 0, new object[]{nrRequested}, out r);
            if (r["stDept"] != null) stDept = r["stDept"].ToObject<ST_DEPARTMENT[]>();
            nrExisting = (int?)r["nrExisting"] ?? 0;
            nrReturned = (int?)r["nrReturned"] ?? 0;
            return ret;
        }

        /// <summary>
        /// The reply object is not read; only the return code reports the outcome.
        /// </summary>
        public static uint FP3_SetDepartments(uint hInt, ref ST_DEPARTMENT[] stDept, byte nrDept, string password)
        {
            JObject r;
            uint ret = Call("FP3_SetDepartments", hInt, 0, new object[]{stDept, nrDept, password}, out r);
            return ret;
        }

        public static uint FP3_SendGiderPusulasi(uint hInt, ulong hTrx, ref ST_Gider_Pusulasi details, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_SendGiderPusulasi", hInt, hTrx, new object[]{details}, out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        public static uint FP3_SetOnlineInvoice(uint hInt, ulong hTrx, ref ST_ONLINE_INVIOCE_INFO info, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_SetOnlineInvoice", hInt, hTrx, new object[]{info}, out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        public static uint FP3_Payment(uint hInt, ulong hTrx, ref ST_PAYMENT_REQUEST req, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_Payment", hInt, hTrx, new object[]{req}, out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        /// <summary>
        /// The request and the count go together in one array, in that order.
        /// </summary>
        public static uint FP3_ReversePayment(uint hInt, ulong hTrx, ref ST_PAYMENT_REQUEST req, int numberOfRequests, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_ReversePayment", hInt, hTrx, new object[]{req, numberOfRequests}, out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        /// <summary>
        /// Not tied to a transaction, so hTrx is 0; the result comes back under the resp key.
        /// </summary>
        public static uint FP3_FunctionBankingRefundExt(uint hInt, ref ST_PAYMENT_REQUEST req, ref ST_PAYMENT_RESPONSE resp, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_FunctionBankingRefundExt", hInt, 0, new object[]{req}, out r);
            if (r["resp"] != null) resp = r["resp"].ToObject<ST_PAYMENT_RESPONSE>();
            return ret;
        }

        /// <summary>
        /// The index goes as the only argument, e.g. index 2 is sent as [2].
        /// </summary>
        public static uint FP3_VoidPayment(uint hInt, ulong hTrx, ushort index, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_VoidPayment", hInt, hTrx, new object[]{index}, out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        public static uint FP3_GetTicket(uint hInt, ulong hTrx, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_GetTicket", hInt, hTrx, new object[0], out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        /// <summary>
        /// Sends functionCode and parameters as a two-element array; nothing but the return code is
        /// read back.
        /// </summary>
        public static uint FP3_FunctionReports(uint hInt, int functionCode, ref ST_FUNCTION_PARAMETERS parameters, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_FunctionReports", hInt, 0, new object[]{functionCode, parameters}, out r);
            return ret;
        }

        /// <summary>
        /// The pairing response is read from the output key into output.
        /// </summary>
        public static uint FP3_StartPairingInit(uint hInt, ref ST_GMP_PAIR input, ref ST_GMP_PAIR_RESP output, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_StartPairingInit", hInt, 0, new object[]{input}, out r);
            if (r["output"] != null) output = r["output"].ToObject<ST_GMP_PAIR_RESP>();
            return ret;
        }

        public static uint FP3_Echo(uint hInt, ref ST_ECHO echo, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_Echo", hInt, 0, new object[0], out r);
            if (r["echo"] != null) echo = r["echo"].ToObject<ST_ECHO>();
            return ret;
        }

        /// <summary>
        /// messages and count go as two arguments; count is sent as given, not taken from the array
        /// length.
        /// </summary>
        public static uint FP3_PrintUserMessage_Ex(uint hInt, ulong hTrx, ref ST_USER_MESSAGE[] messages, ushort count, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_PrintUserMessage_Ex", hInt, hTrx, new object[]{messages, count}, out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        public static uint FP3_VoidAll(uint hInt, ulong hTrx, ref ST_TICKET ticket, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_VoidAll", hInt, hTrx, new object[0], out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        /// <summary>
        /// Only amount, text and index are sent, in that order; ticket is filled from the reply.
        /// </summary>
        public static uint FP3_Minus(uint hInt, ulong hTrx, int amount, string text, ref ST_TICKET ticket, ushort index, int timeout)
        {
            JObject r;
            uint ret = Call("FP3_Minus", hInt, hTrx, new object[]{amount, text, index}, out r);
            if (r["ticket"] != null) ticket = r["ticket"].ToObject<ST_TICKET>();
            return ret;
        }

        public static uint FP3_GetInterfaceXmlDataByHandle(uint hInt, ref ST_INTERFACE_XML_DATA data)
        {
            JObject r;
            uint ret = Call("FP3_GetInterfaceXmlDataByHandle", hInt, 0, new object[0], out r);
            if (r["data"] != null) data = r["data"].ToObject<ST_INTERFACE_XML_DATA>();
            return ret;
        }

        /// <summary>
        /// Sends the settings as the single argument and reads nothing back.
        /// </summary>
        public static uint FP3_UpdateInterfaceXmlDataByHandle(uint hInt, ref ST_INTERFACE_XML_DATA data)
        {
            JObject r;
            uint ret = Call("FP3_UpdateInterfaceXmlDataByHandle", hInt, 0, new object[]{data}, out r);
            return ret;
        }
    }
}
