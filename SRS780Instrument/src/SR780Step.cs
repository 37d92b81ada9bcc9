/*
 * A runnable SR780 step that holds its instrument settings, duration, sampling rate and settle
 * time, and saves and restores them through custom serialization. Processing walks the registered
 * observable infos for one data point. Visible or measured readings go into a blob, and measured
 * ones are also stored in the step data under its lock. The time reading is then placed first in
 * the blob. GetObservable computes calculated and processed ordinates on demand from a point that
 * carries only a time, and SendAll breaks a command string apart and sends each piece on its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    public class SR780Step : SR780Action, IStep
    {
        #region fields
        /// <summary>
        /// Created with a back reference to this step. After deserialization that reference is set
        /// again and Init is called.
        /// </summary>
        protected SR780InstrumentSettings _instrumentSettings;
        #endregion


        #region properties
        [DisplayName("Parameters (Per experiment)")]
        [RefreshProperties(RefreshProperties.All), Description("Instrument Settings"), Category("Instrument Settings")]
        public SR780InstrumentSettings InstrumentSettings
        {
            get
            {
                return _instrumentSettings;
            }
            set
            {
                _instrumentSettings = value;
            }
        }


        [Description("Time duration of the  run"), ReadOnly(false), Category("General")]

        public override TimeObservable Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        [Browsable(true)]
        public override TimeObservable SamplingRate
        {
            get { return _samplingRate; }
            set 
            { 
                _samplingRate = value;
                // Rates below 1024 µs are raised by calling Assign on the incoming value. For
                // example, 500 µs becomes 1024 µs, while 2000 µs is left as it is.
                if(value.getValue(TimeUnits.usec) < 1024)
                    value.Assign(1024, TimeUnits.usec);
            }
        }

        #endregion

        #region constructors
        public SR780Step()
        {
            // The data object is given this step as its owner.
            _dataNew = new SR780Data(this);

            _instrumentSettings = new SR780InstrumentSettings(this);
        }

        /// <summary>
        /// The type argument is not used. Dictionary.Add throws ArgumentException if the name is
        /// already registered.
        /// </summary>
        void RegisterObservableList(ObservableType type, string name, List<LabObservable> list)
        {
            _observableMap.Add(name, list);
        }

        protected SR780Step(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // These keys must match the names written in GetObjectData. GetValue throws
            // SerializationException for a key that is not present, so duration, data and settings
            // are required.
            _duration = (TimeObservable)info.GetValue("duration", typeof(TimeObservable));
            _dataNew = (LabData)info.GetValue("data", typeof(LabData));

            _instrumentSettings = (SR780InstrumentSettings)info.GetValue("InstrumentSettings", typeof(SR780InstrumentSettings));
            // The settings are linked back to this step before Init runs.
            _instrumentSettings.Experiment = this;
            _instrumentSettings.Init();
            // Files saved without the settle time keep the default.
            try
            {
                // The default is the 0 s value from the field initializer, which runs before this
                // constructor body.
                _settle = (TimeObservable)info.GetValue("settle", typeof(TimeObservable));
            }
            catch (SerializationException)
            {
            }
        }
        #endregion

        #region other functions
        /// <summary>
        /// The duration, data, settings and settle time are written here. The sampling rate and
        /// registered readings are left to the base class.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base data is written first, then this class's four values under the keys read
            // back by the deserialization constructor.
            base.GetObjectData(info, context);
            info.AddValue("duration", _duration);
            info.AddValue("data", _dataNew);
            info.AddValue("InstrumentSettings", _instrumentSettings);
            info.AddValue("settle", _settle);
        }

        protected void CommonInit()
        {
            // Registers six user-selectable measured observables: frequency in Hz, the Z, ZR and
            // ZI tags as resistance in ohms, phase in degrees, and time in µs.
            RegisterObservable(new SR780LabObservableInfo(ObservableState.UserSelectable, ObservableTag.F, ObservableType.Frequency, FrequencyUnits.Hz, typeof(double), AxisType.FREQUENCY, ObservableInfoType.Measured, "", true, true));
            RegisterObservable(new SR780LabObservableInfo(ObservableState.UserSelectable, ObservableTag.Z, ObservableType.Resistance, ResistanceUnits.Ohm, typeof(double), AxisType.IMPEDANCE, ObservableInfoType.Measured, "", true, true));
            RegisterObservable(new SR780LabObservableInfo(ObservableState.UserSelectable, ObservableTag.ZR, ObservableType.Resistance, ResistanceUnits.Ohm, typeof(double), AxisType.IMPEDANCE, ObservableInfoType.Measured, "", true, true));
            RegisterObservable(new SR780LabObservableInfo(ObservableState.UserSelectable, ObservableTag.ZI, ObservableType.Resistance, ResistanceUnits.Ohm, typeof(double), AxisType.IMPEDANCE, ObservableInfoType.Measured, "", true, true));
            RegisterObservable(new SR780LabObservableInfo(ObservableState.UserSelectable, ObservableTag.PHASE, ObservableType.Phase, AngleUnits.Degrees, typeof(double), AxisType.PHASE, ObservableInfoType.Measured, "", true, true));
            RegisterObservable(new SR780LabObservableInfo(ObservableState.UserSelectable, ObservableTag.T, ObservableType.Time, TimeUnits.usec, typeof(double), AxisType.TIME, ObservableInfoType.Measured, "", true, true));
        }
        #endregion

        #region private fields
        protected TimeObservable _elapsedTime = new TimeObservable(ObservableTag.T, 0, TimeUnits.msec);

        // The first rate frame root is a max of 100, this samples 0.064 sec to 4 Hz
        // The second rate frame root is a max of 1000, this samples 4Hz to 512Hz
        // The third rate frame root is a max of 10000, this samples 512Hz to 65536Hz

        private int[] _gatetable = { 100, 1000, 10000 };

        /// <summary>
        /// Keyed by name and filled by RegisterObservableList. ClearObservableList empties it.
        /// </summary>
        private Dictionary<string, List<LabObservable>> _observableMap = new Dictionary<string, List<LabObservable>>();
        #endregion

        #region most recent observable data
        /// <summary>
        /// Settle time starts at 0 s. It is saved with the step but is not counted in
        /// GetTotalStepTime.
        /// </summary>
        protected TimeObservable _settle = new TimeObservable(0, TimeUnits.sec);

        #endregion

        private void ClearObservableList()
        {
            _observableMap.Clear();
        }


        [Category("Parameters"), Description("The settle time for SR780")]
        public virtual TimeObservable SettleTime
        {
            get{ return _settle;}
            set{ _settle = value;} 
        }

        /// <summary>
        /// Clear out any observables that need to be refreshed upon a start of a new run.
        /// </summary>
        /// 
        #region observable base functions

        public override void ClearData()
        {
            // Does nothing when no data object exists.
            if (_dataNew != null)
                _dataNew.ClearData();
        }

        public override void MarkToClear()
        {
            // Only raises the data object's clear flag, so the actual clearing is left to the data
            // object.
            if (_dataNew != null)
                _dataNew.ClearFlag = true;
        }

        public override TimeObservable GetTotalStepTime()
        {
            // Only Duration is returned, with no settle time added. A 10 s duration with a 2 s
            // settle reports 10 s.
            return Duration;
        }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            base.Run(instrumentList, parentCtl, worker);
        }

        protected virtual void Preprocessing()
        {
        }

        public override LabObservable GetObservable(ObservableInfo abcissaInfo, ObservableInfo ordinateInfo, LabObservable timeObservable, int index)
        {
            // do not unlock at end.  EC plot instrument will unlock.

            if (ordinateInfo.ObservableInfoType == ObservableInfoType.Calculated || ordinateInfo.ObservableInfoType == ObservableInfoType.Processed)
            {
                // Calculated and processed ordinates are not read from stored data. A fresh point
                // holding just the time is built and handed to the info's own Processing. All
                // other ordinate types go to the base lookup.
                SR780DataPoint point = new SR780DataPoint();
                // The time is converted to microseconds to match the µs unit of the registered
                // time observable.
                point.Time = timeObservable.getValue(TimeUnits.usec);
                // The index is set on the info before Processing, so the computation runs for the
                // requested position.
                ordinateInfo.Index = index;
                return ordinateInfo.Processing(this, point);
            }
            else
                return base.GetObservable(abcissaInfo, ordinateInfo, timeObservable, index);
        }
        #endregion

        #region run functions
        protected virtual void Processing(LabDataBlob blob, SR780DataPoint point)
        {
            // Stays null if no time reading is produced in the loop. In that case null is what
            // gets inserted at index 0.
            LabObservable timeObs = null;
            // Now process all observable we might want to show.
            foreach (ObservableInfo info in _list)
            {
                // Only if it is visible or real (note - plot axes are visibile and real)          
                if (info.ActiveState != ObservableState.Calculated)
                {
                    // An info is processed only if its state is not Calculated, and it is either
                    // visible or measured. Hidden non-measured infos are skipped.
                    if (info.BVisible || info.ObservableInfoType == ObservableInfoType.Measured)
                    {
                        LabObservable obs = info.Processing(this, point);
                        if (obs != null)
                        {
                            if (info.Tag == ObservableTag.T)
                            {
                                // The time reading is kept aside rather than added now, so it can
                                // be placed at index 0 after the loop.
                                timeObs = obs;
                                // Only lock in time if it is REAL. Means it will be plotted or stored
                                if (info.ObservableInfoType == ObservableInfoType.Measured)
                                {
                                    // Each store is wrapped in its own lock and unlock pair, so
                                    // other users of the data lock never see a half-written store.
                                    _dataNew.LockData();
                                    _dataNew.StoreObservable(obs);
                                    _dataNew.UnlockData();
                                }
                            }
                            else
                            {
                                // Every non-time reading that passes the filter goes into the
                                // blob. Only measured ones are also stored in the step data.
                                blob.AddObservable(obs);
                                if (info.ObservableInfoType == ObservableInfoType.Measured)
                                {
                                    _dataNew.LockData();
                                    _dataNew.StoreObservable(obs);
                                    _dataNew.UnlockData();
                                }
                            }
                        }
                    }
                }
            }
            // Timestamps are shared by all observables. (Put the time stamp at index 0)
            blob.InsertObservable(0, timeObs);
        }

        #region IStep Members

        /// <summary>
        /// These explicit IStep members forward straight to the base class implementations.
        /// </summary>
        void IStep.LockStepData()
        {
            base.LockStepData();
        }

        void IStep.UnlockStepData()
        {
            base.UnlockStepData();
        }
        List<LabObservable> IStep.getObservableList(ObservableInfo e)
        {
            return base.getObservableList(e);
        }

        List<LabObservable> IStep.getTimeStampList(ObservableInfo e)
        {
            return base.getTimeStampList(e);
        }

        List<LabObservable> IStep.getTimeStampList()
        {
            return base.getTimeStampList();
        }

        double IStep.GetObservableValue(ObservableInfo e)
        {
            return base.GetObservableValue(e);
        }

        public bool SendAll(LabInstrument instrument, string totalCommands, bool bConsole = true)
        {
            try
            {
                // Both the delimiter and the terminator split the string, and empty pieces are
                // dropped. For example, "A;;B\r" gives two commands, "A" and "B", and each is sent
                // with the terminator added back.
                string[] subStr = totalCommands.Split(new string[] { RemoteCommands.DELIMITER, RemoteCommands.TERMINATOR }, StringSplitOptions.RemoveEmptyEntries);
                for(int i=0;i<subStr.Length;i++)
                {
                    // Commands are sent one at a time in order. The first exception stops the
                    // remaining sends.
                    instrument.RunCommand(subStr[i] + RemoteCommands.TERMINATOR, true, 0, 3000);
                }
                // True only when every RunCommand call returned without throwing.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #endregion
    }
}
