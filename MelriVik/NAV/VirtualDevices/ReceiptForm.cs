/*
 * Hosts the virtual devices in one window and forwards the HWST's requests to them. Each Add call
 * creates its device the first time, wraps it in a titled group box inside a flow panel and shows
 * it; later calls only show the box again. Hide calls hide the box but keep the device and its
 * state. Single devices are held in properties, while drawers and scanners sit in dictionaries
 * keyed by ID. The forwarding methods look drawers and scanners up by ID and fall back to Drawer
 * or Scanner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// The window of the virtual devices: each device is added once, in a frame of its own, and
    /// hiding it only hides the frame. Drawers and scanners are kept by their IDs; "" or an unknown
    /// ID means the first one added.
    /// </summary>
    public class ReceiptForm : Form
    {
        /// <summary>
        /// Keyed by the ID given to AddDrawer; each control's DeviceID is set to its key.
        /// </summary>
        private readonly Dictionary<string, DrawerControl> m_drawers = new Dictionary<string, DrawerControl>();
        private readonly Dictionary<string, ScannerControl> m_scanners = new Dictionary<string, ScannerControl>();
        /// <summary>
        /// Fills the window; each device's group box is added to it in the order the devices are
        /// first added.
        /// </summary>
        private FlowLayoutPanel m_devices;

        public ReceiptForm()
        {
            InitializeComponent();
        }

        public FiscalPrinterControl FiscalPrinter { get; private set; }
        public PrinterControl Printer { get; private set; }
        public LineDisplayControl Linedisplay { get; private set; }
        public MSRControl Msr { get; private set; }
        public KeyLockControl KeyLock { get; private set; }
        public new ScaleControl Scale { get; private set; }
        public ToneIndicatorControl ToneIndicator { get; private set; }
        public DallasKeyControl DallasKey { get; private set; }
        public EFTControl EFT { get; private set; }

        public ScannerControl Scanner
        {
            // Null until a scanner has been added; it is the fallback for unknown IDs.
            get { return m_scanners.Values.FirstOrDefault(); }
        }

        public DrawerControl Drawer
        {
            get { return m_drawers.Values.FirstOrDefault(); }
        }

        public int KeyLockState
        {
            get { return KeyLock.KeyPosition; }
        }

        public ScannerControl GetScanner(string deviceID)
        {
            // An ID that is not a key, such as one never added, falls back to Scanner, which is
            // null when no scanner exists.
            return m_scanners.ContainsKey(deviceID ?? "") ? m_scanners[deviceID] : Scanner;
        }

        public DrawerControl GetDrawer(string drawerID)
        {
            return m_drawers.ContainsKey(drawerID ?? "") ? m_drawers[drawerID] : Drawer;
        }

        public void AddFiscalPrinter() { FiscalPrinter = AddDevice(FiscalPrinter, "Fiscal printer"); }
        public void AddPrinter() { Printer = AddDevice(Printer, "Printer"); }
        public void AddEFT() { EFT = AddDevice(EFT, "EFT"); }
        public void AddLineDisplay() { Linedisplay = AddDevice(Linedisplay, "Line display"); }
        public void AddMSR() { Msr = AddDevice(Msr, "MSR"); }
        public void AddKeyLock() { KeyLock = AddDevice(KeyLock, "Key lock"); }
        public void AddScale() { Scale = AddDevice(Scale, "Scale"); }
        public void AddToneIndicator() { ToneIndicator = AddDevice(ToneIndicator, "Tone indicator"); }
        public void AddDallasKey() { DallasKey = AddDevice(DallasKey, "Dallas key"); }

        public void AddDrawer(string drawerID)
        {
            // Passing the existing control, if any, makes a repeated ID reuse and reshow it rather
            // than create a second frame.
            m_drawers[drawerID] = AddDevice(m_drawers.ContainsKey(drawerID) ? m_drawers[drawerID] : null, "Drawer " + drawerID);
            m_drawers[drawerID].DeviceID = drawerID;
        }

        public void AddScanner(string deviceID)
        {
            m_scanners[deviceID] = AddDevice(m_scanners.ContainsKey(deviceID) ? m_scanners[deviceID] : null, "Scanner " + deviceID);
            m_scanners[deviceID].DeviceID = deviceID;
        }

        public void HideFiscalPrinter() { HideDevice(FiscalPrinter); }
        public void HidePrinter() { HideDevice(Printer); }
        public void HideEFT() { HideDevice(EFT); }
        public void HideLineDisplay() { HideDevice(Linedisplay); }
        public void HideMSR() { HideDevice(Msr); }
        public void HideKeyLock() { HideDevice(KeyLock); }
        public void HideDrawer() { HideDevice(Drawer); }
        public void HideScale() { HideDevice(Scale); }
        public void HideToneIndicator() { HideDevice(ToneIndicator); }
        public void HideDallasKey() { HideDevice(DallasKey); }
        public void HideScanner(string deviceID) { HideDevice(GetScanner(deviceID)); }

        public void HideScanners()
        {
            // Hides each scanner's frame; the controls and their enable state stay as they were.
            foreach (ScannerControl scanner in m_scanners.Values)
                HideDevice(scanner);
        }

        public bool PrintNormal(int station, string text)
        {
            return Printer.PrintNormal(station, text);
        }

        public bool DisplayTextAt(int row, int column, string text)
        {
            // Attribute 0 is passed for every text written this way.
            return Linedisplay.DisplayTextAt(row, column, text, 0);
        }

        public EFTResponse Purchase(string transactionId, decimal amount, int currencyCode)
        {
            // The currency code travels as its decimal text, so 100 becomes "100".
            return EFT.Purchase(new AmountBreakdown() { TotalAmount = amount, CurrencyCode = currencyCode.ToString() }, transactionId);
        }

        public bool EnableScanner(string deviceID) { return GetScanner(deviceID).EnableForScan(); }
        public bool DisableScanner(string deviceID) { return GetScanner(deviceID).DisableForScan(); }
        public bool EnableMSR() { return Msr.EnableForSwipe(); }
        public bool DisableMSR() { return Msr.DisableForSwipe(); }
        /// <summary>
        /// IsDrawerOpen and OpenDrawer resolve the drawer the same way as scanners, so an unknown
        /// ID reaches Drawer.
        /// </summary>
        public bool IsDrawerOpen(string drawerID) { return GetDrawer(drawerID).IsDrawerOpen(); }
        public bool OpenDrawer(string drawerID) { return GetDrawer(drawerID).OpenDrawer(); }

        /// <summary>
        /// Shows the device, made and framed under its title the first time.
        /// </summary>
        private T AddDevice<T>(T device, string title) where T : Control, new()
        {
            if (device == null)
            {
                // Created with its parameterless constructor, which the new() constraint requires,
                // and placed clear of the frame's border and caption.
                device = new T();
                GroupBox frame = new GroupBox() { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                device.Location = new System.Drawing.Point(6, 18);
                frame.Controls.Add(device);
                m_devices.Controls.Add(frame);
            }
            // Parent is the frame made above, so this shows the device whether it was just made or
            // hidden before.
            device.Parent.Visible = true;
            return device;
        }

        private void HideDevice(Control device)
        {
            // A device never added is skipped rather than created.
            if (device != null)
                device.Parent.Visible = false;
        }

        private void InitializeComponent()
        {
            this.m_devices = new System.Windows.Forms.FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // m_devices
            // 
            this.m_devices.AutoScroll = true;
            this.m_devices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_devices.Name = "m_devices";
            // 
            // ReceiptForm
            // 
            this.ClientSize = new System.Drawing.Size(766, 742);
            this.Controls.Add(this.m_devices);
            this.Name = "ReceiptForm";
            this.Text = "Virtual Devices";
            this.ResumeLayout(false);
        }
    }
}
