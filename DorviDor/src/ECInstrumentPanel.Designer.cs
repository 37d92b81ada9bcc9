namespace DorviDor
{
    partial class ECInstrumentPanel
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
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shown on the panel as the link state; set by the instrument's polling loop.
        /// </summary>
        public bool IsConnected
        {
            set { labelConnected.Text = value ? "Connected" : "Not connected"; }
        }

        /// <summary>
        /// Last current reading in A, the unit of the instrument's "I" display observable.
        /// </summary>
        public double Current
        {
            set { labelCurrent.Text = "Current: " + value.ToString() + " A"; }
        }

        /// <summary>
        /// Last voltage reading in V, the unit of the instrument's "V" display observable.
        /// </summary>
        public double Voltage
        {
            set { labelVoltage.Text = "Voltage: " + value.ToString() + " V"; }
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelConnected = new System.Windows.Forms.Label();
            this.labelCurrent = new System.Windows.Forms.Label();
            this.labelVoltage = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelConnected
            // 
            this.labelConnected.AutoSize = true;
            this.labelConnected.Location = new System.Drawing.Point(20, 20);
            this.labelConnected.Name = "labelConnected";
            this.labelConnected.Size = new System.Drawing.Size(79, 13);
            this.labelConnected.TabIndex = 0;
            this.labelConnected.Text = "Not connected";
            // 
            // labelCurrent
            // 
            this.labelCurrent.AutoSize = true;
            this.labelCurrent.Location = new System.Drawing.Point(20, 50);
            this.labelCurrent.Name = "labelCurrent";
            this.labelCurrent.Size = new System.Drawing.Size(53, 13);
            this.labelCurrent.TabIndex = 1;
            this.labelCurrent.Text = "Current: 0 A";
            // 
            // labelVoltage
            // 
            this.labelVoltage.AutoSize = true;
            this.labelVoltage.Location = new System.Drawing.Point(20, 80);
            this.labelVoltage.Name = "labelVoltage";
            this.labelVoltage.Size = new System.Drawing.Size(55, 13);
            this.labelVoltage.TabIndex = 2;
            this.labelVoltage.Text = "Voltage: 0 V";
            // 
            // ECInstrumentPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelVoltage);
            this.Controls.Add(this.labelCurrent);
            this.Controls.Add(this.labelConnected);
            this.Name = "ECInstrumentPanel";
            this.Size = new System.Drawing.Size(282, 286);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelConnected;
        private System.Windows.Forms.Label labelCurrent;
        private System.Windows.Forms.Label labelVoltage;
    }
}
