/*
 * Turns device return codes and payment records into errors and till responses. CheckForError logs
 * and throws on any nonzero code. ProcessTicket picks the ticket's newest payment and passes it to
 * Process, as both ProcessPayment overloads do. Process converts minor units and decides approval
 * from the bank record. ProcessProperties serializes the department and tax tables back to JSON.
 */
using MelveDex.Domain.EFT;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Sybeno.Turkey.Communication
{
    class ResponseHandler
    {
        public static bool IsError(uint ret)
        {
            return ret != 0;
        }

        public static string GetErrorText(uint ret)
        {
            // Formats the code as at least four hex digits, e.g. 26 gives "GMP error 0x001A";
            // codes above 0xFFFF print all their digits.
            return "GMP error 0x" + ret.ToString("X4");
        }

        public static void CheckForError(uint ret)
        {
            if (IsError(ret))
            {
                PluginLogger.Log(MelveDex.Domain.LoggingLevel.Error, GetErrorText(ret));
                throw new EFTException(EFTException.EFTErrorCode.DeviceError, GetErrorText(ret));
            }
        }

        public static string ProcessProperties(ST_DEPARTMENT[] departments, ST_TAX_RATE[] taxRates)
        {
            // Property names come from the variable names, giving
            // {"departments":[...],"taxRates":[...]}.
            return JsonConvert.SerializeObject(new { departments, taxRates });
        }

        public static TransactionResponse ProcessTicket(ST_TICKET ticket, string transactionId, TenderType tenderType)
        {
            // The ticket's last payment is the one the call just made.
            if (ticket?.stPayment == null || ticket.totalNumberOfPayments == 0)
            {
                // A missing ticket, a missing payment array or a zero payment count yields a
                // declined response carrying only the tender type and transaction id.
                TransactionResponse empty = new TransactionResponse { TenderType = tenderType, AuthorizationStatus = AuthorizationStatus.Declined, ResultCode = ResultCode.Declined };
                empty.Ids.TransactionId = transactionId;
                return empty;
            }
            return ProcessPayment(ticket.stPayment[ticket.totalNumberOfPayments - 1], transactionId, TransactionType.Purchase, tenderType);
        }

        public static TransactionResponse ProcessPayment(ST_PAYMENT payment, string transactionId, TransactionType transactionType, TenderType tenderType)
        {
            return Process(payment.payAmount, payment.stBankPayment, transactionId, transactionType, tenderType);
        }

        public static TransactionResponse ProcessPayment(ST_PAYMENT_RESPONSE payment, string transactionId, TransactionType transactionType, TenderType tenderType)
        {
            return Process(payment.payAmount, payment.stBankPayment, transactionId, transactionType, tenderType);
        }

        private static TransactionResponse Process(uint amount, ST_BANK_PAYMENT bank, string transactionId, TransactionType transactionType, TenderType tenderType)
        {
            TransactionResponse response = new TransactionResponse { TransactionType = transactionType, TenderType = tenderType };
            response.Ids.TransactionId = transactionId;
            // Minor units to decimal: 12345 becomes 123.45.
            response.AmountBreakdown.TotalAmount = amount / 100m;
            // Approval needs a bank record with a non-empty authorization code; a bank record
            // without one is declined but still supplies its STAN and its empty code.
            bool approved = bank != null && !string.IsNullOrEmpty(bank.authorizeCode);
            response.AuthorizationStatus = approved ? AuthorizationStatus.Approved : AuthorizationStatus.Declined;
            response.ResultCode = approved ? ResultCode.Success : ResultCode.Declined;
            if (bank != null)
            {
                response.Ids.EFTTransactionId = bank.stan.ToString();
                response.Ids.AdditionalId = bank.authorizeCode;
            }
            return response;
        }
    }
}
