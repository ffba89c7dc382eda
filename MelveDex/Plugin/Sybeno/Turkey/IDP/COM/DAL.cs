/*
 * Connects to a native payment terminal interface and forwards bank-list, transaction and
 * unique-ID requests to it. The constructor takes the first handle from the interface handle list
 * and stores it in CurrentInterface. It then sends the connection settings to that handle as JSON.
 * The bank list, transaction step and last-transaction lookup calls all pass that stored handle.
 */
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Sybeno.Turkey.IDP.COM;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    internal class DAL
    {
        private readonly ISettingsService settingsService;
        /// <summary>
        /// Native interface handle, taken from the first entry of the handle list during
        /// construction.
        /// </summary>
        public uint CurrentInterface;

        public ulong TranHandle;

        public DAL(ISettingsService settings, string id)
        {
            settingsService = settings;

            // The array has five slots, but only the first slot is read.
            uint[] Interfaces = new uint[5];
            byte[] szInterfaceID = new byte[64];
            ST_INTERFACE_XML_DATA xmlData = new ST_INTERFACE_XML_DATA();
            ImpProDLL.Imp_GetInterfaceHandleList(Interfaces, (uint) Interfaces.Length);
            CurrentInterface = Interfaces[0];
            ImpProDLL.Imp_GetInterfaceID(Interfaces[0], szInterfaceID, (uint) szInterfaceID.Length);

            // This must run after CurrentInterface is assigned, because CreateInterface updates
            // the settings of that handle.
            CreateInterface(settingsService.GetValueString(SettingType.CapitaCom_IpAdress),
                id);
        }

        public uint GetBankList(ref ST_BANK_LIST banks)
        {
            // Uses a fixed timeout of 10000. ExecuteTransactionStep instead takes its timeout from
            // the caller.
            return Json_ImpProDLL.Imp_GetBankList(CurrentInterface, ref banks, 10000);
        }

        public uint ExecuteTransactionStep(ref ST_TRANS trans, uint timeout)
        {
            return Json_ImpProDLL.Imp_ExecuteTransactionStep(CurrentInterface, ref trans, timeout);
        }

        public uint LastTransactionLookup(ref ST_TRANS trans)
        {
            // timeout'u 10sn yaptık
            return Json_ImpProDLL.Imp_LastTransactionLookup(CurrentInterface, ref trans, 10000);
        }

        public string GenerateTUID()
        {
            string output = "";
            // The result comes back only through the ref argument.
            ImpProDLL.Imp_GenerateUniqueID(ref output);
            return output;
        }

        private void CreateInterface(string ip, string id)
        {
            var jsonString = JsonConvert.SerializeObject(new ST_INTERFACE_XML_DATA
            {
                szPortName = "\\\\.\\" + settingsService.GetValueString(SettingType.CapitaCom_COMPort),
                szIP = ip,
                Port = settingsService.GetValueInt(SettingType.CapitaCom_MainPort),
                RetryCounter = 3,
                IpRetryCount = 3,
                AckTimeOut = 3000,
                CommTimeOut = 90000,
                InterCharacterTimeOut = 100,
                BaudRate = 115200,
                ByteSize = 8,
                IsTcpConnection = settingsService.GetValueBool(SettingType.CapitaCom_USB) ? (byte) 0 : (byte) 1,
            });
            // The serialized settings are converted to bytes, and the returned status code goes to
            // CheckForError.
            ResponseHandler.CheckForError(Json_ImpProDLL.Json_Imp_UpdateInterfaceXmlDataByHandle(CurrentInterface,
                IMP_Tools.GetBytesFromString(jsonString)));
        }
    }
}
