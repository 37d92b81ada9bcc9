/*
 * Abstract base for an electrochemical acquisition step: it holds the timing settings (sampling,
 * binning, settle, duration, time to acquire, burst mode), serializes them, and runs the read loop
 * that turns instrument frames into data blobs. CommonDataProcessing drives a run:
 * ProcessFrameData pulls points from the instrument, Processing turns each point into a blob
 * through the registered observable infos and stores measured values in _dataNew, and the blobs
 * then go to progress reports and, through LogData, to a background formatting delegate. Run must
 * stamp StartTime and call PrepareLogging before the base run so the log file name uses this run's
 * time. Preprocessing is called before the loop and PostProcessing after it. The SamplingRate and
 * SettleTime setters feed UpdateParameters, which recomputes Duration and clips it to the burst
 * cap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.IO;
using System.Windows.Forms;
using ECUtilLib;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    /// <summary>
    /// Both IDataErrorInfo members return null, so a bound grid reports no validation error for
    /// this step or any of its properties.
    /// </summary>
    [Serializable]
    public abstract class ECAtomicStep : ECAction, IStep, IDataErrorInfo
    {
        //common fields
        protected bool _bUseTimeToAcquire;
        /// <summary>
        /// Counts consecutive empty or null frame reads in CommonDataProcessing. Run resets it to
        /// zero, and so does every frame that yields points; the loop ends when it passes its
        /// limit.
        /// </summary>
        int nullPointersIndex;
        /// <summary>
        /// CommonInit turns this logger off and sets its file name, both at construction and after
        /// deserialization.
        /// </summary>
        protected CLogger DebugLogger = new CLogger();

        /// <summary>
        /// Set by UpdateParameters: true when the total step time reached the burst cap and
        /// Duration was cut down to it.
        /// </summary>
        protected bool _bClippedTime = false;
        /// <summary>
        /// True only while the sampling rate is exactly 4 or 8 usec; the SamplingRate setter
        /// recomputes it on every assignment.
        /// </summary>
        protected bool _burstMode = false;
        /// <summary>
        /// Burst cap on Duration. It starts at 1000 usec, but the SamplingRate setter switches its
        /// unit to msec and loads one of the two constants below.
        /// </summary>
        protected TimeObservable _burstModeDuration = new TimeObservable(1000.0, TimeUnits.usec);//1000us
        /// <summary>
        /// The SamplingRate setter reads these values as msec, because it sets the unit before the
        /// value. For example, 4 usec sampling caps Duration at 1000 msec. They are public static
        /// and writable, so a change affects every later sampling-rate assignment on any step.
        /// </summary>
        public static int BURSTMODE_DURATION_4 = 1000;
        public static int BURSTMODE_DURATION_8 = 3000;
        
        protected int _SkippedPoints;
        /// <summary>
        /// Copied from the instrument after each pulse-wave read in ProcessFrameData.
        /// </summary>
        protected bool _bInitialEdgeMarker;
        protected ECDataPoint currentPoint, previousPoint;
        /// <summary>
        /// Held by MakeLogString for a whole batch, because batches are formatted on thread-pool
        /// threads started by BeginInvoke.
        /// </summary>
        private object lockDataObject = new Object();

        protected ECInstrumentSettings _instrumentSettings = null;

        [DisplayName("Parameters (Per  experiment)")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Instrument Settings")]
        [Category("Instrument Settings")]
        public virtual ECInstrumentSettings InstrumentSettings
        {
            get { return (_instrumentSettings); }
            set { _instrumentSettings = value; }
        }

        /// <summary>
        /// Returns the same field as InstrumentSettings, so it is null until a derived class or
        /// caller assigns settings.
        /// </summary>
        public override CSettings GetInstrumentSettings()
        {
            return _instrumentSettings;
        }

       #region IDataErrorInfo Members

       string IDataErrorInfo.Error
       {
           get { return (null); }
       }

       string IDataErrorInfo.this[string columnName]
       {
           get { return (null); }
       }

       #endregion

        #region Common fields
        /// <summary>
        /// Passed to the instrument on every read as the settle interval; the SettleTime setter
        /// replaces it and recomputes Duration.
        /// </summary>
        protected TimeObservable _settle = new TimeObservable(0.0, TimeUnits.sec);

        /// <summary>
        /// Default binning of 1024 usec; the BinningRate setter keeps it at a whole multiple of the
        /// sampling rate.
        /// </summary>
        protected TimeObservable _binningRate = new TimeObservable(1024.0, TimeUnits.usec);

        protected int _average = 256;

        /// <summary>
        /// Passed by ref into getDataPoints, so the instrument advances it as frames arrive.
        /// CommonDataProcessing measures progress and stop conditions against it.
        /// </summary>
        protected TimeObservable _elapsedTime = new TimeObservable(0.0, TimeUnits.usec);

        [Browsable(false)]
        public TimeObservable ElapsedTime
        {
            get { return _elapsedTime; }
            set { _elapsedTime = value; }
        }

        protected TimeObservable _actualSamplingRate = new TimeObservable(1.0, TimeUnits.usec);

        /// <summary>
        /// Used only while _bUseTimeToAcquire is set. CommonDataProcessing then uses it in place of
        /// the experiment time passed in.
        /// </summary>
        protected TimeObservable timeToAcquire = new TimeObservable(3000.0, TimeUnits.msec);

        protected DateTime _startTime = new DateTime();

        /// <summary>
        /// Passed to the instrument on each read to say whether points taken during the settle time
        /// are returned.
        /// </summary>
        private bool _bacquiresettledata = true;

        /// <summary>
        /// Only DumpDataToFile reads this list, writing each entry's State word as hex.
        /// </summary>
        protected List<StateObservable> frameBuffer = new List<StateObservable>();

        protected StateObservable currentState = new StateObservable(0);
        #endregion Common fields

        #region properties
        [Browsable(false)]
        public bool BClippedTime
        {
            get { return _bClippedTime; }
            set { _bClippedTime = value; }
        }

        /// <summary>
        /// Read-only view; only the SamplingRate setter changes the flag.
        /// </summary>
        [Browsable(false)]
        protected bool BurstMode
        {
            get { return _burstMode; }
        }

        #region Duration
        [ReadOnly(true)]
        [RefreshProperties(RefreshProperties.All)]
        public override TimeObservable Duration
        {
            get { return _duration; }
            // In burst mode, a requested duration longer than the cap is replaced by the cap. For
            // example, with a 1000 msec cap a request of 2 sec becomes 1000 msec, while 500 msec
            // is kept. Outside burst mode any value is stored as given.
            set
            {
                if (_burstMode)
                {
                    if (value.getValue(TimeUnits.usec) > _burstModeDuration.getValue(TimeUnits.usec))
                    {
                        _duration = _burstModeDuration;
                    }
                    else
                    {
                        _duration = value;
                    }
                }
                else
                {
                    _duration = value;
                }
            }
        }
        #endregion

        #region Time To Acquire
        [Category("EC Parameters")]
        [DisplayName("Time to acquire data")]
        [Browsable(true)]
        [Description("User controlled interval for how long to take data.")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable TimeToAcquire
        {
            get { return (timeToAcquire); }
            set { timeToAcquire = value; }
        }
        #endregion

        #region BinningRate
        [Description("The time interval in which a data point will be processed by the program. Its value is always the integer multiple of the value of the sampling rate")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("EC Parameters")]
        public virtual TimeObservable BinningRate
        {
            get { return _binningRate; }
            // Rounds the request to the nearest whole multiple of the sampling rate, at least one
            // interval. For example, with 4 usec sampling a request of 10 usec gives
            // (int)(2.5+0.5)=3, so 12 usec, and 1 usec gives (int)(0.75)=0, so 4 usec. A zero
            // request is ignored and the old binning stays.
            set
            {
                if (!Utils.DoubleEqual(value.getValue(TimeUnits.usec), 0.0))
                {
                    int ret = (int)(value.getValue(TimeUnits.usec) / _samplingRate.getValue(TimeUnits.usec) + 0.5);
                    // The requested unit is captured before Assign, so the result, computed in
                    // sampling-rate units, can be converted back to the unit the caller used.
                    TimeUnits tmpUnits = (TimeUnits)value.Unit;
                    if (ret == 0)
                    {
                        _binningRate.Assign(_samplingRate.Value, _samplingRate.Unit);

                    }
                    else
                    {
                        _binningRate.Assign(ret * _samplingRate.Value, _samplingRate.Unit);

                    }

                    _binningRate.ConvertTo(tmpUnits);
                }
            }

        }
        #endregion
        
        #region StartTime  1.4
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("TimeStamp of Experiment")]
        [Category("EC Parameters")]

        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }
        #endregion  1.4

        #region Sampling Rate
        [Browsable(true)]
        [TypeConverter(typeof(SampleRateRangeConverter))]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The time interval in which the instrument samples the data")]
        public override TimeObservable SamplingRate
        {
            get { return _samplingRate; }
            set
            {
                // A zero rate leaves the old sampling rate in place, but the binning, burst and
                // duration updates below still run.
                if (!Utils.DoubleEqual(value.getValue(TimeUnits.usec), 0.0))
                {
                    _samplingRate = value;

                }

                // When the new rate is coarser than the binning, binning is raised to one sampling
                // interval. A finer rate leaves the binning untouched, without rounding it to a
                // multiple.
                if (_samplingRate.getValue(TimeUnits.usec) > _binningRate.getValue(TimeUnits.usec))
                {

                        _binningRate.Assign(_samplingRate.Value, _samplingRate.Unit);
                    
                }

                // Burst mode is cleared first and then set again only on an exact double
                // comparison with 4.0 or 8.0 usec, so any other rate ends it.
                _burstMode = false;
                if (_samplingRate.getValue(TimeUnits.usec) == 4.0)
                {
                    _burstMode = true;
                    _burstModeDuration.Unit = TimeUnits.msec;
                    _burstModeDuration.Value = BURSTMODE_DURATION_4;
                }
                else if (_samplingRate.getValue(TimeUnits.usec) == 8.0)
                {
                    _burstMode = true;
                    _burstModeDuration.Unit = TimeUnits.msec;
                    _burstModeDuration.Value = BURSTMODE_DURATION_8;

                }
                // Runs last so Duration is recomputed against the burst cap chosen just above;
                // derived classes can override it.
                UpdateParameters();
            }
        }
        #endregion

        /// <summary>
        /// Returns floor(log2(value)) for values 1 to 256 by finding the highest set bit. For
        /// example, 256 gives 8 (256&gt;&gt;8 is 1, 256&gt;&gt;9 is 0), and 100 gives 6
        /// (100&gt;&gt;6 is 1, 100&gt;&gt;7 is 0). Any value outside that range throws
        /// ArgumentException.
        /// </summary>
        protected int DataAverageInExponent(int value)
        {
            if ((value < 1) || (value > 256)) throw new ArgumentException();

            for (int exponent = 0; exponent <= 8; exponent++)
                if (((value >> exponent) != 0) && ((value >> (exponent + 1)) == 0)) return (exponent);

            return (0);
        }

        private void ClearObservableList()
        {
        }

        /// <summary>
        /// Returns null in this class; derived steps override it to supply their calculated lists.
        /// </summary>
        protected virtual List<LabObservable> MakeCalculatedList(ObservableType type)
        {
            return null;
        }

        /// <summary>
        /// Calculated and processed ordinates are not read from stored data. A fresh point carrying
        /// only the time, in usec, is built, and the info computes the value from this step. In
        /// that branch abcissaInfo and index are not used.
        /// </summary>
        public override LabObservable GetObservable(ObservableInfo abcissaInfo, ObservableInfo ordinateInfo,
                                                    LabObservable timeObservable, int index)
        {
            if (ordinateInfo.ObservableInfoType == ObservableInfoType.Calculated ||
                ordinateInfo.ObservableInfoType == ObservableInfoType.Processed)
            {
                ECDataPoint point = new ECDataPoint();
                point.Time = timeObservable.getValue(TimeUnits.usec);
                return ordinateInfo.Processing(this, point);
            }
            else
            {
                return (base.GetObservable(abcissaInfo, ordinateInfo, timeObservable, index));
            }
        }

        /// <summary>
        /// ClearData empties the data at once, whereas MarkToClear below only raises a flag on it.
        /// </summary>
        public override void ClearData()
        {
            if (_dataNew != null)
                _dataNew.ClearData();
        }

        public override void MarkToClear()
        {
            if (_dataNew != null)
                _dataNew.ClearFlag = true;
        }


        /// <summary>
        /// Sets the flag that CommonDataProcessing and GetTotalStepTime check, and shows or hides
        /// the property in the grid. The reassignment goes through the setter with the same object.
        /// </summary>
        public void ShowTimeToAcqureOption(bool bShow)
        {
            _bUseTimeToAcquire = bShow;
            AttributeHelper.SetBrowsable(this, "TimeToAcquire", bShow);
            TimeToAcquire = timeToAcquire;
        }


        /// <summary>
        /// Finds the first ECInstrument in the list and drains its active link in 10000-byte reads,
        /// each with a 1000 timeout, until a read returns 0. The drained bytes are discarded, and
        /// then caching on the link is stopped. It does nothing when there is no instrument or no
        /// link.
        /// </summary>
        public override void AfterRun(List<LabInstrument> instrumentList, LabControl parentCtl,
                                      BackgroundWorker worker)
        {
            ECInstrument instrument = null;
            foreach (ILabInstrument inst in instrumentList)
            {
                if (inst is ECInstrument)
                {
                    instrument = (ECInstrument)inst;
                    break;
                }
            }

            if (instrument == null) return;
            ComLink accessLink = instrument.ActiveLink;
            if (accessLink == null) return;

            int LENGTH = 10000;
            byte[] buffer = new byte[LENGTH];
            do
            {
            } while (accessLink.ReadBytes(LENGTH, buffer, 1000) != 0);

            accessLink.StopCaching();
        }

        #region bAcquireSettleTimeData
        [Category("Acquisition Parameters")]
        [Description("Display plot data during the settle time")]
        [DisplayName("Acquire settle data")]
        public virtual bool bAcquireSettleTimeData
        {
            get { return _bacquiresettledata; }
            set { _bacquiresettledata = value; }
        }
        #endregion bAcquireSettleTimeData
        #region SettleTime
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The cell settle time during which the cell is rest at the rest potential (Potentiostatic) or offset current (Galvanostatic).")]
        [DisplayName("T1(Settle Time)")]
        public virtual TimeObservable SettleTime
        {
            get { return _settle; }
            set
            {
                // Duration depends on the settle time through GetTotalStepTime, so it is
                // recomputed here.
                _settle = value;
                UpdateParameters();
            }
        }
        #endregion
        #endregion properties

        /// <summary>
        /// Create a step with user configurable observables and min/max
        /// <param name="bInit">if true init step, else let derived class perform operations</param>
        /// </summary>
        public ECAtomicStep(bool bInit = true)
        {
            // The data container exists before any init. Derived classes that pass false must call
            // CommonInit themselves.
            _dataNew = new ECData(this);

            // Perform init os explicitely requested
            if (bInit) CommonInit();
        }

        /// <summary>
        /// Register StateObservable with IncrementalObervableFactory.
        /// </summary>
        protected void RegisterStateObservables()
        {
            //register ObservableState, this would be the filter key to get the fragment from StateObservable class.
            ECStateObservableInfo stateObservableInfo = new ECStateObservableInfo(
                ObservableState.Processed, ObservableTag.State, ObservableType.Processed,
                typeof(Int32), NumericalUnits.N, AxisType.None, ObservableInfoType.Measured,
                String.Empty, false, false);
            // The State info is registered as the key. Each bit info below names it as parent with
            // one mask, so its value is derived from the same state word.
            RegisterObservable(stateObservableInfo);

            //register ObservableStateBit, these would be filters to generate desired observable from StateObservable class.
            ECStateBitObservableInfo ECStateBitObservableInfo_RAMP_STATUS = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.RAMP_STATUS, 0x800u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_RAMP_CYCLE = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.RAMP_CYCLE, 0x1000u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_PULSE_STATUS = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.PULSE_STATUS, 0x80000u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_PULSE_EDGE = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.PULSE_EDGE, 0x100000u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_PULSE_SYNC_TOGGLE = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.PULSE_SYNC_TOGGLE, 0x200000u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_ARBITRARY_WAVEFORM_STATUS = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.ARBITRARY_WAVEFORM_STATUS, 0x800u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_ARBITRARY_WAVEFORM_TOGGLE = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.ARBITRARY_WAVEFORM_TOGGLE, 0x800u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_CE_BIT = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.CE_BIT, 0x800000u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_CURRENT_RANGE = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.CURRENT_RANGE, 0x8u,
                stateObservableInfo, string.Empty, true, true);

            ECStateBitObservableInfo ECStateBitObservableInfo_FREQUENCY_TOGGLE = new ECStateBitObservableInfo(
                ObservableState.Calculated, ObservableTag.FREQUENCY_TOGGLE, 0x4000u,
                stateObservableInfo, string.Empty, true, true);

            // The bit infos are added to the observable list, while only the State info itself is
            // registered.
            AddObservable(ECStateBitObservableInfo_RAMP_STATUS);
            AddObservable(ECStateBitObservableInfo_RAMP_CYCLE);
            AddObservable(ECStateBitObservableInfo_PULSE_STATUS);
            AddObservable(ECStateBitObservableInfo_PULSE_EDGE);
            AddObservable(ECStateBitObservableInfo_PULSE_SYNC_TOGGLE);
            AddObservable(ECStateBitObservableInfo_ARBITRARY_WAVEFORM_STATUS);
            AddObservable(ECStateBitObservableInfo_ARBITRARY_WAVEFORM_TOGGLE);
            AddObservable(ECStateBitObservableInfo_CE_BIT);
            AddObservable(ECStateBitObservableInfo_CURRENT_RANGE);
            AddObservable(ECStateBitObservableInfo_FREQUENCY_TOGGLE);

        }


        /// <summary>
        /// This prevents state observable be get from StateObservableAmp
        /// </summary>
        protected void UnRegisterStateObservables()
        {
            // Unregisters the State key, then calls RemoveObservable with the State tag a fixed
            // number of times. RegisterStateObservables adds ten bit infos, the same as this
            // bound, so any new bit info means raising it.
            UnRegisterObservable(ObservableTag.State);

            const int MAX_OBSERVABLE_COUNT = 10; //defined arbitrarily - it should always be larger than the number of StateBit related observables we have
            for (int i = 0; i < MAX_OBSERVABLE_COUNT; i++)
                RemoveObservable(ObservableTag.State);
        }

        /// <summary>
        /// The key names must match those written by GetObjectData; a missing required key throws a
        /// SerializationException.
        /// </summary>
        protected ECAtomicStep(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _settle = (TimeObservable)info.GetValue("settle", typeof(TimeObservable));
            _duration = (TimeObservable)info.GetValue("duration", typeof(TimeObservable));

            _dataNew = (LabData)info.GetValue("data", typeof(LabData));
            bAcquireSettleTimeData = (bool)info.GetValue("bPlotSettleTimeGraph", typeof(bool));

            //make it backward compatible
            try
            {
                // Older streams without these keys fall back to 1024 usec sampling. _binningRate
                // then keeps its field default of 1024 usec, which is one sampling interval. If
                // only samplingRate is missing, the binning read just before is kept.
                _binningRate = (TimeObservable)info.GetValue("binningRate", typeof(TimeObservable));
                _samplingRate = (TimeObservable)info.GetValue("samplingRate", typeof(TimeObservable));
            }
            catch (SerializationException)
            {
                _samplingRate = new TimeObservable(1024.0, TimeUnits.usec);
            }

            // Logger settings are not in the stream, so CommonInit restores them here.
            CommonInit();

        }

        /// <summary>
        /// The flag property is stored under the key bPlotSettleTimeGraph, which the
        /// deserialization constructor reads back.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("settle", _settle);
            info.AddValue("duration", _duration);

            info.AddValue("data", _dataNew);
            info.AddValue("bPlotSettleTimeGraph", bAcquireSettleTimeData);

            info.AddValue("binningRate", _binningRate);
            info.AddValue("samplingRate", _samplingRate);


        }

        protected void CommonInit()
        {
            DebugLogger.bLogging = false;
            DebugLogger.FileName = "Debug.txt";
        }

        /// <summary>
        /// The first lines of every log file's header, which GetHeader writes before the column
        /// names.
        /// </summary>
        public override string getSettingsString()
        {
            string str = "settle " + _settle.ToString() + "\r\n";
            str += "duration " + _duration.ToString() + "\r\n";
            str += base.getSettingsString() + "\r\n";
            return str;
        }

        public override string ToString()
        {
            return "ECStep";
        }



        /// <summary>
        /// Returns Duration. While time-to-acquire is enabled, it also copies Duration into
        /// TimeToAcquire as a side effect, so each call overwrites the user's interval.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            if (_bUseTimeToAcquire) TimeToAcquire = Duration;
            return Duration;
        }

        /// <summary>
        /// Duration comes from GetTotalStepTime. In burst mode, a total under the cap is kept and
        /// the property stays read-only. A total equal to or above it is clipped to the cap,
        /// flagged as clipped and made editable. For example, with a 1000 msec cap, 500 msec is
        /// kept and 1000 msec is clipped. Outside burst mode Duration is always read-only.
        /// </summary>
        protected virtual void UpdateParameters()
        {
            _duration = GetTotalStepTime();
            if (_burstMode)
            {
                if (_duration.getValue(TimeUnits.usec) < _burstModeDuration.getValue(TimeUnits.usec))
                {
                    _bClippedTime = false;
                    AttributeHelper.SetReadOnly(this, "Duration", true);
                }
                else
                {
                    _bClippedTime = true;
                    _duration = _burstModeDuration;
                    AttributeHelper.SetReadOnly(this, "Duration", false);
                }
            }
            else
            {
                AttributeHelper.SetReadOnly(this, "Duration", true);
            }
        }



        /// <summary>
        /// Empty hooks; CommonDataProcessing calls the stop hook when the worker is cancelled.
        /// </summary>
        protected virtual void SendStartExptCommand(LabInstrument instrument)
        {

        }

        protected virtual void SendStopExptCommand(LabInstrument instrument)
        {

        }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            // StartTime is set before PrepareLogging because the log file name is built from it.
            StartTime = DateTime.Now;
            nullPointersIndex = 0;

            PrepareLogging();
            base.Run(instrumentList, parentCtl, worker);
        }

        /// <summary>
        /// Formats one blob as a text line. Each value gets a "+" prefix when non-negative, uses
        /// either "F&lt;nPrec&gt;" or a scientific pattern with nPrec decimals, and is left-aligned
        /// in 18 characters. For example, 1500 with nPrec 3 gives "+1.500e+03", and -0.5 in fixed
        /// format with nPrec 2 gives "-0.50". Unknown delimiter types fall back to a space.
        /// </summary>
        string PrintLineData(LabDataBlob blob, DelType delType, uint nPrec, eFormatType eType)
        {
            string strLine = "";

            string strDelimiter;
            if (delType == DelType.Tab)
                strDelimiter = "\t";
            else if (delType == DelType.Space)
                strDelimiter = " ";
            else if (delType == DelType.Comma)
                strDelimiter = ",";
            else
                strDelimiter = " ";

            string fmtString = "";
            if (eType == eFormatType.Fixed)
            {
                fmtString = String.Format("F{0}", nPrec);
            }
            else
            {
                fmtString = "0.";
                for (int i = 0; i < nPrec; i++)
                    fmtString += '0';
                fmtString += "e+00";
            }
            string strSign = "+";

            string strObs = string.Empty;
            for (int i = 0; i < blob.Size; i++)
            {
                LabObservable obs = blob[i];
                double val = 0.0;
                if (blob[i] != null)
                {
                    val = blob[i].Value;

                }
                if (val >= 0) strSign = "+";
                else strSign = "";

                if (blob[i].Tag != ObservableTag.State)
                {
                    strObs = strSign + val.ToString(fmtString);

                    strObs = string.Format("{0,-18}", strObs);
                }
                else
                {
                    // State words are written as unsigned hex with at least four digits instead of
                    // a number.
                    strObs = ((uint)val).ToString("X4");

                    strObs = string.Format("{0,-18}", strObs);
                }

                strLine += strObs;

                // This test holds for every index, so each field, the last included, is followed
                // by the delimiter.
                if (i <= blob.Size - 1) strLine += strDelimiter;


            }
            strLine += "\r\n";

            return strLine;
        }

        /// <summary>
        /// Builds "&lt;LogDir&gt;\&lt;ShortName&gt;_&lt;StartTime&gt;.txt", replacing "/" and
        /// spaces with "_" and ":" with "-" so the time text is valid in a file name. If the file
        /// can't be opened, logging is switched off for this run. It does nothing when there is no
        /// logger or logging is off.
        /// </summary>
        protected void PrepareLogging()
        {
            if (DataLogger == null) return;
            if (!DataLogger.bLogging) return;
            string strPrefix;

            // Adjust prefix name
            strPrefix = StartTime.ToString().Replace("/", "_");
            strPrefix = strPrefix.Trim().Replace(" ", "_").Replace(":", "-");

            // Set log file name
            string strFullFileName = DataLogger.LogDir + "\\" + ShortName + "_" + strPrefix + ".txt";
            DataLogger.FileName = strFullFileName;

            // Open log file for writing
            if (!DataLogger.Open())
                DataLogger.bLogging = false;
        }

        /// <summary>
        /// Appends one line per buffered frame: its state word as eight hex digits and its index in
        /// the buffer.
        /// </summary>
        public void DumpDataToFile(string strFileName)
        {
            StreamWriter w;
            w = File.AppendText(strFileName);


            string logString = "";
            string sdata;
            uint data;
            for (int i = 0; i < frameBuffer.Count; i++)
            {
                data = frameBuffer[i].State;
                sdata = data.ToString("X8");

                logString = "0X  " + sdata + "   count= " + i.ToString() + "\r\n";
                w.Write(logString);
            }

            w.Flush();
            w.Close();
        }

        public void DumpStringToFile(string dumpString, string strFileName)
        {
            StreamWriter w;
            w = File.AppendText(strFileName);
            w.Write(dumpString);

            w.Flush();
            w.Close();
        }

        /// <summary>
        /// Main acquisition loop. It ends on cancellation, on too many empty or null reads, once
        /// the instrument reports the experiment done, or once elapsed time reaches the acquire or
        /// free-run limit. It returns early, with nothing done, if there is no instrument or link.
        /// </summary>
        protected void CommonDataProcessing(ECInstrument instrument, TimeObservable startTime, TimeObservable exptTime,
                                             BackgroundWorker worker, WaveType waveType)
        {
            if (instrument == null) return;
            ComLink accessLink = instrument.ActiveLink;
            if (accessLink == null) return;

            // The instrument is reset and its done flag cleared before any read, so a flag left
            // over from an earlier run cannot end this loop at once.
            instrument.Reset();
            instrument.ExperimentDone = false;

            Preprocessing();

            bool bDataReady = false;
            bool completedExpt = false;

            while (true)
            {
                if (worker.CancellationPending)
                {
                    SendStopExptCommand(instrument);
                    break;
                }
                // Reread on every pass, so TimeToAcquire replaces the exptTime argument for both
                // the percentage and the per-point stop test.
                if (_bUseTimeToAcquire) exptTime = TimeToAcquire;
                bool bSkipPoints = false;

                ECDataPoint[] points = ProcessFrameData(instrument, ref _elapsedTime, SamplingRate,
                                                        exptTime, ref bSkipPoints, waveType);

                // An empty frame ends the loop if the instrument is done. If the instrument asked
                // to skip points, it is retried without counting. Otherwise it counts toward an
                // empty-frame limit.
                if (points != null && points.Length == 0)
                {
                    if (instrument.ExperimentDone)
                    {
                        break;
                    }
                    if (bSkipPoints == true) continue;

                    nullPointersIndex++;
                    long tempDuration;
                    // The limit is twice the number of samples per bin, and at least 10. For
                    // example, 1024 usec binning over 4 usec sampling gives 256 samples, so 512
                    // empty frames, while 16 usec over 4 usec gives 4, so the floor of 10.
                    tempDuration = (long)(this.BinningRate.getValue(TimeUnits.usec) + 0.5) / (long)this.SamplingRate.getValue(TimeUnits.usec);
                    long emptyFrameLimit = tempDuration > 10 ? tempDuration * 2 : 10;
                    if (nullPointersIndex < emptyFrameLimit) { continue; }    // allow for 'empty' data acquisition frames.
                    else { break; }  // terminate if got too many 'empty' data acquisition frames
                }

                // A null read shares the same counter. After more than 30 consecutive misses, at
                // 100 ms apart, about three seconds, the loop gives up.
                if (points == null)
                {
                    nullPointersIndex++;
                    if (nullPointersIndex > 30) break;
                    Thread.Sleep(100);
                    continue;
                }

                nullPointersIndex = 0;

                // Signal sync transfer to be complete 
                if ((Parent != null) && (Parent.BSync))
                {
                    Parent.getSyncEvent().Set();
                    Parent.BSync = false;
                }

                int nPercent;
                // A zero experiment time counts as complete. Otherwise, for example, 1500 msec
                // elapsed of 3000 msec gives 50; values above 100 are capped.
                if (Utils.DoubleEqual(0.0, exptTime.getValue(TimeUnits.msec)))
                {
                    nPercent = 100;
                }
                else
                {
                    nPercent = (int)(_elapsedTime.getValue(TimeUnits.msec) * 100 / exptTime.getValue(TimeUnits.msec));

                }
                if (nPercent > 100) nPercent = 100;
                List<LabDataBlob> blobList = new List<LabDataBlob>();
                TimeObservable timeObs = null;
                for (int i = 0; i < points.Length; i++)
                {
                    LabDataBlob blob = new LabDataBlob();
                    Processing(blob, points[i]);
                    // Processing puts the time observable at index 0, which is why slot 0 is cast
                    // to TimeObservable. With time-to-acquire on, the first point at or past
                    // exptTime ends the run and later points in the frame are dropped.
                    timeObs = (TimeObservable)blob[0];
                    blobList.Add(blob);
                    if (_bUseTimeToAcquire && timeObs != null && timeObs.getValue(TimeUnits.usec) >= exptTime.getValue(TimeUnits.usec))
                    {
                        completedExpt = true;
                        break;
                    }

                }
                if (blobList.Count > 0)
                {
                    // The blobs are logged first and then handed to the UI thread as an array
                    // through ReportProgress.
                    LogData(ref bDataReady, blobList);

                    worker.ReportProgress(nPercent, blobList.ToArray());
                    Application.DoEvents();
                }

                blobList.Clear();

                // Elapsed time is measured from the startTime argument. The TimeToAcquire limit
                // applies to any wave type, and the experiment-time limit applies only to free
                // run.
                if (_bUseTimeToAcquire &&
                           (_elapsedTime.getValue(TimeUnits.usec) - startTime.getValue(TimeUnits.usec)) >= TimeToAcquire.getValue(TimeUnits.usec)) break;


                if (waveType == WaveType.eFreeRun)
                {
                    if (!_bUseTimeToAcquire && ((_elapsedTime.getValue(TimeUnits.usec) - startTime.getValue(TimeUnits.usec)) >= exptTime.getValue(TimeUnits.usec)))
                        break;
                }

                if (instrument.ExperimentDone || completedExpt) break;
            }

            // After the loop an open log file is waited on and closed; otherwise pending data is
            // flushed.
            if ((DataLogger != null) && (DataLogger.bLogging))
            {
                if (DataLogger.bOpen) DataLogger.WaitClose();
                else DataLogger.FlushData();
            }


            // Signal sync transfer to be complete 
            if (Parent != null)
            {
                Parent.getSyncEvent().Set();
                Parent.BSync = false;
            }
         
            // Blobs built by the infos after the run are reported at 100 percent.
            List<LabDataBlob> tempBlobList= PostProcessing();
            if (tempBlobList != null && tempBlobList.Count > 0)
            {
                worker.ReportProgress(100, tempBlobList.ToArray());
                Application.DoEvents();
            }
            tempBlobList.Clear();
        }

        /// <summary>
        /// The header is the settings text followed by one 24-wide column title per observable in
        /// the first blob. The T column comes first, labelled in usec, and the rest follow as
        /// tag(unit). With no blobs only the settings text is returned.
        /// </summary>
        private string GetHeader(List<LabDataBlob> blobList)
        {
            string strFront = string.Empty;
            string strBack = string.Empty;

            string strRet = getSettingsString() + "\r\n\r\n";

            if (blobList.Count < 1) return strRet;

            LabDataBlob tempBlob = blobList[0];

            for (int i = 0; i < tempBlob.Size; i++)
            {
                if (tempBlob[i] != null && tempBlob[i].Tag == ObservableTag.T)
                {
                    strFront = string.Format("{0,-24}", tempBlob[i].Tag.ToString() + "(usec)");
                }
                else if (tempBlob[i] != null)
                {
                    strBack += string.Format("{0,-24}", tempBlob[i].Tag.ToString() + "(" + tempBlob[i].Unit.ToString() + ")");
                }
            }

            strBack += "\r\n\r\n";
            strBack = strRet + strFront + strBack;
            return strBack;
        }

        /// <summary>
        /// bHeader is CommonDataProcessing's bDataReady, so the header is written once per run,
        /// before the first batch. Each observable is copied into a new StandardObservable, so the
        /// background formatting reads its own copies rather than the blobs also passed to
        /// ReportProgress.
        /// </summary>
        private void LogData(ref bool bHeader, List<LabDataBlob> blobList)
        {


            if (DataLogger == null || !DataLogger.bLogging) return;
            string sLine;

            if (bHeader == false)
            {
                bHeader = true;
                //we should begin logging data now.
                sLine = GetHeader(blobList);
                if (DataLogger != null && DataLogger.bLogging)
                    DataLogger.Write(sLine);

            }


            LabDataBlob[] blobArray = new LabDataBlob[blobList.Count];

            for (int j = 0; j < blobList.Count; j++)
            {
                LabDataBlob blob = new LabDataBlob();
                for (int i = 0; i < blobList[j].Size; i++)
                {
                    LabObservable obs = new StandardObservable(blobList[j][i].Tag,
                        blobList[j][i].Value, blobList[j][i].Unit);
                    blob.AddObservable(obs);
                }
                blobArray[j] = blob;
            }


            AsyncLogData(blobArray);


        }

        /// <summary>
        /// MakeLogString runs on a thread-pool thread through BeginInvoke, with the batch passed as
        /// async state to CleanTempData. A second delegate writes the log and records a timestamp
        /// when the tick counter is enabled and its elapsed flag is set.
        /// </summary>
        private void AsyncLogData(LabDataBlob[] blobArray)
        {

            DelegateDataBlob d = MakeLogString;
            d.BeginInvoke(blobArray, new AsyncCallback(CleanTempData), blobArray);

            if (DataLogger.EnabledTickCounter == true && DataLogger.bLogging && DataLogger.Elapsed == true)
            {
                DelegateLog lg = WriteLog;
                lg.BeginInvoke(new AsyncCallback(DataLogger.RecordTimeStamp), null);

            }
        }

        public void CleanTempData(IAsyncResult result)
        {
            LabDataBlob[] blobArray = (LabDataBlob[])result.AsyncState;
        }

        /// <summary>
        /// The whole batch is formatted under lockDataObject, so lines from one batch stay
        /// together; the order between batches follows the order in which each acquires the lock.
        /// The logger buffer is locked separately around each line's append.
        /// </summary>
        private bool MakeLogString(LabDataBlob[] blobArray)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockDataObject, ref lockTaken);
                for (int i = 0; i < blobArray.GetLength(0); i++)
                {

                    DataLogger.LockBuffer();
                    string strObs = PrintLineData(blobArray[i], DataLogger.Delimiter, (uint)DataLogger.LogPrecision, DataLogger.FormatType);
                    DataLogger.AppendBuffer(strObs);
                    DataLogger.UnLockBuffer();

                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockDataObject);
            }


            return true;
        }

        private bool WriteLog()
        {
            return DataLogger.Write();
        }

        /// <summary>
        /// Passes the binning, settle time and settle-data flag along with the caller's values.
        /// Because startTime is by ref, the instrument advances the caller's elapsed-time object.
        /// For pulse waves, the instrument's initial edge marker is copied after each read.
        /// </summary>
        protected ECDataPoint[] ProcessFrameData(ECInstrument instrument, ref TimeObservable startTime,
                                                TimeObservable resolution, TimeObservable totalTime,
                                                ref bool bSkipPoints, WaveType waveType = WaveType.eUnknown)
        {
            ECDataPoint[] points;

            points = instrument.getDataPoints(ref startTime, resolution, _binningRate, totalTime, _settle, _bacquiresettledata, ref bSkipPoints, waveType);
            if (waveType == WaveType.ePulse)
            {
                _bInitialEdgeMarker = instrument.BInitialEdgeMarker;
            }
            if (points == null) return null;

            return points;
        }


        /// <summary>
        /// Only infos that are not calculated and are visible get a preprocessing call.
        /// </summary>
        protected virtual void Preprocessing()
        {
            foreach (ObservableInfo info in _list)
            {
                if (info.ActiveState != ObservableState.Calculated && info.BVisible)
                {
                    info.Preprocessing(this);
                }
            }
        }

        /// <summary>
        /// Measured infos are processed even when hidden, and their values are stored in _dataNew
        /// under its data lock. The T observable is held aside and inserted at index 0, so the time
        /// is always first in the blob. If no info yields T, slot 0 holds null and the time-based
        /// stop test in CommonDataProcessing is skipped.
        /// </summary>
        protected virtual void Processing(LabDataBlob blob, LabDataPoint point)
        {
            LabObservable obs = null;
            foreach (ObservableInfo info in _list)
            {
                if (info.ActiveState != ObservableState.Calculated && (info.BVisible || info.ObservableInfoType == ObservableInfoType.Measured))
                {
                    LabObservable tempObs = info.Processing(this, point);

                    if (tempObs != null)
                    {
                        if (info.Tag == ObservableTag.T)
                        {

                            obs = tempObs;
                            if (info.ObservableInfoType == ObservableInfoType.Measured)
                            {
                                _dataNew.LockData();
                                _dataNew.StoreObservable(tempObs);
                                _dataNew.UnlockData();
                            }
                        }
                        else
                        {
                            blob.AddObservable(tempObs);
                            if (info.ObservableInfoType == ObservableInfoType.Measured)
                            {
                                _dataNew.LockData();
                                _dataNew.StoreObservable(tempObs);
                                _dataNew.UnlockData();
                            }
                        }
                    }
                }
            }
            blob.InsertObservable(0, obs);

        }
        /// <summary>
        /// Concatenates the lists returned by visible, non-calculated infos, skipping null lists;
        /// it returns an empty list when none yield blobs.
        /// </summary>
        protected virtual List<LabDataBlob> PostProcessing()
        {
            List<LabDataBlob> blobList = new List<LabDataBlob>();

            foreach (ObservableInfo info in _list)
            {
                if (info.ActiveState != ObservableState.Calculated && info.BVisible)
                {
                    List<LabDataBlob> tempList = info.PostProcessing(this);
                    if (tempList != null)
                    {
                        foreach (LabDataBlob item in tempList)
                        {
                            blobList.Add(item);
                        }
                    }
                }
            }

            return blobList;
        }

        #region IStep Members

        /// <summary>
        /// The IStep members forward to the same-named members inherited by this class.
        /// </summary>
        void IStep.LockStepData()
        {
            LockStepData();
        }

        void IStep.UnlockStepData()
        {
            UnlockStepData();
        }

        List<LabObservable> IStep.getObservableList(ObservableInfo info)
        {
            return getObservableList(info);
        }

        List<LabObservable> IStep.getTimeStampList(ObservableInfo info)
        {
            return getTimeStampList(info);
        }

        List<LabObservable> IStep.getTimeStampList()
        {
            return getTimeStampList();
        }

        double IStep.GetObservableValue(ObservableInfo info)
        {
            return GetObservableValue(info);
        }

        #endregion
    }
}
