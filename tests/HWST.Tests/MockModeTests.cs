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
            var driver = (DrawerDriver)new DeviceDriverFactory(DeviceTypes.Drawer, "MOCK1", "MOCK1", false, true).GetDriver();
            driver.Config = new DrawerConfig { DeviceID = "MOCK1", DeviceName = "MOCK1" };
            Assert.True(driver.LoadDevice());
            Assert.IsType<MockDrawer>(driver.Device);
            driver.OpenDrawer();
            Assert.True(driver.IsDrawerOpen());
        }
    }
}
