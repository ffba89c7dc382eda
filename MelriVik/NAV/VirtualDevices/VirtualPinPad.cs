/*
 * Shows an EFT request in a window and passes the operator's answer back through events. The Set
 * methods store request data in fields on the calling thread and move every label change onto the
 * UI thread through OnUI. Each button first records its outcome in Result or CustomResponse and
 * only then raises its event, so a handler reads the answer from the form. The custom response
 * reuses the amount, tender and transaction id saved by SetRequestLabelsThreadSafe, so that call
 * must come before the operator presses Custom Response.
 */
using System;
using System.Windows.Forms;

using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// The virtual EFT's pin pad window: it shows the request, and the operator accepts it, rejects
    /// it or answers with a response of their own (the status and message chosen in the window).
    /// The Set methods may be called from any thread.
    /// </summary>
    public class VirtualPinPad : Form
    {
        /// <summary>
        /// Pending is the only member; its name is what the matching overload writes into the
        /// status label.
        /// </summary>
        public enum TransactionStatus
        {
            Pending
        }

        /// <summary>
        /// The delegates take no arguments, so a handler reads Result or CustomResponse from the
        /// form.
        /// </summary>
        public delegate void AcceptButtonDelegate();
        public delegate void RejectButtonDelegate();
        public delegate void ClosePinPadDelegeta();
        public delegate void ReturnCustomResponseDelegeta();

        public event AcceptButtonDelegate AcceptButtonPressed;
        public event RejectButtonDelegate RejectButtonPressed;
        public event ClosePinPadDelegeta PinPadClosed;
        public event ReturnCustomResponseDelegeta ReturnCustomResponse;

        /// <summary>
        /// Filled by SetRequestLabelsThreadSafe and read by btnCustom_Click; they keep their
        /// default values until a request has been shown.
        /// </summary>
        private AmountBreakdown m_amountBreakdown;
        private TenderType m_tenderType;
        private string m_transactionId;

        private Label lblOperation;
        private Label lblAmount;
        private Label lblRequest;
        private Label lblStatus;
        private Label lblResponse;
        private ComboBox cmbCustomStatus;
        private TextBox txtCustomMessage;
        private Button btnAccept;
        private Button btnReject;
        private Button btnCustom;

        public VirtualPinPad()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 1 when the operator accepted the request, 0 when they rejected it.
        /// </summary>
        public int Result { get; private set; }

        /// <summary>
        /// Replaced by each Custom Response press; read it from a ReturnCustomResponse handler.
        /// </summary>
        public EFTResponse CustomResponse { get; private set; }

        public void ClearResponseLabelsThreadSafe()
        {
            OnUI(() => lblResponse.Text = "");
        }

        /// <summary>
        /// The fields are assigned before the label update; a null amountBreakdown throws when
        /// TotalAmount is read while the label text is built.
        /// </summary>
        public void SetRequestLabelsThreadSafe(AmountBreakdown amountBreakdown, string currencyCode, TenderType tenderType, string transactionId, string eftTransactionId)
        {
            m_amountBreakdown = amountBreakdown;
            m_tenderType = tenderType;
            m_transactionId = transactionId;
            OnUI(() => lblRequest.Text = String.Format("{0} {1} {2} {3} {4}", amountBreakdown.TotalAmount, currencyCode, tenderType, transactionId, eftTransactionId));
        }

        public void SetOperationLabelThreadSafe(string operation)
        {
            OnUI(() => lblOperation.Text = operation);
        }

        public void SetAmountLabelThreadSafe(string amount)
        {
            OnUI(() => lblAmount.Text = amount);
        }

        public void SetResponseStatusLabelThreadSafe(TransactionStatus status)
        {
            OnUI(() => lblStatus.Text = status.ToString());
        }

        public void SetResponseStatusLabelThreadSafe(AuthorizationStatus status)
        {
            OnUI(() => lblStatus.Text = status.ToString());
        }

        public void SetResponseLabelsThreadSafe(EFTResponse response)
        {
            OnUI(() => lblResponse.Text = String.Format("{0} {1} {2}", response.TransactionId, response.CardTypeName, response.Message));
        }

        /// <summary>
        /// Invoke blocks the caller until the UI thread has run the action, so the label holds its
        /// new text when a Set method returns.
        /// </summary>
        private void OnUI(Action action)
        {
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        private void btnAccept_Click(object sender, EventArgs e)
        {
            // Set before the event is raised, so handlers see the new value.
            Result = 1;
            AcceptButtonPressed?.Invoke();
        }

        private void btnReject_Click(object sender, EventArgs e)
        {
            Result = 0;
            RejectButtonPressed?.Invoke();
        }

        private void btnCustom_Click(object sender, EventArgs e)
        {
            // ResultCode is Success whatever status is picked; the cast works because the combo
            // box's DataSource is the AuthorizationStatus values.
            CustomResponse = new EFTResponse()
            {
                ResultCode = ResultCode.Success,
                AuthorizationStatus = (AuthorizationStatus)cmbCustomStatus.SelectedItem,
                Message = txtCustomMessage.Text,
                AmountBreakdown = m_amountBreakdown,
                TenderType = m_tenderType,
                ClientId = m_transactionId,
                TransactionId = "",
                TransactionTime = DateTime.Now
            };
            ReturnCustomResponse?.Invoke();
        }

        /// <summary>
        /// Raised however the window is closed.
        /// </summary>
        private void VirtualPinPad_FormClosed(object sender, FormClosedEventArgs e)
        {
            PinPadClosed?.Invoke();
        }

        /// <summary>
        /// AcceptButton makes Enter press Accept.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblOperation = new System.Windows.Forms.Label();
            this.lblAmount = new System.Windows.Forms.Label();
            this.lblRequest = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblResponse = new System.Windows.Forms.Label();
            this.cmbCustomStatus = new System.Windows.Forms.ComboBox();
            this.txtCustomMessage = new System.Windows.Forms.TextBox();
            this.btnAccept = new System.Windows.Forms.Button();
            this.btnReject = new System.Windows.Forms.Button();
            this.btnCustom = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labels
            // 
            this.lblOperation.Location = new System.Drawing.Point(10, 10);
            this.lblOperation.Name = "lblOperation";
            this.lblOperation.Size = new System.Drawing.Size(280, 20);
            this.lblAmount.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 14F);
            this.lblAmount.Location = new System.Drawing.Point(10, 35);
            this.lblAmount.Name = "lblAmount";
            this.lblAmount.Size = new System.Drawing.Size(280, 30);
            this.lblRequest.Location = new System.Drawing.Point(10, 70);
            this.lblRequest.Name = "lblRequest";
            this.lblRequest.Size = new System.Drawing.Size(280, 20);
            this.lblStatus.Location = new System.Drawing.Point(10, 95);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(280, 20);
            this.lblResponse.Location = new System.Drawing.Point(10, 120);
            this.lblResponse.Name = "lblResponse";
            this.lblResponse.Size = new System.Drawing.Size(280, 20);
            // 
            // btnAccept
            // 
            this.btnAccept.Location = new System.Drawing.Point(10, 150);
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new System.Drawing.Size(135, 30);
            this.btnAccept.Text = "Accept";
            this.btnAccept.Click += new System.EventHandler(this.btnAccept_Click);
            // 
            // btnReject
            // 
            this.btnReject.Location = new System.Drawing.Point(155, 150);
            this.btnReject.Name = "btnReject";
            this.btnReject.Size = new System.Drawing.Size(135, 30);
            this.btnReject.Text = "Reject";
            this.btnReject.Click += new System.EventHandler(this.btnReject_Click);
            // 
            // cmbCustomStatus, txtCustomMessage, btnCustom
            // 
            this.cmbCustomStatus.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCustomStatus.DataSource = Enum.GetValues(typeof(AuthorizationStatus));
            this.cmbCustomStatus.Location = new System.Drawing.Point(10, 190);
            this.cmbCustomStatus.Name = "cmbCustomStatus";
            this.cmbCustomStatus.Size = new System.Drawing.Size(135, 21);
            this.txtCustomMessage.Location = new System.Drawing.Point(155, 190);
            this.txtCustomMessage.Name = "txtCustomMessage";
            this.txtCustomMessage.Size = new System.Drawing.Size(135, 21);
            this.btnCustom.Location = new System.Drawing.Point(10, 220);
            this.btnCustom.Name = "btnCustom";
            this.btnCustom.Size = new System.Drawing.Size(280, 30);
            this.btnCustom.Text = "Custom Response";
            this.btnCustom.Click += new System.EventHandler(this.btnCustom_Click);
            // 
            // VirtualPinPad
            // 
            this.AcceptButton = this.btnAccept;
            this.ClientSize = new System.Drawing.Size(300, 260);
            this.Controls.Add(this.lblOperation);
            this.Controls.Add(this.lblAmount);
            this.Controls.Add(this.lblRequest);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblResponse);
            this.Controls.Add(this.btnAccept);
            this.Controls.Add(this.btnReject);
            this.Controls.Add(this.cmbCustomStatus);
            this.Controls.Add(this.txtCustomMessage);
            this.Controls.Add(this.btnCustom);
            this.Name = "VirtualPinPad";
            this.Text = "Virtual PinPad";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.VirtualPinPad_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
