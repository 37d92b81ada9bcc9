using System;
using System.Windows.Forms;

namespace ECUtilLib
{
    public static class Utils
    {
        /// <summary>
        /// Shows the text in a message box.
        /// </summary>
        public static void Message(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            MessageBox.Show(text, Application.ProductName, buttons, icon);
        }
    }

    /// <summary>
    /// Marks a block with `using`; disposing it does nothing.
    /// </summary>
    public class CDummyDisposable : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A modal dialog with a text and a progress bar that closes itself after Duration ms,
    /// stepping every Interval ms.
    /// </summary>
    public class ProgressTimerDlg : Form
    {
        private readonly Label _label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        private readonly ProgressBar _bar = new ProgressBar { Dock = DockStyle.Bottom };
        private readonly Timer _timer = new Timer();
        private int _elapsed;

        public ProgressTimerDlg()
        {
            Interval = 1000;
            Duration = 3000;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(300, 90);
            Controls.Add(_label);
            Controls.Add(_bar);
            _timer.Tick += OnTick;
        }

        public string DialogText
        {
            get { return _label.Text; }
            set { _label.Text = value; }
        }

        public int Interval { get; set; }
        public int Duration { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _elapsed = 0;
            _bar.Maximum = Math.Max(1, Duration);
            _timer.Interval = Math.Max(1, Math.Min(Interval, Duration));
            _timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            _elapsed += _timer.Interval;
            _bar.Value = Math.Min(_elapsed, _bar.Maximum);
            if (_elapsed >= Duration)
            {
                _timer.Stop();
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
