namespace DorviDor
{
    partial class UpdateProgressDialog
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateProgressDialog));
            this.AbortBt = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.stringTime = new System.Windows.Forms.Label();
            this.labelSec = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // AbortBt
            // 
            this.AbortBt.Location = new System.Drawing.Point(141, 142);
            this.AbortBt.Name = "AbortBt";
            this.AbortBt.Size = new System.Drawing.Size(75, 23);
            this.AbortBt.TabIndex = 0;
            this.AbortBt.Text = "Abort";
            this.AbortBt.UseVisualStyleBackColor = true;
            this.AbortBt.Click += new System.EventHandler(this.abort_Click);
            // 
            // textBox1
            // 
            this.textBox1.BackColor = System.Drawing.SystemColors.Control;
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(72, 22);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(283, 79);
            this.textBox1.TabIndex = 2;
            this.textBox1.Text = resources.GetString("textBox1.Text");
            this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            // 
            // stringTime
            // 
            this.stringTime.AutoSize = true;
            this.stringTime.Location = new System.Drawing.Point(98, 108);
            this.stringTime.Name = "stringTime";
            this.stringTime.Size = new System.Drawing.Size(64, 13);
            this.stringTime.TabIndex = 3;
            this.stringTime.Text = "Time to wait";
            this.stringTime.Click += new System.EventHandler(this.label1_Click);
            // 
            // labelSec
            // 
            this.labelSec.AutoSize = true;
            this.labelSec.Location = new System.Drawing.Point(168, 108);
            this.labelSec.Name = "labelSec";
            this.labelSec.Size = new System.Drawing.Size(25, 13);
            this.labelSec.TabIndex = 4;
            this.labelSec.Text = "200";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(193, 108);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(12, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "s";
            // 
            // UpdateProgressDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(389, 187);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelSec);
            this.Controls.Add(this.stringTime);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.AbortBt);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateProgressDialog";
            this.ShowIcon = false;
            this.Text = "Update Dialog";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdateProgressDialog_FormClosing);
            this.Load += new System.EventHandler(this.UpdateProgressDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button AbortBt;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label stringTime;
        private System.Windows.Forms.Label labelSec;
        private System.Windows.Forms.Label label1;
        private System.Timers.Timer _timer;

        private int nTotal = 200;

        private ECInstrument _instrument;

        private System.Boolean bAbort;
        private System.Threading.Thread m_WorkThread;
        private ushort _protocol;
        private ushort _checksum;
        private int _dataSize;

        System.Threading.ManualResetEvent AbortEvent;

    }
}
