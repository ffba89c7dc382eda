// Stand-in for the vendor's COM bridge of the Nets Standard plug-in (035), which these machines lack: a plain .NET
// class with the events the plug-in's TerminalListener handles and the methods its DAL calls, simulating the terminal
// in process. Every answer is computed from the request and comes back, as from the bridge, as events raised on a
// background thread: the amount is echoed, amounts over 1000.00 are declined, the rest approved with a STAN,
// transaction id and authorisation code of its own. The method names, the card's answers and the rules for voice
// referral and signature are the stand-in's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NetsComBridge
{
    /// <summary>The bridge object; the plug-in's handlers call it Api (Api_StateChange, ...).</summary>
    public class Api
    {
        // State codes, as the plug-in's TerminalListener reads them.
        private const int Ready = 0, PinAndPay = 5, Waiting = 6, OnlineAuthorisation = 7, Accepted = 259, Declined = 263,
            TakeCard = 272, FloorLimitExceeded = 368, VoidedOrCancelled = 487, VoidDeclined = 511, Locked = 512,
            NoTerminal = 545, ChipOrMag = 551;
        // Print types (2 customer, 4 merchant) and journal transaction types, as TerminalListener reads them.
        private const int CustomerCopy = 2, MerchantCopy = 4, JournalPurchase = 0, JournalRefund = 1, JournalReversal = 5;
        private const int DeclineAbove = 100000, VoiceReferralAbove = 50000; // 1000.00 and 500.00 in minor units
        private static readonly TimeZoneInfo cet = TimeZoneInfo.FindSystemTimeZoneById(Environment.OSVersion.Platform == PlatformID.Win32NT ? "Central European Standard Time" : "CET");
        private static readonly Random random = new Random();
        // The terminal outlives one bridge object: its journal, STAN and batch are the terminal's.
        private static readonly List<Entry> journal = new List<Entry>();
        private static int stan, batch = 1, cards;

        private readonly object gate = new object();
        private string psamId = "";
        private bool waitingForCard;
        private volatile bool cancelled;
        private Action<string> pendingVoiceReferral;
        private Action<bool> pendingSignature;

        public event HashValueEventHandler hashValue;
        public event ClockSyncDoneEventHandler ClockSyncDone;
        public event VerifySignatureRequestEventHandler VerifySignatureRequest;
        public event SystemOpenDoneEventHandler SystemOpenDone;
        public event SystemCloseDoneEventHandler SystemCloseDone;
        public event TransactionAmountInfoEventHandler TransactionAmountInfo;
        public event StateChangeEventHandler StateChange;
        public event ReconciliationReportDoneEventHandler ReconciliationReportDone;
        public event LocalVerificationDoneEventHandler LocalVerificationDone;
        public event LocalPinDoneEventHandler LocalPinDone;
        public event CheckReversalEventHandler CheckReversal;
        public event CardDataEventHandler CardData;
        public event AuthorizationDoneEventHandler AuthorizationDone;
        public event MakeChoiceEventHandler MakeChoice;
        public event PreviousTransactionStatusDoneEventHandler PreviousTransactionStatusDone;
        public event ErrorOccuredEventHandler ErrorOccured;
        public event ReadyForCommitEventHandler ReadyForCommit;
        public event JournalDataEventHandler JournalData;
        public event PrintDataEventHandler PrintData;
        public event CheckStopListRequestEventHandler CheckStopListRequest;
        public event CheckCardInsertedCorrectlyEventHandler CheckCardInsertedCorrectly;
        public event TransactionDoneEventHandler TransactionDone;
        public event TransactionDataEventHandler TransactionData;
        public event TerminalDisplayContentEventHandler TerminalDisplayContent;
        public event OpenTerminalDoneEventHandler OpenTerminalDone;
        public event FlushDoneEventHandler FlushDone;
        public event CloseTerminalDoneEventHandler CloseTerminalDone;

        /// <summary>The terminal on a COM port above 0 reports ready; on any other, that it is not there.</summary>
        public void OpenTerminal(int comPort) => Run(() =>
        {
            if (comPort <= 0)
            {
                StateChange?.Invoke("No terminal on COM" + comPort, NoTerminal);
                OpenTerminalDone?.Invoke(0);
                return;
            }
            psamId = "STANDIN" + comPort.ToString("D2");
            StateChange?.Invoke("Ready", Ready);
            OpenTerminalDone?.Invoke(1);
        });

        public void CloseTerminal() => Run(() =>
        {
            StateChange?.Invoke("Terminal closed", Locked);
            CloseTerminalDone?.Invoke(1);
        });

        public void ClockSync() => Run(() => ClockSyncDone?.Invoke(1, Now().ToString("yyyy-MM-dd HH:mm:ss")));

        /// <summary>Sends the batch and starts the next one.</summary>
        public void Flush() => Run(() =>
        {
            int sent;
            lock (journal)
                sent = journal.Count(e => e.Batch == batch);
            StateChange?.Invoke($"Batch {batch:D3} sent, {sent} transactions", Waiting);
            Interlocked.Increment(ref batch);
            ReconciliationReportDone?.Invoke(1);
            StateChange?.Invoke("Ready", Ready);
            FlushDone?.Invoke(1);
        });

        /// <summary>Reads a card and asks for it to be checked against the stop list.</summary>
        public void ReadCard() => Run(() =>
        {
            StateChange?.Invoke("Insert card", ChipOrMag);
            string pan = Pan(Interlocked.Increment(ref cards));
            CardData?.Invoke(1, pan, "DEBIT", Expiry());
            CheckStopListRequest?.Invoke(pan, 0);
            StateChange?.Invoke("Ready", Ready);
        });

        /// <summary>Offline the card is read by its stripe and the cardholder signs; online a purchase over 500.00
        /// needs a voice referral.</summary>
        public void Purchase(int amount, int cashback, string currency, bool online) => Transaction(JournalPurchase, amount, cashback, currency, online);

        public void Refund(int amount, string currency) => Transaction(JournalRefund, amount, 0, currency, true);

        /// <summary>Voids an approved purchase or refund of its journal, not voided yet, for its amount.</summary>
        public void Reversal(string transactionId, int amount) => Run(() =>
        {
            Entry original;
            lock (journal)
                original = journal.LastOrDefault(e => e.TransactionId == transactionId);
            var t = NewEntry(JournalReversal, amount, 0, original?.Currency ?? "");
            if (original == null || original.Type == JournalReversal || !original.Approved || original.Voided || original.Amount != amount)
            {
                Finish(t, "Transaction can not be voided", VoidDeclined, false);
                return;
            }
            CheckReversal?.Invoke(original.Amount, original.Currency, original.CardName, original.Pan, original.Stan, original.TransactionId);
            original.Voided = true;
            t.Pan = original.Pan;
            t.CardName = original.CardName;
            Finish(t, "Voided", VoidedOrCancelled, true);
        });

        /// <summary>True when a transaction waits for the card, which it then ends cancelled.</summary>
        public bool Cancel()
        {
            lock (gate)
            {
                if (!waitingForCard)
                    return false;
                cancelled = true;
                return true;
            }
        }

        /// <summary>The answer to a voice referral: the number given is the authorisation code.</summary>
        public void VoiceAuthorisation(string authorisationNumber) => Answer(ref pendingVoiceReferral, authorisationNumber);

        public void VerifySignature(bool accepted) => Answer(ref pendingSignature, accepted);

        private void Transaction(int type, int amount, int cashback, string currency, bool online)
        {
            lock (gate)
            {
                waitingForCard = true;
                cancelled = false;
                pendingVoiceReferral = null;
                pendingSignature = null;
            }
            Run(() =>
            {
                var t = NewEntry(type, amount, cashback, currency);
                TransactionAmountInfo?.Invoke(t.TransactionId, 0, amount, currency);
                StateChange?.Invoke($"Insert card {currency} {Money(amount)}", ChipOrMag);
                for (int i = 0; i < 10 && !cancelled; i++)
                    Thread.Sleep(100);
                lock (gate)
                    waitingForCard = false;
                if (cancelled)
                {
                    StateChange?.Invoke("Cancelled", VoidedOrCancelled);
                    TransactionData?.Invoke(t.TransactionId, t.Stan, psamId, "", "", "", t.Batch.ToString("D3"));
                    Done(t);
                    return;
                }
                t.Pan = Pan(t.Stan);
                t.CardName = "DEBIT";
                CardData?.Invoke(online ? 1 : 0, t.Pan, t.CardName, Expiry());
                if (online)
                {
                    StateChange?.Invoke("PIN and pay", PinAndPay);
                    StateChange?.Invoke("Waiting for online authorisation", OnlineAuthorisation);
                }
                if (amount > DeclineAbove)
                    Finish(t, online ? "Declined" : "Floor limit exceeded", online ? Declined : FloorLimitExceeded, false);
                else if (!online)
                {
                    t.Signature = true;
                    lock (gate)
                        pendingSignature = accepted =>
                        {
                            t.Approved = accepted;
                            StateChange?.Invoke(accepted ? "Signature accepted" : "Signature not accepted", accepted ? Accepted : Declined);
                            Journal(t);
                            Done(t);
                        };
                    VerifySignatureRequest?.Invoke();
                    Finish(t, "Accepted", Accepted, true, end: false);
                }
                else if (type == JournalPurchase && amount > VoiceReferralAbove)
                {
                    lock (gate)
                        pendingVoiceReferral = code => Finish(t, "Accepted", Accepted, true, code);
                    CheckStopListRequest?.Invoke(t.Pan, 1);
                }
                else
                    Finish(t, "Accepted", Accepted, true);
            });
        }

        private void Answer<T>(ref Action<T> pending, T answer)
        {
            Action<T> next;
            lock (gate)
            {
                next = pending;
                pending = null;
            }
            if (next != null)
                Run(() => next(answer));
        }

        /// <summary>The result, its receipts and its data; then, unless the transaction waits for the cardholder, its end.</summary>
        private void Finish(Entry t, string text, int code, bool approved, string authCode = null, bool end = true)
        {
            t.Approved = approved;
            t.AuthCode = approved ? authCode ?? random.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture) : "";
            StateChange?.Invoke(text, code);
            PrintData?.Invoke(Receipt(t, text, "CUSTOMER COPY"), CustomerCopy, 1);
            PrintData?.Invoke(Receipt(t, text, "MERCHANT COPY"), MerchantCopy, 1);
            TransactionData?.Invoke(t.TransactionId, t.Stan, psamId, t.Pan, t.CardName, Now().ToString("yyyyMMddHHmmss"), t.Batch.ToString("D3"));
            if (!end)
                return;
            Journal(t);
            Done(t);
        }

        private void Journal(Entry t)
        {
            lock (journal)
                journal.Add(t);
            JournalData?.Invoke(t.Batch.ToString("D3"), Now().ToString("yyyyMMdd"), 0, t.Amount, t.Currency, 1, t.CardName,
                t.Approved ? 1 : 0, t.Stan, psamId, t.Pan, t.Approved ? "00" : "05", t.TransactionId, t.Type);
        }

        private void Done(Entry t)
        {
            if (!string.IsNullOrEmpty(t.Pan))
                StateChange?.Invoke("Take card", TakeCard);
            StateChange?.Invoke("Ready", Ready);
            TransactionDone?.Invoke(t.Approved ? 1 : 0);
        }

        private Entry NewEntry(int type, int amount, int cashback, string currency)
        {
            int n = Interlocked.Increment(ref stan);
            return new Entry { Type = type, Amount = amount, Cashback = cashback, Currency = currency, Stan = n, TransactionId = psamId + "-" + n.ToString("D6"), Batch = batch, Pan = "", CardName = "" };
        }

        private string Receipt(Entry t, string result, string copy)
        {
            var lines = new List<string> { "NETS TERMINAL STAND-IN", "PSAM " + psamId, t.Type == JournalPurchase ? "PURCHASE" : t.Type == JournalRefund ? "REFUND" : "REVERSAL" };
            if (t.Pan.Length > 0)
                lines.Add(t.Pan + " " + t.CardName);
            lines.Add($"AMOUNT {t.Currency} {Money(t.Amount)}");
            if (t.Cashback > 0)
                lines.Add($"CASHBACK {t.Currency} {Money(t.Cashback)}");
            lines.Add(result.ToUpperInvariant());
            lines.Add("STAN " + t.Stan.ToString("D6"));
            if (t.Approved)
                lines.Add("AUTH CODE " + t.AuthCode);
            if (t.Signature && copy == "MERCHANT COPY")
                lines.Add("SIGNATURE ____________________");
            lines.Add(copy);
            return string.Join("\n", lines);
        }

        private static string Pan(int n) => "************" + (4000 + n % 6000).ToString("D4");

        private static string Expiry() => DateTime.Now.AddYears(3).ToString("MM/yy", CultureInfo.InvariantCulture);

        private static DateTime Now() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, cet);

        private static string Money(int minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        private static void Run(Action action) => Task.Run(action);

        private class Entry
        {
            public int Type, Amount, Cashback, Stan, Batch;
            public string Currency, TransactionId, Pan, CardName, AuthCode;
            public bool Approved, Voided, Signature;
        }
    }
}
