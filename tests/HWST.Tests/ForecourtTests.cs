/*
 * Tests the forecourt through ForecourtHub on the shared station. Each test creates its own
 * forecourt device, connects, and records pumpStatusChangeEvent messages. It then invokes pump
 * operations and reads each pump's state back through GetForecourt. Pumps are picked out of the
 * forecourt by their Id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Forecourt_Objects;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace HWST.Tests
{
    /// <summary>The forecourt through ForecourtHub with the configuration's default controller, the WelleRo simulator (012).</summary>
    [Collection("HWST")]
    public class ForecourtTests
    {
        private readonly HardwareStationFixture _hwst;

        public ForecourtTests(HardwareStationFixture hwst) { _hwst = hwst; }

        [Fact]
        public async Task PumpsAndGradesAreReadAndAPumpIsAuthorizedAndPrepaid()
        {
            // The forecourt is created under a new id, FC9, so this test does not share pump state
            // with the other test in this class.
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Forecourt, "FC9", "FC9");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                var pumpEvents = new System.Collections.Concurrent.ConcurrentQueue<Newtonsoft.Json.Linq.JObject>();
                // Events arrive on the connection's own thread, so they are gathered in a
                // concurrent queue that the assertions can read safely.
                hub.On<string, Newtonsoft.Json.Linq.JObject>("pumpStatusChangeEvent", (forecourtId, e) => pumpEvents.Enqueue(e));
                var forecourt = await hub.Invoke<Forecourt>("GetForecourt", "FC9");
                // The controller is expected to report 8 fuelling points and 3 grades.
                Assert.Equal(8, forecourt.FuellingPoints.Count);
                Assert.Equal(3, forecourt.Grades.Count);

                // The arguments are the forecourt id, pump 2, the POS id and the preset amount of
                // 20.
                await hub.Invoke("FpPresetAmount", "FC9", 2, "POS1", 20m);
                var pump = (await hub.Invoke<Forecourt>("GetForecourt", "FC9")).FuellingPoints.Single(p => p.Id == 2);
                Assert.Equal(FuellingPointState.Authorized, pump.State);
                Assert.Equal(20m, pump.PresetAmount);
                // The status event is pushed asynchronously, so the test waits half a second
                // before looking for it.
                await Task.Delay(500);
                Assert.Contains(pumpEvents, e => (int)e["PumpId"] == 2 && (string)e["State"] == "Authorized");

                await hub.Invoke("FpPrepayReserve", "FC9", 3, "POS1", 10m, 1);
                Assert.Equal(FuellingPointState.PrepayReserved, (await hub.Invoke<Forecourt>("GetForecourt", "FC9")).FuellingPoints.Single(p => p.Id == 3).State);
                await hub.Invoke("Unreserve", "FC9", 3);
                // After Unreserve, pump 3 is expected in IdleLocked rather than back in an
                // unlocked idle state.
                Assert.Equal(FuellingPointState.IdleLocked, (await hub.Invoke<Forecourt>("GetForecourt", "FC9")).FuellingPoints.Single(p => p.Id == 3).State);

                await hub.Invoke("FpPrepayAmount", "FC9", 4, "POS1", 10m, 1, "T1", 1);
                await hub.Invoke("FpPrepayCancel", "FC9", 4, "POS1", 10m, 1);
                // Cancelling the prepay on pump 4 is expected to reset its preset amount to zero.
                Assert.Equal(0m, (await hub.Invoke<Forecourt>("GetForecourt", "FC9")).FuellingPoints.Single(p => p.Id == 4).PresetAmount);
            }
        }

        /// <summary>The simulator starts pump 3 in Error (with no text); cleared, it is idle and takes a preset.</summary>
        [Fact]
        public async Task APumpInErrorIsReadAndClearedThenTakesAPreset()
        {
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Forecourt, "FC8", "FC8");
            using (var connection = _hwst.Connect("ForecourtHub", out IHubProxy hub))
            {
                var pumpEvents = new System.Collections.Concurrent.ConcurrentQueue<Newtonsoft.Json.Linq.JObject>();
                hub.On<string, Newtonsoft.Json.Linq.JObject>("pumpStatusChangeEvent", (forecourtId, e) => pumpEvents.Enqueue(e));
                // Each call blocks on .Result and fetches the forecourt again, so every assertion
                // sees the pump's current state.
                FuellingPoint Pump3() => hub.Invoke<Forecourt>("GetForecourt", "FC8").Result.FuellingPoints.Single(p => p.Id == 3);
                Assert.Equal(FuellingPointState.Error, Pump3().State);
                // The error text of pump 3 is expected to be an empty string, not null.
                Assert.Equal("", await hub.Invoke<string>("FpReadError", "FC8", 3));

                await hub.Invoke("FpClearError", "FC8", 3);
                Assert.Equal(FuellingPointState.IdleLocked, Pump3().State);
                // Once the pump is cleared, ClearError is no longer offered among its operations.
                Assert.DoesNotContain(FuellingPointOperation.ClearError, Pump3().AvailableOperations);
                await Task.Delay(500);
                Assert.Contains(pumpEvents, e => (int)e["PumpId"] == 3 && (string)e["State"] == "IdleLocked");

                // The preset is accepted on the cleared pump, which moves it to Authorized.
                await hub.Invoke("FpPresetAmount", "FC8", 3, "POS1", 15m);
                Assert.Equal(FuellingPointState.Authorized, Pump3().State);
            }
        }
    }
}
