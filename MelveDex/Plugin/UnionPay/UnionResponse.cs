using System;
using System.Text;

namespace MelveDex.Plugin.UnionPay
{
    /// <summary>
    /// Wraps a terminal reply as named fields. Offsets below are byte positions in the raw GB2312
    /// reply. Decoding turns each two-byte Chinese character into one char, so every offset after a
    /// Chinese field is shifted left by the running count kept in hanCharCount.
    /// </summary>
    public class UnionResponse
    {
        readonly string tenderType;
        readonly string cardIssuer;
        readonly string fullResponse;
        readonly string returnCode;
        readonly string bankNo;
        readonly string cardNo;
        readonly string traceNo;
        readonly string amountOut;
        readonly string respChin;
        readonly string merchantNo;
        readonly string terminalNo;
        readonly string batchNo;
        readonly string tradeDate;
        readonly string tradeTime;
        readonly string tradeRef;
        readonly string authCode;
        readonly string setDate;
        readonly string lrcOut;
        readonly string erpOrderNo;
        readonly string transactionStatus;

        /// <summary>
        /// Parses the response returned from the terminal library, determines the issuer
        /// and this is a wrapper object to use instead of a string of fixed position characters
        /// </summary>
        /// <param name="unionResponse">Raw byte array, as returned by the DAL.bankall method</param>
        public UnionResponse(byte[] unionResponse)
        {
            try
            {
                fullResponse = Encoding.GetEncoding(DAL.Encoding).GetString(unionResponse);
                int hanCharCount;
                // A reply shorter than 795 characters throws here and surfaces as the parse error
                // below.
                string strPack = fullResponse.Substring(0, 795);

                // Replace strips every space, including any inside a value, not just the padding.
                returnCode = strPack.Substring(0, 2).Replace(" ",""); //response code 
                bankNo = strPack.Substring(2, 4).Replace(" ", ""); //transaction code 
                cardNo = strPack.Substring(6, 20).Replace(" ", ""); //card no 
                traceNo = strPack.Substring(26, 6).Replace(" ", ""); //trace no 
                amountOut = strPack.Substring(32, 12).Replace(" ", ""); //transaction amount

                //xxxxxxxxxxx (First 40) 
                hanCharCount = GetHanNumFromString(strPack.Substring(44, 40)); //number of Chinese char’s in Global[44] 
                // Example: 5 Chinese characters and 30 ASCII bytes in this 40-byte field decode to
                // 35 chars. So hanCharCount is 5, the explanation is Substring(44, 35) and the merchant
                // number starts at 79 instead of 84.
                respChin =
                    strPack.Substring(44, 40 - hanCharCount).Replace(" ", ""); //transaction explanation (return from bank)31 
                merchantNo = strPack.Substring(84 - hanCharCount, 15).Replace(" ", ""); //merchant no 16 
                terminalNo = strPack.Substring(99 - hanCharCount, 8).Replace(" ", ""); //terminal no 24 
                batchNo = strPack.Substring(107 - hanCharCount, 6).Replace(" ", ""); //batch no 30 
                tradeDate = strPack.Substring(113 - hanCharCount, 4).Replace(" ", ""); //transaction data MMDD for normal transaction
                //transaction data YYMM for swipe card transaction(only for taxation transaction) 
                tradeTime = strPack.Substring(117 - hanCharCount, 6).Replace(" ", ""); //transaction time HHmmss 36 
                tradeRef = strPack.Substring(123 - hanCharCount, 12).Replace(" ", ""); //reference number 
                authCode = strPack.Substring(135 - hanCharCount, 6).Replace(" ", ""); //authorization code 
                setDate = strPack.Substring(141 - hanCharCount, 4).Replace(" ", ""); //entry data of any bank sent card 
                lrcOut = strPack.Substring(145 - hanCharCount, 3).Replace(" ", ""); //information returned from POS to PC 

                //xxxxxx (next 200)
                hanCharCount = hanCharCount + GetHanNumFromString(strPack.Substring(154 - hanCharCount, 200)); //Global[160-tTrack2Len]- 200 

                tenderType = strPack.Substring(160 - hanCharCount, 3).Replace(" ", ""); //transaction type (crdt/chq) 3 or 2

                //xxxxxxxxxx (next 50) 460
                hanCharCount = hanCharCount + GetHanNumFromString(strPack.Substring(340 - hanCharCount, 50));
                // Each later scan adds to hanCharCount, so a single subtraction corrects for all Chinese
                // text counted so far.
                erpOrderNo = strPack.Substring(460 - hanCharCount, 50).Replace(" ", "");

                //xxxx  +50) 513
                transactionStatus = strPack.Substring(513 - hanCharCount, 1).Replace(" ", "");

                //xxxxxxxxxx (next 50) 
                hanCharCount = hanCharCount + GetHanNumFromString(strPack.Substring(482 - hanCharCount, 50));

                cardIssuer = strPack.Substring(792 - hanCharCount, 3).Replace(" ", ""); //Shanghai card 3 

            }
            catch (Exception e)
            {
                // Any failure, such as a short reply or an offset pushed out of range, is logged
                // and rethrown as EFT_TERMINAL_PARSEERROR with the original as inner exception.
                PluginLogger.Log(Domain.LoggingLevel.Error, "Error parsing UnionResponse: " + e.Message);
                throw new Domain.EFT.EFTException(Domain.EFT.EFTException.EFTErrorCode.EFT_TERMINAL_PARSEERROR, "Could not parse the response from the terminal", e);
            }
        }

        public string TenderType => tenderType;
        public string CardIssuer => cardIssuer;
        public string FullResponse => fullResponse;
        public string ReturnCode => returnCode;
        public string BankId => bankNo;
        public string CardNumber => cardNo;
        public string TraceId => traceNo;
        public string Amount => amountOut;
        public string RespChin => respChin;
        public string MerchantId => merchantNo;
        public string TerminalId => terminalNo;
        public string BatchId => batchNo;
        public string Date => tradeDate;
        public string Time => tradeTime;
        public string EFTTransactioId => tradeRef;
        public string AuthCode => authCode;
        public string SetDate => setDate;
        public string LRCOut => lrcOut;
        public string ERPOrderNo => erpOrderNo;
        public string TransactionStatus => transactionStatus;

        /// <summary>
        /// Tests characters one at a time against U+4E00–U+9FA5. Anything else, including
        /// full-width punctuation, adds nothing, and an empty string returns 0.
        /// </summary>
        static int GetHanNumFromString(string str)
        {
            var count = 0;
            var regex = new System.Text.RegularExpressions.Regex(@"^[\u4E00-\u9FA5]{0,}$");
            for (var a = 0; a < str.Length; a++)
            {
                if (regex.IsMatch(str[a].ToString()))
                {
                    count++;

                }


            }
            return count;
        }
    }
}
