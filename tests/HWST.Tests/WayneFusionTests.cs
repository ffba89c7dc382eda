using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Forecourt_Objects;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The Wayne Fusion controller (013) through ForecourtHub, against its stand-in (stubs/WayneFusionController) on port
    /// 4710, the port the configuration names: 3 grades, 2 fuel modes, 4 pumps (odd ones self service, even ones full service).
    /// What a customer does at a pump is given on the stand-in's control port.
    /// </summary>
    [Collection("HWST")]
    public class WayneFusionTests : IDisposable
    {
        private readonly HardwareStationFixture _hwst;
        /// <summary>
        /// The script's process, killed in Dispose only after the devices are closed.
        /// </summary>
        private readonly Process _controller;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh control port. The
        /// controller port 4710 stays fixed, which depends on the collection not running these
        /// tests at once.
        /// </summary>
        private readonly int _controlPort = HardwareStationFixture.FreePort();
        private readonly List<string> _devices = new List<string>();

        public WayneFusionTests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            _controller = Process.Start(new ProcessStartInfo("python3",
                $"{hwst.RepositoryFile("stubs/WayneFusionController/wayne_fusion_controller.py")} --control-port {_controlPort} --flow 5")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // ReadLine blocks until the script prints its first line. Any line other than ready
            // fails the constructor, and so the test, before any device exists.
            Assert.Equal("ready", _controller.StandardOutput.ReadLine());
        }

        /// <summary>The controllers are closed, so that they stop talking to the stand-in, before it ends.</summary>
        public void Dispose()
        {
            // Only devices made through Create are listed, including a second device on the same
            // controller, as in the WF8 and WF9 test.
            foreach (var id in _devices)
            {
                HardwareStation.Instance.DeviceService.Forecourt(id).CloseDevice();
                HardwareStation.Instance.DeviceService.UnloadDevice(DeviceTypes.Forecourt, id);
            }
            _controller.Kill();
            _controller.WaitForExit();
        }

        /// <summary>A forecourt device whose configuration names the Wayne Fusion controller on this machine.</summary>
        private void Create(string id)
        {
            // A build under the repository's .install folder is preferred; otherwise the driver at
            // the installed path under Program Files (x86) is loaded.
            var dll = _hwst.RepositoryFile(".install/WayneFusion.dll");
            if (!File.Exists(dll))
                dll = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\LSForecourt\WayneFusion.dll";
            // Every device gets the same address and port, so two devices in one test talk to the
            // one controller process.
            HardwareStation.Instance.DeviceService.CreateDevice(new ForecourtConfig
            {
                DeviceID = id, DeviceName = id, DeviceImplDLL = dll, DeviceImplType = "MelriVik.NAV.Opos.WayneFusion",
                ForecourtController = ForecourtConfig.ForecourtControllerType.WayneFusion, IPAddress = "127.0.0.1", Port = 4710
            });
            _devices.Add(id);
        }

        /// <summary>The forecourt once its controller has given its pumps, their states and their fuel modes.</summary>
        private static async Task<Forecourt> Connected(IHubProxy hub, string id)
        {
            // Up to 100 reads 200 ms apart, about 20 seconds plus call time, before it gives up
            // with TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                var forecourt = await hub.Invoke<Forecourt>("GetForecourt", id);
                // Connected means all four pumps have left Offline and each has a price group
                // above 0, so its fuel mode has arrived.
                if (forecourt.FuellingPoints.Count == 4 && forecourt.FuellingPoints.All(p => p.State != FuellingPointState.Offline && p.ActivePriceGroupId > 0))
                {
                    await Task.Delay(300); // the pumps' transactions come last
                    return await hub.Invoke<Forecourt>("GetForecourt", id);
                }
                await Task.Delay(200);
            }
            throw new TimeoutException("the controller gave no forecourt");
        }

        /// <summary>The pump once it has reached the state.</summary>
        private static async Task<FuellingPoint> Pump(IHubProxy hub, string id, int fpId, FuellingPointState state)
        {
            // Up to 100 reads 100 ms apart. A state shorter than one gap between reads can be
            // missed, so the awaited state has to outlast a read.
            FuellingPoint pump = null;
            for (int i = 0; i < 100; i++)
            {
                // Single throws if the pump id is not among the fuelling points.
                pump = (await hub.Invoke<Forecourt>("GetForecourt", id)).FuellingPoints.Single(p => p.Id == fpId);
                if (pump.State == state)
                    return pump;
                await Task.Delay(100);
            }
            // Reached only on timeout: the assertion fails showing the expected and actual state,
            // so the return below never runs with a wrong state.
            Assert.Equal(state, pump.State);
            return pump;
        }

        /// <summary>The pump's sales once it is free again with that many.</summary>
        private static async Task<List<FuellingPointTransaction>> Sales(IHubProxy hub, string id, int fpId, int count)
        {
            FuellingPoint pump = null;
            for (int i = 0; i < 150; i++)
            {
                pump = (await hub.Invoke<Forecourt>("GetForecourt", id)).FuellingPoints.Single(p => p.Id == fpId);
                // Waiting on Available alone would return at once for a pump that never left it.
                // For example, count 2 in the price test waits for the second sale.
                if (pump.State == FuellingPointState.Available && pump.Transactions.Count == count)
                    return pump.Transactions;
                await Task.Delay(100);
            }
            Assert.Equal(count, pump.Transactions.Count);
            return pump.Transactions;
        }

        /// <summary>What the customer does at the pump, with the pump's state that the controller answers.</summary>
        private string AtPump(string command)
        {
            // Each command opens its own TCP connection, sends one line and reads one reply line
            // before closing; ReadLine blocks until the script answers.
            using (var client = new TcpClient("127.0.0.1", _controlPort))
            using (var reader = new StreamReader(client.GetStream()))
            {
                var line = System.Text.Encoding.ASCII.GetBytes(command + "\n");
                client.GetStream().Write(line, 0, line.Length);
                return reader.ReadLine();
            }
        }

        [Fact]
        public async Task ConnectingShowsThePumpsGradesAndModes()
        {
            Create("WF1");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                var forecourt = await Connected(hub, "WF1");
                // Grades are compared in id order, which fixes the ids the lift commands use as
                // their second number: 1 Unleaded 95, 2 Super 98, 3 Diesel.
                Assert.Equal(new[] { "Unleaded 95", "Super 98", "Diesel" }, forecourt.Grades.OrderBy(g => g.Id).Select(g => g.Name));
                Assert.Equal(new[] { 1, 2, 3, 4 }, forecourt.FuellingPoints.Select(p => p.Id).OrderBy(n => n));
                Assert.All(forecourt.FuellingPoints, p => Assert.Equal(new[] { 1, 2, 3 }, p.Grades.Select(g => g.Id)));
                Assert.All(forecourt.FuellingPoints, p => Assert.Equal(FuellingPointState.Available, p.State));
                Assert.Contains(FuellingPointOperation.Asign, forecourt.FuellingPoints[0].AvailableOperations);
                // Pump id decides the price group, which later sales report as PriceGroupId and
                // which picks the price: diesel is 1.949 on pump 2 but 1.799 on pump 3.
                Assert.Equal(new[] { 1, 2, 1, 2 }, forecourt.FuellingPoints.OrderBy(p => p.Id).Select(p => p.ActivePriceGroupId));
                Assert.All(forecourt.FuellingPoints, p => Assert.Empty(p.Transactions));

                // What the controller lacks answers nothing and changes nothing.
                Assert.Equal("", await hub.Invoke<string>("FpReadError", "WF1", 1));
                await hub.Invoke("FpPrepayReserve", "WF1", 1, "POS1", 10m, 1);
                // Pump returns on its first read when the state already matches, so this checks
                // that the pump was Available right after the reservation call.
                Assert.Equal(FuellingPointState.Available, (await Pump(hub, "WF1", 1, FuellingPointState.Available)).State);
            }
        }

        [Fact]
        public async Task APresetPumpFuelsToItsAmountAndTheSaleReachesTheClient()
        {
            Create("WF2");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                var pumpEvents = new ConcurrentQueue<JObject>();
                var sales = new ConcurrentQueue<JObject>();
                // Handlers are registered before Connected so that no event is missed, and events
                // for other forecourts are filtered out by id.
                hub.On<string, JObject>("pumpStatusChangeEvent", (forecourtId, e) => { if (forecourtId == "WF2") pumpEvents.Enqueue(e); });
                hub.On<string, JObject>("newTransactionEvent", (forecourtId, e) => { if (forecourtId == "WF2") sales.Enqueue(e); });
                await Connected(hub, "WF2");
                // Events from connecting are dropped, so only those from the preset on are
                // compared below.
                while (pumpEvents.TryDequeue(out _)) { }

                await hub.Invoke("FpPresetAmount", "WF2", 1, "POS1", 20m);
                await Pump(hub, "WF2", 1, FuellingPointState.Authorized);
                // lift 1 1 lifts grade 1 on pump 1; because the pump is already authorized, the
                // reply reports that fuelling started.
                Assert.Equal("ok FDC_STARTED", AtPump("lift 1 1"));
                await Pump(hub, "WF2", 1, FuellingPointState.Pumping);
                var pump = await Pump(hub, "WF2", 1, FuellingPointState.Available);

                var sale = pump.Transactions.Single();
                Assert.Equal(20.00m, sale.Amount);
                Assert.Equal(20m, sale.PresetAmount);
                Assert.Equal(1.899m, sale.Price);
                // Volume is the amount over the price: 20 / 1.899 = 10.5319, reported as 10.53.
                Assert.Equal(10.53m, sale.Volume);
                Assert.Equal("Unleaded 95", sale.Grade.Name);
                Assert.Equal(1, sale.PriceGroupId);
                // The state read can see Available before the last event handler has run, so the
                // events are read after a pause.
                await Task.Delay(300);
                // Started is never awaited as a polled state in this test, yet it must appear
                // among the events in this order.
                Assert.Equal(new[] { "Authorized", "Started", "Pumping", "Available" },
                    pumpEvents.Where(e => (int)e["PumpId"] == 1).Select(e => (string)e["State"]));
                Assert.Equal(20.00m, (decimal)sales.Single()["FpTransaction"]["Amount"]);
            }
        }

        [Fact]
        public async Task ASaleIsLockedUnlockedAndCleared()
        {
            Create("WF3");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                var changes = new ConcurrentQueue<JObject>();
                hub.On<string, JObject>("transactionChangeEvent", (forecourtId, e) => { if (forecourtId == "WF3") changes.Enqueue(e); });
                await Connected(hub, "WF3");
                await hub.Invoke("FpPresetVolume", "WF3", 2, "POS1", 5m);
                AtPump("lift 2 3");
                var sale = (await Sales(hub, "WF3", 2, 1)).Single();
                Assert.Equal(5m, sale.Volume);
                Assert.Equal(1.949m, sale.Price); // diesel, full service
                // 5 litres at 1.949 is 9.745, which the controller rounds half up to 9.75.
                Assert.Equal(9.75m, sale.Amount);

                await hub.Invoke("TransactionLock", "WF3", 2, sale.TransSeqId, "POS1");
                // The pump stays Available through lock and unlock, so Pump returns at once; the
                // pauses give each change time to reach the forecourt read.
                await Task.Delay(300);
                Assert.Equal(123, (await Pump(hub, "WF3", 2, FuellingPointState.Available)).Transactions.Single().LockId);
                await hub.Invoke("TransactionUnlock", "WF3", 2, sale.TransSeqId, "POS1");
                await Task.Delay(300);
                Assert.Equal(0, (await Pump(hub, "WF3", 2, FuellingPointState.Available)).Transactions.Single().LockId);
                await hub.Invoke("TransactionClear", "WF3", 2, sale.TransSeqId, "POS1");
                await Task.Delay(300);
                Assert.Empty((await Pump(hub, "WF3", 2, FuellingPointState.Available)).Transactions);
                // Each operation raises one transactionChangeEvent, in call order, all for the
                // same sale.
                Assert.Equal(new[] { "Lock", "Unlock", "Clear" }, changes.Select(e => (string)e["Operation"]));
                Assert.All(changes, e => Assert.Equal(sale.TransSeqId, (int)e["TransSeqId"]));
            }
        }

        [Fact]
        public async Task SalesAreAtTheControllersPricesAndAPriceChangeHoldsForTheNext()
        {
            Create("WF4");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                await Connected(hub, "WF4");
                await hub.Invoke("FpPresetVolume", "WF4", 3, "POS1", 2m);
                AtPump("lift 3 2");
                var first = (await Sales(hub, "WF4", 3, 1)).Single();
                Assert.Equal(2.099m, first.Price); // super 98, self service
                // 2 litres at 2.099 is 4.198, rounded to 4.20.
                Assert.Equal(4.20m, first.Amount);

                // Sets grade 2 in price group 1, the group of pump 3, on the controller, which
                // answers ok.
                Assert.Equal("ok", AtPump("price 2 1 2.159"));
                await hub.Invoke("FpPresetVolume", "WF4", 3, "POS1", 2m);
                AtPump("lift 3 2");
                // The first sale was never cleared, so the pump now holds two and the new one is
                // picked by sequence id. 2 × 2.159 = 4.318 gives 4.32.
                var second = (await Sales(hub, "WF4", 3, 2)).Single(t => t.TransSeqId != first.TransSeqId);
                Assert.Equal(2.159m, second.Price);
                Assert.Equal(4.32m, second.Amount);
            }
        }

        [Fact]
        public async Task AFuellingIsPausedResumedAndEndedByThePos()
        {
            Create("WF5");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                await Connected(hub, "WF5");
                await hub.Invoke("FpAuthorize", "WF5", 4, "POS1");
                await Pump(hub, "WF5", 4, FuellingPointState.Authorized);
                AtPump("lift 4 1");
                await Pump(hub, "WF5", 4, FuellingPointState.Pumping);
                await hub.Invoke("FpPauseFuelling", "WF5", 4, "POS1");
                await Pump(hub, "WF5", 4, FuellingPointState.Suspended);
                await hub.Invoke("FpResumeFuelling", "WF5", 4, "POS1");
                await Pump(hub, "WF5", 4, FuellingPointState.Pumping);
                // Cancelling the authorisation while fuelling ends it and leaves a sale for what
                // was pumped.
                await hub.Invoke("FpAuthorizeCancel", "WF5", 4, "POS1");
                var sale = (await Sales(hub, "WF5", 4, 1)).Single();
                // The volume depends on how long fuelling ran, so only its range is checked. The
                // amount follows from it: 3.5 litres × 2.049 = 7.1715 gives 7.17.
                Assert.True(sale.Volume > 0 && sale.Volume < 40m);
                Assert.Equal(2.049m, sale.Price);
                Assert.Equal(Math.Round(sale.Volume * 2.049m, 2, MidpointRounding.AwayFromZero), sale.Amount); // the controller rounds half up

                // An authorisation cancelled before the nozzle is lifted leaves no sale.
                await hub.Invoke("FpAuthorize", "WF5", 1, "POS1");
                await Pump(hub, "WF5", 1, FuellingPointState.Authorized);
                await hub.Invoke("FpAuthorizeCancel", "WF5", 1, "POS1");
                Assert.Empty((await Pump(hub, "WF5", 1, FuellingPointState.Available)).Transactions);
            }
        }

        [Fact]
        public async Task CallingPumpsAreAuthorizedTogetherAndAPrepayReleasesOnlyItsGrade()
        {
            Create("WF6");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                await Connected(hub, "WF6");
                // Lifting without an authorisation leaves each pump Calling until the POS acts.
                AtPump("lift 1 1");
                AtPump("lift 2 2");
                await Pump(hub, "WF6", 1, FuellingPointState.Calling);
                await Pump(hub, "WF6", 2, FuellingPointState.Calling);
                // One call authorizes both calling pumps, which then fuel on the grades lifted.
                await hub.Invoke("AuthorizeAllCallingFP", "WF6");
                await Pump(hub, "WF6", 1, FuellingPointState.Pumping);
                await Pump(hub, "WF6", 2, FuellingPointState.Pumping);
                AtPump("hang 1");
                AtPump("hang 2");
                await Sales(hub, "WF6", 1, 1);
                Assert.Equal(2, (await Sales(hub, "WF6", 2, 1)).Single().Grade.Id);

                await hub.Invoke("FpPrepayAmount", "WF6", 3, "POS1", 10m, 3, "T1", 1);
                await Pump(hub, "WF6", 3, FuellingPointState.Authorized);
                // Lifting grade 1 leaves the prepaid pump authorised without fuelling, as the
                // reply shows. Only after hanging up and lifting grade 3 does it fuel.
                Assert.Equal("ok FDC_AUTHORISED", AtPump("lift 3 1"));
                AtPump("hang 3");
                AtPump("lift 3 3");
                var sale = (await Sales(hub, "WF6", 3, 1)).Single();
                Assert.Equal(3, sale.Grade.Id);
                Assert.Equal(10.00m, sale.Amount);
                // Diesel on self-service pump 3 costs 1.799, and the sale stops at the prepaid
                // 10.00.
                Assert.Equal(1.799m, sale.Price);
            }
        }

        [Fact]
        public async Task PumpsCloseAndOpenAndTheForecourtStopsAndStarts()
        {
            Create("WF7");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                await Connected(hub, "WF7");
                await hub.Invoke("FpClose", "WF7", 2);
                // A closed pump offers exactly one operation, Open.
                Assert.Equal(FuellingPointOperation.Open, Assert.Single((await Pump(hub, "WF7", 2, FuellingPointState.Closed)).AvailableOperations));
                await hub.Invoke("FpOpen", "WF7", 2);
                await Pump(hub, "WF7", 2, FuellingPointState.Available);

                await hub.Invoke("FpAuthorize", "WF7", 1, "POS1");
                AtPump("lift 1 1");
                await Pump(hub, "WF7", 1, FuellingPointState.Pumping);
                // EmergencyStop closes every pump, including the one that is fuelling.
                await hub.Invoke("EmergencyStop", "WF7");
                foreach (var fp in new[] { 1, 2, 3, 4 })
                    await Pump(hub, "WF7", fp, FuellingPointState.Closed);
                // The interrupted fuelling on pump 1 still leaves exactly one sale.
                Assert.Single((await hub.Invoke<Forecourt>("GetForecourt", "WF7")).FuellingPoints.Single(p => p.Id == 1).Transactions);
                await hub.Invoke("EmergencyStopRecall", "WF7");
                foreach (var fp in new[] { 1, 2, 3, 4 })
                    await Pump(hub, "WF7", fp, FuellingPointState.Available);

                await hub.Invoke("FpClose", "WF7", 3);
                await Pump(hub, "WF7", 3, FuellingPointState.Closed);
                // FpEmergencyStopRecall also reopens a single pump closed by FpClose.
                await hub.Invoke("FpEmergencyStopRecall", "WF7", 3);
                await Pump(hub, "WF7", 3, FuellingPointState.Available);
            }
        }

        [Fact]
        public async Task ASecondStationReadsTheSalesTheControllerHolds()
        {
            Create("WF8");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                await Connected(hub, "WF8");
                await hub.Invoke("FpPresetAmount", "WF8", 4, "POS1", 5m);
                AtPump("lift 4 1");
                var sale = (await Sales(hub, "WF8", 4, 1)).Single();
                await hub.Invoke("TransactionLock", "WF8", 4, sale.TransSeqId, "POS1");
                // The lock must reach the controller before a second device reads it.
                await Task.Delay(300);

                Create("WF9");
                // WF9 is a second device on the same controller address. Its view of pump 4 must
                // match the sale that WF8 made and locked.
                var held = (await Connected(hub, "WF9")).FuellingPoints.Single(p => p.Id == 4).Transactions.Single();
                Assert.Equal(sale.TransSeqId, held.TransSeqId);
                // 5.00 is the preset amount, at 2.049 on full-service pump 4.
                Assert.Equal(5.00m, held.Amount);
                Assert.Equal(2.049m, held.Price);
                Assert.Equal(123, held.LockId);
            }
        }

        /// <summary>
        /// SignalR writes a hub's result after the hub method has returned, while the controller's messages go on
        /// changing the pumps; a result that fails to serialize is never answered and the client waits for ever.
        /// </summary>
        [Fact]
        public async Task TheForecourtIsReadWholeWhileThePumpsChange()
        {
            Create("WF10");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                await Connected(hub, "WF10");
                // The driver is used directly, outside the hub, so reads and changes run on
                // separate threads at the same time.
                var driver = HardwareStation.Instance.DeviceService.Forecourt("WF10");
                var changes = Task.Run(() =>
                {
                    for (int i = 0; i < 1000; i++)
                    {
                        // 1000 close and open pairs on pump 1 keep its state changing the whole
                        // time.
                        driver.FpClose(1);
                        driver.FpOpen(1);
                    }
                });
                // Json.NET is the serializer SignalR uses for hub results. An exception here fails
                // the test, and await changes rethrows any failure from the toggling task.
                while (!changes.IsCompleted)
                    JsonConvert.SerializeObject(driver.GetForecourt());
                await changes;
            }
        }
    }
}
