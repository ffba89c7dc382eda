/*
 * Drives the fiscal communication DAL directly on COM1 with requests from Request, which gives
 * each a new GUID id and credit-card tender. Purchases, voids and the other-banking refund run
 * between StartTransaction and FinishTransaction, which bracket a ticket; the first refund is sent
 * with no ticket open. Declines and unknown originals come back as exceptions, not as declined
 * responses.
 */
using System;
using MelveDex.Domain.EFT;
using Xunit;
using Communication = MelveDex.Plugin.Sybeno.Turkey.Communication;

namespace HWST.Tests
{
    /// <summary>
    /// The Sybeno Turkey fiscal communication plug-in (005), a fragment: it has its DAL but no EAManagement/EFT, so
    /// the factory does not create it and these tests drive its DAL against its stand-in GMPSmartDLL, which simulates
    /// the fiscal terminal: bank payments and refunds over 1000.00 are declined, the rest approved.
    /// </summary>
    [Collection("HWST")]
    public class PluginSybenoTurkeyCommunicationTests
    {
        private static Communication.DAL Open() => new Communication.DAL("COM1");

        /// <summary>
        /// The helper writes into request.AmountBreakdown and request.OriginalIds, so BaseRequest
        /// must create both objects itself or this throws NullReferenceException. A null
        /// eftTransactionId leaves the request tied to no earlier payment.
        /// </summary>
        private static T Request<T>(decimal amount, string eftTransactionId = null) where T : BaseRequest, new()
        {
            // A fresh GUID per request keeps ids distinct, so GetTransaction below can find this
            // exact purchase by it.
            var request = new T { TransactionId = Guid.NewGuid().ToString(), TenderType = TenderType.CreditCard };
            request.AmountBreakdown.TotalAmount = amount;
            request.OriginalIds.EFTTransactionId = eftTransactionId;
            return request;
        }

        [Fact]
        public void PurchaseInATicketIsApprovedUpTo1000AndReadBack()
        {
            var dal = Open();
            dal.StartTransaction();
            var purchase = Request<PurchaseRequest>(12.50m);
            var response = dal.GetPayment(purchase, TransactionType.Purchase, "T1");
            Assert.Equal(AuthorizationStatus.Approved, response.AuthorizationStatus);
            Assert.Equal(12.50m, response.AmountBreakdown.TotalAmount);
            // AdditionalId must be exactly six digits.
            Assert.Matches("^[0-9]{6}$", response.Ids.AdditionalId);

            // The lookup uses the POS-side TransactionId; the match on the next line shows the DAL
            // maps it back to the EFT id it returned.
            var read = dal.GetTransaction(purchase.TransactionId);
            Assert.Equal(response.Ids.EFTTransactionId, read.Ids.EFTTransactionId);
            Assert.Equal(12.50m, read.AmountBreakdown.TotalAmount);

            // 1000.01 is one cent over the limit and raises EFTException inside the still-open
            // ticket.
            Assert.Throws<EFTException>(() => dal.GetPayment(Request<PurchaseRequest>(1000.01m), TransactionType.Purchase, "T1"));
            dal.PrintTotals();
            dal.FinishTransaction();
        }

        [Fact]
        public void RefundAndVoid()
        {
            var dal = Open();
            // This refund is sent before any StartTransaction.
            var refund = dal.GetPayment(Request<RefundRequest>(7.25m), TransactionType.Refund, "T1");
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(7.25m, refund.AmountBreakdown.TotalAmount);
            Assert.Throws<EFTException>(() => dal.GetPayment(Request<RefundRequest>(1500m), TransactionType.Refund, "T1"));

            dal.StartTransaction();
            var purchase = dal.GetPayment(Request<PurchaseRequest>(30m), TransactionType.Purchase, "T1");
            // The void names the purchase through its EFT id and returns that same id.
            var voided = dal.GetPayment(Request<VoidRequest>(30m, purchase.Ids.EFTTransactionId), TransactionType.Void, "T1");
            Assert.Equal(TransactionType.Void, voided.TransactionType);
            Assert.Equal(purchase.Ids.EFTTransactionId, voided.Ids.EFTTransactionId);
            // An original the DAL does not know gives EFTArgumentException, a different type from
            // the limit's EFTException.
            Assert.Throws<EFTArgumentException>(() => dal.GetPayment(Request<VoidRequest>(30m, "999999"), TransactionType.Void, "T1"));
            dal.FinishTransaction();

            // Other banking refunds are reversed inside an open ticket.
            dal.StartTransaction();
            var other = Request<RefundRequest>(5m);
            // With the tender changed, the refund is reported as PurchaseReturn, not Refund.
            other.TenderType = TenderType.OtherBanking;
            var reversed = dal.GetPayment(other, TransactionType.Refund, "T1");
            Assert.Equal(TransactionType.PurchaseReturn, reversed.TransactionType);
            Assert.Equal(AuthorizationStatus.Approved, reversed.AuthorizationStatus);
            Assert.Equal(5m, reversed.AmountBreakdown.TotalAmount);
            dal.FinishTransaction();
        }

        [Fact]
        public void PairingAndPing()
        {
            var dal = Open();
            // Pair is asynchronous; Wait blocks until it ends, so IsPaired is not checked early.
            dal.Pair("COM3").Wait();
            Assert.True(dal.IsPaired());
            Assert.True(dal.Ping());
        }

        [Fact]
        public void ReportsNeedTheSupervisorPassword()
        {
            var dal = Open();
            Assert.Equal(ReceiptType.XReport, dal.XReport("1234").ReceiptType);
            Assert.Equal(ReceiptType.ZReport, dal.ZReport("1234").ReceiptType);
            // An empty password is refused with EFTException where "1234" is accepted.
            Assert.Throws<EFTException>(() => dal.ZReport(""));
        }
    }
}
