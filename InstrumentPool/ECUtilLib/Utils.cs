using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ECUtilLib
{
    public static class Utils
    {
        /// <summary>
        /// Shows the text in a message box.
        /// </summary>
        public static void Message(string text)
        {
            MessageBox.Show(text);
        }

        public static void Message(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            MessageBox.Show(text, Application.ProductName, buttons, icon);
        }

        /// <summary>
        /// Equal within a relative 1e-9 (absolute near zero).
        /// </summary>
        public static bool DoubleEqual(double a, double b)
        {
            return Math.Abs(a - b) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        /// <summary>
        /// The nearest integer; halves round away from zero.
        /// </summary>
        public static int getRoundValue(double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The exponent of the largest power of two not above value; remainder is what value
        /// exceeds that power by (0 for a power of two).
        /// </summary>
        public static int getPowerOfTwo(int value, out int remainder)
        {
            int x = 0;
            while (value >> (x + 1) > 0)
                x++;
            remainder = value - (1 << x);
            return x;
        }

        /// <summary>
        /// The prime factors of n, each with its exponent (key prime, value exponent).
        /// </summary>
        public static List<Pair> getPrimeFactors(int n)
        {
            List<Pair> factors = new List<Pair>();
            for (int p = 2; n > 1 && p <= n; p++)
            {
                int exponent = 0;
                for (; n % p == 0; n /= p)
                    exponent++;
                if (exponent > 0)
                    factors.Add(new Pair(p, exponent));
            }
            return factors;
        }

        /// <summary>
        /// Fits y = a0 + a1·x + a2·x² to the points by least squares.
        /// </summary>
        public static void FitLeastSquare(List<double> x, List<double> y, ref double a0, ref double a1, ref double a2)
        {
            // The normal equations: m · a = v, with m[j,k] = Σ x^(j+k) and v[j] = Σ y·x^j.
            double[,] m = new double[3, 4];
            for (int i = 0; i < x.Count; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    for (int k = 0; k < 3; k++)
                        m[j, k] += Math.Pow(x[i], j + k);
                    m[j, 3] += y[i] * Math.Pow(x[i], j);
                }
            }
            // Gauss-Jordan elimination with partial pivoting.
            for (int c = 0; c < 3; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 3; r++)
                    if (Math.Abs(m[r, c]) > Math.Abs(m[pivot, c]))
                        pivot = r;
                for (int k = 0; k < 4; k++)
                {
                    double t = m[c, k];
                    m[c, k] = m[pivot, k];
                    m[pivot, k] = t;
                }
                for (int r = 0; r < 3; r++)
                {
                    if (r == c || m[c, c] == 0)
                        continue;
                    double f = m[r, c] / m[c, c];
                    for (int k = c; k < 4; k++)
                        m[r, k] -= f * m[c, k];
                }
            }
            a0 = m[0, 3] / m[0, 0];
            a1 = m[1, 3] / m[1, 1];
            a2 = m[2, 3] / m[2, 2];
        }
    }

    public static class CUtilities
    {
        /// <summary>
        /// True for the printable ASCII characters, space included.
        /// </summary>
        public static bool IsPrintable(char c)
        {
            return c >= ' ' && c < 0x7F;
        }
    }

    /// <summary>
    /// A prime and its exponent.
    /// </summary>
    public class Pair
    {
        public int key;
        public int value;

        public Pair(int key, int value)
        {
            this.key = key;
            this.value = value;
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
