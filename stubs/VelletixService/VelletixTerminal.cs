// Stand-in for the Velletix (Optomany) terminal's local "standard integration" WCF service, which these
// machines lack: a ServiceHost (plain SOAP over HTTP, which Mono can host) on 127.0.0.1 that simulates
// the terminal behind it. A transaction asks for its payment, then "reads the card" for a moment (it can
// be cancelled meanwhile) and settles it: the amount is echoed, totals over 1000.00 are declined, the rest
// approved with an auth code of its own; a sale over 500.00 first waits for the POS to verify the signature.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using MelveDex.Plugin.Velletix.Standard.VelletixService;

namespace VelletixServiceStub
{
    public sealed class VelletixTerminal : IDisposable
    {
        private readonly ServiceHost host;

        public VelletixTerminal(int port, int cardReadMilliseconds = 500)
        {
            Service = new TerminalService(cardReadMilliseconds);
            host = new ServiceHost(Service, new Uri($"http://127.0.0.1:{port}"));
            host.AddServiceEndpoint(typeof(IStandardIntegrationService), new BasicHttpBinding(), "");
            host.Open();
        }

        public TerminalService Service { get; }

        public void Dispose() => host.Close();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TerminalService : IStandardIntegrationService
    {
        // Core status, status and reason codes as the plug-in reads them.
        private const int LoggedOff = 10, LoggedOn = 12;
        private const int Processing = 1, ActionRequired = 2, Finished = 3;
        private const int PaymentRequired = 2, TransactionProcessed = 3, Cancelled = 9, SignatureRequired = 23, Completed = 37;

        private readonly object sync = new object();
        private readonly List<TransactionManager> managers = new List<TransactionManager>();
        private readonly Dictionary<Guid, Guid> processors = new Dictionary<Guid, Guid>();
        private readonly int cardReadMilliseconds;
        private readonly Random random = new Random();
        private readonly LogUploadManager logUploadManager = new LogUploadManager { Id = Guid.NewGuid() };
        private int coreStatus = LoggedOff;
        private int payments;

        public TerminalService(int cardReadMilliseconds)
        {
            this.cardReadMilliseconds = cardReadMilliseconds;
        }

        public int RetrieveStatus() => coreStatus;

        public void PerformLogOn(LogOnDetails details)
        {
            if (string.IsNullOrEmpty(details?.LogOnId))
                throw new FaultException("Log on id missing");
            coreStatus = LoggedOn;
        }

        public void PerformLogOff() => coreStatus = LoggedOff;

        public UpdateManager[] RetrieveUpdateManagers() =>
            new[] { new UpdateManager { Id = Guid.NewGuid(), PendingUpdateInformation = new PendingUpdateInformation[0] } };

        public void StartInstallUpdate(string updateManagerId, InstallUpdateDetails details) =>
            throw new FaultException("No pending update");

        public LogUploadManager[] RetrieveLogUploadManagers() => new[] { logUploadManager };

        public LogUploadManager RetrieveLogUploadManager(string logUploadManagerId) =>
            logUploadManager.Id.ToString() == logUploadManagerId ? logUploadManager : throw new FaultException("Unknown log upload manager");

        public void StartUploadLogData(LogUploadDetails details)
        {
            logUploadManager.Status = 2;
            logUploadManager.ProgressPercentage = 100;
        }

        public TransactionStorageManager[] RetrieveTransactionStorageManagers() =>
            new[] { new TransactionStorageManager { OutstandingTransactionSummarySubmissions = 0 } };

        public void StartStoredTransactionSubmission(StoredTransactionSubmissionDetails details)
        {
        }

        public Guid StartTransaction(TransactionDetails details)
        {
            if (coreStatus != LoggedOn)
                throw new FaultException("Terminal is not logged on");
            if (details?.Amount == null || details.Amount.TotalAmount <= 0)
                throw new FaultException("Invalid amount");
            var id = Guid.NewGuid();
            var processor = Guid.NewGuid();
            lock (sync)
            {
                processors[id] = processor;
                managers.Insert(0, new TransactionManager
                {
                    Id = id,
                    Transaction = new Transaction
                    {
                        Id = id,
                        AuthorizationType = details.AuthorizationType,
                        CardAcceptorTransactionReference = details.CardAcceptorTransactionReference,
                        Amount = details.Amount
                    },
                    Status = new TransactionManagerStatus
                    {
                        Status = ActionRequired,
                        ReasonCode = PaymentRequired,
                        Description = "Payment required",
                        StatusData = new TransactionStartedPaymentRequired
                        {
                            SupportedPaymentProcessors = new[]
                            {
                                new SupportedPaymentProcessor
                                {
                                    PaymentProcessorId = processor,
                                    PaymentAmountPropertyList = new[] { new AmountPropertyListEntry { MinimumValue = 1m, MaximumValue = 100m } }
                                }
                            }
                        }
                    }
                });
            }

            return id;
        }

        public TransactionManager[] RetrieveTransactionManagers()
        {
            lock (sync)
                return managers.ToArray();
        }

        public TransactionManager RetrieveTransactionManager(string transactionManagerId)
        {
            lock (sync)
                return Find(transactionManagerId);
        }

        public string StartPayment(string transactionId, PaymentDetails details)
        {
            TransactionManager manager;
            lock (sync)
            {
                manager = Find(transactionId);
                if (manager.Status.ReasonCode != PaymentRequired || processors[manager.Id] != details.PaymentProcessorId)
                    throw new FaultException("No payment is required for this processor");
                manager.Status = new TransactionManagerStatus
                {
                    Status = Processing,
                    ReasonCode = TransactionProcessed,
                    Description = "Insert, swipe or tap card",
                    StatusData = new PaymentManagerProcessing { ReasonCode = TransactionProcessed }
                };
            }

            var paymentId = $"P{Interlocked.Increment(ref payments):D6}";
            var timer = default(Timer);
            timer = new Timer(_ =>
            {
                timer.Dispose();
                Settle(manager, details.Amount, paymentId);
            }, null, cardReadMilliseconds, Timeout.Infinite);
            return paymentId;
        }

        public void CancelTransaction(string transactionId, CancelTransactionDetails details)
        {
            lock (sync)
            {
                var manager = Find(transactionId);
                if (manager.Status.Status != Finished)
                    manager.Status = new TransactionManagerStatus { Status = Finished, ReasonCode = Cancelled, Description = "Transaction cancelled" };
            }
        }

        public void ProcessingDecisionMadeCardholderSignatureVerification(bool decision)
        {
            lock (sync)
            {
                var manager = managers.FirstOrDefault(m => m.Status.ReasonCode == SignatureRequired)
                              ?? throw new FaultException("No signature verification pending");
                Finish(manager, decision, 3);
            }
        }

        /// <summary>The result is confirmed with the signature decision; nothing is left to confirm.</summary>
        public void ProcessingDecisionMadePaymentResultConfirmation(bool decision)
        {
        }

        public void ProcessingDecisionMadeVoiceReferral(VoiceReferralDetails details) => throw new FaultException("No voice referral pending");

        public void ProcessingDecisionMadeAddressVerificationResultVerification(bool decision) => throw new FaultException("No address verification pending");

        /// <summary>The card has been read: the payment is approved or declined from its amount.</summary>
        private void Settle(TransactionManager manager, TransactionAmount amount, string paymentId)
        {
            lock (sync)
            {
                if (manager.Status.Status == Finished)
                    return;
                var approved = amount.TotalAmount <= 1000m;
                var signature = approved && amount.TotalAmount > 500m && manager.Transaction.AuthorizationType != 1;
                var pan = $"************{random.Next(0, 10000):D4}";
                manager.Transaction.Amount = amount;
                manager.Transaction.Payments = new[]
                {
                    new Payment
                    {
                        Id = paymentId,
                        CardDetails = new CardDetails { CardSchemeName = "VISA", ExpiryDateMM = "12", ExpiryDateYY = "29", StarredPrimaryAccountNumber = pan }
                    }
                };
                if (signature)
                {
                    manager.Transaction.Payments[0].PrintReceipts = Receipts(manager, 0, 3, "SIGNATURE REQUIRED");
                    manager.Status = new TransactionManagerStatus
                    {
                        Status = ActionRequired,
                        ReasonCode = SignatureRequired,
                        Description = "Verify signature",
                        StatusData = new PaymentManagerProcessing { ReasonCode = SignatureRequired }
                    };
                }
                else
                {
                    Finish(manager, approved, 2);
                }
            }
        }

        /// <summary>Ends the payment, approved with an auth code of its own or declined, and prints its receipts.</summary>
        private void Finish(TransactionManager manager, bool approved, int verificationMethod)
        {
            var result = approved ? $"AUTH CODE {random.Next(100000, 1000000)}" : "DECLINED";
            manager.Transaction.Payments[0].PrintReceipts = Receipts(manager, approved ? 1 : 2, verificationMethod, result);
            manager.Status = new TransactionManagerStatus
            {
                Status = Finished,
                ReasonCode = Completed,
                Description = approved ? "Approved" : "Declined"
            };
        }

        private static PrintReceipts Receipts(TransactionManager manager, int outcome, int verificationMethod, string result)
        {
            var transaction = manager.Transaction;
            ReceiptPrintData Receipt(int type, string copy) => new ReceiptPrintData
            {
                ReceiptType = type,
                ReceiptData = new ReceiptData
                {
                    Outcome = new ReceiptOutcome { TransactionOutcome = outcome },
                    CardholderVerificationMethod = verificationMethod,
                    ReceiptLines = new[]
                    {
                        "VELLETIX STAND-IN", copy, transaction.AuthorizationType == 1 ? "REFUND" : "SALE",
                        $"CARD {transaction.Payments[0].CardDetails.StarredPrimaryAccountNumber}",
                        $"AMOUNT {transaction.Amount.TotalAmount:0.00}", result,
                        $"REF {transaction.CardAcceptorTransactionReference}"
                    }
                }
            };
            return new PrintReceipts { ReceiptPrintData = new[] { Receipt(2, "MERCHANT COPY"), Receipt(1, "CUSTOMER COPY") } };
        }

        private TransactionManager Find(string id) =>
            managers.FirstOrDefault(m => m.Id.ToString() == id) ?? throw new FaultException("Unknown transaction " + id);
    }
}
