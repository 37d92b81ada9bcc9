namespace DorviDor
{
    partial class CISettingsEditor
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label ciPeriodLabel;
        private System.Windows.Forms.Label CiOpenTimeLabel;
        private System.Windows.Forms.Label ciOpenDelayLabel;
        private System.Windows.Forms.Label ciClosedLabel;
        private System.Windows.Forms.NumericUpDown ciPeriodNum;
        private System.Windows.Forms.NumericUpDown ciOpenTimeNum;
        private System.Windows.Forms.NumericUpDown ciOpenDelayNum;
        private System.Windows.Forms.NumericUpDown ciClosedDelayNum;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.TextBox infoTextBox;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.NumericUpDown ciCorrNum;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label CIClosedDelayInfoLabel;
        private System.Windows.Forms.Label CiOpenDelayInfoLabel;
        private System.Windows.Forms.Label CiOpenTimeInfoLabel;
        private System.Windows.Forms.Label ciPeriodInfoLabel;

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
            this.components = new System.ComponentModel.Container();
            this.ciPeriodLabel = new System.Windows.Forms.Label();
            this.CiOpenTimeLabel = new System.Windows.Forms.Label();
            this.ciOpenDelayLabel = new System.Windows.Forms.Label();
            this.ciClosedLabel = new System.Windows.Forms.Label();
            this.ciPeriodNum = new System.Windows.Forms.NumericUpDown();
            this.ciOpenTimeNum = new System.Windows.Forms.NumericUpDown();
            this.ciOpenDelayNum = new System.Windows.Forms.NumericUpDown();
            this.ciClosedDelayNum = new System.Windows.Forms.NumericUpDown();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.infoTextBox = new System.Windows.Forms.TextBox();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.ciCorrNum = new System.Windows.Forms.NumericUpDown();
            this.ciPeriodInfoLabel = new System.Windows.Forms.Label();
            this.CiOpenTimeInfoLabel = new System.Windows.Forms.Label();
            this.CiOpenDelayInfoLabel = new System.Windows.Forms.Label();
            this.CIClosedDelayInfoLabel = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.ciPeriodNum)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ciOpenTimeNum)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ciOpenDelayNum)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ciClosedDelayNum)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ciCorrNum)).BeginInit();
            this.SuspendLayout();
            // 
            // ciPeriodLabel
            // 
            this.ciPeriodLabel.AutoSize = true;
            this.ciPeriodLabel.Location = new System.Drawing.Point(25, 48);
            this.ciPeriodLabel.Name = "ciPeriodLabel";
            this.ciPeriodLabel.Size = new System.Drawing.Size(84, 13);
            this.ciPeriodLabel.TabIndex = 14;
            this.ciPeriodLabel.Text = "CI Period (msec)";
            // 
            // CiOpenTimeLabel
            // 
            this.CiOpenTimeLabel.AutoSize = true;
            this.CiOpenTimeLabel.Location = new System.Drawing.Point(25, 88);
            this.CiOpenTimeLabel.Name = "CiOpenTimeLabel";
            this.CiOpenTimeLabel.Size = new System.Drawing.Size(104, 13);
            this.CiOpenTimeLabel.TabIndex = 15;
            this.CiOpenTimeLabel.Text = "CI Open Time (µsec)";
            // 
            // ciOpenDelayLabel
            // 
            this.ciOpenDelayLabel.AutoSize = true;
            this.ciOpenDelayLabel.Location = new System.Drawing.Point(25, 126);
            this.ciOpenDelayLabel.Name = "ciOpenDelayLabel";
            this.ciOpenDelayLabel.Size = new System.Drawing.Size(117, 13);
            this.ciOpenDelayLabel.TabIndex = 18;
            this.ciOpenDelayLabel.Text = "CI Open Delay (counts)";
            // 
            // ciClosedLabel
            // 
            this.ciClosedLabel.AutoSize = true;
            this.ciClosedLabel.Location = new System.Drawing.Point(25, 161);
            this.ciClosedLabel.Name = "ciClosedLabel";
            this.ciClosedLabel.Size = new System.Drawing.Size(123, 13);
            this.ciClosedLabel.TabIndex = 19;
            this.ciClosedLabel.Text = "CI Closed Delay (counts)";
            // 
            // ciPeriodNum
            // 
            this.ciPeriodNum.Location = new System.Drawing.Point(145, 46);
            this.ciPeriodNum.Maximum = new decimal(new int[] {
            ciPeriodMax,
            0,
            0,
            0});
            this.ciPeriodNum.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ciPeriodNum.Name = "ciPeriodNum";
            this.ciPeriodNum.Size = new System.Drawing.Size(131, 20);
            this.ciPeriodNum.TabIndex = 20;
            this.ciPeriodNum.Value = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.ciPeriodNum.ValueChanged += new System.EventHandler(this.ciPeriodNum_ValueChanged);
            this.ciPeriodNum.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ciPeriodNum_KeyDown);
            this.ciPeriodNum.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ciPeriodNum_KeyUp);
            this.ciPeriodNum.Leave += new System.EventHandler(this.ciPeriodNum_Leave);
            this.ciPeriodNum.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ciPeriodNum_MouseDown);
            this.ciPeriodNum.Move += new System.EventHandler(this.ciPeriodNum_Move);
            this.ciPeriodNum.Validating += new System.ComponentModel.CancelEventHandler(this.ciPeriodNum_Validating);
            // 
            // ciOpenTimeNum
            // 
            this.ciOpenTimeNum.Location = new System.Drawing.Point(145, 86);
            this.ciOpenTimeNum.Maximum = new decimal(new int[] {
            ciOpenTimeMax,
            0,
            0,
            0});
         
            this.ciOpenTimeNum.Name = "ciOpenTimeNum";
            this.ciOpenTimeNum.Size = new System.Drawing.Size(131, 20);
            this.ciOpenTimeNum.TabIndex = 21;
            this.ciOpenTimeNum.ValueChanged += new System.EventHandler(this.ciOpenTimeNum_ValueChanged);
            this.ciOpenTimeNum.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ciOpenTimeNum_KeyDown);
            this.ciOpenTimeNum.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ciOpenTimeNum_KeyUp);
            this.ciOpenTimeNum.Leave += new System.EventHandler(this.ciOpenTimeNum_Leave);
            this.ciOpenTimeNum.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ciOpenTimeNum_MouseDown);
            this.ciOpenTimeNum.Move += new System.EventHandler(this.ciOpenTimeNum_Move);
            this.ciOpenTimeNum.Validating += new System.ComponentModel.CancelEventHandler(this.ciOpenTimeNum_Validating);
            // 
            // ciOpenDelayNum
            // 
            this.ciOpenDelayNum.Location = new System.Drawing.Point(145, 124);
            this.ciOpenDelayNum.Maximum = new decimal(new int[] {
            250000,
            0,
            0,
            0});
            this.ciOpenDelayNum.Name = "ciOpenDelayNum";
            this.ciOpenDelayNum.Size = new System.Drawing.Size(131, 20);
            this.ciOpenDelayNum.TabIndex = 22;
            this.ciOpenDelayNum.Value = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.ciOpenDelayNum.ValueChanged += new System.EventHandler(this.ciOpenDelayNum_ValueChanged);
            this.ciOpenDelayNum.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ciOpenDelayNum_KeyDown);
            this.ciOpenDelayNum.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ciOpenDelayNum_KeyUp);
            this.ciOpenDelayNum.Leave += new System.EventHandler(this.ciOpenDelayNum_Leave);
            this.ciOpenDelayNum.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ciOpenDelayNum_MouseDown);
            this.ciOpenDelayNum.Validating += new System.ComponentModel.CancelEventHandler(this.ciOpenDelayNum_Validating);
            // 
            // ciClosedDelayNum
            // 
            this.ciClosedDelayNum.Location = new System.Drawing.Point(145, 159);
            this.ciClosedDelayNum.Maximum = new decimal(new int[] {
            250000,
            0,
            0,
            0});
            this.ciClosedDelayNum.Name = "ciClosedDelayNum";
            this.ciClosedDelayNum.Size = new System.Drawing.Size(131, 20);
            this.ciClosedDelayNum.TabIndex = 23;
            this.ciClosedDelayNum.Value = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.ciClosedDelayNum.ValueChanged += new System.EventHandler(this.ciClosedDelayNum_ValueChanged);
            this.ciClosedDelayNum.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ciClosedDelayNum_KeyDown);
            this.ciClosedDelayNum.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ciClosedDelayNum_KeyUp);
            this.ciClosedDelayNum.Leave += new System.EventHandler(this.CiClosedDelayNum_Leave);
            this.ciClosedDelayNum.MouseDown += new System.Windows.Forms.MouseEventHandler(this.CiClosedDelayNum_MouseDown);
            this.ciClosedDelayNum.Validating += new System.ComponentModel.CancelEventHandler(this.CiClosedDelayNum_Validating);
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button1.Location = new System.Drawing.Point(34, 238);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 24;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button2.Location = new System.Drawing.Point(190, 238);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 25;
            this.button2.Text = "Cancel";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // infoTextBox
            // 
            this.infoTextBox.BackColor = System.Drawing.SystemColors.Info;
            this.infoTextBox.Location = new System.Drawing.Point(34, 283);
            this.infoTextBox.Multiline = true;
            this.infoTextBox.Name = "infoTextBox";
            this.infoTextBox.Size = new System.Drawing.Size(255, 77);
            this.infoTextBox.TabIndex = 26;
            this.infoTextBox.Text = "Info";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(25, 201);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(85, 13);
            this.label1.TabIndex = 27;
            this.label1.Text = "CI Correction (%)";
            // 
            // ciCorrNum
            // 
            this.ciCorrNum.Location = new System.Drawing.Point(145, 197);
            this.ciCorrNum.Maximum = new decimal(new int[] {
            ciCorrMax,
            0,
            0,
            0});
            this.ciCorrNum.Name = "ciCorrNum";
            this.ciCorrNum.Size = new System.Drawing.Size(131, 20);
            this.ciCorrNum.TabIndex = 28;
            this.ciCorrNum.Value = new decimal(new int[] {
            ciCorrMax,
            0,
            0,
            0});
            this.ciCorrNum.Leave += new System.EventHandler(this.ciCorrNum_Leave);
            this.ciCorrNum.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ciCorrNum_MouseDown);
            this.ciCorrNum.Validating += new System.ComponentModel.CancelEventHandler(this.ciCorrNum_Validating);
            // 
            // ciPeriodInfoLabel
            // 
            this.ciPeriodInfoLabel.AutoSize = true;
            this.ciPeriodInfoLabel.Location = new System.Drawing.Point(311, 52);
            this.ciPeriodInfoLabel.Name = "ciPeriodInfoLabel";
            this.ciPeriodInfoLabel.Size = new System.Drawing.Size(84, 13);
            this.ciPeriodInfoLabel.TabIndex = 29;
            this.ciPeriodInfoLabel.Text = "CI Period (msec)";
            // 
            // CiOpenTimeInfoLabel
            // 
            this.CiOpenTimeInfoLabel.AutoSize = true;
            this.CiOpenTimeInfoLabel.Location = new System.Drawing.Point(311, 91);
            this.CiOpenTimeInfoLabel.Name = "CiOpenTimeInfoLabel";
            this.CiOpenTimeInfoLabel.Size = new System.Drawing.Size(106, 13);
            this.CiOpenTimeInfoLabel.TabIndex = 30;
            this.CiOpenTimeInfoLabel.Text = "CI Open Time (msec)";
            // 
            // CiOpenDelayInfoLabel
            // 
            this.CiOpenDelayInfoLabel.AutoSize = true;
            this.CiOpenDelayInfoLabel.Location = new System.Drawing.Point(311, 130);
            this.CiOpenDelayInfoLabel.Name = "CiOpenDelayInfoLabel";
            this.CiOpenDelayInfoLabel.Size = new System.Drawing.Size(108, 13);
            this.CiOpenDelayInfoLabel.TabIndex = 31;
            this.CiOpenDelayInfoLabel.Text = "CI Open delay (msec)";
            // 
            // CIClosedDelayInfoLabel
            // 
            this.CIClosedDelayInfoLabel.AutoSize = true;
            this.CIClosedDelayInfoLabel.Location = new System.Drawing.Point(311, 166);
            this.CIClosedDelayInfoLabel.Name = "CIClosedDelayInfoLabel";
            this.CIClosedDelayInfoLabel.Size = new System.Drawing.Size(116, 13);
            this.CIClosedDelayInfoLabel.TabIndex = 32;
            this.CIClosedDelayInfoLabel.Text = "CI Closed Delay (msec)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(311, 18);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(82, 13);
            this.label2.TabIndex = 33;
            this.label2.Text = "Values (in µsec)";
            // 
            // CISettingsEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(432, 380);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.CIClosedDelayInfoLabel);
            this.Controls.Add(this.CiOpenDelayInfoLabel);
            this.Controls.Add(this.CiOpenTimeInfoLabel);
            this.Controls.Add(this.ciPeriodInfoLabel);
            this.Controls.Add(this.ciCorrNum);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.infoTextBox);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.ciClosedDelayNum);
            this.Controls.Add(this.ciOpenDelayNum);
            this.Controls.Add(this.ciOpenTimeNum);
            this.Controls.Add(this.ciPeriodNum);
            this.Controls.Add(this.ciClosedLabel);
            this.Controls.Add(this.ciOpenDelayLabel);
            this.Controls.Add(this.CiOpenTimeLabel);
            this.Controls.Add(this.ciPeriodLabel);
            this.Name = "CISettingsEditor";
            this.Text = "CI Settings Editor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CISettingsEditor_FormClosing);
            this.Load += new System.EventHandler(this.CISettingsEditor_Load);
            ((System.ComponentModel.ISupportInitialize)(this.ciPeriodNum)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ciOpenTimeNum)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ciOpenDelayNum)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ciClosedDelayNum)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ciCorrNum)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
