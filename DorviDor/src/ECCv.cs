/*
 * Models a cyclic sweep experiment for an electrochemical instrument: a start value, a reverse
 * value, a sweep rate and a cycle count, on either potentials (potentiostat mode) or currents
 * (galvanostat mode). The feedback type in the instrument settings decides which set of parameters
 * is shown, validated, timed and sent. Run checks the parameters, then calls SendStartExptCommand,
 * which builds one delimited ramp command string and starts acquisition. CommonDataProcessing then
 * collects data, and SendStopExptCommand always follows. GetTotalStepTime and CalculateVirtualForm
 * use the same leg-time arithmetic to give the run length and the expected waveform at a given
 * time.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.ComponentModel.Design;
using System.Security.Permissions;
using System.Windows.Forms;

using NORRELIXInstrumentPool;
using ECUtilLib;

namespace DorviDor
{
    [Serializable]
    public class ECCv : ECBuiltinExpt, IDataErrorInfo
    {
        /// <summary>
        /// SendStartExptCommand reads the backing field to pick the SCANEM argument: true sends 0
        /// and false sends 1.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        [Category("EC Parameters")]
        [Description("Open/Close circuit after the experiment")]
        [DisplayName("Ends Open Circuit")]
        public override bool BEndsOpenCircuit
        {
            get
            {
                return _bEndsOpenCircuit;
            }
            set
            {
                _bEndsOpenCircuit = value;
            }
        }

        string IDataErrorInfo.Error
        {
            get
            {
                // No object-level error is reported; only per-property messages come from the
                // indexer below.
                return null;
            }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // Returns the validation message for the named property, or null when it is valid
                // or not checked. CheckParameterValidity always accepts VRate, E1 and E2, so only
                // the current and current-rate properties can produce a message here.
                string str = string.Empty;
                if (columnName == "I1" && !CheckParameterValidity(I1, "I1", out str))
                {
                    return str;
                }
                if (columnName == "I2" && !CheckParameterValidity(I2, "I2", out str))
                {
                    return str;
                }
                if (columnName == "IRate" && !CheckParameterValidity(_irate, "IRate", out str))
                {
                    return str;
                }
                if (columnName == "VRate" && !CheckParameterValidity(_vrate, "VRate", out str))
                {
                    return str;
                }
                if (columnName == "E1" || columnName == "E2")
                {
                    // No value is passed for the potentials, because CheckParameterValidity
                    // accepts E1 and E2 by name without reading the value.
                    if (!CheckParameterValidity(null, columnName, out str))
                    {
                        return str;
                    }
                }
                return null;
            }
        }

        #region Data Members

        /// <summary>
        /// Values keep their own units and are converted when used: potentials to mV, currents to
        /// mA, and rates to mV/s or mA/s. The defaults give a 0 V to 1 V sweep at 100 mV/s.
        /// </summary>
        VoltageObservable _E1 = new VoltageObservable(0.0, VoltageUnits.V);       //Start Potenial  
        CurrentObservable _I1 = new CurrentObservable(0.0, CurrentUnits.A);       //Start Current
        VoltageObservable _E2 = new VoltageObservable(1.0, VoltageUnits.V);       //Reverse Potenial  
        CurrentObservable _I2 = new CurrentObservable(1.0, CurrentUnits.A);       //Reverse Current
        uint _ncycles = 1;                                                      //Number of Cycles
        VRateObservable _vrate = new VRateObservable(100.0, VRateUnits.mVps);    //Voltage Rate
        ARateObservable _irate = new ARateObservable(100.0, ARateUnits.mAps);    //Current Rate

        #endregion

        #region Constructor

        public ECCv()
        {
            _title = "CV Experiment";
            CommonInit();
        }

        /// <summary>
        /// The key names read here must match those written in GetObjectData. CommonInit runs after
        /// the fields are restored, so the feedback-mode update and UpdateParameters see the loaded
        /// values.
        /// </summary>
        protected ECCv(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _vrate = (VRateObservable)info.GetValue("VRate", typeof(VRateObservable));
            _ncycles = info.GetUInt32("Cycles");
            _E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            _E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            _irate = (ARateObservable)info.GetValue("IRate", typeof(ARateObservable));
            _I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            _I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            CommonInit();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only current values and the current rate are range-checked against the instrument
        /// settings. Potentials and the voltage rate pass by name. An unrecognised name returns
        /// false with an empty message. The current and current-rate branches cast param to the
        /// expected observable type.
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = string.Empty;
            if (paramName == "I1")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                return true;
            }
            else if (paramName == "I2")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                return true;
            }
            else if (paramName == "I3")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                return true;
            }
            else if (paramName == "E1" || paramName == "E2" || paramName == "VRate")
            {
                return true;
            }
            else if (paramName == "IRate")
            {
                if (!InstrumentSettings.CheckCurrentRateRange((ARateObservable)param))
                {
                    str = paramName + " is not in the rate range";
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// In potentiostat mode only VRate is checked, and that check always passes. In galvanostat
        /// mode every failing current parameter is checked and its message is appended, one per
        /// line, so the caller can show all problems at once. Any other feedback type returns true.
        /// </summary>
        public override bool CheckParametersValidity(out string param)
        {
            bool bRet = true;
            param = string.Empty;
            string str = string.Empty;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                if (!CheckParameterValidity(VRate, "VRate", out str))
                {
                    bRet = false;
                    param += str + "\n";
                }
                return bRet;
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(I1, "I1", out str))
                {
                    bRet = false;
                    param += str + "\n";
                }
                if (!CheckParameterValidity(I2, "I2", out str))
                {
                    bRet = false;
                    param += str + "\n";
                }
                if (!CheckParameterValidity(IRate, "IRate", out str))
                {
                    bRet = false;
                    param += str + "\n";
                }
            }
            return bRet;
        }
        /// <summary>
        /// Both constructors call this. It registers two user-selectable calculated Y-axis
        /// observables, one potential in mV and one current in A, so the expected waveform can be
        /// plotted. It then applies the current feedback mode to the property grid.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();
            CalculatedFormObservableInfo eInfo = new CalculatedFormObservableInfo(
                  ObservableState.UserSelectable
                , ObservableTag.CALC_E
                , ObservableType.Voltage
                , VoltageUnits.mV
                , typeof(System.Double)
                , AxisType.YAxis
                , ObservableInfoType.Calculated
                , "Calculated Potential"
                , true
                , true);
            this.RegisterObservable(eInfo);
            CalculatedFormObservableInfo iInfo = new CalculatedFormObservableInfo(
                  ObservableState.UserSelectable
                , ObservableTag.CALC_I
                , ObservableType.Current
                , CurrentUnits.A
                , typeof(System.Double)
                , AxisType.YAxis
                , ObservableInfoType.Calculated
                , "Calculated Current"
                , true
                , true);
            this.RegisterObservable(iInfo);

            _shortName = "cv";
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        /// <summary>
        /// The key names written here must match the deserialization constructor.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("VRate", this._vrate);
            info.AddValue("Cycles", this._ncycles);
            info.AddValue("E1", this._E1);
            info.AddValue("E2", this._E2);
            info.AddValue("IRate", this._irate);
            info.AddValue("I1", this._I1);
            info.AddValue("I2", this._I2);
        }

        public override string ToString()
        {
            return "Cyclic Voltammetry";
        }

        public override string getSettingsString()
        {
            // Builds CRLF-separated lines: the display name, the sweep rate, and then whatever the
            // base class adds.
            string strReturned = string.Empty + this.ToString() + "\r\n";
            strReturned += "VRate " + this._vrate.ToString() + "\r\n";
            strReturned += base.getSettingsString();
            return strReturned;
        }

        /// <summary>
        /// Shows only the parameters for the active loop. In galvanostat mode I1, I2 and IRate are
        /// shown. In potentiostat mode E1, E2 and VRate are shown. In any other mode all six are
        /// hidden. UpdateParameters runs last so derived values follow the new mode.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "IRate", feedbackType == eFeedbackType.eGalvanostatMode);

            AttributeHelper.SetBrowsable(this, "VRate", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);

            base.UpdateFeedbackMode(feedbackType);
            UpdateParameters();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Read-only in the grid, because the run length is computed by GetTotalStepTime from the
        /// sweep settings.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(true)]
        public override TimeObservable Duration
        {
            get
            {
                return base.Duration;
            }
            set
            {
                base.Duration = value;
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("T1(Settle Time)")]
        [Category("EC Parameters")]
        [Description("The settle time during which the cell is rest at the potential indicated by E1.")]
        public override TimeObservable SettleTime
        {
            get
            {
                return base.SettleTime;
            }
            set
            {
                // The settle time is part of the total run time and the ramp dwell, so dependent
                // values are refreshed.
                base.SettleTime = value;
                UpdateParameters();
            }
        }

        [Description("The sweep rate of the CV.")]
        [Category("EC Parameters")]
        [DisplayName("R1 SweepRate")]
        [Browsable(true)]
        public VRateObservable VRate
        {
            get { return _vrate; }
            set
            {
                // The new value is not assigned directly. SetVoltageRateLimits receives both the
                // new value and the current field, and a false return leads to a message that
                // quotes _vrate as the limited value.
                if (!InstrumentSettings.SetVoltageRateLimits(value, _vrate))
                {
                    string str = value.ToString() + " is out of voltage rate ranges." +
                        "  Automatically limited it to " + _vrate.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [DisplayName("R1 SweepRate")]
        [Description("The sweep rate of the CV.")]
        [Category("EC Parameters")]
        [Browsable(false)]
        public ARateObservable IRate
        {
            get { return _irate; }
            set
            {
                // The range check only decides whether a warning is shown.
                if (InstrumentSettings.CheckCurrentRateRange(value))
                {
                    _irate = value;
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() +
                        " is not in the current rate range";
                    Utils.Message(str);
                }
                _irate = value;
                UpdateParameters();
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Category("EC Parameters")]
        [Description("The number of CV cycles to perform.")]
        public uint Cycles
        {
            get { return _ncycles; }
            set 
            {
                // Zero is ignored and the previous count kept, so at least one cycle is always
                // configured.
                if (value > 0)
                {
                    _ncycles = value;
                    UpdateParameters();
                }
            }
        }

        [DisplayName("E1 Potential")]
        [Browsable(true)]
        [Category("EC Parameters")]
        [Description("The start potential of the CV.")]
        public VoltageObservable E1
        {
            get { return _E1; }
            set {
                // As with VRate, the field is not assigned here. SetVoltageLimits is given the new
                // and the current value, and the message quotes E1 as the limited result.
                if(!InstrumentSettings.SetVoltageLimits(value, E1))
                {
                    string str = value.ToString() + " is out of voltage ranges." +
                        "  Automatically limited it to " + E1.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [DisplayName("I1 Current")]
        [Description("The start current of the CV.")]
        [Category("EC Parameters")]
        [Browsable(false)]
        public CurrentObservable I1
        {
            get { return _I1; }
            set
            {
                // An out-of-range current is rejected and the previous value kept, with a message
                // to the user.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I1 = value;
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() +
                        " is not in the current range";
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [Browsable(true)]
        [DisplayName("E2 Potential")]
        [Description("The reverse potential of the CV.")]
        public VoltageObservable E2
        {
            get { return _E2; }
            set { 
                // Same limiting pattern as E1, applied to the reverse potential.
                if(!InstrumentSettings.SetVoltageLimits(value, E2))
                {
                    string str = value.ToString() + " is out of voltage ranges." +
                        "  Automatically limited it to " + E2.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Description("The reverse current of the CV.")]
        [Category("EC Parameters")]
        [Browsable(false)]
        [DisplayName("I2 Current")]
        public CurrentObservable I2
        {
            get { return _I2; }
            set
            {
                // Same range rule as I1: out-of-range values are rejected with a message.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I2 = value;
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() +
                        " is not in the current range";
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Description("The title of the current experiment.")]
        [Category("General")]
        public override string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                // The parent control is told so it can show the new title.
                this.UpdateParentControl(this);
            }
        }

        #endregion

        /// <summary>
        /// One cycle is two legs, from start to reverse and back, each of length |end − start| /
        /// rate. For example, E1 0 mV, E2 1000 mV and 100 mV/s give 20 s per cycle. With 3 cycles
        /// and a 5 s settle, the result is 3·20 + 5 = 65 s. Galvanostat mode uses the mA values and
        /// mA/s instead.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            double cycleTime;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                cycleTime = 2.0 * System.Math.Abs((_I2.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _irate.getValue(ARateUnits.mAps));
            }
            else
            {
                cycleTime = 2.0 * System.Math.Abs((_E2.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _vrate.getValue(VRateUnits.mVps));
            }
            return new TimeObservable((cycleTime * _ncycles + _settle.getValue(TimeUnits.sec)), TimeUnits.sec);
        }

        /// <summary>
        /// Builds one delimited command string, sends it, initialises the ramp, and only then
        /// starts the ramp in a separate command.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            if (instrument == null) return;

            StringBuilder str = new StringBuilder();
            str.Append("CEENAB 0");
            str.Append(RemoteCommands.DELIMITER);
            str.Append(RemoteCommands.DELIMITER);

            str.Append(RemoteCommands.RAMPRS);
            str.Append(RemoteCommands.DELIMITER);

            double dVal1 = 0;
            double dVal2 = 0;
            double dVal3 = 0;

            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // Potentials go out in mV. The rate is sent in units of 100 µV/s, so 100 mV/s
                // (100000 µV/s) becomes 1000.
                dVal1 = Utils.getRoundValue(E1.getValue(VoltageUnits.mV));
                dVal2 = Utils.getRoundValue(E2.getValue(VoltageUnits.mV));
                dVal3 = Utils.getRoundValue(VRate.getValue(VRateUnits.uVps) / 100.0);
            }
            else
            {
                // Currents and the current rate are scaled to a fraction of the instrument maximum
                // times 2000. For example, I1 = 5 mA with a returned maximum of 10 gives 1000.
                double dMaxCurrent = InstrumentSettings.GetMaxCurrent();
                double dMaxIRate = InstrumentSettings.GetMaxCurrentRate();
                dVal1 = Utils.getRoundValue((this.I1.getValue(CurrentUnits.mA) * 2000.0) / dMaxCurrent);
                dVal2 = Utils.getRoundValue((this.I2.getValue(CurrentUnits.mA) * 2000.0) / dMaxCurrent);
                dVal3 = Utils.getRoundValue((_irate.getValue(ARateUnits.mAps) * 2000.0) / dMaxIRate);
            }

            // With more than one cycle the scan type is 0 and a cycle count is sent further on. A
            // single cycle uses scan type 1 with no count.
            if (_ncycles > 1)
            {
                str.Append(RemoteCommands.SCANTP + " 0" + " ");
                str.Append(RemoteCommands.DELIMITER);
            }
            else
            {
                str.Append(RemoteCommands.SCANTP + " 1" + " ");
                str.Append(RemoteCommands.DELIMITER);
            }
            // Ramp points 0, 1 and 2 are start, reverse and start again, so each cycle sweeps out
            // and back to the start value.
            str.Append(RemoteCommands.RAMPPT + " 0" + " " + dVal1);
            str.Append(RemoteCommands.DELIMITER);
            str.Append(RemoteCommands.RAMPPT + " 1" + " " + dVal2);
            str.Append(RemoteCommands.DELIMITER);
            str.Append(RemoteCommands.RAMPPT + " 2" + " " + dVal1);
            str.Append(RemoteCommands.DELIMITER);
            // Only point 0 dwells, for the settle time. That time is sent as milliseconds times
            // 10, so 2000 ms becomes 20000. Points 1 and 2 have zero dwell.
            str.Append(RemoteCommands.RAMPDT + " 0" + " " + (_settle.getValue(TimeUnits.msec) * 10.0));
            str.Append(RemoteCommands.DELIMITER);
            str.Append(RemoteCommands.RAMPDT + " 1" + "  0");
            str.Append(RemoteCommands.DELIMITER);
            str.Append(RemoteCommands.RAMPDT + " 2" + "  0");
            str.Append(RemoteCommands.DELIMITER);
            // Both legs use the same rate.
            str.Append(RemoteCommands.RAMPRT + " 0" + " " + dVal3);
            str.Append(RemoteCommands.DELIMITER);
            str.Append(RemoteCommands.RAMPRT + " 1" + " " + dVal3);
            str.Append(RemoteCommands.DELIMITER);

            if (_ncycles > 1)
            {
                // The count sent is one less than the configured cycles. For example, 3 cycles
                // sends 2.
                str.Append(RemoteCommands.RAMPCY + " " + (_ncycles - 1).ToString());
                str.Append(RemoteCommands.DELIMITER);
            }

            int val = (this._bEndsOpenCircuit == true) ? 0 : 1;
            str.Append(RemoteCommands.SCANEM + " " + val.ToString());
            str.Append(RemoteCommands.TERMINATOR);
            SendAll(instrument, str.ToString(), true);

            // A short pause after the configuration is sent comes before the ramp initialisation
            // and prerun.
            System.Threading.Thread.Sleep(100);
            RunRampInit(instrument, RemoteCommands.CVPARAM);
            if (instrument != null)
                instrument.Prerun();

            // Caching on the link starts before the command that starts the ramp is sent.
            instrument.ActiveLink.StartCaching();

            str.Clear();
            str.Append("GETBDA 1");
            str.Append(RemoteCommands.DELIMITER);
            str.Append(RemoteCommands.RAMPST + " 0");
            str.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(str.ToString(), false, 0, 3000);
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // The ramp is ended on the instrument before the base class performs its own stop
            // handling.
            instrument.RunCommand(RemoteCommands.RAMPEN + RemoteCommands.TERMINATOR, false, 0, 3000);
            base.SendStopExptCommand(instrument);
        }

        protected override void Preprocessing()
        {

        }

        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            base.Processing(blob, point);
        }


        /// <summary>
        /// Validation comes first and shows all messages together. If no EC instrument or no active
        /// link is found, the run returns without any message.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                ECInstrument ldaInstrument = null;
                foreach (ILabInstrument inst in instrumentList)
                {
                    if (inst is ECInstrument)
                    {
                        ldaInstrument = (ECInstrument)inst;
                        break;
                    }
                }

                string str = string.Empty;
                if (!CheckParametersValidity(out str))
                {
                    Utils.Message(str);
                    return;
                }
                if (ldaInstrument == null) return;

                ComLink link = ldaInstrument.ActiveLink;
                if (link == null) return;

                // The base run happens only once the instrument and link are confirmed.
                base.Run(instrumentList, parentCtl, worker);

                TimeObservable totalTime = GetTotalStepTime();
                TimeObservable elapsedTime = _elapsedTime.Clone() as TimeObservable;

                // In burst mode the configured duration replaces the computed sweep time as the
                // total for data collection.
                if (this.BurstMode == true)
                {
                    totalTime = _duration;
                }

                // The instrument follows the burst setting, but burst is forced off when
                // _bClippedTime is false.
                ldaInstrument.BurstMode = this.BurstMode;
                if (_bClippedTime == false)
                {
                    ldaInstrument.BurstMode = false;
                }

                try
                {
                    SendStartExptCommand(ldaInstrument);

                    // Data collection blocks until the run finishes, so the stop command is sent
                    // after acquisition ends, or when it throws.
                    CommonDataProcessing(ldaInstrument, elapsedTime, totalTime, worker, WaveType.eRamp);
                }
                finally
                {
                    // The stop command is in finally, so the ramp is ended even if data collection
                    // throws.
                    SendStopExptCommand(ldaInstrument);
                }

            }
            catch (Exception ex)
            {
                // Any failure in the run, including from the start or stop commands, is shown to
                // the user as an error box instead of propagating.
                Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Gives the expected value at a time for the given feedback mode. The incoming time is
        /// divided by 1000 and then compared with millisecond values. Before the settle ends and
        /// after all cycles end, the value is the start value. In between, even legs ramp from the
        /// start and odd legs ramp back from the reverse value.
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable returned = null;
            double dVal1 = 0.0;
            double dVal2 = 0.0;
            double dRate = 0.0;
            LabUnits unit = LabUnits.None;
            dTime /= 1000.0;

            double time = 0.0;
            if (eFeedbackType.ePotentiostatMode == etype)
            {
                returned = new VoltageObservable();
                dVal1 = _E1.getValue(VoltageUnits.mV);
                dVal2 = _E2.getValue(VoltageUnits.mV);
                dRate = _vrate.getValue(VRateUnits.mVps);
                // The rate is negated when sweeping downward, so the even-leg formula moves toward
                // the reverse value and the odd-leg formula moves back.
                if (dVal1 > dVal2)
                {
                    dRate = -dRate;
                }
                unit = VoltageUnits.mV;
                time = System.Math.Abs((_E2.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _vrate.getValue(VRateUnits.mVps));
            }
            else if (eFeedbackType.eGalvanostatMode == etype)
            {
                returned = new CurrentObservable();
                dVal1 = _I1.getValue(CurrentUnits.mA);
                dVal2 = _I2.getValue(CurrentUnits.mA);
                dRate = _irate.getValue(ARateUnits.mAps);
                if (dVal1 > dVal2)
                {
                    dRate = -dRate;
                }
                unit = CurrentUnits.mA;
                time = System.Math.Abs((_I2.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _irate.getValue(ARateUnits.mAps));
            }

            // The leg time is now in milliseconds, to match dStart and the scaled dTime.
            time *= 1000.0;
            double dStart = _settle.getValue(TimeUnits.msec);
            double val = 0.0;
            if (dTime < dStart)
            {
                returned.Value = dVal1;
                returned.Unit = unit;
            }
            else if (dTime >= dStart + _ncycles * 2u * time)
            {
                returned.Value = dVal1;
                returned.Unit = unit;
            }
            else
            {
                // nCycle counts legs, not full cycles. For example, with 0 mV to 1000 mV at 100
                // mV/s the leg is 10000 ms. With no settle and a scaled time of 15000, nCycle = 1
                // and dCycleTime = 5000, so val = 1000 − 100·5000/1000 = 500 mV.
                int nCycle = (int)((dTime - dStart) / time);
                double dCycleTime = dTime - dStart - (nCycle * time);
                if ((nCycle % 2) == 0)
                {
                    val = dVal1 + dRate * dCycleTime / 1000.0;
                }
                else
                {
                    val = dVal2 - dRate * dCycleTime / 1000.0;

                }
                returned.Value = val;
                returned.Unit = unit;
            }
            return returned;
        }
    }
}
