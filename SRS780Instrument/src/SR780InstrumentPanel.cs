/*
 * Builds a Windows Forms panel, derived from the host's panel base, that shows one fixed caption
 * label; the constructor lays it out and Dispose releases the component container.
 */
using System.Windows.Forms;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    /// <summary>
    /// The instrument panel has only a fixed caption label and no live controls.
    /// </summary>
    public class SR780InstrumentPanel : LabInstrumentPanel
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        
        private System.Windows.Forms.Label label1;

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(102, 100);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(107, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "780 Instrument Panel";
            // 
            // SRS780InstrumentPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Name = "SRS780InstrumentPanel";
            this.Size = new System.Drawing.Size(282, 286);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public SR780InstrumentPanel() 
        {
            // This creates label1 and sets the 282 by 286 panel size, so it has to run before the
            // panel is used.
            InitializeComponent();
        }
    }
}
