using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;

namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// Told true before and false after a step's run.
    /// </summary>
    public delegate void CallBackDelegate(bool bStarting);

    /// <summary>
    /// The data access of a step, as observable infos use it.
    /// </summary>
    public interface IStep
    {
        void LockStepData();
        void UnlockStepData();
        List<LabObservable> getObservableList(ObservableInfo info);
        List<LabObservable> getTimeStampList(ObservableInfo info);
        List<LabObservable> getTimeStampList();
        double GetObservableValue(ObservableInfo info);
        LabObservable GetObservable(ObservableInfo abcissaInfo, ObservableInfo ordinateInfo, LabObservable timeObservable, int index);
        List<ObservableInfo> getObservableInfoList();
    }

    /// <summary>
    /// Marks a step that sets the instrument up.
    /// </summary>
    public interface ISetup
    {
    }

    /// <summary>
    /// A node of the project's tree: a step, a control holding steps, or an instrument. It holds
    /// the observable infos it registered (_list) and, for steps, their data (_dataNew).
    /// Run protocol: the project calls Prerun, then GeneralRun, which runs Run.
    /// </summary>
    [Serializable]
    public abstract class LabAction : ISerializable
    {
        protected string _title;
        protected LabProject _parentProject;
        protected List<ObservableInfo> _list = new List<ObservableInfo>();
        protected LabData _dataNew;
        private LabControl _parent;

        protected LabAction()
        {
        }

        /// <summary>
        /// Framework keys carry the class name, so they never meet the subclasses' own keys.
        /// </summary>
        protected LabAction(SerializationInfo info, StreamingContext context)
        {
            _title = info.GetString("LabAction._title");
            _list = (List<ObservableInfo>)info.GetValue("LabAction._list", typeof(List<ObservableInfo>));
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("LabAction._title", _title);
            info.AddValue("LabAction._list", _list);
        }

        [OnDeserialized]
        private void RelinkObservableInfos(StreamingContext context)
        {
            foreach (ObservableInfo i in _list)
                i.ParentAction = this;
        }

        public virtual string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// The control the action was added to.
        /// </summary>
        public LabControl Parent
        {
            get { return _parent; }
        }

        internal void Attach(LabControl parent, LabProject project)
        {
            _parent = parent;
            _parentProject = project;
        }

        /// <summary>
        /// Runs the action: the callback is told before and after Run.
        /// </summary>
        public virtual void GeneralRun(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker, CallBackDelegate callback = null)
        {
            if (callback != null)
                callback(true);
            Run(instrumentList, parentCtl, worker);
            if (callback != null)
                callback(false);
        }

        protected virtual void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
        }

        /// <summary>
        /// Called by the project before GeneralRun.
        /// </summary>
        public virtual void Prerun()
        {
        }

        public virtual TimeObservable GetTotalStepTime()
        {
            return new TimeObservable(0, TimeUnits.sec);
        }

        /// <summary>
        /// Called when the action is added to a project, to register its observable infos.
        /// </summary>
        public virtual void RegisterObservables(LabProject project)
        {
        }

        public virtual void UnregisterObservables(LabProject project)
        {
        }

        public virtual List<ObservableInfo> getObservableInfoList()
        {
            return _list;
        }

        /// <summary>
        /// The first info with the tag (infos registered under a tag come before filters sharing
        /// it); null when there is none.
        /// </summary>
        public ObservableInfo GetObservableInfo(string tag)
        {
            return _list.Find(i => i.Tag == tag);
        }

        /// <summary>
        /// Stores a value under its tag with the time stamp it belongs to.
        /// </summary>
        public virtual void StoreObservable(LabObservable ob, LabObservable timeStamp)
        {
            if (_dataNew != null)
                _dataNew.StoreObservable(ob, timeStamp);
        }

        /// <summary>
        /// Tells the project that an action changed, so views of it refresh.
        /// </summary>
        protected void UpdateParentControl(LabAction action)
        {
            if (_parentProject != null)
                _parentProject.Redisplay(action, false);
        }
    }

    /// <summary>
    /// A step that measures: its registered infos turn data points into observables, which it
    /// stores in _dataNew.
    /// </summary>
    [Serializable]
    public abstract class LabAtomicStep : LabAction
    {
        protected TimeObservable _duration = new TimeObservable(0, TimeUnits.sec);
        protected TimeObservable _samplingRate = new TimeObservable(1024, TimeUnits.usec);
        protected string _shortName;
        private readonly CLogger _dataLogger = new CLogger { bLogging = false };
        private int _repeat = 1;
        [NonSerialized]
        private List<ObservableInfo> _registeredWhileLoading;

        protected LabAtomicStep()
        {
        }

        protected LabAtomicStep(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _samplingRate = (TimeObservable)info.GetValue("LabAtomicStep._samplingRate", typeof(TimeObservable));
            _repeat = info.GetInt32("LabAtomicStep._repeat");
        }

        [OnDeserialized]
        private void RegisterObservablesOfTheLoad(StreamingContext context)
        {
            List<ObservableInfo> infos = _registeredWhileLoading;
            _registeredWhileLoading = null;
            if (infos != null)
                infos.ForEach(RegisterObservable);
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("LabAtomicStep._samplingRate", _samplingRate);
            info.AddValue("LabAtomicStep._repeat", _repeat);
        }

        public virtual TimeObservable Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        public virtual TimeObservable SamplingRate
        {
            get { return _samplingRate; }
            set { _samplingRate = value; }
        }

        /// <summary>
        /// How many times the project runs the step in a row when it is at the top level.
        /// </summary>
        public virtual int Repeat
        {
            get { return _repeat; }
            set { _repeat = value; }
        }

        /// <summary>
        /// The logger of the run's data; it logs once its bLogging is set.
        /// </summary>
        public CLogger DataLogger
        {
            get { return _dataLogger; }
        }

        /// <summary>
        /// The short name of the step, used in log file names.
        /// </summary>
        public string ShortName
        {
            get { return _shortName ?? Title ?? GetType().Name; }
        }

        public override TimeObservable GetTotalStepTime()
        {
            return Duration;
        }

        /// <summary>
        /// Called after Run, on the same thread.
        /// </summary>
        public virtual void AfterRun(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
        }

        /// <summary>
        /// The step's settings as "name value" lines, for log headers.
        /// </summary>
        public virtual string getSettingsString()
        {
            return "title " + Title + "\r\n";
        }

        public virtual CSettings GetInstrumentSettings()
        {
            return null;
        }

        /// <summary>
        /// The property-grid categories shown collapsed.
        /// </summary>
        public virtual List<string> GetCollapsedCategoryList()
        {
            return new List<string>();
        }

        /// <summary>
        /// A shallow copy of the step.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Stores a value under its tag.
        /// </summary>
        public void StoreObservable(LabObservable ob)
        {
            StoreObservable(ob, null);
        }

        /// <summary>
        /// Empties the stored data.
        /// </summary>
        public virtual void ClearData()
        {
            if (_dataNew != null)
                _dataNew.ClearData();
        }

        /// <summary>
        /// Marks the stored data to be cleared by the next store.
        /// </summary>
        public virtual void MarkToClear()
        {
            if (_dataNew != null)
                _dataNew.ClearFlag = true;
        }

        /// <summary>
        /// The run on an offline link.
        /// </summary>
        public virtual void VirtualRun(ECVirtualLink virtLink, List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
        }

        /// <summary>
        /// Registers an info with this step: an info with the same tag is replaced in place,
        /// and the data gets a series for the tag.
        /// </summary>
        protected void RegisterObservable(ObservableInfo info)
        {
            // While a project loads, the stored infos can still be unset when a step's constructor
            // registers its own; those are registered once the load is complete.
            if (_list.Contains(null))
            {
                (_registeredWhileLoading ?? (_registeredWhileLoading = new List<ObservableInfo>())).Add(info);
                return;
            }
            info.ParentAction = this;
            int i = _list.FindIndex(o => o.Tag == info.Tag);
            if (i >= 0)
                _list[i] = info;
            else
                _list.Add(info);
            if (_dataNew != null)
                _dataNew.CreateObservableStorage(info, info.StorageType);
        }

        /// <summary>
        /// Adds a filter info that shares a registered tag (such as a bit of a state word); it gets
        /// no storage of its own, and one equal to an info already there is not added again.
        /// </summary>
        protected void AddObservable(ObservableInfo info)
        {
            if (_list.Exists(i => info.Equals(i)))
                return;
            info.ParentAction = this;
            _list.Add(info);
        }

        /// <summary>
        /// Removes the registered info of a tag: the first with it. Its stored data stays.
        /// </summary>
        protected void UnRegisterObservable(string tag)
        {
            RemoveObservable(tag);
        }

        /// <summary>
        /// Removes the first info with the tag.
        /// </summary>
        protected void RemoveObservable(string tag)
        {
            int i = _list.FindIndex(o => o.Tag == tag);
            if (i >= 0)
                _list.RemoveAt(i);
        }

        protected void ClearObservables()
        {
            _list.Clear();
        }

        /// <summary>
        /// A copy of the stored value of the ordinate at the given time (or index); null when
        /// there is none. It is a copy, so callers may change it.
        /// </summary>
        public virtual LabObservable GetObservable(ObservableInfo abcissaInfo, ObservableInfo ordinateInfo, LabObservable timeObservable, int index)
        {
            LabObservable ob = _dataNew == null ? null : _dataNew.GetObservable(ordinateInfo.Tag, timeObservable, index);
            return ob == null ? null : (LabObservable)ob.Clone();
        }

        public void LockStepData()
        {
            if (_dataNew != null)
                _dataNew.LockData();
        }

        public void UnlockStepData()
        {
            if (_dataNew != null)
                _dataNew.UnlockData();
        }

        /// <summary>
        /// The stored values of an info's tag.
        /// </summary>
        public List<LabObservable> getObservableList(ObservableInfo info)
        {
            return _dataNew == null || info == null ? new List<LabObservable>() : _dataNew.GetObservableList(info.Tag);
        }

        /// <summary>
        /// The time stamps stored with an info's values, or the time series when it has none.
        /// </summary>
        public List<LabObservable> getTimeStampList(ObservableInfo info)
        {
            List<LabObservable> stamps = _dataNew == null || info == null ? new List<LabObservable>() : _dataNew.GetTimeStamps(info.Tag);
            return stamps.Count > 0 ? stamps : getTimeStampList();
        }

        /// <summary>
        /// The stored time series (tag T).
        /// </summary>
        public List<LabObservable> getTimeStampList()
        {
            return _dataNew == null ? new List<LabObservable>() : _dataNew.GetObservableList(ObservableTag.T);
        }

        /// <summary>
        /// The stored value of an info at its TimeStamp, in its units; 0 when there is none.
        /// </summary>
        public double GetObservableValue(ObservableInfo info)
        {
            if (_dataNew == null || info.TimeStamp == null)
                return 0.0;
            double usec = info.TimeStamp.getValue(TimeUnits.usec);
            int index = getTimeStampList().FindIndex(t => Math.Abs(t.getValue(TimeUnits.usec) - usec) < 0.5);
            LabObservable ob = _dataNew.GetObservable(info.Tag, info.TimeStamp, index);
            return ob == null ? 0.0 : ob.getValue(info.Units);
        }
    }

    /// <summary>
    /// An action that holds other actions.
    /// </summary>
    [Serializable]
    public abstract class LabControl : LabAction
    {
        protected List<LabAction> _labactions = new List<LabAction>();

        protected LabControl()
        {
        }

        protected LabControl(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _labactions = (List<LabAction>)info.GetValue("LabControl._labactions", typeof(List<LabAction>));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("LabControl._labactions", _labactions);
        }

        private bool _bSync;
        private readonly ManualResetEvent _syncEvent = new ManualResetEvent(false);

        internal void AddChild(LabAction action)
        {
            _labactions.Add(action);
        }

        internal List<LabAction> Children
        {
            get { return _labactions; }
        }

        /// <summary>
        /// Set while a child step waits for a synchronised start; the step sets the sync event
        /// when its data comes.
        /// </summary>
        public bool BSync
        {
            get { return _bSync; }
            set { _bSync = value; }
        }

        public ManualResetEvent getSyncEvent()
        {
            return _syncEvent;
        }

        /// <summary>
        /// True while the project runs.
        /// </summary>
        public virtual bool IsRunning()
        {
            return _parentProject != null && _parentProject.IsRunning();
        }
    }
}
