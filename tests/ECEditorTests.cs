/*
 * The tests drive firmware-update preparation and three settings editors of the instrument against
 * the bench's device, and check what the instrument sends and which message-box texts the bench
 * collects. Firmware tests write temporary image files and connect through a RecordingLink, so the
 * commands written can be inspected afterwards. Editor tests start a background user thread that
 * waits for the dialog to show and runs its steps on the dialog's own thread through Invoke.
 * Meanwhile the test thread opens the editor modally, as Edit does, and blocks until the user
 * thread closes it. Dispose deletes every temporary file that FirmwareFile registered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using DorviDor;
using LabHost;
using NORRELIXInstrumentPool;
using Xunit;

/// <summary>
/// Firmware update preparation and the settings editors against the stand-in. The
/// dialogs are worked as a user works them: values put into their controls, focus moved on, and
/// their buttons clicked; message boxes are answered by the bench.
/// </summary>
public class ECEditorTests : IDisposable
{
    /// <summary>
    /// Holds paths from Path.GetTempFileName that FirmwareFile registers. xUnit makes a fresh
    /// instance for each test, so Dispose removes only this test's files.
    /// </summary>
    private readonly List<string> _files = new List<string>();

    public void Dispose()
    {
        foreach (string file in _files)
            File.Delete(file);
    }

    [Fact]
    public void FirmwareFileIsCheckedConfirmedAndTheLoaderArmed()
    {
        // The bench starts unconnected so Connect can install the RecordingLink as ActiveLink
        // before the instrument connects, and every later command is recorded.
        using (ECBench bench = new ECBench(connect: false))
        {
            RecordingLink link = Connect(bench);
            // The word sum is correct (sumError 0), the size is even, and the version differs from
            // the installed 2.000.000, so every check passes.
            string file = FirmwareFile("SRS,EC301,0,2.001.000", 1000, 0);

            Assert.True(bench.Instrument.PrepareUpdateFirmware(file));

            // The confirmation is the only box shown, and the bench's answer lets preparation go
            // on, since the call returned true.
            Assert.Equal(new[] { "You are about to replace firmware version 2.000.000 with \r\n firmware version 2.001.000." }, bench.Boxes.Texts);
            // The arm command must be the last thing written. Its fields are the protocol (2), the
            // data size in decimal, and the file's stored word sum in lowercase hex with an 'h'
            // suffix, followed by CRLF.
            Assert.Equal("$fuarm? 2 1000 " + WordSum(file).ToString("x") + "h\r\n", link.Sent.Last());
        }
    }

    [Fact]
    public void CorruptedOrOddOrUnconfirmedFirmwareIsRefusedAndNothingArmed()
    {
        using (ECBench bench = new ECBench(connect: false))
        {
            RecordingLink link = Connect(bench);

            // A sumError of 1 makes the stored sum one off from the data's real sum.
            Assert.False(bench.Instrument.PrepareUpdateFirmware(FirmwareFile("SRS,EC301,0,2.001.000", 1000, 1)));
            Assert.Equal(new[] { "File is corrupted" }, bench.Boxes.Texts);
            bench.Boxes.Texts.Clear();
            // With 1001 bytes the odd length is reported first. FirmwareFile's sum also leaves out
            // the last byte, and the file is then called corrupted.
            Assert.False(bench.Instrument.PrepareUpdateFirmware(FirmwareFile("SRS,EC301,0,2.001.000", 1001, 0)));
            Assert.Equal(new[] { "length of data is not even number", "File is corrupted" }, bench.Boxes.Texts);
            bench.Boxes.Texts.Clear();
            // The version now equals the installed one, and the Cancel answer declines the
            // reinstall question.
            bench.Boxes.Answer = DialogResult.Cancel;
            Assert.False(bench.Instrument.PrepareUpdateFirmware(FirmwareFile("SRS,EC301,0,2.000.000", 1000, 0)));
            Assert.Equal(new[] { "This firmware version 2.000.000 is already installed, do you want to reinstall?" }, bench.Boxes.Texts);

            // None of the three refusals may reach the arm step.
            Assert.DoesNotContain(link.Sent, command => command.StartsWith("$fuarm?"));
        }
    }

    [Fact]
    public void LoaderStopAndUserAbortEndTheDialogWithoutUpdate()
    {
        using (ECBench bench = new ECBench())
        {
            // An empty image: the loader cannot be armed for it and answers STOP.
            Assert.False(bench.Instrument.PrepareUpdateFirmware(FirmwareFile("SRS,EC301,0,2.001.000", 0, 0)));

            // The loader takes its time; the user gives up waiting and clicks Abort.
            bench.Device.ArmTime = 8000;
            Exception failure = null;
            // When the progress dialog shows, the user thread clicks its AbortBt button.
            Thread user = User<UpdateProgressDialog>(e => failure = e, form => Find<Button>(form, "AbortBt").PerformClick());
            DateTime start = DateTime.Now;
            Assert.False(bench.Instrument.PrepareUpdateFirmware(FirmwareFile("SRS,EC301,0,2.001.000", 1000, 0)));
            // The device needs 8000 ms to arm, so returning sooner proves the abort ended the
            // dialog.
            Assert.True(DateTime.Now - start < TimeSpan.FromMilliseconds(8000), "Abort did not end the dialog before the device answered");
            // failure is assigned on the user thread, so the thread is joined before failure is
            // read.
            user.Join();
            Assert.Null(failure);
            // The dialog's worker and timer end on their own; none of them may fail on the closed form.
            for (int i = 0; i < 20; i++) { Thread.Sleep(100); Application.DoEvents(); }
        }
    }

    [Fact]
    public void CISettingsEditorShowsTheSettingsAndOkSendsThem()
    {
        using (ECBench bench = new ECBench())
        {
            Exception failure = null;
            Thread user = User<CISettingsEditor>(e => failure = e, form =>
            {
                // Numbers returns the fields in a fixed order (period, open time, open delay,
                // closed delay, correction), and these are the values the dialog loaded.
                Assert.Equal(new decimal[] { 100, 200, 17, 50, 0 }, Numbers(form).Select(n => n.Value));
                Type(Numbers(form), 250, 400, 20, 60, 75);
                // button1 accepts the dialog. Edit then keeps the value the editor returns.
                Click(Find<Button>(form, "button1"));
            });
            // This call blocks on the modal dialog until the user thread's steps close it.
            Edit(bench.Instrument, "InstrumentSettings.IRCompensationSettings.CISettings");
            user.Join();
            Assert.Null(failure);

            CISettings ci = bench.Instrument.InstrumentSettings.IRCompensationSettings.CISettings;
            Assert.Equal(new[] { 250, 400, 20, 60, 75 }, new[] { ci.CiPeriod, ci.CiOpenTime, ci.CIOpenDelay, ci.CIClosedDelay, ci.CICorrection });
            // CIDLAY takes index 0 for the open delay and 1 for the closed delay, matching the
            // order of the fields in the line above.
            Assert.Equal(new[] { "250", "400", "20", "60", "75" }, new[] { "CIPERD?", "CIOPEN?", "CIDLAY? 0", "CIDLAY? 1", "CICORR?" }.Select(q => Query(bench, q)));
            Assert.Empty(bench.Boxes.Texts);
        }
    }

    [Fact]
    public void CISettingsEditorFlagsAClosedDelayPastItsLimitOnOk()
    {
        using (ECBench bench = new ECBench())
        {
            Exception failure = null;
            Thread user = User<CISettingsEditor>(e => failure = e, form =>
            {
                NumericUpDown closed = Find<NumericUpDown>(form, "ciClosedDelayNum");
                // 62501 counts of 4 µs are past the 250000 µs limit.
                Type(new[] { closed }, 62501);
                Click(Find<Button>(form, "button1"));
            }, form =>
            {
                NumericUpDown closed = Find<NumericUpDown>(form, "ciClosedDelayNum");
                // This second step runs 200 ms after the OK click, and a dialog that is still
                // visible shows the click was refused.
                Assert.True(form.Visible, "the dialog closed on a conflict");
                // errorProvider1 is a private field, so it is read through reflection.
                ErrorProvider errors = (ErrorProvider)form.GetType().GetField("errorProvider1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.Equal(" minimum closed delay time is 0 µsec, maximum closed delay  time is 250000 µsec", errors.GetError(closed));
                // button2 leaves the dialog without accepting the rejected value.
                Click(Find<Button>(form, "button2"));
            });
            Edit(bench.Instrument, "InstrumentSettings.IRCompensationSettings.CISettings");
            user.Join();
            Assert.Null(failure);

            Assert.Equal(new[] { "Setting conflict!" }, bench.Boxes.Texts);
            // After the refusal the closed delay keeps its loaded value of 50, both in the object
            // and on the device.
            Assert.Equal(50, bench.Instrument.InstrumentSettings.IRCompensationSettings.CISettings.CIClosedDelay);
            Assert.Equal("50", Query(bench, "CIDLAY? 1"));
        }
    }

    [Fact]
    public void ControlLoopEditorShowsTheSettingsAndOkSendsThem()
    {
        using (ECBench bench = new ECBench())
        {
            Exception failure = null;
            Thread user = User<ControlLoopEditor>(e => failure = e, form =>
            {
                ComboBox feedback = Find<ComboBox>(form, "comboFeedbackType"), bandwidth = Find<ComboBox>(form, "comboBandwidth");
                Assert.Equal(new[] { "Potentiostatic", "Galvanostatic", "ZRA" }, feedback.Items.Cast<string>());
                Assert.Equal(new[] { "1MHz", "100kHz", "10kHz", "1kHz", "100Hz", "10Hz" }, bandwidth.Items.Cast<string>());
                Assert.Equal("Potentiostatic", feedback.Text);
                Assert.Equal("100kHz", bandwidth.Text);
                Assert.True(Find<CheckBox>(form, "checkBoxComplianceLimit").Checked);
                Assert.Equal(3000, Find<NumericUpDown>(form, "ComplianceNum").Value);
                Assert.False(Find<CheckBox>(form, "checkBoxBiasRejection").Checked);
                Assert.False(Find<CheckBox>(form, "checkBoxExternalInputMode").Checked);

                feedback.SelectedItem = "Galvanostatic";
                bandwidth.SelectedItem = "10kHz";
                Find<CheckBox>(form, "checkBoxComplianceLimit").Checked = false;
                Type(new[] { Find<NumericUpDown>(form, "ComplianceNum") }, 5000);
                Find<CheckBox>(form, "checkBoxBiasRejection").Checked = true;
                Find<CheckBox>(form, "checkBoxExternalInputMode").Checked = true;
                Click(Find<Button>(form, "btOK"));
            });
            Edit(bench.Instrument, "InstrumentSettings.ControlLoopSettings");
            user.Join();
            Assert.Null(failure);

            ControlLoopSettings loop = bench.Instrument.InstrumentSettings.ControlLoopSettings;
            Assert.Equal(eFeedbackType.eGalvanostatMode, loop.feedbacktype);
            // The bandwidth is stored as an index into the combo's list, so "10kHz" becomes 2.
            Assert.Equal(new object[] { 2, false, 5000, true, 1 }, new object[] { loop.controlLoopBandwidth, loop.ComplianceLimit, loop.ComplianceSetting, loop.BiasRejection, loop.ExternalInputMode });
            // The device replies confirm each choice: ECMODE 1 for galvanostat, CELIMT 0 with the
            // limit off, CELIMV holding 5000, and BRENAB and ADDSCN each at 1.
            Assert.Equal(new[] { "1", "2", "0", "5000", "1", "1", "0" }, new[] { "ECMODE?", "CLBWTH?", "CELIMT?", "CELIMV?", "BRENAB?", "ADDSCN?", "DCNTRL?" }.Select(q => Query(bench, q)));
        }
    }

    [Fact]
    public void BiasRejectionEditorShowsTheSettingsInItsGridAndEditsThem()
    {
        CBiasRejectionSettings bias = new CBiasRejectionSettings();
        // This test needs no bench: the editor is looked up from the settings object's type.
        UITypeEditor editor = (UITypeEditor)TypeDescriptor.GetEditor(bias, typeof(UITypeEditor));
        Exception failure = null;
        Thread user = User<CBiasRejectionEditor>(e => failure = e, form =>
        {
            PropertyGrid grid = Find<PropertyGridEx.PropertyGridEx>(form, "propertyGridEx1");
            Assert.Same(bias, grid.SelectedObject);
            GridItem root = grid.SelectedGridItem;
            // The selected item may be a nested row, so the loop climbs to the grid's root first.
            while (root.Parent != null)
                root = root.Parent;
            // Property rows sit two levels below the root, under their category items.
            // ToDictionary throws if two rows share a label.
            Dictionary<string, GridItem> rows = root.GridItems.Cast<GridItem>().SelectMany(c => c.GridItems.Cast<GridItem>()).ToDictionary(i => i.Label);
            Assert.Equal(new[] { "Auto", "Current Bias BR", "Enabled", "Potential Bias Rejection" }, rows.Keys.OrderBy(k => k));
            TypeIntoRow(grid, rows["Potential Bias Rejection"], "-1200");
            TypeIntoRow(grid, rows["Current Bias BR"], "350");
            TypeIntoRow(grid, rows["Enabled"], "True");
            Assert.Equal("Enabled", grid.SelectedGridItem.Label);
            form.Close();
        });
        // With null context and provider the editor still shows its dialog, and it returns the
        // same instance it edited in place.
        Assert.Same(bias, editor.EditValue(null, null, bias));
        user.Join();
        Assert.Null(failure);

        Assert.Equal(new object[] { true, false, -1200, 350 }, new object[] { bias.Enabled, bias.Auto, bias.Vbias, bias.Ibias });
        // The type converter's text for these settings lists only the flags that are on, here just
        // Enabled.
        Assert.Equal("Enabled ", TypeDescriptor.GetConverter(bias).ConvertToString(bias));
    }

    /// <summary>
    /// The instrument connected through a link that records what is written to the device.
    /// </summary>
    private static RecordingLink Connect(ECBench bench)
    {
        // The link reaches the bench device's port on the local machine.
        RecordingLink link = new RecordingLink(bench.Device.Port);
        bench.Instrument.ActiveLink = link;
        Assert.True(bench.Instrument.Connect());
        // InitInstrument writes commands through the link too, which is why the firmware test
        // checks only the last command sent.
        bench.Instrument.InitInstrument();
        return link;
    }

    private class RecordingLink : ComLink
    {
        public readonly List<string> Sent = new List<string>();

        public RecordingLink(int port) : base("127.0.0.1", port)
        {
        }

        public override void Write(string command, bool bRaw = false)
        {
            lock (Sent)
                Sent.Add(command);
            // The command is recorded before it is written, so it appears in Sent even if the base
            // Write throws.
            base.Write(command, bRaw);
        }
    }

    /// <summary>
    /// A firmware file as CheckFileIntegrity reads it: a 36-character version line (padded with
    /// NULs, which it drops), protocol, the 16-bit word sum of the data (plus sumError), the data
    /// size, then the data.
    /// </summary>
    private string FirmwareFile(string version, int size, int sumError)
    {
        byte[] data = new byte[size];
        // Seeding with the size makes equal sizes give the same bytes on every run.
        new Random(size).NextBytes(data);
        ushort sum = 0;
        // The i + 1 < size bound sums whole 16-bit words only. For 1001 bytes, words start at 0
        // through 998 and byte 1000 is left out. ushort addition wraps modulo 65536.
        for (int i = 0; i + 1 < size; i += 2)
            sum += BitConverter.ToUInt16(data, i);
        string path = Path.GetTempFileName();
        _files.Add(path);
        using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
        {
            // The version is padded with NULs to a fixed 36 bytes, so the protocol starts at
            // offset 36, the sum at 38, the int size at 40, and the data at 44.
            writer.Write(Encoding.ASCII.GetBytes(version.PadRight(36, '\0')));
            writer.Write((ushort)2);
            // The cast wraps, so a sum of 65535 plus an error of 1 is stored as 0.
            writer.Write((ushort)(sum + sumError));
            writer.Write(size);
            writer.Write(data);
        }
        return path;
    }

    private static ushort WordSum(string file)
    {
        // Offset 38 is 36 version bytes plus 2 protocol bytes, which is where FirmwareFile wrote
        // the sum.
        return BitConverter.ToUInt16(File.ReadAllBytes(file), 38);
    }

    private static string Query(ECBench bench, string query)
    {
        string reply = null;
        // Queries need the CRLF terminator, and a false return fails the test.
        Assert.True(bench.Instrument.QueryCommand(query + "\r\n", ref reply));
        return reply;
    }

    /// <summary>
    /// A user at the screen: waits for the dialog of that type to show, then works it on its own
    /// thread, as mouse and keyboard would, step by step with a pause between. What fails goes to
    /// failed, and ends the dialog.
    /// </summary>
    private static Thread User<T>(Action<Exception> failed, params Action<T>[] steps) where T : Form
    {
        Thread user = new Thread(() =>
        {
            try
            {
                T form = null;
                // The loop polls up to 200 times at 50 ms, about 10 s, before giving up.
                for (int i = 0; i < 200 && form == null; i++)
                {
                    Thread.Sleep(50);
                    // Reading OpenForms from this thread can throw InvalidOperationException while
                    // the UI thread opens or closes a form. The exception is swallowed and the
                    // next poll retries.
                    try { form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible); }
                    catch (InvalidOperationException) { }
                }
                if (form == null)
                    throw new TimeoutException(typeof(T).Name + " did not show");
                // ok is shared by the invoked steps. After one fails, the later steps are skipped,
                // though their pauses still run.
                bool ok = true;
                foreach (Action<T> step in steps)
                {
                    Thread.Sleep(200);
                    // Invoke runs each step on the form's thread and waits for it. The step's
                    // exceptions are caught there, so Invoke does not rethrow them here.
                    if (ok)
                        form.Invoke((Action)(() =>
                        {
                            try
                            {
                                step(form);
                            }
                            catch (Exception e)
                            {
                                ok = false;
                                failed(e);
                                if (form.Visible)
                                    form.DialogResult = DialogResult.Abort;
                            }
                        }));
                }
            }
            catch (Exception e)
            {
                // This catches the TimeoutException and any failure outside the invoked steps.
                failed(e);
            }
        });
        // As a background thread, a stuck user thread does not keep the test process alive.
        user.IsBackground = true;
        user.Start();
        return user;
    }

    private static T Find<T>(Control form, string name) where T : Control
    {
        // The search covers all nested controls. Single throws if the name is missing or appears
        // more than once.
        return (T)form.Controls.Find(name, true).Single();
    }

    private static NumericUpDown[] Numbers(Form form)
    {
        return new[] { "ciPeriodNum", "ciOpenTimeNum", "ciOpenDelayNum", "ciClosedDelayNum", "ciCorrNum" }.Select(n => Find<NumericUpDown>(form, n)).ToArray();
    }

    /// <summary>
    /// Enters each value into its field in turn, moving the focus on as the user does, so each
    /// field is validated on leaving it.
    /// </summary>
    private static void Type(NumericUpDown[] fields, params decimal[] values)
    {
        // The loop is driven by fields, so extra values are ignored and too few values throw
        // IndexOutOfRangeException.
        for (int i = 0; i < fields.Length; i++)
        {
            Focus(fields[i]);
            fields[i].Value = values[i];
        }
    }

    private static void Click(Button button)
    {
        // Focusing the button first makes the field being left validate before the click runs.
        Focus(button);
        button.PerformClick();
    }

    /// <summary>
    /// Moves the form's focus to the control (as a click or Tab does), validating the one it leaves.
    /// </summary>
    private static void Focus(Control control)
    {
        control.Focus();
        // If the control being left cancels its validation, focus does not move and this assertion
        // fails.
        Assert.Same(control, control.FindForm().ActiveControl);
    }

    /// <summary>
    /// Selects the grid's row, types the text into its edit box and presses Enter.
    /// </summary>
    private static void TypeIntoRow(PropertyGrid grid, GridItem row, string text)
    {
        // Selecting the row makes the grid show its edit box for that row.
        grid.SelectedGridItem = row;
        // Only the selected row's edit box is visible, so exactly one TextBox matches.
        TextBox box = All(grid).OfType<TextBox>().Single(t => t.Visible);
        box.Text = text;
        Message enter = Message.Create(box.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Enter, IntPtr.Zero);
        // Enter goes through the grid's dialog-key handling, which commits the text. If nothing
        // there handles it, the message goes straight to the box's window procedure.
        if (!box.PreProcessMessage(ref enter))
            box.WindowTarget.OnMessage(ref enter);
    }

    private static IEnumerable<Control> All(Control control)
    {
        // The result is depth-first and starts with the control itself.
        return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));
    }

    /// <summary>
    /// What LabHost's `edit path` does: the property's UITypeEditor opened as a property grid's
    /// "..." button opens it, and the value it returns kept.
    /// </summary>
    private static void Edit(object target, string path)
    {
        object owner;
        // The dotted path is resolved to the property's descriptor and the object that owns it.
        PropertyDescriptor property = Program.Find(target, path, out owner);
        UITypeEditor editor = (UITypeEditor)property.GetEditor(typeof(UITypeEditor));
        Program.Context context = new Program.Context(owner, property);
        Assert.Equal(UITypeEditorEditStyle.Modal, editor.GetEditStyle(context));
        object value = property.GetValue(owner);
        // The context serves as both the ITypeDescriptorContext and the IServiceProvider.
        object edited = editor.EditValue(context, context, value);
        // The value is written back only when the editor returned a different object, because an
        // editor that changed the value in place returns the same one.
        if (!property.IsReadOnly && !ReferenceEquals(edited, value))
            property.SetValue(owner, edited);
    }
}
