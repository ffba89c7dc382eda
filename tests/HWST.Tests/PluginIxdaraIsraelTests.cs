/*
 * Exercises the Israel plug-in in-process: each test gets a fresh temporary folder that becomes
 * the plug-in's FilePath setting. Dispose terminates any accessory a test created, then deletes
 * that folder recursively. Eft builds the accessory through the factory, asserts it is connected
 * and opens session "S1". Purchases, refunds and voids are two-step. The first call returns
 * WaitingAdditionalInput with a credit-term question, and VerifyAsync, given that response's Ids,
 * completes it. Regular wraps this for the regular term. One test instead reaches the plug-in
 * through the hardware station's SignalR hub, the way a POS does, and answers the question there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using Microsoft.AspNet.SignalR.Client;
using Xunit;
using Opos = MelriVik.NAV.Opos.Objects;
using IsraelEFT = MelveDex.Plugin.Ixdara.Israel.Standard.EFT;

namespace HWST.Tests
{
    /// <summary>
    /// The Ixdara Israel plug-in (043) as the factory creates it, over its MX SDK stand-in (an in-process SHVA terminal
    /// whose gateway works in a temporary directory): discovery asks for the credit term, VerifyAsync authorizes,
    /// amounts over 1000.00 are declined.
    /// </summary>
    [Collection("HWST")]
    public class PluginIxdaraIsraelTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each test instance has its own
        /// folder and tests do not share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mx-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set only by Eft, so Dispose checks for null; the hub test never calls Eft.
        /// </summary>
        private IEAManagement _eam;

        private readonly HardwareStationFixture _hwst;

        public PluginIxdaraIsraelTests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Dispose is synchronous, so Wait blocks. The accessory is terminated before its
            // folder is deleted because it works in that folder.
            _eam?.TerminateAsync().Wait();
            // The true argument deletes the folder's contents too, which Directory.Delete
            // otherwise refuses.
            Directory.Delete(_folder, true);
        }

        /// <summary>The plug-in as the program creates it, its gateway folder set in its settings, its session started.</summary>
        private async Task<IsraelEFT> Eft(string id)
        {
            _eam = new PluginFactory().GetEAM(ExternalAccessoryType.IxdaraNet, id);
            // The folder is set before InitAsync, which opens the gateway there.
            _eam.GetSettingsService().UpdateValue(SettingType.FilePath, _folder);
            await _eam.InitAsync();
            // This plug-in reports Connected where the others report Online.
            Assert.Equal(ConnectionStatus.Connected, await _eam.GetConnectionStatusAsync());
            var eft = (IsraelEFT)_eam.GetEFT();
            // A session must be open before any transaction call; every test reuses the id "S1".
            Assert.Equal(SessionResponse.OK, await eft.StartSessionAsync("S1"));
            return eft;
        }

        /// <summary>
        /// A purchase as a POS takes it: the EFT device made through the HWST (its gateway folder set in its settings),
        /// then HardwareHub's session, where the POS answers the credit-term question (eftHub's purchase closes its
        /// session before the question can be answered).
        /// </summary>
        [Fact]
        public async Task PurchaseThroughTheHardwareStation()
        {
            // The hardware station is a singleton, so the device registered here lives in the
            // shared station used by the whole test collection.
            var service = MelriVik.NAV.HWST.HardwareStation.Instance.DeviceService;
            // The accessory type is passed as the enum's integer value, which is how the station's
            // device configuration stores it.
            service.CreateEFTDevice("ISR1", MelriVik.NAV.EFTConfig.EFTType.MelveDex, @"\MelriVik\LSHardwareStation\Devices\MelveDex\MelveDex.dll",
                "MelriVik.NAV.Opos.MelveDex", (int)ExternalAccessoryType.IxdaraNet);
            var config = (MelriVik.NAV.EFTConfig)service.GetConfig(MelriVik.NAV.Opos.DeviceTypes.EFT, "ISR1");
            // Single throws unless exactly one "FilePath" setting exists. After the folder is set,
            // ReloadDevice is needed so the device picks up the new value.
            config.Settings.Single(s => s.Key == "FilePath").Value = _folder;
            service.ReloadDevice(config);
            // The connection is disposable, so the using block closes it at the end even if an
            // assertion fails.
            using (var connection = _hwst.Connect("HardwareHub", out IHubProxy hub))
            {
                var request = new Opos.EFTTransactionRequest
                {
                    DeviceID = "ISR1", ClientID = "POS1", TransactionId = "H1", ManualSessionControl = true,
                    AmountBreakdown = new Opos.AmountBreakdown { TotalAmount = 42.50m, CurrencyCode = "ILS" }
                };
                Assert.Equal(Opos.SessionResponse.Success, (await hub.Invoke<Opos.EFTTransactionResponse>("StartSession", request)).SessionResponse);
                var asked = await hub.Invoke<Opos.EFTTransactionResponse>("Purchase", request);
                Assert.Equal(Opos.AuthorizationStatus.WaitingForInput, asked.AuthorizationStatus);
                // Passing the waiting response's IDs back ties the Verify call to that pending
                // purchase.
                request.OriginalTransactionIds = asked.IDs;
                // Over the hub the credit term is answered as a single selection with value 1, the
                // regular term.
                request.Verification = new List<Opos.Verification> { new Opos.Verification { VerificationType = Opos.VerificationType.SingleSelection, Value = 1 } };
                var purchase = await hub.Invoke<Opos.EFTTransactionResponse>("Verify", request);
                Assert.Equal(Opos.AuthorizationStatus.Approved, purchase.AuthorizationStatus);
                Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
                // The session was opened manually, so it has to be closed explicitly.
                await hub.Invoke<Opos.EFTTransactionResponse>("FinishSession", request);
            }
        }

        /// <summary>
        /// Every amount is in ILS, which the receipt line "Amount: 42.50 ILS" echoes.
        /// </summary>
        private static AmountBreakdown Amount(decimal total) => new AmountBreakdown { TotalAmount = total, CurrencyCode = CurrencyCode.ILS };

        /// <summary>
        /// The credit term is answered as a one-item LocalTransactionType verification; 1 is
        /// regular and 8 leads to installments.
        /// </summary>
        private static List<Verification> Term(int creditTerm) =>
            new List<Verification> { new Verification { VerificationType = VerificationType.LocalTransactionType, Value = creditTerm } };

        /// <summary>Discovery, then the regular credit term (1) authorizes.</summary>
        private static async Task<TransactionResponse> Regular(IsraelEFT eft, Task<TransactionResponse> discovery)
        {
            var asked = await discovery;
            Assert.Equal(AuthorizationStatus.WaitingAdditionalInput, asked.AuthorizationStatus);
            // The waiting response's Ids identify which pending transaction the answer completes.
            return await eft.VerifyAsync(Term(1), asked.Ids);
        }

        [Fact]
        public async Task PurchaseRefundVoidAndDecline()
        {
            var eft = await Eft("IL1");
            var asked = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(42.50m), TransactionId = "P1" });
            Assert.Equal(AuthorizationStatus.WaitingAdditionalInput, asked.AuthorizationStatus);
            // Single requires exactly one credit-term question among the verification items, and
            // its accepted values must include both 1 and 8.
            var terms = asked.VerificationInfo.Single(v => v.VerificationType == VerificationType.LocalTransactionType);
            Assert.Contains(terms.AcceptedValues, a => a.Value == 1);
            Assert.Contains(terms.AcceptedValues, a => a.Value == 8);

            var purchase = await eft.VerifyAsync(Term(1), asked.Ids);
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.False(string.IsNullOrEmpty(purchase.Ids.EFTTransactionId));
            // The authorization code comes back in AdditionalData and must be exactly six digits.
            Assert.Matches("^[0-9]{6}$", purchase.AdditionalData.Single(d => d.Key == "AUTH_CODE").Value);
            Assert.Contains(purchase.CustomerReceipt.Lines, l => l.Line == "Amount: 42.50 ILS");

            var refund = await Regular(eft, eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(10m), TransactionId = "R1" }));
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(10m, refund.AmountBreakdown.TotalAmount);

            // The void points at the purchase by its EFT id, goes through the same credit-term
            // step, and gets an EFT id of its own.
            var voided = await Regular(eft, eft.VoidAsync(new VoidRequest
            {
                AmountBreakdown = Amount(42.50m), TransactionId = "V1",
                OriginalIds = new TransactionIdentification { EFTTransactionId = purchase.Ids.EFTTransactionId }
            }));
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.NotEqual(purchase.Ids.EFTTransactionId, voided.Ids.EFTTransactionId);

            // The 1500.00 decline appears only after the term is answered; discovery itself still
            // returns WaitingAdditionalInput.
            var declined = await Regular(eft, eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(1500m), TransactionId = "P2" }));
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal("Declined", declined.EftMessage);
        }

        [Fact]
        public async Task InstallmentPurchaseAskedForItsPlan()
        {
            var eft = await Eft("IL2");
            var asked = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(100.50m), TransactionId = "P3" });
            // Term 8 does not authorize: it returns a second question asking for the number of
            // installments.
            var plan = await eft.VerifyAsync(Term(8), asked.Ids);
            Assert.Equal(AuthorizationStatus.WaitingAdditionalInput, plan.AuthorizationStatus);
            Assert.Contains(plan.VerificationInfo, v => v.VerificationType == VerificationType.NumberOfInstallments);

            // The three answers must add up to the total: 34.50 first plus two further
            // installments of 33.00 gives 100.50.
            var purchase = await eft.VerifyAsync(new List<Verification>
            {
                new Verification { VerificationType = VerificationType.NumberOfInstallments, Value = 3 },
                new Verification { VerificationType = VerificationType.AmountFirstInstallment, Value = 34.50m },
                new Verification { VerificationType = VerificationType.AmountAccumulatingInstallments, Value = 33m },
            }, asked.Ids);
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(100.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal(TenderType.Installments, purchase.TenderType);
        }

        [Fact]
        public async Task LastTransactionAndZReport()
        {
            var eft = await Eft("IL3");
            var purchase = await Regular(eft, eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(7.25m), TransactionId = "P4" }));
            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(AuthorizationStatus.Approved, last.AuthorizationStatus);
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.Equal(7.25m, last.AmountBreakdown.TotalAmount);
            // The raw data of the last transaction contains the same EFT id as the purchase.
            Assert.Contains(purchase.Ids.EFTTransactionId, await eft.GetLastRawTransactionDataAsync());

            var report = await eft.ZReportAsync();
            // The Z report lists the terminal and its charge totals; X reports are not offered and
            // throw.
            Assert.Contains(report.Receipt.Lines, l => l.Line == "Terminal SHVA0001");
            Assert.Contains(report.Receipt.Lines, l => l.Line.StartsWith("CHARGES "));
            await Assert.ThrowsAsync<EFTException>(() => eft.XReportAsync());
        }

        [Fact]
        public async Task CardDataSignatureReaderPropertiesCancelAndBalance()
        {
            var eft = await Eft("IL4");
            // Card details are read without a purchase; the masked PAN and balance come back as
            // key-value pairs.
            var card = await eft.GetCardDetails(new Notification());
            Assert.Equal("458045******1234", card.KeyValuePairs["MASKED_PAN"]);
            Assert.Equal("2500.00", card.KeyValuePairs["BALANCE"]);

            var signature = await eft.SignatureCapture("Sign here");
            // The signature data is Base64; decoded as UTF-8 it is "SIG:" followed by the prompt
            // text.
            Assert.Equal("SIG:Sign here", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(signature.SignatureData)));

            // The card reader is reached through the accessory, not through the EFT object.
            var read = await ((IReader)_eam).ReadAsync(new ReaderRequest { ReadType = ReadType.MsrRead, DisplayText = "Swipe" });
            Assert.StartsWith("4580451234561234=", read.Data);

            Assert.Equal("1", (await ((IProperties)_eam).GetPropertiesAsync())[EAMProperties.SoftwareVersion]);
            await eft.CancelAsync();
            // The gift card service is cast to its concrete type to reach BalanceInquiryAsync.
            Assert.NotNull(await ((MelveDex.Plugin.Ixdara.Israel.Standard.GiftCard)eft.GetGiftCardService()).BalanceInquiryAsync(new GiftCardRequest()));
            // The session opened by Eft is finished last, after the cancel.
            Assert.Equal(SessionResponse.OK, await eft.FinishSessionAsync());
        }
    }
}
