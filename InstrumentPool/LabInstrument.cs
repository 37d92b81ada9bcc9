using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace NORRELIXInstrumentPool
{
    public interface ILabInstrument
    {
    }

    /// <summary>
    /// The link settings of an instrument.
    /// </summary>
    public class ComSettings
    {
        public LinkType LinkTyp { get; set; }
    }

    /// <summary>
    /// The communication settings a link takes from its instrument: Terminator is the line end of
    /// the device's replies.
    /// </summary>
    public class CDebugManager
    {
        public string Terminator { get; set; }
    }

    /// <summary>
    /// The driver of a device. The host gives it its link (ActiveLink). Commands and queries take
    /// the communication lock, which is re-entrant, so an error query may run inside a command.
    /// The idle loop is a BackgroundWorker running the worker_* handlers; subclasses dispose and
    /// null _worker when it completes, so StartIdleLoop makes a new one each time, and stopping
    /// is safe when there is none.
    /// </summary>
    [Serializable]
    public abstract class LabInstrument : LabControl, ILabInstrument
    {
        protected LabControl _parentControl;
        protected string _remark;
        protected string _operatorName;
        protected DateTime _date;
        protected string _id;
        protected string _firmwareVersion;
        protected string _instrumentType;
        protected ComSettings _comSettings = new ComSettings();
        protected CDebugManager m_DebugManager;
        protected LabInstrumentPanel _instrumentPanel;
        protected BackgroundWorker _worker;
        protected ManualResetEvent MonitorEvent;
        private ComLink _activeLink;
        private readonly object _communicationLock = new object();
        private readonly Dictionary<string, LabObservable> _displayObservables = new Dictionary<string, LabObservable>();

        protected LabInstrument()
        {
        }

        protected LabInstrument(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Gives a loaded instrument, whose parent control is not saved, its project.
        /// </summary>
        internal void AttachParentControl(LabControl parent)
        {
            if (_parentControl == null)
                _parentControl = parent;
        }

        /// <summary>
        /// The link to the device; the host sets it.
        /// </summary>
        public ComLink ActiveLink
        {
            get { return _activeLink; }
            set { _activeLink = value; }
        }

        /// <summary>
        /// Show message boxes on failures.
        /// </summary>
        public bool BVerbose { get; set; }

        /// <summary>
        /// The device's last error.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The panel the host shows the instrument's state on.
        /// </summary>
        [Browsable(false)]
        public LabInstrumentPanel InstrumentPanel
        {
            get { return _instrumentPanel; }
        }

        /// <summary>
        /// Set while the device streams binary data.
        /// </summary>
        public bool DataStreaming { get; set; }

        /// <summary>
        /// The property grid showing the instrument, when a view has one.
        /// </summary>
        public PropertyGrid Grid { get; set; }

        public virtual string ID
        {
            get { return _id; }
        }

        public virtual object GetFactoryKey()
        {
            return GetType().Name;
        }

        /// <summary>
        /// The tool that calibrates the device; null when it has none.
        /// </summary>
        public virtual LabCalibrationTool GetCalibrationTool()
        {
            return null;
        }

        /// <summary>
        /// True while the idle loop runs.
        /// </summary>
        public virtual bool IsBusy()
        {
            return _worker != null && _worker.IsBusy;
        }

        public virtual void StopJob()
        {
            ShutDownWorker();
        }

        public virtual void Start()
        {
        }

        public virtual void ReloadData()
        {
        }

        /// <summary>
        /// Readies the device for a firmware file; false when it cannot take one.
        /// </summary>
        public virtual bool PrepareUpdateFirmware(string strFileName)
        {
            return false;
        }

        protected virtual void CommonInit()
        {
        }

        public virtual bool Connect()
        {
            return ActiveLink != null && ActiveLink.Connect();
        }

        public virtual bool Disconnect()
        {
            return ActiveLink == null || ActiveLink.Disconnect();
        }

        public virtual bool IsConnected()
        {
            return ActiveLink != null && ActiveLink.IsConnected();
        }

        /// <summary>
        /// Brings the device into its working state after Connect.
        /// </summary>
        public virtual void InitInstrument()
        {
        }

        /// <summary>
        /// Sends a command; false when there is no connected link.
        /// </summary>
        public virtual bool RunCommand(string input, bool bErrorQuery = true, int delay = 0, int timeout = 3000)
        {
            if (delay != 0)
                Thread.Sleep(delay);
            CommunicationLock();
            try
            {
                if (!IsConnected())
                    return false;
                ActiveLink.Write(input);
                return true;
            }
            finally
            {
                CommunicationUnlock();
            }
        }

        /// <summary>
        /// Sends a query and reads its one-line reply; false when none came within timeout ms.
        /// </summary>
        public virtual bool QueryCommand(string input, ref string output, int timeout = 3000)
        {
            CommunicationLock();
            try
            {
                if (!IsConnected())
                    return false;
                ActiveLink.Write(input);
                StringBuilder reply = new StringBuilder();
                if (ActiveLink.ReadLine(ref reply, timeout) == 0)
                    return false;
                output = reply.ToString();
                return true;
            }
            finally
            {
                CommunicationUnlock();
            }
        }

        /// <summary>
        /// The values an instrument shows on its panel, by name; the idle loop and the runs share
        /// them.
        /// </summary>
        protected void RegisterDisplayObservable(string name, LabObservable obs)
        {
            setDisplayObservable(name, obs);
        }

        protected LabObservable getDisplayObservable(string name)
        {
            lock (_displayObservables)
            {
                LabObservable obs;
                return _displayObservables.TryGetValue(name, out obs) ? obs : null;
            }
        }

        public void setDisplayObservable(string name, LabObservable obs)
        {
            lock (_displayObservables)
                _displayObservables[name] = obs;
        }

        protected virtual void worker_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        protected virtual void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        protected virtual void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Starts the idle loop on a new worker, unless one is running.
        /// </summary>
        protected void StartIdleLoop()
        {
            if (_worker != null && _worker.IsBusy)
                return;
            _worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            _worker.DoWork += worker_DoWork;
            _worker.ProgressChanged += worker_ProgressChanged;
            _worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            if (MonitorEvent != null)
                MonitorEvent.Reset();
            InlineSynchronizationContext.RunWorkerAsync(_worker);
        }

        /// <summary>
        /// Stops the idle loop and waits (at most 10 s) until it has ended.
        /// </summary>
        protected void StopIdleLoop()
        {
            BackgroundWorker worker = _worker;
            ShutDownWorker();
            DateTime end = DateTime.Now.AddSeconds(10);
            while (worker != null && worker.IsBusy && DateTime.Now < end)
                Thread.Sleep(10);
        }

        /// <summary>
        /// Asks the idle loop to stop and wakes it from its wait.
        /// </summary>
        protected void ShutDownWorker()
        {
            BackgroundWorker worker = _worker;
            if (worker == null || !worker.IsBusy)
                return;
            worker.CancelAsync();
            if (MonitorEvent != null)
                MonitorEvent.Set();
        }

        protected void CommunicationLock()
        {
            Monitor.Enter(_communicationLock);
        }

        protected void CommunicationUnlock()
        {
            Monitor.Exit(_communicationLock);
        }
    }

    /// <summary>
    /// The panel an instrument shows its state on.
    /// </summary>
    public class LabInstrumentPanel : UserControl
    {
        private Label _errorLabel;

        public LabInstrument Instrument { get; set; }

        /// <summary>
        /// Refreshes the shown values; panels with values override it.
        /// </summary>
        public virtual void UpdateValues()
        {
        }

        /// <summary>
        /// Shows the instrument's last error at the bottom of the panel.
        /// </summary>
        public void UpdateErrorMessage()
        {
            if (_errorLabel == null)
            {
                _errorLabel = new Label { Dock = DockStyle.Bottom, ForeColor = System.Drawing.Color.Red };
                Controls.Add(_errorLabel);
            }
            _errorLabel.Text = Instrument == null ? string.Empty : Instrument.ErrorMessage;
        }
    }
}
