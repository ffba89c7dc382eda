/*
 * Converts till data into payment device structures: a JSON department array is deserialized as
 * is, and a payment request carries the total in minor units plus, for non-purchase types, the
 * original STAN.
 */
using System;
using MelveDex.Domain.EFT;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Sybeno.Turkey.Communication
{
    class RequestHandler
    {
        public static ST_DEPARTMENT[] SetDepartmentProperties(string value)
        {
            return JsonConvert.DeserializeObject<ST_DEPARTMENT[]>(value);
        }

        public static ST_PAYMENT_REQUEST GetPayment(BaseRequest request, TransactionType transType, string terminalId)
        {
            ST_PAYMENT_REQUEST req = new ST_PAYMENT_REQUEST();
            // Amounts go to the device in minor units.
            req.payAmount = (uint)(request.AmountBreakdown.TotalAmount * 100);
            // The STAN is parsed from EFTTransactionId only when one is present; purchases keep
            // stanNo at 0.
            if (transType != TransactionType.Purchase && !String.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId))
                req.stanNo = Convert.ToUInt32(request.OriginalIds.EFTTransactionId);
            return req;
        }
    }
}
