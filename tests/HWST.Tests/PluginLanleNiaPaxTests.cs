/*
 * Runs the LanleNia PAX plug-in end to end against a Python terminal script. Each test instance
 * starts the script on its own free port, waits for its "ready" line and kills it on dispose, so
 * every test talks to a fresh terminal. Plugin builds the plug-in through PluginFactory, writes
 * the address and port into its settings and calls InitAsync. Eft then takes the IPED part and
 * opens a session, which has to happen before any payment request. The tests check connection
 * events, the feature list, purchase, refund and void outcomes, lookups by each kind of id, a
 * reprint read from the terminal's standard error, and behaviour without a session or without a
 * terminal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// The LanleNia PAX plug-in (003) as the program creates it, against its stand-in terminal: JSON requests, one JSON
    /// line an answer; purchases and refunds over 1000.00 are declined. Its operations run in a session, which opens the
    /// connection.
    /// </summary>
    [Collection("HWST")]
    public class PluginLanleNiaPaxTests : IDisposable
    {
        /// <summary>
        /// The script's standard output carries the ready handshake, and its standard error carries
        /// the receipt lines the terminal prints, which the reprint test reads.
        /// </summary>
        private readonly Process _terminal;
        /// <summary>
        /// Comes from HardwareStationFixture.FreePort and is passed both to the script and to the
        /// plug-in's PortNumber setting.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginLanleNiaPaxTests(HardwareStationFixture hwst)
        {
            // Both streams are redirected so the test can read them, and .NET only allows
            // redirection when UseShellExecute is false.
            _terminal = Process.Start(new ProcessStartInfo("python3", $"{hwst.RepositoryFile("stubs/LanleNiaPaxTerminal/lanlenia_pax_terminal.py")} --port {_port}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Blocks until the script writes its first line; any line other than "ready" fails the
            // constructor, so no test runs before the terminal listens.
            Assert.Equal("ready", _terminal.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Kill ends the script whatever it is doing, so no terminal outlives its test.
        /// </summary>
        public void Dispose() => _terminal.Kill();

        /// <summary>The plug-in from the factory, its terminal's address and port set in its settings, initialized.</summary>
        private async Task<IEAManagement> Plugin(string id, int port)
        {
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.LanleNiaPAX, id);
            // The settings have to be written before InitAsync, which connects with them; the
            // first test sees Connected right after InitAsync.
            eam.GetSettingsService().UpdateValue(SettingType.IpAddress, "127.0.0.1");
            eam.GetSettingsService().UpdateValue(SettingType.PortNumber, port);
            // InitAsync does not throw when nothing listens on the port; the last test gets a
            // plug-in back whose status is Disconnected.
            await eam.InitAsync();
            return eam;
        }

        /// <summary>The plug-in's payment part with a session open.</summary>
        private async Task<IPED> Eft(string id)
        {
            // The object returned by GetEFT also implements ISession and IGetTransaction, as the
            // later casts rely on.
            var eft = (IPED)(await Plugin(id, _port)).GetEFT();
            // A failed start is caught here in the helper, rather than showing up later as an
            // exception from a payment call.
            Assert.Equal(SessionResponse.Success, await ((ISession)eft).StartSessionAsync(id));
            return eft;
        }

        /// <summary>
        /// Only the total and the currency are set.
        /// </summary>
        private static AmountBreakdown Amount(decimal total) => new AmountBreakdown { TotalAmount = total, CurrencyCode = CurrencyCode.EUR };

        [Fact]
        public async Task FactoryCreatesThePluginThatReachesItsTerminalThroughItsSettings()
        {
            var statuses = new List<ConnectionStatus>();
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.LanleNiaPAX, "PAX1");
            // Confirms that the factory maps LanleNiaPAX to this concrete class.
            Assert.IsType<MelveDex.Plugin.LanleNia.PAX.Standard.EAManagement>(eam);
            // The handler is attached before InitAsync so that the Connected event raised during
            // initialisation is recorded.
            eam.ConnectionStatusChanged += statuses.Add;
            eam.GetSettingsService().UpdateValue(SettingType.IpAddress, "127.0.0.1");
            eam.GetSettingsService().UpdateValue(SettingType.PortNumber, _port);
            await eam.InitAsync();
            Assert.Equal(ConnectionStatus.Connected, await eam.GetConnectionStatusAsync());

            var features = await eam.GetPluginFeaturesAsync();
            Assert.Contains(InterfaceTypes.PED, features);
            Assert.Contains(InterfaceTypes.Session, features);
            Assert.Contains(InterfaceTypes.GetTransaction, features);
            Assert.Contains(InterfaceTypes.Printer, features);
            // Report is not offered here, unlike the Linkly plug-in.
            Assert.DoesNotContain(InterfaceTypes.Report, features);

            await eam.TerminateAsync();
            // Exactly two events are expected, so closing InitAsync's test connection raises no
            // Disconnected; only TerminateAsync does.
            Assert.Equal(new List<ConnectionStatus> { ConnectionStatus.Connected, ConnectionStatus.Disconnected }, statuses);
        }

        [Fact]
        public async Task PurchaseEchoesTheAmountAndTheTerminalDeclinesOver1000()
        {
            var eft = await Eft("PAX2");
            var progress = new List<string>();
            eft.ProgressUpdate += progress.Add;

            // 42.50 is under the 1000.00 limit, so it is approved.
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(42.50m), TransactionId = "T1" });
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(TransactionType.Purchase, purchase.TransactionType);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal(CurrencyCode.EUR, purchase.AmountBreakdown.CurrencyCode);
            // The PAX-prefixed id is the one later refunds and voids use to refer back to this
            // purchase.
            Assert.StartsWith("PAX", purchase.Ids.EFTTransactionId);
            Assert.Equal("************1111", purchase.CardDetails.CardNumber);
            Assert.Equal(EFTVerificationMethod.Pin, purchase.VerificationMethod);
            // The terminal prints the receipts; the plug-in's answers carry none.
            Assert.False(eft.IsReceiptInResponse);
            Assert.Null(purchase.CustomerReceipt);
            // Each purchase reports exactly these two progress messages, in this order.
            Assert.Equal(new[] { "Processing purchase request", "Processing purchase response" }, progress);

            // 1500.00 is over the limit. The decline still echoes the amount and gets an EFT
            // transaction id of its own.
            var declined = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(1500m), TransactionId = "T2" });
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
            Assert.NotEqual(purchase.Ids.EFTTransactionId, declined.Ids.EFTTransactionId);
        }

        [Fact]
        public async Task RefundsAndVoidGoToTheTerminalAsRefunds()
        {
            var eft = await Eft("PAX3");
            var refund = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(12.34m), TransactionId = "R1" });
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(12.34m, refund.AmountBreakdown.TotalAmount);
            // 1000.01 is the smallest amount over the limit, so the limit is strictly above
            // 1000.00.
            var tooLarge = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(1000.01m), TransactionId = "R2" });
            Assert.Equal(AuthorizationStatus.Declined, tooLarge.AuthorizationStatus);

            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(30m), TransactionId = "P1" });
            var linked = new RefundRequest { AmountBreakdown = Amount(10m), TransactionId = "R3" };
            // Links a refund of 10.00 to the 30.00 purchase.
            linked.OriginalIds.EFTTransactionId = purchase.Ids.EFTTransactionId;
            Assert.Equal(AuthorizationStatus.Approved, (await eft.RefundAsync(linked)).AuthorizationStatus);

            // 30.00 less the 10.00 refunded leaves 20.00, which is exactly the amount voided.
            var voidRequest = new VoidRequest { AmountBreakdown = Amount(20m), TransactionId = "V1" };
            voidRequest.OriginalIds.EFTTransactionId = purchase.Ids.EFTTransactionId;
            var voided = await eft.VoidAsync(voidRequest);
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.Equal(TransactionType.Void, voided.TransactionType);
            Assert.Equal(20m, voided.AmountBreakdown.TotalAmount);
            // Nothing is left of the purchase to void again.
            Assert.Equal(AuthorizationStatus.Declined, (await eft.VoidAsync(voidRequest)).AuthorizationStatus);

            voidRequest.OriginalIds.EFTTransactionId = "PAX999999";
            // An unknown original id is not a decline. It raises an EFTException with
            // EftErrorUnexpected.
            Assert.Equal(EFTException.EFTErrorCode.EftErrorUnexpected, (await Assert.ThrowsAsync<EFTException>(() => eft.VoidAsync(voidRequest))).ErrorCode);
        }

        [Fact]
        public async Task LastTransactionAndTransactionByItsIdsComeFromTheTerminal()
        {
            var eam = await Plugin("PAX4", _port);
            // The setting is changed after InitAsync and before the session opens. With it, the
            // POS's TransactionId "G1" comes back in Ids and can be used for lookups.
            eam.GetSettingsService().UpdateValue(SettingType.LanleNiaPAXUseUniqueIdForTransactions, true);
            var eft = (IPED)eam.GetEFT();
            await ((ISession)eft).StartSessionAsync("G1");
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(7.25m), TransactionId = "G1" });
            Assert.Equal("G1", purchase.Ids.TransactionId);

            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.Equal(7.25m, last.AmountBreakdown.TotalAmount);
            // The raw data is a string that contains the terminal's transaction id.
            Assert.Contains(purchase.Ids.EFTTransactionId, await eft.GetLastRawTransactionDataAsync());

            var lookup = (IGetTransaction)eft;
            // The same purchase is found by its EFT id, by its AdditionalId and by the POS
            // TransactionId.
            var byId = await lookup.GetTransactionAsync(new TransactionIdentification { EFTTransactionId = purchase.Ids.EFTTransactionId });
            Assert.Equal(TransactionType.Purchase, byId.TransactionType);
            Assert.Equal(purchase.Ids.AdditionalId, byId.Ids.AdditionalId);
            var byReference = await lookup.GetTransactionAsync(new TransactionIdentification { AdditionalId = purchase.Ids.AdditionalId });
            Assert.Equal(purchase.Ids.EFTTransactionId, byReference.Ids.EFTTransactionId);
            var byPosId = await lookup.GetTransactionAsync(new TransactionIdentification { TransactionId = "G1" });
            Assert.Equal(purchase.Ids.EFTTransactionId, byPosId.Ids.EFTTransactionId);
            Assert.Contains("7.25", await lookup.GetRawTransactionAsync(new TransactionIdentification { EFTTransactionId = purchase.Ids.EFTTransactionId }));
            // An unknown id throws rather than returning an empty result.
            await Assert.ThrowsAsync<EFTException>(() => lookup.GetTransactionAsync(new TransactionIdentification { EFTTransactionId = "PAX999999" }));

            // The reprint of the last receipt is an inquiry that the terminal prints.
            await ((IReprintLast)((IPrinter)eam).GetPrinterService()).PrintAsync();
            // The line comes from the terminal's standard error; 7.25 EUR appears as 725, in
            // cents, and the purchase is written as CHARGE.
            Assert.Equal($"RECEIPT CHARGE {purchase.Ids.EFTTransactionId} 725 EUR APPROVED", _terminal.StandardError.ReadLine());
        }

        [Fact]
        public async Task SessionOpensAndClosesTheConnection()
        {
            // InitAsync has run but no session is open.
            var eft = (IPED)(await Plugin("PAX5", _port)).GetEFT();
            var session = (ISession)eft;
            // InitAsync closes its test connection: without a session no request reaches the terminal.
            await Assert.ThrowsAsync<EFTException>(() => eft.GetLastTransactionAsync());
            Assert.Equal(SessionResponse.Success, await session.StartSessionAsync("S1"));
            Assert.Equal(AuthorizationStatus.Approved, (await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(5m) })).AuthorizationStatus);
            // After FinishSessionAsync requests throw again, so each session owns the connection
            // only while it is open.
            Assert.Equal(SessionResponse.Success, await session.FinishSessionAsync());
            await Assert.ThrowsAsync<EFTException>(() => eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(5m) }));

            // A fresh free port with nothing listening on it.
            var unreachable = await Plugin("PAX6", HardwareStationFixture.FreePort());
            Assert.Equal(ConnectionStatus.Disconnected, await unreachable.GetConnectionStatusAsync());
            // An unreachable terminal makes StartSessionAsync return FailedStart rather than
            // throw.
            Assert.Equal(SessionResponse.FailedStart, await ((ISession)unreachable.GetEFT()).StartSessionAsync("S2"));
        }
    }
}
