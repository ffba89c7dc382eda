/*
 * Builds drawer and line display drivers through DeviceDriverFactory with its last flag set. Each
 * driver gets a configuration whose ID and name match, and the test checks that LoadDevice
 * succeeds and that calls on the driver reach the mock device behind it.
 */
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using Xunit;

namespace HWST.Tests
{
    /// <summary>The HWST's mock mode: the drivers load the 016 mock devices instead of the configured implementation.</summary>
    [Collection("HWST")]
    public class MockModeTests
    {
        [Fact]
        public void MockDrawerOpensThroughItsDriver()
        {
            // The factory returns a general driver, so this cast is what lets the test call
            // OpenDrawer and IsDrawerOpen.
            var driver = (DrawerDriver)new DeviceDriverFactory(DeviceTypes.Drawer, "MOCK1", "MOCK1", false, true).GetDriver();
            driver.Config = new DrawerConfig { DeviceID = "MOCK1", DeviceName = "MOCK1" };
            Assert.True(driver.LoadDevice());
            Assert.IsType<MockDrawer>(driver.Device);
            driver.OpenDrawer();
            Assert.True(driver.IsDrawerOpen());
        }

        [Fact]
        public void MockLineDisplayShowsAShortTextThroughItsDriver()
        {
            var driver = (LineDisplayDriver)new DeviceDriverFactory(DeviceTypes.LineDisplay, "MOCK2", "MOCK2", false, true).GetDriver();
            driver.Config = new DisplayConfig { DeviceID = "MOCK2", DeviceName = "MOCK2" };
            Assert.True(driver.LoadDevice());
            driver.DisplayText("Total 12.50");
            // TrimEnd drops any trailing spaces kept after the text, so only the shown text is
            // compared.
            Assert.Equal("Total 12.50", ((MockLineDisplay)driver.Device).displayedTextLine1.TrimEnd());
        }
    }
}
