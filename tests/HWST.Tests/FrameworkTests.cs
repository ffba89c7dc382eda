/*
 * Unit checks of the payment framework under the payment plug-ins: settings that persist and are
 * validated, a key-value store, validation of transaction responses, the plug-in factory and
 * currency lookup. Each test that stores data uses a store name of its own, so persisted values
 * never carry over between tests.
 */
using System;
using System.IO;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using Xunit;
using DataType = MelveDex.Domain.ExternalAccessoryManagement.DataType;

namespace HWST.Tests
{
    /// <summary>The rules of the payment framework that the payment plug-ins rest on.</summary>
    [Collection("HWST")]
    public class FrameworkTests
    {
        /// <summary>
        /// A random store name, so each test starts with an empty store.
        /// </summary>
        private static string Store() => "tests-" + Guid.NewGuid().ToString("N");

        private static SettingsService PortSettings(string store)
        {
            var settings = new SettingsService(store);
            // The port setting starts at 8080, and every new value is checked by ValidatePort.
            settings.AddSetting(new Setting(SettingType.MainPort, "Port", 8080, DataType.Int, SettingsService.ValidatePort));
            // The release date setting is built with three flags; the test below expects any
            // update to it to be refused.
            settings.AddSetting(new Setting(SettingType.ReleaseDate, "Release date", new DateTime(2019, 5, 28), DataType.DateTime, SettingsService.ValidateDate, true, false, true));
            return settings;
        }

        [Fact]
        public void ChangedSettingIsKeptAcrossRestartsAndCheckedByItsRule()
        {
            string store = Store();
            var settings = PortSettings(store);
            Assert.Equal(8080, settings.GetValueInt(SettingType.MainPort));
            settings.UpdateValue(SettingType.MainPort, "9100");
            // A new service on the same store reads 9100, so the update was saved and not only
            // held in memory.
            Assert.Equal(9100, PortSettings(store).GetValueInt(SettingType.MainPort));

            // The value 70000 is above the highest TCP port, 65535, and is expected to be refused
            // with InvalidSetting.
            var refused = Assert.Throws<EAException>(() => settings.UpdateValue(SettingType.MainPort, "70000"));
            Assert.Equal(EAException.EAErrorCode.InvalidSetting, refused.ErrorCode);
            Assert.Throws<EAException>(() => settings.UpdateValue(SettingType.ReleaseDate, "2020-01-01"));
            // IP was never added to this service, so reading it throws.
            Assert.Throws<EAException>(() => settings.GetValueString(SettingType.IP));
            // The version setting was not added here either, yet it is expected to equal
            // SettingsService.Version.
            Assert.Equal(SettingsService.Version, settings.GetValueString(SettingType.MelveDexVersion));
        }

        [Fact]
        public void StoredValuesOutlastTheirService()
        {
            string store = Store();
            // The value is stored as the string "41" and read back by a second service as the
            // integer 41.
            Assert.True(new KeyValueStoreService(store).AddOrUpdateString("ReceiptId", "41"));
            var again = new KeyValueStoreService(store);
            Assert.Equal(41, again.GetInt("ReceiptId"));
            // A key that was never stored gives the supplied default.
            Assert.Equal("none", again.GetString("Token", "none"));
        }

        [Fact]
        public void ApprovedResponseNeedsItsTerminalIdAndAmount()
        {
            var response = new TransactionResponse { AuthorizationStatus = AuthorizationStatus.Authorized, TransactionType = TransactionType.Sale };
            response.AmountBreakdown.TotalAmount = 10m;
            // An authorized response is refused while its EFT transaction id is missing.
            Assert.Throws<EFTException>(() => TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Purchase, null, new Logger()));
            response.Ids.EFTTransactionId = "A1";
            // With the id set, the response passes, and its type Sale is rewritten to Purchase,
            // the type it was checked against.
            TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Purchase, null, new Logger());
            Assert.Equal(TransactionType.Purchase, response.TransactionType);

            var declined = new TransactionResponse { AuthorizationStatus = AuthorizationStatus.Declined, TransactionType = TransactionType.Refund };
            // A declined response passes with neither an id nor an amount.
            TransactionResponseValidationService.ValidateTransactionResponse(declined, TransactionType.Refund, null, new Logger());
        }

        [Fact]
        public async System.Threading.Tasks.Task FactoryCreatesThePluginOfAPaymentProvider()
        {
            var factory = new PluginFactory();
            // The factory is expected to return the LanleNia plug-in class for that type.
            Assert.IsType<MelveDex.Plugin.LanleNia.Standard.EAManagement>(factory.GetEAM(ExternalAccessoryType.LanleNia, "F1"));
            var none = factory.GetEAM(ExternalAccessoryType.None, "F2");
            Assert.Contains(none.GetSettingsService().GetAllSettings(), s => s.Key == SettingType.MelveDexVersion);
            // Under type None, the settings include the version, but a purchase throws
            // EFTException.
            await Assert.ThrowsAsync<EFTException>(() => ((IPED)none.GetEFT()).PurchaseAsync(new PurchaseRequest()));
            // An accessory type the factory has no plug-in for is refused with NotSupported.
            Assert.Equal(EAException.EAErrorCode.NotSupported, Assert.Throws<EAException>(() => factory.GetEAM(ExternalAccessoryType.Adyen, "F3")).ErrorCode);
        }

        [Fact]
        public void CurrencyIsReadFromItsAlphabeticOrNumericCode()
        {
            // Codes are matched without regard to case, and the ISO 4217 numeric code 978 gives
            // EUR. An unknown code gives Unknown instead of throwing.
            Assert.Equal(CurrencyCode.ISK, CurrencyCodeService.Instance.GetCurrencyCode("isk"));
            Assert.Equal(CurrencyCode.EUR, CurrencyCodeService.Instance.GetCurrencyCode("978"));
            Assert.Equal(CurrencyCode.Unknown, CurrencyCodeService.Instance.GetCurrencyCode("XYZ"));
        }
    }
}
