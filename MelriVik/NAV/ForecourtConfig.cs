/*
 * Holds forecourt controller connection settings: host, port, controller kind and hardware station
 * id. Defaults are set in Clear after the shared reset, with the host pointing at the local
 * machine and the controller kind set to Simulator. No typed Equals is defined here.
 */
namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// Holds the configuration parameters for the Forecourt device
    /// </summary>
    [Serializable]
    public class ForecourtConfig : DeviceConfig
    {
        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\LSForecourt\WelleRo.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.WelleRo"; } }
        public string IPAddress;
        public int Port;
        public ForecourtControllerType ForecourtController;
        public string HardwareStationId;

        /// <summary>
        /// Controller kinds are matched by member name when the fallback loader in Config parses
        /// this field with Enum.Parse, so renaming a member stops stored values from loading.
        /// </summary>
        public enum ForecourtControllerType
        {
            Custom,
            Simulator,
            DOMS,
            WayneFusion
        }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public ForecourtConfig()
        {
            Clear();
        }

        public override void Clear()
        {
            base.Clear();
            DeviceType = DeviceTypes.Forecourt;
            IPAddress = "127.0.0.1";
            Port = 1234;

            ForecourtController = ForecourtControllerType.Simulator;
            HardwareStationId = "123";
        }
    }

}
