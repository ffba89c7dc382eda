using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using Xunit;
using Nets = MelveDex.Plugin.Nets.Standard;

namespace HWST.Tests
{
    /// <summary>
    /// The Nets Standard (PSAM) plug-in (035), a fragment: its DAL, which drives the vendor's COM bridge, is missing and
    /// the bridge's exchange is nowhere in the code, so the factory does not create it. These tests drive its own
    /// EAManagement and EFT: the checks the EFT makes before the terminal, the jobs it refuses itself, and the
    /// NotSupported answer of every terminal job while no bridge is there.
    /// </summary>
    [Collection("HWST")]
    public class PluginNetsTests
    {
        public PluginNetsTests(HardwareStationFixture hwst) { }

        private static Nets.EAManagement Eam() => new Nets.EAManagement(Guid.NewGuid().ToString("N"));

        private static AmountBreakdown Amount(decimal total, CurrencyCode currency = CurrencyCode.DKK) =>
            new AmountBreakdown { TotalAmount = total, CurrencyCode = currency };

        [Fact]
        public async Task Purchase_refund_and_void_check_their_requests_before_the_terminal()
        {
            var eft = (Nets.EFT)Eam().GetEFT();

            var negative = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(-1m), TransactionId = "N1" }));
            Assert.Equal(ParamName.Amount, negative.ParamName);
            var tooLarge = await Assert.ThrowsAsync<EFTArgumentException>(() => ((IOfflineEFT)eft).PurchaseOfflineAsync(new PurchaseRequest { AmountBreakdown = Amount(21474836m), TransactionId = "N2" }));
            Assert.Equal(ParamName.Amount, tooLarge.ParamName);
            var noCurrency = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(10m, CurrencyCode.XXX), TransactionId = "N3" }));
            Assert.Equal(ParamName.CurrencyCode, noCurrency.ParamName);
            var noId = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.VoidAsync(new VoidRequest { AmountBreakdown = Amount(10m), TransactionId = "" }));
            Assert.Equal(ParamName.TransactionId, noId.ParamName);
        }

        [Fact]
        public async Task Verification_checks_the_voice_authorisation_number_and_type()
        {
            var eft = (Nets.EFT)Eam().GetEFT();

            var missing = await Assert.ThrowsAsync<EFTException>(() => eft.ConfirmVoiceAuthenticationAsync(""));
            Assert.Equal(EFTException.EFTErrorCode.AuthorisationNumberMissing, missing.ErrorCode);
            var tooLong = await Assert.ThrowsAsync<EFTException>(() => eft.VerifyAsync(new List<Verification> { new Verification { VerificationType = VerificationType.VoiceAuthorisation, Value = "1234567" } }, null));
            Assert.Equal(EFTException.EFTErrorCode.InvalidArgument, tooLong.ErrorCode);
            var cardData = await Assert.ThrowsAsync<EFTException>(() => eft.VerifyAsync(new List<Verification> { new Verification { VerificationType = VerificationType.CardData, Value = true } }, null));
            Assert.Equal(EFTException.EFTErrorCode.NotSupported, cardData.ErrorCode);
            var none = await Assert.ThrowsAsync<EFTException>(() => eft.VerifyAsync(new List<Verification>(), null));
            Assert.Equal(EFTException.EFTErrorCode.InvalidArgument, none.ErrorCode);
        }

        [Fact]
        public async Task X_report_and_properties_are_refused_and_other_properties_ignored()
        {
            var eam = Eam();

            var x = await Assert.ThrowsAsync<EFTException>(() => ((Nets.EFT)eam.GetEFT()).XReportAsync());
            Assert.Equal(EFTException.EFTErrorCode.NotSupported, x.ErrorCode);
            var properties = Assert.IsType<EAException>(Record.Exception(() => { eam.GetPropertiesAsync(); }));
            Assert.Equal(EAException.EAErrorCode.EAMFunctionNotSupported, properties.ErrorCode);
            await eam.SetPropertyAsync(EAMProperties.EftTerminalModel, "PSAM");
        }
    }
}
