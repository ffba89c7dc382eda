/*
 * Drives a single ReceiptForm window that stands in for point-of-service hardware, with the window
 * as the one piece of state every call shares. Init methods first make sure the window exists and
 * is visible through ShowForm, then register a device on it. Close methods hide a device only
 * while the window is alive. Operations forward straight to the form. Most methods catch
 * exceptions, keep the message for GetLastError and report failure as false, so callers must check
 * the bool rather than rely on exceptions.
 */
using System;
using System.Windows.Forms;
using MelriVik.NAV.Opos;


namespace MelriVik.NAV.VirtualDevices
{
    public class VirtualDevicesControl
    {
        /// <summary>
        /// The shared window. It is either given to the constructor or built lazily by ShowForm,
        /// and it is replaced by a new instance once it has been disposed.
        /// </summary>
        private ReceiptForm m_form;
        /// <summary>
        /// Message of the most recent caught exception. It is never cleared by a later successful
        /// call, so it tells what last failed, not what the last call did.
        /// </summary>
        private string m_strLastError;

        /// <summary>
        /// Leaves m_form null, so the first Init call creates the window.
        /// </summary>
        public VirtualDevicesControl()
        {
        }

        /// <summary>
        /// The supplied form is used until it is disposed. After that, ShowForm swaps in a fresh
        /// ReceiptForm.
        /// </summary>
        public VirtualDevicesControl(ReceiptForm form)
        {
            m_form = form;

        }

        /// <summary>
        /// Returns null until some call has caught an exception.
        /// </summary>
        public String GetLastError()
        {
            return m_strLastError;
        }

        /// <summary>
        /// ShowForm runs before AddFiscalPrinter so the device is added to a live, visible window.
        /// This method has no try block, so any exception reaches the caller instead of being
        /// stored.
        /// </summary>
        public bool InitFiscalPrinter()
        {
            ShowForm();
            m_form.AddFiscalPrinter();

            return true;
        }

        /// <summary>
        /// Close methods share one pattern. With no window, or a disposed one, there is nothing to
        /// hide and the result is still true. False means the form's Hide call threw.
        /// </summary>
        public bool CloseFiscalPrinter()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideFiscalPrinter();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// PrinterNumber is accepted but not passed on, so every printer number adds the same
        /// printer to the form.
        /// </summary>
        public bool InitPrinter(int PrinterNumber)
        {
            ShowForm();
            m_form.AddPrinter();

            return true;
        }

        public bool InitEFT()
        {
            ShowForm();
            m_form.AddEFT();

            return true;
        }

        public bool CloseEFT()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideEFT();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        public bool ClosePrinter()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HidePrinter();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// With no window yet, this returns false and leaves m_strLastError unchanged, so
        /// GetLastError may report an older failure or null.
        /// </summary>
        public bool PrintNormal(int Station, String Text)
        {
            try
            {
                if (m_form == null)
                {
                    return false;
                }
                m_form.PrintNormal(Station, Text);
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;

        }

        /// <summary>
        /// A closed window is disposed and cannot be shown again, so a disposed form is replaced
        /// here. This lets Init succeed after the user closes the window. Show is called only when
        /// the form is hidden.
        /// </summary>
        private bool ShowForm()
        {
            if (m_form == null || m_form.IsDisposed)
            {
                m_form = new ReceiptForm();
            }

            if (!m_form.Visible)
            {
                m_form.Show();
            }
            return true;
        }

        /// <summary>
        /// From here on, Init methods wrap ShowForm and the Add call in one try. A failure in
        /// either step is recorded and gives false.
        /// </summary>
        public bool InitLineDisplay()
        {
            try
            {
                ShowForm();
                m_form.AddLineDisplay();
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;
            
        }

        public bool CloseLineDisplay()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideLineDisplay();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forwards to the form without a null check. Called before any Init on a parameterless
        /// instance, the resulting NullReferenceException is caught and its message recorded.
        /// </summary>
        public bool DisplayTextAt(int row, int column, string text)
        {
            try
            {
                m_form.DisplayTextAt(row, column, text);
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The form receives an empty string as its first argument. Amount and currency code are
        /// passed on unchanged.
        /// </summary>
        public bool Purchase(decimal amount,int curencyCode)
		{
            try
            {
                m_form.Purchase("",amount,curencyCode);
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;		
		}

        public bool InitMSR()
        {
            try
            {
                ShowForm();
                m_form.AddMSR();
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;

        }

        public bool CloseMSR()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideMSR();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// deviceID defaults to empty. The same ID later selects the scanner in CloseScanner and
        /// GetScanner.
        /// </summary>
        public bool InitScanner(String deviceID = "")
        {
            try
            {
                ShowForm();
                m_form.AddScanner(deviceID);
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;

        }

        /// <summary>
        /// Hides every scanner through one form call. CloseScanner below targets a single ID.
        /// </summary>
        public bool CloseScanners()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideScanners();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }


        public bool CloseScanner(String deviceID = "")
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideScanner(deviceID);
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always passes the empty device ID, which is the default that InitScanner registers
        /// under.
        /// </summary>
        public bool EnableScanner()
        {
            try
            {
                m_form.EnableScanner("");
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same empty ID as EnableScanner, so the two act on the same scanner.
        /// </summary>
        public bool DisableScanner()
        {
            try
            {
                m_form.DisableScanner("");
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        public bool EnableMSR()
        {
            try
            {
                m_form.EnableMSR();
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        public bool DisableMSR()
        {
            try
            {
                m_form.DisableMSR();
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        public bool InitKeyLock()
        {
            try
            {
                ShowForm();
                m_form.AddKeyLock();
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;

        }

        public bool CloseKeyLock()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideKeyLock();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Without a live window this reports LOCK_KP_LOCK, the locked position, instead of
        /// throwing. Callers polling before InitKeyLock or after the window closes see a locked
        /// key.
        /// </summary>
        public int KeyLockState
        {
            get {
                if (m_form == null || m_form.IsDisposed)
                    return OPOSKeyLock.LOCK_KP_LOCK;
                        
                return m_form.KeyLockState;
                }
        }

        /// <summary>
        /// drawerID defaults to empty, and that matches the fixed empty ID used by IsDrawerOpen and
        /// OpenDrawer.
        /// </summary>
        public bool InitDrawer(String drawerID = "")
        {
            try
            {
                ShowForm();
                m_form.AddDrawer(drawerID);
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;

        }

        public bool CloseDrawer()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideDrawer();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports closed when no window exists. This method has no try block, so an exception from
        /// the form reaches the caller.
        /// </summary>
        public bool IsDrawerOpen()
        {
            if (m_form == null || m_form.IsDisposed)
                return false;

            return m_form.IsDrawerOpen("");
        }

        /// <summary>
        /// With no live window nothing opens, yet the result is true.
        /// </summary>
        public bool OpenDrawer()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.OpenDrawer("");
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        public bool InitScale()
        {
            try
            {
                ShowForm();
                m_form.AddScale();
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;

        }

        public bool CloseScale()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideScale();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        public bool InitToneIndicator()
        {
            try
            {
                ShowForm();
                m_form.AddToneIndicator();
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;

        }

        public bool CloseToneIndicator()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideToneIndicator();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        public bool InitDallasKey()
        {
            try
            {
                ShowForm();
                m_form.AddDallasKey();
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }

            return true;

        }

        public bool CloseDallasKey()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.HideDallasKey();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The device properties read m_form directly with no null or disposed check. Read them
        /// only after an Init call has created the window. They return whatever object the form
        /// currently holds.
        /// </summary>
        public IFiscalPrinter FiscalPrinter
        {
          get { return m_form.FiscalPrinter;}
        }

        public IPrinter Printer
        {
            get { return m_form.Printer; }
        }

        public IDisplay Linedisplay
        {
            get { return m_form.Linedisplay; }
        }

        public IMSR Msr
        {
            get { return m_form.Msr; }
        }

        public IScanner Scanner
        {
            get { return m_form.Scanner; }
        }


        /// <summary>
        /// Looks up a scanner by the ID given to InitScanner. GetDrawer works the same way with
        /// drawer IDs.
        /// </summary>
        public IScanner GetScanner(String deviceID)
        {
            return m_form.GetScanner(deviceID);
        }

        public IKeyLock KeyLock
        {
            get { return m_form.KeyLock; }
        }

        public IDrawer Drawer
        {
            get { return m_form.Drawer; }
        }

        public IDrawer GetDrawer(String drawerID)
        {
            return m_form.GetDrawer(drawerID);
        }


        public IScale Scale
        {
            get { return m_form.Scale; }
        }

        public IToneIndicator ToneIndicator
        {
            get { return m_form.ToneIndicator; }
        }

        public IDallasKey DallasKey
        {
            get { return m_form.DallasKey; }
        }


        public IPay EFT
        {
            get { return m_form.EFT; }
        }

        /// <summary>
        /// Calls each Close method in turn. Every one catches its own exceptions and returns false,
        /// and CloseAll ignores those results. So one failing device does not stop the rest,
        /// CloseAll still returns true, and m_strLastError holds the message of the last device
        /// that failed.
        /// </summary>
        public bool CloseAll()
        {
            try
            {
                if (m_form != null && !m_form.IsDisposed)
                {
                    this.CloseDrawer();
                    this.CloseKeyLock();
                    this.CloseLineDisplay();
                    this.CloseMSR();
                    this.ClosePrinter();
                    this.CloseScale();
                    this.CloseScanners();
                    this.CloseToneIndicator();
                    this.CloseDallasKey();
                    this.CloseFiscalPrinter();
                }
            }
            catch (Exception e)
            {
                m_strLastError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disposing leaves m_form set but IsDisposed true. The next Init then makes ShowForm build
        /// a new window. This requires m_form to be non-null when called.
        /// </summary>
        public void ResetForm()
        {
            m_form.Dispose();
        }
    }
}
