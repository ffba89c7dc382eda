/*
 * Drives a forecourt controller through ForecourtHub. The constructor registers one forecourt
 * device per test run, directly on the in-process hardware station, with an environment variable
 * pointing the controller library at the data folder's "pss" folder. Customer actions are lines
 * appended to an input file in that folder. A Client opens its own hub connection and queues the
 * pump-status, new-transaction and transaction-change events of this forecourt. Its Wait consumes
 * that queue in arrival order until the wanted event shows up. Tests invoke pump and transaction
 * operations and assert on the events and on the forecourt snapshot. Tests that leave transactions
 * behind end with ClearAll, so pumps start later tests without stored transactions.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos.Forecourt_Objects;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The forecourt controller PSS5000 (011) through ForecourtHub, over the stand-in controller library (stubs/PSSForecourtLib):
    /// 3 grades and 4 pumps; the customers lift and hang up nozzles through the lines of its input file.
    /// </summary>
    [Collection("HWST")]
    public class PSS5000Tests
    {
        /// <summary>
        /// The forecourt id is used both to create the device and to filter incoming events, since
        /// events of other forecourts carry a different first argument.
        /// </summary>
        private const string Id = "PSS1";
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so the constructor runs once
        /// per test. The static flag, checked and set under this lock, limits device creation to
        /// the first construction in the process.
        /// </summary>
        private static readonly object Created = new object();
        private static bool _created;
        private readonly HardwareStationFixture _hwst;

        public PSS5000Tests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            lock (Created)
            {
                if (_created) return;
                // Set before CreateDevice, and pointing at the same "pss" folder that Customer
                // writes into.
                Environment.SetEnvironmentVariable("PSS_FORECOURT_DIR", Path.Combine(_hwst.DataFolder, "pss"));
                // A DLL built into the repository's .install folder is preferred; if it does not
                // exist, the absolute install path is used instead.
                string dll = _hwst.RepositoryFile(".install/PSS5000.dll");
                // The device is created on the HardwareStation singleton in this process rather
                // than through a hub call.
                HardwareStation.Instance.DeviceService.CreateDevice(new ForecourtConfig
                {
                    DeviceID = Id, DeviceName = Id, HardwareStationId = "12",
                    DeviceImplDLL = File.Exists(dll) ? dll : "/MelriVik/LSHardwareStation/Devices/LSForecourt/PSS5000.dll",
                    DeviceImplType = "MelriVik.NAV.Opos.PSS5000"
                });
                // Set only after CreateDevice returns, so if creation throws, the flag stays false
                // and the next test's constructor tries again.
                _created = true;
            }
        }

        /// <summary>A customer at the forecourt: "lift 1", "hang 1".</summary>
        private void Customer(string line) =>
            File.AppendAllText(Path.Combine(_hwst.DataFolder, "pss", "127.0.0.1.in"), line + "\n");

        /// <summary>
        /// Each test owns one Client: a dedicated ForecourtHub connection plus its own event queue,
        /// released together by Dispose.
        /// </summary>
        private sealed class Client : IDisposable
        {
            public readonly HubConnection Connection;
            public readonly IHubProxy Hub;
            /// <summary>
            /// Each entry pairs the client-side event name with its payload, so Wait can match on
            /// both.
            /// </summary>
            public readonly BlockingCollection<(string Name, JObject Event)> Events = new BlockingCollection<(string, JObject)>();

            public Client(HardwareStationFixture hwst)
            {
                Connection = hwst.Connect("ForecourtHub", out Hub);
                // C# gives each foreach iteration a fresh name variable, so every handler records
                // its own event name. Handlers drop events whose forecourt id is not "PSS1".
                foreach (var name in new[] { "pumpStatusChangeEvent", "newTransactionEvent", "transactionChangeEvent" })
                    Hub.On<string, JObject>(name, (forecourtId, e) => { if (forecourtId == Id) Events.Add((name, e)); });
            }

            /// <summary>Waits for the event that matches, passing over the others.</summary>
            public JObject Wait(string name, Func<JObject, bool> match, int seconds = 15)
            {
                // An absolute deadline: the remaining time is recomputed on every pass, so skipped
                // events do not extend the total wait beyond the given seconds.
                var until = DateTime.Now.AddSeconds(seconds);
                // The remaining time is clamped to zero because BlockingCollection.TryTake throws
                // on a negative timeout other than -1 ms. Events that do not match are taken off
                // the queue and discarded, so a later Wait cannot find them.
                while (Events.TryTake(out var e, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
                    if (e.Name == name && match(e.Event)) return e.Event;
                // Reached when TryTake returns false, that is, when nothing more arrived before
                // the deadline.
                throw new TimeoutException("No " + name + " came");
            }

            /// <summary>
            /// Matches both pump and state. For example, Pump(1, "Fuelling") skips pump 1's
            /// "Starting" event and any events of other pumps.
            /// </summary>
            public JObject Pump(int id, string state) => Wait("pumpStatusChangeEvent", e => (int)e["PumpId"] == id && (string)e["State"] == state);

            public async Task<Forecourt> Forecourt()
            {
                // The controller sends its configuration shortly after the logon that the first call starts.
                for (int i = 0; ; i++)
                {
                    // Polls up to 51 times, 200 ms apart (about ten seconds), until four fuelling
                    // points are known. After the last try it returns whatever it has, so the
                    // caller's assertions fail instead of the loop running on.
                    var forecourt = await Hub.Invoke<Forecourt>("GetForecourt", Id);
                    if (forecourt.FuellingPoints.Count == 4 || i == 50) return forecourt;
                    await Task.Delay(200);
                }
            }

            public void Dispose() => Connection.Dispose();
        }

        [Fact]
        public async Task ConnectingReadsThePumpsAndGrades()
        {
            using (var client = new Client(_hwst))
            {
                var forecourt = await client.Forecourt();
                // Ids are sorted before comparison, so the order the controller lists them in does
                // not matter; grades are sorted by id before their names are compared.
                Assert.Equal(new[] { 1, 2, 3, 4 }, forecourt.FuellingPoints.Select(p => p.Id).OrderBy(i => i));
                Assert.Equal(new[] { "Unleaded 95", "Super 98", "Diesel" }, forecourt.Grades.OrderBy(g => g.Id).Select(g => g.Name));
                // Pump 3 offers grades 1 and 3, compared in the order the snapshot gives them.
                Assert.Equal(new[] { 1, 3 }, forecourt.FuellingPoints.Single(p => p.Id == 3).Grades.Select(g => g.Id));
                Assert.Equal(1.799m, forecourt.FuellingPoints.Single(p => p.Id == 1).Grades.Single(g => g.Id == 1).Price);
                var pump = forecourt.FuellingPoints.Single(p => p.Id == 4);
                Assert.True(pump.PrepayAvailable);
                Assert.Contains(FuellingPointOperation.Authorize, pump.AvailableOperations);
                Assert.Contains(FuellingPointSubstate.IsOnline, pump.SubStates);
            }
        }

        [Fact]
        public async Task AnAuthorizedPumpFuelsAndItsTransactionIsLockedUnlockedAndCleared()
        {
            using (var client = new Client(_hwst))
            {
                await client.Forecourt();
                // The arguments are forecourt id, pump id and the POS id "7"; the same POS id is
                // used for every later pump and transaction call.
                await client.Hub.Invoke("FpAuthorize", Id, 1, "7");
                Assert.Contains("Start", client.Pump(1, "PreAuthorized")["AvailableOperations"].Select(o => (string)o));
                // Lifting the nozzle on an authorized pump must produce "Starting" and then
                // "Fuelling", waited for in that order.
                Customer("lift 1");
                client.Pump(1, "Starting");
                client.Pump(1, "Fuelling");
                // Leaving the nozzle lifted for a second lets volume build up, which the later
                // check Volume > 0 relies on.
                await Task.Delay(1000);
                Customer("hang 1");
                client.Pump(1, "Idle");
                var t = (JObject)client.Wait("newTransactionEvent", e => (int)e["FpTransaction"]["FuellingPointId"] == 1)["FpTransaction"];
                Assert.Equal(1.799m, (decimal)t["Price"]);
                Assert.True((decimal)t["Volume"] > 0);
                // The amount is the volume times the 1.799 price, rounded to two decimals: 2.000 ×
                // 1.799 = 3.598, reported as 3.60.
                Assert.Equal(Math.Round((decimal)t["Volume"] * 1.799m, 2), (decimal)t["Amount"]);
                Assert.Equal("Normal", (string)t["TransactionType"]);
                // TransSeqId names the transaction in every later lock, unlock and clear call and
                // in the change events.
                int seq = (int)t["TransSeqId"];
                Assert.Contains((await client.Forecourt()).FuellingPoints.Single(p => p.Id == 1).Transactions, x => x.TransSeqId == seq);

                // The transaction is locked again before TransactionClear, so the clear is only
                // ever issued on a locked transaction, as ClearAll also does.
                await client.Hub.Invoke("TransactionLock", Id, 1, seq, "7");
                var change = client.Wait("transactionChangeEvent", e => (int)e["TransSeqId"] == seq);
                Assert.Equal(("Lock", "7"), ((string)change["Operation"], (string)change["PosId"]));
                await client.Hub.Invoke("TransactionUnlock", Id, 1, seq, "7");
                Assert.Equal("Unlock", (string)client.Wait("transactionChangeEvent", e => (int)e["TransSeqId"] == seq)["Operation"]);
                await client.Hub.Invoke("TransactionLock", Id, 1, seq, "7");
                client.Wait("transactionChangeEvent", e => (int)e["TransSeqId"] == seq);
                await client.Hub.Invoke("TransactionClear", Id, 1, seq, "7");
                Assert.Equal("Delete", (string)client.Wait("transactionChangeEvent", e => (int)e["TransSeqId"] == seq)["Operation"]);
                // After the "Delete" change, pump 1 holds no stored transactions at all.
                Assert.Empty((await client.Forecourt()).FuellingPoints.Single(p => p.Id == 1).Transactions);
            }
        }

        [Fact]
        public async Task PresetsStopTheFuellingAtTheirLimit()
        {
            using (var client = new Client(_hwst))
            {
                await client.Forecourt();
                // A money preset of 5.00 on pump 2; the PreAuthorized event carries the preset
                // back.
                await client.Hub.Invoke("FpPresetAmount", Id, 2, "7", 5m);
                Assert.Equal(5m, (decimal)client.Pump(2, "PreAuthorized")["PresetAmount"]);
                // No "hang 2" follows: the transaction is reported as soon as the preset is
                // reached.
                Customer("lift 2");
                var t = client.Wait("newTransactionEvent", e => (int)e["FpTransaction"]["FuellingPointId"] == 2)["FpTransaction"];
                // Fuelling stops at the money limit: 5 / 1.799 ≈ 2.779 units, with the amount
                // exactly 5 and the type "MoneyPreset".
                Assert.Equal((5m, 2.779m, "MoneyPreset", 5m), ((decimal)t["Amount"], (decimal)t["Volume"], (string)t["TransactionType"], (decimal)t["PresetAmount"]));
                // LinkBackBlob is a JSON text that carries the preset amount.
                Assert.Contains("\"PresetAmount\":5.0", (string)t["LinkBackBlob"]);

                await client.Hub.Invoke("FpPresetVolume", Id, 3, "7", 3m);
                Assert.Equal(3m, (decimal)client.Pump(3, "PreAuthorized")["PresetVolume"]);
                // "lift 3 3" fuels grade 3, "Diesel", as the transaction's Grade shows.
                Customer("lift 3 3");
                t = client.Wait("newTransactionEvent", e => (int)e["FpTransaction"]["FuellingPointId"] == 3)["FpTransaction"];
                // The volume preset stops at 3 units. An amount of 5.07 for 3 units means 1.69 per
                // unit.
                Assert.Equal((5.07m, 3m, "VolumePreset", 3, "Diesel"), ((decimal)t["Amount"], (decimal)t["Volume"], (string)t["TransactionType"], (int)t["Grade"]["Id"], (string)t["Grade"]["Name"]));
                // Both preset transactions are paid off, so pumps 2 and 3 start the next test
                // without stored transactions.
                await ClearAll(client);
            }
        }

        [Fact]
        public async Task APrepayIsReservedAuthorizedAndRefundsWhatWasNotFuelled()
        {
            using (var client = new Client(_hwst))
            {
                await client.Forecourt();
                // A prepay reservation of 3.00 on pump 4; the last argument is the same one that
                // later shows up as AuthorizedGradeId (3 at the second reservation).
                await client.Hub.Invoke("FpPrepayReserve", Id, 4, "7", 3m, 1);
                // Reserved for a prepay, the pump takes no authorization from the POS until it is paid or cancelled.
                client.Wait("pumpStatusChangeEvent", e => (int)e["PumpId"] == 4 && !e["AvailableOperations"].Any(o => (string)o == "Authorize"));
                // Cancelling with the same amount and grade as the reservation brings "Authorize"
                // back to the pump's operations.
                await client.Hub.Invoke("FpPrepayCancel", Id, 4, "7", 3m, 1);
                client.Wait("pumpStatusChangeEvent", e => (int)e["PumpId"] == 4 && e["AvailableOperations"].Any(o => (string)o == "Authorize"));

                await client.Hub.Invoke("FpPrepayReserve", Id, 4, "7", 10m, 3);
                // Pays the reserved 10.00 under transaction id "T-42", which then appears as the
                // pump's AuthorizedTransactionId and inside the transaction's LinkBackBlob.
                await client.Hub.Invoke("FpPrepayAmount", Id, 4, "7", 10m, 3, "T-42", 1);
                client.Pump(4, "PreAuthorized");
                var pump = (await client.Forecourt()).FuellingPoints.Single(p => p.Id == 4);
                Assert.Equal(("T-42", 3, 10m), (pump.AuthorizedTransactionId, pump.AuthorizedGradeId, pump.PresetAmount));
                Customer("lift 4 1");
                client.Pump(4, "Fuelling");
                await Task.Delay(600);
                Customer("hang 4");
                var t = client.Wait("newTransactionEvent", e => (int)e["FpTransaction"]["FuellingPointId"] == 4)["FpTransaction"];
                Assert.Equal(("Prepay", 3, 10m), ((string)t["TransactionType"], (int)t["Grade"]["Id"], (decimal)t["PresetAmount"]));
                // A prepay transaction reports a negative amount that is smaller in size than the
                // 10.00 paid, which is the part that was not fuelled.
                Assert.True((decimal)t["Amount"] < 0 && (decimal)t["Amount"] > -10m);
                Assert.Contains("T-42", (string)t["LinkBackBlob"]);

                // A prepay used to its last cent is cleared by the Hardware Station itself.
                await client.Hub.Invoke("FpPrepayReserve", Id, 3, "7", 1m, 1);
                await client.Hub.Invoke("FpPrepayAmount", Id, 3, "7", 1m, 1, "T-43", 1);
                // With only 1.00 prepaid, lifting the nozzle uses up the amount and the pump
                // returns to Idle without a hang-up line.
                client.Pump(3, "PreAuthorized");
                Customer("lift 3");
                client.Pump(3, "Idle");
                // Leaves the station a second to clear the used-up prepay before the snapshot is
                // read.
                await Task.Delay(1000);
                // LinkBackBlob may be null, so the null-conditional result is compared with true.
                Assert.DoesNotContain((await client.Forecourt()).FuellingPoints.Single(p => p.Id == 3).Transactions, x => x.LinkBackBlob?.Contains("T-43") == true);
                await ClearAll(client);
            }
        }

        [Fact]
        public async Task PumpsAreClosedOpenedStoppedAndTheirErrorsReadAndCleared()
        {
            using (var client = new Client(_hwst))
            {
                await client.Forecourt();
                await client.Hub.Invoke("FpClose", Id, 4);
                // A closed pump offers "Open" and nothing else.
                Assert.Equal(new[] { "Open" }, client.Pump(4, "Closed")["AvailableOperations"].Select(o => (string)o));
                await client.Hub.Invoke("FpOpen", Id, 4);
                client.Pump(4, "Idle");

                await client.Hub.Invoke("FpEmergencyStop", Id, 2);
                // An emergency stop on one pump puts it in "Error" with "ClearError" offered, and
                // FpReadError returns "Emergency stop".
                Assert.Contains("ClearError", client.Pump(2, "Error")["AvailableOperations"].Select(o => (string)o));
                Assert.Equal("Emergency stop", await client.Hub.Invoke<string>("FpReadError", Id, 2));
                await client.Hub.Invoke("FpEmergencyStopRecall", Id, 2);
                client.Pump(2, "Idle");
                await client.Hub.Invoke("FpClearError", Id, 2);
                // Once the error is cleared, FpReadError returns an empty string.
                Assert.Equal("", await client.Hub.Invoke<string>("FpReadError", Id, 2));

                // The forecourt-wide stop puts all four pumps in "Error", waited for in pump
                // order.
                await client.Hub.Invoke("EmergencyStop", Id);
                foreach (int fp in new[] { 1, 2, 3, 4 }) client.Pump(fp, "Error");
                await client.Hub.Invoke("EmergencyStopRecall", Id);
                // Each pump is waited back to Idle and then has its error cleared, so no pump
                // keeps an error into later tests.
                foreach (int fp in new[] { 1, 2, 3, 4 }) { client.Pump(fp, "Idle"); await client.Hub.Invoke("FpClearError", Id, fp); }
            }
        }

        [Fact]
        public async Task CallingPumpsAreAuthorizedTogether()
        {
            using (var client = new Client(_hwst))
            {
                await client.Forecourt();
                Customer("lift 1");
                // A nozzle lifted with no authorization leaves the pump "Calling", with
                // "Authorize" offered.
                Assert.Contains("Authorize", client.Pump(1, "Calling")["AvailableOperations"].Select(o => (string)o));
                await Task.Delay(300);
                // One call authorizes every calling pump, so pump 1 goes on to "Fuelling" with no
                // per-pump authorization.
                await client.Hub.Invoke("AuthorizeAllCallingFP", Id);
                client.Pump(1, "Fuelling");
                await Task.Delay(600);
                Customer("hang 1");
                client.Wait("newTransactionEvent", e => (int)e["FpTransaction"]["FuellingPointId"] == 1);
                await client.Hub.Invoke("FpAuthorize", Id, 2, "7");
                client.Pump(2, "PreAuthorized");
                // Cancelling an authorization before any lift returns pump 2 to Idle without a
                // transaction.
                await client.Hub.Invoke("FpAuthorizeCancel", Id, 2, "7");
                client.Pump(2, "Idle");
                await ClearAll(client);
            }
        }

        /// <summary>Pays (locks and clears) every transaction left on the pumps.</summary>
        private static async Task ClearAll(Client client)
        {
            // Waits half a second before taking the snapshot, so transactions reported just before
            // are included.
            await Task.Delay(500);
            foreach (var fp in (await client.Forecourt()).FuellingPoints)
                foreach (var t in fp.Transactions)
                {
                    // Each transaction is locked before it is cleared, the same order the lock and
                    // clear test uses.
                    await client.Hub.Invoke("TransactionLock", Id, fp.Id, t.TransSeqId, "7");
                    await client.Hub.Invoke("TransactionClear", Id, fp.Id, t.TransSeqId, "7");
                }
        }
    }
}
