/*
 * Runs the LorsaDex PAX RequestHandler directly against a Python HTTP host script, started per
 * test instance with the login, password and application id it will accept. Settings builds a
 * SettingsService by hand with the keys the handler reads and points them at the host; Handler
 * wraps that in an EAManagement and a RequestHandler. Tests either call LoginAsync and pass the
 * resulting Login into purchase, refund and void calls, or pass null and let the handler log in
 * itself. The tests check the raw response fields: amounts in cents, states as strings and
 * receipts as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using Xunit;
using LorsaDex = MelveDex.Plugin.LorsaDex.PAX;
using DataType = MelveDex.Domain.ExternalAccessoryManagement.DataType;

namespace HWST.Tests
{
    /// <summary>
    /// The LorsaDex PAX plug-in (039), a fragment: it has its RequestHandler (login, JWT refresh, transactions with state
    /// polling, reversal) but no EAManagement/EFT, so the factory does not create it and these tests drive its
    /// RequestHandler, with the settings it reads, against its stand-in cloud service over HTTP: purchases and refunds
    /// over 1000.00 are declined, the rest approved.
    /// </summary>
    [Collection("HWST")]
    public class PluginLorsaDexTests : IDisposable
    {
        /// <summary>
        /// Kept so the constructor can resolve the host script's path.
        /// </summary>
        private readonly HardwareStationFixture _hwst;
        private readonly Process _host;
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginLorsaDexTests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            // The host accepts only these credentials, the same ones Settings writes, so login
            // succeeds until a test changes the password.
            _host = Process.Start(new ProcessStartInfo("python3",
                $"{_hwst.RepositoryFile("stubs/LorsaDexHost/lorsadex_host.py")} --port {_port} --login pos-user --password pos-password --application melvedex-pos")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("ready", _host.StandardOutput.ReadLine());
        }

        public void Dispose() => _host.Kill();

        /// <summary>
        /// The settings that the plug-in reads (it declares none, having no Settings of its own), pointed at the stand-in.
        /// </summary>
        private ISettingsService Settings(string id)
        {
            // The name is built from the plug-in's prefix and the test's id, so each test gets its
            // own settings.
            var settings = new SettingsService("MelveDex.Plugin.LorsaDex.PAX-" + id);
            foreach (var key in new[] { SettingType.Endpoint, SettingType.AuthenticatingEndpoint, SettingType.TerminalGuid,
                         SettingType.ApplicationId, SettingType.Username, SettingType.Password })
                settings.AddSetting(new Setting(key, key.ToString(), "", DataType.String, SettingsService.ValidateString));
            // The response timeout is an int, 30 by default, checked by ValidateTimeout.
            settings.AddSetting(new Setting(SettingType.ResponseTimeout, "Seconds", 30, DataType.Int, SettingsService.ValidateTimeout));
            // Login goes to /auth and transactions to /pax/v1 on the same host and port.
            settings.UpdateValue(SettingType.AuthenticatingEndpoint, $"http://127.0.0.1:{_port}/auth");
            settings.UpdateValue(SettingType.Endpoint, $"http://127.0.0.1:{_port}/pax/v1");
            settings.UpdateValue(SettingType.TerminalGuid, Guid.NewGuid().ToString());
            settings.UpdateValue(SettingType.ApplicationId, "melvedex-pos");
            settings.UpdateValue(SettingType.Username, "pos-user");
            settings.UpdateValue(SettingType.Password, "pos-password");
            return settings;
        }

        private static LorsaDex.RequestHandler Handler(ISettingsService settings) =>
            new LorsaDex.RequestHandler(new LorsaDex.EAManagement(settings));

        private static PurchaseRequest Purchase(decimal total, string id) => new PurchaseRequest
        {
            AmountBreakdown = new AmountBreakdown { TotalAmount = total, CurrencyCode = CurrencyCode.EUR }, TransactionId = id
        };

        /// <summary>
        /// The original id is a string that may be null, numeric or not numeric, as the refund test
        /// uses all three; the tip defaults to 0.
        /// </summary>
        private static RefundRequest Refund(decimal total, string id, string original, decimal tip = 0) => new RefundRequest
        {
            AmountBreakdown = new AmountBreakdown { TotalAmount = total, TipAmount = tip, CurrencyCode = CurrencyCode.EUR },
            TransactionId = id, OriginalIds = new TransactionIdentification { EFTTransactionId = original }
        };

        [Fact]
        public async Task LoginGivesTheTokensAndTheConnectionStatus()
        {
            // The program can't create this plug-in: it has no EAManagement of its own.
            var none = Assert.Throws<EAException>(() => new PluginFactory().GetEAM(ExternalAccessoryType.LorsaDexPAX, "LD"));
            // The factory refuses LorsaDexPAX with NotSupported.
            Assert.Equal(EAException.EAErrorCode.NotSupported, none.ErrorCode);

            var settings = Settings("LD-LOGIN");
            var eam = new LorsaDex.EAManagement(settings);
            var statuses = new List<ConnectionStatus>();
            eam.ConnectionStatusChanged += status => statuses.Add(status);

            var login = await new LorsaDex.RequestHandler(eam).LoginAsync();
            // The token has three dot-separated segments, the shape of a JWT.
            Assert.Matches(@"^[\w-]+\.[\w-]+\.[\w-]+$", login.token);
            Assert.False(string.IsNullOrEmpty(login.refreshToken));

            settings.UpdateValue(SettingType.Password, "wrong");
            var refused = await Assert.ThrowsAsync<EAException>(() => new LorsaDex.RequestHandler(eam).LoginAsync());
            // A wrong password is a ConnectionError. The successful login raised Connected and
            // this failure raised Disconnected.
            Assert.Equal(EAException.EAErrorCode.ConnectionError, refused.ErrorCode);
            Assert.Equal(new[] { ConnectionStatus.Connected, ConnectionStatus.Disconnected }, statuses.ToArray());

            // Missing credentials or endpoints are a configuration error, before anything goes to the host.
            settings.UpdateValue(SettingType.Password, "");
            var noPassword = await Assert.ThrowsAsync<EAException>(() => new LorsaDex.RequestHandler(eam).LoginAsync());
            Assert.Equal(EAException.EAErrorCode.EAConfiguration, noPassword.ErrorCode);
            settings.UpdateValue(SettingType.Password, "pos-password");
            settings.UpdateValue(SettingType.Endpoint, "");
            var noEndpoint = await Assert.ThrowsAsync<EAException>(() => new LorsaDex.RequestHandler(eam).LoginAsync());
            Assert.Equal(EAException.EAErrorCode.EAConfiguration, noEndpoint.ErrorCode);
            // The count is still 2, so configuration errors raise no status event.
            Assert.Equal(2, statuses.Count);
        }

        [Fact]
        public async Task PurchaseIsApprovedAfterPollingWithItsReceipts()
        {
            var handler = Handler(Settings("LD-PURCHASE"));
            // The login passed is null and the purchase still succeeds, so the handler logs in on
            // its own.
            var purchase = await handler.StartPurchaseTransactionAsync(Purchase(52.50m, "P1"), null);
            var details = purchase.transactionDetails;
            Assert.Equal("Approved", details.state);
            Assert.Equal(0, purchase.code);
            Assert.Equal("payment", details.transactionType);
            // 52.50 EUR is sent and returned as 5250 cents.
            Assert.Equal(5250, details.totalAmount);
            Assert.Equal(5250, details.requestAmount);
            Assert.Equal("EUR", details.currency);
            Assert.Equal("P1", details.posTransactionId);
            Assert.Equal("cashierId", details.cashierId);
            // The auth code is six digits, and the receipt prints it on a padded AUTH CODE line.
            Assert.Matches("^[0-9]{6}$", details.authCode);
            Assert.Contains("CUSTOMER COPY", details.cardHolderReceipt);
            Assert.Contains("MERCHANT COPY", details.cardAcceptorReceipt);
            Assert.Contains("EUR 52.50", details.cardHolderReceipt);
            Assert.Contains("AUTH CODE                 " + details.authCode, details.cardHolderReceipt);

            // A transaction has an id of its own.
            var second = await handler.StartPurchaseTransactionAsync(Purchase(1m, "P2"), null);
            Assert.NotEqual(details.transactionId, second.transactionDetails.transactionId);
            // 1.00 EUR is 100 cents.
            Assert.Equal(100, second.transactionDetails.totalAmount);
        }

        [Fact]
        public async Task PurchaseOver1000IsDeclinedAndABusyTerminalRefusesAnother()
        {
            var handler = Handler(Settings("LD-DECLINE"));
            var login = await handler.LoginAsync();
            var declined = await handler.StartPurchaseTransactionAsync(Purchase(1500m, "P3"), login);
            Assert.Equal("Declined", declined.transactionDetails.state);
            // 1500.00 is 150000 cents and over the limit, so the decline carries no auth code.
            Assert.Equal(150000, declined.transactionDetails.totalAmount);
            Assert.Null(declined.transactionDetails.authCode);
            Assert.Contains("DECLINED", declined.transactionDetails.cardHolderReceipt);

            // While the terminal has one transaction, it takes no other.
            var first = handler.StartPurchaseTransactionAsync(Purchase(10m, "P4"), login);
            await Task.Delay(200);
            var busy = await Assert.ThrowsAsync<EAException>(() => handler.StartPurchaseTransactionAsync(Purchase(20m, "P5"), login));
            Assert.Equal(EAException.EAErrorCode.DeviceBusy, busy.ErrorCode);
            // The busy refusal does not disturb the first transaction, which still ends Approved.
            Assert.Equal("Approved", (await first).transactionDetails.state);
        }

        [Fact]
        public async Task RefundsReferencedAndUnreferenced()
        {
            var handler = Handler(Settings("LD-REFUND"));
            var login = await handler.LoginAsync();
            var purchase = await handler.StartPurchaseTransactionAsync(Purchase(40m, "P6"), login);
            // transactionId is an int, and the refund request carries it as a string.
            string id = purchase.transactionDetails.transactionId.ToString();

            // The tip is taken out of the requested amount.
            var refund = await handler.StartRefundTransactionAsync(Refund(12m, "R1", id, tip: 2m), login);
            Assert.Equal("Approved", refund.transactionDetails.state);
            Assert.Equal("refund", refund.transactionDetails.transactionType);
            Assert.Equal(1200, refund.transactionDetails.totalAmount);
            // The total is 12.00 (1200); less the 2.00 tip, the requested amount is 10.00 (1000).
            Assert.Equal(1000, refund.transactionDetails.requestAmount);
            Assert.Equal("R1", refund.transactionDetails.posTransactionId);
            Assert.NotEqual(purchase.transactionDetails.transactionId, refund.transactionDetails.transactionId);
            Assert.Contains("REFUND", refund.transactionDetails.cardHolderReceipt);

            // No more than what is left of the purchase, and only of a purchase the terminal knows.
            var exceeded = await Assert.ThrowsAsync<EFTException>(() => handler.StartRefundTransactionAsync(Refund(30m, "R2", id), login));
            // Another 30.00 on top of the 12.00 already refunded would exceed the 40.00 purchase.
            Assert.Equal(EFTException.EFTErrorCode.ProcessingRequestFailed, exceeded.ErrorCode);
            var unknown = await Assert.ThrowsAsync<EFTException>(() => handler.StartRefundTransactionAsync(Refund(5m, "R3", "999999"), login));
            // A numeric id the host does not know is an InvalidTransactionReference.
            Assert.Equal(EFTException.EFTErrorCode.InvalidTransactionReference, unknown.ErrorCode);
            var notANumber = await Assert.ThrowsAsync<EFTArgumentException>(() => handler.StartRefundTransactionAsync(Refund(5m, "R4", "abc"), login));
            // An id that is not a number is refused as EFTArgumentException with InvalidRequest.
            Assert.Equal(EFTException.EFTErrorCode.InvalidRequest, notANumber.ErrorCode);

            // Without the original it is an unreferenced refund; over 1000.00 it is declined.
            var standalone = await handler.StartRefundTransactionAsync(Refund(7.25m, "R5", null), login);
            Assert.Equal("Approved", standalone.transactionDetails.state);
            // 7.25 is 725 cents.
            Assert.Equal(725, standalone.transactionDetails.totalAmount);
            var declined = await handler.StartRefundTransactionAsync(Refund(1200m, "R6", null), login);
            Assert.Equal("Declined", declined.transactionDetails.state);
        }

        [Fact]
        public async Task VoidReversesAnApprovedPurchase()
        {
            var handler = Handler(Settings("LD-VOID"));
            var login = await handler.LoginAsync();
            var purchase = await handler.StartPurchaseTransactionAsync(Purchase(25m, "P7"), login);
            // Kept as an int for PollAndGetResponseAsync and turned into a string for the void's
            // OriginalIds.
            int id = purchase.transactionDetails.transactionId;
            var voidRequest = new VoidRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 25m }, TransactionId = "V1",
                OriginalIds = new TransactionIdentification { EFTTransactionId = id.ToString() }
            };

            var reversed = await handler.StartVoidTransactionAsync(voidRequest, login);
            // The void returns the raw HTTP response, not a parsed result.
            Assert.Equal(HttpStatusCode.OK, reversed.StatusCode);
            Assert.Contains("\"Reversed\"", reversed.Content);
            // Polling the original id shows the purchase's state has become Reversed.
            Assert.Equal("Reversed", (await handler.PollAndGetResponseAsync(id, login)).transactionDetails.state);

            // The raw answer is the caller's to judge: a second reversal is refused.
            var again = await handler.StartVoidTransactionAsync(voidRequest, login);
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            // The second reversal is a 400 whose body carries code 62.
            Assert.Contains("\"code\": 62", again.Content);
        }

        [Fact]
        public async Task AStaleTokenIsRefreshedOnce()
        {
            var handler = Handler(Settings("LD-TOKEN"));
            var login = await handler.LoginAsync();

            // The host refuses the token (401); the handler refreshes it and sends the request again.
            var stale = new LorsaDex.Responses.Login { token = "stale", refreshToken = login.refreshToken };
            var purchase = await handler.StartPurchaseTransactionAsync(Purchase(3m, "P8"), stale);
            Assert.Equal("Approved", purchase.transactionDetails.state);

            // A refresh token is good once.
            var used = await Assert.ThrowsAsync<EAException>(() => handler.StartPurchaseTransactionAsync(Purchase(3m, "P9"), stale));
            // The stale Login still holds the refresh token already spent on the first refresh, so
            // the second refresh fails with ConnectionError.
            Assert.Equal(EAException.EAErrorCode.ConnectionError, used.ErrorCode);
        }
    }
}
