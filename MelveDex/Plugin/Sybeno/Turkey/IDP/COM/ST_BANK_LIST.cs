/*
 * Holds the native terminal's bank list and each bank's details. ST_BANK_LIST is passed by ref to
 * DAL.GetBankList.
 */
namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    internal class ST_BANK_LIST
    {
        public byte BankCount;
        public ushort DefaultBank;

        public ushort[] BankIdList;

        /// <summary>
        /// BankCount starts at 0, and the 35-slot BankIdList is allocated before any call receives
        /// the object.
        /// </summary>
        public ST_BANK_LIST()
        {
            BankCount = 0;
            BankIdList = new ushort[35];
        }
    }

    internal class ST_BANK_INFO
    {
        public ushort BkmID;
        public ushort BankAppFlags;
        public string szBankVersiyon;
        public string szPosSerialNumber;
        public string szTerminalID;
        public string szMerchantID;
        public string szStan;
        public string szBatch;
        public string szPosDateTime;
        public string szCompileInfo;

        /// <summary>
        /// Every string field starts as an empty string rather than null.
        /// </summary>
        public ST_BANK_INFO()
        {
            BkmID = 0;
            BankAppFlags = 0;
            szBankVersiyon = "";
            szPosSerialNumber = "";
            szTerminalID = "";
            szMerchantID = "";
            szStan = "";
            szBatch = "";
            szPosDateTime = "";
            szCompileInfo = "";
        }
    }
}
