using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using DorviDor;
using NORRELIXInstrumentPool;
using SRS780Instrument;

namespace LabHost
{
    /// <summary>
    /// The start: does the host program's part for the plug-ins. It reads commands, one per line,
    /// from the file named on its command line or from standard input (# starts a comment), and
    /// prints what comes back:
    ///   instrument SR780|EC host:port, instrument EC virtual     connect, disconnect
    ///   set path=value, get path (on the instrument), panel      add Class [in n], step path=value
    ///   run, edit path, firmware file, calibrate, save file, load file
    ///   answer OK|Cancel|Yes|No|off (the button pressed on the code's message boxes; OK at start)
    /// </summary>
    public class Program : IDisposable
    {
        [STAThread]
        public static void Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            Program host = new Program(Console.Out);
            string line;
            while ((line = input.ReadLine()) != null)
                host.Execute(line);
        }

        private readonly TextWriter _out;
        private ComLink _link;
        private List<LabControl> _controls = new List<LabControl>();
        private readonly MessageBoxAnswerer _boxes;

        public Program(TextWriter output)
        {
            _out = TextWriter.Synchronized(output);
            _boxes = new MessageBoxAnswerer(_out);
        }

        /// <summary>
        /// Stops answering message boxes.
        /// </summary>
        public void Dispose()
        {
            _boxes.Dispose();
        }

        public LabProject Project { get; private set; }
        public LabInstrument Instrument { get; private set; }

        /// <summary>
        /// The step or control added last; `step` sets its properties.
        /// </summary>
        public LabAction Step { get; private set; }

        /// <summary>
        /// Runs one command line and prints what comes back; a failure is printed, not thrown.
        /// </summary>
        public void Execute(string line)
        {
            string text = line.Split('#')[0].Trim();
            if (text.Length == 0)
                return;
            _out.WriteLine("> " + text);
            string[] words = text.Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : string.Empty;
            try
            {
                if (Instrument == null && words[0] != "instrument" && words[0] != "load" && words[0] != "answer")
                    _out.WriteLine("no instrument: start with `instrument SR780|EC <host>:<port>`");
                else
                    RunCommand(words[0], arg);
            }
            catch (Exception e)
            {
                _out.WriteLine("error: " + e.GetBaseException().Message);
            }
        }

        private void RunCommand(string command, string arg)
        {
            switch (command)
            {
                case "instrument":
                    NewInstrument(arg.Split(' '));
                    break;
                case "connect":
                    if (!Instrument.Connect() || !Instrument.IsConnected())
                    {
                        _out.WriteLine("not connected: no instrument answered");
                        break;
                    }
                    _out.WriteLine("connected: " + Instrument.ID);
                    Instrument.InitInstrument();
                    _out.WriteLine("initialised");
                    break;
                case "disconnect":
                    Instrument.Disconnect();
                    _out.WriteLine("disconnected");
                    break;
                case "set":
                    Set(Instrument, arg);
                    break;
                case "get":
                    _out.WriteLine(arg + " = " + Get(Instrument, arg));
                    break;
                case "panel":
                    _out.WriteLine("panel: " + (Instrument.InstrumentPanel == null ? "none" : string.Join(" | ",
                        Instrument.InstrumentPanel.Controls.Cast<Control>().OrderBy(c => c.Top).Select(c => c.Text))));
                    break;
                case "add":
                    Add(arg.Split(' '));
                    break;
                case "step":
                    Set(Step, arg);
                    break;
                case "run":
                    Project.Run();
                    Project.Wait();
                    if (!string.IsNullOrEmpty(Instrument.ErrorMessage))
                        _out.WriteLine("instrument error: " + Instrument.ErrorMessage);
                    break;
                case "edit":
                    Edit(arg);
                    break;
                case "firmware":
                    _out.WriteLine("firmware: " + (Instrument.PrepareUpdateFirmware(arg) ? "loader armed" : "not armed"));
                    break;
                case "calibrate":
                    Calibrate((EC301CalibrationTool)Instrument.GetCalibrationTool());
                    break;
                case "answer":
                    _boxes.Answer = arg == "off" ? DialogResult.None : (DialogResult)Enum.Parse(typeof(DialogResult), arg, true);
                    _out.WriteLine("message boxes: " + (arg == "off" ? "left to the user" : "answered " + _boxes.Answer));
                    break;
                case "save":
                    using (Stream stream = File.Create(arg))
                        new BinaryFormatter().Serialize(stream, Project);
                    _out.WriteLine("saved " + arg);
                    break;
                case "load":
                    using (Stream stream = File.OpenRead(arg))
                        UseProject((LabProject)new BinaryFormatter().Deserialize(stream));
                    Instrument = Project.Instruments.FirstOrDefault();
                    Instrument.ActiveLink = _link;
                    _controls = Project.Actions.OfType<LabControl>().ToList();
                    Step = Project.Actions.LastOrDefault();
                    _out.WriteLine("loaded " + arg + ": " + Instrument + " and " + Project.Actions.Count + " actions");
                    break;
                default:
                    _out.WriteLine("unknown command: " + command);
                    break;
            }
        }

        /// <summary>
        /// instrument SR780|EC host:port, or instrument EC virtual: the instrument in a new project.
        /// </summary>
        private void NewInstrument(string[] words)
        {
            if (words.Length != 2)
                throw new ArgumentException("usage: instrument SR780|EC <host>:<port>, or instrument EC virtual");
            LabProject project = new LabProject();
            LabInstrument instrument;
            if (words[0] == "SR780")
                instrument = new SR780Instrument(project);
            else if (words[0] == "EC")
                instrument = new ECInstrument(project);
            else
                throw new ArgumentException("unknown instrument " + words[0]);
            int colon = words[1].LastIndexOf(':');
            _link = words[1] == "virtual" ? new ECVirtualLink() : new ComLink(words[1].Substring(0, colon), int.Parse(words[1].Substring(colon + 1)));
            instrument.ActiveLink = _link;
            project.AddInstrument(instrument);
            UseProject(project);
            Instrument = instrument;
            _out.WriteLine("instrument " + Instrument + " at " + words[1]);
        }

        private void UseProject(LabProject project)
        {
            Project = project;
            Project.Progress += PrintBlobs;
            Project.Completed += (s, e) => _out.WriteLine(e.Error != null ? "error: " + e.Error.Message : e.Cancelled ? "run stopped" : "run done");
            _controls.Clear();
            Step = null;
        }

        /// <summary>
        /// Prints each data blob as one line: Tag=value unit for each observable, time first.
        /// </summary>
        private void PrintBlobs(object sender, LabProgressEventArgs e)
        {
            foreach (LabDataBlob blob in e.Blobs ?? new LabDataBlob[0])
            {
                List<string> values = new List<string>();
                for (int i = 0; i < blob.Size; i++)
                    if (blob[i] != null)
                        values.Add((blob[i].Tag + "=" + blob[i].Value.ToString("G6") + " " + blob[i].Unit).TrimEnd());
                _out.WriteLine(string.Join(" ", values));
            }
        }

        /// <summary>
        /// add Class [in n]: a step or control of the plug-in's class of that name, added to the
        /// project or to the n-th control added; it becomes the current step.
        /// </summary>
        private void Add(string[] words)
        {
            Type type = Instrument.GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == words[0] && !t.IsAbstract
                && typeof(LabAction).IsAssignableFrom(t) && !typeof(LabInstrument).IsAssignableFrom(t));
            if (type == null)
                throw new ArgumentException("no step or control class " + words[0]);
            LabControl parent = words.Length == 3 && words[1] == "in" ? _controls[int.Parse(words[2]) - 1] : null;
            Step = (LabAction)Activator.CreateInstance(type);
            Project.AddAction(Step, parent);
            if (Step is LabControl)
                _controls.Add((LabControl)Step);
            _out.WriteLine("added " + type.Name + (parent == null ? "" : " in control " + words[2])
                + (Step is LabControl ? " as control " + _controls.Count : ""));
        }

        /// <summary>
        /// set path=value: the text after '=', as written (a list entry may begin with a blank),
        /// converted with the property's TypeConverter, as a property grid does; a read-only
        /// property is refused, as the grid does. Prints the value the property then holds.
        /// </summary>
        private void Set(object target, string assignment)
        {
            int eq = assignment.IndexOf('=');
            if (eq < 0)
                throw new ArgumentException("expected <property path>=<value>");
            string path = assignment.Substring(0, eq).Trim();
            object owner;
            PropertyDescriptor property = Find(target, path, out owner);
            if (property.IsReadOnly)
                throw new ArgumentException(path + " is read-only");
            property.SetValue(owner, property.Converter.ConvertFromString(new Context(owner, property), assignment.Substring(eq + 1)));
            _out.WriteLine(path + " = " + Get(target, path));
        }

        public static string Get(object target, string path)
        {
            object owner;
            PropertyDescriptor property = Find(target, path, out owner);
            return property.Converter.ConvertToString(new Context(owner, property), property.GetValue(owner));
        }

        /// <summary>
        /// edit path: opens the property's UITypeEditor as the property grid's "..." button does,
        /// and keeps the value it returns.
        /// </summary>
        private void Edit(string path)
        {
            object owner;
            PropertyDescriptor property = Find(Instrument, path, out owner);
            UITypeEditor editor = (UITypeEditor)property.GetEditor(typeof(UITypeEditor));
            Context context = new Context(owner, property);
            if (editor == null || editor.GetEditStyle(context) != UITypeEditorEditStyle.Modal)
            {
                _out.WriteLine(path + " has no dialog editor");
                return;
            }
            object value = property.GetValue(owner);
            object edited = editor.EditValue(context, context, value);
            if (!property.IsReadOnly && !ReferenceEquals(edited, value))
                property.SetValue(owner, edited);
            _out.WriteLine(path + " = " + Get(Instrument, path));
        }

        /// <summary>
        /// calibrate: runs the instrument's field calibration: opens a session, runs each step's
        /// outer and inner loops between BeginLoop and EndLoop, and closes the session.
        /// </summary>
        private void Calibrate(EC301CalibrationTool tool)
        {
            if (!tool.OpenCalSession())
            {
                _out.WriteLine("calibration: the session did not open");
                return;
            }
            bool ok = true;
            int steps = tool.GetCalibrationStepsCount();
            for (int step = 0; step < steps && ok; step++)
            {
                int outer = tool.GetNumberOfOuterLoops(step), inner = tool.GetNumberOfInnerLoops(step);
                ok = tool.BeginLoop(step);
                for (int o = 0; o < outer && ok; o++)
                    for (int i = 0; i < inner && ok; i++)
                        ok = tool.RunStep(step, o, i);
                ok = ok && tool.EndLoop(step);
                _out.WriteLine("calibration step " + (step + 1) + " of " + steps + ": " + outer + " x " + inner + " loops " + (ok ? "done" : "failed"));
            }
            _out.WriteLine("calibration " + (tool.CloseCalSession() && ok ? "done" : "failed"));
        }

        /// <summary>
        /// The property at a dotted path (through nested settings), and the object that holds it.
        /// </summary>
        public static PropertyDescriptor Find(object target, string path, out object owner)
        {
            owner = target;
            PropertyDescriptor property = null;
            foreach (string name in path.Split('.'))
            {
                if (property != null)
                    owner = property.GetValue(owner);
                property = owner == null ? null : TypeDescriptor.GetProperties(owner)[name];
                if (property == null)
                    throw new ArgumentException("no property " + path);
            }
            return property;
        }

        /// <summary>
        /// What a property grid hands converters and editors: the object, the property, and the
        /// service that shows an editor's dialog modally.
        /// </summary>
        public class Context : ITypeDescriptorContext, IWindowsFormsEditorService
        {
            public Context(object instance, PropertyDescriptor property)
            {
                Instance = instance;
                PropertyDescriptor = property;
            }

            public object Instance { get; private set; }
            public PropertyDescriptor PropertyDescriptor { get; private set; }
            public IContainer Container { get { return null; } }
            public bool OnComponentChanging() { return true; }
            public void OnComponentChanged() { }

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(IWindowsFormsEditorService) ? this : null;
            }

            public DialogResult ShowDialog(Form dialog)
            {
                return dialog.ShowDialog();
            }

            public void DropDownControl(Control control)
            {
                throw new NotSupportedException("only dialog editors are opened");
            }

            public void CloseDropDown()
            {
            }
        }
    }
}
