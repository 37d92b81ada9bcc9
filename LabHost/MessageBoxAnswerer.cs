using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace LabHost
{
    /// <summary>
    /// The user at the screen, for the plug-ins' message boxes: each one that opens is printed and
    /// answered with the button Answer names (none while Answer is None: the user answers).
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
                _out.WriteLine("message: " + (text != null ? text.GetValue(form) : form.Text) + " [" + answer + "]");
                form.BeginInvoke((Action)(() => { form.DialogResult = answer; form.Close(); }));
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
