/*
 * A modal editor for a CISettings object whose five fields are shown in numeric boxes: period in
 * msec, open time in µsec, open and closed delays in counts of 4 µsec, and correction in percent.
 * Load copies the settings into the boxes. Each box's Validating handler checks its value against
 * these limits and against open time, marks an ErrorProvider icon and sets an error flag. The key
 * and value handlers keep a µsec readout beside each box, and MouseDown and Leave switch the help
 * text. OK combines the flags and writes back only if none is set, and FormClosing keeps the
 * dialog open while any is set.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;


namespace DorviDor
{
    public partial class CISettingsEditor : Form
    {
        /// <summary>
        /// Limits used by the validators and help texts. The designer also uses ciPeriodMax,
        /// ciOpenTimeMax and ciCorrMax as the boxes' Maximum, so changing them changes what the
        /// boxes accept.
        /// </summary>
        private const int ciPeriodMin = 1;
        private const int ciPeriodMax = 16383;
        private const int ciOpenTimeMin = 100;
        private const int ciOpenTimeMax = 1638300;
        private const int ciOpenDelayMin = 0;
        private const int ciOpenDelayMax = 250000;
        private const int ciClosedDelayMin = 0;
        private const int ciClosedDelayMax = 250000;
        private const int ciCorrMin = 0;
        private const int ciCorrMax = 200;

        /// <summary>
        /// One flag per box, set or cleared only by that box's Validating handler. A flag therefore
        /// keeps its last result until that handler runs again.
        /// </summary>
        private bool bPeriodError = false;
        private bool bOpenTimeError = false;
        private bool bOpenDelayError = false;
        private bool bClosedDelayError = false;
        private bool bCorrectionError = false;
        /// <summary>
        /// The same object the caller passed in. OK writes into it directly, so the caller sees the
        /// new values through its own reference and through Settings.
        /// </summary>
        private CISettings _settings;
        public CISettings Settings
        {
            get
            {
                return _settings;
            }
        }

        /// <summary>
        /// This starts true so that closing without pressing OK is never stopped. It is recomputed
        /// only on OK (button1_Click and FormClosing).
        /// </summary>
        bool bValid = true;
        public CISettingsEditor(CISettings settings)
        {
            // Stored before InitializeComponent, and only read in Load, after all the controls
            // exist.
            _settings = settings;
            InitializeComponent();
        }

        private void CISettingsEditor_Load(object sender, EventArgs e)
        {
            // Each assignment raises ValueChanged, which fills that box's µsec readout. A stored
            // value outside a box's Minimum or Maximum makes NumericUpDown throw
            // ArgumentOutOfRangeException here.
            ciPeriodNum.Value = _settings.CiPeriod;
            ciOpenTimeNum.Value = _settings.CiOpenTime;
            ciOpenDelayNum.Value = _settings.CIOpenDelay;
            ciClosedDelayNum.Value = _settings.CIClosedDelay;
            ciCorrNum.Value = _settings.CICorrection;

            StandardText();


        }



        /// <summary>
        /// The default help text. Each Leave handler restores it after a MouseDown handler has
        /// replaced it with field-specific help.
        /// </summary>
        private void StandardText()
        {
            infoTextBox.Text = "Provides interactive runCommandsInfo to help editing current interrrupt settings";
        }

        private void ciPeriodNum_Leave(object sender, EventArgs e)
        {
            StandardText();
        }

        private void ciOpenTimeNum_Leave(object sender, EventArgs e)
        {
            StandardText();
        }

        private void ciPeriodNum_MouseDown(object sender, MouseEventArgs e)
        {
            infoTextBox.Text = "The minimum period cannot be shorter than CI open time. Furthermore, the minimum cannot shorter than " + ciPeriodMin.ToString() + " msec. The maximum period is " + ciPeriodMax.ToString() + " msec between interrupts";
        }

        private void ciOpenTimeNum_MouseDown(object sender, MouseEventArgs e)
        {
            infoTextBox.Text = "The CI open time is how long the interrupt lasts. The minimum open time is 100 µsec. The maximum open time is 1,638,300 µsec "; 
        }

        private void ciOpenDelayNum_MouseDown(object sender, MouseEventArgs e)
        {
            infoTextBox.Text = "The value is in counts. 1 count = 4 µsec.  The open delay minimum is 0. Open delay maximum 250000 µsec. However the open delay time cannot be longer than the CI open time";
        }

        private void CiClosedDelayNum_MouseDown(object sender, MouseEventArgs e)
        {
            infoTextBox.Text = "The value is in counts. 1 count = 4 µsec. The closed delay minimum is 0. Closed delay maximum is 250000 µsec";
        }

        private void ciCorrNum_MouseDown(object sender, MouseEventArgs e)
        {
            infoTextBox.Text = "The minimum correction factor is 0%. The maximum is 200%";
        }

        private void ciOpenDelayNum_Leave(object sender, EventArgs e)
        {
            StandardText();
        }

        private void CiClosedDelayNum_Leave(object sender, EventArgs e)
        {
            StandardText();
        }

        private void ciCorrNum_Leave(object sender, EventArgs e)
        {
            StandardText();
        }

        private void ciPeriodNum_Move(object sender, EventArgs e)
        {
            infoTextBox.Text = "Text 1";
        }

        private void ciOpenTimeNum_Move(object sender, EventArgs e)
        {
            infoTextBox.Text = "Text 2";
        }

        /// <summary>
        /// Period is in msec and open time in µsec, so the period is multiplied by 1000 to compare
        /// them. Example: a period of 1 is 1000 µsec, so an open time of 1500 fails the check. No
        /// handler sets e.Cancel, so focus can still leave a box that has an error.
        /// </summary>
        private void ciPeriodNum_Validating(object sender, CancelEventArgs e)
        {
            // The first branch wins when both conditions fail, so a too-short period always gets
            // the "smaller than" message.
            if ((ciPeriodNum.Value < ciPeriodMin) || ((ciPeriodNum.Value*1000)< ciOpenTimeNum.Value))
            {
                errorProvider1.SetError(this.ciPeriodNum, " cannot be smaller than " + ciPeriodMin.ToString() +" msec, or smaller than " + ciOpenTimeNum.Value.ToString() + "µsec");
                bPeriodError = true;
            }
            else if (ciPeriodNum.Value > ciPeriodMax)
            {
                errorProvider1.SetError(this.ciPeriodNum, " cannot be large than " + ciPeriodMax.ToString());
                bPeriodError = true;
            }
            else
            {
                bPeriodError = false;
                this.errorProvider1.SetError(this.ciPeriodNum, "");
            }
        }

        /// <summary>
        /// Period and open delay are both checked against open time, so a valid open time re-runs
        /// their validators to update their icons and flags. An out-of-range open time leaves their
        /// earlier results unchanged.
        /// </summary>
        private void ciOpenTimeNum_Validating(object sender, CancelEventArgs e)
        {
            if ((ciOpenTimeNum.Value < ciOpenTimeMin) || (ciOpenTimeNum.Value > ciOpenTimeMax))
            {
                errorProvider1.SetError(this.ciOpenTimeNum, " minimum open time is " + ciOpenTimeMin.ToString() + " ,maximum open time is " + ciOpenTimeMax.ToString());
                bOpenTimeError = true;
            }
            else
            {
                ciPeriodNum_Validating(sender, e);
                ciOpenDelayNum_Validating(sender, e);
                this.errorProvider1.SetError(this.ciOpenTimeNum, "");
                bOpenTimeError = false;
            }

        }

        private void ciOpenDelayNum_Validating(object sender, CancelEventArgs e)
        {
            // Counts are turned into µsec (×4) before comparing with the µsec limits and with open
            // time. Example: open time 800 and delay 250 counts gives 1000 µsec, which is more
            // than 800, so this is an error.
            if ((ciOpenDelayNum.Value * 4 < ciOpenDelayMin) || ((ciOpenDelayNum.Value * 4) > ciOpenDelayMax) || ((ciOpenDelayNum.Value*4) > ciOpenTimeNum.Value))
            {
                // The message states the smaller of the two upper bounds. In the example above,
                // 800 is shown instead of 250000.
                int maxDelay = ciOpenDelayMax < (int)ciOpenTimeNum.Value? ciOpenDelayMax: (int)ciOpenTimeNum.Value;
                errorProvider1.SetError(this.ciOpenDelayNum, " minimum open delay time is " + ciOpenDelayMin.ToString() + "msec ,maximum open delay time is " + maxDelay.ToString() + " µsec");
                bOpenDelayError = true;
            }
            else
            {
                bOpenDelayError = false;
                this.errorProvider1.SetError(this.ciOpenDelayNum, "");
            }
        }

        private void CiClosedDelayNum_Validating(object sender, CancelEventArgs e)
        {
            // The closed delay is in counts of 4 µsec each, like the open delay; the limit is in µsec.
            if ((ciClosedDelayNum.Value * 4 < ciClosedDelayMin) || ((ciClosedDelayNum.Value * 4) > ciClosedDelayMax))
            {
                errorProvider1.SetError(this.ciClosedDelayNum, " minimum closed delay time is " + ciClosedDelayMin.ToString() + " µsec, maximum closed delay  time is " + ciClosedDelayMax.ToString() +" µsec");
                bClosedDelayError = true;
            }
            else
            {
                bClosedDelayError = false;
                this.errorProvider1.SetError(this.ciClosedDelayNum, "");
            }
        }

        /// <summary>
        /// The range is 0 to 200 percent.
        /// </summary>
        private void ciCorrNum_Validating(object sender, CancelEventArgs e)
        {
            if ((ciCorrNum.Value < ciCorrMin) || (ciCorrNum.Value > ciCorrMax))
            {
                errorProvider1.SetError(this.ciCorrNum, " minimum correction factor is " + ciCorrMin.ToString() + "% ,maximum correction factor is " + ciCorrMax.ToString());
                bCorrectionError = true;
            }
            else
            {
                bCorrectionError = false;
                this.errorProvider1.SetError(this.ciCorrNum, "");
            }
        }

        /// <summary>
        /// The flags only reflect boxes whose Validating handler has run. Because Settings is
        /// written only after this check, a conflict leaves the caller's object unchanged.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            bValid = !bPeriodError && !bOpenTimeError && !bOpenDelayError && !bClosedDelayError && !bCorrectionError;

            if (!bValid)
            {
                MessageBox.Show("Setting conflict!");
                return;
            }

            // Values are stored in the boxes' own units: msec, µsec, counts and percent. The ×1000
            // and ×4 conversions are for display and checks only.
            _settings.CiPeriod = (int)ciPeriodNum.Value;
            _settings.CiOpenTime = (int)ciOpenTimeNum.Value;
            _settings.CIOpenDelay = (int)ciOpenDelayNum.Value;
            _settings.CIClosedDelay = (int)ciClosedDelayNum.Value;
            _settings.CICorrection = (int)ciCorrNum.Value;
        }

        /// <summary>
        /// The readout shows the period in µsec. Example: a period of 500 is shown as 500000.
        /// KeyDown and KeyUp write the same value, so the readout is refreshed on key events as
        /// well as on value changes.
        /// </summary>
        private void ciPeriodNum_ValueChanged(object sender, EventArgs e)
        {
            ciPeriodInfoLabel.Text = (ciPeriodNum.Value * 1000).ToString();
        }

        private void ciPeriodNum_KeyDown(object sender, KeyEventArgs e)
        {
            ciPeriodInfoLabel.Text = (ciPeriodNum.Value * 1000).ToString();
        }

        private void ciPeriodNum_KeyUp(object sender, KeyEventArgs e)
        {
            ciPeriodInfoLabel.Text = (ciPeriodNum.Value * 1000).ToString();
        }

        /// <summary>
        /// Open time is already in µsec and is shown unconverted.
        /// </summary>
        private void ciOpenTimeNum_ValueChanged(object sender, EventArgs e)
        {
            CiOpenTimeInfoLabel.Text = ciOpenTimeNum.Value.ToString();
        }

        private void ciOpenTimeNum_KeyDown(object sender, KeyEventArgs e)
        {
            CiOpenTimeInfoLabel.Text = ciOpenTimeNum.Value.ToString();
        }

        private void ciOpenTimeNum_KeyUp(object sender, KeyEventArgs e)
        {
            CiOpenTimeInfoLabel.Text = ciOpenTimeNum.Value.ToString();
        }

        /// <summary>
        /// Counts are shown as µsec. Example: 500 counts is shown as 2000.
        /// </summary>
        private void ciOpenDelayNum_ValueChanged(object sender, EventArgs e)
        {
            CiOpenDelayInfoLabel.Text = (ciOpenDelayNum.Value * 4).ToString();
        }

        private void ciOpenDelayNum_KeyDown(object sender, KeyEventArgs e)
        {
            CiOpenDelayInfoLabel.Text = (ciOpenDelayNum.Value * 4).ToString();
        }

        private void ciOpenDelayNum_KeyUp(object sender, KeyEventArgs e)
        {
            CiOpenDelayInfoLabel.Text = (ciOpenDelayNum.Value * 4).ToString();
        }

        private void ciClosedDelayNum_ValueChanged(object sender, EventArgs e)
        {
            CIClosedDelayInfoLabel.Text = (ciClosedDelayNum.Value * 4).ToString();
        }

        private void ciClosedDelayNum_KeyDown(object sender, KeyEventArgs e)
        {
            CIClosedDelayInfoLabel.Text = (ciClosedDelayNum.Value * 4).ToString();
        }

        private void ciClosedDelayNum_KeyUp(object sender, KeyEventArgs e)
        {
            CIClosedDelayInfoLabel.Text = (ciClosedDelayNum.Value * 4).ToString();
        }

        private void CISettingsEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            // button1 has DialogResult.OK, so the form still tries to close after its Click
            // returns early on a conflict. Cancelling here keeps the dialog open. Cancel or the
            // close box is never blocked. Mono raises FormClosing as soon as button1 sets
            // DialogResult, before button1_Click runs, so OK reads the flags here as well.
            if (DialogResult == DialogResult.OK)
                bValid = !bPeriodError && !bOpenTimeError && !bOpenDelayError && !bClosedDelayError && !bCorrectionError;
            // While bValid keeps its starting value of true, only an OK close whose flags show a
            // conflict is cancelled.
            if (!bValid && DialogResult == DialogResult.OK)
            {
                e.Cancel = true;
            }
            
        }

        /// <summary>
        /// button2 also has DialogResult.Cancel, so FormClosing lets this close through and
        /// Settings is not written.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
