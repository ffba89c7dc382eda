/*
 * Drives a receipt, slip or journal printer through an OPOS-style device object and relays its
 * events to hub clients. LoadDevice picks a mock, virtual or locally created device, pushes the
 * printer configuration onto it and opens it. PrintBuffer then walks a DataTable of command rows
 * and turns each row into device calls such as StartPrintJob, PrintNormal, PrintBarcode or
 * PrintBitmap. PrintBuffer, PrintTest and PrintRawTest serialize on the inherited DeviceLock with
 * a timeout, relying on Monitor being re-entrant when one calls another on the same thread. A
 * device error inside PrintBuffer is retried once after reopening the device, unless its code is
 * the offline code.
 */
using MelriVik.NAV.Exceptions;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MelriVik.NAV.HWST
{
    /// <summary>
    /// Adds printer-specific loading, configuration and printing to the shared OPOS driver base,
    /// and implements the data-event contract so device events reach hub clients through
    /// OnDataEvent.
    /// </summary>
    public class PrinterDriver : OPOSDriver, IDataEvent<PrinterEventArgs>
    {
        /// <summary>
        /// Native entry point of the Windows print UI library, called by InstallPrinter with a
        /// command-line string; the Unicode charset matches the wide-character entry point named
        /// here.
        /// </summary>
        [DllImport("printui.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "PrintUIEntryW")]
        private static extern void PrintUIEntryW(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);

        /// <summary>
        /// Finds the first embedded resource of this assembly whose name contains fileName, so a
        /// bare name like "TestLabel.txt" matches a namespace-qualified resource name that ends in
        /// it. Returns null when nothing matches, which callers treat as a soft failure; the caller
        /// owns the returned stream and must dispose it.
        /// </summary>
        private Stream GetTestFileStream(string fileName)
        {
            try
            {
                Log.Instance.Debug("");
                System.Reflection.Assembly _assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // This is a substring match, not equality: if two resource names contain the same
                // text, whichever GetManifestResourceNames lists first wins.
                var resourceName = _assembly.GetManifestResourceNames().FirstOrDefault(f => f.Contains(fileName));

                if (resourceName != null)
                {
                    return _assembly.GetManifestResourceStream(resourceName);
                }
                else
                {
                    Log.Instance.Debug("Resource " + fileName + " cannot be found");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Prints an embedded test file through the raw path and returns false only when the
        /// resource is missing. The resource lookup happens before the lock is taken, and the
        /// finally both releases the lock and disposes the stream.
        /// </summary>
        public bool PrintRawTest(string fileToPrint)
        {
            try
            {
                Log.Instance.Debug("");
                Stream stream = GetTestFileStream(fileToPrint);
                if (stream == null)
                {
                    return false;
                }

                // The inherited DeviceLock serializes print operations on this device; waiting
                // longer than DeviceLockTimeoutMs raises LockTimeoutException instead of blocking
                // indefinitely.
                if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                {
                    throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
                }

                try
                {
                    // The document name becomes the file name, " - ", and the current time as
                    // year-month-day_hour-minute-second, so repeated test prints get distinct
                    // names.
                    string timeStamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    // PrintRaw does not take the lock itself, so holding it here keeps the raw
                    // print exclusive against PrintBuffer and other locking callers.
                    PrintRaw(stream, fileToPrint + " - " + timeStamp);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex);
                    throw;
                }
                finally
                {
                    Monitor.Exit(DeviceLock);
                    stream.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        public bool PrintTestLabel()
        {
            try
            {
                Log.Instance.Debug("");
                // Goes through PrintRaw, which only accepts a Windows printer whose device
                // implements IPrinterRaw, so on other printers this throws rather than returning
                // false.
                return PrintRawTest(@"TestLabel.txt");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        public bool PrintTestPDF()
        {
            try
            {
                Log.Instance.Debug("");
                // Same raw path as the label test; a PDF resource reaches the device unchanged,
                // and the device decides how to render it.
                return PrintRawTest(@"PDFTestPrintPage.pdf");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Prints a fixed sample receipt by building a print buffer in the shape PrintBuffer reads,
        /// so it exercises the whole command-row path. The lock taken here is taken again inside
        /// PrintBuffer on the same thread; Monitor allows this, and each level releases its own
        /// entry in its finally.
        /// </summary>
        public bool PrintTest()
        {
            Log.Instance.Debug("");
            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                // The column names match those PrintBuffer reads by name. Because a FontType
                // column is present, PrintBuffer uses the PrintNormal overload that takes FontType
                // and DesignText for text rows.
                DataTable printBuffer = new DataTable();

                printBuffer.Columns.Add(new DataColumn("Station No.", typeof(int)));
                printBuffer.Columns.Add(new DataColumn("LineType", typeof(int)));
                printBuffer.Columns.Add(new DataColumn("Text", typeof(string)));
                printBuffer.Columns.Add(new DataColumn("Width", typeof(int)));
                printBuffer.Columns.Add(new DataColumn("Height", typeof(int)));
                printBuffer.Columns.Add(new DataColumn("TransactionType", typeof(int)));
                printBuffer.Columns.Add(new DataColumn("FontType", typeof(int)));
                printBuffer.Columns.Add(new DataColumn("DesignText", typeof(string)));

                // Values are given positionally in the column order above: station, line type,
                // text, width, height, transaction type, font type and design text. DesignText is
                // the layout string PrintBuffer forwards with each text row.
                printBuffer.Rows.Add(2, 0, "", 0, 0, 0, 0, @"{""language-code"":""""}");
                printBuffer.Rows.Add(2, 2, "MelriVik                               ", 0, 0, 0, 0, @"#L######################################");
                printBuffer.Rows.Add(2, 2, "----------------------------------------", 0, 0, 0, 0, @"#C######################################");
                printBuffer.Rows.Add(2, 2, "This is a test receipt!!                ", 0, 0, 0, 0, @"#L######################################");
                // DateTime.Now is formatted with the current culture's default format, so the
                // length of this line depends on the machine's settings.
                printBuffer.Rows.Add(2, 2, String.Format("Date:               {0}", DateTime.Now), 0, 0, 0, 0, "#L#### #N################ #T###### #T###");
                printBuffer.Rows.Add(2, 2, "----------------------------------------", 0, 0, 0, 0, @"#C######################################");
                printBuffer.Rows.Add(2, 2, "Description                    Amount   ", 0, 0, 0, 0, @"#L############### #R#################   ");
                printBuffer.Rows.Add(2, 2, "----------------------------------------", 0, 0, 0, 0, @"#C######################################");
                printBuffer.Rows.Add(2, 2, "Soda Lime 33 CL                         ", 0, 0, 0, 0, @"#L######################################");
                printBuffer.Rows.Add(2, 2, "   2 pcs @ 0.78                  1.56  C", 0, 0, 0, 0, @"   #L################### #N########## #R");
                printBuffer.Rows.Add(2, 2, "Total  LCY                       1.56   ", 0, 0, 0, 0, @"#L################# #R###############   ");
                printBuffer.Rows.Add(2, 2, "----------------------------------------", 0, 0, 0, 0, @"#C######################################");
                printBuffer.Rows.Add(2, 2, "   VAT%    Net.Amt        VAT     Amount", 0, 0, 0, 0, @"#R##### #R######## #R######## #R########");
                printBuffer.Rows.Add(2, 2, "C    25       1.25       0.31       1.56", 0, 0, 0, 0, @"#L #N## #N######## #N######## #N########");
                printBuffer.Rows.Add(2, 2, "----------------------------------------", 0, 0, 0, 0, @"#C######################################");
                // The final row carries the configured cut percentage in Width and 1 in Height. In
                // PrintBuffer, an end-job row with Height above zero ends the job with
                // EndPrintJob(false) and, on the receipt station, passes a positive Width to
                // CutPaper.
                printBuffer.Rows.Add(2, 1, "", DeviceConfig.CutPercentage, 1, 0, 0, "");

                // false turns off the per-row debug dump; retry keeps its default, so a device
                // error can trigger one reopen-and-reprint.
                return PrintBuffer(printBuffer, false);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        /// <summary>
        /// Both casts assume the base class holds a device implementing IPrinter and a
        /// PrinterConfig; any other type throws InvalidCastException at first access.
        /// </summary>
        private IPrinter Printer => (IPrinter)Device;
        private PrinterConfig DeviceConfig => (PrinterConfig)Config;

        /// <summary>
        /// True when the configured PrinterType equals the WinPrinter value. This selects the
        /// Windows printer DLL and type in LoadDevice, enables the DirectIO settings block and is
        /// the only case in which PrintRaw works.
        /// </summary>
        public bool WinPrinter => ((PrinterConfig)Config).PrinterType == (int)PrinterType.WinPrinter;

        #region Constructor

        /// <summary>
        /// Identity and mode handling live in the base; this constructor only fixes the device type
        /// to Printer.
        /// </summary>
        public PrinterDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock) : base(DeviceTypes.Printer, deviceID, deviceName, virtualDevice, isMock)
        {
        }

        #endregion
        /// <summary>
        /// Equality is delegated to PrinterConfig.Equals. The argument is cast, so passing another
        /// config type throws InvalidCastException instead of returning false.
        /// </summary>
        public override bool CompareConfig(DeviceConfig config)
        {
            return ((PrinterConfig)Config).Equals((PrinterConfig)config);
        }

        /// <summary>
        /// WinPrinter is the one printer-specific field added to the base device information.
        /// </summary>
        public override DeviceInfoDTO GetInfo()
        {
            Log.Instance.Debug("");
            return new DeviceInfoDTO
            {
                ID = DeviceID,
                Name = DeviceName,
                Type = DeviceType,
                Virtual = Virtual,
                Ignored = Ignored,
                Loaded = Loaded,
                WinPrinter = this.WinPrinter
            };
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription even when
        /// RegisterEvent runs repeatedly, as it does during the reopen in PrintBuffer's retry.
        /// Virtual devices raise events through the virtual client rather than the device object;
        /// without a virtual client nothing is subscribed and only a warning is logged.
        /// </summary>
        public override void RegisterEvent()
        {
            Log.Instance.Debug("");
            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    VirtualClient.VirtualPrinterDataEvent -= OnDataEvent;
                    VirtualClient.VirtualPrinterDataEvent += OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                }
            }
            else
            {
                Printer.OnDataEvent -= OnDataEvent;
                Printer.OnDataEvent += OnDataEvent;
            }
        }

        /// <summary>
        /// Mirror of RegisterEvent. Removing a handler that is not attached does nothing for .NET
        /// events, so this can run before any registration.
        /// </summary>
        public override void DeRegisterEvent()
        {
            Log.Instance.Debug("");
            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    VirtualClient.VirtualPrinterDataEvent -= OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                }
            }
            else
            {
                Printer.OnDataEvent -= OnDataEvent;
            }
        }

        /// <summary>
        /// Sends the event to the connection recorded in LastConnectionID when one is set, and
        /// otherwise broadcasts it to all connected clients.
        /// </summary>
        public void OnDataEvent(object sender, PrinterEventArgs eventArgs)
        {
            Log.Instance.Debug(eventArgs.Message);

            if (String.IsNullOrEmpty(this.LastConnectionID))
            {
                ClientHubClients.All.printerDataEvent(sender, eventArgs);
            }
            else
            {
                ClientHubClients.Client(LastConnectionID).printerDataEvent(sender, eventArgs);
            }
        }

        /// <summary>
        /// Builds, configures and opens the device object. Sources are tried in order: a mock, then
        /// a virtual device (which needs a VirtualClient, otherwise the method returns false), then
        /// a local OPOS implementation created from DeviceImplDLL and DeviceImplType. Returns false
        /// when no device object is obtained; exceptions are logged and rethrown.
        /// </summary>
        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");
                PrinterConfig currConfig = (PrinterConfig)Config;
                string DeviceId = DeviceID;
                bool isFiscal = currConfig.IsFiscal;
                // WinPrinter is read once here because later branches use it both for the default
                // implementation and for the DirectIO block.
                bool winPrinter = WinPrinter;

                IPrinter printer;
                if (IsMockDevice)
                {
                    printer = new MockPrinter();
                }
                else if (currConfig.Virtual)
                {
                    if (VirtualClient == null)
                    {
                        return false;
                    }
                    // The virtual client supplies the device object by type and ID; a null result
                    // is handled after the branch.
                    printer = (IPrinter)VirtualClient.GetDevice(currConfig.DeviceType, currConfig.DeviceID);
                }
                else
                {
                    // Empty implementation settings get defaults chosen by printer kind: the
                    // Windows printer implementation, otherwise the fiscal or the plain OPOS
                    // printer. The defaults are assigned into currConfig, so later reads of that
                    // config object see them.
                    if (String.IsNullOrEmpty(currConfig.DeviceImplDLL))
                    {
                        if (winPrinter)
                        {
                            currConfig.DeviceImplDLL = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\MelriVik\\LSHardwareStation\\Devices\\OPOS\\LSOposPrinterWin.DLL";
                        }
                        else
                        {
                            currConfig.DeviceImplDLL =
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) +
                                (isFiscal ? @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposFiscalPrinter.DLL" :
                                @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposPrinter.DLL");
                        }
                    }
                    if (String.IsNullOrEmpty(currConfig.DeviceImplType))
                    {
                        if (winPrinter)
                        {
                            currConfig.DeviceImplType = "MelriVik.NAV.Opos.WinPrinter";
                        }
                        else
                        {
                            currConfig.DeviceImplType = isFiscal ? "MelriVik.NAV.Opos.FiscalPrinter" : "MelriVik.NAV.Opos.Printer";
                        }
                    }
                    // CreateOPOSDeviceInstance comes from the base class; a null result is handled
                    // just below.
                    printer = (IPrinter)CreateOPOSDeviceInstance(currConfig);
                }

                if (printer == null)
                {
                    return false;
                }

                // A virtual printer receives its whole configuration as XML. The property settings
                // in the else branch apply only to local devices.
                if (currConfig.Virtual)
                {
                    printer.LoadConfigXml(currConfig.ToXml());
                }
                else
                {
                    // Sharing starts exclusive and is widened to shared only when ShareDevice is
                    // set; this value also decides at the end of the method whether the device is
                    // opened now.
                    printer.DeviceSharing = OposDeviceProperty.Exlusive;
                    if (currConfig.ShareDevice)
                    {
                        printer.DeviceSharing = OposDeviceProperty.Shared;
                    }
                    // The configured value is in seconds and the device takes milliseconds, so 5
                    // becomes 5000. Zero or negative leaves the device's own timeout untouched;
                    // values above 10 are accepted but logged as a warning.
                    Int32 claimTimeout = currConfig.ClaimTimeoutSec;
                    if (claimTimeout > 0)
                    {
                        if (claimTimeout > 10)
                        {
                            Log.Instance.Warn("Printer Claim Timeout is set to longer than 10 seconds...");
                        }
                        printer.ClaimTimeout = claimTimeout * 1000;
                    }
                    printer.CharacterSet = currConfig.CharacterSet;
                    printer.LogoType = (LogoType)currConfig.LogoType;
                    printer.BitmapNo = currConfig.BitmapNo;
                    printer.LogoSize = (LogoSize)currConfig.LogoSize;
                    printer.LogoAlign = (LogoAlign)currConfig.LogoAlign;
                    printer.Logo = currConfig.Logo;
                    // Also converted from seconds to milliseconds; a configured 0 becomes 30000
                    // through the check below, while negative values pass through unchanged.
                    printer.DocumentInsertRemovalTimeout = currConfig.PrinterDocInsertRemovalTimeOut * 1000;

                    if (printer.DocumentInsertRemovalTimeout == 0)
                    {
                        printer.DocumentInsertRemovalTimeout = 30000;
                    }
                    // Each font style's sequence goes through CreateEscapeChar, so the config can
                    // hold either literal text or numeric codes in angle brackets.
                    printer.SetEscChars(CreateEscapeChar(currConfig.PrinterNormal), CreateEscapeChar(currConfig.PrinterBold),
                        CreateEscapeChar(currConfig.PrinterWide), CreateEscapeChar(currConfig.PrinterHigh), CreateEscapeChar(currConfig.PrinterHighWide), CreateEscapeChar(currConfig.PrinterItalic));
                    printer.LeftMarginOnReceipt = currConfig.PrinterLeftMargin;
                    printer.LineFeedsAtReceiptEnd = currConfig.LineFeedsAtReceiptEnd;

                    printer.LineFeedsAtInvoiceTop = currConfig.LineFeedsAtInvoiceTop;

                    printer.CutPercentage = currConfig.CutPercentage;

                    // The DeviceId copy taken at the start is assigned, so the device object
                    // reports the same ID as this driver.
                    printer.DeviceID = DeviceId;

                    // Windows-printer tuning is pushed through DirectIO. Each call passes a
                    // request code plus y as the numeric value and x as the string value; both are
                    // passed by reference and reused between calls. Most settings are sent only
                    // when they hold a usable value, so unset entries leave the device's defaults.
                    if (winPrinter)
                    {
                        Log.Instance.Debug("Printer is WinPrinter");
                        string x = "";
                        int y = currConfig.WinPrintDebug;
                        // Only the values 1 and 2 send a debug request; any other value sends
                        // nothing.
                        switch (y)
                        {
                            case 1: //Enable debug logging using Logger
                                printer.DirectIO((int)DirectIORequestCodes.LogDevices, ref y, ref x);
                                break;
                            case 2: //Also print buffer to output file
                                printer.DirectIO((int)DirectIORequestCodes.WinPrintBufferToFile, ref y, ref x);
                                break;
                        }
                        // DPI values are sent only when they are positive.
                        y = currConfig.WinPrintXDPI;
                        if (y > 0) printer.DirectIO((int)DirectIORequestCodes.WinPrintXDPI, ref y, ref x);
                        y = currConfig.WinPrintYDPI;
                        if (y > 0) printer.DirectIO((int)DirectIORequestCodes.WinPrintYDPI, ref y, ref x);
                        // Print-to-file is sent as value 1 with the folder in the string argument;
                        // x is cleared afterwards so the folder path is not carried into the
                        // margin calls.
                        if (currConfig.WinPrintToFile)
                        {
                            y = 1;
                            x = currConfig.WinPrintFolderPath;
                            printer.DirectIO((int)DirectIORequestCodes.WinPrintToFile, ref y, ref x);
                        }
                        x = "";
                        // Margins use >= 0, so 0 is a real setting that gets sent, and a negative
                        // value means the margin is left unset.
                        y = currConfig.WinPrintToTopMargin;
                        if (y >= 0) printer.DirectIO((int)DirectIORequestCodes.WinPrintToTopMargin, ref y, ref x);
                        y = currConfig.WinPrintToBottomMargin;
                        if (y >= 0) printer.DirectIO((int)DirectIORequestCodes.WinPrintToBottomMargin, ref y, ref x);
                        y = currConfig.WinPrintLeftMargin;
                        if (y >= 0) printer.DirectIO((int)DirectIORequestCodes.WinPrintLeftMargin, ref y, ref x);
                        y = currConfig.WinPrintRightMargin;
                        if (y >= 0) printer.DirectIO((int)DirectIORequestCodes.WinPrintRightMargin, ref y, ref x);
                        // Fractional settings travel as integers in hundredths, truncated toward
                        // zero: a spacing of 1.25 is sent as 125, and 0.333 as 33. Line spacing
                        // accepts 0.0, while paper width and line height must be above zero.
                        double f = currConfig.WinPrintLineSpacing;
                        if (f >= 0.0)
                        {
                            y = (int)(f * 100.0);
                            printer.DirectIO((int)DirectIORequestCodes.WinPrintLineSpacing, ref y, ref x);
                        }
                        f = currConfig.WinPrintPaperWidth;
                        if (f > 0.0)
                        {
                            y = (int)(f * 100.0);
                            printer.DirectIO((int)DirectIORequestCodes.WinPrintPaperWidth, ref y, ref x);
                        }
                        f = currConfig.WinPrintLineHeight;
                        if (f > 0.0)
                        {
                            y = (int)(f * 100.0);
                            printer.DirectIO((int)DirectIORequestCodes.WinPrintLineHeight, ref y, ref x);
                        }
                        // Line characters and barcode height are sent only when positive. The
                        // queue-error setting after them is sent unconditionally, including when
                        // it is 0.
                        y = currConfig.WinPrintLineChars;
                        if (y > 0) printer.DirectIO((int)DirectIORequestCodes.WinPrintLineChars, ref y, ref x);
                        y = currConfig.WinPrintBarCodeHeight;
                        if (y > 0) printer.DirectIO((int)DirectIORequestCodes.WinPrintBarCodeHeight, ref y, ref x);
                        y = currConfig.WinPrintCheckQueueForError;
                        printer.DirectIO((int)DirectIORequestCodes.WinPrintCheckQueueForError, ref y, ref x);

                        //Check if network printer exists and install it if it is missing
                        if (printer.DeviceName.StartsWith(@"\\") && !IsPrinterInstalled(printer.DeviceName))
                        {
                            // A name starting with two backslashes is a network share name. When
                            // no installed printer's name contains it, the printer is installed
                            // through the print UI before the device is opened.
                            InstallPrinter(printer.DeviceName);
                        }
                    }
                }
                // A local shared device is not opened here, and LoadDevice still returns true.
                // Exclusive local devices and all virtual devices go through OpenDevice.
                if (!currConfig.Virtual && printer.DeviceSharing > OposDeviceProperty.Exlusive)
                {
                    return true;
                }
                return OpenDevice(printer);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Case-insensitive search of the installed Windows printers. With anyPart, which is the
        /// default and what LoadDevice uses, any installed name containing the given name counts,
        /// so "Front" matches "Front Desk". Otherwise the names must be equal.
        /// </summary>
        private static bool IsPrinterInstalled(string printerName, bool anyPart = true)
        {
            string name = printerName.ToLower();
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (anyPart)
                {
                    if (printer.ToLower().Contains(name))
                    {
                        return true; // Printer installed
                    }
                }
                else
                {
                    if (printer.ToLower().Equals(name))
                    {
                        return true; // Printer installed
                    }
                }
            }
            return false; // Printer not installed
        }

        /// <summary>
        /// Turns a configured escape sequence into the characters to send. Text containing ';' is
        /// returned unchanged, and so is text without '&lt;'. Otherwise the string is split on
        /// '&lt;' and '&gt;', and only the pieces that parse as integers are kept, each as one
        /// character: "&lt;65&gt;x&lt;66&gt;" splits into "", "65", "x", "66", "" and yields "AB".
        /// A null input throws at the first Contains call.
        /// </summary>
        private static string CreateEscapeChar(string input)
        {
            if (input.Contains(";"))
            {
                return input;
            }
            if (input.Contains("<"))
            {
                StringBuilder retStr = new StringBuilder();
                string[] splitted = input.Split(new char[] { '<', '>' });
                foreach (var charVal in splitted)
                {
                    if (Int32.TryParse(charVal, out int ints))
                    {
                        retStr.Append((char)ints);
                    }
                }
                return retStr.ToString();
            }
            return input;
        }

        /// <summary>
        /// Runs the print UI entry point quietly with the printer name appended directly after
        /// "/n". The call returns no status, so true only means it did not throw; a failure to load
        /// or call the native library is logged at debug level and reported as false.
        /// </summary>
        public bool InstallPrinter(string printer)
        {
            try
            {
                Log.Instance.Debug("Try to Install printer [" + printer + "] ...");
                PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, "/q /in /n" + printer, 0);
                return true;
            }
            catch (Exception e)
            {
                Log.Instance.Debug("Error Installing printer [" + printer + "]: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Decodes the request's base64 payload into a memory stream and prints it under the
        /// request's DocName. Invalid base64 throws FormatException, which is logged and rethrown.
        /// The response is built from the request.
        /// </summary>
        public PrinterResponse PrintRaw(PrinterRequest request)
        {
            try
            {
                var stream = new MemoryStream(Convert.FromBase64String(request.PayloadBase64));

                PrintRaw(stream, request.DocName);
                return new PrinterResponse(request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends a raw document, such as a PDF, straight to the device. Only a Windows printer
        /// whose device object implements IPrinterRaw can do this; anything else throws. An empty
        /// docName is replaced by the current time so the job still has a name, and SavePDFToFile
        /// from the config is passed through.
        /// </summary>
        public void PrintRaw(Stream stream, string docName = "")
        {
            Log.Instance.Debug(docName);
            try
            {
                string name = (String.IsNullOrEmpty(docName) ? DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") : docName);
                // Device is tested for IPrinterRaw directly, because the IPrinter view used
                // elsewhere does not offer raw printing.
                if (WinPrinter && Device is IPrinterRaw)
                {
                    ((IPrinterRaw)Device).PrintRaw(stream, name, ((PrinterConfig)Config).SavePDFToFile);
                }
                else
                {
                    throw new Exception($"Printer [{DeviceID}] does not support PDF printing - Printer is WinPrinter: {WinPrinter}");
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Executes a print buffer in which each row is one command, selected by LineType and sent
        /// to the row's station. DeviceLock is held for the whole buffer so rows from different
        /// callers cannot interleave. A command that reports failure makes the loop throw
        /// OposDeviceException after that row. With retry set, a device error other than offline
        /// closes and reopens the device and reprints the buffer once with retry off. Other errors
        /// are logged and rethrown.
        /// </summary>
        public bool PrintBuffer(DataTable buffer, bool verbosePrintBuffer, bool retry = true)
        {
            Log.Instance.Debug("");
            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
            {
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            }

            try
            {
                // Works on a copy with 64-bit integer columns narrowed to Int32, so the caller's
                // table is left unchanged; the retry also reprints this converted copy.
                buffer = ConvertDataTableToInt32(buffer);
                // Tracks the current rotation across rows so a Rotate row asking for the rotation
                // already in force sends nothing. It starts as normal, so a first no-rotation row
                // is skipped.
                int prevRotation = (int)OposPrinter.PTR_RP_NORMAL;
                bool success = true;
                // The presence of a FontType column, not its values, switches text rows, receipt
                // endings and slip insertion to the font-aware behaviour below.
                bool doubleHeightLanguage = buffer.Columns.Contains("FontType");
                // Counts bitmaps set from files or blobs during this call. Those bitmaps are not
                // added to Printer.Logos, so this counter is what gives each one a distinct
                // nickname.
                int bindex = 0;
                for (int i = 0; i < buffer.Rows.Count; i++)
                {
                    // Debug dump of the row from column 6 on. After column 6 the index jumps by 2
                    // more, so columns 7 and 8 are skipped and the next one printed is 9. Null,
                    // DBNull and byte-array values print as empty, but their " : " separator is
                    // still written.
                    if (verbosePrintBuffer && Log.Instance.IsDebugEnabled)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        for (int j = 6; j < buffer.Rows[i].ItemArray.Length; j++)
                        {
                            if (buffer.Rows[i].ItemArray[j] != null && buffer.Rows[i].ItemArray[j] != System.DBNull.Value && buffer.Columns[j].DataType != typeof(byte[]))
                                stringBuilder.Append(Convert.ToString(buffer.Rows[i].ItemArray[j]));
                            stringBuilder.Append(" : ");
                            //Skip default column
                            if (j == 6) j += 2;
                        }
                        Log.Instance.Debug(stringBuilder.ToString());
                    }
                    // Line type and station are read through HardwareProfileTable; the station
                    // read is given both "Station No." and "StationID", so buffers with either
                    // column name work.
                    Int32 lineType = HardwareProfileTable.ReadInt(buffer.Rows[i], "LineType", 2);
                    Int32 station = HardwareProfileTable.ReadInt(buffer.Rows[i], new string[] { "Station No.", "StationID" }, 2);

                    // The slip capability check is skipped for virtual devices, but the journal
                    // check is not. Either failure marks the buffer as failed and leaves the loop.
                    if (Printer.IsVirtual() == false && station == (int)PrintStation.Slip && Printer.CapSlpPresent == false)
                    {
                        Log.Instance.Error("Cannot Print to Slip Station: CapSlpPresent = FALSE", "PrintBuffer", "");
                        success = false;
                        break;
                    }
                    if (station == (int)PrintStation.Journal && Printer.CapJrnPresent == false)
                    {
                        Log.Instance.Error("Cannot Print to Journal Station: CapJrnPresent = FALSE", "PrintBuffer", "");
                        success = false;
                        break;
                    }

                    // StartJob opens a job on the station with the row's TransactionType.
                    if (lineType == (int)HarwareStationCommand.StartJob)
                    {
                        Int32 trantype = HardwareProfileTable.ReadInt(buffer.Rows[i], "TransactionType");
                        if (!Printer.StartPrintJob(station, trantype))
                        {
                            success = false;
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.EndJob)
                    {
                        // Font-aware buffers get the configured number of blank lines on the
                        // receipt before the job is closed; with LineFeedsAtReceiptEnd set to 3,
                        // three "\r\n" lines are printed.
                        if (station == (int)PrintStation.Receipt)
                        {
                            if (doubleHeightLanguage)
                            {
                                for (int j = 0; j < DeviceConfig.LineFeedsAtReceiptEnd; j++)
                                {
                                    if (!Printer.PrintNormal(station, "\r\n", FontType.Normal))
                                    {
                                        success = false;
                                    }
                                }
                            }
                        }
                        // Height above zero ends the job with EndPrintJob(false) and then cuts on
                        // the receipt only, passing Width when it is positive; PrintTest's last
                        // row takes this path. Height zero or less ends the job with
                        // EndPrintJob(true) and no cut. A DBNull Height throws in Convert.ToInt32.
                        if (Convert.ToInt32(buffer.Rows[i]["Height"]) > 0)
                        {
                            if (!Printer.EndPrintJob(false))
                            {
                                success = false;
                            }
                            if (station == (int)PrintStation.Receipt)
                            {
                                Int32 ncut = Convert.ToInt32(buffer.Rows[i]["Width"]);
                                if (ncut > 0)
                                {
                                    Printer.CutPaper(ncut);
                                }
                            }
                        }
                        else
                        {
                            if (!Printer.EndPrintJob(true))
                            {
                                success = false;
                            }
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.Text)
                    {
                        // Each text line is sent with "\r\n" appended. Font-aware buffers also
                        // pass the row's FontType and DesignText; otherwise Text is cast directly
                        // to string, which throws if the cell is DBNull.
                        if (doubleHeightLanguage)
                        {
                            if (!Printer.PrintNormal(station, HardwareProfileTable.ReadString(buffer.Rows[i], "Text") + "\r\n",
                                (FontType)HardwareProfileTable.ReadInt(buffer.Rows[i], "FontType"), HardwareProfileTable.ReadString(buffer.Rows[i], "DesignText")))
                            {
                                success = false;
                            }
                        }
                        else
                        {
                            if (!Printer.PrintNormal(station, (String)buffer.Rows[i]["Text"] + "\r\n"))
                            {
                                success = false;
                            }
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.Barcode)
                    {
                        // Maps the BCType name to a barcode type, with an empty name meaning
                        // EAN13. CODE128_A, CODE128_B and CODE128_C all use the parsed Code128
                        // type and prefix the data with "{A", "{B" or "{C", so "CODE128_B" with
                        // text "12AB" sends "{B12AB".
                        string pretext = "";
                        Int32 nBarcodeType = 0;
                        string strBarcodeType = HardwareProfileTable.ReadString(buffer.Rows[i], "BCType");

                        switch (strBarcodeType)
                        {
                            case "":
                            case "EAN13": nBarcodeType = (int)BarcodeType.EAN13; break;
                            case "QRCODE": nBarcodeType = (int)BarcodeType.QRcode; break;
                            case "EAN8": nBarcodeType = (int)BarcodeType.EAN8; break;
                            case "UPCA": nBarcodeType = (int)BarcodeType.UpcA; break;
                            case "UPCE": nBarcodeType = (int)BarcodeType.UpcE; break;
                            case "CODE39": nBarcodeType = (int)BarcodeType.Code39; break;
                            case "CODE128": nBarcodeType = (int)BarcodeType.Code128; break;
                            case "PDF417": nBarcodeType = (int)BarcodeType.PDF417; break;
                            case "MAXICODE": nBarcodeType = (int)BarcodeType.MaxiCode; break;
                            case "CODE128_A":
                                nBarcodeType = (int)BarcodeType.Code128Parsed;
                                pretext = "{A";
                                break;
                            case "CODE128_B":
                                nBarcodeType = (int)BarcodeType.Code128Parsed;
                                pretext = "{B";
                                break;
                            case "CODE128_C":
                                nBarcodeType = (int)BarcodeType.Code128Parsed;
                                pretext = "{C";
                                break;
                        }
                        // An unlisted name leaves the type at 0 and is then parsed as a number, so
                        // a numeric BCType like "110" is passed through as 110. A name that is
                        // neither listed nor numeric stays 0.
                        if (nBarcodeType == 0)
                        {
                            Int32.TryParse(strBarcodeType, out nBarcodeType);
                        }

                        // A BCPos of 0 means no human-readable text and 1 means text above; any
                        // other value keeps the text below.
                        Int32 textPosition = (int)OposPrinter.PTR_BC_TEXT_BELOW;
                        if (HardwareProfileTable.ReadInt(buffer.Rows[i], "BCPos", textPosition) == 0)
                        {
                            textPosition = (int)OposPrinter.PTR_BC_TEXT_NONE;
                        }
                        else if (HardwareProfileTable.ReadInt(buffer.Rows[i], "BCPos", textPosition) == 1)
                        {
                            textPosition = (int)OposPrinter.PTR_BC_TEXT_ABOVE;
                        }

                        // Text is cast directly, so a DBNull barcode text throws; Width and Height
                        // are forwarded from the row.
                        if (!Printer.PrintBarcode(station, pretext + (String)buffer.Rows[i]["Text"],
                            HardwareProfileTable.ReadInt(buffer.Rows[i], "Width"),
                            HardwareProfileTable.ReadInt(buffer.Rows[i], "Height"),
                            nBarcodeType, textPosition))
                        {
                            success = false;
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.Bitmap)
                    {
                        // Logo printing depends on the configured LogoType. For the type printed
                        // with PrintFlashedBitmap, the Text column holds the stored logo number,
                        // and 0 falls back to the configured BitmapNo. Failures here are only
                        // logged and do not fail the buffer.
                        if (DeviceConfig.LogoType == (int)LogoType.EpsonFlash)
                        {
                            Int32 nDefLogo = HardwareProfileTable.ReadInt(buffer.Rows[i], "Text");
                            if (nDefLogo == 0)
                            {
                                nDefLogo = DeviceConfig.BitmapNo;
                            }
                            if (!Printer.PrintFlashedBitmap(station, nDefLogo, (LogoAlign)DeviceConfig.LogoAlign, (LogoSize)DeviceConfig.LogoSize))
                            {
                                Log.Instance.Warn(Printer.GetLastError());
                            }
                        }
                        else if (DeviceConfig.LogoType == (int)LogoType.POSImage)
                        {
                            // For POSImage the logo file comes from LogoDownloadPath, and a
                            // station without bitmap capability skips the row with a warning.
                            // AddPrinterLogo registers the logo once per station and path, and
                            // later buffers reuse its nickname from Printer.Logos. Print failures
                            // are only logged.
                            if (!String.IsNullOrEmpty(DeviceConfig.LogoDownloadPath))
                            {
                                if (Printer.IsVirtual() == false)
                                {
                                    if (station == (int)PrintStation.Receipt && Printer.CapRecBitmap == false)
                                    {
                                        Log.Instance.Warn("Cannot Print Receipt Bitmap: CapRecBitmap = FALSE");
                                        continue;
                                    }
                                    if (station == (int)PrintStation.Slip && Printer.CapSlpBitmap == false)
                                    {
                                        Log.Instance.Warn("Cannot Print Slip Bitmap: CapSlpBitmap = FALSE");
                                        continue;
                                    }
                                }
                                // The cache key is the station number followed by the path, so
                                // station 2 with "logo.bmp" gives "2logo.bmp".
                                if (!Printer.Logos.ContainsKey(station.ToString() + DeviceConfig.LogoDownloadPath))
                                {
                                    if (!AddPrinterLogo(station, DeviceConfig.LogoDownloadPath, Printer.LogoAlign))
                                    {
                                        continue;
                                    }
                                }
                                if (!Printer.PrintBitmap(station, Printer.Logos[station.ToString() + DeviceConfig.LogoDownloadPath]))
                                {
                                    Log.Instance.Warn(Printer.GetLastError());
                                }
                            }
                            else
                            {
                                Log.Instance.Warn(string.Format("Cannot print logo as device configurations do not match: LogoType={0}, LogoDownloadPath={1}",
                                    DeviceConfig.LogoType, DeviceConfig.LogoDownloadPath));
                            }
                        }
                        else
                        {
                            Log.Instance.Warn($"Unsupported bitmap LogoType: {DeviceConfig.LogoType}");
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.Insert)
                    {
                        // Shows the row's Text as a status message, if there is one, before
                        // waiting for the page to be inserted.
                        string promptText = HardwareProfileTable.ReadString(buffer.Rows[i], "Text");
                        if (!String.IsNullOrEmpty(promptText))
                        {
                            Printer.UpdateStatusMessage(promptText);
                        }
                        if (!Printer.InsertPage())
                        {
                            success = false;
                        }
                        else if (station == (int)PrintStation.Slip && doubleHeightLanguage)
                        {
                            // Feed linefeeds so the slip can be placed under printhead
                            if (Printer.IsVirtual() == false)
                            {
                                // For a font-aware buffer on a real slip station,
                                // LineFeedsAtInvoiceTop blank lines are fed after insertion; the
                                // count is the device property set in LoadDevice.
                                for (int j = 0; j < Printer.LineFeedsAtInvoiceTop; j++)
                                {
                                    if (!Printer.PrintNormal(station, "\r\n"))
                                    {
                                        success = false;
                                    }
                                }
                            }
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.Remove)
                    {
                        // Same prompt handling as Insert, followed by waiting for the page to be
                        // removed.
                        string promptText = HardwareProfileTable.ReadString(buffer.Rows[i], "Text");
                        if (!String.IsNullOrEmpty(promptText))
                        {
                            Printer.UpdateStatusMessage(promptText);
                        }
                        if (!Printer.RemovePage())
                        {
                            success = false;
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.Rotate)
                    {
                        // Width selects the rotation: 0 normal, 1 right 90, 2 rotated 180, 3 left
                        // 90. Any other value leaves -1 and sends nothing. prevRotation changes
                        // only when RotatePrint succeeds, so a failed rotation is not treated as
                        // in force.
                        Int32 iNewRotation = -1;
                        Int32 dir = HardwareProfileTable.ReadInt(buffer.Rows[i], "Width");
                        if (dir == 0)
                        {
                            iNewRotation = (int)OposPrinter.PTR_RP_NORMAL;
                        }
                        else if (dir == 1)
                        {
                            iNewRotation = (int)OposPrinter.PTR_RP_RIGHT90;
                        }
                        else if (dir == 2)
                        {
                            iNewRotation = (int)OposPrinter.PTR_RP_ROTATE180;
                        }
                        else if (dir == 3)
                        {
                            iNewRotation = (int)OposPrinter.PTR_RP_LEFT90;
                        }
                        if (iNewRotation != -1 && iNewRotation != prevRotation)
                        {
                            if (!Printer.RotatePrint(station, iNewRotation))
                            {
                                success = false;
                            }
                            else
                            {
                                prevRotation = iNewRotation;
                            }
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.Graphic)
                    {
                        // Not supported by OPOS
                    }
                    else if (lineType == (int)HarwareStationCommand.BMPFile)
                    {
                        // Text holds a file path; a row with an empty path or a missing file is
                        // skipped without a warning.
                        string sPath = HardwareProfileTable.ReadString(buffer.Rows[i], "Text");

                        if (!String.IsNullOrEmpty(sPath) &&
                            File.Exists(sPath))
                        {
                            if (Printer.IsVirtual() == false)
                            {
                                if (station == (int)PrintStation.Receipt && Printer.CapRecBitmap == false)
                                {
                                    Log.Instance.Warn("Cannot Print Receipt Bitmap: CapRecBitmap = FALSE");
                                    continue;
                                }
                                if (station == (int)PrintStation.Slip && Printer.CapSlpBitmap == false)
                                {
                                    Log.Instance.Warn("Cannot Print Slip Bitmap: CapSlpBitmap = FALSE");
                                    continue;
                                }
                            }

                            // BCPos is reused as the bitmap alignment.
                            LogoAlign alignment = (LogoAlign)HardwareProfileTable.ReadInt(buffer.Rows[i], "BCPos");
                            Int32 LogoNick;
                            // Nicknames for these one-off bitmaps start above the cached logo
                            // nicknames on a real device and at 1 on a virtual one, plus bindex.
                            // With two cached logos, the first file in a buffer gets 3 and the
                            // second gets 4. Failures to set or print are only logged.
                            if (Printer.IsVirtual() == false)
                            {
                                LogoNick = Printer.Logos.Count + 1 + bindex;
                            }
                            else
                            {
                                LogoNick = 1 + bindex;
                            }
                            bindex++;
                            if (Printer.SetBitmap(LogoNick, station, sPath, alignment))
                            {
                                if (!Printer.PrintBitmap(station, LogoNick))
                                {
                                    Log.Instance.Warn("PrintBitmapFile (PrintBitmap): " + Printer.GetLastError());
                                }
                            }
                            else
                            {
                                Log.Instance.Warn("PrintBitmapFile (SetBitmap): " + Printer.GetLastError());
                            }
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.BMPBlob)
                    {
                        // Text holds the image format, used as the temp file's extension. Dots are
                        // trimmed from both ends, so ".png" becomes "png", and an empty format
                        // means "bmp".
                        String format = HardwareProfileTable.ReadString(buffer.Rows[i], "Text");
                        format = format.Trim(new char[] { '.' }); //If user supplies leading . in Format, remove it.
                        if (String.IsNullOrEmpty(format))
                        {
                            format = "bmp";
                        }
                        // The image itself is base64 in the "Xml" column, and an empty value skips
                        // the row. Invalid base64 throws FormatException; that is not an
                        // OposDeviceException, so it is rethrown without a retry.
                        string sBase64Image = HardwareProfileTable.ReadString(buffer.Rows[i], "Xml");
                        if (!String.IsNullOrEmpty(sBase64Image))
                        {
                            // The GUID keeps file names unique. A format containing characters not
                            // allowed in file names skips the row.
                            string tempFileName = "LS_HWST_" + Guid.NewGuid().ToString() + "." + format;
                            if (tempFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                            {
                                Log.Instance.Warn($"PrintBitmapBlob: invalid image format [{format}]");
                                continue;
                            }
                            string tempFilePath = Path.GetTempPath() + tempFileName;
                            // The decoded image is written to the temp folder and then handled
                            // like a BMPFile row, with the same capability checks, nickname
                            // numbering and shared bindex.
                            File.WriteAllBytes(tempFilePath, Convert.FromBase64String(sBase64Image));

                            if (Printer.IsVirtual() == false)
                            {
                                if (station == (int)PrintStation.Receipt && Printer.CapRecBitmap == false)
                                {
                                    Log.Instance.Warn("Cannot Print Receipt Bitmap: CapRecBitmap = FALSE");
                                    continue;
                                }
                                if (station == (int)PrintStation.Slip && Printer.CapSlpBitmap == false)
                                {
                                    Log.Instance.Warn("Cannot Print Slip Bitmap: CapSlpBitmap = FALSE");
                                    continue;
                                }
                            }

                            LogoAlign alignment = (LogoAlign)HardwareProfileTable.ReadInt(buffer.Rows[i], "BCPos");
                            Int32 LogoNick;
                            if (Printer.IsVirtual() == false)
                            {
                                LogoNick = Printer.Logos.Count + 1 + bindex;
                            }
                            else
                            {
                                LogoNick = 1 + bindex;
                            }
                            bindex++;
                            if (Printer.SetBitmap(LogoNick, station, tempFilePath, alignment))
                            {
                                if (!Printer.PrintBitmap(station, LogoNick))
                                {
                                    Log.Instance.Warn("PrintBitmapBlob (PrintBitmap): " + Printer.GetLastError());
                                }
                            }
                            else
                            {
                                Log.Instance.Warn("PrintBitmapBlob (SetBitmap): " + Printer.GetLastError());
                            }
                        }
                    }
                    else if (lineType == (int)HarwareStationCommand.ChangePrintSide)
                    {
                        // Width holds the side to print on. Only devices implementing
                        // IBothSidesPrinter support this, and failures are only logged.
                        int direction = HardwareProfileTable.ReadInt(buffer.Rows[i], "Width");
                        if (Device is IBothSidesPrinter)
                        {
                            if (!((IBothSidesPrinter)Device).ChangePrintSide(direction))
                            {
                                Log.Instance.Warn($"ChangePrintSide ({direction}): {Printer.GetLastError()}");
                            }
                        }
                        else
                        {
                            Log.Instance.Warn($"ChangePrintSide ({direction}): Device is NOT of type IBothSidesPrinter");
                        }
                    }
                    // Checked after each row's command, so later rows are not sent once one fails;
                    // the exception carries the device's error state into the catch below.
                    if (!success)
                    {
                        throw new OposDeviceException(Printer);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Only the first attempt retries, and the offline code is not retried. Any other
                // device error resets Loaded, re-subscribes events around a CloseDevice/OpenDevice
                // pair and reprints the whole converted buffer from its first row with retry off,
                // so rows sent before the failure are sent again. Non-device exceptions and
                // failures of the second attempt are logged and rethrown.
                if (retry)
                {
                    OposDeviceException odex = ex as OposDeviceException;
                    if(odex != null)
                    {
                        if (odex.ErrorCode == OposConstants.OPOS_E_OFFLINE)
                        {
                            Log.Instance.Error("Error code 108 received. Device is not online or not reachable and a retry will not be attempted.");
                            Log.Instance.Error(odex);
                            throw;
                        }
                        else
                        {
                            Log.Instance.Warn($"Error code {odex.ErrorCode} received. Attempting to restart device and retrying print job.");
                            Loaded = false;
                            DeRegisterEvent();
                            Printer.CloseDevice();
                            Printer.OpenDevice();
                            RegisterEvent();
                            Loaded = true;
                            // The recursive call re-enters DeviceLock on this thread and releases
                            // only its own entry, so the lock stays held until this call's
                            // finally. Exceptions from it propagate from here without a further
                            // retry.
                            PrintBuffer(buffer, verbosePrintBuffer, false);
                            Log.Instance.Debug("Retrying print job was successful");
                            return true;
                        }
                    }
                }
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        /// <summary>
        /// Registers a logo file in the device under the next free nickname and caches it in
        /// Printer.Logos, keyed by station plus path. Returns false for an empty path, a null
        /// Printer or a failed SetBitmap. A key that is already cached returns true without
        /// contacting the device.
        /// </summary>
        private bool AddPrinterLogo(int station, string bitmapFile, LogoAlign alignment)
        {
            Log.Instance.Debug("");
            if (String.IsNullOrEmpty(bitmapFile))
            {
                return false;
            }
            if (Printer == null)
            {
                return false;
            }
            // Logo already set in printer
            if (Printer.Logos.ContainsKey(station.ToString() + bitmapFile))
            {
                return true;
            }
            // Nicknames count up from 1, so with no cached logos the first gets 1. The key is
            // added only after SetBitmap succeeds, so a failed logo is tried again on the next
            // request.
            Int32 LogoNick = Printer.Logos.Count + 1;
            if (!Printer.SetBitmap(LogoNick, station, bitmapFile, alignment))
            {
                Log.Instance.Warn("AddPrinterLogo (SetBitmap): " + Printer.GetLastError());
                return false;
            }
            Printer.Logos.Add(station.ToString() + bitmapFile, LogoNick);

            return true;
        }

        /// <summary>
        /// Returns a copy of dt in which every Int64 column is Int32. Clone copies only the schema,
        /// so column types can still be changed before any rows exist; ImportRow then copies each
        /// row, converting its values to the new column types.
        /// </summary>
        private static DataTable ConvertDataTableToInt32(DataTable dt)
        {
            DataTable newTable = dt.Clone();
            int columnCount = newTable.Columns.Count;
            for (int colIndex = 0; colIndex < columnCount; colIndex++)
            {
                // Only Int64 columns change; other types, including other integer widths, keep
                // their type.
                if (newTable.Columns[colIndex].DataType == typeof(System.Int64))
                {
                    newTable.Columns[colIndex].DataType = System.Type.GetType("System.Int32");
                }
            }
            for (int index = 0; index < dt.Rows.Count; index++)
            {
                newTable.ImportRow(dt.Rows[index]);
            }
            return newTable;
        }
    }
}
