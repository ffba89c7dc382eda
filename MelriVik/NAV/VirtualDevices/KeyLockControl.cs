/*
 * A virtual key lock whose position the operator picks from a list, where the list index plus one
 * gives the OPOS position. m_keyPosition is shared state guarded by the m_turned monitor. Turn
 * changes it and wakes every waiter, and waitForKeyLockChange sleeps on that monitor until the
 * wanted position appears or its time runs out.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// An on-screen key lock with the OPOS positions lock (1), normal (2) and supervisor (3). Each
    /// turn reaches the local event and the WCF client.
    /// </summary>
    [ServiceBehavior(UseSynchronizationContext = false)]
    public class KeyLockControl : OposControl, IKeyLock
    {
        private const int LOCK_KT_STANDARD = 1;

        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        private readonly object m_turned = new object();
        private IKeyLockCallback m_callback;
        /// <summary>
        /// Starts at normal, which matches the list's initial SelectedIndex of 1.
        /// </summary>
        private int m_keyPosition = OPOSKeyLock.LOCK_KP_NORM;
        private ComboBox cmbPosition;

        public event EventHandler<KeyLockEventArgs> OnDataEvent;

        public KeyLockControl() : base()
        {
            InitializeComponent();
            DeviceType = "KeyLock";
        }

        public int KeyPosition { get { return m_keyPosition; } }
        public int CapKeyLockType { get { return LOCK_KT_STANDARD; } }
        public string ElectronicKeyValue { get { return ""; } }

        public override bool LoadConfigXml(string configXml)
        {
            m_callback = CurrentCallback(m_callback);
            LoadConfig((KeyLockConfig)Config.LoadFromXml(configXml, typeof(KeyLockConfig)));
            return true;
        }

        /// <summary>
        /// Waits until the key is turned to the position asked for (any position for
        /// LOCK_KP_ANY), for at most the timeout in milliseconds (-1 waits for ever).
        /// </summary>
        public bool waitForKeyLockChange(int keyPosition, int timeout)
        {
            lock (m_turned)
            {
                int start = Environment.TickCount;
                // LOCK_KP_ANY compares against the position at the start of the wait, so any
                // change from that position ends the wait.
                int position = m_keyPosition;
                // The condition is tested again after every wake-up, because PulseAll wakes all
                // waiters, including those whose wanted position has not come.
                while (keyPosition == OPOSKeyLock.LOCK_KP_ANY ? m_keyPosition == position : m_keyPosition != keyPosition)
                {
                    // For example, a timeout of 5000 with 3000 ms gone leaves 2000. A negative
                    // timeout waits with Timeout.Infinite. The int subtraction of TickCount values
                    // stays correct across its wrap-around.
                    int left = timeout < 0 ? Timeout.Infinite : timeout - (Environment.TickCount - start);
                    // A timeout of 0 returns false at once unless the position already matches.
                    if (timeout >= 0 && left <= 0)
                        return false;
                    Monitor.Wait(m_turned, left);
                }
                return true;
            }
        }

        public bool SetProperty(string key, object value)
        {
            m_properties[key] = value;
            return true;
        }

        public object GetProperty(string key)
        {
            return m_properties.ContainsKey(key) ? m_properties[key] : null;
        }

        /// <summary>
        /// Turns the key to the position the operator chose.
        /// </summary>
        private void Turn(int keyPosition)
        {
            // The position is changed and pulsed inside the lock, so a waiter cannot miss a turn
            // between its test and its Wait.
            lock (m_turned)
            {
                m_keyPosition = keyPosition;
                Monitor.PulseAll(m_turned);
            }
            // The list, event and callback are updated outside the lock, so slow receivers do not
            // hold up the waiters. Subtracting one turns the position back into the list index.
            OnUI(() => cmbPosition.SelectedIndex = keyPosition - 1);
            OnDataEvent?.Invoke(this, new KeyLockEventArgs(DeviceID, ElectronicKeyValue, keyPosition));
            m_callback?.OnDataEvent(DeviceID, ElectronicKeyValue, keyPosition);
        }

        private void cmbPosition_SelectionChangeCommitted(object sender, EventArgs e)
        {
            Turn(cmbPosition.SelectedIndex + 1);
        }

        private void InitializeComponent()
        {
            this.cmbPosition = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // cmbPosition
            // 
            this.cmbPosition.Dock = System.Windows.Forms.DockStyle.Top;
            this.cmbPosition.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPosition.Items.AddRange(new object[] { "Lock", "Normal", "Supervisor" });
            this.cmbPosition.Name = "cmbPosition";
            this.cmbPosition.SelectedIndex = 1;
            this.cmbPosition.Size = new System.Drawing.Size(193, 30);
            this.cmbPosition.SelectionChangeCommitted += new System.EventHandler(this.cmbPosition_SelectionChangeCommitted);
            // 
            // KeyLockControl
            // 
            this.Controls.Add(this.cmbPosition);
            this.Name = "KeyLockControl";
            this.Size = new System.Drawing.Size(193, 68);
            this.ResumeLayout(false);
        }
    }
}
