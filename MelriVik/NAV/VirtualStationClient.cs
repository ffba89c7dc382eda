/*
 * Connects a caller to per-device virtual hardware services on the local machine and turns their
 * pushed notifications into handler calls. GetDevice builds one TCP binding and picks a fixed
 * localhost endpoint for the requested device type. It then creates a channel, makes one call to
 * prove the service answers, and returns the channel as an IDevice or null. For device types with
 * notifications, a nested callback object is created first with a back-reference to this client
 * and is then given the channel. When the service calls it, the callback queries the device's ID,
 * name and type and invokes the matching public handler field. All callbacks created by one client
 * read that client's handler fields.
 */
using System;
using MelriVik.NAV.Opos;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MelriVik.NAV.Opos.Objects;
using NLog;

namespace MelriVik.NAV
{
    /// <summary>
    /// This class connects to the local virtual device services over duplex TCP and re-raises
    /// their callbacks as the public handler fields below. Each field is null until something
    /// subscribes.
    /// </summary>
    public class VirtualStationClient
    {
        /// <summary>
        /// Logger named "hwst". The constructor sets it once and throws rather than leave it null,
        /// so GetDevice logs without null checks.
        /// </summary>
        private readonly Logger _logger;

        /// <summary>
        /// These are plain public delegate fields, not events, so subscribers should use += to keep
        /// existing handlers, because assigning with = replaces them. Each field is read by one
        /// callback class below, which passes an ExpandoObject describing the device as the sender.
        /// </summary>
        public EventHandler<DrawerEventArgs> VirtualDrawerPositionUpdateEvent;
        public EventHandler<ScannerEventArgs> VirtualScannerDataEvent;
        public EventHandler<DallasKeyEventArgs> VirtualDallasKeyDataEvent;
        public EventHandler<KeyLockEventArgs> VirtualKeyLockDataEvent;
        public EventHandler<EFTEventArgs> VirtualEFTDataEvent;
        public EventHandler<PrinterEventArgs> VirtualPrinterDataEvent;
        public EventHandler<MSREventArgs> VirtualMSRDataEvent;

        public VirtualStationClient()
        {
            // The NLog configuration must already be loaded before construction, because it is
            // also written to a few lines below.
            if (LogManager.Configuration == null)
                throw new Exception("Logging configuration is missing. Unable to continue.");

            _logger = LogManager.GetLogger("hwst");
            if (_logger == null)
                throw new Exception("Failed to create logger. Unable to continue.");

            // Stores the log folder as the configuration variable logDir. The path is the
            // machine-wide application data folder plus a fixed subpath joined with literal
            // backslashes. It only affects layouts in the loaded configuration that refer to that
            // variable.
            LogManager.Configuration.Variables["logDir"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MelriVik\LS Hardware Station\hwstlog";
        }

        /// <summary>
        /// Returns a connected channel, typed as IDevice, for the given device type. It returns
        /// null when the type has no virtual service or the first call to the service fails, so
        /// callers must test for null. deviceID is used only in the debug line.
        /// </summary>
        public IDevice GetDevice(DeviceTypes deviceType, string deviceID)
        {
            // For example, a Drawer request with ID "1" logs "[Drawer:1]".
            _logger.Debug($"[{deviceType}:{deviceID}]");

            // Assigned in every case branch. Only the default case returns without it.
            IDevice returnValue;

            // One binding is shared by every case. The 60-second send timeout also bounds how long
            // the connection check can block.
            // Duplex over TCP, with text messages and no security: Mono's WCF has no duplex HTTP
            // binding, gives each TCP listener its own port (so each device has one), and its binary
            // encoder loses its session dictionary on larger messages.
            CustomBinding binding = new CustomBinding(new TextMessageEncodingBindingElement(), new TcpTransportBindingElement());
            binding.SendTimeout = TimeSpan.FromSeconds(60);

            // Each case uses its own fixed localhost port and path, and the matching virtual
            // service must listen there.
            switch (deviceType)
            {
                case DeviceTypes.Drawer:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8711/MelriVik/NAV/VirtualDevices/Drawer");
                        // The callback must exist before the channel because the InstanceContext
                        // wrapping it is passed to DuplexChannelFactory. Calls the service makes
                        // back to the client land on this object.
                        DrawerCallback cb = new DrawerCallback(this);
                        IDrawer channel = DuplexChannelFactory<IDrawer>.CreateChannel(new InstanceContext(cb), binding, endpointAdd);
                        // The back-reference can only be filled in after CreateChannel returns. It
                        // is set before the first call opens the connection, so a drawer
                        // notification that follows can query the device through it.
                        cb.Drawer = channel;
                        // CreateChannel does not connect by itself. This first call opens the
                        // channel and reaches the service, so a missing service throws here inside
                        // the try rather than on the caller's first use. The returned name is
                        // discarded.
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        // Any failure, including a timeout, is logged and becomes a null result.
                        // Nothing is rethrown.
                        _logger.Error(e);
                        returnValue = null;
                    }
                    break;
                case DeviceTypes.LineDisplay:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8712/MelriVik/NAV/VirtualDevices/LineDisplay");
                        // The line display has no callback contract here, so a plain request/reply
                        // channel is created without an InstanceContext.
                        IDisplay channel = ChannelFactory<IDisplay>.CreateChannel(binding, endpointAdd);
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                        returnValue = null;
                    }
                    break;

                case DeviceTypes.Printer:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8713/MelriVik/NAV/VirtualDevices/Printer");
                        PrinterCallback cb = new PrinterCallback(this);
                        IPrinter channel = DuplexChannelFactory<IPrinter>.CreateChannel(new InstanceContext(cb), binding, endpointAdd);
                        cb.Printer = channel;
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                        returnValue = null;
                    }
                    break;

                case DeviceTypes.Scanner:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8714/MelriVik/NAV/VirtualDevices/Scanner");
                        ScannerCallback cb = new ScannerCallback(this);
                        IScanner channel = DuplexChannelFactory<IScanner>.CreateChannel(new InstanceContext(cb), binding, endpointAdd);
                        cb.Scanner = channel;
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                        returnValue = null;
                    }
                    break;

                case DeviceTypes.Scale:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8715/MelriVik/NAV/VirtualDevices/Scale");
                        // Like the line display, the scale is opened without a callback context.
                        IScale channel = ChannelFactory<IScale>.CreateChannel(binding, endpointAdd);
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        // Only the exception message is logged in this branch, not the whole
                        // exception as in the drawer branch.
                        _logger.Error("ERROR Connecting to Virtual Scanner: " + e.Message);
                        returnValue = null;
                    }
                    break;

                case DeviceTypes.DallasKey:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8716/MelriVik/NAV/VirtualDevices/DallasKey");
                        DallasKeyCallback cb = new DallasKeyCallback(this);
                        IDallasKey channel = DuplexChannelFactory<IDallasKey>.CreateChannel(new InstanceContext(cb), binding, endpointAdd);
                        cb.DallasKey = channel;
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        _logger.Error("ERROR Connecting to Virtual DallasKey: " + e.Message);
                        returnValue = null;
                    }
                    break;
                // This empty case label falls through to KeyLock. An authentication device request
                // therefore connects to the KeyLock endpoint and returns an IKeyLock channel with
                // a KeyLockCallback.
                case DeviceTypes.AuthenticationDevice:

                case DeviceTypes.KeyLock:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8717/MelriVik/NAV/VirtualDevices/KeyLock");
                        KeyLockCallback cb = new KeyLockCallback(this);
                        IKeyLock channel = DuplexChannelFactory<IKeyLock>.CreateChannel(new InstanceContext(cb), binding, endpointAdd);
                        cb.KeyLock = channel;
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        _logger.Error("ERROR Connecting to Virtual KeyLock/Authentication: " + e.Message);
                        returnValue = null;
                    }
                    break;
                case DeviceTypes.MSR:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8718/MelriVik/NAV/VirtualDevices/MSR");
                        MSRCallback cb = new MSRCallback(this);
                        IMSR channel = DuplexChannelFactory<IMSR>.CreateChannel(new InstanceContext(cb), binding, endpointAdd);
                        cb.MSR = channel;
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        _logger.Error("ERROR Connecting to Virtual MSR: " + e.Message);
                        returnValue = null;
                    }
                    break;

                case DeviceTypes.EFT:
                    try
                    {
                        EndpointAddress endpointAdd = new EndpointAddress(@"net.tcp://localhost:8719/MelriVik/NAV/VirtualDevices/EFT");
                        EFTCallback cb = new EFTCallback(this);
                        // The EFT device is returned as an IPay channel, and its callback stores
                        // it in Pay.
                        IPay channel = DuplexChannelFactory<IPay>.CreateChannel(new InstanceContext(cb), binding, endpointAdd);
                        cb.Pay = channel;
                        channel.GetDeviceName();
                        returnValue = channel;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                        returnValue = null;
                    }
                    break;

                default:
                    // Unsupported device types log a warning and return null immediately.
                    _logger.Warn($"Virtual {deviceType} has not been implemented");
                    return null;
            }

            return returnValue;
        }

        /// <summary>
        /// The callback classes all use Reentrant concurrency and UseSynchronizationContext =
        /// false. Reentrant allows a callback to call the service while it is running. Without a
        /// synchronization context, callbacks run on WCF threads rather than the UI thread, so
        /// event handlers may be invoked on a background thread. Mono's duplex channel reads the
        /// service's answers on the thread that runs a callback, so the callbacks hand their work,
        /// with its calls back into the service, to a task of its own.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
        public class ScannerCallback : IScannerCallback
        {
            /// <summary>
            /// Back-reference whose handler field is read at event time, not at construction, so
            /// handlers subscribed after GetDevice still receive events.
            /// </summary>
            private readonly VirtualStationClient _client;

            /// <summary>
            /// GetDevice sets this right after creating the channel. It is read inside the task on
            /// every event.
            /// </summary>
            public IScanner Scanner { get; set; }

            public ScannerCallback(VirtualStationClient client)
            {
                _client = client;
            }

            /// <summary>
            /// Returns at once while the work runs on the thread pool. Tasks for successive scans
            /// may run concurrently, so this code does not fix the order in which handlers see
            /// them.
            /// </summary>
            public void OnDataEvent(int dataCount, string scanDataLabel, int scanDataType, string scanData)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    // The sender is an ExpandoObject with DeviceID, DeviceName and DeviceTypes,
                    // filled by three separate calls back to the service. Each call can wait up to
                    // the binding's send timeout. Handlers read these values through dynamic or as
                    // IDictionary<string, object>.
                    dynamic devInfo = new System.Dynamic.ExpandoObject();
                    devInfo.DeviceID = Scanner.GetDeviceID();
                    devInfo.DeviceName = Scanner.GetDeviceName();
                    devInfo.DeviceTypes = Scanner.GetDeviceType();

                    // Reads the field once into a local, so a handler removed by another thread
                    // between the null test and the call cannot cause a NullReferenceException.
                    var handler = _client.VirtualScannerDataEvent;
                    // The four scan values from the service are passed unchanged into
                    // ScannerEventArgs.
                    handler?.Invoke(devInfo, new ScannerEventArgs(dataCount, scanDataLabel, scanDataType, scanData));
                });
            }

        }

        /// <summary>
        /// Uses the same pattern as ScannerCallback. It also serves authentication devices, because
        /// GetDevice routes them to the KeyLock endpoint.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
        public class KeyLockCallback : IKeyLockCallback
        {
            private readonly VirtualStationClient _client;

            public IKeyLock KeyLock { get; set; }

            public KeyLockCallback(VirtualStationClient client)
            {
                _client = client;
            }

            /// <summary>
            /// The deviceId sent by the service travels in KeyLockEventArgs, while the sender's
            /// DeviceID comes from a separate GetDeviceID call, so handlers receive both.
            /// </summary>
            public void OnDataEvent(string deviceId, string electronicKeyValue, int keyPosition)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    dynamic devInfo = new System.Dynamic.ExpandoObject();
                    devInfo.DeviceID = KeyLock.GetDeviceID();
                    devInfo.DeviceName = KeyLock.GetDeviceName();
                    devInfo.DeviceTypes = KeyLock.GetDeviceType();

                    var handler = _client.VirtualKeyLockDataEvent;
                    handler?.Invoke(devInfo, new KeyLockEventArgs(deviceId, electronicKeyValue, keyPosition));
                });
            }

        }

        /// <summary>
        /// Uses the same pattern as ScannerCallback, for Dallas key readings.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
        public class DallasKeyCallback : IDallasKeyCallback
        {
            private readonly VirtualStationClient _client;

            public IDallasKey DallasKey { get; set; }

            public DallasKeyCallback(VirtualStationClient client)
            {
                _client = client;
            }

            public void OnDataEvent(string deviceId, string data)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    dynamic devInfo = new System.Dynamic.ExpandoObject();
                    devInfo.DeviceID = DallasKey.GetDeviceID();
                    devInfo.DeviceName = DallasKey.GetDeviceName();
                    devInfo.DeviceTypes = DallasKey.GetDeviceType();

                    var handler = _client.VirtualDallasKeyDataEvent;
                    // The service's deviceId and data arguments are wrapped unchanged in
                    // DallasKeyEventArgs.
                    handler?.Invoke(devInfo, new DallasKeyEventArgs(deviceId, data));
                });
            }

        }

        /// <summary>
        /// Uses the same pattern as ScannerCallback, but the service supplies the event arguments
        /// itself.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
        public class MSRCallback : IMSRCallback
        {
            private readonly VirtualStationClient _client;

            public IMSR MSR { get; set; }

            public MSRCallback(VirtualStationClient client)
            {
                _client = client;
            }

            /// <summary>
            /// The service's MSREventArgs is forwarded as it is. Its sender argument is not passed
            /// on, and devInfo takes its place.
            /// </summary>
            public void OnDataEvent(object sender, MSREventArgs args)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    dynamic devInfo = new System.Dynamic.ExpandoObject();
                    devInfo.DeviceID = MSR.GetDeviceID();
                    devInfo.DeviceName = MSR.GetDeviceName();
                    devInfo.DeviceTypes = MSR.GetDeviceType();

                    var handler = _client.VirtualMSRDataEvent;
                    handler?.Invoke(devInfo, args);
                });
            }

        }

        /// <summary>
        /// Answers weight requests with fixed values. Neither method reads _client or Scale.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
        public class ScaleCallback : IScaleCallback
        {
            private readonly VirtualStationClient _client;

            public IScale Scale { get; set; }

            public ScaleCallback(VirtualStationClient client)
            {
                _client = client;
            }

            /// <summary>
            /// The out weight is always 150, and the timeout argument is ignored.
            /// </summary>
            public void ReadWeight(out int weight, int timeout)
            {
                weight = 150;
            }

            public WeightInfo ReadWeightEx(int timeout, string weightUnit, string description, decimal unitPrice, int tareWeight)
            {
                // Builds the same WeightInfo on every call, whatever the arguments are.
                return new WeightInfo(150, 999, true);
            }

        }

        /// <summary>
        /// Uses the same pattern as ScannerCallback, for EFT messages.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
        public class EFTCallback : IEFTCallback
        {
            private readonly VirtualStationClient _client;

            public IPay Pay { get; set; }

            public EFTCallback(VirtualStationClient client)
            {
                _client = client;
            }

            public void OnDataEvent(string message)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    dynamic devInfo = new System.Dynamic.ExpandoObject();
                    devInfo.DeviceID = Pay.GetDeviceID();
                    devInfo.DeviceName = Pay.GetDeviceName();
                    devInfo.DeviceTypes = Pay.GetDeviceType();

                    var handler = _client.VirtualEFTDataEvent;
                    // The service's message string is wrapped in EFTEventArgs.
                    handler?.Invoke(devInfo, new EFTEventArgs(message));
                });
            }

        }

        /// <summary>
        /// Uses the same pattern as ScannerCallback, for printer messages.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
        public class PrinterCallback : IPrinterCallback
        {
            private readonly VirtualStationClient _client;

            public IPrinter Printer { get; set; }

            public PrinterCallback(VirtualStationClient client)
            {
                _client = client;
            }

            public void OnDataEvent(string message)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    dynamic devInfo = new System.Dynamic.ExpandoObject();
                    devInfo.DeviceID = Printer.GetDeviceID();
                    devInfo.DeviceName = Printer.GetDeviceName();
                    devInfo.DeviceTypes = Printer.GetDeviceType();

                    var handler = _client.VirtualPrinterDataEvent;
                    // The printer's message reaches handlers through PrinterEventArgs.
                    handler?.Invoke(devInfo, new PrinterEventArgs(message));
                });
            }
        }

        /// <summary>
        /// Uses the same pattern as the other callbacks, but the sender carries one extra property.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
        public class DrawerCallback : IDrawerCallback
        {
            private readonly VirtualStationClient _client;

            public IDrawer Drawer { get; set; }

            public DrawerCallback(VirtualStationClient client)
            {
                _client = client;
            }

            /// <summary>
            /// The drawer callback makes a fourth call, IsDrawerOpen, to fill DrawerOpened. Its
            /// type property is named DeviceType here, rather than DeviceTypes as in the other
            /// callbacks.
            /// </summary>
            public void OnStatusUpdateEvent(int drawerPosition)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    dynamic devInfo = new System.Dynamic.ExpandoObject();
                    devInfo.DeviceID = Drawer.GetDeviceID();
                    devInfo.DeviceName = Drawer.GetDeviceName();
                    devInfo.DeviceType = Drawer.GetDeviceType();
                    devInfo.DrawerOpened = Drawer.IsDrawerOpen();

                    var handler = _client.VirtualDrawerPositionUpdateEvent;
                    // drawerPosition is the value the service pushed. DrawerOpened is queried
                    // afterwards, so the two can differ if the drawer changes in between.
                    handler?.Invoke(devInfo, new DrawerEventArgs(drawerPosition));
                });
            }

        }

    }
}
