/*
 * Builds the comma-separated command strings that are sent to the terminal. Each public static
 * method returns one complete request. Action ids are written as their numeric enum values.
 * Purchase and refund share a 28-field template from CreateBaseTransactionRequest, and each only
 * sets the processing code in field 2 before joining the fields with commas. No state is kept
 * between calls.
 */
using System.Text;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants;
using EFT = MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Ixdara.UK.Standard
{
    internal class RequestHandler
    {
        public static string CreatePairRequest(string userName, string passWord)
        {
            return $"L2,{userName},{passWord},";
        }

        public static string CreateUnPairRequest()
        {
            return "O,0";
        }

        public static string CreateAdminConfirmationRequest(ActionIds actionId, string adminKey)
        {
            // The "d" format writes the enum's number, not its name. The admin key goes after
            // MGRPIN=.
            return $"CONTTXN,{actionId.ToString("d")},MGRPIN={adminKey}";
        }

        public static string CreateContinueTransactionRequest(ActionIds actionId = ActionIds.ContinueTransaction)
        {
            return $"CONTTXN,{actionId.ToString("d")}";
        }

        public static string CreateContinueTransactionRequest(ActionIds actionId, string voiceReferalCode)
        {
            // A rejected voice referral sends the plain continue request with no AUTHCODE. Every
            // other action appends the given code, even when it is null or empty.
            if (actionId == ActionIds.VoiceReferralRejected)
            {
                return CreateContinueTransactionRequest(actionId);
            }
            else
            {
                return $"CONTTXN,{actionId.ToString("d")},AUTHCODE={voiceReferalCode}";
            }
        }

        public static string CreatePurchaseRequest(PurchaseRequest request, int accountOnFileSetting)
        {
            var array = CreateBaseTransactionRequest(request, accountOnFileSetting);
            // string.Join writes null elements as empty text, so each unset field leaves an empty
            // slot, giving a string that starts "T,,01,0000,".
            array[2] = "01";
            return string.Join(",", array);
        }

        public static string CreateRefundRequest(RefundRequest request, int accountOnFileSetting)
        {
            var array = CreateBaseTransactionRequest(request, accountOnFileSetting);
            array[2] = "02";
            return string.Join(",", array);
        }

        public static string CreateGetLastTransactionRequest()
        {
            return "GETLASTTXN";
        }

        public static string CreateClearOfflineTransactionsRequest()
        {
            return "OLS,";
        }

        /// <summary>
        /// Weekly maps to "REP,101", Daily to "REP,102", EndOfDay to "REP,1" and Current to
        /// "REP,2". Any other type, including Merchant and Customer, yields an empty string rather
        /// than "REP,".
        /// </summary>
        public static string CreateGetReceiptRequest(ReceiptType type)
        {
            var result = "REP,";
            switch (type)
            {
                case ReceiptType.Weekly:
                    result += "101";
                    break;
                case ReceiptType.Daily:
                    result += "102";
                    break;
                case ReceiptType.EndOfDay:
                    result += "1";
                    break;
                case ReceiptType.Current:
                    result += "2";
                    break;
                default:
                    result = "";
                    break;
            }
            return result;
        }

        private static string[] CreateBaseTransactionRequest(BaseRequest request, int accountOnFileSetting)
        {
            // A missing breakdown, or a total of zero or less, is logged and rejected before any
            // field is built.
            if (request.AmountBreakdown == null || request.AmountBreakdown.TotalAmount <= 0)
            {
                PluginLogger.Log( LoggingLevel.Error, "Amount is missing" );
                throw new EFTArgumentException(EFTException.EFTErrorCode.GeneralArgumentFailure,
                    ParamName.Amount, "Amount is missing" );
            }

            // Indices run 0 to 27. Index 27 is null, so the joined request always ends with a
            // trailing comma. The total uses invariant culture, so 12.5 becomes "12.50" with a
            // point on any machine locale.
            var result = new[]
            {
                /*0*/ "T", //transaction number
                /*1*/null, //transaction type
                /*2*/null, //Processing code, will be changed to 01 for purchase, 02 for refund 
                /*3*/"0000", //card method - numbers only, Card Method 0000 Unknown
                /*4*/null, //Date and Time
                /*5*/null, //card track 2 data
                /*6*/null, //Cash back
                /*7*/null, //SurchargeAmount 
                /*8*/null, //Gratuity
                /*9*/null, //Other Amount
                /*10*/request.AmountBreakdown.TotalAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), //Transaction Amount
                /*11*/null, //original amApproved
                /*12*/null, //Vat Rate
                /*13*/null, //Vat Amount without surchange
                /*14*/null, //Adjustable
                /*15*/null, //Management information
                /*16*/null, //Meixult
                /*17*/null, //Meixult extension
                /*18*/null, //Purchase order Number
                /*19*/null, //promo code
                /*20*/null, //Receipt reference
                /*21*/request.TransactionId, //Token
                /*22*/null, //promo code clarification
                /*23*/null, //store and forward - "T" Normal transaction
                /*24*/null, //Bypass AdhereTendersSurchargingTenderOnlySurcharges
                /*25*/null, //Account on file mode
                /*26*/accountOnFileSetting.ToString(), //AOC indicator 2 : store and use card; 1: store but not use; 0: no aoc
                /*27*/null
            };

            // Each call returns a new array, so callers can overwrite index 2 without affecting
            // other requests.
            return result;
        }
    }
}
