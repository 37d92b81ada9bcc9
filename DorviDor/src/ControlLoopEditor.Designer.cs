namespace DorviDor
{
    partial class ControlLoopEditor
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
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btCancel = new System.Windows.Forms.Button();
            this.btOK = new System.Windows.Forms.Button();
            this.checkBoxExternalInputMode = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.checkBoxBiasRejection = new System.Windows.Forms.CheckBox();
            this.label5 = new System.Windows.Forms.Label();
            this.checkBoxComplianceLimit = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.ComplianceNum = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.comboBandwidth = new System.Windows.Forms.ComboBox();
            this.comboFeedbackType = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.ComplianceNum)).BeginInit();
            this.SuspendLayout();
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(389, 392);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 13;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // btOK
            // 
            this.btOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOK.Location = new System.Drawing.Point(55, 392);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(75, 23);
            this.btOK.TabIndex = 12;
            this.btOK.Text = "OK";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // checkBoxExternalInputMode
            // 
            this.checkBoxExternalInputMode.AutoSize = true;
            this.checkBoxExternalInputMode.Location = new System.Drawing.Point(213, 338);
            this.checkBoxExternalInputMode.Name = "checkBoxExternalInputMode";
            this.checkBoxExternalInputMode.Size = new System.Drawing.Size(65, 17);
            this.checkBoxExternalInputMode.TabIndex = 11;
            this.checkBoxExternalInputMode.Text = "Enabled";
            this.checkBoxExternalInputMode.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(52, 339);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(102, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "External Input Mode";
            // 
            // checkBoxBiasRejection
            // 
            this.checkBoxBiasRejection.AutoSize = true;
            this.checkBoxBiasRejection.Location = new System.Drawing.Point(213, 283);
            this.checkBoxBiasRejection.Name = "checkBoxBiasRejection";
            this.checkBoxBiasRejection.Size = new System.Drawing.Size(65, 17);
            this.checkBoxBiasRejection.TabIndex = 9;
            this.checkBoxBiasRejection.Text = "Enabled";
            this.checkBoxBiasRejection.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(52, 284);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(78, 13);
            this.label5.TabIndex = 8;
            this.label5.Text = "Bias Rejection ";
            this.label5.Click += new System.EventHandler(this.label5_Click);
            // 
            // checkBoxComplianceLimit
            // 
            this.checkBoxComplianceLimit.AutoSize = true;
            this.checkBoxComplianceLimit.Location = new System.Drawing.Point(213, 167);
            this.checkBoxComplianceLimit.Name = "checkBoxComplianceLimit";
            this.checkBoxComplianceLimit.Size = new System.Drawing.Size(65, 17);
            this.checkBoxComplianceLimit.TabIndex = 7;
            this.checkBoxComplianceLimit.Text = "Enabled";
            this.checkBoxComplianceLimit.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(49, 235);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(126, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Compliance Settings (mv)";
            // 
            // ComplianceNum
            // 
            this.ComplianceNum.Location = new System.Drawing.Point(213, 233);
            this.ComplianceNum.Maximum = new decimal(new int[] {
            30000,
            0,
            0,
            0});
            this.ComplianceNum.Minimum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.ComplianceNum.Name = "ComplianceNum";
            this.ComplianceNum.Size = new System.Drawing.Size(131, 20);
            this.ComplianceNum.TabIndex = 6;
            this.ComplianceNum.Value = new decimal(new int[] {
            500,
            0,
            0,
            0});
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(49, 168);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(89, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Compliance Limit ";
            // 
            // comboBandwidth
            // 
            this.comboBandwidth.FormattingEnabled = true;
            this.comboBandwidth.Location = new System.Drawing.Point(213, 96);
            this.comboBandwidth.Name = "comboBandwidth";
            this.comboBandwidth.Size = new System.Drawing.Size(157, 21);
            this.comboBandwidth.TabIndex = 3;
            // 
            // comboFeedbackType
            // 
            this.comboFeedbackType.FormattingEnabled = true;
            this.comboFeedbackType.Items.AddRange(new object[] {
            "Potentiostatic",
            "Galvanostatic",
            "ZRA"});
            this.comboFeedbackType.Location = new System.Drawing.Point(213, 46);
            this.comboFeedbackType.Name = "comboFeedbackType";
            this.comboFeedbackType.Size = new System.Drawing.Size(157, 21);
            this.comboFeedbackType.TabIndex = 0;
            this.comboFeedbackType.SelectedIndexChanged += new System.EventHandler(this.comboFeedbackType_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(49, 96);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(57, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Bandwidth";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(49, 54);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(78, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Feedback type";
            // 
            // ControlLoopEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(502, 436);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.checkBoxExternalInputMode);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.checkBoxBiasRejection);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.checkBoxComplianceLimit);
            this.Controls.Add(this.ComplianceNum);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboBandwidth);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboFeedbackType);
            this.Name = "ControlLoopEditor";
            this.Text = "Control Loop Settings";
            this.Load += new System.EventHandler(this.ControlLoopEditor_Load);
            ((System.ComponentModel.ISupportInitialize)(this.ComplianceNum)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btOK;
        private System.Windows.Forms.CheckBox checkBoxExternalInputMode;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox checkBoxBiasRejection;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.CheckBox checkBoxComplianceLimit;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown ComplianceNum;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox comboBandwidth;
        private System.Windows.Forms.ComboBox comboFeedbackType;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
    }
}
