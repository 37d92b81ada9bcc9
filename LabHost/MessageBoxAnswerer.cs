using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace LabHost
{
    /// <summary>
    /// The user at the screen, for the plug-ins' message boxes: each one that opens is printed, kept
    /// in Texts and answered with the button Answer names (none while Answer is None: the user answers).
    /// </summary>
    public class MessageBoxAnswerer : IDisposable
    {
        private readonly TextWriter _out;
        private readonly System.Threading.Timer _timer;

        public MessageBoxAnswerer(TextWriter output)
        {
            _out = output;
            _timer = new System.Threading.Timer(_ => Scan(), null, 50, 50);
        }

        public DialogResult Answer { get; set; } = DialogResult.OK;

        public readonly List<string> Texts = new List<string>();

        private void Scan()
        {
            Form[] forms;
            try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return; }
            foreach (Form form in forms)
            {
                DialogResult answer = Answer;
                if (answer == DialogResult.None || form.GetType().Name != "MessageBoxForm" || "answered".Equals(form.Tag))
                    continue;
                form.Tag = "answered";
                // Mono's message box draws its text itself; it keeps it in this field.
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                string message = text != null ? (string)text.GetValue(form) : form.Text;
                lock (Texts)
                    Texts.Add(message);
                _out.WriteLine("message: " + message + " [" + answer + "]");
                form.BeginInvoke((Action)(() => { form.DialogResult = answer; form.Close(); }));
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
