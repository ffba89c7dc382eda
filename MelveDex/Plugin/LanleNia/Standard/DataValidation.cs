/*
 * Fills gaps in a parsed terminal response using the request that produced it, so callers still
 * get ids when the terminal leaves them out.
 */
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.LanleNia.Standard
{
    static class DataValidation
    {
        public static void ValidateReturnValues(TransactionResponse response, BaseRequest request)
        {
            if (string.IsNullOrEmpty(response.Ids.TransactionId))
            {
                response.Ids.TransactionId = request.TransactionId;
            }

            if (string.IsNullOrEmpty(response.Ids.EFTTransactionId))
            {
                // Only purchase and finalize requests supply an original id. For other request
                // types the id is left as it was, and a null OriginalIds sets it to null.
                if (request is PurchaseRequest)
                {
                    response.Ids.EFTTransactionId = ((PurchaseRequest)request).OriginalIds?.EFTTransactionId;
                }
                if (request is FinalizePreAuthRequest)
                {
                    response.Ids.EFTTransactionId = ((FinalizePreAuthRequest)request).OriginalIds?.EFTTransactionId;
                }
            }
        }
    }
}
