/*
 * Runs the UK plug-in against a Python terminal process that each test starts on two free loopback
 * ports, with a manager PIN. The constructor waits for "ready", and Dispose kills the process.
 * CreateAsync fills in the address, both ports, the timeouts and the account, then initializes;
 * Eft also subscribes a shared queue to progress messages. InSession wraps each operation in its
 * own start and finish of a session and asserts both succeed. Tests whose follow-up call, such as
 * a signature or voice answer, must land in the same session as the purchase open and close that
 * session themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The Ixdara UK Standard plug-in (044) as the program creates it, against its stand-in terminal on two loopback
    /// ports: purchases over 1000.00 are declined, pence of .11 ask for a signature and of .22 for a voice referral.
    /// </summary>
    [Collection("HWST")]
    public class PluginIxdaraUKTests : IDisposable
    {
        private readonly Process _terminal;
        /// <summary>
        /// Main and message ports are drawn separately and passed to both the process and the
        /// settings.
        /// </summary>
        private readonly int _mainPort = HardwareStationFixture.FreePort();
        private readonly int _messagePort = HardwareStationFixture.FreePort();
        /// <summary>
        /// A thread-safe queue collects every progress message from every operation in the test;
        /// the Contains checks look for a message anywhere in it, not in order.
        /// </summary>
        private readonly ConcurrentQueue<string> _progress = new ConcurrentQueue<string>();

        public PluginIxdaraUKTests(HardwareStationFixture hwst)
        {
            // The manager PIN given to the process is the value the AdminPass setting must match
            // for pairing to replace another account.
            _terminal = Process.Start(new ProcessStartInfo("python3",
                $"{hwst.RepositoryFile("stubs/IxdaraUKTerminal/ixdara_uk_terminal.py")} --main-port {_mainPort} --message-port {_messagePort} --manager-pin 4321")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("ready", _terminal.StandardOutput.ReadLine());
        }

        public void Dispose() => _terminal.Kill();

        /// <summary>The plug-in from the factory, its terminal's address, ports and account set in its settings.</summary>
        private async Task<IEAManagement> CreateAsync(string user = "shop1")
        {
            // Each call gets a fresh GUID id, so the two accessories in the pairing test are
            // distinct.
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.IxdaraIp, "T" + Guid.NewGuid().ToString("N"));
            var settings = eam.GetSettingsService();
            settings.UpdateValue(SettingType.IPAddress, "127.0.0.1");
            settings.UpdateValue(SettingType.MainPort, _mainPort);
            settings.UpdateValue(SettingType.MessagePort, _messagePort);
            // Timeout is 10000 ms, and the delay and receipt wait are set to zero.
            settings.UpdateValue(SettingType.Timeout, 10000);
            settings.UpdateValue(SettingType.DelayInMilliseconds, 0);
            settings.UpdateValue(SettingType.ReceiptWaitingTimeMs, 0);
            // The account defaults to "shop1"; the pairing test passes "shop2" to act as a second
            // account.
            settings.UpdateValue(SettingType.IxdaraUk_UserInput, user);
            settings.UpdateValue(SettingType.IxdaraUk_TranRef, "secret");
            // This PIN matches the process's --manager-pin, which the pairing test relies on.
            settings.UpdateValue(SettingType.IxdaraUk_AdminPass, "4321");
            await eam.InitAsync();
            return eam;
        }

        private IPED Eft(IEAManagement eam)
        {
            var eft = (IPED)eam.GetEFT();
            // Each call adds another handler, so calling Eft twice on the same object would queue
            // every message twice.
            eft.ProgressUpdate += _progress.Enqueue;
            return eft;
        }

        /// <summary>An operation in a session of its own, as the program runs every one.</summary>
        private static async Task<T> InSession<T>(IPED eft, Func<Task<T>> operation)
        {
            Assert.Equal(SessionResponse.Success, await ((ISession)eft).StartSessionAsync("S1"));
            // FinishSessionAsync runs in finally even when the operation throws; if its assertion
            // then fails too, that failure replaces the operation's exception.
            try { return await operation(); }
            finally { Assert.Equal(SessionResponse.Success, await ((ISession)eft).FinishSessionAsync()); }
        }

        private static PurchaseRequest Purchase(decimal total) =>
            new PurchaseRequest { TransactionId = "P1", AmountBreakdown = new AmountBreakdown { TotalAmount = total } };

        private static string Text(Receipt receipt) => receipt.GetReceiptText();

        [Fact]
        public async Task PurchaseWithReceiptsAndProgressRefundAndDecline()
        {
            var eft = Eft(await CreateAsync());
            var purchase = await InSession(eft, () => eft.PurchaseAsync(Purchase(42.50m)));
            Assert.Equal(AuthorizationStatus.Authorised, purchase.AuthorizationStatus);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.StartsWith("IXD", purchase.Ids.EFTTransactionId);
            Assert.StartsWith("R", purchase.Ids.TransactionId);
            Assert.Equal(CurrencyCode.GBP, purchase.AmountBreakdown.CurrencyCode);
            // The amount is formatted as "GBP42.50" on the customer copy, and the merchant copy
            // carries the EFT id.
            Assert.Contains("GBP42.50", Text(purchase.CustomerReceipt));
            Assert.Contains("CUSTOMER", Text(purchase.CustomerReceipt));
            Assert.Contains(purchase.Ids.EFTTransactionId, Text(purchase.MerchantReceipt));
            Assert.Contains("PRESENT CARD", _progress);
            Assert.Contains("AUTHORISED", _progress);

            var refund = await InSession(eft, () => eft.RefundAsync(new RefundRequest { TransactionId = "R1", AmountBreakdown = new AmountBreakdown { TotalAmount = 10m } }));
            Assert.Equal(AuthorizationStatus.Authorised, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.NotEqual(purchase.Ids.EFTTransactionId, refund.Ids.EFTTransactionId);

            var declined = await InSession(eft, () => eft.PurchaseAsync(Purchase(1500m)));
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task LastTransactionIsRecalledAndVoidIsNotOffered()
        {
            var eft = Eft(await CreateAsync());
            var purchase = await InSession(eft, () => eft.PurchaseAsync(Purchase(19.90m)));
            // The recall runs in its own session. It returns the purchase's ids and total, with
            // "DUPLICATE" marked on the customer copy.
            var last = await InSession(eft, () => eft.GetLastTransactionAsync());
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.Equal(purchase.Ids.TransactionId, last.Ids.TransactionId);
            Assert.Equal(19.90m, last.AmountBreakdown.TotalAmount);
            Assert.Contains("DUPLICATE", Text(last.CustomerReceipt));
            Assert.Contains("MERCHANT", Text(last.MerchantReceipt));
            var raw = await InSession(eft, () => eft.GetLastRawTransactionDataAsync());
            Assert.Contains(purchase.Ids.EFTTransactionId, raw);

            // The flag says voids are handled as refunds, yet VoidAsync itself throws
            // RequestedFunctionNotSupported, so a void has to be sent as a refund.
            Assert.True(eft.IsVoidHandledAsRefund);
            var refused = await Assert.ThrowsAsync<EFTException>(() => eft.VoidAsync(new VoidRequest()));
            Assert.Equal(EFTException.EFTErrorCode.RequestedFunctionNotSupported, refused.ErrorCode);
        }

        [Fact]
        public async Task XAndZReportsShowTheTotals()
        {
            var eft = Eft(await CreateAsync());
            var report = (IReport)eft;
            await InSession(eft, () => eft.PurchaseAsync(Purchase(42.50m)));
            // Worked totals: sales of 42.50 minus a refund of 10.00 give NET 32.50 on the X
            // report.
            await InSession(eft, () => eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 10m } }));
            var x = await InSession(eft, () => report.XReportAsync());
            Assert.Contains(x.Receipt.Lines, l => l.Line.Trim() == "SALES 1 GBP 42.50");
            Assert.Contains(x.Receipt.Lines, l => l.Line.Trim() == "NET GBP 32.50");
            // The Z report closes the totals, so the X report that follows shows zero sales.
            var z = await InSession(eft, () => report.ZReportAsync());
            Assert.Contains(z.Receipt.Lines, l => l.Line.Trim() == "Z REPORT");
            Assert.Contains(z.Receipt.Lines, l => l.Line.Trim() == "REFUNDS 1 GBP 10.00");
            x = await InSession(eft, () => report.XReportAsync());
            Assert.Contains(x.Receipt.Lines, l => l.Line.Trim() == "SALES 0 GBP 0.00");
            // Report printing raises its own progress message.
            Assert.Contains("PRINTING REPORT", _progress);
        }

        [Fact]
        public async Task SignatureAndVoiceReferralAreAnswered()
        {
            var eft = Eft(await CreateAsync());
            var session = (ISession)eft;

            // The session is opened by hand because the signature answer must reach the purchase
            // that is still waiting in the same session.
            Assert.Equal(SessionResponse.Success, await session.StartSessionAsync("S2"));
            // Pence of .11 (20.11) ask for a signature; the merchant receipt is marked mandatory
            // for signing.
            var signature = await eft.PurchaseAsync(Purchase(20.11m));
            Assert.Equal(ResultCode.SignatureVerification, signature.ResultCode);
            Assert.True(signature.MerchantReceipt.Mandatory);
            var signed = await ((ISignatureVerification)eft).VerifySignatureAsync(true);
            Assert.Equal(AuthorizationStatus.Authorised, signed.AuthorizationStatus);
            Assert.Equal(20.11m, signed.AmountBreakdown.TotalAmount);
            await session.FinishSessionAsync();

            Assert.Equal(SessionResponse.Success, await session.StartSessionAsync("S3"));
            Assert.Equal(ResultCode.SignatureVerification, (await eft.PurchaseAsync(Purchase(5.11m))).ResultCode);
            // Refusing through the generic VerifyAsync with a false SignatureConfirmation and null
            // ids declines the waiting purchase just like VerifySignatureAsync(false).
            var unsigned = await ((IVerification)eft).VerifyAsync(new List<Verification>
            { new Verification { VerificationType = VerificationType.SignatureConfirmation, Value = false } }, null);
            Assert.Equal(AuthorizationStatus.Declined, unsigned.AuthorizationStatus);
            await session.FinishSessionAsync();

            Assert.Equal(SessionResponse.Success, await session.StartSessionAsync("S4"));
            // Pence of .22 (30.22) ask for a voice referral with one verification item.
            var referral = await eft.PurchaseAsync(Purchase(30.22m));
            Assert.Equal(VerificationType.VerifyVoiceAuthCode, referral.VerificationInfo.Single().VerificationType);
            Assert.Contains("CALL AUTH CENTRE", referral.VerificationInfo.Single().DisplayText);
            // "A-1" is refused as Failed, and the referral stays pending, so "AB123" can still be
            // confirmed in the same session.
            var wrongFormat = await ((IVoiceAuthentication)eft).ConfirmVoiceAuthenticationAsync("A-1");
            Assert.Equal(ResultCode.Failed, wrongFormat.ResultCode);
            var voice = await ((IVoiceAuthentication)eft).ConfirmVoiceAuthenticationAsync("AB123");
            Assert.Equal(AuthorizationStatus.Authorised, voice.AuthorizationStatus);
            // The accepted authorization code is printed on the customer receipt.
            Assert.Contains("AB123", Text(voice.CustomerReceipt));
            await session.FinishSessionAsync();
            Assert.Contains("SIGNATURE VERIFICATION", _progress);
            Assert.Contains("VOICE REFERRAL", _progress);
        }

        [Fact]
        public async Task PairingOnTheTerminal()
        {
            var eam = await CreateAsync();
            // The feature list must include both terminal pairing and reports.
            Assert.Contains(InterfaceTypes.PairOnTerminal, await eam.GetPluginFeaturesAsync());
            Assert.Contains(InterfaceTypes.Report, await eam.GetPluginFeaturesAsync());
            var pair = (IPairOnTerminal)eam;
            var paired = (IPair)eam;
            // Before pairing, IsPairedAsync throws InvalidTerminal instead of returning false.
            var unpaired = await Assert.ThrowsAsync<EAException>(() => paired.IsPairedAsync());
            Assert.Equal(EAException.EAErrorCode.InvalidTerminal, unpaired.ErrorCode);
            Assert.True(await pair.PairDeviceAsync());
            Assert.True(await paired.IsPairedAsync());
            // Unpairing also succeeds, leaving the terminal free for the next account.
            Assert.True(await paired.UnpairDeviceAsync());

            // Another account replaces the one the terminal had only with the manager PIN.
            var other = await CreateAsync("shop2");
            // With the wrong PIN, pairing the second account returns false; with the terminal's
            // PIN it succeeds and the account is paired.
            other.GetSettingsService().UpdateValue(SettingType.IxdaraUk_AdminPass, "0000");
            Assert.False(await ((IPairOnTerminal)other).PairDeviceAsync());
            other.GetSettingsService().UpdateValue(SettingType.IxdaraUk_AdminPass, "4321");
            Assert.True(await ((IPairOnTerminal)other).PairDeviceAsync());
            Assert.True(await ((IPair)other).IsPairedAsync());
        }
    }
}
