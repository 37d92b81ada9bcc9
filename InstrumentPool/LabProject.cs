using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;

namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// What a run reports: the running action, its percent and its data blobs.
    /// </summary>
    public class LabProgressEventArgs : EventArgs
    {
        public LabProgressEventArgs(LabAction action, int percent, LabDataBlob[] blobs)
        {
            Action = action;
            Percent = percent;
            Blobs = blobs;
        }

        public LabAction Action { get; private set; }
        public int Percent { get; private set; }
        public LabDataBlob[] Blobs { get; private set; }
    }

    /// <summary>
    /// The project: the instruments and the tree of actions. Run() runs the top-level actions in
    /// order on a BackgroundWorker (Prerun, then GeneralRun; a step Repeat times); each
    /// ReportProgress of a step raises Progress; Completed follows the run. A host calls:
    ///   project.AddInstrument(instrument); project.AddAction(step);
    ///   project.Progress += ...; project.Run(); project.Wait();
    /// The events are raised on the worker thread, in the order reported, while the host waits in
    /// Wait (see InlineSynchronizationContext).
    /// </summary>
    [Serializable]
    public class LabProject : LabControl
    {
        private List<LabInstrument> _instruments = new List<LabInstrument>();
        private BackgroundWorker _worker;
        private LabAction _currentAction;
        private volatile bool _running;
        private readonly ManualResetEvent _done = new ManualResetEvent(true);

        public event EventHandler<LabProgressEventArgs> Progress;
        public event RunWorkerCompletedEventHandler Completed;

        /// <summary>
        /// Raised by Redisplay with the action whose view needs refreshing.
        /// </summary>
        public event EventHandler ActionChanged;

        public LabProject()
        {
        }

        protected LabProject(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _instruments = (List<LabInstrument>)info.GetValue("LabProject._instruments", typeof(List<LabInstrument>));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("LabProject._instruments", _instruments);
        }

        /// <summary>
        /// The links to parents are not saved: a loaded project sets them again.
        /// </summary>
        [OnDeserialized]
        private void RelinkLoaded(StreamingContext context)
        {
            Relink(this);
            foreach (LabInstrument instrument in _instruments)
            {
                instrument.AttachParentControl(this);
                instrument.Attach(null, this);
            }
        }

        private void Relink(LabControl control)
        {
            foreach (LabAction action in control.Children)
            {
                action.Attach(control, this);
                if (action is LabControl)
                    Relink((LabControl)action);
            }
        }

        public List<LabInstrument> Instruments
        {
            get { return _instruments; }
        }

        /// <summary>
        /// The top-level actions, in run order.
        /// </summary>
        public List<LabAction> Actions
        {
            get { return _labactions; }
        }

        /// <summary>
        /// Adds an instrument; the actions of a run get the project's instruments. The instrument
        /// knows its project as its parent control, given to its constructor, and as its parent
        /// project, set here.
        /// </summary>
        public void AddInstrument(LabInstrument instrument)
        {
            _instruments.Add(instrument);
            instrument.Attach(null, this);
        }

        /// <summary>
        /// Adds an action to a control of this project, or to the top level when parent is null,
        /// and lets it register its observable infos.
        /// </summary>
        public void AddAction(LabAction action, LabControl parent = null)
        {
            LabControl owner = parent ?? this;
            action.Attach(owner, this);
            owner.AddChild(action);
            action.RegisterObservables(this);
        }

        /// <summary>
        /// Starts running the top-level actions; it returns at once (see Wait).
        /// </summary>
        public void Run()
        {
            if (_running)
                return;
            _worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            _worker.DoWork += DoWork;
            _worker.ProgressChanged += (s, e) =>
            {
                if (Progress != null)
                    Progress(this, new LabProgressEventArgs(_currentAction, e.ProgressPercentage, e.UserState as LabDataBlob[]));
            };
            _worker.RunWorkerCompleted += (s, e) =>
            {
                if (Completed != null)
                    Completed(this, e);
                _done.Set();
            };
            _running = true;
            _done.Reset();
            InlineSynchronizationContext.RunWorkerAsync(_worker);
        }

        /// <summary>
        /// Waits until the run has ended and Completed was raised; false on timeout.
        /// </summary>
        public bool Wait(int millisecondsTimeout = Timeout.Infinite)
        {
            return _done.WaitOne(millisecondsTimeout);
        }

        /// <summary>
        /// Asks the running steps to stop.
        /// </summary>
        public void Stop()
        {
            BackgroundWorker worker = _worker;
            if (worker != null && worker.IsBusy)
                worker.CancelAsync();
        }

        public override bool IsRunning()
        {
            return _running;
        }

        /// <summary>
        /// Asks the views of an action to refresh.
        /// </summary>
        public void Redisplay(LabAction action, bool bRefresh)
        {
            if (ActionChanged != null)
                ActionChanged(action, EventArgs.Empty);
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            try
            {
                foreach (LabAction action in _labactions.ToArray())
                {
                    LabAtomicStep step = action as LabAtomicStep;
                    for (int i = 0; i < (step == null ? 1 : step.Repeat) && !worker.CancellationPending; i++)
                    {
                        _currentAction = action;
                        action.Prerun();
                        action.GeneralRun(_instruments, this, worker);
                    }
                }
                e.Cancel = worker.CancellationPending;
            }
            finally
            {
                _running = false;
            }
        }
    }

    /// <summary>
    /// A synchronization context that runs what is posted to it at once, on the posting thread.
    /// Once a WinForms control exists on a thread, a BackgroundWorker started there sends its
    /// progress and completion to that thread's message loop, which a console host or a test does
    /// not pump. Workers started through RunWorkerAsync here raise ProgressChanged and
    /// RunWorkerCompleted on their own thread instead, in the order reported.
    /// </summary>
    internal class InlineSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            d(state);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            d(state);
        }

        public static void RunWorkerAsync(BackgroundWorker worker)
        {
            SynchronizationContext previous = Current;
            SetSynchronizationContext(new InlineSynchronizationContext());
            try
            {
                worker.RunWorkerAsync();
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }
    }
}
