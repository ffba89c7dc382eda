namespace MelriVik.NAV.VirtualDevices
{
    partial class PrinterControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.m_flowLayout = new System.Windows.Forms.FlowLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.m_flowLayoutSlip = new System.Windows.Forms.FlowLayoutPanel();
            this.label2 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(4);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.m_flowLayout);
            this.splitContainer1.Panel1.Controls.Add(this.label1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.m_flowLayoutSlip);
            this.splitContainer1.Panel2.Controls.Add(this.label2);
            this.splitContainer1.Size = new System.Drawing.Size(887, 474);
            this.splitContainer1.SplitterDistance = 437;
            this.splitContainer1.SplitterWidth = 5;
            this.splitContainer1.TabIndex = 3;
            // 
            // m_flowLayout
            // 
            this.m_flowLayout.AutoScroll = true;
            this.m_flowLayout.BackColor = System.Drawing.Color.White;
            this.m_flowLayout.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_flowLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_flowLayout.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.m_flowLayout.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_flowLayout.Location = new System.Drawing.Point(0, 31);
            this.m_flowLayout.Margin = new System.Windows.Forms.Padding(4);
            this.m_flowLayout.Name = "m_flowLayout";
            this.m_flowLayout.Size = new System.Drawing.Size(437, 443);
            this.m_flowLayout.TabIndex = 2;
            this.m_flowLayout.WrapContents = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(214, 31);
            this.label1.TabIndex = 0;
            this.label1.Text = "Receipt Station";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // m_flowLayoutSlip
            // 
            this.m_flowLayoutSlip.AutoScroll = true;
            this.m_flowLayoutSlip.BackColor = System.Drawing.Color.White;
            this.m_flowLayoutSlip.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_flowLayoutSlip.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_flowLayoutSlip.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.m_flowLayoutSlip.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_flowLayoutSlip.Location = new System.Drawing.Point(0, 31);
            this.m_flowLayoutSlip.Margin = new System.Windows.Forms.Padding(4);
            this.m_flowLayoutSlip.Name = "m_flowLayoutSlip";
            this.m_flowLayoutSlip.Size = new System.Drawing.Size(445, 443);
            this.m_flowLayoutSlip.TabIndex = 2;
            this.m_flowLayoutSlip.WrapContents = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Dock = System.Windows.Forms.DockStyle.Top;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(0, 0);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(163, 31);
            this.label2.TabIndex = 1;
            this.label2.Text = "Slip Station";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PrinterControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "PrinterControl";
            this.Size = new System.Drawing.Size(887, 474);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        protected System.Windows.Forms.SplitContainer splitContainer1;
        protected System.Windows.Forms.FlowLayoutPanel m_flowLayout;
        protected System.Windows.Forms.Label label1;
        protected System.Windows.Forms.FlowLayoutPanel m_flowLayoutSlip;
        protected System.Windows.Forms.Label label2;
    }
}
