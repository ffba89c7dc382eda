/*
 * Holds constants grouped in classes instead of enums. TransactionResultEnum values are the cases
 * HandleLocalModeEvent switches on: 99 maps to a communication error, and any unlisted value maps
 * to an unexpected-response error.
 */
namespace MelveDex.Plugin.Nets.Baxi
{
    class TransactionResultEnum
    {
        public const int TransactionOK = 0; //Transaction committed
        public const int AdminTransactionOK = 1;
        public const int TransactionRejected = 2;
        public const int IsLoyaltyTransaction = 3;
        public const int UnknownResult = 99;
    }

    class VerificationCodeEnum
    {
        public const int PIN = 0;
        public const int Signature = 1;
        public const int None = 2;
        public const int Loyalty = 3;
        public const int ConsumerDevice = 4;
    }

    class ResponseCodeEnum
    {
        public const string OfflineAccepted = "Y3";
        public const string OfflineDeclined1 = "Z1";
        public const string OfflineDeclined2 = "Z3";
    }
}
