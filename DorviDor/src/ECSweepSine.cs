/*
 * Runs an impedance sweep. It builds a table of frequencies from the start, stop, point count and
 * spacing settings. For each frequency it has the instrument apply a sine, streams voltage and
 * current samples, and fits both at that frequency to get impedance magnitude, real part,
 * imaginary part and phase. Run drives the sweep: PrepareFrequency turns each table entry into an
 * integer µHz frequency, a scan time and a sampling rate; RunFrequency measures it, calling Workup
 * for the fit and then applying calibration polynomials; Run reports each point as a data blob.
 * Most parameter setters call UpdateParameters, which rebuilds the shared frequency table and the
 * estimated Duration.
 */
namespace DorviDor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using ECUtilLib;
    using NORRELIXInstrumentPool;

    /// <summary>
    /// An atomic experiment step that is saved through ISerializable under named keys and repaired
    /// after loading through IDeserializationCallback; RunFrequency also checks for the
    /// ECSweepSineCalibration subtype to decide whether calibration is applied.
    /// </summary>
    [Serializable]
    public class ECSweepSine : ECAtomicStep, IDeserializationCallback, ICloneable
    {
        /// <summary>
        /// When true, RunFrequency skips both calibration fixups, whatever bApplyCalibration holds.
        /// </summary>
        private bool _notToCal;
        /// <summary>
        /// Set by Run on every start after the parameter check passes: false for an
        /// ECSweepSineCalibration instance, true otherwise, so a calibration run measures raw
        /// values.
        /// </summary>
        protected bool bApplyCalibration;
        /// <summary>
        /// Set true by Run once the parameter check passes, then cleared when reading calibration
        /// fails, when a frequency fails or is cancelled, or when any exception reaches Run's outer
        /// catch.
        /// </summary>
        protected bool _bRunSuccesfully;

        #region Constructors

        /// <summary>
        /// The SettleTime assignment goes through its setter, which already calls UpdateParameters,
        /// so the frequency table exists before CommonInit runs; the two calls at the end rebuild
        /// the table and Duration once more from the final state.
        /// </summary>
        public ECSweepSine()
            : base(true)
        {
            _instrumentSettings = new ECInstrumentSettings(this);
            _instrumentSettings.MiscSettings.IADCfilterType  = 0;
            _instrumentSettings.MiscSettings.EADCfilterType = 0;
            _instrumentSettings.ControlLoopSettings.controlLoopBandwidth = 0;
            _instrumentSettings.BLocal = true;

            _frequencyRangeSettings = new CFrequencyRangeSettings(this);

            _title = "EIS experiment";
            // 320 ms is the lower bound PrepareFrequency puts on every scan time before the burst
            // caps apply, so at high frequencies this, not the cycle count, decides how long each
            // point integrates.
            SettleTime = new TimeObservable(320, TimeUnits.msec); 
            CommonInit();
            UpdateFreqTable();
            UpdateParameters();
        }

        /// <summary>
        /// Restores the fields written by GetObjectData, then rebuilds the frequency table and
        /// Duration, which are not stored. The nested settings objects are reattached later in
        /// OnDeserialization.
        /// </summary>
        protected ECSweepSine(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            try
            {
                _frequencyStart = (FrequencyObservable)info.GetValue("frequencyStart", typeof(FrequencyObservable));
                _frequencyStop = (FrequencyObservable)info.GetValue("frequencyStop", typeof(FrequencyObservable));
                _E0 = (VoltageObservable)info.GetValue("E0", typeof(VoltageObservable));
                _VOffset = (VoltageObservable)info.GetValue("Offset", typeof(VoltageObservable));
                _freqType = (FrequencyType)info.GetValue("frequencyType", typeof(FrequencyType));
                _pointNumber = (int)info.GetValue("pointNumber", typeof(int));
                _average = (int)info.GetValue("average", typeof(int));
                _nCycles = (int)info.GetValue("cycles", typeof(int));
                _settle = (TimeObservable)info.GetValue("integrationTime", typeof(TimeObservable));
                _settleFrequencyTime = (TimeObservable)info.GetValue("settleFrequencyTime", typeof(TimeObservable));
                _nSettleCycles = (int)info.GetValue("settleTimeCycles", typeof(int));
                _useMagicFrequencies = (bool)info.GetValue("UseMagicFrequency", typeof(bool));
                _instrumentSettings = (ECInstrumentSettings)info.GetValue("InstrumentSettings1", typeof(ECInstrumentSettings));
                _frequencyRangeSettings = (CFrequencyRangeSettings)info.GetValue("FrequencyRangeSettings", typeof(CFrequencyRangeSettings));
                //make it backward compatible: files saved without them keep the defaults
                try
                {
                    // These three keys are read in order inside one try, so the first missing key
                    // leaves it and every key after it at the field defaults; for example, a file
                    // without averageNumber also keeps the default I0 (50 nA) and IOffset (0 µA).
                    _averageNumber = (int)info.GetValue("averageNumber", typeof(int));
                    _I0 = (CurrentObservable)info.GetValue("I0", typeof(CurrentObservable));
                    _IOffset = (CurrentObservable)info.GetValue("IOffset", typeof(CurrentObservable));
                }
                catch (SerializationException)
                {
                }
                // freqTable and _duration are derived and not serialized, so they are recomputed
                // here from the restored start, stop, count and spacing.
                UpdateFreqTable();
                UpdateParameters();
            }
            catch (SerializationException e)
            {
                // A missing key here shows the message and stops reading. Fields read before that
                // key keep the loaded values, later ones keep their initializers, and the table
                // and Duration are not rebuilt.
                MessageBox.Show(e.Message, "info");
            }
        }

        /// <summary>
        /// The keys must match the ones the deserialization constructor reads; renaming one makes
        /// older saved files fail to load that field. Note that "integrationTime" holds _settle,
        /// the value exposed as SettleTime.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("frequencyStart", _frequencyStart);
            info.AddValue("frequencyStop", _frequencyStop);
            info.AddValue("E0", _E0);
            info.AddValue("Offset", _VOffset);
            info.AddValue("frequencyType", _freqType);
            info.AddValue("pointNumber", _pointNumber);
            info.AddValue("average", _average);
            info.AddValue("cycles", _nCycles);
            info.AddValue("integrationTime", _settle);
            info.AddValue("settleFrequencyTime", _settleFrequencyTime);
            info.AddValue("settleTimeCycles", _nSettleCycles);
            info.AddValue("UseMagicFrequency", _useMagicFrequencies);
            info.AddValue("InstrumentSettings1", _instrumentSettings);
            info.AddValue("FrequencyRangeSettings", _frequencyRangeSettings);
            info.AddValue("averageNumber", _averageNumber);
            info.AddValue("I0", _I0);
            info.AddValue("IOffset", _IOffset);
        }

        /// <summary>
        /// Runs after the whole object graph is loaded, so the nested settings objects exist by
        /// then. It points them back at this step, forces local mode and reinitialises the
        /// instrument settings; without it they would keep no valid owner.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(Object sender)
        {
            if (_instrumentSettings != null)
            {
                _instrumentSettings.BLocal = true;
                _instrumentSettings.Experiment = this;
                _instrumentSettings.Init();
            }

            if (_frequencyRangeSettings != null)
            {
                _frequencyRangeSettings.SetParent(this);
            }
        }

        public override String ToString()
        {
            return "ECSweepSine";
        }

        #endregion

        #region Property

        /// <summary>
        /// Always reads false and ignores writes, so settle-time data is never acquired for this
        /// step, whatever the base class or a property grid sets.
        /// </summary>
        [Category("Acquisition Parameters")]
        [Browsable(false)]
        [Description("Display plot data during the settle time")]
        [DisplayName("Acquire settle data")]
        public override bool bAcquireSettleTimeData
        {
            get { return false; }
            set { }
        }

        [Browsable(false)]
        [Description("control the application of cal")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Debug")]
        [DisplayName("Not to Apply Cal")]
        public virtual bool NotToCal
        {
            get { return _notToCal; }
            set { _notToCal = value; }
        }

        [Browsable(false)]
        public override TimeObservable SamplingRate
        {
            get { return _samplingRate; }
            set
            {
                _samplingRate = value;
            }
        }

        [Browsable(false)]
        public override TimeObservable BinningRate
        {
            get { return _binningRate; }
            set
            {
                _binningRate = value;
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Category("General")]
        [Description("Electrochemical Impedance Spectroscopy (EIS)")]
        public override string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                UpdateParentControl(this);
            }
        }

        /// <summary>
        /// Maps a frequency in Hz to a sampling rate through GetSamplingRateForFrequency. Both
        /// GetTotalStepTime and PrepareFrequency depend on it, and it is replaced on load and
        /// re-parented in OnDeserialization.
        /// </summary>
        private CFrequencyRangeSettings _frequencyRangeSettings;

        [Description("Frequency Range Setting")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Frequency Range Settings")]
        [Category("Parameters")]
        public CFrequencyRangeSettings FrequencyRangeSettings
        {
            get
            {
                return _frequencyRangeSettings;
            }
            set
            {
                _frequencyRangeSettings = value;
            }
        }

        /// <summary>
        /// Estimates the step time by summing, over the current freqTable, the sampling rate for
        /// each frequency times the integration cycle count. Settle windows are not included. The
        /// result is the sum divided by 1000, labelled in milliseconds.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            int nTime = 0;
            for (int i = 0; i < freqTable.Count; i++)
            {
                int samplingRate = FrequencyRangeSettings.GetSamplingRateForFrequency(freqTable[i]);
                // With a sampling rate of 4 or 8, if rate × cycles exceeds the matching burst-mode
                // constant, the point adds that constant rounded down to a multiple of the rate
                // instead, because the integer division by the rate truncates before the
                // multiplication.
                if (samplingRate == 4 && samplingRate * _nCycles > ECAtomicStep.BURSTMODE_DURATION_4)
                {
                    int nAdditionalCycle = ECAtomicStep.BURSTMODE_DURATION_4 / samplingRate;
                    nTime += samplingRate * nAdditionalCycle;
                }
                else if (samplingRate == 8 && samplingRate * _nCycles > ECAtomicStep.BURSTMODE_DURATION_8)
                {
                    int nAdditionalCycle = ECAtomicStep.BURSTMODE_DURATION_8 / samplingRate;
                    nTime += samplingRate * nAdditionalCycle;
                }
                else
                {
                    nTime += samplingRate * _nCycles;
                }
            }
            return new TimeObservable(nTime / 1000.0, TimeUnits.msec);
        }

        /// <summary>
        /// Adds six measured observables after the base ones: frequency on the first X axis, Z, ZR
        /// and ZI on the first Y axis, phase on a Y axis, and time in µs on an X axis. Run fills
        /// these same tags for each point.
        /// </summary>
        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.F, ObservableType.Frequency, FrequencyUnits.Hz, typeof(Double), AxisType.eXAxis1, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.Z, ObservableType.Resistance, ResistanceUnits.Ohm, typeof(Double), AxisType.eYAxis1, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.ZR, ObservableType.Resistance, ResistanceUnits.Ohm, typeof(Double), AxisType.eYAxis1, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.ZI, ObservableType.Resistance, ResistanceUnits.Ohm, typeof(Double), AxisType.eYAxis1, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.PHASE, ObservableType.Phase, AngleUnits.Degrees, typeof(Double), AxisType.YAxis, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.T, ObservableType.Time, TimeUnits.usec, typeof(Double), AxisType.XAxis, ObservableInfoType.Measured, "", true, true));
        }

        /// <summary>
        /// The default of 18 and values loaded from a file bypass the setter, so _nCycles need not
        /// be a power of two; only assignments through NCycles are rounded.
        /// </summary>
        private int _nCycles = 18;
        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        [DisplayName("Integration Cycles")]
        [Description("Number of integration cycles for each frequency")]
        public int NCycles
        {
            get
            {
                return _nCycles;
            }
            set
            {
                // Utils.getPowerOfTwo gives x and y. When y is positive, the value moves to
                // whichever of 2^x and 2^(x+1) is closer, and a tie goes to 2^x. For example, with
                // x = 4 and a value of 20, 32 − 20 = 12 is not below 20 − 16 = 4, so 16 is stored.
                int y = 0;
                int x = Utils.getPowerOfTwo(value, out y);
                if (y > 0)
                {
                    if (Math.Pow(2.0, x + 1) - value < value - Math.Pow(2.0, x))
                        value = (int)Math.Pow(2.0, (x + 1));
                    else
                        value = (int)Math.Pow(2.0, (x));
                }
                _nCycles = value;

            }
        }

        /// <summary>
        /// Potentiostatic sine amplitude. SendStartExperiment converts it to whole millivolts by
        /// truncation, so 12.7 mV is sent as 12.
        /// </summary>
        private VoltageObservable _E0 = new VoltageObservable(50, VoltageUnits.mV);
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        [DisplayName("Amplitude E0")]
        [Description("Voltage amplitude of sine waves ")]
        [Category("Parameters")]
        public VoltageObservable E0
        {
            get { return _E0; }
            set
            {
                _E0 = value;
            }
        }

        /// <summary>
        /// Galvanostatic sine amplitude. It is shown only in galvanostat mode (see
        /// UpdateFeedbackMode), and SendStartExperiment scales it against the instrument's maximum
        /// current.
        /// </summary>
        private CurrentObservable _I0 = new CurrentObservable(50, CurrentUnits.nA);
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(false)]
        [DisplayName("Amplitude I0")]
        [Description("Current amplitude of sine waves")]
        [Category("Parameters")]
        public CurrentObservable I0
        {
            get { return _I0; }
            set
            {
                // A value outside the present current range is rejected with a message and the old
                // amplitude is kept. CheckParameterValidity runs the same range check again before
                // a run, because the range may change after this value is set.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I0 = value;
                    UpdateParameters();
                }
                else
                {
                    string strInfo = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(strInfo);
                }
            }
        }

        /// <summary>
        /// DC offset sent with EISOFS in potentiostat mode, truncated to whole millivolts just like
        /// E0.
        /// </summary>
        private VoltageObservable _VOffset = new VoltageObservable(0, VoltageUnits.mV);
        [Browsable(true)]
        [Category("Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Voltage offset")]
        [Description("DC voltage offset of sine waves ")]
        public VoltageObservable VOffset
        {
            get { return _VOffset; }
            set
            {
                _VOffset = value;
            }
        }

        /// <summary>
        /// Same rule as I0: an out-of-range value is reported and the previous offset stays.
        /// </summary>
        private CurrentObservable _IOffset = new CurrentObservable(0.0, CurrentUnits.uA);
        [RefreshProperties(RefreshProperties.All)]
        [Description("DC current offset of sine waves ")]
        [DisplayName("Current offset")]
        [Browsable(false)]
        [Category("Parameters")]
        public CurrentObservable IOffset
        {
            get { return _IOffset; }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _IOffset = value;
                    UpdateParameters();
                }
                else
                {
                    string strInfo = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(strInfo);
                }
            }
        }

        /// <summary>
        /// Number of periods of the current frequency that RunFrequency waits before integrating.
        /// The wait is never shorter than SettleFrequencyTime.
        /// </summary>
        private int _nSettleCycles = 16;
        [Description("Integration time for each frequency")]
        [DisplayName("Integration time")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        public override TimeObservable SettleTime
        {
            // Returns _settle, the integration-time lower bound used by PrepareFrequency. This is
            // not the inter-frequency settle wait, which is SettleFrequencyTime together with
            // nSettleCycles.
            get
            {
                return _settle;
            }
            set
            {
                _settle = value;
                UpdateParameters();
            }
        }

        [Description("The number of settle cycles to delay between frequency change")]
        [DisplayName("Settle time cycles")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        public int nSettleCycles
        {
            get
            {
                return _nSettleCycles;
            }
            set
            {
                // Negative input becomes 1, but 0 is kept; with 0 cycles the settle window in
                // RunFrequency falls back to SettleFrequencyTime alone.
                if (value < 0)
                    value = 1;
                _nSettleCycles = value;
                UpdateParameters();
            }
        }

        /// <summary>
        /// Minimum length, in time, of the settle window RunFrequency runs before integrating each
        /// frequency; the window is the larger of this and nSettleCycles periods.
        /// </summary>
        private TimeObservable _settleFrequencyTime = new TimeObservable(320.0, TimeUnits.msec);
        [Description("Settle time between the frequency change")]
        [DisplayName("Settle frequency time")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        public TimeObservable SettleFrequencyTime
        {
            get { return _settleFrequencyTime; }
            set
            {
                _settleFrequencyTime = value;
                UpdateParameters();
            }
        }


        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(true)]
        [Description("Time duration of this experiment")]
        [Category("EC Parameters")]
        public override TimeObservable Duration
        {
            // In burst mode a value longer than _burstModeDuration is replaced by
            // _burstModeDuration itself. The comparison is made in µs, so the units of the two
            // objects may differ.
            get { return _duration; }
            set
            {
                if (_burstMode)
                {
                    if (value.getValue(TimeUnits.usec) > _burstModeDuration.getValue(TimeUnits.usec))
                        _duration = _burstModeDuration;
                    else
                        _duration = value;
                }
                else
                    _duration = value;
            }
        }

        /// <summary>
        /// When set, PrepareFrequency rounds the cycle count to a power of three and replaces each
        /// frequency with a GetMagicFrequency value built from factors of 2, 5 and that count.
        /// </summary>
        private bool _useMagicFrequencies = false;
        [Description("Match frequencies to sampling rate")]
        [Category("Parameters")]
        [DisplayName("Match frequencies")]
        [RefreshProperties(RefreshProperties.All)]
        public bool UseMagicFrequencies
        {
            get
            {
                return _useMagicFrequencies;
            }
            set
            {
                _useMagicFrequencies = value;
            }
        }

        /// <summary>
        /// Sweep start, 10 kHz by default. UpdateFreqTable reads it in Hz, and a start above the
        /// stop gives a descending sweep.
        /// </summary>
        private FrequencyObservable _frequencyStart = new FrequencyObservable(10, FrequencyUnits.kHz);
        [DisplayName("Frequency Start (Hz)")]
        [Description("Frequency Start (0.001-102400.0 Hz)")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        public FrequencyObservable FrequencyStart
        {
            get { return _frequencyStart; }
            set
            {
                // The clamp writes into the object passed in, so the caller's instance is changed
                // as well as stored.
                if (value.getValue(FrequencyUnits.Hz) < 0.001)
                {
                    value.Value = 0.001;
                    value.Unit = FrequencyUnits.Hz;
                }
                if (value.getValue(FrequencyUnits.Hz) > 102400.0)
                {
                    value.Value = 0.001;
                    value.Unit = FrequencyUnits.Hz;
                }
                _frequencyStart = value;
                UpdateParameters();
            }
        }

        /// <summary>
        /// Sweep stop, 100 kHz by default; the last table entry equals this value in both spacings.
        /// </summary>
        private FrequencyObservable _frequencyStop = new FrequencyObservable(100, FrequencyUnits.kHz);
        [Description("Frequency Stop (0.001-102400.0 Hz)")]
        [Category("Parameters")]
        [DisplayName("Frequency Stop (Hz)")]
        [RefreshProperties(RefreshProperties.All)]
        public FrequencyObservable FrequencyStop
        {
            get { return _frequencyStop; }
            set
            {
                if (value.getValue(FrequencyUnits.Hz) < 0.001)
                {
                    value.Value = 0.001;
                    value.Unit = FrequencyUnits.Hz;
                }
                if (value.getValue(FrequencyUnits.Hz) > 102400.0)
                {
                    value.Value = 0.001;
                    value.Unit = FrequencyUnits.Hz;
                }
                _frequencyStop = value;
                UpdateParameters();
            }
        }

        /// <summary>
        /// Number of table entries and loop count in Run. The setter does not call
        /// UpdateParameters, so freqTable and Duration stay stale until another setter or Run
        /// rebuilds them.
        /// </summary>
        private int _pointNumber = 50;
        [Description("Number of Frequency Points (10-2047)")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Number of Frequency Points")]
        [Category("Parameters")]
        public int PointNumber
        {
            get { return _pointNumber; }
            set
            {
                // A minimum of 2 keeps the PointNumber − 1 divisors in UpdateFreqTable non-zero;
                // the maximum is 2047.
                if (value < 2)
                    value = 2;
                if (value > 2047)
                    value = 2047;
                _pointNumber = value;
            }
        }


        /// <summary>
        /// Number of measurement passes per frequency that RunFrequency averages. Values below 1
        /// become 1, so at least one pass runs.
        /// </summary>
        private int _averageNumber = 1;
        [DisplayName("Average number")]
        [Description("number of passes for every frequency to get an avereage")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        public int AverageNumber
        {
            get { return _averageNumber; }
            set
            {

                if (value < 1)
                    value = 1;
                _averageNumber = value;
                UpdateParameters();
            }
        }

        /// <summary>
        /// Chooses logarithmic or linear spacing in UpdateFreqTable; any value other than
        /// Logarithmic gives linear spacing.
        /// </summary>
        private FrequencyType _freqType = FrequencyType.Logarithmic;
        [Description("Frequency Type")]
        [Category("Parameters")]
        [DisplayName("Frequency Type")]
        [RefreshProperties(RefreshProperties.All)]
        public FrequencyType FreqType
        {
            get { return _freqType; }
            set
            {
                _freqType = value;
                UpdateParameters();
            }
        }
        #endregion

        /// <summary>
        /// Shows the amplitude and offset that match the feedback mode and hides the others: I0 and
        /// IOffset for galvanostat, E0 and VOffset for potentiostat. In any other mode all four are
        /// hidden. Duration is then recomputed after the base update.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this, "I0", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "E0", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "IOffset", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "VOffset", feedbackType == eFeedbackType.ePotentiostatMode);
            base.UpdateFeedbackMode(feedbackType);
            _duration = GetTotalStepTime();

        }

        /// <summary>
        /// The table must be rebuilt first, because GetTotalStepTime iterates freqTable.
        /// </summary>
        protected override void UpdateParameters()
        {
            UpdateFreqTable();
            _duration = GetTotalStepTime();
        }

        public void UpdateValuesFromSettings()
        {
            UpdateParameters();
        }

        /// <summary>
        /// Sweep frequencies in Hz, rebuilt in place by UpdateFreqTable. Run indexes it from 0 to
        /// PointNumber − 1, so it must be rebuilt whenever PointNumber changes.
        /// </summary>
        private List<Double> freqTable = new List<double>();

        /// <summary>
        /// Refills freqTable with PointNumber entries from start to stop, both included, either
        /// geometrically or evenly spaced.
        /// </summary>
        private void UpdateFreqTable()
        {
            double dFrequencyStart = _frequencyStart.getValue(FrequencyUnits.Hz);
            double dFrequencyStop = _frequencyStop.getValue(FrequencyUnits.Hz);

            freqTable.Clear();
            for (int i = 0; i < PointNumber; i++)
            {
                freqTable.Add(0);
            }

            if (FreqType == FrequencyType.Logarithmic)
            {
                // Each entry multiplies the last by (stop/start)^(1/(N−1)). For 10 kHz to 100 kHz
                // with 50 points, the ratio is 10^(1/49) ≈ 1.0481, and entry 49 is 10 kHz × 10 =
                // 100 kHz.
                double dPower = Math.Pow(dFrequencyStop / dFrequencyStart, 1.0 / (PointNumber - 1));
                for (int i = 0; i < PointNumber; i++)
                {
                    freqTable[i] = dFrequencyStart * Math.Pow(dPower, i);
                }
            }
            else
            {
                for (int i = 0; i < PointNumber; i++)
                {
                    // Even steps of (stop − start)/(N − 1). For 10 kHz to 100 kHz with 50 points,
                    // each step is 90000/49 ≈ 1836.7 Hz.
                    freqTable[i] = dFrequencyStart + i * (dFrequencyStop - dFrequencyStart) / (PointNumber - 1);
                }
            }

        }

        #region getMagicFrequency

        /// <summary>
        /// Finds an integer frequency in µHz near freq (given in Hz) that is a product of the prime
        /// factors of N, extra powers of 2 (12 − x more, with x from the sampling rate) and up to
        /// 12 powers of 5. With bFindLargerFrequencyOnly, only products at or above the target
        /// count.
        /// </summary>
        private long GetMagicFrequency(int samplingRate, double freq, int N, bool bFindLargerFrequencyOnly)
        {
            int y = 0;
            List<Pair> primeList = Utils.getPrimeFactors(N);
            int x = Utils.getPowerOfTwo(samplingRate, out y);
            bool bHasTwo = false;
            bool bHasFive = false;
            for (int i = 0; i < primeList.Count; i++)
            {
                if (primeList[i].key == 2)
                {
                    bHasTwo = true;
                    // Utils.getPrimeFactors returns Pair objects whose value is raised in place
                    // here. The list is fresh for this call, so the change does not carry over to
                    // other calls.
                    primeList[i].value += (12 - x);
                }
                if (primeList[i].key == 5)
                {
                    bHasFive = true;
                    primeList[i].value += 12;
                }
            }
            if (!bHasTwo)
                primeList.Add(new Pair(2, 12 - x));
            if (!bHasFive)
                primeList.Add(new Pair(5, 12));

            long magicFreq = 0;
            long internalFreq = 1;
            double Min = double.MaxValue;
            // From here on the target is in µHz, the unit the instrument's EISFRQ command and
            // nScanTime arithmetic use.
            freq *= 1000000.0;
            FindFrequency(primeList, 0, freq, internalFreq, ref Min, ref magicFreq, bFindLargerFrequencyOnly);

            return magicFreq;
        }

        /// <summary>
        /// Depth-first search over exponent choices. At each prime, exponents 0 to value are tried;
        /// each partial product is checked against the best distance so far and then extended by
        /// the later primes. Min and magicFreq are shared through ref across the whole search.
        /// </summary>
        private void FindFrequency(List<Pair> primeList, int index, double freq, long internalFreq, ref double Min, ref long magicFreq, bool bFindLargerFrequencyOnly)
        {
            if (index >= primeList.Count)
            {
                return;
            }

            for (int i = 0; i <= primeList[index].value; i++)
            {
                if (Math.Abs(internalFreq - freq) < Min)
                {
                    // When only larger frequencies are allowed, products below the target never
                    // replace the best, even if they are closer; magicFreq stays 0 if no product
                    // reaches the target.
                    if (!bFindLargerFrequencyOnly || !(internalFreq < freq))
                    {
                        Min = Math.Abs(internalFreq - freq);
                        magicFreq = internalFreq;
                    }
                }

                FindFrequency(primeList, index + 1, freq, internalFreq, ref Min, ref magicFreq, bFindLargerFrequencyOnly);
                // Multiplying after the recursive call means the deeper primes see the exponents
                // 0, 1, … of this prime in turn; for 2^2 the calls see 1, 2 and 4.
                internalFreq *= primeList[index].key;
            }
            internalFreq = 1;
        }

        #endregion

        /// <summary>
        /// Only checks I0, and only in galvanostat mode. Failures are appended to param with a
        /// newline each, and any failure makes the result false.
        /// </summary>
        public override Boolean CheckParametersValidity(out String param)
        {
            Boolean bRetVal = true;
            param = String.Empty;
            string paramString = string.Empty;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {

                if (!CheckParameterValidity(I0, "I0", out paramString))
                {
                    bRetVal = false;
                    param += paramString + "\n";
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Handles only the name "I0". Any other name passes, and a value that is not a
        /// CurrentObservable throws from the cast.
        /// </summary>
        public override Boolean CheckParameterValidity(Object param, String paramName, out string str)
        {
            str = String.Empty;
            if (paramName == "I0" && !InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
            {
                str = paramName + " is not in the current range";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates, prepares the link and instrument, starts the sine at the first frequency,
        /// then measures each table entry in order, reporting one blob per point. The stop command
        /// is always sent in the finally block, and any exception ends the sweep with a message and
        /// a failed flag.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {

            string sstr = string.Empty;
            if (!CheckParametersValidity(out sstr))
            {
                Utils.Message(sstr);
                return;
            }

            _bRunSuccesfully = true;
            if (this is ECSweepSineCalibration)
                bApplyCalibration = false;
            else
                bApplyCalibration = true;
            try
            {
                if (instrumentList == null)
                    return;

                ECInstrument instrument = null;
                // Uses the first ECInstrument in the list; other instruments are ignored.
                foreach (var inst in instrumentList)
                {
                    if (inst is ECInstrument)
                    {
                        instrument = (ECInstrument)inst;
                        break;
                    }
                }

                ComLink com = instrument.ActiveLink;
                if (com == null)
                    return;

                // Caching is paused while the base run and settings push go out. It is then
                // enabled just long enough to drain stale stream bytes through FlushBuffer, which
                // also stops binary data, and paused again until SendStartExperiment turns it back
                // on.
                com.StopCaching();

                base.Run(instrumentList, parentCtl, worker);

                _instrumentSettings.UpdateInstrument(instrument);
                UpdateFreqTable();
                com.StartCaching();
                FlushBuffer(instrument, 1000, true, false);
                com.StopCaching();

                // Calibration values are read before any point, because RunFrequency looks them up
                // for every pass. A failure ends the run before the sine is started.
                if (!instrument.ReadCalValues(worker))
                {
                    System.Windows.Forms.MessageBox.Show("Failed to read calibration values", "info", System.Windows.Forms.MessageBoxButtons.OK);
                    _bRunSuccesfully = false;
                    return;
                }

                long nScanTime;
                int nSamplingRate;

                // The first frequency decides the initial sampling rate, so RunFrequency's
                // rate-change branch runs only when a later point needs a different rate.
                long nFreq = PrepareFrequency(freqTable[0], out nScanTime, out nSamplingRate);
                SamplingRate.Value = nSamplingRate;
                BinningRate.Value = SamplingRate.Value;
                BinningRate.Unit = TimeUnits.usec;

                SetSamplingRate(instrument, nSamplingRate);

                // The elapsed time resets to 0 before the sweep starts.
                ElapsedTime.Value = 0;
                ElapsedTime.Value = 0;

                instrument.BurstMode = this.BurstMode;                   

                // Accumulated time in µs, plus the outputs RunFrequency fills for one point.
                double time = 0;
                double tt = 0;
                double zzr = 0;
                double zzi = 0;
                double zzz = 0;
                double ph = 0;

                try
                {
                    SendStartExperiment(instrument, nFreq);

                    List<LabDataBlob> blobList = new List<LabDataBlob>();
                    long lastFreq = 0;
                    for (int i = 0; i < PointNumber; i++)
                    {
                        blobList.Clear();

                        nFreq = PrepareFrequency(freqTable[i], out nScanTime, out nSamplingRate);

                        // A frequency that comes out the same as the last one run is skipped. This
                        // covers duplicates after rounding or matching, in either sweep direction.
                        if (lastFreq == nFreq)
                            continue;
                        lastFreq = nFreq;

                        if (!RunFrequency(instrument, nFreq, nScanTime, nSamplingRate, worker, out tt, out zzr, out zzi, out zzz, out ph))
                        {
                            _bRunSuccesfully = false;
                            break;
                        }

                        // T is the sum of the last sample times of the points measured so far, not
                        // wall-clock time; settle windows and skipped duplicates add nothing.
                        time += tt;

                        TimeObservable T = new TimeObservable(ObservableTag.T, time, TimeUnits.usec);
                        ResistanceObservable ZR = new ResistanceObservable(ObservableTag.ZR, zzr, ResistanceUnits.Ohm);
                        ResistanceObservable ZI = new ResistanceObservable(ObservableTag.ZI, zzi, ResistanceUnits.Ohm);
                        ResistanceObservable Z = new ResistanceObservable(ObservableTag.Z, zzz, ResistanceUnits.Ohm);
                        PhaseObservable PHASE = new PhaseObservable(ObservableTag.PHASE, ph, AngleUnits.Degrees);

                        // nFreq is the integer µHz value actually sent to the instrument, so the
                        // plotted frequency can differ from the table entry when magic frequencies
                        // or the 100 kHz cap apply.
                        FrequencyObservable frequency = new FrequencyObservable(ObservableTag.F, nFreq, FrequencyUnits.uHz);
                        LabDataBlob blob = new LabDataBlob();

                        TimeDataPoint point = new TimeDataPoint();
                        point.Time = (T.getValue(TimeUnits.usec));

                        blob.AddObservable(T);
                        blob.AddObservable(ZR);
                        blob.AddObservable(ZI);
                        blob.AddObservable(Z);
                        blob.AddObservable(PHASE);
                        blob.AddObservable(frequency);
                        // Each observable goes both into the blob sent to the UI and into the
                        // step's own store.
                        this.StoreObservable(T);
                        this.StoreObservable(ZR);
                        this.StoreObservable(ZI);
                        this.StoreObservable(Z);
                        this.StoreObservable(PHASE);
                        this.StoreObservable(frequency);

                        // Appends any extra-processed observables to the same blob before it is
                        // reported.
                        Processing(blob, point);
                        blobList.Add(blob);
                        if (blobList.Count > 0)
                        {
                            // blobList was cleared for this point, so each report carries one
                            // blob. The percentage uses integer division: point 25 of 50 reports
                            // 50.
                            worker.ReportProgress(i * 100 / PointNumber, blobList.ToArray());
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                }
                finally
                {
                    // Runs after the last point, after a break, and after an exception, so the
                    // instrument is always reset and its stream drained.
                    SendStopExptCommand(instrument);
                }
            }
            catch (Exception e)
            {
                // Any exception, including from the instrument lookup or the commands, ends the
                // run with a message; the stop command has already gone out in the finally block.
                Utils.Message(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                _bRunSuccesfully = false;
            }
        }
        /// <summary>
        /// Skips calculated observables. Among those that are visible or measured, only the
        /// eExtraProcessed ones compute a value and add it to the blob; the rest add nothing.
        /// </summary>
        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            LabObservable observable;
            foreach (ObservableInfo info in _list)
            {
                if (info.ActiveState == ObservableState.Calculated)
                    continue;
                if (info.BVisible || info.ObservableInfoType == ObservableInfoType.Measured)
                {
                    if (info.ObservableInfoType == ObservableInfoType.eExtraProcessed)
                    {
                        observable = info.Processing(this, point);
                        blob.AddObservable(observable);
                    }
                    continue;

                }
            }
        }


        /* note: sample rate is only valid for _instrument */
        Boolean RunFrequency(LabInstrument _instrument, long nFreq, long nScanTime, int nSamplingRate, BackgroundWorker worker, out double t, out double zr, out double zi, out double z, out double phase)
        {
            // Measures one frequency. It sets the frequency, switches the sampling rate if needed,
            // and then, for each averaging pass, waits out a settle window, collects samples for
            // one integration window, fits them, applies calibration and sums the results.
            // Cancellation and a pass with no samples return false.
            ECInstrument instrument = (ECInstrument)_instrument;

            StringBuilder strBuilder = new StringBuilder();

            t = 0;
            zr = 0;
            zi = 0;
            z = 0;
            phase = 0;

            // nFreq is in µHz; this changes the frequency of the sine already running.
            strBuilder.Append("EISFRQ " + nFreq);
            strBuilder.Append(RemoteCommands.TERMINATOR);
            _instrument.RunCommand(strBuilder.ToString(), false, 0, 3000);

            Boolean bDone = false;

            double tempZ = 0;
            double tempZr = 0;
            double tempZi = 0;
            double tempPhase = 0;

            bool samplingRateChanged = false;

            // When the rate changes, the stream is stopped and drained at the old rate, the new
            // rate is set, the stream is drained again and then restarted, so no sample at the old
            // rate reaches the fit. samplingRateChanged lets the first pass skip its own re-flush.
            if (SamplingRate.getValue(TimeUnits.usec) != nSamplingRate)
            {
                _instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
                FlushBuffer(_instrument, 1000, false, false);
                samplingRateChanged = true;

                BinningRate.Value = nSamplingRate;
                BinningRate.Unit = TimeUnits.usec;
                SetSamplingRate((ECInstrument)_instrument, nSamplingRate);

                FlushBuffer(_instrument, 500, true, false);

                _instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);
                _instrument.Prerun();
            }
            else
            {
                FlushBuffer(_instrument, 500, true, false);


                _instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);
                _instrument.Prerun();
            }

            // The settle window is nSettleCycles periods in µs, since 1e12 divided by a µHz
            // frequency is one period in µs. At 1 kHz (1e9 µHz) with 16 cycles this is 16000 µs,
            // which is then raised to the 320 ms SettleFrequencyTime default.
            long micro_n_cycles = _nSettleCycles * 1000000000000L / nFreq;

            if (micro_n_cycles < (long)_settleFrequencyTime.getValue(TimeUnits.usec))
                micro_n_cycles = (long)_settleFrequencyTime.getValue(TimeUnits.usec);


            int nPasses = 0;
            // A timeout sets bDone, which also ends the averaging passes after the current pass.
            for (int i = 0; i < _averageNumber && !bDone; i++)
            {
                // At sampling periods under 16 µs, every pass after a rate change (and every pass
                // when there was none) drains and restarts the stream first.
                if (SamplingRate.getValue(TimeUnits.usec) < 16 && !samplingRateChanged)
                {
                    FlushBuffer(_instrument, 1000, true, false);
                    _instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);
                }
                samplingRateChanged = false;
                int nCount = 0;
                TimeObservable nCurrentScanTime = new TimeObservable(0, TimeUnits.usec);
                TimeObservable nCurrentTotalScanTime = new TimeObservable(nScanTime, TimeUnits.usec);
                nCurrentScanTime.Clone();

                bool bAllDone = false;
                bool bInIntegration = false;

                List<VoltageObservable> voltageList = new List<VoltageObservable>();
                List<CurrentObservable> currentList = new List<CurrentObservable>();
                List<TimeObservable> timeList = new List<TimeObservable>();
                List<StateObservable> stateList = new List<StateObservable>();

                instrument.ExperimentDone = false;
                ECDataPoint[] dataList = null;
                TimeObservable delta;

                // Each pass starts in the settle phase with the settle window as its target.
                // bAllDone marks the switch to the integration phase with nScanTime as its target.
                nCurrentTotalScanTime.Value = micro_n_cycles;
                nCurrentTotalScanTime.Unit = TimeUnits.usec;
                bool bBeginRampDown = false;
                while (true)
                {
                    if (worker.CancellationPending)
                        return false;
                    // ProcessFrameData advances nCurrentScanTime and bInIntegration through ref,
                    // and the loop relies on it returning sample times relative to that scan.
                    dataList = ProcessFrameData(instrument, ref nCurrentScanTime, this.SamplingRate, nCurrentTotalScanTime, ref bInIntegration, WaveType.eFreeRun);
                    // The first ExperimentDone ends the settle phase and restarts timing for
                    // integration. A second one ends the pass once no more data arrives.
                    if (instrument.ExperimentDone)
                    {
                        if (!bAllDone)
                        {
                            bAllDone = true;
                            instrument.ExperimentDone = false;
                            nCurrentScanTime.Value = 0;
                            nCurrentTotalScanTime.Value = nScanTime;
                            nCurrentTotalScanTime.Unit = TimeUnits.usec;
                            continue;
                        }
                        else if (dataList != null && dataList.Length == 0 || dataList == null)
                            break;
                    }
                    // Empty reads during integration never count toward the timeout; outside it
                    // they do.
                    if (dataList != null && dataList.Length == 0 || dataList == null)
                    {
                        if (bInIntegration)
                            continue;
                        nCount++;
                        // With BinningRate equal to SamplingRate, as Run and the rate-change
                        // branch set them, this is 1. For example, (4 + 0.5) truncates to 4, and
                        // 4/4 = 1, so the first empty read outside integration ends the pass.
                        long timeout = (long)(BinningRate.getValue(TimeUnits.usec) + 0.5) / (long)SamplingRate.getValue(TimeUnits.usec);
                        if (nCount >= timeout)
                        {
                            bDone = true;
                            break;
                        }

                        continue;
                    }

                    for (int j = 0; j < dataList.Length; j++)
                    {
                        delta = new TimeObservable(dataList[j].Time, TimeUnits.usec);

                        // Only samples from the integration phase are kept; settle-phase samples
                        // only advance time.
                        if (bAllDone)
                        {
                            #region add into list
                            voltageList.Add(new VoltageObservable(dataList[j].Voltage, VoltageUnits.V));
                            // The current sign is flipped here, which shifts the current phase
                            // Workup sees by 180°.
                            currentList.Add(new CurrentObservable(-dataList[j].Current, CurrentUnits.A));
                            stateList.Add(new StateObservable(dataList[j].State.State));
                            timeList.Add(delta);
                            #endregion
                        }

                        // Reaching the settle target switches to integration and drops the rest of
                        // this frame. Reaching the integration target ends the pass with the
                        // current sample included.
                        if (delta != null && delta.getValue(TimeUnits.usec) >= nCurrentTotalScanTime.getValue(TimeUnits.usec))
                        {
                            if (!bAllDone)
                            {
                                bAllDone = true;
                                instrument.ExperimentDone = false;
                                nCurrentScanTime.Value = 0;
                                nCurrentTotalScanTime.Value = nScanTime;
                                nCurrentTotalScanTime.Unit = TimeUnits.usec;
                                break;
                            }
                            else
                            {
                                bBeginRampDown = true;
                                break;
                            }
                        }

                    }
                    if (instrument.ExperimentDone || bBeginRampDown)
                        break;
                }

                // Without samples there is nothing to fit; returning false here skips averaging
                // and makes Run stop the sweep.
                if (timeList.Count == 0)
                    return false;

                // Reports the time of the last kept sample, in µs, as this point's duration.
                t = timeList[timeList.Count - 1].getValue(TimeUnits.usec);

                Workup(nFreq, timeList, voltageList, currentList, out zr, out zi, out z, out phase);

                // The calibration polynomials take nFreq / 1e6 as their variable; for a 1e9 µHz
                // point this is 1000.
                double frequencyInMHz = nFreq / 1e6;

                // Calibration rows are indexed by current range index + 1; columns 0, 1 and 2 hold
                // the offset, linear and quadratic coefficients.
                int currentRange = InstrumentSettings.currentRangeIndex;

                if (!_notToCal && bApplyCalibration)
                {
                    // magnitude fixup
                    double offset = instrument.GetCalValueFromTable(ECInstrument.eCalType.Magnitude, currentRange + 1, 0);
                    double linear = instrument.GetCalValueFromTable(ECInstrument.eCalType.Magnitude, currentRange + 1, 1);
                    double quadratic = instrument.GetCalValueFromTable(ECInstrument.eCalType.Magnitude, currentRange + 1, 2);
                    double oldZ = z;
                    // Subtracts offset + linear·f + quadratic·f² from the magnitude, using the
                    // same f for the phase below.
                    z = z - (offset + linear * (frequencyInMHz) + quadratic * Math.Pow(frequencyInMHz, 2));
                    if (oldZ != 0)
                    {
                        // Real and imaginary parts are scaled by new/old magnitude, so their
                        // ratio, and so the angle, is unchanged. A zero magnitude skips the
                        // scaling to avoid dividing by zero.
                        zr = zr * z / oldZ;
                        zi = zi * z / oldZ;
                    }

                    // phase fixup
                    offset = instrument.GetCalValueFromTable(ECInstrument.eCalType.Phase, currentRange + 1, 0);
                    linear = instrument.GetCalValueFromTable(ECInstrument.eCalType.Phase, currentRange + 1, 1);
                    quadratic = instrument.GetCalValueFromTable(ECInstrument.eCalType.Phase, currentRange + 1, 2);

                    phase = phase - (offset + linear * (frequencyInMHz) + quadratic * Math.Pow(frequencyInMHz, 2));
                }


                // Calibrated values of each pass are summed and divided by nPasses after the loop.
                tempZ += z;
                tempZr += zr;
                tempZi += zi;
                tempPhase += phase;
                nPasses++;
            }

            // Every pass that reaches this point adds to the sum, so dividing by the passes summed
            // is the mean, also when a timeout ended the passes early. An early return false skips
            // this averaging.
            tempZ /= nPasses;
            tempZr /= nPasses;
            tempZi /= nPasses;
            tempPhase /= nPasses;

            z = tempZ;
            zr = tempZr;
            zi = tempZi;
            phase = tempPhase;
            return true;
        }

        /// <summary>
        /// Single-bin Fourier fit at nFreq. Voltage (mV) and current (mA) are correlated with the
        /// cosine and sine of the test frequency. The magnitude ratio gives |Z| in ohms, and the
        /// current phase minus the voltage phase, wrapped to ±180°, gives the phase. ZR and ZI
        /// follow from the magnitude and phase.
        /// </summary>
        private void Workup(Int64 nFreq, List<TimeObservable> timeList, List<VoltageObservable> voltageList, List<CurrentObservable> currentList, out double zr, out double zi, out double z, out double phase)
        {
            zr = 0;
            zi = 0;
            z = 0;
            phase = 0;

            double iE = 0;
            double iI = 0;
            double wE = 0;
            double wI = 0;

            // nFreq is in µHz and time in µs, so nFreq·t/1e12 is the number of cycles; for
            // example, 1e9 µHz at 500 µs gives 0.5 cycle.
            double factor = nFreq / 1e12;

            int index1 = 0;
            int index2 = timeList.Count;
            for (int i = index1; i < index2; i++)
            {
                LabObservable voltage = voltageList[i];
                LabObservable current = currentList[i];
                // Voltage is projected onto cos and sin into iE and iI; current the same way into
                // wE and wI.
                double sinusE = (voltage.getValue(VoltageUnits.mV) * Math.Cos(2 * Math.PI * timeList[i].getValue(TimeUnits.usec) * factor));
                double sinusI = (voltage.getValue(VoltageUnits.mV) * Math.Sin(2 * Math.PI * timeList[i].getValue(TimeUnits.usec) * factor));

                double cosinusE = (current.getValue(CurrentUnits.mA) * Math.Cos(2 * Math.PI * timeList[i].getValue(TimeUnits.usec) * factor));
                double cosinusI = (current.getValue(CurrentUnits.mA) * Math.Sin(2 * Math.PI * timeList[i].getValue(TimeUnits.usec) * factor));

                iE += sinusE;
                iI += sinusI;
                wE += cosinusE;
                wI += cosinusI;
            }
            // The same divisor and √2 factor apply to both voltage and current sums, so they
            // cancel in the magnitude ratio and leave the phases unchanged.
            int nSamples = index2 - index1 + 1;
            iE /= nSamples;
            iE *= Math.Sqrt(2);
            iI /= nSamples;
            iI *= Math.Sqrt(2);
            wE /= nSamples;
            wE *= Math.Sqrt(2);
            wI /= nSamples;
            wI *= Math.Sqrt(2);

            double magnitudeE = Math.Sqrt(iE * iE + iI * iI);
            double magnitudeW = Math.Sqrt(wE * wE + wI * wI);
            double m = magnitudeE / magnitudeW;
            // Both phases are taken with Atan2 and converted to degrees, in the range −180 to 180.
            double rphaseE = Math.Atan2(iI, iE) / Math.PI * 180;
            double rphaseW = Math.Atan2(wI, wE) / Math.PI * 180;

            double rphase = rphaseW - rphaseE;
            // A difference beyond ±180° is moved by 360°. For example, a current phase of 170° and
            // a voltage phase of −170° give 340°, which becomes −20°.
            if (Math.Abs(rphase) > 180)
            {
                if (rphase > 0)
                {
                    rphase -= 360;
                }
                else
                {
                    rphase += 360;
                }
            }
            double averageE = 0;
            double averageI = 0;

            for (int i = 0; i < timeList.Count; i++)
            {
                LabObservable voltage = voltageList[i];
                LabObservable current = currentList[i];

                averageE += voltage.getValue(VoltageUnits.mV);
                averageI += current.getValue(CurrentUnits.mA);
            }
            double dispersionE = 0;
            double dispersionI = 0;
            averageE /= timeList.Count;
            averageI /= timeList.Count;
            for (int i = 0; i < timeList.Count; i++)
            {
                LabObservable voltage = voltageList[i];
                LabObservable current = currentList[i];

                dispersionE += (voltage.getValue(VoltageUnits.mV) - averageE) * (voltage.getValue(VoltageUnits.mV) - averageE);
                dispersionI += (current.getValue(CurrentUnits.mA) - averageI) * (current.getValue(CurrentUnits.mA) - averageI);
            }
            dispersionE /= (timeList.Count - 1);
            dispersionI /= (timeList.Count - 1);

            dispersionE = Math.Sqrt(dispersionE);
            dispersionI = Math.Sqrt(dispersionI);
            phase = rphase;

            // ZR and ZI are the magnitude projected on the wrapped phase, so ZR² + ZI² equals z².
            zr = magnitudeE / magnitudeW * Math.Cos(phase * Math.PI / 180.0);
            zi = magnitudeE / magnitudeW * Math.Sin(phase * Math.PI / 180.0);
            z = m;
        }

        /// <summary>
        /// Removes all of this step's observables; the project argument is not used.
        /// </summary>
        public override void UnregisterObservables(LabProject project)
        {
            base.ClearObservables();
        }

        /// <summary>
        /// Called from Run's finally block, so the reset goes out even after a failed point or an
        /// exception.
        /// </summary>
        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            instrument.RunCommand("EISRST " + RemoteCommands.TERMINATOR, false, 0, 3000);
            // Stops the stream and drains what is left of it, as between frequencies, so that the
            // replies of the commands that follow (the calibration writes) are not stream bytes.
            FlushBuffer(instrument, 500, true, false);
        }
        /// <summary>
        /// Sends reset, amplitude, frequency and offset one by one, then the base start command,
        /// then enables the EIS output and starts the binary stream with caching. Caching was left
        /// off by Run, so it is turned on here last, once the stream is running.
        /// </summary>
        private void SendStartExperiment(LabInstrument instrument, long nFreq)
        {
            if (instrument == null)
                return;
            int amplitude = 0;
            int offset = 0;
            StringBuilder sb = new StringBuilder();

            sb.Append(RemoteCommands.EISRST);
            sb.Append(RemoteCommands.DELIMITER);

            // In any mode other than potentiostat or galvanostat, amplitude and offset stay 0.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                amplitude = (int)E0.getValue(VoltageUnits.mV);
                offset = (int)_VOffset.getValue(VoltageUnits.mV);
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                double maxCurrent = InstrumentSettings.GetMaxCurrent();
                // Current is scaled so that GetMaxCurrent maps to 2000 and then rounded; for
                // example, an I0 at half the maximum current is sent as 1000.
                amplitude = Utils.getRoundValue(I0.getValue(CurrentUnits.mA) * 2000.0 / maxCurrent);
                offset = Utils.getRoundValue(_IOffset.getValue(CurrentUnits.mA) * 2000.0 / maxCurrent);
            }

            sb.Append("EISAMP " + amplitude);
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append("EISFRQ " + nFreq.ToString());
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append("EISOFS " + offset);
            sb.Append(RemoteCommands.DELIMITER);

            // This goes out command by command through SendAll without error queries, because the
            // instrument takes one command per terminated line.
            SendAll(instrument, sb.ToString(), true, false);

            base.SendStartExptCommand(instrument);

            sb.Clear();
            // These two go out in a single RunCommand string joined by the delimiter, not split
            // like the block above.
            sb.Append(RemoteCommands.EISOUT);
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("CEENAB 1");
            sb.Append(RemoteCommands.DELIMITER);
            instrument.RunCommand(sb.ToString(), false, 0, 3000);

            if (instrument != null)
                instrument.Prerun();

            // The stream starts only after Prerun, and caching starts last so that RunFrequency's
            // first reads see this frequency's data.
            instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);
            instrument.ActiveLink.StartCaching();

        }


        /// <summary>
        /// Splits on both delimiter and terminator, drops empty pieces, and sends each piece with a
        /// terminator. The first exception stops sending and returns false, so the commands after
        /// it are not sent.
        /// </summary>
        public Boolean SendAll(LabInstrument instrument, string totalCommands, bool bConsole = true, bool bErrorQuery = true)
        {
            try
            {
                string[] commandTab = totalCommands.Split(new string[] { RemoteCommands.DELIMITER, RemoteCommands.TERMINATOR }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < commandTab.Length; i++)
                {
                    instrument.RunCommand(commandTab[i] + RemoteCommands.TERMINATOR, bErrorQuery, 0, 3000);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Optionally stops the binary stream, then reads and discards until ReadBytes returns 0,
        /// and finally clears the link buffer. mSec is passed to ReadBytes as its third argument in
        /// normal mode; measure mode reads 100-byte chunks with 50 and logs how long the drain
        /// took.
        /// </summary>
        private void FlushBuffer(LabInstrument _instrument, int mSec, bool bStop, bool bMeasure)
        {

            ECInstrument instrument = (ECInstrument)_instrument;
            if (bStop)
            {
                instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
                instrument.DataStreaming = false;
            }
            ComLink com = instrument.ActiveLink;
            int nRead = 0;
            int nAllRead = 0;
            int readchunk = 100;
            int nLength = 0;
            int nBytes = mSec;

            if (bMeasure)
            {
                nLength = readchunk;
                nBytes = 50;
            }
            else
            {
                nLength = 1000 * 10;
            }
            byte[] bytes = new byte[nLength];

            if (!bMeasure)
            {
                // Ends only when a read returns 0 bytes, so a link that keeps delivering data
                // keeps this loop running.
                while (true)
                {
                    nRead = com.ReadBytes(nLength, bytes, nBytes);
                    if (nRead == 0)
                    {
                        break;
                    }
                    nAllRead += nRead;
                }
            }
            else
            {

                DateTime dtInitial = DateTime.Now;
                while (true)
                {
                    nRead = com.ReadBytes(nLength, bytes, nBytes);
                    if (nRead == 0)
                    {
                        break;
                    }
                    nAllRead += nRead;
                }
                DateTime dtEnd = DateTime.Now;
                TimeSpan tsEnd = dtEnd - dtInitial;
                DebugLogger.WriteAppend("Time= " + tsEnd.Milliseconds + " msec bytes= " + nAllRead.ToString() + "\r\n");

            }
            // Clears whatever the link buffered outside these reads, so the next command reply
            // starts clean.
            com.ClearBuffer();
        }

        /// <summary>
        /// Stops the stream and clears the link buffer without reading it first.
        /// </summary>
        private void SoftBufferFlush(LabInstrument _instrument)
        {
            ECInstrument instrument = (ECInstrument)_instrument;
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
            instrument.DataStreaming = false;
            ComLink com = instrument.ActiveLink;
            com.ClearBuffer();
        }


        /// <summary>
        /// Stores the rate in µs and derives _average as a quarter of it: 4 µs gives 1, 8 gives 2,
        /// 16 gives 4. The avgexp command is sent only when the instrument's current exponent, as
        /// 2^exp, differs from this value or cannot be read.
        /// </summary>
        void SetSamplingRate(ECInstrument instrument, int uSamplingRate)
        {
            SamplingRate.Value = uSamplingRate;
            SamplingRate.Unit = TimeUnits.usec;
            _average = (int)(SamplingRate.getValue(TimeUnits.usec) * 0.25);
            int oneAverage = 0;
            bool bSameAveraging = false;
            bool ret = instrument.GetAveraging(out oneAverage);
            if (ret && Math.Pow(2, (double)oneAverage) == _average)
                bSameAveraging = true;
            else
                bSameAveraging = false;
            ComLink com = instrument.ActiveLink;
            if (!bSameAveraging)
            {
                // The 2 s sleep follows the averaging change and blocks the worker thread; it is
                // skipped when the averaging already matches.
                com.Write("avgexp " + DataAverageInExponent(_average) + RemoteCommands.TERMINATOR, true);

                System.Threading.Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// True only for sampling rates of 4 or 8 when nTime exceeds 1000 times the matching
        /// burst-mode constant; every other rate returns false.
        /// </summary>
        private bool CheckBurstRange(int nSamplingRate, long nTime)
        {
            if (nSamplingRate == 4 && nTime > 1000 * ECAtomicStep.BURSTMODE_DURATION_4)
            {
                return true;
            }
            else if (nSamplingRate == 8 && nTime > 1000 * ECAtomicStep.BURSTMODE_DURATION_8)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns a table frequency in Hz into the µHz value sent to the instrument, the scan time
        /// in µs and the sampling rate. For 1 kHz with 18 cycles: 18000 µs is raised to the 320 ms
        /// SettleTime, giving 320 cycles, 1e9 µHz and a scan time of 320·1e12/1e9 = 320000 µs.
        /// </summary>
        private long PrepareFrequency(double freq, out long nScanTime, out int nSamplingRate)
        {
            nSamplingRate = FrequencyRangeSettings.GetSamplingRateForFrequency(freq);
            nScanTime = (long)((_nCycles * 1e+6 / freq) + 0.5);

            if (SettleTime.getValue(TimeUnits.usec) > nScanTime)
                nScanTime = (long)SettleTime.getValue(TimeUnits.usec);

            int nCorrectedIntegrationCycles = _nCycles;
            int nAdditionalCycle = 1;

            // For rates 4 and 8, a scan longer than 1000 times the burst constant is cut to that
            // length, rounded down to a whole number of samples.
            if (nSamplingRate == 4 && nScanTime > 1000 * ECAtomicStep.BURSTMODE_DURATION_4)
            {
                nAdditionalCycle = 1000 * ECAtomicStep.BURSTMODE_DURATION_4 / nSamplingRate;
                nScanTime = nSamplingRate * nAdditionalCycle;
            }
            else if (nSamplingRate == 8 && nScanTime > 1000 * ECAtomicStep.BURSTMODE_DURATION_8)
            {
                nAdditionalCycle = 1000 * ECAtomicStep.BURSTMODE_DURATION_8 / nSamplingRate;
                nScanTime = nSamplingRate * nAdditionalCycle;
            }
            // Cycles that fit in the scan time, truncated. This count, not _nCycles, decides the
            // final scan time.
            nCorrectedIntegrationCycles = (int)(nScanTime * freq / 1000000.0);

            double x;
            if (_useMagicFrequencies)
            {
                // Rounds to the nearest power of three in log scale; for example, log₃ 320 ≈ 5.25
                // rounds to 5, giving 243 cycles.
                x = (int)(Math.Log((double)nCorrectedIntegrationCycles, 3) + 0.5);
                nCorrectedIntegrationCycles = (int)Math.Pow(3, x);
            }

            int nIntegrationCycles = nCorrectedIntegrationCycles;
            long nFrequency1 = 1;
            if (_useMagicFrequencies)
            {
                // Replaces the table frequency by a magic frequency closest to it in µHz for this
                // cycle count and rate; otherwise the Hz value is scaled to µHz and truncated.
                nFrequency1 = GetMagicFrequency(nSamplingRate, freq, nIntegrationCycles, false);
            }
            else
            {
                nFrequency1 = (long)(freq * 1e6);
            }

            // Recomputes the scan time as exactly the integer number of cycles at the chosen
            // frequency, in µs.
            nScanTime = nIntegrationCycles * 1000000000000L / nFrequency1;
            // If a magic frequency makes the scan exceed the burst limit, a frequency at or above
            // the target is searched for instead, which shortens the scan for the same cycle
            // count.
            if (_useMagicFrequencies && CheckBurstRange(nSamplingRate, nScanTime))
            {
                nFrequency1 = GetMagicFrequency(nSamplingRate, freq, nIntegrationCycles, true);
                nScanTime = nIntegrationCycles * 1000000000000L / nFrequency1;
            }

            // Frequencies are capped at 1e11 µHz, which is 100 kHz; nScanTime is not recalculated
            // after this cap.
            if (nFrequency1 >= 100000000000)
                nFrequency1 = 100000000000;

            return nFrequency1;
        }
    }

}
