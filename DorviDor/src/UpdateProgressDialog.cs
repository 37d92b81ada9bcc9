/*
 * Runs an arm handshake with the instrument behind a top-most countdown dialog. Loading the form
 * starts a worker thread that sends the arm command and reads lines until the instrument answers
 * READY or STOP. It also starts a one-second timer that counts nTotal down and closes the form at
 * zero. Every close, whether from Abort, the countdown or the worker, goes through FormClosing,
 * which stops the timer and asks the worker to quit by setting bAbort and waiting up to a second
 * on AbortEvent.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    public partial class UpdateProgressDialog : System.Windows.Forms.Form
    {

        /// <summary>
        /// Protocol, Checksum, DataSize and Instrument must all be set before the form loads,
        /// because the worker reads them as soon as it starts. Instrument must have an ActiveLink.
        /// </summary>
        public ushort Protocol {
            set { _protocol = value; }
        }
        public ushort Checksum {
            set { _checksum = value; }
        }
        public int DataSize
        {
            set { _dataSize = value; }
        }
        public ECInstrument Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }
        public UpdateProgressDialog(){
            InitializeComponent();

            AbortEvent = new ManualResetEvent(false);
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        private void UpdateProgressDialog_Load(object sender, EventArgs e)
        {
            m_WorkThread = new System.Threading.Thread(ArmLoader);
            m_WorkThread.Start();
            StartTimer();
        }

        private void ArmLoader() {
            ComLink port = _instrument.ActiveLink;
            // The checksum is sent as lowercase hex with an h suffix and the other values in
            // decimal. For example, protocol 2, size 4096 and checksum 0x1A2B give "$fuarm? 2 4096
            // 1a2bh\r\n".
            string command = "$fuarm? " + _protocol.ToString() + " " + _dataSize.ToString() + " " + _checksum.ToString("x") + "h\r\n";

            port.Write(command, true);
            StringBuilder sb = new StringBuilder();
            bool bReady = false;
            // bAbort is checked at the top of each pass, so a stop request waits out at most the
            // current ReadLine (given a 1000 timeout) before AbortEvent is set. A STOP line sets
            // bAbort, so the next pass leaves through that same path and the result becomes Abort.
            do
            {
                if (bAbort)
                {
                    AbortEvent.Set();
                    break;
                }
                port.ReadLine(ref sb, 1000);
                if (Regex.Match(sb.ToString(), "READY").Success)
                {
                    bReady = true;

                } else if (Regex.Match(sb.ToString(), "STOP").Success)
                {
                    bAbort = true;
                }
            } while (!bReady);

            if (bAbort)
            {
                this.DialogResult = DialogResult.Abort;
            }
            else {
                this.DialogResult = DialogResult.OK;
            }

            // Setting bAbort before Close makes StopArmLoader, run from FormClosing, return at
            // once instead of waiting on AbortEvent.
            bAbort = true;
            // This runs on the worker thread, so Close is posted to the UI thread. When Abort or
            // the timer closed the dialog first and its 1 s wait ran out, the form's handle is
            // gone and there is nothing left to close.
            try
            {
                this.BeginInvoke(new InvokeDelegate(this.Close));
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void StartTimer() {
            if (_timer == null)
            {
                _timer = new System.Timers.Timer();
            }
            _timer.Elapsed += OnTimedEvent;
            _timer.Interval = 1000;
            _timer.Enabled = true;
        }

        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // The timer fires on a thread-pool thread, so the decrement is locked against
            // StopTimer and the label is changed through BeginInvoke on the UI thread.
            lock(this) {
                nTotal--;
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    labelSec.Text = nTotal.ToString();
                    labelSec.Update();
                }));
            }

            // nTotal starts at 200, so with the 1000 ms interval the dialog closes itself after
            // about 200 seconds.
            if (nTotal == 0)
            {
                this.BeginInvoke(new InvokeDelegate(this.Close));
            }
        }

        private void UpdateProgressDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            ShutDown();
        }

        private void ShutDown() {
            StopTimer();
            StopArmLoader();
        }

        private void abort_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void StopTimer() {
            lock(this)
                _timer.Stop();
        }

        private void StopArmLoader() {
            // Returns at once if the worker already finished or a stop was already requested.
            // Otherwise it waits up to one second for the worker to acknowledge, then lets the
            // form close either way.
            if (bAbort) return;
            bAbort = true;
            AbortEvent.WaitOne(1000);
        }
    }
}
