using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Core
{
    /// <summary>
    /// Checks a plug-in's transaction response before it goes back to the POS: a response for the transaction that was
    /// asked for, whose approval has a terminal transaction id and a positive amount, and whose receipts are there when the
    /// plug-in says that its responses carry them.
    /// </summary>
    public static class TransactionResponseValidationService
    {
        public static void ValidateTransactionResponse(TransactionResponse response, TransactionType transactionType, IEFT eft, Logger logger)
        {
            if (response == null)
                throw new EFTException(EFTException.EFTErrorCode.ValidationError, "The transaction response is missing.");
            if (response.TransactionType != transactionType)
            {
                logger?.Log(LoggingLevel.Warning, $"The response is for a {response.TransactionType}, not for the {transactionType} asked for; it is set to {transactionType}.");
                response.TransactionType = transactionType;
            }
            // A recall of the last transaction's receipts (GET_LAST_TRANSACTION, LAST) authorizes nothing of its own.
            if (response.AuthorizationStatus != AuthorizationStatus.Approved || transactionType == TransactionType.GET_LAST_TRANSACTION || transactionType == TransactionType.LAST)
                return;
            if (string.IsNullOrEmpty(response.Ids?.EFTTransactionId))
                throw new EFTException(EFTException.EFTErrorCode.ValidationError, "An approved transaction has no EFT transaction id.");
            if (response.AmountBreakdown == null || response.AmountBreakdown.TotalAmount <= 0)
                throw new EFTException(EFTException.EFTErrorCode.ValidationError, "An approved transaction has no amount.");
            if (eft != null && eft.IsReceiptInResponse && response.CustomerReceipt == null && response.MerchantReceipt == null)
                throw new EFTException(EFTException.EFTErrorCode.ValidationError, "An approved transaction has no receipt.");
        }
    }
}
